/*
 * Drives a setup wizard for one of two converter chips: it binds wizard step parameters by id,
 * derives dependent clock, rate and JESD values whenever an input changes, and commits them to the
 * device when a step completes. Initialize must run first; it stores the parameter view models in
 * fields, runs a first calculation, applies board presets and runs a setup sequence when the chip
 * has one. ParameterDataChanged then reruns calculateValues or calculateValuesAD9217, chosen by
 * the chip name, under a flag that blocks nested recalculation. ExecuteWizardAction commits the
 * pending values, derives a divider code from the lane line rate, and for one specific chip name
 * reconfigures a sibling chip on the same controller board.
 */
using AnalogDevices.Csa.Evaluation;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Evaluation.Devices.Sequences;
using AnalogDevices.Csa.Evaluation.Devices.ViewModels;
using AnalogDevices.Csa.Evaluation.Wizard;
using AnalogDevices.Csa.Evaluation.Wizard.ViewModels;
using AnalogDevices.Csa.Objects;
using AnalogDevices.Csa.Transactions;
using Chip.AD9213.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using AnalogDevices.Csa.Evaluation.Boards;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.MemoryMap;
using AnalogDevices.Csa.Validation;
using AnalogDevices.Csa.Validation.ViewModels;

namespace Chip.AD9213
{
    /// <summary>
    /// The InitializationWizardController for the AD9213.
    /// </summary>
    internal class InitializationWizardController : IWizardController
    {
        /// <summary>
        /// The VirtualParameterPrefix to identify a shared virtual parameter.
        /// </summary>
        private const string VirtualParameterPrefix = "virtual-parameter-";

        /// <summary>
        /// The list of wizard parameters.
        /// </summary>
        private List<WizardStepParameterViewModel> wizardParameters;

        /// <summary>
        /// The Clock parameter.
        /// </summary>
        private DeviceParameterViewModel<decimal> clockInParameter;

        /// <summary>
        /// The ADC sample parameter.
        /// </summary>
        private DeviceParameterViewModel<decimal> fadcParameter;

        /// <summary>
        /// The chip decimation ratio parameter.
        /// </summary>
        private DeviceParameterViewModel<byte> chipDecimationParameter;

        /// <summary>
        /// What application mode (bypass, decimation) the device is in.
        /// </summary>
        private DeviceParameterViewModel<byte> chipAppModeParameter;

        /// <summary>
        /// The lane line rate parameter.
        /// </summary>
        private DeviceParameterViewModel<decimal> laneLineRateParameter;

        /// <summary>
        /// The reference clock parameter.
        /// </summary>
        private DeviceParameterViewModel<decimal> refClockParameter;

        /// <summary>
        /// The output rate parameter.
        /// </summary>
        private DeviceParameterViewModel<decimal> foutParameter;

        /// <summary>
        /// The JESD M parameter.
        /// </summary>
        private DeviceParameterViewModel<byte> jtxMparameter;

        /// <summary>
        /// Lanes per converter device parameters.
        /// </summary>
        private DeviceParameterViewModel<byte> jtxLparameter;

        /// <summary>
        /// Octets per frame parameters.
        /// </summary>
        private DeviceParameterViewModel<byte> jtxFparameter;

        /// <summary>
        /// The value to calculate Np.
        /// </summary>
        private DeviceParameterViewModel<byte> jtxNprimeParameter;

        /// <summary>
        /// If the chip is in I only mode.
        /// </summary>
        private DeviceParameterViewModel<bool> chipIOnlyParameter;

        /// <summary>
        /// Gets the value of the complex to real parameter.
        /// </summary>
        private DeviceParameterViewModel<bool> c2rEnParameter;

        /// <summary>
        /// Bound to the ddc_0_nco_freq step parameter only for the full-parameter chip; it is
        /// hidden in app mode 0 and committed with the rest of that chip's set.
        /// </summary>
        private DeviceParameterViewModel<decimal> ncoParameter;

        /// <summary>
        /// Not entered directly in this controller's flow: calculateDdcDecimationRatio derives it
        /// from the chip decimation code and the C2R flag.
        /// </summary>
        private DeviceParameterViewModel<byte> ddcDecimationParameter;

        /// <summary>
        /// Written only in ExecuteWizardAction, as the divider code calPostVCODiv returns for the
        /// committed lane line rate.
        /// </summary>
        private DeviceParameterViewModel<int> jtxLowLineRateParameter;

        /// <summary>
        /// The JESD N parameter, limited by Np.
        /// </summary>
        private DeviceParameterViewModel<byte> jtxNParameter;

        /// <summary>
        /// The message provider.
        /// </summary>
        private ValidationMessageProvider messageProvider;

        /// <summary>
        /// The parent subsystem
        /// </summary>
        private EvalSubsystem subSystem;

        /// <summary>
        /// Decides which calculation runs, which parameters are bound and committed, and whether a
        /// sibling chip is reconfigured.
        /// </summary>
        private string chipName;

        /// <summary>
        /// Set from the wizard device in Initialize; a device of another type leaves it null and
        /// Initialize fails on the next line.
        /// </summary>
        private AD9213ChipBase chip;

        /// <summary>
        /// Remembers that a chip decimation code of 0 or 9 forced C2R on, so that leaving those
        /// codes can turn it back off exactly once.
        /// </summary>
        private bool c2rForced;

        /// <summary>
        /// Reentry guard for ParameterDataChanged.
        /// </summary>
        private bool calculating;

        /// <summary>
        /// Disposes of any resources used by the controller.
        /// </summary>
        /// <param name="wizard">The wizard.</param>
        public void Dispose(WizardViewModel wizard)
        {
        }

        /// <summary>
        /// Executes the action performed when a step completes.
        /// </summary>
        /// <param name="wizard">The current wizard.</param>
        /// <returns>True allows you to proceed to the next step; False indicates some error occurred during action execution and will prevent you from proceding to the next step.</returns>
        public bool ExecuteWizardAction(WizardViewModel wizard)
        {
            // The device is cast with as, so a device that is not a ChipBase gives null and the
            // method stops before any write is committed.
            var device = wizard.Device as ChipBase;
            if (device == null)
            {
                throw new ArgumentNullException("Can't cast device to ChipBase.");
            }

            List<DeviceParameterViewModel> parameters;
            // The full-parameter chip commits all sixteen bound parameters; any other chip commits
            // only the four clock and rate parameters, since Initialize binds nothing else for it
            // and the other fields stay null.
            if (device.Name == "AD9213")
            {
                parameters = new List<DeviceParameterViewModel>
                {
                    clockInParameter,
                    fadcParameter,
                    chipDecimationParameter,
                    chipAppModeParameter,
                    foutParameter,
                    jtxMparameter,
                    jtxLparameter,
                    jtxFparameter,
                    jtxNprimeParameter,
                    jtxNParameter,
                    laneLineRateParameter,
                    refClockParameter,
                    chipIOnlyParameter,
                    c2rEnParameter,
                    ncoParameter,
                    ddcDecimationParameter
                };
            }
            else
            {
                parameters = new List<DeviceParameterViewModel>
                {
                    clockInParameter,
                    fadcParameter,
                    foutParameter,
                    refClockParameter
                };
            }
            parameters.ForEach(p => p.CommitDeferredWrite());
            if (chipName == "AD9213")
            {
                // The low line rate is derived, not entered: e.g. a committed lane rate of
                // 10,000,000,000 lies in (6.8e9, 13.6e9] and gives code 0, while a rate outside
                // (425,000,000, 16,000,000,000] throws before this parameter is written.
                jtxLowLineRateParameter.ParameterValue = (int) calPostVCODiv(laneLineRateParameter.ParameterValue);
                jtxLowLineRateParameter.CommitDeferredWrite();
            }

            ChipBase linkedChip = null;
            if (subSystem != null)
            {
                // The linked chip is the first ChipBase on the subsystem's first controller board
                // that is not this device; with no subsystem, board or sibling it stays null and
                // no other chip is touched.
                var controllerBoard = subSystem.Children.OfType<ControllerBoardBase>().FirstOrDefault();

                if (controllerBoard != null)
                {
                    linkedChip =
                        controllerBoard.Children.OfType<ChipBase>()
                            .FirstOrDefault(f => f != device);
                }
            }

            // The sibling's c2c_en flag is set before its Configuration sequence runs, so the
            // sequence applies with that flag in effect.
            if (linkedChip != null && chipName == "AD9217")
            {
                DeviceSequenceTransaction seq;
                linkedChip.Sequences.TryGetSequence((DeviceSequenceId)WellKnownSequenceID.Configuration, out seq);
                (linkedChip.Parameters["c2c_en"] as IDeviceParameter<bool>).Data = true;
                TransactionManager.ExecuteTransaction(seq);
            }

            // Returns true on every path that does not throw, so a completed step never blocks
            // progress through the wizard.
            return true;
        }
        /// <summary>
        /// Initializes the controller's controls during control construction.
        /// </summary>
        /// <param name="wizard">The current wizard.</param>
        /// <remarks>The initialization of the controls can be done via a wizard step decorator also.</remarks>
        public void Initialize(WizardViewModel wizard)
        {
            messageProvider = wizard.Validation;
            // Every later method reads chip and chipName, so Initialize has to run before
            // ParameterDataChanged or ExecuteWizardAction.
            chip = wizard.Device as AD9213ChipBase;
            chipName = chip.Name;
            c2rForced = false;

            // Flattens the parameters of all steps into one list so each id can be found whatever
            // step holds it; First throws if any id looked up below is missing.
            wizardParameters = wizard.Steps.SelectMany(s => s.Parameters).ToList();

            // These four ids are bound for both chips; the JESD, decimation and NCO parameters are
            // bound only on the full-parameter path.
            clockInParameter = wizardParameters.First(p => p.Id == "ClockInput").ParameterViewModel as DeviceParameterViewModel<decimal>;
            fadcParameter = wizardParameters.First(p => p.Id == "Fs").ParameterViewModel as DeviceParameterViewModel<decimal>;
            foutParameter = wizardParameters.First(p => p.Id == "Fout").ParameterViewModel as DeviceParameterViewModel<decimal>;
            refClockParameter = wizardParameters.First(p => p.Id == "RefClock").ParameterViewModel as DeviceParameterViewModel<decimal>;
            if (chipName == "AD9213")
            {
                chipAppModeParameter = wizardParameters.First(p => p.Id == "chip_app_mode").ParameterViewModel as DeviceParameterViewModel<byte>;
                c2rEnParameter = wizardParameters.First(p => p.Id == "DDC0_C2R_EN").ParameterViewModel as DeviceParameterViewModel<bool>;
                chipIOnlyParameter = wizardParameters.First(p => p.Id == "CHIP_I_ONLY").ParameterViewModel as DeviceParameterViewModel<bool>;
                chipDecimationParameter = wizardParameters.First(p => p.Id == "c_dec_ratio").ParameterViewModel as DeviceParameterViewModel<byte>;
                ddcDecimationParameter = wizardParameters.First(p => p.Id == "ddc_dec_ratio").ParameterViewModel as DeviceParameterViewModel<byte>;
                jtxMparameter = wizardParameters.First(p => p.Id == "jesd_m_cfg").ParameterViewModel as DeviceParameterViewModel<byte>;
                jtxLparameter = wizardParameters.First(p => p.Id == "jesd_l_cfg").ParameterViewModel as DeviceParameterViewModel<byte>;
                jtxFparameter = wizardParameters.First(p => p.Id == "jesd_f_cfg").ParameterViewModel as DeviceParameterViewModel<byte>;
                jtxNprimeParameter = wizardParameters.First(p => p.Id == "jesd_np_cfg").ParameterViewModel as DeviceParameterViewModel<byte>;
                laneLineRateParameter = wizardParameters.First(p => p.Id == "LaneLineRate").ParameterViewModel as DeviceParameterViewModel<decimal>;
                ncoParameter = wizardParameters.First(p => p.Id == "ddc_0_nco_freq").ParameterViewModel as DeviceParameterViewModel<decimal>;
                jtxLowLineRateParameter = wizardParameters.First(p => p.Id == "jtx_low_line_rate").ParameterViewModel as DeviceParameterViewModel<int>;
                jtxNParameter = wizardParameters.First(p => p.Id == "jesd_n_cfg").ParameterViewModel as DeviceParameterViewModel<byte>;
                // Runs once directly, outside the reentry guard, to fill derived values from the
                // step defaults before board presets are applied.
                calculateValues();
            }
            else
            {
                calculateValuesAD9217();
            }

            // Stored for ExecuteWizardAction, which searches this subsystem for the controller
            // board and sibling chip.
            subSystem = chip.FirstParentOfType<EvalSubsystem>();

            // The AD9213-6GEBZ board presets a 6 GHz clock input and, for the AD9213, an L code of
            // 7. L is stored minus one, so this means 8 lanes.
            var eval = subSystem.Children.OfType<BoardBase>().FirstOrDefault(n => n.Name == "AD9213-6GEBZ");
            if (eval != null)
            {
                // The preset is written after the first calculation, so the later recalculation is
                // what carries it into Fs, Fout and the rates.
                clockInParameter.ParameterValue = 6000000000;
                if (chipName == "AD9213")
                {
                    jtxLparameter.ParameterValue = 7;
                }
            }

            // Recalculates through the guarded entry point with no parameter, so every derived
            // value reflects the presets just written.
            this.ParameterDataChanged(null);

            DeviceSequenceTransaction seq;
            // The setup sequence is optional: when the chip defines none, nothing runs and
            // Initialize ends.
            if (chip.Sequences.TryGetSequence("AD9213Setup", out seq))
            {
                if (seq != null)
                {
                    TransactionManager.ExecuteTransaction(seq);
                }
            }
        }

        /// <summary>
        /// Tells the controller parameter data has changed and needs to be recalculated.
        /// </summary>
        /// <param name="parameter">The parameter whose data changed.</param>
        public void ParameterDataChanged(WizardStepParameterViewModel parameter)
        {
            // If a value written during a calculation calls back into this method, the flag turns
            // that nested call into a no-op; finally clears the flag even when a calculation
            // throws.
            if (!this.calculating)
            {
                try
                {
                    this.calculating = true;

                    if (chipName == "AD9213")
                    {
                        calculateValues();
                    }
                    else
                    {
                        calculateValuesAD9217();
                    }

                }
                finally
                {
                    this.calculating = false;
                }
            }
        }

        /// <summary>
        /// Tells the controller it has been assigned to an instance of a step and it needs to create a control at that time.
        /// </summary>
        /// <param name="step">The wizard step who controller is being initialized.</param>
        /// <returns>A custom WPF control that can be serialized.</returns>
        public object StepControl(WizardStepViewModel step)
        {
            // Returns no custom control for any step.
            return null;
        }

        /// <summary>
        /// The Action on the step is defined here.
        /// </summary>
        private void calculateValues()
        {
            // Decimation settings are resolved first so that a C2R value they force is already in
            // place when it is copied into the I-only flag below.
            calculateDdcDecimationRatio();
            fadcParameter.ParameterValue = clockInParameter.ParameterValue;
            // Fout is Fs divided by the ratio the chip decimation code converts to, e.g. a
            // 6,000,000,000 clock with a converted ratio of 4 gives 1,500,000,000.
            decimal chipdecimation = ParameterCalculations.ConvertParameterToChipDecRatio(chipDecimationParameter.ParameterValue);
            foutParameter.ParameterValue = fadcParameter.ParameterValue / chipdecimation;

            chipIOnlyParameter.ParameterValue = c2rEnParameter.ParameterValue;
            // In app mode 0 the five decimation, C2R, I-only and NCO inputs are hidden; any other
            // mode value shows them.
            wizardParameters.FirstOrDefault(p => p.Id == "ddc_dec_ratio").IsHidden = chipAppModeParameter.ParameterValue == 0;
            wizardParameters.FirstOrDefault(p => p.Id == "DDC0_C2R_EN").IsHidden = chipAppModeParameter.ParameterValue == 0;
            wizardParameters.FirstOrDefault(p => p.Id == "ddc_0_nco_freq").IsHidden = chipAppModeParameter.ParameterValue == 0;
            wizardParameters.FirstOrDefault(p => p.Id == "c_dec_ratio").IsHidden = chipAppModeParameter.ParameterValue == 0;
            wizardParameters.FirstOrDefault(p => p.Id == "CHIP_I_ONLY").IsHidden = chipAppModeParameter.ParameterValue == 0;

            // M, L and N' are stored one below their counts, so a stored L of 7 means 8 lanes; the
            // line rate is computed from the real counts and Fout.
            int M = jtxMparameter.ParameterValue + 1;
            int L = jtxLparameter.ParameterValue + 1;
            int Np = jtxNprimeParameter.ParameterValue + 1;
            decimal Fout = foutParameter.ParameterValue;
            decimal LaneRate = ParameterCalculations.CalculateLineRate(M, L, Np, Fout);

            laneLineRateParameter.ParameterValue = LaneRate;
            // The reference clock is a twentieth of the lane rate, e.g. a lane rate of
            // 12,000,000,000 gives 600,000,000.
            refClockParameter.ParameterValue = laneLineRateParameter.ParameterValue / 20.0M;

            ((jtxNParameter.Validator as EnumerationValidationViewModel<byte>).ValueChoicesFilter) = element =>
            {
                // The filter limits the N choices offered: values above the N' code are removed,
                // and value 6 is offered only when the N' code is 7.
                if (jtxNprimeParameter.ParameterValue == 7)
                {
                    return element.Value <= jtxNprimeParameter.ParameterValue;
                }
                else
                {
                    return element.Value <= jtxNprimeParameter.ParameterValue && element.Value != 6;
                }
            };

            // The filter only restricts what can be chosen, so a current N the new N' no longer
            // allows is clamped to the N' code, e.g. N 5 with N' 3 becomes 3, while N 6 with N' 7
            // is kept.
            if (jtxNParameter.ParameterValue > jtxNprimeParameter.ParameterValue ||
                (jtxNParameter.ParameterValue == 6 && jtxNprimeParameter.ParameterValue != 7))
            {
                jtxNParameter.ParameterValue = jtxNprimeParameter.ParameterValue;
            }
        }

        /// <summary>
        /// The calculateValuesAD9217
        /// </summary>
        private void calculateValuesAD9217()
        {
            // No decimation is applied on this path, so Fs and Fout both equal the clock input and
            // the reference clock is Fout divided by 16, e.g. 6,000,000,000 gives 375,000,000.
            fadcParameter.ParameterValue = clockInParameter.ParameterValue;
            foutParameter.ParameterValue = fadcParameter.ParameterValue;
            refClockParameter.ParameterValue = foutParameter.ParameterValue / 16;
        }

        /// <summary>
        /// Validates the step.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <returns>True if the step is validated.</returns>
        public bool ValidateStep(WizardStepViewModel step)
        {
            // Every step passes here, whatever its parameter values.
            return true;
        }

        /// <summary>
        /// The calPostVCODiv
        /// </summary>
        /// <param name="laneLineRate">The laneLineRate<see cref="decimal"/></param>
        /// <returns>The <see cref="uint"/></returns>
        private uint calPostVCODiv(decimal laneLineRate)
        {
            // Walks halving bands of the 13,600,000,000 base, each with an exclusive lower and
            // inclusive upper bound: above the base up to 16,000,000,000 gives 3, then bands down
            // to base/32 give 0, 1, 5, 9 and 13; e.g. 5,000,000,000 lies in (3.4e9, 6.8e9] and
            // gives 1.
            uint vcoDiv;
            var vcoBase = new decimal(13600000000);

            if (laneLineRate > vcoBase && laneLineRate <= 16000000000)
            {
                vcoDiv = 3;
            }
            else if (laneLineRate > vcoBase / 2 && laneLineRate <= vcoBase)
            {
                vcoDiv = 0;
            }
            else if (laneLineRate > vcoBase / 4 && laneLineRate <= vcoBase / 2)
            {
                vcoDiv = 1;
            }
            else if (laneLineRate > vcoBase / 8 && laneLineRate <= vcoBase / 4)
            {
                vcoDiv = 5;
            }
            else if (laneLineRate > vcoBase / 16 && laneLineRate <= vcoBase / 8)
            {
                vcoDiv = 9;
            }
            else if (laneLineRate > vcoBase / 32 && laneLineRate <= vcoBase / 16)
            {
                vcoDiv = 13;
            }
            else
            {
                // Rates at or below 425,000,000, which is base/32, or above 16,000,000,000 match
                // no band and throw.
                throw new ArgumentOutOfRangeException("Invalid lane line rate.");
            }

            return vcoDiv;
        }

        /// <summary>
        /// The calculateChipDecimationRatio
        /// </summary>
        private void calculateChipDecimationRatio()
        {
            if (chipAppModeParameter.ParameterValue == 1)
            {
                if (ddcDecimationParameter.ParameterValue < 7)
                {
                    chipDecimationParameter.ParameterValue = c2rEnParameter.ParameterValue ?  ddcDecimationParameter.ParameterValue : (byte) (ddcDecimationParameter.ParameterValue + 1);
                }
                else
                {
                    chipDecimationParameter.ParameterValue = c2rEnParameter.ParameterValue ?  (byte) (ddcDecimationParameter.ParameterValue + 1) : (byte) (ddcDecimationParameter.ParameterValue + 2);
                }
            }
            else
            {
                chipDecimationParameter.ParameterValue = 0;
            }
        }

        /// <summary>
        /// Derives the DDC decimation code and the C2R flag's value and enabled state from the chip
        /// decimation code; in app mode 0 both codes are reset to 0 and C2R is left untouched.
        /// </summary>
        private void calculateDdcDecimationRatio()
        {
            if (chipAppModeParameter.ParameterValue == 1)
            {
                // Codes 0 and 9 force C2R on, lock it and mark c2rForced; the DDC code becomes 0
                // for chip code 0 and 8 for chip code 9.
                if (chipDecimationParameter.ParameterValue == 0 || chipDecimationParameter.ParameterValue == 9)
                {
                    c2rEnParameter.ParameterValue = true;
                    c2rEnParameter.ParameterIsEnabled = false;
                    c2rForced = true;
                    ddcDecimationParameter.ParameterValue= chipDecimationParameter.ParameterValue == 0 ? chipDecimationParameter.ParameterValue : (byte)(chipDecimationParameter.ParameterValue - 1);
                }
                else if (chipDecimationParameter.ParameterValue == 7  || chipDecimationParameter.ParameterValue == 14)
                {
                    // Codes 7 and 14 force C2R off and lock it, giving DDC codes 6 and 12.
                    c2rEnParameter.ParameterValue = false;
                    c2rEnParameter.ParameterIsEnabled = false;
                    ddcDecimationParameter.ParameterValue= chipDecimationParameter.ParameterValue == 7 ? (byte)(chipDecimationParameter.ParameterValue-1) :  (byte)(chipDecimationParameter.ParameterValue - 2);
                }
                else
                {
                    // Leaving a forcing code turns C2R off once and clears the mark, so a C2R
                    // value chosen afterwards is not reset on later passes.
                    if (c2rForced)
                    {
                        c2rEnParameter.ParameterValue = false;
                        c2rForced = false;
                    }
                    c2rEnParameter.ParameterIsEnabled = true;
                    // Below 9 the DDC code equals the chip code with C2R on or is one less with it
                    // off; from 9 up each is one lower, e.g. code 5 gives 5 or 4 and code 11 gives
                    // 10 or 9.
                    if (chipDecimationParameter.ParameterValue < 9)
                    {
                        ddcDecimationParameter.ParameterValue = c2rEnParameter.ParameterValue ? chipDecimationParameter.ParameterValue : (byte) (chipDecimationParameter.ParameterValue - 1);
                    }
                    else
                    {
                        ddcDecimationParameter.ParameterValue = c2rEnParameter.ParameterValue ? (byte) (chipDecimationParameter.ParameterValue - 1) : (byte) (chipDecimationParameter.ParameterValue - 2);
                    }
                }

            }
            else
            {
                // Both decimation codes are zeroed when the app mode is not 1, matching the hidden
                // inputs in calculateValues.
                chipDecimationParameter.ParameterValue = 0;
                ddcDecimationParameter.ParameterValue = 0;
            }
        }
    }
}
