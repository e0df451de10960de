/*
 * Runs a sequence on another chip that shares the caller's controller board. It finds the
 * enclosing EvalSubsystem, that subsystem's first controller board, and the first chip on the
 * board other than the caller, then executes the sequence as a transaction. Any missing link,
 * including an unknown sequence id, makes the call return silently.
 */
using System.Linq;
using AnalogDevices.Csa.Evaluation.Boards;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Evaluation.Devices.Sequences;
using AnalogDevices.Csa.Objects;
using AnalogDevices.Csa.Transactions;

namespace Chip.AD9213.Helpers
{
	public static class FpgaMethods
	{
		public static void RunFpgaSequence(this ChipBase device, DeviceSequenceId sequenceId)
		{
			var eval = device.FirstParentOfType<AnalogDevices.Csa.Evaluation.EvalSubsystem>();
			if (eval == null)
				return;
			var controllerBoard = eval.Children.OfType<ControllerBoardBase>().FirstOrDefault();
			if (controllerBoard == null)
				return;
			var fpgaChip = controllerBoard.Children.OfType<ChipBase>().FirstOrDefault(f => f != device);
			if (fpgaChip == null)
				return;
			fpgaChip.Sequences.TryGetSequence(sequenceId, out var seq);
			if (seq != null)
				TransactionManager.ExecuteTransaction(seq);
		}
	}
}
