// Stand-in for the host program's transactions: the manager, the register transactions, the
// generic chip sequences and the view navigation; the real host can't be had, so this holds only
// what the plug-ins call.
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.ExceptionServices;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.Devices.Sequences;
using AnalogDevices.Csa.Evaluation.MemoryMap;
using AnalogDevices.Csa.Objects;
using AnalogDevices.Csa.Transactions;

namespace AnalogDevices.Csa.Transactions
{
    public abstract class Transaction
    {
        public virtual IObjectNode Context { get; set; }

        /// <summary>
        /// What the last run threw, or null.
        /// </summary>
        public Exception Exception { get; private set; }

        public void TryThrow()
        {
            if (Exception != null)
            {
                ExceptionDispatchInfo.Capture(Exception).Throw();
            }
        }

        internal void Invoke()
        {
            Exception = null;
            try
            {
                DoInvoke();
            }
            catch (Exception e)
            {
                Exception = e;
            }
        }

        protected abstract void DoInvoke();
    }

    public class TransactionBroker
    {
        public T Create<T>() where T : Transaction, new() => new T();
    }

    public static class TransactionManager
    {
        public static TransactionBroker TransactionBroker { get; } = new TransactionBroker();

        /// <summary>
        /// Runs the transaction; what it throws is kept on it.
        /// </summary>
        public static void ExecuteTransaction(Transaction transaction) => transaction.Invoke();
    }

    /// <summary>
    /// A transaction on the Context chip's registers through its register controller.
    /// </summary>
    public abstract class RegisterTransaction : Transaction
    {
        public uint Address { get; set; }

        public BigInteger Result { get; protected set; }

        protected IMemoryMap Map => ((ChipBase)Context).MemoryMap;

        protected BigInteger Read(int address) => Map.RegisterController.ReadRegisters(new Register(address))[0];

        protected void Write(int address, BigInteger data) => Map.RegisterController.WriteRegisters(new Register(address, data));
    }

    public class RawWriteRegisterTransaction : RegisterTransaction
    {
        public BigInteger Data { get; set; }

        protected override void DoInvoke() => Write((int)Address, Data);
    }

    public class RawReadRegisterTransaction : RegisterTransaction
    {
        protected override void DoInvoke() => Result = Read((int)Address);
    }

    /// <summary>
    /// Reads a register and, when the map holds it, updates the map's copy.
    /// </summary>
    public class ReadRegisterTransaction : RegisterTransaction
    {
        protected override void DoInvoke()
        {
            Result = Read((int)Address);
            var register = Map.FindRegister((int)Address);
            if (register != null)
            {
                register.Data = Result;
            }
        }
    }

    public class WriteBitfieldTransaction : RegisterTransaction
    {
        public IBitField BitfieldToWrite { get; set; }

        public BigInteger Data { get; set; }

        protected override void DoInvoke()
        {
            ((IDeviceParameter)BitfieldToWrite).Data = Data;
            Write(BitfieldToWrite.Register.Address, BitfieldToWrite.Register.Data);
        }
    }

    public class ReadBitfieldTransaction : RegisterTransaction
    {
        public string BitfieldName { get; set; }

        protected override void DoInvoke()
        {
            var bitField = Map.BitFields.First(b => b.Name == BitfieldName);
            bitField.Register.Data = Read(bitField.Register.Address);
            Result = DataConversion.To<BigInteger>(((IDeviceParameter)bitField).Data);
        }
    }

    /// <summary>
    /// The host's generic chip sequences: Reset (registers to defaults, written), Refresh (all
    /// registers read), ApplySettings and Configuration (all registers written).
    /// </summary>
    public class GenericChipSequence : DeviceSequenceTransaction
    {
        private readonly string name;

        private GenericChipSequence(string name)
        {
            this.name = name;
        }

        public static GenericChipSequence Create(string name)
            => name == "Reset" || name == "Refresh" || name == "ApplySettings" || name == "Configuration" ? new GenericChipSequence(name) : null;

        protected override void DoInvoke()
        {
            var map = ((ChipBase)Context).MemoryMap;
            var registers = map.Registers.ToArray();
            if (name == "Refresh")
            {
                var values = map.RegisterController.ReadRegisters(registers);
                for (var i = 0; i < registers.Length; i++)
                {
                    registers[i].Data = values[i];
                }

                return;
            }

            if (name == "Reset")
            {
                foreach (var register in registers)
                {
                    register.Data = register.DefaultValue;
                }
            }

            map.RegisterController.WriteRegisters(registers);
        }
    }
}

namespace AnalogDevices.Csa.UI.Transactions
{
    /// <summary>
    /// Moves the host's view to the Context.
    /// </summary>
    public class NavigateToPathTransaction : Transaction
    {
        public static IObjectNode CurrentView { get; private set; }

        protected override void DoInvoke() => CurrentView = Context;
    }
}

namespace AnalogDevices.Csa.UI.Services
{
    /// <summary>
    /// Shows the busy cursor while it lives.
    /// </summary>
    public sealed class WaitCursor : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
