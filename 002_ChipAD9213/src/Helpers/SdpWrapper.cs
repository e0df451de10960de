/*
 * Reads and writes 32-bit words in two FPGA-side memory maps through the controller's IFpga
 * interface. ResolveUsbController must run first, because it fills the controller and IFpga fields
 * that every access uses; once they are set, later calls return at once. Each access ORs its
 * address onto a map base and sends a command word, the address and, for writes, the data, holding
 * the controller lock for the call.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using AnalogDevices.Csa;
using AnalogDevices.Csa.Evaluation;
using AnalogDevices.Csa.Hardware;
using AnalogDevices.Csa.Hardware.Interfaces;
using AnalogDevices.Csa.Objects;
using sdpApi1.Peripherals;
using IController = AnalogDevices.Csa.Hardware.Interfaces.IController;

namespace Chip.AD9213.Helpers
{
	public class SdpWrapper
	{
		private static readonly uint ReadCommand = 0x30000000;
		private static readonly uint WriteCommand = 0x20000000;
		private static readonly uint FpgaMapOffset = 0x8000000;
		private static readonly uint SpiMapOffset = 0x11200000;
		private static readonly int TransferTimeout = 1000;

		private IFpga fpga;
		private IController ctrl;

		/// <summary>
		/// For example, WriteToSpiMap(0x220, d) targets 0x11200220; the explicit BigInteger-to-uint
		/// cast throws OverflowException for data outside the uint range.
		/// </summary>
		public void WriteToFpgaMap(int address, BigInteger data) => WriteToMemory(WriteCommand, FpgaMapOffset | (uint) address, (uint) data);

		public void WriteToSpiMap(int address, BigInteger data) => WriteToMemory(WriteCommand, SpiMapOffset | (uint) address, (uint) data);

		public BigInteger ReadFromFpgaMap(int address) => ReadFromMemory(ReadCommand, FpgaMapOffset | (uint) address);

		public BigInteger ReadFromSpiMap(int address) => ReadFromMemory(ReadCommand, SpiMapOffset | (uint) address);

		public void ResolveUsbController(IObjectNode chip)
		{
			if (fpga != null)
				return;
			IEvalConnector connector = null;
			var controller = chip.Parent.ResolveController(null, ref connector);
			ctrl = controller;
			((IResourceLocker) controller).Lock(1000);
			try
			{
				if (!controller.TryGetInterface(out IFpga result))
					throw new InvalidOperationException("Could not retrieve an IFpga interface!");
				fpga = result;
			}
			finally
			{
				((IResourceLocker) controller).Unlock();
			}
		}

		public bool CheckTransferStatus()
		{
			var timer = new Stopwatch();
			do
			{
				// Polls the low byte of SPI map 0x203 until it reads zero. Start has no effect on
				// a stopwatch that is already running, so timing counts from the first poll. After
				// TransferTimeout milliseconds of nonzero status the method throws, so it never
				// returns false.
				timer.Start();
				var status = BitConverter.GetBytes((int) ReadFromSpiMap(0x203));
				if (status.Length == 0 || status[0] != 0)
					continue;
				timer.Reset();
				return true;
			} while (timer.ElapsedMilliseconds <= TransferTimeout);

			throw new TimeoutException("Timed out waiting for previous transaction to finish!");
		}

		private BigInteger ReadFromMemory(uint command, uint address)
		{
			((IResourceLocker) ctrl).Lock(1000);
			uint[] rawData;
			try
			{
				fpga.fpgaControl(new[] {command, address}, 1, out rawData);
			}
			finally
			{
				((IResourceLocker) ctrl).Unlock();
			}
			return rawData[0];
		}

		private void WriteToMemory(uint command, uint address, uint data)
		{
			((IResourceLocker) ctrl).Lock(1000);
			try
			{
				fpga.fpgaControl(new[] {command, address, data}, 0, out _);
			}
			finally
			{
				((IResourceLocker) ctrl).Unlock();
			}
		}
	}
}
