/*
 * Sets up a single-channel JESD204B capture chip on top of the base AD9213 chip: it creates
 * internal virtual parameters for two-tone and intermodulation analysis, links capture and
 * JESD204B link settings to chip parameters through bindings, sets capture defaults and installs a
 * capture controller. During capture, a sample conversion step passes the samples through
 * unchanged and copies current chip and analysis settings into each channel's meta information.
 * Bind ties this chip's shared settings to another chip's parameters of the same id, with that
 * chip's bindings disabled for the duration of the pass. InitializeCaptureParameters must create
 * the analysis parameters before a capture runs, because the conversion step reads them from
 * fields.
 */
using Chip.GenericFpga.HadFpgaSupport;
using AnalogDevices.Csa;
using AnalogDevices.Csa.Classes;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.Devices.Parameters.Converters;
using AnalogDevices.Csa.Evaluation.Capture;
using AnalogDevices.Csa.Evaluation.Capture.Enumerations;
using AnalogDevices.Csa.Evaluation.Capture.Interfaces;
using AnalogDevices.Csa.Evaluation.Capture.Standard;
using Chip.AD9213.Helpers;
using Chip.AD9213.RegisterControllers;
using AnalogDevices.Csa.Evaluation.Data;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Evaluation.Chips.Interfaces;
using AnalogDevices.Csa.Evaluation.Control;
using AnalogDevices.Csa.Evaluation.Data.Analysis;
using AnalogDevices.Csa.Evaluation.Data.Analysis.Interfaces;
using AnalogDevices.Csa.Evaluation.Data.Enumerations;
using AnalogDevices.Csa.Evaluation.Data.Interfaces;
using AnalogDevices.Csa.Evaluation.Devices.Interfaces;
using AnalogDevices.Csa.Numerics;
using AnalogDevices.Csa.UI;
using AnalogDevices.Csa.Validation;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;

namespace Chip.AD9213
{
    /// <summary>
    /// Capture-side chip whose parameters are wired together at initialization and which can be
    /// bound to a second chip through IBindableChip.
    /// </summary>
    public sealed class AD9213CaptureChip : AD9213ChipBase, IBindableChip
    {
        /// <summary>
        /// Id prefix of the chip's virtual parameters, used to look up values such as Fout, Fs and
        /// ddc_0_nco_freq; TwoToneSetup strips it so that channel settings bind to the global
        /// setting by its plain id.
        /// </summary>
        private const string VirtualParameterPrefix = "virtual-parameter-";

        #region New Parameters
        /// <summary>
        /// required parameter definition
        /// Upper lowest of 2 tone frequency boundary
        /// </summary>
        IDeviceParameter minUpperInterModFreqMHz;

        /// <summary>
        /// required parameter definition
        /// Upper highest of 2 tone frequency boundary
        /// </summary>
        IDeviceParameter maxUpperInterModFreqMHz;

        /// <summary>
        /// required parameter definition
        /// Lower lowest of 2 tone frequency boundary
        /// </summary>
        IDeviceParameter minLowerInterModFreqMHz;

        /// <summary>
        /// required parameter definition
        /// Lower highest of 2 tone frequency boundary
        /// </summary>
        IDeviceParameter maxLowerInterModFreqMHz;

        /// <summary>
        /// required parameter definition
        /// Max InterMod evaluation level
        /// </summary>
        IDeviceParameter maxInterModLevel;

        /// <summary>
        /// required parameter definition
        /// Min InterMod power
        /// </summary>
        IDeviceParameter minInterModPower;


        /// <summary>
        /// required parameter definition
        /// Min InterMod percent
        /// </summary>
        IDeviceParameter minInterModPercent;

        /// <summary>
        /// required parameter definition
        /// Max InterMod percent
        /// </summary>
        IDeviceParameter maxInterModPercent;

        /// <summary>
        /// required parameter definition
        /// Bool needed IsPowerInPercent
        /// </summary>
        IDeviceParameter usePercent;


        /// <summary>
        /// Frequencies of the two user-entered fundamentals in MHz, default zero, copied into meta
        /// information on every conversion.
        /// </summary>
        IDeviceParameter userInputFund1MHz;
        IDeviceParameter userInputFund2MHz;

        /// <summary>
        /// Analysis switches and values, all default false or zero; like the fields above they are
        /// only forwarded to the analysis through meta information, and nothing here interprets
        /// them.
        /// </summary>
        IDeviceParameter clearFundamentals;
        IDeviceParameter isTwoTone;
        IDeviceParameter clearFundamental;
        IDeviceParameter openFrequencyBoundaries;
        /// <summary>
        /// Single-tone fundamental frequency in MHz and a decimal value that goes out under the
        /// FundSearchSSB key; both use the MHz range validator.
        /// </summary>
        IDeviceParameter userInputFund1SglToneMHz;
        IDeviceParameter fundSearchSSB;
        #endregion

        public AD9213CaptureChip(IAnalyzerFactory factory)
            : base(factory)
        {
        }

        /// <summary>
        /// Creates one binding per shared setting, for every global capture setting or JESD204B
        /// setting whose unique id also exists on the other chip; settings with no matching id are
        /// skipped without error.
        /// </summary>
        public void Bind(ChipBase other)
        {
            try
            {
                // Bindings on the other chip stay off while the new bindings are created, and the
                // finally block turns them back on even when reflection or binding creation
                // throws.
                other.DisableBindings();
                foreach (var pair in (from p in GlobalCaptureSettings.Concat(Jesd204BInterface.JESD204BSettings)
                                      select new
                                      {
                                          Parameter = p,
                                          UniqueId = p.UniqueId
                                      }))
                {
                    IDeviceParameter otherParameter;
                    if (other.Parameters.TryGetParameter(pair.UniqueId, out otherParameter))
                    {
                        // BindParameters is generic in the value type, so it is closed over each
                        // parameter's runtime DataType and called by reflection; a DataType that
                        // fails its IEquatable<T> constraint makes MakeGenericMethod throw, and
                        // exceptions thrown inside are wrapped by Invoke.
                        typeof(AD9213CaptureChip).GetMethod("BindParameters", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                            .MakeGenericMethod(pair.Parameter.DataType)
                            .Invoke(this, new object[]
                       {
                           pair.Parameter,
                           otherParameter,
                           other
                       });
                    }
                }
            }
            finally
            {
                other.EnableBindings();
            }

            // A name match on the other chip swaps the register controller of this chip's memory
            // map; this happens after the bindings exist and outside the try block.
            if (other.Name.Contains("ADS8"))
            {
                MemoryMap.InitializeRegisterController(new ADS8SpiMasterRegisterController());
            }
        }

        /// <summary>
        /// Order matters: the base parameters and the analysis parameters must exist before the
        /// bindings and channels that use them, and the capture controller is installed last, after
        /// the channels.
        /// </summary>
        protected override void InitializeCaptureParameters()
        {
            base.InitializeCaptureParameters();

            InitializeTwoToneParameters();

            if (Name.Contains("AD9213"))
            {
                // The JESD204B link bindings are only made when the chip's own name contains the
                // part string; other names keep the standard JESD settings unbound from the chip
                // registers.
                BindJesd204BParameters();
            }
            BindStandardCaptureParameters();

            DataMetaInformation dataMetaInformation = new DataMetaInformation();
            // Exactly one data source, index 0, fed by the shared JESD204B settings and meta
            // information object.
            var channels = new[]
             {
                 new Jesd204BDeviceDataSource(this, dataMetaInformation, 0, Jesd204BInterface.JESD204BSettings, "Channel A"),
             };

            TwoToneSetup(channels);

            InitializeChannels(channels);

            //  Set defaults
            GlobalCaptureSettings.SetDefaultValue("samplefreq", ((IDeviceParameter<decimal>)Parameters[VirtualParameterPrefix + "Fout"]).Data);
            GlobalCaptureSettings.SetDefaultValue("samplecount", 65536);
            GlobalCaptureSettings.SetDefaultValue("bytespersample", 2);
            GlobalCaptureSettings.SetDefaultValue("resolution", 16);
            GlobalCaptureSettings.SetDefaultValue("updatemode", CaptureUpdateMode.Internal);
            GlobalCaptureSettings.SetDefaultValue("displayunits", Units.Volt);
            GlobalCaptureSettings.SetDefaultValue("encoding", BinaryNumberFormat.Twos_Complement);

            // Channels keep their own capture settings, which TwoToneSetup has bound to the global
            // ones except the complex and enabled flags.
            ChannelConfiguration.UseGlobalCaptureParameters = false;
            ChannelConfiguration.AutoSequence = true;
            ChannelConfiguration.Interleaved = true;
            ChannelConfiguration.UseParallelCapture = true;

            // Offers only powers of two below 2^30 divided by bytes per sample; with 2 bytes per
            // sample the limit is 2^29, so the list runs 1, 2, 4 up to 268435456 (2^28), 29
            // entries. TakeWhile stops the sequence long before Math.Pow cast to int could
            // overflow.
            VirtualEnumerationValidator<BigInteger> sampleCountValidator = new VirtualEnumerationValidator<BigInteger>(Enumerable.Range(0, int.MaxValue)
                                                                                                                       .Select(x => (int)Math.Pow(2, x))
                                                                                                                       .TakeWhile(y => y < Math.Pow(2, 30) / GlobalCaptureSettings.BytesPerSample)
                                                                                                                       .Select(y => new EnumerationElement<BigInteger>(y.ToString(), new BigInteger(y))));

            // The combo-box parameter starts at 65536, matching the samplecount default above.
            var sampleCountParameter = new VirtualParameter<BigInteger>("Sample Count", "validatedSampleCount", 65536, sampleCountValidator, Widgets.ComboBox);
            InternalParameters.Add(sampleCountParameter);

            // Both directions copy the BigInteger unchanged, so the validated combo-box value and
            // the global samplecount mirror each other.
            InternalParameterBindings.CreateBinding(GlobalCaptureSettings["samplecount"],
                 sampleCountParameter, new ActionConverter(
                 (provider, consumer) => consumer.SetFirst(provider.GetFirst<BigInteger>()),
                 (provider, consumer) => consumer.SetFirst(provider.GetFirst<BigInteger>())));

            // The demuxer splits the captured stream across channels and is owned by the
            // controller created next.
            MultiChannelDemuxerBase demuxer = new StandardMultiChannelDemuxer(this);
            IDataCaptureController controller = new HadDataCaptureController(this, demuxer);
            this.InitializeCaptureController(controller);
        }

        /// <summary>
        /// All channels share one SampleConverter, so every channel's meta information is filled by
        /// the same ConvertMetaInformation.
        /// </summary>
        private void TwoToneSetup(Jesd204BDeviceDataSource[] channels)
        {
            SampleConverter sampleConverter = new SampleConverter(ConvertMetaInformation);
            foreach (Jesd204BDeviceDataSource channel in channels)
            {
                channel.AddConversionStep(sampleConverter, "Adds parameters needed for DDC analysis to meta-data information");

                // Any global setting whose id contains iscomplex or isenabled is left unbound so
                // each channel keeps its own value; the others are bound by id with the virtual
                // prefix removed.
                foreach (var standardParameter in GlobalCaptureSettings.Where(p => !p.UniqueId.Contains("iscomplex") && !p.UniqueId.Contains("isenabled")))
                {
                    channel.CaptureSettings.BindToGlobal(this, InternalParameterBindings, standardParameter.UniqueId.Replace(VirtualParameterPrefix, string.Empty));
                }
            }
        }

        /// <summary>
        /// Returns the samples untouched and only writes to the target meta information, which must
        /// be a DataMetaInformation, since the as-cast gives null otherwise and the first write
        /// would then fail. The lookups run on every call, so values reflect the chip state at
        /// conversion time.
        /// </summary>
        private IEnumerable<double> ConvertMetaInformation(IEnumerable<double> convertFrom, IDataMetaInformation convertFromInfo, IDataMetaInformation convertToInfo)
        {
            // FirstOrDefault returns null when no parameter has this id and type, and reading Data
            // from it then throws; both parameters must exist as decimal and bool parameters
            // respectively.
            IDeviceParameter<decimal> ddc0NcoFrequency = Parameters.OfType<IDeviceParameter<decimal>>().FirstOrDefault(p => p.UniqueId == (VirtualParameterPrefix + "ddc_0_nco_freq"));
            IDeviceParameter<bool> ddc0C2REnable = Parameters.OfType<IDeviceParameter<bool>>().FirstOrDefault(p => p.UniqueId == "DDC0_C2R_EN");
            DataMetaInformation metaInformation = convertToInfo as DataMetaInformation;
            metaInformation["NcoFrequency"] = ddc0NcoFrequency.Data;
            metaInformation["AdcSampleFrequency"] = Parameters[VirtualParameterPrefix + "Fs"].Data;

            // CHIP_DEC_RATIO holds a byte code, not the ratio itself; the helper converts the code
            // to the decimal ratio written to meta information.
            decimal chipDecRatio = ParameterCalculations.ConvertParameterToChipDecRatio((byte)Parameters["CHIP_DEC_RATIO"].Data);
            metaInformation["ChipDecimationRatio"] = chipDecRatio;

            metaInformation["IsComplexToRealConversionEnabled"] = ddc0C2REnable.Data;
            // DDC is reported on for any nonzero chip application mode, and off only for mode 0.
            metaInformation["IsDDCOn"] = ChipAppMode.Data != 0;

            // The remaining keys copy the analysis parameters created in
            // InitializeTwoToneParameters, so that method must have run before any conversion.
            metaInformation["MaxUpperInterModFreqMHz"] = maxUpperInterModFreqMHz.Data;
            metaInformation["MinUpperInterModFreqMHz"] = minUpperInterModFreqMHz.Data;
            metaInformation["MaxLowerInterModFreqMHz"] = maxLowerInterModFreqMHz.Data;
            metaInformation["MinLowerInterModFreqMHz"] = minLowerInterModFreqMHz.Data;
            metaInformation["MaxInterModLevel"] = maxInterModLevel.Data;
            
            metaInformation["MinInterModPower"] = minInterModPower.Data;
            metaInformation["MinInterModPercent"] = minInterModPercent.Data;
            metaInformation["MaxInterModPercent"] = maxInterModPercent.Data;
            metaInformation["UsePercent"] = usePercent.Data;

            metaInformation["ClearFundamentals"] = clearFundamentals.Data;
            metaInformation["UserInputFund1MHz"] = userInputFund1MHz.Data;
            metaInformation["UserInputFund2MHz"] = userInputFund2MHz.Data;
            metaInformation["IsTwoTone"] = isTwoTone.Data;
            metaInformation["ClearFundamental"] = clearFundamental.Data;
            metaInformation["OpenFrequencyBoundaries"] = openFrequencyBoundaries.Data;
            metaInformation["UserInputFund1SglToneMHz"] = userInputFund1SglToneMHz.Data;
            metaInformation["FundSearchSSB"] = fundSearchSSB.Data;

            return convertFrom;
        }

        /// <summary>
        /// Creates the analysis parameters as internal virtual parameters and keeps the returned
        /// references in fields for ConvertMetaInformation.
        /// </summary>
        private void InitializeTwoToneParameters()
        {
            // One validator shared by all MHz parameters: full decimal range, zero default,
            // displayed with mega prefix and hertz unit, so any decimal value is accepted.
            var validatorDecimal = new VirtualRangeValidator<decimal>(decimal.MinValue, decimal.MaxValue, decimal.Zero, Prefixes.Mega, Units.Hertz);
            minUpperInterModFreqMHz = InternalParameters.Add(new VirtualParameter<decimal>("minUpperInterModFreqMHz", "minUpperInterModFreqMHz", decimal.Zero, validatorDecimal));
            maxUpperInterModFreqMHz = InternalParameters.Add(new VirtualParameter<decimal>("maxUpperInterModFreqMHz", "maxUpperInterModFreqMHz", decimal.Zero, validatorDecimal));
            minLowerInterModFreqMHz = InternalParameters.Add(new VirtualParameter<decimal>("minLowerInterModFreqMHz", "minLowerInterModFreqMHz", decimal.Zero, validatorDecimal));
            maxLowerInterModFreqMHz = InternalParameters.Add(new VirtualParameter<decimal>("maxLowerInterModFreqMHz", "maxLowerInterModFreqMHz", decimal.Zero, validatorDecimal));
            // An int parameter with default 11 and no validator, unlike the decimal bounds.
            maxInterModLevel = InternalParameters.Add(new VirtualParameter<int>("maxInterModLevel", "maxInterModLevel", 11));
            var validatorDecibelDecimal = new VirtualRangeValidator<decimal>(decimal.MinValue, decimal.MaxValue, decimal.Zero, Prefixes.None, Units.Decibel);
            minInterModPower = InternalParameters.Add(new VirtualParameter<decimal>("minInterModPower", "minInterModPower", decimal.Zero, validatorDecibelDecimal));
            // The two percent values get no validator or unit, unlike the power value with its
            // decibel validator.
            minInterModPercent = InternalParameters.Add(new VirtualParameter<decimal>("minInterModPercent", "minInterModPercent", decimal.Zero));
            maxInterModPercent = InternalParameters.Add(new VirtualParameter<decimal>("maxInterModPercent", "maxInterModPercent", decimal.Zero));
            usePercent = InternalParameters.Add(new VirtualParameter<bool>("usePercent", "usePercent", false, Widgets.CheckBox));
            userInputFund1MHz = InternalParameters.Add(new VirtualParameter<decimal>("userInputFund1MHz", "userInputFund1MHz", decimal.Zero, validatorDecimal));
            userInputFund2MHz = InternalParameters.Add(new VirtualParameter<decimal>("userInputFund2MHz", "userInputFund2MHz", decimal.Zero, validatorDecimal));
            clearFundamentals = InternalParameters.Add(new VirtualParameter<bool>("clearFundamentals", "clearFundamentals", false, Widgets.CheckBox));
            isTwoTone = InternalParameters.Add(new VirtualParameter<bool>("isTwoTone", "isTwoTone", false, Widgets.CheckBox));
            clearFundamental = InternalParameters.Add(new VirtualParameter<bool>("clearFundamental", "clearFundamental", false, Widgets.CheckBox));
            openFrequencyBoundaries = InternalParameters.Add(new VirtualParameter<bool>("openFrequencyBoundaries", "openFrequencyBoundaries", false, Widgets.CheckBox));
            userInputFund1SglToneMHz = InternalParameters.Add(new VirtualParameter<decimal>("userInputFund1SglToneMHz", "userInputFund1SglToneMHz", decimal.Zero, validatorDecimal));
            fundSearchSSB = InternalParameters.Add(new VirtualParameter<decimal>("fundSearchSSB", "fundSearchSSB", decimal.Zero, validatorDecimal));

            // Derived flag that starts true, matching the false default of isTwoTone.
            IDeviceParameter isNotTwoToneParameter = InternalParameters.Add(new VirtualParameter<bool>("isNotTwoTone", "isNotTwoTone", true));
            // The consumer receives the negation of the provided bool, so isTwoTone true gives
            // isNotTwoTone false; the reverse converter is null, so the value is only ever carried
            // one way.
            InternalParameterBindings.CreateBinding(isNotTwoToneParameter, isTwoTone,
                new ActionConverter((provider, consumer) =>
                {
                    var isNotTwoTone = !provider.GetFirst<bool>();

                    consumer.SetFirst(isNotTwoTone);
                }, null));
        }

        /// <summary>
        /// Binds global capture settings to chip parameters, skipping each one the global settings
        /// do not define.
        /// </summary>
        private void BindStandardCaptureParameters()
        {
            IDeviceParameter samplefreqParam;
            if (GlobalCaptureSettings.TryGetParameter("samplefreq", out samplefreqParam))
            {
                // The sample frequency follows the virtual Fout value through a plain decimal
                // copy.
                InternalParameterBindings.CreateBinding(samplefreqParam, Parameters[VirtualParameterPrefix + "Fout"], new DecimalToDecimalConverter());
            }
            IDeviceParameter iscomplexParam;
            // First throws when no parameter has the CHIP_I_ONLY id, so the chip must define it
            // even when iscomplex is absent.
            var chipIOnly = Parameters.First(p => p.UniqueId == "CHIP_I_ONLY") as IDeviceParameter<bool>;
            if (GlobalCaptureSettings.TryGetParameter("iscomplex", out iscomplexParam))
            {
                // The consumer side is the pair {iscomplex, CHIP_I_ONLY} and DDC0_C2R_EN is the
                // provider: with C2R enabled, CHIP_I_ONLY becomes true and iscomplex false; with
                // it disabled, CHIP_I_ONLY is false and iscomplex true. No reverse converter is
                // given.
                InternalParameterBindings.CreateBinding(new IDeviceParameter[]
                    {
                        iscomplexParam,
                        chipIOnly
                    }, Parameters["DDC0_C2R_EN"], new ActionConverter((provider, consumer) =>
                    {
                        var isIQ = provider.GetFirst<bool>();
                        var isReal = !isIQ;

                        consumer.SetData("CHIP_I_ONLY", isIQ);
                        consumer.SetFirst(isReal);
                    }, null));
            }
        }

        /// <summary>
        /// Lets callers such as a bound chip re-run every internal binding so dependent values are
        /// recomputed from current data.
        /// </summary>
        public void RefreshBindings()
        {
            InternalParameterBindings.RefreshBindings();
        }

        /// <summary>
        /// Each JESD204B link setting follows its chip configuration parameter as a one-way copy of
        /// the same value; LaneLineRate comes from a virtual parameter and the scrambling flag is a
        /// bool.
        /// </summary>
        private void BindJesd204BParameters()
        {
            // The as-cast gives null if the interface parameters are not the standard set, and the
            // first index would then throw.
            StandardJesd204BParameters standardJesd204BParameters = ((Jesd204BInterface.Parameters) as StandardJesd204BParameters);
            //  M
            InternalParameterBindings.CreateBinding(standardJesd204BParameters["m"], Parameters["jtx_m_cfg"], new ActionConverter((IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer) =>
            {
                consumer.SetFirst(provider.GetFirst<byte>());
            }, null));
            //  L
            InternalParameterBindings.CreateBinding(standardJesd204BParameters["l"], Parameters["jtx_l_cfg"], new ActionConverter((IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer) =>
            {
                consumer.SetFirst(provider.GetFirst<byte>());
            }, null));
            //  F
            InternalParameterBindings.CreateBinding(standardJesd204BParameters["f"], Parameters["jtx_f_cfg"], new ActionConverter((IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer) =>
            {
                consumer.SetFirst(provider.GetFirst<byte>());
            }, null));
            //  N'
            InternalParameterBindings.CreateBinding(standardJesd204BParameters["np"], Parameters["jtx_np_cfg"], new ActionConverter((IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer) =>
            {
                consumer.SetFirst(provider.GetFirst<byte>());
            }, null));
            //  SCR
            InternalParameterBindings.CreateBinding(standardJesd204BParameters["scr"], Parameters["jtx_scr_cfg"], new ActionConverter((IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer) =>
            {
                consumer.SetFirst(provider.GetFirst<bool>());
            }, null));
            //  K
            InternalParameterBindings.CreateBinding(standardJesd204BParameters["k"], Parameters["jtx_k_cfg"], new ActionConverter((IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer) =>
            {
                consumer.SetFirst(provider.GetFirst<byte>());
            }, null));
            //  LaneLineRate
            InternalParameterBindings.CreateBinding(standardJesd204BParameters["lanelinerate"], Parameters[VirtualParameterPrefix + "LaneLineRate"], new ActionConverter((IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer) =>
            {
                consumer.SetFirst(provider.GetFirst<decimal>());
            }, null));
            //  S
            InternalParameterBindings.CreateBinding(standardJesd204BParameters["s"], Parameters["jtx_s_cfg"], new ActionConverter((IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer) =>
            {
                consumer.SetFirst(provider.GetFirst<byte>());
            }, null));
            //  N
            InternalParameterBindings.CreateBinding(standardJesd204BParameters["n"], Parameters["jtx_n_cfg"], new ActionConverter((IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer) =>
            {
                consumer.SetFirst(provider.GetFirst<byte>());
            }, null));
            //  Global
            InternalParameterBindings.CreateBinding(GlobalCaptureSettings["resolution"], Parameters["jtx_n_cfg"], new ActionConverter((provider, consumer) =>
            {
                var value = provider.GetFirst<byte>();

                consumer.SetFirst(value + 1);
                GlobalCaptureSettings.BitOffset = (15 - value);
            }, (provider, consumer) =>
            {
                var value = provider.GetFirst<int>();

                // The int resolution is narrowed to a byte after subtracting one, so values
                // outside 1 to 256 wrap.
                consumer.SetFirst((byte)(value - 1));
                GlobalCaptureSettings.BitOffset = (16 - value);
            }));
        }

        /// <summary>
        /// Makes a one-way binding that copies the value unchanged, passing both devices to the
        /// binding; Bind calls this by reflection with T set to the parameter's own DataType.
        /// </summary>
        private void BindParameters<T>(IDeviceParameter parameterThis, IDeviceParameter parameterOther, IDevice other) where T : IEquatable<T>
        {
            // Invoked through Bind, T always equals DataType, so the throw below is only reached
            // on a direct call with a different T.
            if (parameterThis.DataType == typeof(T))
            {
                ActionConverter converter = new ActionConverter((provider, consumer) => consumer.SetFirst(provider.GetFirst<T>()), null);
                InternalParameterBindings.CreateBinding(parameterOther, parameterThis, converter, other, this);
                return;
            }

            throw new InvalidOperationException("Parameter id={0} is not supported use BindParameters".FormatCurrent(parameterThis.UniqueId));
        }
    }
}
