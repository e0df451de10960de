/*
 * Pins the rules under the jobs with the same EvaluationHost commands: how an NCO frequency packs
 * into tuning-word bytes, the decimation code conversions, which bindings run back from consumer
 * to provider, the SPI master's register traffic, the setup job's chip and revision branches, and
 * the Initialization wizard's divider choice, lane-rate check, forced complex-to-real and N
 * choices. Each test builds its own host, and failures are asserted as the "job: failed: message"
 * text the host prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Chip.AD9213.Helpers;
using Example;
using Xunit;
using static Tests.JobTests;

namespace Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void NcoTuningWordPacksLittleEndianAndSigned()
        {
            var host = EvaluationHost.Build();

            // Worked, with Fs 3e9: -750e6 is -1/4 of Fs; as a signed 48-bit word that is
            // 0xC000_0000_0000, stored lowest byte first, so bytes 0 to 4 are 0 and byte 5 is 0xC0
            // = 192.
            Run(host, "set:ClockInput=3000e6", "set:ddc_0_nco_freq=-750e6");

            Assert.Equal(new[] { "0", "0", "0", "0", "0", "192" }, Enumerable.Range(0, 6).Select(i => Value(host, "DDC0_PHASE_INC" + i)));
            // Setting the frequency to 0 clears the lower bytes, so each value after depends on
            // byte 5 alone: 0x40 is +1/4 of Fs = 750e6, 0xC0 is -1/4 = -750e6 and 0x80 is -1/2 =
            // -1500e6.
            Run(host, "set:ddc_0_nco_freq=0", "set:DDC0_PHASE_INC5=0x40");
            Assert.Equal("750000000", Value(host, "ddc_0_nco_freq"));
            Run(host, "set:DDC0_PHASE_INC5=0xC0");
            Assert.Equal("-750000000", Value(host, "ddc_0_nco_freq"));
            Run(host, "set:DDC0_PHASE_INC5=0x80");
            Assert.Equal("-1500000000", Value(host, "ddc_0_nco_freq"));
        }

        [Fact]
        public void DecimationCodesConvertBothWays()
        {
            // Pins single points of the code-to-ratio mappings in each direction, and that mode 0
            // with a null list gives a chip decimation ratio of 0.
            Assert.Equal(12M, ParameterCalculations.ConvertParameterToChipDecRatio(11));
            Assert.Equal(1M, ParameterCalculations.ConvertParameterToChipDecRatio(8));
            Assert.Equal(9, ParameterCalculations.ConvertChipDecRatioToParameter(6));
            Assert.Equal(1, ParameterCalculations.ConvertChipDecRatioToParameter(5));
            Assert.Equal(48, ParameterCalculations.DdcDecimationRatio(8, 1));
            Assert.Equal(0, ParameterCalculations.GetChipDecimationRatio(0, null));
        }

        [Fact]
        public void BindingsRunFromProviderToConsumerAndBackOnlyWithAReverse()
        {
            var host = EvaluationHost.Build();

            // Setting Fs leaves ClockInput at its default 10e9, since that binding has no reverse,
            // while CHIP_DEC_RATIO does reach c_dec_ratio.
            Run(host, "set:Fs=3000e6", "set:CHIP_DEC_RATIO=3");

            Assert.Equal("10000000000", Value(host, "ClockInput"));
            Assert.Equal("3", Value(host, "c_dec_ratio"));
            Assert.Equal("375000000", Value(host, "Fout"));
            // The N' and N codes are bound both ways: a set on either side shows on the other.
            Run(host, "set:jesd_np_cfg=7", "set:jtx_n_cfg=9");
            Assert.Equal("7", Value(host, "jtx_np_cfg"));
            Assert.Equal("9", Value(host, "jesd_n_cfg"));
            Assert.Equal("10", Value(host, "fpga.resolution"));
        }

        [Fact]
        public void SpiMasterReadsAndWritesThroughTheSpiMap()
        {
            var host = EvaluationHost.Build();
            // The value is put straight into the simulated converter registers, so the read has to
            // fetch it over SPI.
            host.Hardware.ConverterRegisters[0x4BF] = 0x5A;

            Assert.Equal("read 0x04BF = 0x5A", host.Execute("read:0x4BF"));
            // A read puts the address with bit 15 set, 0x84BF, in slot 0x22A and takes the answer
            // from slot 0x201, shifted left by 8.
            Assert.Equal(0x84BFu, host.Hardware.SpiMap[0x22A]);
            Assert.Equal(0x5Au << 8, host.Hardware.SpiMap[0x201]);
            host.Execute("write:0x4BF=0x12");
            Assert.Equal(0x12, host.Hardware.ConverterRegisters[0x4BF]);
        }

        /// <summary>
        /// Revision 3 completes and writes 0x10 to 0x681; revision 2 fails with the message and
        /// leaves 0x681 unwritten, which GetValueOrDefault reads as 0.
        /// </summary>
        [Theory]
        [InlineData(3, "AD9213Setup: done", 0x10)]
        [InlineData(2, "AD9213Setup: failed: Unsupported chip die revision.", 0x00)]
        public void SetupFollowsTheDieRevision(int revision, string result, int register0x681)
        {
            var host = EvaluationHost.Build();

            Assert.Contains(result, Run(host, "write:0x6=" + revision, "run:AD9213Setup"));
            Assert.Equal(register0x681, host.Hardware.ConverterRegisters.GetValueOrDefault(0x681));
        }

        [Fact]
        public void SetupOfTheAD9217TogglesItsRangeGain()
        {
            // An AD9217 on the Eval board still answers to the AD9213Setup job; its setup writes
            // 0x4A1, 0x4BD and 0x4C3 and never touches 0x525, which the AD9213's revision-zero
            // setup sets to 0x0F.
            var host = EvaluationHost.Build("Eval", "AD9217");

            Assert.Contains("AD9213Setup: done", host.Execute("run:AD9213Setup"));
            Assert.Equal(0x12, host.Hardware.ConverterRegisters[0x4A1]);
            Assert.Equal(0x01, host.Hardware.ConverterRegisters[0x4BD]);
            Assert.Equal(0x00, host.Hardware.ConverterRegisters[0x4C3]);
            Assert.False(host.Hardware.ConverterRegisters.ContainsKey(0x525));
        }

        [Fact]
        public void CheckStateFailsWithTheUnknownStateWhenNoImageLoads()
        {
            var host = EvaluationHost.Build();
            // The image is moved aside so none can load; the finally moves it back even when the
            // assert fails, because later tests load the same file.
            var image = Path.Combine(host.Fpga.PluginDirectory, "FPGAImages", "ad9213_image.ads8v1.gz");
            File.Move(image, image + ".away");
            try
            {
                Assert.Equal("CheckState: failed: Assertion failed: HardwareState is Unknown.", host.Execute("run:CheckState"));
            }
            finally
            {
                File.Move(image + ".away", image);
            }
        }

        [Fact]
        public void ResetNeedsAnAD9213OrAD9217Chip()
        {
            var host = EvaluationHost.Build();
            // Renaming the chip alone makes the reset fail, so the reset finds its chip by name.
            host.Chip.Name = "Other";

            Assert.Contains("Reset: failed: Could not find the AD9213 chip to reset!", host.Execute("run:Reset"));
        }

        [Theory]
        [InlineData("8000e6", "0")]
        [InlineData("2000e6", "5")]
        [InlineData("500e6", "13")]
        public void WizardPicksThePostVcoDividerFromTheLaneRate(string clock, string divider)
        {
            // With the L code at 15 each clock lands in a different lane-rate band: 8000e6 gives
            // divider 0, 2000e6 gives 5 and 500e6 gives 13. Only the last line, the apply reply,
            // is compared.
            var host = EvaluationHost.Build();

            Assert.Equal("apply: done", Run(host, "wizard:Initialization", "w:jesd_l_cfg=15", "w:ClockInput=" + clock, "apply").Split(Environment.NewLine).Last());
            Assert.Equal(divider, Value(host, "jtx_low_line_rate"));
        }

        [Fact]
        public void WizardRefusesALaneRateBelowTheLowestBand()
        {
            var host = EvaluationHost.Build();

            // At 100e6 the lane rate falls below every band, so apply fails and the controller's
            // message shows in the reply.
            var output = Run(host, "wizard:Initialization", "w:ClockInput=100e6", "apply");

            Assert.Contains("apply: failed:", output);
            Assert.Contains("Invalid lane line rate.", output);
        }

        [Fact]
        public void WizardForcesComplexToRealForTheEdgeDecimationCodesAndReleasesIt()
        {
            var host = EvaluationHost.Build();

            // With app mode 1, codes 9 and 14 force complex-to-real on and then off and disable
            // its control, with ddc_dec_ratio at 8 and 12; passing through 0 to code 10 releases
            // it, false and enabled again.
            var forcedOn = Run(host, "wizard:Initialization", "w:chip_app_mode=1", "w:c_dec_ratio=9");
            Assert.Contains("DDC0_C2R_EN = True (disabled)", forcedOn);
            Assert.Contains("ddc_dec_ratio = 8", forcedOn);
            Assert.Contains("CHIP_I_ONLY = True", forcedOn);
            var forcedOff = host.Execute("w:c_dec_ratio=14");
            Assert.Contains("DDC0_C2R_EN = False (disabled)", forcedOff);
            Assert.Contains("ddc_dec_ratio = 12", forcedOff);
            Assert.Contains("ddc_dec_ratio = 8", Run(host, "w:c_dec_ratio=0", "w:c_dec_ratio=10"));
            var c2r = host.Wizard.Steps.SelectMany(s => s.Parameters).Single(p => p.Id == "DDC0_C2R_EN").ParameterViewModel;
            Assert.Equal(false, c2r.Value);
            Assert.True(c2r.ParameterIsEnabled);
        }

        [Fact]
        public void WizardOffersNoNAboveNPrimeAndClampsIt()
        {
            var host = EvaluationHost.Build();

            // The trailing newline in each expected line proves the choice list ends there: N'
            // code 7 offers up to N = 8, code 11 up to N = 12, while the N code shown stays 7.
            var eight = Run(host, "wizard:Initialization", "w:jesd_np_cfg=7");
            Assert.Contains("jesd_n_cfg = 7 choices: N = 7, N = 8" + Environment.NewLine, eight);
            var twelve = host.Execute("w:jesd_np_cfg=11");
            Assert.Contains("jesd_n_cfg = 7 choices: N = 8, N = 9, N = 10, N = 11, N = 12" + Environment.NewLine, twelve);
        }

        [Fact]
        public void WizardOfTheAD9217SetsTheFpgaChipToChipLink()
        {
            var host = EvaluationHost.Build("Eval", "AD9217");

            // On the Eval board the AD9217 wizard has no jesd_m_cfg, and apply turns on the FPGA's
            // chip-to-chip link, seen in FPGA map slot 0x60. Both AD9217 cases keep RefClock at
            // ClockInput / 16 (3e9 / 16 = 187.5e6, 6e9 / 16 = 375e6), where the AD9213 wizard
            // shows / 8.
            var output = Run(host, "wizard:Initialization", "w:ClockInput=3000e6", "apply");

            Assert.Contains("Fout = 3000000000", output);
            Assert.Contains("RefClock = 187500000", output);
            Assert.DoesNotContain("jesd_m_cfg", output);
            Assert.Equal("True", Value(host, "fpga.c2c_en"));
            Assert.Equal(1u, host.Hardware.FpgaMap[0x60]);
            // Building with only the chip name keeps the default board, whose wizard presets Fout
            // at 6e9.
            var onTheAD9213Board = EvaluationHost.Build(chipName: "AD9217").Execute("wizard:Initialization");
            Assert.Contains("Fout = 6000000000", onTheAD9213Board);
            Assert.Contains("RefClock = 375000000", onTheAD9213Board);
        }

        [Fact]
        public void ChannelsAreComplexOnlyWithTheDdcOnAndNoComplexToReal()
        {
            var host = EvaluationHost.Build();

            // With the DDC on but complex-to-real also on, channel A and the global capture
            // settings both come out not complex.
            var output = Run(host, "set:DDC0_C2R_EN=True", "set:chip_app_mode=1", "capture:5,6");

            Assert.Contains("Channel A: enabled, not complex", output);
            Assert.Contains("IsComplexToRealConversionEnabled = True", output);
            Assert.False(host.Chip.GlobalCaptureSettings.IsComplex);
        }

        [Fact]
        public void SdramSizeRoundsUpAndDoublesForComplex()
        {
            var host = EvaluationHost.Build();

            // Worked: 1000 real samples round up to one SDRAM unit; app mode 1 makes the samples
            // complex and doubles that to 2.
            Run(host, "set:validatedSampleCount=1000", "capture:1");
            Assert.Equal("1", Value(host, "fpga.capture_size_sdram"));
            Run(host, "set:chip_app_mode=1", "capture:1");
            Assert.Equal("2", Value(host, "fpga.capture_size_sdram"));
        }
    }
}
