/*
 * Connects a wizard to the AD9213 analysis settings, and Initialize must run first because it
 * fills every field used later. Initialize finds four bin-count parameters and a preset parameter
 * by Id across all steps, finds two steps by name, and disables the two-tone step. After that,
 * each parameter change decides which of those two steps is enabled from the preset value. A
 * change to the window parameter can also overwrite the four bin counts. Validation, step control
 * and the final wizard action return fixed answers.
 */
using AnalogDevices.Csa.Evaluation.Devices.ViewModels;
using AnalogDevices.Csa.Evaluation.Wizard;
using AnalogDevices.Csa.Evaluation.Wizard.ViewModels;
using AnalogDevices.Csa.Validation;
using System;
using System.Linq;

namespace Chip.AD9213
{
    public class AnalysisWizardController : IWizardController
    {
        /// <summary>
        /// Set in Initialize; a field stays null when no parameter has the Id or when its view
        /// model is not of the cast type, because both ?. and as yield null.
        /// </summary>
        private DeviceParameterViewModel<int> fundamentalBins;
        private DeviceParameterViewModel<int> harmonicBins;
        private DeviceParameterViewModel<int> dcBins;
        private DeviceParameterViewModel<int> worstOtherBins;
        private DeviceParameterViewModel<string> preset;

        /// <summary>
        /// Found by display name, so renaming a step in the wizard breaks the lookup.
        /// </summary>
        private WizardStepViewModel twoToneStep;
        private WizardStepViewModel singleToneStep;

        public void Initialize(WizardViewModel wizard)
        {
            // SelectMany flattens the parameters of every step, so the Id is searched across the
            // whole wizard and the first match wins if an Id repeats.
            fundamentalBins = wizard.Steps.SelectMany(s => s.Parameters)
                .FirstOrDefault(p => p.Parameter.Id == "virtual-parameter-FFT-UseCustomBandCalculation-FundamentalBins")?.ParameterViewModel as DeviceParameterViewModel<int>;
            harmonicBins = wizard.Steps.SelectMany(s => s.Parameters)
                .FirstOrDefault(p => p.Parameter.Id == "virtual-parameter-FFT-UseCustomBandCalculation-HarmonicBins")?.ParameterViewModel as DeviceParameterViewModel<int>;
            dcBins = wizard.Steps.SelectMany(s => s.Parameters)
                .FirstOrDefault(p => p.Parameter.Id == "virtual-parameter-FFT-UseCustomBandCalculation-DcBins")?.ParameterViewModel as DeviceParameterViewModel<int>;
            worstOtherBins = wizard.Steps.SelectMany(s => s.Parameters)
                .FirstOrDefault(p => p.Parameter.Id == "virtual-parameter-FFT-UseCustomBandCalculation-WorstOtherBins")?.ParameterViewModel as DeviceParameterViewModel<int>;
            preset = wizard.Steps.SelectMany(s => s.Parameters)
                .FirstOrDefault(p => p.Parameter.Id == "virtual-parameter-FFT-Preset")?.ParameterViewModel as DeviceParameterViewModel<string>;

            twoToneStep = wizard.Steps.FirstOrDefault(s => s.Name == "Two Tone Analysis");
            // The two-tone step starts disabled, before any parameter has changed.
            twoToneStep.IsEnabled = false;

            singleToneStep = wizard.Steps.FirstOrDefault(s => s.Name == "Single Tone Analysis");
        }

        public void Dispose(WizardViewModel wizard)
        {
        }

        /// <summary>
        /// Accepts every step without checking anything.
        /// </summary>
        public bool ValidateStep(WizardStepViewModel step)
        {
            return true;
        }

        /// <summary>
        /// Returns null for every step.
        /// </summary>
        public object StepControl(WizardStepViewModel step)
        {
            return null;
        }

        /// <summary>
        /// Reports success without doing any work.
        /// </summary>
        public bool ExecuteWizardAction(WizardViewModel wizard)
        {
            return true;
        }

        public void ParameterDataChanged(WizardStepParameterViewModel parameter)
        {
            // Runs on every parameter change, not only preset changes, and exactly one of the two
            // steps ends up enabled: "TwoTone" enables the two-tone step, and any other value,
            // including null, enables the single-tone step.
            bool twoToneAnalysisPresetEnabled = this.preset.ParameterValue == "TwoTone";
            twoToneStep.IsEnabled = twoToneAnalysisPresetEnabled;
            singleToneStep.IsEnabled = !twoToneAnalysisPresetEnabled;

            // Window values other than "BH7" and "BH4" leave the bin counts as they are.
            if (parameter.Id == "virtual-parameter-FFT-Window")
            {
                if (parameter.ParameterViewModel.GetParameterValue<string>() == "BH7")
                {
                    // For "BH7" the counts become fundamental 15, harmonic 15, DC 10 and
                    // worst-other 15.
                    this.fundamentalBins.ParameterValue = 15;
                    this.harmonicBins.ParameterValue = 15;
                    this.dcBins.ParameterValue = 10;
                    this.worstOtherBins.ParameterValue = 15;
                }

                if (parameter.ParameterViewModel.GetParameterValue<string>() == "BH4")
                {
                    this.fundamentalBins.ParameterValue = 10;
                    this.harmonicBins.ParameterValue = 3;
                    this.dcBins.ParameterValue = 6;
                    this.worstOtherBins.ParameterValue = 3;
                }
            }
        }

        private void RemoveMessage(ValidationMessage msg)
        {
        }
    }
}
