/*
 * Loads the FPGA image for a board: it finds the board's FPGA handler, points it at a chip
 * component, asks the controller handler whether a reload must be forced, copies that answer onto
 * the handler, then runs the handler as a transaction under a wait cursor. If either handler
 * lookup fails, it throws InvalidOperationException.
 */
using System;
using AnalogDevices.Csa.Evaluation.Boards;
using AnalogDevices.Csa.Exceptions;
using AnalogDevices.Csa.Hardware;
using AnalogDevices.Csa.Hardware.Protocol;
using AnalogDevices.Csa.Transactions;
using AnalogDevices.Csa.UI.Services;

namespace Board.AD9213
{
    public static class FpgaProgrammer
    {
        public static void Program(BoardBase board)
        {
            var force = false;

            ProtocolHandler handler;
            if (board.TryLookupHandler(StandardHandlerId.Fpga, out handler))
            {
                handler.TryConfigure<IFpgaImageLoadHandler>(
                    fc =>
                    {
                        fc.ChipComponentId = "Chip.AD9213.AD9213FpgaADS8";
                    });
                var fpga = (IFpgaImageLoadHandler)handler;

                // The controller handler reports through the ref argument; force starts false, so
                // a reload is forced only when the controller sets it.
                if (!board.TryExecuteHandler(StandardHandlerId.Controller, "ForceReload=False", null, ref force))
                {
                    throw new InvalidOperationException("Could not reset controller and load firmware!");
                }

                fpga.ForceReload = force;

                using (new WaitCursor())
                {
                    TransactionManager.ExecuteTransaction(handler);
                }
            }
            else
            {
                throw new InvalidOperationException("Could not resolve FPGA handler to load FPGA image!");
            }
        }
    }
}
