using System.Linq;
using AnalogDevices.Csa.Evaluation.Boards;
using AnalogDevices.Csa.Evaluation.Chips;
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
    /// Context name under which the sequence is registered.
    /// </summary>
    [ContextName("CheckState")]
    public class AD9213CheckStateSequence : DeviceSequenceTransaction
    {
        private readonly AssertExceptionArgs<HardwareState> unknownState = new AssertExceptionArgs<HardwareState>(HardwareState.Unknown);
        /// <summary>
        /// Only the first run of this instance loads the FPGA image; later runs just check state.
        /// </summary>
        private bool isFirstTime = true;

        protected override void DoInvoke()
        {
            // Get the target board
            var board = Context as BoardBase;
            if (board != null)
            {
                if (isFirstTime)
                {
                    // Cleared only after programming returns, so a failed load is retried on the
                    // next run.
                    FpgaProgrammer.Program(board);
                    isFirstTime = false;
                }
                // Ping the application handler to check if the board is in a state I can communicate with
                bool appReady;
                // The handler results are not checked; only the output flags decide the state.
                board.TryExecuteHandler(StandardHandlerId.Application, out appReady);

                // Ping the status handler to check if the board is in unconditional error state
                bool statusOk;
                // The Status flag must come back true to pass: true means no hardware error.
                board.TryExecuteHandler(StandardHandlerId.Status, out statusOk);

                // Check that the board is in a known good state
                if (!appReady || !statusOk)
                {
                    // Either flag false means the hardware state is treated as unknown.
                    throw new Exception<AssertExceptionArgs<HardwareState>>(unknownState);
                }

                // Read a register on the board. There MUST be a registers on the chip and it MUST
                // NOT be a variation register.
                var chip = board.ChildDevices.OfType<ChipBase>().FirstOrDefault();
                // With no chip the state check passes without a register read.
                if (chip != null)
                {
                    var readTransaction = TransactionManager.TransactionBroker.Create<ReadRegisterTransaction>();
                    readTransaction.Context = chip;
                    // The address depends on the chip name: 0x0501 for "AD9213", 0x04BF for any
                    // other chip.
                    readTransaction.Address = chip.Name == "AD9213" ? 0x0501u : 0x04BFu;
                    TransactionManager.ExecuteTransaction(readTransaction);
                }
            }
            else
            {
                throw new System.InvalidOperationException("Could not resolve the board!");
            }
        }
    }
}
