/*
 * Loads the FPGA image through FpgaProgrammer when the sequence's context is a board; any other
 * context returns without doing anything.
 */
using AnalogDevices.Csa.Evaluation.Boards;
using AnalogDevices.Csa.Evaluation.Devices.Sequences;
using AnalogDevices.Csa.Transactions;

namespace Board.AD9213.Sequences
{
    [ContextName("ProgramFpga")]
    public class AD9213ProgramFpgaSequence : DeviceSequenceTransaction
    {
        protected override void DoInvoke()
        {
            var board = Context as BoardBase;
            if (board != null)
            {
                FpgaProgrammer.Program(board);
            }
        }
    }
}
