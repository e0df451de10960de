// Stand-in for the host program's wizards and parameter view models; the real host can't be had,
// so this holds only what the plug-ins call and how the host builds a wizard from its definition.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using AnalogDevices.Csa.Classes;
using AnalogDevices.Csa.Evaluation.Devices.Interfaces;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.Devices.ViewModels;
using AnalogDevices.Csa.Evaluation.Wizard;
using AnalogDevices.Csa.Evaluation.Wizard.ViewModels;
using AnalogDevices.Csa.Validation;
using AnalogDevices.Csa.Validation.ViewModels;

namespace AnalogDevices.Csa.Validation.ViewModels
{
    public abstract class EnumerationValidationViewModel
    {
        public abstract IEnumerable<string> OfferedChoices { get; }
    }

    /// <summary>
    /// The choices of an enumerated parameter, narrowed by ValueChoicesFilter.
    /// </summary>
    public class EnumerationValidationViewModel<T> : EnumerationValidationViewModel
    {
        private readonly VirtualEnumerationValidator<T> validator;

        public EnumerationValidationViewModel(VirtualEnumerationValidator<T> validator)
        {
            this.validator = validator;
        }

        public Func<EnumerationElement<T>, bool> ValueChoicesFilter { get; set; }

        public override IEnumerable<string> OfferedChoices
            => validator.Elements.Where(e => ValueChoicesFilter == null || ValueChoicesFilter(e)).Select(e => e.Name);
    }
}

namespace AnalogDevices.Csa.Evaluation.Devices.ViewModels
{
    public abstract class DeviceParameterViewModel
    {
        protected DeviceParameterViewModel(IDeviceParameter parameter)
        {
            Parameter = parameter;
        }

        public event EventHandler ValueChanged;

        public IDeviceParameter Parameter { get; }

        public bool ParameterIsEnabled { get; set; } = true;

        public object Validator { get; protected set; }

        public abstract object Value { get; set; }

        public T GetParameterValue<T>() => DataConversion.To<T>(Value);

        /// <summary>
        /// Writes a pending value to the parameter.
        /// </summary>
        public abstract void CommitDeferredWrite();

        protected void OnValueChanged() => ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A deferred view of a parameter: a new value is held until CommitDeferredWrite.
    /// </summary>
    public class DeviceParameterViewModel<T> : DeviceParameterViewModel
    {
        private T pending;
        private bool hasPending;

        public DeviceParameterViewModel(IDeviceParameter parameter)
            : base(parameter)
        {
            if (parameter.Validator is VirtualEnumerationValidator<T> validator)
            {
                Validator = new EnumerationValidationViewModel<T>(validator);
            }
        }

        public T ParameterValue
        {
            get => hasPending ? pending : DataConversion.To<T>(Parameter.Data);
            set
            {
                if (!EqualityComparer<T>.Default.Equals(ParameterValue, value))
                {
                    pending = value;
                    hasPending = true;
                    OnValueChanged();
                }
            }
        }

        public override object Value
        {
            get => ParameterValue;
            set => ParameterValue = DataConversion.To<T>(value);
        }

        public override void CommitDeferredWrite()
        {
            if (hasPending)
            {
                hasPending = false;
                Parameter.Data = pending;
            }
        }
    }
}

namespace AnalogDevices.Csa.Evaluation.Wizard
{
    public interface IWizardController
    {
        void Initialize(WizardViewModel wizard);

        void Dispose(WizardViewModel wizard);

        bool ExecuteWizardAction(WizardViewModel wizard);

        void ParameterDataChanged(WizardStepParameterViewModel parameter);

        object StepControl(WizardStepViewModel step);

        bool ValidateStep(WizardStepViewModel step);
    }
}

namespace AnalogDevices.Csa.Evaluation.Wizard.ViewModels
{
    public class WizardStepParameterViewModel
    {
        public WizardStepParameterViewModel(string id, DeviceParameterViewModel parameterViewModel)
        {
            Id = id;
            ParameterViewModel = parameterViewModel;
        }

        /// <summary>
        /// The id as written in the wizard definition.
        /// </summary>
        public string Id { get; }

        public IDeviceParameter Parameter => ParameterViewModel.Parameter;

        public DeviceParameterViewModel ParameterViewModel { get; }

        public bool IsHidden { get; set; }
    }

    public class WizardStepViewModel
    {
        public WizardStepViewModel(string name, IEnumerable<WizardStepParameterViewModel> parameters)
        {
            Name = name;
            Parameters = parameters.ToList();
        }

        public string Name { get; }

        public bool IsEnabled { get; set; } = true;

        public IReadOnlyList<WizardStepParameterViewModel> Parameters { get; }
    }

    /// <summary>
    /// A wizard built from a plug-in's definition: the controller's type name and the steps with
    /// their parameter ids. An id that neither the device nor the host's analysis settings hold is
    /// left out.
    /// </summary>
    public class WizardViewModel
    {
        private WizardViewModel(IDevice device, IWizardController controller, IEnumerable<WizardStepViewModel> steps)
        {
            Device = device;
            Controller = controller;
            Steps = steps.ToList();
        }

        public IDevice Device { get; }

        public IWizardController Controller { get; }

        public IReadOnlyList<WizardStepViewModel> Steps { get; }

        public ValidationMessageProvider Validation { get; } = new ValidationMessageProvider();

        public static WizardViewModel Open(IDevice device, string definitionPath)
        {
            var definition = XDocument.Load(definitionPath).Root;
            var controllerType = device.GetType().Assembly.GetType((string)definition.Attribute("Controller"), true);
            var controller = (IWizardController)Activator.CreateInstance(controllerType, true);
            var source = new ParameterCollection(device.Parameters.Concat(AnalysisSettings()));
            var steps = definition.Elements("Step").Select(step => new WizardStepViewModel(
                (string)step.Attribute("Name"),
                step.Elements("Parameter")
                    .Select(p => (Id: (string)p.Attribute("Id"), Parameter: source[(string)p.Attribute("Id")]))
                    .Where(p => p.Parameter != null)
                    .Select(p => new WizardStepParameterViewModel(p.Id, (DeviceParameterViewModel)Activator.CreateInstance(
                        typeof(DeviceParameterViewModel<>).MakeGenericType(p.Parameter.DataType), p.Parameter)))));
            var wizard = new WizardViewModel(device, controller, steps);
            foreach (var parameter in wizard.Steps.SelectMany(s => s.Parameters))
            {
                parameter.ParameterViewModel.ValueChanged += (sender, e) => controller.ParameterDataChanged(parameter);
            }

            controller.Initialize(wizard);
            return wizard;
        }

        /// <summary>
        /// Runs the controller's action; when it gives true, every pending value is committed.
        /// </summary>
        public bool Apply()
        {
            var done = Controller.ExecuteWizardAction(this);
            if (done)
            {
                foreach (var parameter in Steps.SelectMany(s => s.Parameters))
                {
                    parameter.ParameterViewModel.CommitDeferredWrite();
                }
            }

            return done;
        }

        /// <summary>
        /// The host's FFT analysis settings.
        /// </summary>
        private static IEnumerable<IDeviceParameter> AnalysisSettings()
        {
            yield return new VirtualParameter<string>("FFT Preset", "FFT-Preset", "SingleTone", new VirtualEnumerationValidator<string>(new[]
            {
                new EnumerationElement<string>("SingleTone", "SingleTone"),
                new EnumerationElement<string>("TwoTone", "TwoTone"),
            }));
            yield return new VirtualParameter<string>("FFT Window", "FFT-Window", "BH4", new VirtualEnumerationValidator<string>(new[]
            {
                new EnumerationElement<string>("BH4", "BH4"),
                new EnumerationElement<string>("BH7", "BH7"),
            }));
            yield return new VirtualParameter<int>("Fundamental Bins", "FFT-UseCustomBandCalculation-FundamentalBins", 10);
            yield return new VirtualParameter<int>("Harmonic Bins", "FFT-UseCustomBandCalculation-HarmonicBins", 3);
            yield return new VirtualParameter<int>("DC Bins", "FFT-UseCustomBandCalculation-DcBins", 6);
            yield return new VirtualParameter<int>("Worst Other Bins", "FFT-UseCustomBandCalculation-WorstOtherBins", 3);
        }
    }
}
