using System.Linq;
using AnalogDevices.Csa.Evaluation;
using AnalogDevices.Csa.Evaluation.Boards;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Evaluation.Chips.Interfaces;
using AnalogDevices.Csa.Evaluation.Control;
using AnalogDevices.Csa.Evaluation.Devices.Sequences;
using AnalogDevices.Csa.Hardware;
using AnalogDevices.Csa.Hardware.Enumerations;
using AnalogDevices.Csa.Hardware.Protocol;
using AnalogDevices.Csa.UI.Services;

using AnalogDevices.Csa.Exceptions;

namespace Board.AD9213
{
    /// <summary>
    /// Board plug-in that rebinds its bindable chip to another chip on the controller whenever the
    /// controller's collection changes.
    /// </summary>
    public class AD9213Board : BoardBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AD9213Board"/> class.
        /// </summary>
        /// <param name="chipFactory">An <see cref="IChipFactory"/> used to locate/create a chip.</param>
        public AD9213Board(IChipFactory chipFactory)
            : base(chipFactory)
        {
        }

        /// <summary>
        /// This function will get called whenever the ConnectionChanged event fires.
        /// </summary>
        /// <param name="local">The local connector.</param>
        /// <param name="connected">The connected connector or null if not connected.</param>
        protected override void OnConnectionChanged(IEvalConnector local, IEvalConnector connected)
        {
            // Only the first controller among the parent's children is watched; with no controller
            // nothing is subscribed.
            var controller = Parent.Children.OfType<ControllerBoardBase>().FirstOrDefault();
            // The handler is taken off before it is added, so it runs once per collection change
            // however often the connection changes, and stays off while the board is disconnected.
            if (controller != null)
            {
                // Listen for changes to the controller list and fixup the chip
                controller.CollectionChanged -= OnControllerCollectionChanged;
                if (connected != null)
                {
                    controller.CollectionChanged += OnControllerCollectionChanged;
                }
            }

            // Always do this last
            base.OnConnectionChanged(local, connected);
        }

        /// <summary>
        /// Handle updating the target chip for an FPGA when that chip changes.
        /// </summary>
        /// <param name="sender">The controller whose collection changed.</param>
        /// <param name="e">Information about the change to the collection.</param>
        private void OnControllerCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The controller is looked up again instead of using the sender, so the binding
            // follows whichever controller is first under the parent now.
            ControllerBoardBase controller = null;
            if (this.Parent != null)
            {
                controller = this.Parent.Children.OfType<ControllerBoardBase>().FirstOrDefault();
            }

            if (controller != null)
            {
                // Only the first bindable chip on this board is rebound.
                var chip = Children.OfType<IBindableChip>().FirstOrDefault();
                // The chip itself is excluded so it is never bound to itself.
                var newChip = controller.ChildDevices.OfType<ChipBase>().FirstOrDefault(c => !ReferenceEquals(c, chip));

                // If either chip is missing, nothing happens and any existing binding stays.
                if ((newChip != null) && (chip != null))
                {
                    chip.Bind(newChip);
                }
            }
        }
    }
}
