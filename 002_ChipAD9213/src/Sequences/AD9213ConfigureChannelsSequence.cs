using Chip.AD9213.Helpers;
using AnalogDevices.Csa;
using AnalogDevices.Csa.Evaluation;
using AnalogDevices.Csa.Evaluation.Capture;
using AnalogDevices.Csa.Evaluation.Capture.Interfaces;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Evaluation.Chips.Interfaces;
using AnalogDevices.Csa.Evaluation.Devices;
using AnalogDevices.Csa.Evaluation.Devices.Interfaces;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.Devices.Sequences;
using AnalogDevices.Csa.Exceptions;
using AnalogDevices.Csa.Transactions;
using System;
using System.Linq;

namespace Chip.AD9213.Sequences
{
    /// <summary>
    /// Defines the ConfigureChannels sequences of the AD9213 that should run after a capture == stop
    /// </summary>
    [ContextName("ConfigureChannels")]
    public class AD9213ConfigureChannelsSequence : DeviceSequenceTransaction
    {
        ///<summary>
        /// Starts the sequence execution for the last context. To execute
        /// the sequence starting from another context, create a new transaction
        /// for that context and execute the new transaction instead
        /// </summary>
        protected override void DoInvoke()
        {
            // The context must be both a capture device and a chip; if it is neither, the sequence
            // quietly does nothing.
            IDataCaptureDevice captureDevice = this.Context as IDataCaptureDevice;     //Context implicitly a device     
            ChipBase chip = this.Context as ChipBase;                                          //Context implicityly a FPGA
            if (chip != null && captureDevice != null)
            {
                //RefreshBindings, commit
                chip.RunIfType<IBindableChip>(c => c.RefreshBindings());
                // RUnSequence 7 ==  fpgaSetupProcessData
                FpgaMethods.RunFpgaSequence(chip, DeviceSequenceId.FpgaSetupProcessData);
                // Update dataReadySettings
                // Some information about the jsg and the chip's mode of the jesd monitor   
                var appModePm = captureDevice.Parameters["CHIP_DP_APP_MODE"] as IDeviceParameter<byte>;
                appModePm.AssertNotNull("ChipAppMode", "Can't convert bitfield CHIP_DP_APP_MODE to IDeviceParameter<byte>");
                var jesdDevice = captureDevice.ChildDevices.OfType<IJesd204BDevice>().FirstOrDefault();
                jesdDevice.AssertNotNull("JESDDevice", "Can't retrieve JesdDevice from current context");
                // This value is later cast straight to bool, so the parameter must hold a boolean.
                object c2rEnabled = captureDevice.Parameters["DDC0_C2R_EN"].Data;
                //set channels til M enabled
                int availableChannels = jesdDevice.JESD204BSettings.M;
                foreach (var ch in captureDevice.Channels)
                {
                    // Channel ids are compared with the count as if they start at 1. For example,
                    // with M = 4 and complex mode, channel 1 leaves 3 and channel 2 leaves 2, so
                    // channels 3 and up are disabled.
                    if (ch.ChannelId <= availableChannels)
                    {
                        ch.CaptureSettings.IsEnabled = true;
                        // A channel is complex only when the app mode is nonzero and
                        // complex-to-real conversion is off.
                        if (appModePm.Data != 0 && !(bool)c2rEnabled)
                        {
                            ch.CaptureSettings.IsComplex = true;
                            availableChannels--;
                        }
                        else
                        {
                            ch.CaptureSettings.IsComplex = false;
                        }
                    }
                    else
                    {
                        ch.CaptureSettings.IsEnabled = false;
                    }
                }
                //update global capture settings
                captureDevice.GlobalCaptureSettings.IsComplex = appModePm.Data != 0 &&
                                                                      captureDevice.Channels.Any(x => x.CaptureSettings.IsEnabled && x.CaptureSettings.IsComplex);
                //update channelsequence
                var sequence =
                                captureDevice.Channels.Where(ch => ch.CaptureSettings.IsEnabled)
                                             .OrderBy(ch => ch.ChannelId)
                                             .ToArray();
                captureDevice.ChannelConfiguration.ChannelSequence = sequence;
                // Capture cannot go ahead with an empty channel sequence, so this fails before
                // ApplySettings runs.
                if (!captureDevice.ChannelConfiguration.ChannelSequence.Any())
                    throw new InvalidOperationException("No channels were set in the sequence to capture!");
                // Run whatever the next sequence is for ExecuteTest, ApplySettings
                DeviceSequenceTransaction nextSequence;
                if (!captureDevice.Sequences.TryGetSequence(DeviceSequenceId.ApplySettings, out nextSequence))
                    throw new AnalogDevices.Csa.Exceptions.Exception<ResolveExceptionArgs>(new ResolveExceptionArgs(), "Could not resolve the ApplySettings Sequence!");
                TransactionManager.ExecuteTransaction(nextSequence);
                nextSequence.TryThrow();

                // The FPGA ApplySettings runs after the device sequence has finished and been
                // checked for errors.
                chip.RunIfNotNull(c => FpgaMethods.RunFpgaSequence(c, DeviceSequenceId.ApplySettings));
            }
        }
    }
}
