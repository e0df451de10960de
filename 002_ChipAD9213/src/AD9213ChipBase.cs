/*
 * Builds the parameter model for an ADC capture chip. Device fields are looked up by name in
 * Parameters, virtual parameters are added to InternalParameters, and InternalParameterBindings
 * ties the two together through ActionConverter lambdas that scale, convert or copy values.
 * InitializeCaptureParameters drives everything: it first caches device fields into the class
 * fields, then calls the Create methods that read them, so the caching must come first.
 * CreateGlobalParameters creates fsParameter, which the Fout and NCO bindings later read. The chip
 * name "AD9213" selects the PLL status register address and adds PostVCODivider and the JESD
 * configuration parameters; other names get neither.
 */
using Chip.AD9213.Helpers;
using Chip.GenericFpga;
using System;
using System.Linq;
using System.Numerics;
using AnalogDevices.Csa;
using AnalogDevices.Csa.Classes;
using AnalogDevices.Csa.Evaluation.Chips.Data;
using AnalogDevices.Csa.Evaluation.Chips.Standard;
using AnalogDevices.Csa.Evaluation.Control;
using AnalogDevices.Csa.Evaluation.Data.Analysis.Interfaces;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.Devices.Parameters.Converters;
using AnalogDevices.Csa.Evaluation.MemoryMap;
using AnalogDevices.Csa.UI;
using AnalogDevices.Csa.Validation;

namespace Chip.AD9213
{
    /// <summary>
    /// Capture chip whose registers go through an AdiSpiRegisterController and which carries one
    /// JESD204B sub-device; all parameter wiring happens in InitializeCaptureParameters.
    /// </summary>
    public class AD9213ChipBase : StandardCaptureChip
    {
        #region Constants

        private const string VirtualParameterPrefix = "virtual-parameter-";

        #endregion

        #region Fields

        /// <summary>
        /// Child sub-device created and registered in the constructor and exposed to subclasses
        /// through Jesd204BInterface.
        /// </summary>
        private Jesd204BSubDevice jesd204BInterface;
        /// <summary>
        /// Raw decimation code from CHIP_DEC_RATIO; the Fout converter reads it through this field
        /// rather than through its source argument.
        /// </summary>
        private IDeviceParameter<byte> chipDecimationRatio;
        private VirtualParameter<decimal> maxRate;
        /// <summary>
        /// Range of 0 to 10.25 GHz in 100 MHz steps, attached to fsParameter.
        /// </summary>
        private VirtualRangeValidator<decimal> fsValidator;
        /// <summary>
        /// Sample rate in Hz with a 3 GHz default. It is driven from the Input Clock parameter, and
        /// the Fs/2, Fs/4, Fs/8, Fout and NCO frequency bindings all read it.
        /// </summary>
        private IDeviceParameter<decimal> fsParameter;

        private IDeviceParameter<byte> chipAppMode;
        /// <summary>
        /// Stays null when jtx_low_line_rate is missing or is not an int parameter.
        /// </summary>
        private IDeviceParameter<int> lowLaneRate;
        private IDeviceParameter<byte> ddcDecimationRatio;
        private IDeviceParameter<bool> c2rEnable;
        #endregion

        /// <summary>
        /// Passes straight through to lowLaneRate, so it needs InitializeCaptureParameters to have
        /// run and jtx_low_line_rate to have resolved; otherwise both accessors throw on the null
        /// field.
        /// </summary>
        public int LowLaneRate
        {
            get => lowLaneRate.Data;
            set => lowLaneRate.Data = value;
        }

        #region Construction and Initialization

        /// <summary>
        /// Creates the JESD204B sub-device, names it and adds it as a child before any parameters
        /// exist; the parameter wiring is left to InitializeCaptureParameters.
        /// </summary>
        public AD9213ChipBase(IAnalyzerFactory factory)
            : base(factory, new AdiSpiRegisterController())
        {
            jesd204BInterface = new Jesd204BSubDevice();
            jesd204BInterface.SubDeviceName = "Jesd204BInterface";
            AddChild(jesd204BInterface);
        }

        protected Jesd204BSubDevice Jesd204BInterface
        {
            get { return jesd204BInterface; }
        }

        /// <summary>
        /// Subclasses reach the app-mode field through this; it is null until
        /// InitializeCaptureParameters has run.
        /// </summary>
        protected IDeviceParameter<byte> ChipAppMode
        {
            get { return chipAppMode; }
        }

        /// <summary>
        /// The order matters. The casts below fill the fields that the Create methods read,
        /// CreateGlobalParameters must run before CreateJesdParameters and
        /// CreateNcoFrequencyParameters because it creates fsParameter, and RefreshBindings comes
        /// last.
        /// </summary>
        protected override void InitializeCaptureParameters()
        {
            // An explicit cast throws InvalidCastException if a field has another element type, so
            // a chip whose register map types these fields differently fails here.
            chipAppMode = (IDeviceParameter<byte>)Parameters["CHIP_DP_APP_MODE"];
            chipDecimationRatio = (IDeviceParameter<byte>)Parameters["CHIP_DEC_RATIO"];
            ddcDecimationRatio = (IDeviceParameter<byte>)Parameters["DDC0_DEC_SEL"];

            // Adds samplingFrequency with a 10 GHz default; nothing in this class binds it or
            // reads it.
            InternalParameters.Add(new VirtualParameter<decimal>("Sampling requency", "samplingFrequency", 10e9M));
            c2rEnable = (IDeviceParameter<bool>)Parameters["DDC0_C2R_EN"];
            // TryGetParameter tolerates a chip without this field, and the as cast leaves
            // lowLaneRate null if the field is not an int parameter.
            Parameters.TryGetParameter("jtx_low_line_rate", out IDeviceParameter jtx_low_line_rate);
            if (jtx_low_line_rate != null)
            {
                lowLaneRate = jtx_low_line_rate as IDeviceParameter<int>;
            }

            CreateGlobalParameters();
            CreateDDCPwdParameter();
            CreateJesdParameters();
            CreateNcoFrequencyParameters();
            createChipDecRatioParameterBinding();
            createNCOIFModeParameterBinding();
            createDdcDecRatioParameterBinding();
            createJESDLinkStatusParameter();

            // The JESD configuration parameters exist only on the chip named AD9213.
            if (Name == "AD9213")
            {
                createJesdVirtualParameter();
            }

            // Called after every binding above has been created, so the refresh covers all of
            // them.
            InternalParameterBindings.RefreshBindings();
        }

        /// <summary>
        /// Creates the chip-wide virtual values: the sample rate and the clock that drives it, PLL
        /// lock status, the full-bandwidth and I-only flags, and fixed fractions of Fs.
        /// </summary>
        private void CreateGlobalParameters()
        {
            InternalParameters.Add(new VirtualParameter<bool>("isVisible", "isVisible", false));

            // MaxRate starts at 2.6 GHz and is kept in a field; nothing here binds it.
            maxRate = new VirtualParameter<decimal>("MaxRate", "MaxRate", 2600e6M);
            InternalParameters.Add(maxRate);
            fsValidator = new VirtualRangeValidator<decimal>(decimal.Zero, 10250e6M, 100e6M);
            fsParameter = new VirtualParameter<decimal>("Fs", "Fs", 3000e6M, fsValidator);
            InternalParameters.Add(fsParameter);

            var pllStatusParameter = new VirtualParameter<bool>("PLL Locked", "PLL Locked", false);
            InternalParameters.Add(pllStatusParameter);

            IRegister pllStatusRegister;

            // The PLL status sits at a different register address for each chip. First throws
            // InvalidOperationException if no register map holds that address. PostVCODivider,
            // starting at 0, is added only for the AD9213.
            if (Name == "AD9213")
            {
                pllStatusRegister =
                    MemoryMap.RegisterMaps.SelectMany(rm => rm.Registers).First(r => r.Address == 0x501);
                var postVCODividerParameter = new VirtualParameter<uint>("PostVCODivider", "PostVCODivider", 0);
                InternalParameters.Add(postVCODividerParameter);
            }
            else
            {
                pllStatusRegister =
                    MemoryMap.RegisterMaps.SelectMany(rm => rm.Registers).First(r => r.Address == 0x4BF);
            }

            // The whole register is wrapped so that the converter can test bit 7 (mask 0x80). A
            // register value of 0x80 or 0xFF reports locked, and 0x7F reports unlocked.
            var pllStatusRegisterParameter = new RegisterDeviceParameter(pllStatusRegister);
            InternalParameterBindings.CreateBinding(pllStatusParameter, pllStatusRegisterParameter,
                new ActionConverter((source, target) =>
                {
                    pllStatusParameter.Data = ((pllStatusRegisterParameter.Data & 0x80) != 0);
                }));

            // Fs follows this clock because the converter copies clk.Data into fsParameter. With
            // the 10 GHz default, Fs becomes 10 GHz, which is inside the 10.25 GHz validator
            // limit.
            var clk =
                InternalParameters.Add(new VirtualParameter<decimal>("Input Clock", "ClockInput", 10 * 1000 * 1000 * 1000M)) as IDeviceParameter<decimal>;
            InternalParameterBindings.CreateBinding(fsParameter, clk, new ActionConverter((source, target) =>
            {
                target.SetFirst(clk.Data);
            }));

            var fullBandwidthValidator = new VirtualEnumerationValidator<bool>(new[]{
                new EnumerationElement<bool>("On", true),
                new EnumerationElement<bool>("Off", false),
            });

            var chipFullBwParameter = InternalParameters.Add(new VirtualParameter<bool>(
                "FullBandwidthMode (readonly)", "FullBandwidthMode",
                false, fullBandwidthValidator, Widgets.Radio)) as IDeviceParameter<bool>;
            // Full bandwidth is reported as true only when the app mode reads 0; every other mode
            // gives false.
            InternalParameterBindings.CreateBinding(chipFullBwParameter, ChipAppMode, new ActionConverter((source, target) =>
            {
                target.SetFirst(source.GetFirst<int>() == 0);
            }));

            var chipIOnly = Parameters["CHIP_I_ONLY"] as IDeviceParameter<bool>;
            // I-only is true only when the app mode is nonzero and C2R is enabled. Full bandwidth
            // mode always clears it, so a change of either one recomputes it.
            InternalParameterBindings.CreateBinding(chipIOnly, new IDeviceParameter[] { c2rEnable, chipAppMode }, new ActionConverter((source, target) =>
            {
                bool value = (chipAppMode.Data > 0) && c2rEnable.Data;
                chipIOnly.Data = value;
            }));

            InternalParameters.Add(new VirtualParameter<decimal>("ddc_0_bandwidth", "ddc_0_bandwidth", decimal.Zero));
            var fs2VirtualParameter = InternalParameters.Add(new VirtualParameter<decimal>("Fs/2", "Fs/2", decimal.Zero));
            var fs4VirtualParameter = InternalParameters.Add(new VirtualParameter<decimal>("Fs/4", "Fs/4", decimal.Zero));
            var fs8VirtualParameter = InternalParameters.Add(new VirtualParameter<decimal>("Fs/8", "Fs/8", decimal.Zero));

            // Each fraction is recomputed from fsParameter. With Fs at 3 GHz they read 1.5 GHz,
            // 750 MHz and 375 MHz; with Fs at 10 GHz they read 5 GHz, 2.5 GHz and 1.25 GHz.
            InternalParameterBindings.CreateBinding(
                fs2VirtualParameter,
                fsParameter,
                new ActionConverter((source, target) =>
                {
                    target.SetFirst(source.GetFirst<decimal>() / 2.0M);
                }));

            InternalParameterBindings.CreateBinding(
                fs4VirtualParameter,
                fsParameter,
                new ActionConverter((source, target) =>
                {
                    target.SetFirst(source.GetFirst<decimal>() / 4.0M);
                }));

            InternalParameterBindings.CreateBinding(
                fs8VirtualParameter,
                fsParameter,
                new ActionConverter((source, target) =>
                {
                    target.SetFirst(source.GetFirst<decimal>() / 8.0M);
                }));

        }

        /// <summary>
        /// Adds the output rate Fout, the lane line rate (limited in 1 MHz steps) and RefClock.
        /// Only Fout is bound here; the other two keep their zero defaults.
        /// </summary>
        private void CreateJesdParameters()
        {
            var foutParameter = new VirtualParameter<decimal>("Fout", "Fout", decimal.Zero);
            InternalParameters.Add(foutParameter);
            // Fout depends on both Fs and the decimation code, so a change to either recomputes
            // it. ParameterCalculations turns the code into a divisor: if code 3 gives 8, as the
            // labels in createChipDecRatioParameterBinding pair them, an Fs of 3 GHz yields an
            // Fout of 375 MHz.
            InternalParameterBindings.CreateBinding(foutParameter, new IDeviceParameter[] { fsParameter, chipDecimationRatio },
                new ActionConverter((source, target) =>
                {
                    var chipDecimationRatioEx = ParameterCalculations.ConvertParameterToChipDecRatio(chipDecimationRatio.Data);
                    target.SetFirst(fsParameter.Data / chipDecimationRatioEx);
                }));

            // lane rate between 390 Mbps to 16 Gbps
            InternalParameters.Add(new VirtualParameter<decimal>("Lane Line Rate", "LaneLineRate", decimal.Zero, new VirtualRangeValidator<decimal>(390e6M, 16e9M, 1e6M)));

            InternalParameters.Add(new VirtualParameter<decimal>("RefClock", "RefClock", decimal.Zero));
        }


        /// <summary>
        /// Assembles a signed 48-bit frequency tuning word from byte registers, least significant
        /// first, so entry i supplies bits 8i to 8i+7. A regCount above the array length throws
        /// before any read. For example, bytes 00 00 00 00 00 40 give 0x400000000000, which is
        /// 2^46.
        /// </summary>
        private long getFTW(IDeviceParameter[] ftwRegs, int regCount = 6)
        {
            if (regCount > ftwRegs.Length)
            {
                throw new ArgumentOutOfRangeException("regCount is larger than actual lenght of FTW register array.");
            }

            UInt64 sum = 0;
            for (int i = 0; i < regCount; i++)
            {
                // Each byte is widened to 64 bits before the shift, so the shift by up to 40 bits
                // does not lose data.
                UInt64 value = ((UInt64)((byte)ftwRegs[i].Data)) << (i * 8);
                sum += value;
            }
            // From 2^47 up the word counts as negative, so bits 48 to 63 are set to carry the sign
            // into the long. For example, six bytes of 0xFF give 2^48 - 1, which becomes
            // 0xFFFFFFFFFFFFFFFF, or -1.
            if (sum >= 1UL << 47)
            {
                // FTW is signed number, sign bit will position on 48th bit.
                sum = sum ^ 0xFFFF000000000000;
            }

            // unchecked keeps the ulong-to-long conversion from throwing once the top bits are
            // set.
            return unchecked((long)sum);
        }

        /// <summary>
        /// Inverse of getFTW. The decimal is truncated toward zero to a long, and its low six bytes
        /// are written least significant first. A negative word keeps its two's-complement bytes:
        /// writing -2^46 stores 00 00 00 00 00 C0, which getFTW reads back as -2^46.
        /// </summary>
        private void setFTW(decimal ftw, IDeviceParameter<byte>[] ftwRegs, int regCount = 6)
        {
            if (regCount > ftwRegs.Length)
            {
                throw new ArgumentOutOfRangeException("regCount is larger than actual lenght of FTW register array.");
            }
            // Converting a decimal outside the long range throws OverflowException; the NCO caller
            // passes values of at most 2^48 in magnitude.
            Int64 value = (Int64)ftw;
            for (int i = 0; i < regCount; i++)
            {
                ftwRegs[i].Data = (byte)((value >> (i * 8)) & 0xFF);
            }
        }

        /// <summary>
        /// Presents the DDC 0 NCO as a frequency in Hz over six byte-wide phase-increment
        /// registers, scaled so that a word of 2^48 equals Fs.
        /// </summary>
        private void CreateNcoFrequencyParameters()
        {
            // 2^48, or 281474976710656, used as the full-scale word in both directions of the
            // binding.
            var ftwScale = (decimal)(Math.Pow(2, 48));
            var ftwParameters = new IDeviceParameter<byte>[6];

            var ddcNCOFrequencyParameter = new VirtualParameter<decimal>("DDC 0 NCO Frequency", "ddc_0_nco_freq", decimal.Zero);
            InternalParameters.Add(ddcNCOFrequencyParameter);
            for (int i = 0; i < ftwParameters.Length; i++)
            {
                // FormatInvariant builds the names DDC0_PHASE_INC0 through DDC0_PHASE_INC5, and
                // index i keeps the byte weight 256^i that getFTW and setFTW assume.
                var ftwReg = Parameters["DDC0_PHASE_INC{0}".FormatInvariant(i)];
                ftwParameters[i] = ftwReg as IDeviceParameter<byte>;
            }

            // Only the first entry is checked. Without it, no frequency binding is made and
            // ddc_0_nco_freq stays at zero.
            if (ftwParameters[0] != null)
            {
                // The sources are the six registers plus Fs, so a change to either the word or the
                // sample rate recomputes the frequency.
                InternalParameterBindings.CreateBinding(ddcNCOFrequencyParameter,
                    ftwParameters.Concat(new IDeviceParameter[] { fsParameter }),
                    new ActionConverter(
                        (provider, consumer) =>
                        {
                            decimal fs = fsParameter.Data;
                            // freq = FTW × Fs / 2^48. With Fs at 3 GHz, FTW 2^46 gives 750 MHz. A
                            // word of two thirds of 2^48 is above 2^47, so it reads as negative
                            // and gives about -1 GHz; frequencies above Fs/2 therefore come back
                            // as their negative alias.
                            decimal freq = (this.getFTW(ftwParameters)) * fs / ftwScale;
                            consumer.SetFirst(freq);
                        },
                        (provider, consumer) =>
                        {
                            // Starts at zero, so a non-positive Fs writes a zero word instead of
                            // dividing by zero.
                            decimal actualRegFreq = default(decimal);
                            decimal fsValue = fsParameter.Data;
                            decimal newRegFreqValue = provider.GetFirst<decimal>();

                            if (fsValue > decimal.Zero)
                            {
                                // % folds the request into one Fs period and keeps the request's
                                // sign; the result is then scaled and rounded half away from zero.
                                // At Fs 3 GHz, a request of 3.75 GHz folds to 750 MHz and writes
                                // 2^46, while -750 MHz stays negative and writes -2^46.
                                actualRegFreq = Math.Round((newRegFreqValue % fsValue) / fsValue * ftwScale, MidpointRounding.AwayFromZero);
                            }

                            setFTW(actualRegFreq, ftwParameters);
                        }));
            }
        }

        /// <summary>
        /// Maps the byte field DDC0_IF_MODE onto an int-valued choice of four modes numbered 0 to
        /// 3.
        /// </summary>
        private void createNCOIFModeParameterBinding()
        {
            var ncoIFModeValidator = new VirtualEnumerationValidator<int>(new[] { new EnumerationElement<int>("Variable IF Mode", 0), new EnumerationElement<int>("0 Hz IF Mode", 1),
                                                               new EnumerationElement<int>("Fs/4 IF Mode", 2), new EnumerationElement<int>("Test Mode", 3) });
            var ncoIFMode = new VirtualParameter<int>("NCO IF Mode", "nco_if_mode", 0, ncoIFModeValidator);

            InternalParameters.Add(ncoIFMode);
            var deviceNCOIFMode = Parameters["DDC0_IF_MODE"] as IDeviceParameter<byte>;
            // The first lambda widens the register byte to int, and the second narrows the chosen
            // int back to a byte; the enumerated values 0 to 3 fit in a byte.
            InternalParameterBindings.CreateBinding(ncoIFMode, deviceNCOIFMode,
                new ActionConverter((provider, consumer) =>
                {
                    var ifMode = provider.GetFirst<byte>();
                    consumer.SetFirst((int)ifMode);
                },
                (provider, consumer) =>
                {
                    var ifMode = provider.GetFirst<int>();
                    consumer.SetFirst((byte)ifMode);
                }));
        }

        /// <summary>
        /// Offers the chip decimation code as the enumerated virtual parameter c_dec_ratio and
        /// copies it to and from CHIP_DEC_RATIO unchanged. The stored codes are not the factors:
        /// code 8 is absent, and codes 9 to 14 are the three-times-a-power-of-two factors.
        /// </summary>
        private void createChipDecRatioParameterBinding()
        {
            //[0]	0	" - Full Bandwidth Mode (Decimate by 1)."
            //[0]	1	"Decimate by 2"
            //[0]	2	"Decimate by 4"
            //[0]	3	"Decimate by 8"
            //[0]	4	"Decimate by 16"
            //[0]	5	"Decimate by 32"
            //[0]	6	"Decimate by 64"
            //[0]	7	"Decimate by 128"
            //[0]	9	"Decimate by 3"
            //[0]	10	"Decimate by 6"
            //[0]	11	"Decimate by 12"
            //[0]	12	"Decimate by 24"
            //[0]	13	"Decimate by 48"
            //[0]	14	"Decimate by 96"
            var chipDecimationRatioValidator = new VirtualEnumerationValidator<byte>(new[]
            {
                                new EnumerationElement<byte>("Full Bandwidth Mode (Decimate by 1).", 0),
                                new EnumerationElement<byte>("Decimate by 2", 1),
                                new EnumerationElement<byte>("Decimate by 4", 2),
                                new EnumerationElement<byte>("Decimate by 8", 3),
                                new EnumerationElement<byte>("Decimate by 16", 4),
                                new EnumerationElement<byte>("Decimate by 32", 5),
                                new EnumerationElement<byte>("Decimate by 64", 6),
                                new EnumerationElement<byte>("Decimate by 128", 7),
                                new EnumerationElement<byte>("Decimate by 3", 9),
                                new EnumerationElement<byte>("Decimate by 6", 10),
                                new EnumerationElement<byte>("Decimate by 12", 11),
                                new EnumerationElement<byte>("Decimate by 24", 12),
                                new EnumerationElement<byte>("Decimate by 48", 13),
                                new EnumerationElement<byte>("Decimate by 96", 14),
                            });

            // The default of 0 is full bandwidth, which decimates by 1.
            var chipDecimationRatioParameterVirtual = new VirtualParameter<byte>("Chip Decimation Ratio", "c_dec_ratio", 0, chipDecimationRatioValidator, Widgets.Radio);
            InternalParameters.Add(chipDecimationRatioParameterVirtual);
            // Both lambdas copy the raw byte, so the virtual value and the register field hold the
            // same code.
            InternalParameterBindings.CreateBinding(chipDecimationRatioParameterVirtual, chipDecimationRatio,
                new ActionConverter((provider, consumer) =>
                {
                    var chipDecimationRatioRegister = provider.GetFirst<byte>();
                    consumer.SetFirst(chipDecimationRatioRegister);
                },
                (provider, consumer) =>
                {
                    var chipDecimationRatioParameter = provider.GetFirst<byte>();
                    consumer.SetFirst(chipDecimationRatioParameter);
                }));
        }

        /// <summary>
        /// Follows the same pattern for DDC0_DEC_SEL, but this list starts at decimate by 2. The
        /// same label therefore has a code one lower than in the chip list (decimate by 8 is 2 here
        /// and 3 there), so codes cannot be copied between the two parameters. Code 7 is absent.
        /// </summary>
        private void createDdcDecRatioParameterBinding()
        {
            //[1]	0	"Decimate by 2"
            //[1]	1	"Decimate by 4"
            //[1]	2	"Decimate by 8"
            //[1]	3	"Decimate by 16"
            //[1]	4	"Decimate by 32"
            //[1]	5	"Decimate by 64"
            //[1]	6	"Decimate by 128"
            //[1]	8	"Decimate by 6"
            //[1]	9	"Decimate by 12"
            //[1]	10	"Decimate by 24"
            //[1]	11	"Decimate by 48"
            //[1]	12	"Decimate by 96"
            var ddcDecimationRatioValidator = new VirtualEnumerationValidator<byte>(new[]
            {
                                new EnumerationElement<byte>("Decimate by 2", 0),
                                new EnumerationElement<byte>("Decimate by 4", 1),
                                new EnumerationElement<byte>("Decimate by 8", 2),
                                new EnumerationElement<byte>("Decimate by 16", 3),
                                new EnumerationElement<byte>("Decimate by 32", 4),
                                new EnumerationElement<byte>("Decimate by 64", 5),
                                new EnumerationElement<byte>("Decimate by 128", 6),
                                new EnumerationElement<byte>("Decimate by 6", 8),
                                new EnumerationElement<byte>("Decimate by 12", 9),
                                new EnumerationElement<byte>("Decimate by 24", 10),
                                new EnumerationElement<byte>("Decimate by 48", 11),
                                new EnumerationElement<byte>("Decimate by 96", 12),
                            });

            // The default of 0 here means decimate by 2, not full bandwidth.
            var ddcDecimationRatioParameterVirtual = new VirtualParameter<byte>("DDC Decimation Ratio", "ddc_dec_ratio", 0, ddcDecimationRatioValidator, Widgets.Radio);
            InternalParameters.Add(ddcDecimationRatioParameterVirtual);

            InternalParameterBindings.CreateBinding(ddcDecimationRatioParameterVirtual, ddcDecimationRatio,
                new ActionConverter((provider, consumer) =>
                {
                    var ddcDecimationRatioRegister = provider.GetFirst<byte>();
                    consumer.SetFirst(ddcDecimationRatioRegister);
                },
                (provider, consumer) =>
                {
                    var ddcDecimationRatioParameter = provider.GetFirst<byte>();
                    consumer.SetFirst(ddcDecimationRatioParameter);
                }));
        }

        /// <summary>
        /// ChipOpModeDDCPd is true whenever the app mode byte is nonzero and false for mode 0, the
        /// opposite of FullBandwidthMode.
        /// </summary>
        private void CreateDDCPwdParameter()
        {
            var chipOpModeDDCPdVirtual = InternalParameters.Add(
                new VirtualParameter<bool>("Chip operating mode DDC power down", "ChipOpModeDDCPd", false)) as VirtualParameter<bool>;

            var ddcPwdConvert = new ActionConverter((source, target) =>
            {
                target.SetFirst(source.GetFirst<byte>() > 0);
            });
            InternalParameterBindings.CreateBinding(chipOpModeDDCPdVirtual, chipAppMode, ddcPwdConvert);
        }

        /// <summary>
        /// Adds six JESD status flags, all false and with no bindings; nothing in this class writes
        /// them.
        /// </summary>
        private void createJESDLinkStatusParameter()
        {
            InternalParameters.Add(new VirtualParameter<bool>("JESD CLK ERR", "jesdClkErr", false));
            InternalParameters.Add(new VirtualParameter<bool>("JESD REC CLK ERR", "jesdRecClkErr", false));
            InternalParameters.Add(new VirtualParameter<bool>("JESD RESET ERR", "jesdResetErr", false));
            InternalParameters.Add(new VirtualParameter<bool>("JESD CGS ERR", "jesdCgsErr", false));
            InternalParameters.Add(new VirtualParameter<bool>("JESD ILAS ERR", "jesdIlasErr", false));
            InternalParameters.Add(new VirtualParameter<bool>("FIFO Read READY", "fifoReadReady", false));

        }

        /// <summary>
        /// Built only for the chip named AD9213. Each virtual JESD setting is copied unchanged to
        /// and from its device field, and the stored code is the setting minus one, as the labels
        /// show: L = 16 is 15 and F = 2 is 1.
        /// </summary>
        private void createJesdVirtualParameter()
        {

            var chipAppModeValidator = new VirtualEnumerationValidator<byte>(new[]
            {
                                new EnumerationElement<byte>("Full bandwidth mode (High performance mode)", 0),
                                new EnumerationElement<byte>("DDC on", 1),
            });

            var chipAppModeParameterVirtual = new VirtualParameter<byte>("chip_app_mode", "chip_app_mode", 0, chipAppModeValidator, Widgets.Radio);
            InternalParameters.Add(chipAppModeParameterVirtual);
            // Unlike the bindings in the earlier methods, the device field comes first here. Both
            // lambdas are the same byte copy, so each direction passes the code through unchanged.
            InternalParameterBindings.CreateBinding(chipAppMode, chipAppModeParameterVirtual, new ActionConverter(
                (provider, consumer) =>
                {
                    var value = provider.GetFirst<byte>();
                    consumer.SetFirst(value);
                },
                (provider, consumer) =>
                {
                    var value = provider.GetFirst<byte>();
                    consumer.SetFirst(value);
                }));

            var laneCountValidator = new VirtualEnumerationValidator<byte>(new[]
            {
                                new EnumerationElement<byte>("L = 1", 0),
                                new EnumerationElement<byte>("L = 2", 1),
                                new EnumerationElement<byte>("L = 4", 3),
                                new EnumerationElement<byte>("L = 6", 5),
                                new EnumerationElement<byte>("L = 8", 7),
                                new EnumerationElement<byte>("L = 12", 11),
                                new EnumerationElement<byte>("L = 16", 15),
                            });
            // The default of 0x0F selects L = 16; lane counts without a listed code, such as 3,
            // are not offered.
            var laneCount = new VirtualParameter<byte>("jesd_l_cfg", "jesd_l_cfg", 0x0F, laneCountValidator, Widgets.Radio);
            InternalParameters.Add(laneCount);


            // Looked up without a cast; the converters read the value as a byte.
            var laneCountParameter = Parameters["jtx_l_cfg"];
            InternalParameterBindings.CreateBinding(laneCountParameter, laneCount, new ActionConverter(
                (provider, consumer) =>
                {
                    var value = provider.GetFirst<byte>();
                    consumer.SetFirst(value);
                },
                (provider, consumer) =>
                {
                    var value = provider.GetFirst<byte>();
                    consumer.SetFirst(value);
                }));


            //------------------------------------------------------------------------------------------

            var link1ModeValidator = new VirtualEnumerationValidator<byte>(new[]
            {
                                new EnumerationElement<byte>("Link connected to One Converters (M = 1)", 0),
                                new EnumerationElement<byte>("Link connected to Two Converters (M = 2)", 1),
                            });

            // The default of 0 is M = 1, one converter on the link.
            var link1Mode = new VirtualParameter<byte>("jesd_m_cfg", "jesd_m_cfg", 0, link1ModeValidator, Widgets.Radio);
            InternalParameters.Add(link1Mode);

            var chipLink1Mode = Parameters["jtx_m_cfg"];
            InternalParameterBindings.CreateBinding(chipLink1Mode, link1Mode, new ActionConverter(
                (provider, consumer) =>
                {
                    var value = provider.GetFirst<byte>();
                    consumer.SetFirst(value);
                },
                (provider, consumer) =>
                {
                    var value = provider.GetFirst<byte>();
                    consumer.SetFirst(value);
                }));


            //------------------------------------------------------------------------------------------

            var octetsPerFrameValidator = new VirtualEnumerationValidator<byte>(new[]
            {
                                new EnumerationElement<byte>("F = 1", 0),
                                new EnumerationElement<byte>("F = 2", 1),
                                new EnumerationElement<byte>("F = 4", 3),
                            
                            });

            // The default of 1 is F = 2; only 1, 2 and 4 octets per frame are offered.
            var octetsPerFrame = new VirtualParameter<byte>("jesd_f_cfg", "jesd_f_cfg", 1, octetsPerFrameValidator, Widgets.Radio);
            InternalParameters.Add(octetsPerFrame);


            var octetsPerFrameParameter = Parameters["jtx_f_cfg"];
            InternalParameterBindings.CreateBinding(octetsPerFrameParameter, octetsPerFrame, new ActionConverter(
                (provider, consumer) =>
                {
                    var value = provider.GetFirst<byte>();
                    consumer.SetFirst(value);
                },
                (provider, consumer) =>
                {
                    var value = provider.GetFirst<byte>();
                    consumer.SetFirst(value);
                }));


            //------------------------------------------------------------------------------------------

            var totalBitsPerSampleValidator = new VirtualEnumerationValidator<byte>(new[]
            {
                                new EnumerationElement<byte>("N' = 8", 7),
                                new EnumerationElement<byte>("N' = 12", 11),
                                new EnumerationElement<byte>("N' = 16", 15),
                            });

            // The default of 15 is N' = 16 bits per sample.
            var totalBitsPerSample = new VirtualParameter<byte>("jesd_np_cfg", "jesd_np_cfg", 15, totalBitsPerSampleValidator, Widgets.Radio);
            InternalParameters.Add(totalBitsPerSample);

            var totalBitsPerSampleParameter = Parameters["jtx_np_cfg"];
            InternalParameterBindings.CreateBinding(totalBitsPerSampleParameter, totalBitsPerSample, new ActionConverter(
                (provider, consumer) =>
                {
                    var value = provider.GetFirst<byte>();
                    consumer.SetFirst(value);
                },
                (provider, consumer) =>
                {
                    var value = provider.GetFirst<byte>();
                    consumer.SetFirst(value);
                }));

            //------------------------------------------------------------------------------------------

            var converterResolutionValidator = new VirtualEnumerationValidator<byte>(new[]
            {
                                new EnumerationElement<byte>("N = 7", 6),
                                new EnumerationElement<byte>("N = 8", 7),
                                new EnumerationElement<byte>("N = 9", 8),
                                new EnumerationElement<byte>("N = 10", 9),
                                new EnumerationElement<byte>("N = 11", 10),
                                new EnumerationElement<byte>("N = 12", 11),
                                new EnumerationElement<byte>("N = 13", 12),
                                new EnumerationElement<byte>("N = 14", 13),
                                new EnumerationElement<byte>("N = 15", 14),
                                new EnumerationElement<byte>("N = 16", 15),
                            });

            // The default of 15 is N = 16; resolutions from 7 to 16 bits map to codes 6 to 15.
            var converterResolution = new VirtualParameter<byte>("jesd_n_cfg", "jesd_n_cfg", 15, converterResolutionValidator, Widgets.Radio);
            InternalParameters.Add(converterResolution);

            var converterResolutionParameter = Parameters["jtx_n_cfg"];
            InternalParameterBindings.CreateBinding(converterResolutionParameter, converterResolution, new ActionConverter(
                (provider, consumer) =>
                {
                    var value = provider.GetFirst<byte>();
                    consumer.SetFirst(value);
                },
                (provider, consumer) =>
                {
                    var value = provider.GetFirst<byte>();
                    consumer.SetFirst(value);
                }));
        }
        #endregion
    }
}
