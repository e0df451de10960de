using System.Collections.Generic;
using AnalogDevices.Csa;
using AnalogDevices.Csa.Evaluation.Chips.Standard;
using AnalogDevices.Csa.Evaluation.Devices.Interfaces;
using AnalogDevices.Csa.Evaluation.MemoryMap;
using AnalogDevices.Csa.Exceptions;
using Chip.AD9213.Helpers;
using System.Numerics;

namespace Chip.AD9213.RegisterControllers
{
    /// <summary>
    /// AD9208 custom registercontroller for the sdp fusion. The difference is only a different default registerwidth.
    /// </summary>
    public class ADS8FpgaRegisterController : AdiSpiRegisterController
    {
        /// <summary>
        /// All register access goes through the FPGA map on the board's USB controller, not through
        /// the base SPI path.
        /// </summary>
        private readonly SdpWrapper sdp;

        /// <summary>
        /// Creates a new instance of the <see cref="ADS8FpgaRegisterController"/> class.
        /// </summary>
        public ADS8FpgaRegisterController() : base(22, 50)
        {
            this.sdp = new SdpWrapper();
        }
        /// <summary>
        /// Reads the specified registers.
        /// Overload for the read routine using the sdp backend.
        /// </summary>
        /// <param name="registers">The registers to read.</param>
        public override BigInteger[] ReadRegisters(params IRegister[] registers)
        {
            registers.AssertNotNull("registers");
            // The USB controller is resolved again on every call so the current parent device is
            // used.
            this.sdp.ResolveUsbController(Parent);
            List<BigInteger> result = new List<BigInteger>();
            foreach (var register in registers)
            {
                // Registers are read one at a time in the order given, so the result array matches
                // the input order.
                result.Add(this.sdp.ReadFromFpgaMap(register.Address));
            }
            return result.ToArray();
        }
        /// <summary>
        /// Writes the specified registers. 
        /// Overload for the write routine using the sdp backend.
        /// </summary>
        /// <param name="registers">The registers to write</param>
        public override void WriteRegisters(params IRegister[] registers)
        {
            registers.AssertNotNull("registers");
            this.sdp.ResolveUsbController(Parent);
            foreach (var register in registers)
            {
                this.sdp.WriteToFpgaMap(register.Address, register.Data);
            }
        }
    }
}
