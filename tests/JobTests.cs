/*
 * Drives each plug-in job end to end on a freshly built EvaluationHost through its text commands:
 * write: and read: for raw registers, set: and get: for parameters, run: for jobs, wizard:, w: and
 * apply for wizards, and capture: for sample data. Assertions check the replies, which read as
 * "name: done" or "name: failed: message", and the simulated hardware's dictionaries behind the
 * converter, the FPGA and its SPI map. The Run and Value helpers are shared with RuleTests through
 * a static import, so both classes talk to the host the same way.
 */
using System;
using System.IO;
using System.Linq;
using AnalogDevices.Csa.Evaluation.Devices.Sequences;
using AnalogDevices.Csa.UI.Transactions;
using Chip.AD9213.Helpers;
using Chip.AD9213.RegisterControllers;
using Example;
using Xunit;

// The plug-ins share static transactions, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One test a job, through the example's wiring.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Feeds each command to host.Execute in order and joins the replies with
        /// Environment.NewLine, so a test can match one reply with Contains or split the whole
        /// output back into lines; all commands act on the same host, so later ones see what
        /// earlier ones set.
        /// </summary>
        internal static string Run(EvaluationHost host, params string[] commands)
            => string.Join(Environment.NewLine, commands.Select(host.Execute));

        /// <summary>
        /// Takes the text after the first " = " in the reply to "get:&lt;id&gt;"; a reply without
        /// that separator makes index 1 out of range and the test throws, and a value that itself
        /// holds " = " comes back cut at it.
        /// </summary>
        internal static string Value(EvaluationHost host, string id)
            => host.Execute("get:" + id).Split(" = ")[1];

        [Fact]
        public void JoiningTheControllerSendsChipRegistersOverTheFpgaSpiMaster()
        {
            var host = EvaluationHost.Build();

            // Chip registers go through the FPGA's SPI-master controller, so a write lands both in
            // the converter registers and in the SPI map; slot 0x22A then holds the written data
            // shifted left by 8, 0x100 for a 1.
            Assert.IsType<ADS8SpiMasterRegisterController>(host.Chip.MemoryMap.RegisterController);
            host.Execute("write:0x570=1");
            Assert.Equal(1, host.Hardware.ConverterRegisters[0x570]);
            Assert.Equal(0x1u << 8, host.Hardware.SpiMap[0x22A]);
            Assert.Equal("read 0x0570 = 0x01", host.Execute("read:0x570"));
        }

        [Fact]
        public void ProgramFpgaLoadsTheImage()
        {
            var host = EvaluationHost.Build();

            Assert.Contains("ProgramFpga: done", Run(host, "run:ProgramFpga"));
            // Only the file name is compared, so the test does not depend on where the plug-in
            // folder lies.
            Assert.Equal("ad9213_image.ads8v1.gz", Path.GetFileName(host.Hardware.LoadedImage));
        }

        [Fact]
        public void CheckStateReadsThePllStatus()
        {
            var host = EvaluationHost.Build();

            var output = Run(host, "write:0x501=0x80", "run:CheckState");

            Assert.Contains("CheckState: done" + Environment.NewLine + "FPGA image loaded", output);
            Assert.Equal("True", Value(host, "PLL Locked"));
        }

        [Fact]
        public void ResetBringsChipAndFpgaBackToDefaults()
        {
            var host = EvaluationHost.Build();

            // jtx_m_cfg is moved off its default first, so the 0 read back proves the reset
            // rewrote it, and the FPGA's link0_m_param is checked to show the reset reaches the
            // FPGA as well.
            Assert.Contains("Reset: done", Run(host, "set:jtx_m_cfg=1", "run:Reset"));
            Assert.Equal("0", Value(host, "jtx_m_cfg"));
            Assert.Equal("0", Value(host, "fpga.link0_m_param"));
            Assert.True(host.Chip.BindingsEnabled);
        }

        [Fact]
        public void SetupRunsTheRevisionZeroSteps()
        {
            var host = EvaluationHost.Build();

            var output = Run(host, "run:AD9213Setup", "read:0x0", "read:0x525", "read:0x4012");

            // Comparing the whole split output pins the order of the replies and that the setup
            // prints nothing beyond its done line; with no write to 0x6 the setup takes its
            // revision-zero path.
            Assert.Equal(new[] { "AD9213Setup: done", "read 0x0000 = 0xA5", "read 0x0525 = 0x0F", "read 0x4012 = 0x08" }, output.Split(Environment.NewLine));
        }

        [Fact]
        public void FsFollowsTheClockAndFoutTheDecimation()
        {
            var host = EvaluationHost.Build();

            // Worked: ClockInput 3000e6 gives Fs 3e9 and Fs/4 750e6; c_dec_ratio code 2 shows as
            // CHIP_DEC_RATIO 2 and, as the capture test's ChipDecimationRatio of 4 shows, means a
            // division by 4, so Fout is 3e9 / 4 = 750e6.
            Run(host, "set:ClockInput=3000e6", "set:c_dec_ratio=2", "set:CHIP_DP_APP_MODE=1");

            Assert.Equal("3000000000", Value(host, "Fs"));
            Assert.Equal("750000000", Value(host, "Fs/4"));
            Assert.Equal("2", Value(host, "CHIP_DEC_RATIO"));
            Assert.Equal("750000000", Value(host, "Fout"));
            Assert.Equal("False", Value(host, "FullBandwidthMode"));
            Assert.Equal("True", Value(host, "ChipOpModeDDCPd"));
            // CHIP_I_ONLY follows DDC0_C2R_EN only while the app mode is 1; setting the mode back
            // to 0 clears it with complex-to-real still on.
            Run(host, "set:DDC0_C2R_EN=True");
            Assert.Equal("True", Value(host, "CHIP_I_ONLY"));
            Run(host, "set:CHIP_DP_APP_MODE=0");
            Assert.Equal("False", Value(host, "CHIP_I_ONLY"));
        }

        [Fact]
        public void InitializationWizardOpensWithTheBoardPresetsAndApplies()
        {
            var host = EvaluationHost.Build();

            // The wizard reply lists each step parameter as "id = value", tagging hidden ones.
            // RefClock 750e6 is ClockInput 6e9 divided by 8, and Fout equals ClockInput while the
            // hidden decimation code is 0.
            var output = Run(host, "wizard:Initialization");

            Assert.Contains("ClockInput = 6000000000", output);
            Assert.Contains("Fout = 6000000000", output);
            Assert.Contains("LaneLineRate = 15000000000", output);
            Assert.Contains("RefClock = 750000000", output);
            Assert.Contains("c_dec_ratio = 0 (hidden)", output);
            // WizardViewModel.Apply commits the pending values only when the controller's action
            // gives true, so the lane settings read back here show that the action succeeded.
            Assert.Equal("apply: done", host.Execute("apply"));
            Assert.Equal("3", Value(host, "jtx_low_line_rate"));
            Assert.Equal("7", Value(host, "jtx_l_cfg"));
        }

        [Fact]
        public void AnalysisWizardPresetsTheBinsAndTheToneStep()
        {
            var host = EvaluationHost.Build();

            // Ids are written with their "virtual-parameter-" prefix; the wizard opens on the
            // SingleTone preset, so the reply lists the Two Tone step as disabled before the
            // preset switch.
            var output = Run(host, "wizard:Analysis", "w:virtual-parameter-FFT-Window=BH7", "w:virtual-parameter-FFT-Preset=TwoTone");

            Assert.Contains("step Two Tone Analysis (disabled)", output);
            // The key is the id's last '-' segment, such as "FundamentalBins"; the four bin counts
            // are the values the controller set after the window and preset changes.
            var wizard = host.Wizard.Steps.SelectMany(s => s.Parameters).ToDictionary(p => p.Id.Split('-').Last(), p => p.ParameterViewModel.Value);
            Assert.Equal(new object[] { 15, 15, 10, 15 }, new[] { wizard["FundamentalBins"], wizard["HarmonicBins"], wizard["DcBins"], wizard["WorstOtherBins"] });
            Assert.True(host.Wizard.Steps.Single(s => s.Name == "Two Tone Analysis").IsEnabled);
            Assert.False(host.Wizard.Steps.Single(s => s.Name == "Single Tone Analysis").IsEnabled);
        }

        [Fact]
        public void CaptureGivesTheSamplesWithTheDatapathMetadata()
        {
            var host = EvaluationHost.Build();

            // Worked: code 2 gives ChipDecimationRatio 4; app mode 1 turns the DDC on and, with
            // complex-to-real off, makes channel A complex; ClockInput is left at its default, so
            // AdcSampleFrequency is 10000000000.
            var output = Run(host, "set:chip_app_mode=1", "set:c_dec_ratio=2", "set:isTwoTone=True", "capture:1,2,3,4");

            Assert.Contains("Channel A: enabled, complex", output);
            Assert.Contains("Channel A samples: 1, 2, 3, 4", output);
            Assert.Contains("ChipDecimationRatio = 4", output);
            Assert.Contains("IsDDCOn = True", output);
            Assert.Contains("IsComplexToRealConversionEnabled = False", output);
            Assert.Contains("AdcSampleFrequency = 10000000000", output);
            Assert.Contains("IsTwoTone = True", output);
            Assert.Equal("4", Value(host, "fpga.capture_size_sdram"));
        }

        [Fact]
        public void JesdLinkStatusTakesTheFpgaFlags()
        {
            var host = EvaluationHost.Build();

            // fpga.ApplySettings writes every FPGA register, so both flags reach the hardware; the
            // later set of 0 changes only the map, as FpgaRegistersGoToTheFpgaMapAndBack shows,
            // yet jesdClkErr reads True, so the status job takes its flag from the hardware.
            Assert.Contains("AD9213ChipJESDLinkStatus: done", Run(host, "set:fpga.jesd_clk_err=1", "set:fpga.jesd_cgs_err=2", "run:fpga.ApplySettings",
                "set:fpga.jesd_clk_err=0", "run:AD9213ChipJESDLinkStatus"));
            Assert.Equal("True", Value(host, "jesdClkErr"));
            Assert.Equal("False", Value(host, "jesdCgsErr"));
            Assert.Equal("False", Value(host, "fifoReadReady"));
        }

        [Fact]
        public void NavigationShowsTheFpgaMemoryMap()
        {
            var host = EvaluationHost.Build();

            Assert.Contains("AD9213NavToFpgaMM: done", Run(host, "run:AD9213NavToFpgaMM"));
            // CurrentView is a static property, so this check holds only because the tests run one
            // at a time.
            Assert.Same(host.Fpga.MemoryMap, NavigateToPathTransaction.CurrentView);
        }

        [Fact]
        public void ResetJesdPllPulsesRegister0x570()
        {
            var host = EvaluationHost.Build();

            // 5 is written first so that the closing 0x01 proves the job wrote the register rather
            // than found it at that value.
            var output = Run(host, "write:0x570=5", "run:AD9213ChipResetJESDPll", "read:0x570");

            Assert.EndsWith("read 0x0570 = 0x01", output);
            // On the FPGA the job can't take its Context as the chip; the transaction keeps the
            // exception and the host prints its message after "failed:".
            Assert.Equal("AD9213ChipResetJESDPll: failed: Can't cast Context to AD9213 Chip.", host.Execute("run:fpga.AD9213ChipResetJESDPll"));
        }

        [Fact]
        public void FpgaFollowsTheChipJesdAndCaptureSettings()
        {
            var host = EvaluationHost.Build();

            Run(host, "set:jtx_m_cfg=1", "set:jtx_l_cfg=7", "set:jtx_scr_cfg=True", "capture:1");

            Assert.Equal("1", Value(host, "fpga.link0_m_param"));
            Assert.Equal("7", Value(host, "fpga.link0_l_param"));
            Assert.Equal("True", Value(host, "fpga.link0_scr_param"));
            Assert.Equal("4", Value(host, "fpga.capture_size_sdram"));
            // The image path comes out the same with "any" as the second argument.
            Assert.EndsWith("ad9213_image.ads8v1.gz", host.Fpga.GetImagePath("ADS8", "any"));
        }

        [Fact]
        public void FpgaRegistersGoToTheFpgaMapAndBack()
        {
            var host = EvaluationHost.Build();

            Run(host, "set:fpga.jesd_cgs_err=1", "run:fpga.ApplySettings", "set:fpga.jesd_cgs_err=0", "run:fpga.Refresh");

            Assert.Equal(1u, host.Hardware.FpgaMap[0x4C]);
            Assert.Equal("1", Value(host, "fpga.jesd_cgs_err"));
        }

        [Fact]
        public void CalculationsConvertCodesAndRates()
        {
            // These call the conversion helpers directly, with no host; RuleTests pins further
            // points of the same mappings.
            Assert.Equal(32M, ParameterCalculations.ConvertParameterToChipDecRatio(5));
            Assert.Equal(5, ParameterCalculations.ConvertChipDecRatioToParameter(64));
            Assert.Equal(8, ParameterCalculations.DdcDecimationRatio(1, 0));
            Assert.Equal(10000M, ParameterCalculations.CalculateLineRate(2, 4, 16, 1000M));
            Assert.Equal(1, ParameterCalculations.GetChipDecimationRatio(1, new System.Collections.Generic.List<int[]> { new[] { 1, 1 }, new[] { 2, 1 } }));
        }
    }
}
