/*
 * Reads and writes chip registers one at a time through the SdpWrapper's SPI map. For each
 * register it waits for the previous transfer to finish, writes fixed transfer settings to
 * 0x220–0x229, puts the address (and, for writes, the data) in 0x22A, and writes 1 to 0x22B.
 */
using System.Collections.Generic;
using System.Numerics;
using AnalogDevices.Csa.Evaluation.Chips.Standard;
using AnalogDevices.Csa.Evaluation.MemoryMap;
using Chip.AD9213.Helpers;

namespace Chip.AD9213.RegisterControllers
{
	public class ADS8SpiMasterRegisterController : AdiSpiRegisterController
	{
		private readonly SdpWrapper sdp;

		public ADS8SpiMasterRegisterController()
		{
			sdp = new SdpWrapper();
		}

		public override BigInteger[] ReadRegisters(params IRegister[] registers)
		{
			List<BigInteger> returnValue = new List<BigInteger>();
			sdp.ResolveUsbController(Parent);
			foreach (IRegister register in registers)
			{
				// CheckTransferStatus either returns true or throws, so every register yields one
				// value, in input order.
				if (sdp.CheckTransferStatus())
				{
					sdp.WriteToSpiMap(0x220, 0x1C0);
					sdp.WriteToSpiMap(0x221, 0x1);
					sdp.WriteToSpiMap(0x222, 0x0);
					sdp.WriteToSpiMap(0x223, 0x1);
					sdp.WriteToSpiMap(0x224, 0x8);
					sdp.WriteToSpiMap(0x225, 0x20);
					sdp.WriteToSpiMap(0x226, 0x0);
					sdp.WriteToSpiMap(0x227, 0x2);
					sdp.WriteToSpiMap(0x228, 0x10);
					sdp.WriteToSpiMap(0x229, 0x2);
					// A read differs from a write by setting bit 15 of the address word, so
					// register 0x0A is sent as 0x800A; the result is taken from bits 8–15 of SPI
					// map 0x201.
					sdp.WriteToSpiMap(0x22A, 0x8000 | register.Address);
					sdp.WriteToSpiMap(0x22B, 0x1);

					returnValue.Add((sdp.ReadFromSpiMap(0x201) >> 8) & 0xFF);
				}
			}
			return returnValue.ToArray();
		}

		public override void WriteRegisters(params IRegister[] registers)
		{
			sdp.ResolveUsbController(Parent);
			foreach (IRegister register in registers)
			{
				if (sdp.CheckTransferStatus())
				{
					sdp.WriteToSpiMap(0x220, 0x1C0);
					sdp.WriteToSpiMap(0x221, 0x1);
					sdp.WriteToSpiMap(0x222, 0x0);
					sdp.WriteToSpiMap(0x223, 0x1);
					sdp.WriteToSpiMap(0x224, 0x8);
					sdp.WriteToSpiMap(0x225, 0x18);
					sdp.WriteToSpiMap(0x226, 0x0);
					sdp.WriteToSpiMap(0x227, 0x3);
					sdp.WriteToSpiMap(0x228, 0x18);
					sdp.WriteToSpiMap(0x229, 0x0);
					// The address and then the shifted data go to 0x22A in turn; data 0x5A, for
					// example, is written as 0x5A00.
					sdp.WriteToSpiMap(0x22A, register.Address);
					sdp.WriteToSpiMap(0x22A, register.Data << 8);
					sdp.WriteToSpiMap(0x22B, 0x1);
				}
			}
		}
	}
}
