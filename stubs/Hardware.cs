// Stand-in for the controller board's driver and hardware (the controller with its FPGA and the
// converter on it) and for the host's protocol handlers; neither can be had, so this is a plain
// model written from the plug-ins' own calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AnalogDevices.Csa.Evaluation.Boards;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Hardware.Interfaces;
using AnalogDevices.Csa.Transactions;
using sdpApi1.Peripherals;

namespace sdpApi1.Peripherals
{
    public interface IFpga
    {
        /// <summary>
        /// Words: 0x30000000 (read) or 0x20000000 (write), then the address, then the data.
        /// </summary>
        void fpgaControl(uint[] words, int readCount, out uint[] read);
    }
}

namespace AnalogDevices.Csa.Hardware.Interfaces
{
    public interface IController
    {
        bool TryGetInterface<T>(out T value) where T : class;
    }
}

namespace AnalogDevices.Csa.Hardware.Enumerations
{
    public enum HardwareState
    {
        Unknown,
    }
}

namespace AnalogDevices.Csa.Hardware
{
    public interface IResourceLocker
    {
        void Lock(int timeout);

        void Unlock();
    }

    /// <summary>
    /// The controller board with its FPGA and the converter on it: the FPGA map and SPI map words,
    /// the converter's 8-bit register file, the loaded FPGA image and the ADC samples.
    /// </summary>
    public class ControllerHardware : IController, IResourceLocker, IFpga
    {
        private const uint ReadCommand = 0x30000000;
        private const uint SpiMapOffset = 0x11200000;
        private const uint FpgaMapOffset = 0x8000000;

        private readonly object sync = new object();
        private readonly List<uint> transferWords = new List<uint>();

        public Dictionary<uint, uint> FpgaMap { get; } = new Dictionary<uint, uint>();

        public Dictionary<uint, uint> SpiMap { get; } = new Dictionary<uint, uint>();

        public Dictionary<int, byte> ConverterRegisters { get; } = new Dictionary<int, byte>();

        public string LoadedImage { get; private set; }

        public List<double> AdcSamples { get; } = new List<double>();

        public bool TryGetInterface<T>(out T value) where T : class
        {
            value = this as T;
            return value != null;
        }

        public void Lock(int timeout)
        {
            if (!Monitor.TryEnter(sync, timeout))
            {
                throw new TimeoutException("The controller is busy.");
            }
        }

        public void Unlock() => Monitor.Exit(sync);

        public void LoadImage(string path, byte[] image) => LoadedImage = path;

        public byte ReadConverterRegister(int address) => ConverterRegisters.TryGetValue(address, out var value) ? value : (byte)0;

        public void WriteConverterRegister(int address, byte value) => ConverterRegisters[address] = value;

        public void fpgaControl(uint[] words, int readCount, out uint[] read)
        {
            var address = words[1];
            var spi = address >= SpiMapOffset;
            var map = spi ? SpiMap : FpgaMap;
            var key = spi ? address - SpiMapOffset : address & ~FpgaMapOffset;
            read = new uint[readCount];
            if (words[0] == ReadCommand)
            {
                // 0x203 is the SPI master's busy flag: it is always idle here.
                read[0] = spi && key == 0x203 ? 0 : map.GetValueOrDefault(key);
                return;
            }

            map[key] = words[2];
            if (spi && key == 0x22A)
            {
                transferWords.Add(words[2]);
            }
            else if (spi && key == 0x22B && words[2] == 1)
            {
                RunSpiTransfer();
            }
        }

        /// <summary>
        /// The first 0x22A word names the register, bit 15 marking a read; a write takes its data
        /// from bits 8..15 of the next one. A read answers in bits 8..15 of 0x201.
        /// </summary>
        private void RunSpiTransfer()
        {
            var words = transferWords.ToList();
            transferWords.Clear();
            if (words.Count == 0)
            {
                return;
            }

            var register = (int)(words[0] & 0x7FFF);
            if ((words[0] & 0x8000) != 0)
            {
                SpiMap[0x201] = (uint)ReadConverterRegister(register) << 8;
            }
            else if (words.Count > 1)
            {
                WriteConverterRegister(register, (byte)(words[1] >> 8));
            }
        }
    }
}

namespace AnalogDevices.Csa.Hardware.Protocol
{
    public enum StandardHandlerId
    {
        Fpga,
        Controller,
        Application,
        Status,
    }

    public abstract class ProtocolHandler : Transaction
    {
        public bool TryConfigure<T>(Action<T> configure) where T : class
        {
            if (this is T handler)
            {
                configure(handler);
                return true;
            }

            return false;
        }
    }

    public interface IFpgaImageLoadHandler
    {
        string ChipComponentId { get; set; }

        bool ForceReload { get; set; }
    }

    /// <summary>
    /// Loads the image that the controller board's image providers name, unless it is loaded
    /// already and no reload is forced.
    /// </summary>
    public class FpgaImageLoadHandler : ProtocolHandler, IFpgaImageLoadHandler
    {
        private readonly ControllerBoardBase controllerBoard;

        public FpgaImageLoadHandler(ControllerBoardBase controllerBoard)
        {
            this.controllerBoard = controllerBoard;
        }

        public string ChipComponentId { get; set; }

        public bool ForceReload { get; set; }

        protected override void DoInvoke()
        {
            var hardware = (ControllerHardware)controllerBoard.Controller;
            foreach (var provider in controllerBoard.Children.OfType<IFpgaImageProvider>())
            {
                if (provider.TryGetImagePath(controllerBoard.Name, ChipComponentId, out var path))
                {
                    if (ForceReload || hardware.LoadedImage != path)
                    {
                        hardware.LoadImage(path, File.ReadAllBytes(path));
                    }

                    return;
                }
            }

            throw new InvalidOperationException("No FPGA image for " + ChipComponentId + ".");
        }
    }
}
