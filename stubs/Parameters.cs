// Stand-in for the host program's device parameters, validators and parameter bindings; the real
// host can't be had, so this holds only what the plug-ins call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using AnalogDevices.Csa.Classes;
using AnalogDevices.Csa.Evaluation.Control;
using AnalogDevices.Csa.Evaluation.Devices.Interfaces;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.Devices.Parameters.Converters;
using AnalogDevices.Csa.Numerics;
using AnalogDevices.Csa.UI;

namespace AnalogDevices.Csa.Evaluation.Devices.Parameters
{
    public interface IDeviceParameter
    {
        string UniqueId { get; }

        string Id { get; }

        string Name { get; }

        Type DataType { get; }

        object Data { get; set; }

        object Validator { get; }

        /// <summary>
        /// Raised only when the value really changes.
        /// </summary>
        event EventHandler DataChanged;
    }

    public interface IDeviceParameter<T> : IDeviceParameter
    {
        new T Data { get; set; }
    }

    /// <summary>
    /// Converts a value to the type a parameter holds.
    /// </summary>
    public static class DataConversion
    {
        public static object To(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }

            if (value is BigInteger big)
            {
                value = type == typeof(bool) ? (object)!big.IsZero : (decimal)big;
            }

            if (type == typeof(BigInteger))
            {
                return value is bool flag ? new BigInteger(flag ? 1 : 0) : new BigInteger(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
            }

            if (type.IsEnum)
            {
                return value is string name ? Enum.Parse(type, name) : Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }

            if (type == typeof(bool) && value is string text)
            {
                return bool.Parse(text);
            }

            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public static T To<T>(object value) => (T)To(value, typeof(T));
    }

    /// <summary>
    /// A typed parameter; the value is held by the derived class.
    /// </summary>
    public abstract class DeviceParameter<T> : IDeviceParameter<T>
    {
        protected DeviceParameter(string name, string uniqueId, object validator)
        {
            Name = name;
            UniqueId = uniqueId;
            Validator = validator;
        }

        public event EventHandler DataChanged;

        public string UniqueId { get; }

        public string Id => UniqueId;

        public string Name { get; }

        public Type DataType => typeof(T);

        public object Validator { get; }

        public T Data
        {
            get => GetValue();
            set
            {
                if (!EqualityComparer<T>.Default.Equals(GetValue(), value))
                {
                    SetValue(value);
                }
            }
        }

        object IDeviceParameter.Data
        {
            get => Data;
            set => Data = DataConversion.To<T>(value);
        }

        protected abstract T GetValue();

        protected abstract void SetValue(T value);

        protected void OnDataChanged() => DataChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A parameter that lives in the host only; its UniqueId is "virtual-parameter-" + id.
    /// </summary>
    public class VirtualParameter<T> : DeviceParameter<T>
    {
        public const string Prefix = "virtual-parameter-";

        private T value;

        public VirtualParameter(string name, string id, T defaultValue, object validator = null, Widgets widget = Widgets.Default)
            : base(name, Prefix + id, validator)
        {
            value = defaultValue;
        }

        public VirtualParameter(string name, string id, T defaultValue, Widgets widget)
            : this(name, id, defaultValue, null, widget)
        {
        }

        protected override T GetValue() => value;

        protected override void SetValue(T newValue)
        {
            value = newValue;
            OnDataChanged();
        }
    }

    /// <summary>
    /// A set of parameters found by UniqueId, else by the virtual UniqueId of the id.
    /// </summary>
    public class ParameterCollection : IEnumerable<IDeviceParameter>
    {
        private readonly List<IDeviceParameter> parameters = new List<IDeviceParameter>();

        public ParameterCollection()
        {
        }

        public ParameterCollection(IEnumerable<IDeviceParameter> parameters)
        {
            this.parameters.AddRange(parameters);
        }

        public IDeviceParameter this[string id]
        {
            get
            {
                TryGetParameter(id, out var parameter);
                return parameter;
            }
        }

        public IDeviceParameter Add(IDeviceParameter parameter)
        {
            parameters.Add(parameter);
            return parameter;
        }

        public bool TryGetParameter(string id, out IDeviceParameter parameter)
        {
            parameter = parameters.FirstOrDefault(p => p.UniqueId == id)
                        ?? parameters.FirstOrDefault(p => p.UniqueId == VirtualParameter<bool>.Prefix + id);
            return parameter != null;
        }

        public IEnumerator<IDeviceParameter> GetEnumerator() => parameters.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace AnalogDevices.Csa.Evaluation.Control
{
    public interface IDeviceParameterDataProvider
    {
        T GetFirst<T>();

        T GetData<T>(string uniqueId);
    }

    public interface IDeviceParameterDataConsumer
    {
        void SetFirst(object value);

        void SetData(string uniqueId, object value);
    }

    /// <summary>
    /// The parameters on one side of a binding, read as a provider or written as a consumer.
    /// </summary>
    internal class ParameterSide : IDeviceParameterDataProvider, IDeviceParameterDataConsumer
    {
        private readonly ParameterCollection parameters;

        public ParameterSide(IEnumerable<IDeviceParameter> parameters)
        {
            this.parameters = new ParameterCollection(parameters);
        }

        public IEnumerable<IDeviceParameter> Parameters => parameters;

        public T GetFirst<T>() => DataConversion.To<T>(parameters.First().Data);

        public T GetData<T>(string uniqueId) => DataConversion.To<T>(parameters[uniqueId].Data);

        public void SetFirst(object value) => Set(parameters.First(), value);

        public void SetData(string uniqueId, object value) => Set(parameters[uniqueId], value);

        private static void Set(IDeviceParameter parameter, object value) => parameter.Data = DataConversion.To(value, parameter.DataType);
    }

    /// <summary>
    /// Owns the bindings of a device. The first argument of CreateBinding is the consumer, the
    /// second the provider.
    /// </summary>
    public class ParameterBindingCollection
    {
        private readonly List<ParameterBinding> bindings = new List<ParameterBinding>();
        private readonly IDevice owner;

        public ParameterBindingCollection(IDevice owner)
        {
            this.owner = owner;
        }

        public void CreateBinding(IDeviceParameter consumer, IDeviceParameter provider, IParameterConverter converter)
            => CreateBinding(new[] { consumer }, new[] { provider }, converter);

        public void CreateBinding(IDeviceParameter consumer, IEnumerable<IDeviceParameter> providers, IParameterConverter converter)
            => CreateBinding(new[] { consumer }, providers, converter);

        public void CreateBinding(IEnumerable<IDeviceParameter> consumers, IDeviceParameter provider, IParameterConverter converter)
            => CreateBinding(consumers, new[] { provider }, converter);

        public void CreateBinding(IDeviceParameter consumer, IDeviceParameter provider, IParameterConverter converter, IDevice consumerDevice, IDevice providerDevice)
            => bindings.Add(new ParameterBinding(new[] { consumer }, new[] { provider }, converter, new[] { owner, consumerDevice, providerDevice }));

        public void CreateBinding(IEnumerable<IDeviceParameter> consumers, IEnumerable<IDeviceParameter> providers, IParameterConverter converter)
            => bindings.Add(new ParameterBinding(consumers, providers, converter, new[] { owner }));

        /// <summary>
        /// Runs every forward action in creation order.
        /// </summary>
        public void RefreshBindings()
        {
            foreach (var binding in bindings.ToList())
            {
                binding.Forward();
            }
        }
    }

    internal class ParameterBinding
    {
        private readonly ParameterSide consumers;
        private readonly ParameterSide providers;
        private readonly IParameterConverter converter;
        private readonly IDevice[] devices;
        private bool running;

        public ParameterBinding(IEnumerable<IDeviceParameter> consumers, IEnumerable<IDeviceParameter> providers, IParameterConverter converter, IDevice[] devices)
        {
            this.consumers = new ParameterSide(consumers);
            this.providers = new ParameterSide(providers);
            this.converter = converter;
            this.devices = devices;
            foreach (var provider in this.providers.Parameters)
            {
                provider.DataChanged += (sender, e) => Forward();
            }

            foreach (var consumer in this.consumers.Parameters)
            {
                consumer.DataChanged += (sender, e) => Reverse();
            }
        }

        public void Forward() => Run(converter.Convert, providers, consumers);

        private void Reverse()
        {
            if (converter.CanConvertBack)
            {
                Run(converter.ConvertBack, consumers, providers);
            }
        }

        private void Run(Action<IDeviceParameterDataProvider, IDeviceParameterDataConsumer> action, ParameterSide from, ParameterSide to)
        {
            if (running || devices.Any(d => d != null && !d.BindingsEnabled))
            {
                return;
            }

            running = true;
            try
            {
                action(from, to);
            }
            finally
            {
                running = false;
            }
        }
    }
}

namespace AnalogDevices.Csa.Evaluation.Devices.Parameters.Converters
{
    public interface IParameterConverter
    {
        bool CanConvertBack { get; }

        void Convert(IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer);

        void ConvertBack(IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer);
    }

    public class ActionConverter : IParameterConverter
    {
        private readonly Action<IDeviceParameterDataProvider, IDeviceParameterDataConsumer> convert;
        private readonly Action<IDeviceParameterDataProvider, IDeviceParameterDataConsumer> convertBack;

        public ActionConverter(Action<IDeviceParameterDataProvider, IDeviceParameterDataConsumer> convert, Action<IDeviceParameterDataProvider, IDeviceParameterDataConsumer> convertBack = null)
        {
            this.convert = convert;
            this.convertBack = convertBack;
        }

        public bool CanConvertBack => convertBack != null;

        public void Convert(IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer) => convert(provider, consumer);

        public void ConvertBack(IDeviceParameterDataProvider provider, IDeviceParameterDataConsumer consumer) => convertBack(provider, consumer);
    }

    public class DecimalToDecimalConverter : ActionConverter
    {
        public DecimalToDecimalConverter()
            : base((provider, consumer) => consumer.SetFirst(provider.GetFirst<decimal>()))
        {
        }
    }
}

namespace AnalogDevices.Csa.Classes
{
    public class EnumerationElement<T>
    {
        public EnumerationElement(string name, T value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public T Value { get; }
    }
}

namespace AnalogDevices.Csa.Validation
{
    /// <summary>
    /// Holds a range; it enforces nothing.
    /// </summary>
    public class VirtualRangeValidator<T>
    {
        public VirtualRangeValidator(T minimum, T maximum, T step, Prefixes prefix = Prefixes.None, Units units = Units.None)
        {
            Minimum = minimum;
            Maximum = maximum;
            Step = step;
        }

        public T Minimum { get; }

        public T Maximum { get; }

        public T Step { get; }
    }

    /// <summary>
    /// Holds the choices of an enumerated parameter; it enforces nothing.
    /// </summary>
    public class VirtualEnumerationValidator<T>
    {
        public VirtualEnumerationValidator(IEnumerable<EnumerationElement<T>> elements)
        {
            Elements = elements.ToList();
        }

        public IReadOnlyList<EnumerationElement<T>> Elements { get; }
    }

    public class ValidationMessage
    {
    }

    public class ValidationMessageProvider
    {
    }
}

namespace AnalogDevices.Csa.UI
{
    public enum Widgets
    {
        Default,
        Radio,
        ComboBox,
        CheckBox,
    }

    public enum Units
    {
        None,
        Volt,
        Hertz,
        Decibel,
    }
}

namespace AnalogDevices.Csa.Numerics
{
    public enum Prefixes
    {
        None,
        Mega,
    }
}
