/*
 * Provides three sequences, each registered under a context name and run against an AD9213 chip
 * node taken from Context. The status sequence finds a companion chip: the first chip on the
 * subsystem's first controller board that is not this one. It runs that chip's Refresh sequence,
 * then copies six byte status values into boolean virtual parameters on the AD9213. The navigation
 * sequence finds the same companion chip and opens its first memory map. The third sequence writes
 * 0 and then 1 to register 0x570. Two of the sequences keep a cached chip field in step with
 * Context, and all three set it again when invoked.
 */
using AnalogDevices.Csa.Evaluation;
using AnalogDevices.Csa.Evaluation.Boards;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Evaluation.Data;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.Devices.Sequences;
using AnalogDevices.Csa.Evaluation.MemoryMap;
using AnalogDevices.Csa.Objects;
using AnalogDevices.Csa.Transactions;
using AnalogDevices.Csa.UI;
using AnalogDevices.Csa.UI.Transactions;
using System;
using System.Linq;

namespace Chip.AD9213.Sequences
{
    /// <summary>
    /// A sequence to check the JESD links status
    /// </summary>
    [ContextName("AD9213ChipJESDLinkStatus")]
    public class AD9213ChipJESDLinkStatusSequence : DeviceSequenceTransaction
    {
        /// <summary>
        /// Context cast to AD9213ChipBase; null when Context is null or of another type.
        /// </summary>
        private AD9213ChipBase chip;

        /// <summary>
        /// Creates a new <see cref="AD9213ChipJESDLinkStatusSequence"/> instance.
        /// </summary>
        public AD9213ChipJESDLinkStatusSequence()
        {
        }

        /// <summary>
        /// Overriding this so it can set the chip
        /// </summary>
        public override IObjectNode Context
        {
            get => base.Context;
            set
            {
                // The base value is stored first because the cast below reads it back through
                // this.Context.
                base.Context = value;
                if (value != null)
                {
                    this.chip = this.Context as AD9213ChipBase;
                }
                else
                {
                    this.chip = null;
                }
            }
        }

        /// <summary>
        /// Invokes the transaction.
        /// </summary>
        protected override void DoInvoke()
        {         
            // Read again at invoke time so the sequence works on the current Context.
            this.chip = this.Context as AD9213ChipBase;  // Grab the BaseChip out of the Context.
            EvalSubsystem subsys = this.chip.FirstParentOfType<EvalSubsystem>();
            // Found by walking up to the enclosing EvalSubsystem, taking its first controller
            // board, then taking that board's first chip other than this one.
            ChipBase fpga = null;
            if (subsys != null)
            {
                var controllerBoard = subsys.Children.OfType<ControllerBoardBase>().FirstOrDefault();
                if (controllerBoard != null)
                    fpga = controllerBoard.Children.OfType<ChipBase>().FirstOrDefault(f => f != this.chip);
            }

            DeviceSequenceTransaction refreshsequence;
            // The Refresh sequence runs before any value is read, so the status values below come
            // from the refresh rather than from earlier data.
            if (fpga.Sequences.TryGetSequence(DeviceSequenceId.Refresh, out refreshsequence))
            {
                TransactionManager.ExecuteTransaction(refreshsequence);
                refreshsequence.TryThrow();
            }
            byte jesdClkErr = (byte)fpga.Parameters["jesd_clk_err"].Data;
            byte jesdRecClkErr = (byte)fpga.Parameters["jesd_rec_clk_err"].Data;
            byte jesdResetErr = (byte)fpga.Parameters["jesd_reset_err"].Data;
            byte jesdCgsErr = (byte)fpga.Parameters["jesd_cgs_err"].Data;
            byte jesdIlasErr = (byte)fpga.Parameters["jesd_ilas_err"].Data;
            byte fifoReadReady = (byte)fpga.Parameters["fifo_read_ready"].Data;

            // First throws InvalidOperationException if no parameter has the UniqueId; as yields
            // null if the parameter is not boolean.
            var jesdClkErrParam = this.chip.Parameters.First(p => p.UniqueId == "virtual-parameter-jesdClkErr") as IDeviceParameter<bool>;
            var jesdRecClkErrParam = this.chip.Parameters.First(p => p.UniqueId == "virtual-parameter-jesdRecClkErr") as IDeviceParameter<bool>;
            var jesdResetErrParam = this.chip.Parameters.First(p => p.UniqueId == "virtual-parameter-jesdResetErr") as IDeviceParameter<bool>;
            var jesdCgsErrParam = this.chip.Parameters.First(p => p.UniqueId == "virtual-parameter-jesdCgsErr") as IDeviceParameter<bool>;
            var jesdIlasErrParam = this.chip.Parameters.First(p => p.UniqueId == "virtual-parameter-jesdIlasErr") as IDeviceParameter<bool>;
            var fifoReadReadyParam = this.chip.Parameters.First(p => p.UniqueId == "virtual-parameter-fifoReadReady") as IDeviceParameter<bool>;

            // Only the value 1 maps to true: 0 gives false, 1 gives true and 2 gives false.
            jesdClkErrParam.Data = jesdClkErr == 1;
            jesdRecClkErrParam.Data = jesdRecClkErr == 1;
            jesdResetErrParam.Data = jesdResetErr == 1;
            jesdCgsErrParam.Data = jesdCgsErr == 1;
            jesdIlasErrParam.Data = jesdIlasErr == 1;
            fifoReadReadyParam.Data = fifoReadReady == 1;
        }


    }

    /// <summary>
    /// Unlike the other two sequences this one has no Context override, so the chip field is set
    /// only inside DoInvoke.
    /// </summary>
    [ContextName("AD9213NavToFpgaMM")]
    public class AD9213NavToFpgaMMSequence : DeviceSequenceTransaction
    {
        private AD9213ChipBase chip;

        public AD9213NavToFpgaMMSequence()
        {
        }

        /// <summary>
        /// Invokes the transaction.
        /// </summary>
        protected override void DoInvoke()
        {
            this.chip = this.Context as AD9213ChipBase;  // Grab the BaseChip out of the Context.

            var subsys = this.chip.FirstParentOfType<EvalSubsystem>();
            ChipBase fpga = null;
            if (subsys != null)
            {
                var controllerBoard = subsys.Children.OfType<ControllerBoardBase>().FirstOrDefault();
                if (controllerBoard != null)
                    fpga = controllerBoard.Children.OfType<ChipBase>().FirstOrDefault(f => f != this.chip);
                // Nothing happens when no companion chip is found, so the sequence ends quietly.
                if (fpga != null)
                {
                    var nav = TransactionManager.TransactionBroker.Create<NavigateToPathTransaction>();
                    // Navigates to the companion chip's first memory-map child; the target is null
                    // if that chip has none.
                    nav.Context = (IObjectNode) fpga.Children.OfType<IMemoryMap>().FirstOrDefault();
                    TransactionManager.ExecuteTransaction(nav);
                }                   
            }
        }
    }

    [ContextName("AD9213ChipResetJESDPll")]
    public class AD9213ChipResetPllSequence : DeviceSequenceTransaction
    {
        private AD9213ChipBase chip;

        /// <summary>
        /// Creates a new <see cref="AD9213ChipResetPllSequence"/> instance.
        /// </summary>
        public AD9213ChipResetPllSequence()
        {
        }

        /// <summary>
        /// Overriding this so it can set the chip
        /// </summary>
        public override IObjectNode Context
        {
            get => base.Context;
            set
            {
                base.Context = value;
                if (value != null)
                {
                    this.chip = this.Context as AD9213ChipBase;
                }
                else
                {
                    this.chip = null;
                }
            }
        }

        /// <summary>
        /// Invokes the transaction.
        /// </summary>
        protected override void DoInvoke()
        {
            // Checks the cast here, and throws InvalidCastException instead of writing if Context
            // is not an AD9213 chip.
            this.chip = this.Context as AD9213ChipBase;  // Grab the BaseChip out of the Context.           
            if (this.chip != null)
            {
                // Writes to the same register twice, 0 then 1, so it always passes through 0 and
                // ends at 1 whatever its earlier value was; swapping the two writes would leave it
                // at 0.
                this.chip.writeRegister(0x570, 0x0);
                this.chip.writeRegister(0x570, 0x1);
            }
            else
                throw new InvalidCastException("Can't cast Context to AD9213 Chip.");
           
        }
    }
}
