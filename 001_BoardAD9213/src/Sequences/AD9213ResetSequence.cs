using System;
using System.Linq;
using AnalogDevices.Csa.Evaluation.Boards;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Evaluation.Chips.Interfaces;
using AnalogDevices.Csa.Evaluation.Control;
using AnalogDevices.Csa.Evaluation.Devices.Sequences;
using AnalogDevices.Csa.Exceptions;
using AnalogDevices.Csa.Hardware;
using AnalogDevices.Csa.Hardware.Enumerations;
using AnalogDevices.Csa.Hardware.Protocol;
using AnalogDevices.Csa.Transactions;

namespace Board.AD9213.Sequences
{
    /// <summary>
    /// A private sequences for AD9213 that resets its state.
    /// </summary>
    [ContextName("Reset")]
    public class AD9213ResetSequence : DeviceSequenceTransaction
    {
        /// <summary>
        /// Performs the reset of AD9213 or AD9217.
        /// </summary>
        protected override void DoInvoke()
        {
            // The image is loaded only when the context is a board; other contexts skip straight
            // to the chip lookup.
            var board = Context as BoardBase;
            if (board != null)
            {
                FpgaProgrammer.Program(board);
            }

            // Accepts either chip name; the first match is reset.
            var chip = Context.Children.OfType<ChipBase>()
                .FirstOrDefault(c => (c.Name == "AD9213") || (c.Name == "AD9217"));
            if (chip == null)
            {
                throw new InvalidOperationException("Could not find the AD9213 chip to reset!");
            }

            // The chip MUST BE on a controller. If I'm configured properly, the parent of the
            // evalboard will be the controller board; return the chip attached to the same FPGA
            // (and, in theory, the transceiver).
            var controller = Context.Parent.Children.OfType<ControllerBoardBase>().FirstOrDefault();
            if (controller != null)
            {
                // The first image provider on the controller other than the main chip is taken as
                // the companion transceiver.
                var otherChip =
                    controller.Children.OfType<IFpgaImageProvider>().FirstOrDefault(f => f != chip) as ChipBase;

                // The transceiver MUST HAVE A SEQUENCES CONTEXT, no exceptions!
                if (otherChip != null)
                {
                    // A companion without a reset sequence is skipped silently.
                    DeviceSequenceTransaction sequence;
                    otherChip.Sequences.TryGetSequence(DeviceSequenceId.Reset, out sequence);
                    if (sequence != null)
                    {
                        // Bindings are off while the companion resets so the main chip does not
                        // react to its changes; they come back on even when the reset throws.
                        chip.DisableBindings();
                        try
                        {
                            TransactionManager.ExecuteTransaction(sequence);
                        }
                        finally
                        {
                            chip.EnableBindings();
                        }
                    }
                }
            }

            // Execute the reset sequence; the main chip MUST HAVE A SEQUENCE HOLDER (and it MUST
            // have the reset context).
            DeviceSequenceTransaction transaction = null;
            // The companion is reset before the main chip, and a missing main reset sequence is an
            // error.
            chip.Sequences.TryGetSequence(DeviceSequenceId.Reset, out transaction);
            if (transaction == null)
            {
                throw new InvalidOperationException("Reset Sequence for AD9213 chip could not be resolved!");
            }

            TransactionManager.ExecuteTransaction(transaction);

            // Refresh the bindings
            (chip as IBindableChip).RefreshBindings();
        }
    }
}
