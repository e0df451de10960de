// Stand-in for the host program's devices: subsystem, boards, chips, the JESD204B sub-device and
// sequence lookup; the real host can't be had, so this holds only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AnalogDevices.Csa.Evaluation;
using AnalogDevices.Csa.Evaluation.Boards;
using AnalogDevices.Csa.Evaluation.Capture.Standard;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Evaluation.Chips.Interfaces;
using AnalogDevices.Csa.Evaluation.Chips.Standard;
using AnalogDevices.Csa.Evaluation.Control;
using AnalogDevices.Csa.Evaluation.Devices;
using AnalogDevices.Csa.Evaluation.Devices.Interfaces;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.Devices.Sequences;
using AnalogDevices.Csa.Evaluation.MemoryMap;
using AnalogDevices.Csa.Hardware;
using AnalogDevices.Csa.Hardware.Interfaces;
using AnalogDevices.Csa.Hardware.Protocol;
using AnalogDevices.Csa.Objects;
using AnalogDevices.Csa.Transactions;

namespace AnalogDevices.Csa.Evaluation
{
    /// <summary>
    /// The root of the host's device tree.
    /// </summary>
    public class EvalSubsystem : ObjectNode
    {
    }

    public interface IEvalConnector
    {
        BoardBase Board { get; }
    }

    public class EvalConnector : IEvalConnector
    {
        public EvalConnector(BoardBase board)
        {
            Board = board;
        }

        public BoardBase Board { get; }
    }

    public static class ControllerResolution
    {
        /// <summary>
        /// Walks up from the node to its board and answers that board's controller board's
        /// controller; a controller board answers its own.
        /// </summary>
        public static IController ResolveController(this IObjectNode node, IEvalConnector local, ref IEvalConnector connector)
        {
            for (var current = node; current != null; current = current.Parent)
            {
                if (current is BoardBase board && board.ControllerBoard != null)
                {
                    connector = new EvalConnector(board.ControllerBoard);
                    return board.ControllerBoard.Controller;
                }
            }

            return null;
        }
    }
}

namespace AnalogDevices.Csa.Evaluation.Devices.Interfaces
{
    public interface IDevice : IObjectNode
    {
        ParameterCollection Parameters { get; }

        IEnumerable<IDevice> ChildDevices { get; }

        DeviceSequences Sequences { get; }

        bool BindingsEnabled { get; }
    }
}

namespace AnalogDevices.Csa.Evaluation.Devices
{
    public abstract class DeviceBase : ObjectNode, IDevice
    {
        protected DeviceBase()
        {
            Sequences = new DeviceSequences(this);
        }

        public virtual ParameterCollection Parameters => new ParameterCollection();

        public IEnumerable<IDevice> ChildDevices => Children.OfType<IDevice>();

        public DeviceSequences Sequences { get; }

        public bool BindingsEnabled { get; protected set; } = true;
    }

    /// <summary>
    /// A device's sequences: the [ContextName] class of its own plug-in assembly, else, for a
    /// chip, the host's generic one. One instance per name, with the device as Context.
    /// </summary>
    public class DeviceSequences
    {
        private readonly Dictionary<string, DeviceSequenceTransaction> sequences = new Dictionary<string, DeviceSequenceTransaction>();
        private readonly IDevice device;

        public DeviceSequences(IDevice device)
        {
            this.device = device;
        }

        public bool TryGetSequence(DeviceSequenceId id, out DeviceSequenceTransaction sequence)
            => TryGetSequence(id.ToString(), out sequence);

        public bool TryGetSequence(string name, out DeviceSequenceTransaction sequence)
        {
            if (!sequences.TryGetValue(name, out sequence))
            {
                var type = device.GetType().Assembly.GetTypes().FirstOrDefault(t =>
                    typeof(DeviceSequenceTransaction).IsAssignableFrom(t) && !t.IsAbstract &&
                    t.GetCustomAttribute<ContextNameAttribute>()?.Name == name);
                sequence = type != null
                    ? (DeviceSequenceTransaction)Activator.CreateInstance(type)
                    : device is ChipBase ? GenericChipSequence.Create(name) : null;
                if (sequence != null)
                {
                    sequence.Context = device;
                    sequences[name] = sequence;
                }
            }

            return sequence != null;
        }
    }
}

namespace AnalogDevices.Csa.Evaluation.Devices.Sequences
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ContextNameAttribute : Attribute
    {
        public ContextNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class DeviceSequenceTransaction : Transaction
    {
    }

    public enum DeviceSequenceId
    {
        Reset = 1,
        Refresh = 2,
        ApplySettings = 3,
        Configuration = 4,
        EnableAutoCalibration = 5,
        FpgaSetupProcessData = 7,
    }

    public enum WellKnownSequenceID
    {
        Configuration = DeviceSequenceId.Configuration,
    }
}

namespace AnalogDevices.Csa.Evaluation.Chips
{
    public interface IFpgaImageProvider
    {
        bool TryGetImagePath(string controllerId, string componentId, out string imagePath);
    }

    /// <summary>
    /// A chip: its memory map's bitfield parameters and its internal parameters and bindings.
    /// </summary>
    public abstract class ChipBase : DeviceBase
    {
        private readonly RegisterController registerController;

        protected ChipBase(RegisterController registerController)
        {
            this.registerController = registerController;
            InternalParameterBindings = new ParameterBindingCollection(this);
        }

        public IMemoryMap MemoryMap { get; private set; }

        public override ParameterCollection Parameters
            => new ParameterCollection((MemoryMap?.Parameters ?? Enumerable.Empty<IDeviceParameter>()).Concat(InternalParameters));

        public string PluginDirectory => Path.GetDirectoryName(GetType().Assembly.Location);

        protected ParameterCollection InternalParameters { get; } = new ParameterCollection();

        protected ParameterBindingCollection InternalParameterBindings { get; }

        public void DisableBindings() => BindingsEnabled = false;

        public void EnableBindings() => BindingsEnabled = true;

        /// <summary>
        /// Done by the host: the memory map joins the chip with the chip's register controller,
        /// then the chip initializes its parameters.
        /// </summary>
        public void Initialize(IMemoryMap memoryMap)
        {
            MemoryMap = memoryMap;
            AddChild((IObjectNode)memoryMap);
            memoryMap.InitializeRegisterController(registerController);
            InitializeParameters();
        }

        protected virtual void InitializeParameters()
        {
        }
    }
}

namespace AnalogDevices.Csa.Evaluation.Chips.Interfaces
{
    public interface IChipFactory
    {
    }

    public interface IBindableChip
    {
        void Bind(ChipBase other);

        void RefreshBindings();
    }

    public interface IJesd204BDevice : IDevice
    {
        StandardJesd204BParameters JESD204BSettings { get; }
    }
}

namespace AnalogDevices.Csa.Evaluation.Chips.Data
{
    public class Jesd204BSubDevice : DeviceBase, IJesd204BDevice
    {
        public string SubDeviceName
        {
            get => Name;
            set => Name = value;
        }

        public StandardJesd204BParameters JESD204BSettings { get; } = new StandardJesd204BParameters();

        public override ParameterCollection Parameters => JESD204BSettings;
    }
}

namespace AnalogDevices.Csa.Evaluation.Boards
{
    public abstract class BoardBase : DeviceBase
    {
        private ControllerBoardBase connectedController;

        protected BoardBase(IChipFactory chipFactory)
        {
        }

        /// <summary>
        /// The controller board this board is connected to; a controller board is its own.
        /// </summary>
        public ControllerBoardBase ControllerBoard => this as ControllerBoardBase ?? connectedController;

        /// <summary>
        /// Done by the host when the board is plugged into a controller board.
        /// </summary>
        public void Connect(ControllerBoardBase controller)
            => OnConnectionChanged(new EvalConnector(this), new EvalConnector(controller));

        public bool TryLookupHandler(StandardHandlerId id, out ProtocolHandler handler)
        {
            handler = id == StandardHandlerId.Fpga && ControllerBoard != null ? new FpgaImageLoadHandler(ControllerBoard) : null;
            return handler != null;
        }

        public bool TryExecuteHandler(StandardHandlerId id, string argument, object context, ref bool result)
        {
            const string forceReload = "ForceReload=";
            if (id != StandardHandlerId.Controller || ControllerBoard == null || argument == null || !argument.StartsWith(forceReload, StringComparison.Ordinal))
            {
                return false;
            }

            result = bool.Parse(argument.Substring(forceReload.Length));
            return true;
        }

        public bool TryExecuteHandler(StandardHandlerId id, out bool result)
        {
            var hardware = ControllerBoard?.Controller as ControllerHardware;
            result = id == StandardHandlerId.Status || (id == StandardHandlerId.Application && hardware?.LoadedImage != null);
            return hardware != null && (id == StandardHandlerId.Status || id == StandardHandlerId.Application);
        }

        protected virtual void OnConnectionChanged(IEvalConnector local, IEvalConnector connected)
        {
            connectedController = connected?.Board as ControllerBoardBase;
        }
    }

    /// <summary>
    /// The controller board; it holds the hardware as its controller.
    /// </summary>
    public class ControllerBoardBase : BoardBase
    {
        public ControllerBoardBase(IController controller)
            : base(null)
        {
            Controller = controller;
        }

        public IController Controller { get; }
    }
}
