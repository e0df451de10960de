// Stand-in for the host program's memory map, register parameters and register controllers; the
// real host can't be had, so this holds only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Xml.Linq;
using AnalogDevices.Csa.Evaluation;
using AnalogDevices.Csa.Evaluation.Chips.Standard;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.MemoryMap;
using AnalogDevices.Csa.Hardware;
using AnalogDevices.Csa.Objects;

namespace AnalogDevices.Csa.Evaluation.MemoryMap
{
    public interface IRegister
    {
        int Address { get; }

        /// <summary>
        /// The cached value; a change notifies the parameters over it.
        /// </summary>
        BigInteger Data { get; set; }

        BigInteger DefaultValue { get; }

        event EventHandler DataChanged;
    }

    public interface IRegisterMap
    {
        IEnumerable<IRegister> Registers { get; }
    }

    public interface IBitField
    {
        string Name { get; }

        IRegister Register { get; }

        int Offset { get; }

        int Width { get; }
    }

    public interface IMemoryMap
    {
        IEnumerable<IRegisterMap> RegisterMaps { get; }

        IEnumerable<IBitField> BitFields { get; }

        IEnumerable<IRegister> Registers { get; }

        IEnumerable<IDeviceParameter> Parameters { get; }

        RegisterController RegisterController { get; }

        IRegister FindRegister(int address);

        void InitializeRegisterController(RegisterController controller);
    }

    public class Register : IRegister
    {
        private BigInteger data;

        public Register(int address, BigInteger defaultValue = default)
        {
            Address = address;
            DefaultValue = defaultValue;
            data = defaultValue;
        }

        public event EventHandler DataChanged;

        public int Address { get; }

        public BigInteger DefaultValue { get; }

        public BigInteger Data
        {
            get => data;
            set
            {
                if (data != value)
                {
                    data = value;
                    DataChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    public class RegisterMap : IRegisterMap
    {
        public RegisterMap(IEnumerable<IRegister> registers)
        {
            Registers = registers.ToList();
        }

        public IEnumerable<IRegister> Registers { get; }
    }

    /// <summary>
    /// A chip's memory map, read from the plug-in's file: registers with address and default,
    /// bitfields with name, register, offset, width and type.
    /// </summary>
    public class RegisterMemoryMap : ObjectNode, IMemoryMap
    {
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            ["byte"] = typeof(byte),
            ["bool"] = typeof(bool),
            ["int"] = typeof(int),
        };

        private readonly List<IRegisterMap> registerMaps = new List<IRegisterMap>();
        private readonly List<IBitField> bitFields = new List<IBitField>();

        public IEnumerable<IRegisterMap> RegisterMaps => registerMaps;

        public IEnumerable<IBitField> BitFields => bitFields;

        public IEnumerable<IDeviceParameter> Parameters => bitFields.Cast<IDeviceParameter>();

        public IEnumerable<IRegister> Registers => registerMaps.SelectMany(m => m.Registers);

        public RegisterController RegisterController { get; private set; }

        public static RegisterMemoryMap Load(string path)
        {
            var map = new RegisterMemoryMap { Name = "MemoryMap" };
            foreach (var mapElement in XDocument.Load(path).Root.Elements("RegisterMap"))
            {
                var registers = new List<IRegister>();
                foreach (var registerElement in mapElement.Elements("Register"))
                {
                    var register = new Register(Number(registerElement, "Address"), Number(registerElement, "Default"));
                    registers.Add(register);
                    foreach (var field in registerElement.Elements("BitField"))
                    {
                        var type = Types[(string)field.Attribute("Type")];
                        map.bitFields.Add((IBitField)Activator.CreateInstance(
                            typeof(BitFieldParameter<>).MakeGenericType(type),
                            (string)field.Attribute("Name"), register, Number(field, "Offset"), Number(field, "Width")));
                    }
                }

                map.registerMaps.Add(new RegisterMap(registers));
            }

            return map;
        }

        public IRegister FindRegister(int address) => Registers.FirstOrDefault(r => r.Address == address);

        public void InitializeRegisterController(RegisterController controller)
        {
            controller.Parent = Parent;
            RegisterController = controller;
        }

        private static int Number(XElement element, string name)
        {
            var text = (string)element.Attribute(name) ?? "0";
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : int.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A bitfield of the map as a parameter: its UniqueId is the bitfield name and it reads and
    /// writes its bits of the cached register.
    /// </summary>
    public class BitFieldParameter<T> : DeviceParameter<T>, IBitField
    {
        private T last;

        public BitFieldParameter(string name, IRegister register, int offset, int width)
            : base(name, name, null)
        {
            Register = register;
            Offset = offset;
            Width = width;
            last = GetValue();
            register.DataChanged += (sender, e) =>
            {
                var now = GetValue();
                if (!EqualityComparer<T>.Default.Equals(now, last))
                {
                    last = now;
                    OnDataChanged();
                }
            };
        }

        public IRegister Register { get; }

        public int Offset { get; }

        public int Width { get; }

        private BigInteger Mask => (BigInteger.One << Width) - 1;

        protected override T GetValue() => DataConversion.To<T>((Register.Data >> Offset) & Mask);

        protected override void SetValue(T value)
        {
            var bits = DataConversion.To<BigInteger>(value) & Mask;
            Register.Data = (Register.Data & ~(Mask << Offset)) | (bits << Offset);
        }
    }
}

namespace AnalogDevices.Csa.Evaluation.Devices.Parameters
{
    /// <summary>
    /// A whole register as a parameter.
    /// </summary>
    public class RegisterDeviceParameter : DeviceParameter<BigInteger>
    {
        private readonly IRegister register;

        public RegisterDeviceParameter(IRegister register)
            : base("0x{0:X4}".FormatInvariant(register.Address), "register-0x{0:X4}".FormatInvariant(register.Address), null)
        {
            this.register = register;
            register.DataChanged += (sender, e) => OnDataChanged();
        }

        protected override BigInteger GetValue() => register.Data;

        protected override void SetValue(BigInteger value) => register.Data = value;
    }
}

namespace AnalogDevices.Csa.Evaluation.Chips.Standard
{
    /// <summary>
    /// Reads and writes a chip's registers; Parent is the chip.
    /// </summary>
    public abstract class RegisterController
    {
        public IObjectNode Parent { get; set; }

        public abstract BigInteger[] ReadRegisters(params IRegister[] registers);

        public abstract void WriteRegisters(params IRegister[] registers);
    }

    /// <summary>
    /// The chip's registers over the controller's SPI: the hardware stand-in's converter register
    /// file.
    /// </summary>
    public class AdiSpiRegisterController : RegisterController
    {
        public AdiSpiRegisterController()
        {
        }

        public AdiSpiRegisterController(int addressBits, int speed)
        {
        }

        public override BigInteger[] ReadRegisters(params IRegister[] registers)
        {
            var hardware = Hardware();
            return registers.Select(r => (BigInteger)hardware.ReadConverterRegister(r.Address)).ToArray();
        }

        public override void WriteRegisters(params IRegister[] registers)
        {
            var hardware = Hardware();
            foreach (var register in registers)
            {
                hardware.WriteConverterRegister(register.Address, (byte)(register.Data & 0xFF));
            }
        }

        private ControllerHardware Hardware()
        {
            IEvalConnector connector = null;
            return (ControllerHardware)Parent.Parent.ResolveController(null, ref connector);
        }
    }
}
