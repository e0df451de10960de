// Stand-in for the host program's capture model and for the maker's generic FPGA plug-in (its FPGA
// chip and data capture controller); neither can be had, so this holds only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using AnalogDevices.Csa.Evaluation;
using AnalogDevices.Csa.Evaluation.Capture;
using AnalogDevices.Csa.Evaluation.Capture.Interfaces;
using AnalogDevices.Csa.Evaluation.Capture.Standard;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Evaluation.Chips.Standard;
using AnalogDevices.Csa.Evaluation.Control;
using AnalogDevices.Csa.Evaluation.Data;
using AnalogDevices.Csa.Evaluation.Data.Analysis;
using AnalogDevices.Csa.Evaluation.Data.Analysis.Interfaces;
using AnalogDevices.Csa.Evaluation.Data.Interfaces;
using AnalogDevices.Csa.Evaluation.Devices.Interfaces;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.Devices.Parameters.Converters;
using AnalogDevices.Csa.Hardware;

namespace AnalogDevices.Csa.Evaluation.Capture.Enumerations
{
    public enum CaptureUpdateMode
    {
        Internal,
    }
}

namespace AnalogDevices.Csa.Evaluation.Data.Enumerations
{
    public enum BinaryNumberFormat
    {
        Twos_Complement,
    }
}

namespace AnalogDevices.Csa.Evaluation.Data.Analysis.Interfaces
{
    public interface IAnalyzerFactory
    {
    }
}

namespace AnalogDevices.Csa.Evaluation.Data.Interfaces
{
    public interface IDataMetaInformation
    {
        IReadOnlyDictionary<string, object> Values { get; }
    }
}

namespace AnalogDevices.Csa.Evaluation.Data
{
    public class DataMetaInformation : IDataMetaInformation
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public IReadOnlyDictionary<string, object> Values => values;

        public object this[string key]
        {
            get => values[key];
            set => values[key] = value;
        }
    }
}

namespace AnalogDevices.Csa.Evaluation.Data.Analysis
{
    /// <summary>
    /// One conversion step of a channel: samples and metadata in, samples out.
    /// </summary>
    public class SampleConverter
    {
        private readonly Func<IEnumerable<double>, IDataMetaInformation, IDataMetaInformation, IEnumerable<double>> convert;

        public SampleConverter(Func<IEnumerable<double>, IDataMetaInformation, IDataMetaInformation, IEnumerable<double>> convert)
        {
            this.convert = convert;
        }

        public IEnumerable<double> Convert(IEnumerable<double> samples, IDataMetaInformation from, IDataMetaInformation to)
            => convert(samples, from, to);
    }
}

namespace AnalogDevices.Csa.Evaluation.Capture.Interfaces
{
    public interface IDataCaptureDevice : IDevice
    {
        StandardCaptureParameters GlobalCaptureSettings { get; }

        IEnumerable<DeviceDataSource> Channels { get; }

        ChannelConfiguration ChannelConfiguration { get; }
    }

    public interface IDataCaptureController
    {
        IReadOnlyList<CapturedChannel> Capture();
    }
}

namespace AnalogDevices.Csa.Evaluation.Capture
{
    public class ChannelConfiguration
    {
        public bool UseGlobalCaptureParameters { get; set; }

        public bool AutoSequence { get; set; }

        public bool Interleaved { get; set; }

        public bool UseParallelCapture { get; set; }

        public DeviceDataSource[] ChannelSequence { get; set; } = new DeviceDataSource[0];
    }

    /// <summary>
    /// A channel of a capture device, with its own capture settings and conversion steps.
    /// </summary>
    public class DeviceDataSource
    {
        private readonly List<SampleConverter> conversionSteps = new List<SampleConverter>();

        public DeviceDataSource(DataMetaInformation metaInformation, int channelId, string name)
        {
            MetaInformation = metaInformation;
            ChannelId = channelId;
            Name = name;
        }

        public int ChannelId { get; }

        public string Name { get; }

        public DataMetaInformation MetaInformation { get; }

        public StandardCaptureParameters CaptureSettings { get; } = new StandardCaptureParameters();

        public IEnumerable<SampleConverter> ConversionSteps => conversionSteps;

        public void AddConversionStep(SampleConverter converter, string description) => conversionSteps.Add(converter);
    }

    public class Jesd204BDeviceDataSource : DeviceDataSource
    {
        public Jesd204BDeviceDataSource(IDataCaptureDevice device, DataMetaInformation metaInformation, int channelId, StandardJesd204BParameters settings, string name)
            : base(metaInformation, channelId, name)
        {
        }
    }

    public class CapturedChannel
    {
        public CapturedChannel(DeviceDataSource channel, IReadOnlyList<double> samples, IDataMetaInformation metaInformation)
        {
            Channel = channel;
            Samples = samples;
            MetaInformation = metaInformation;
        }

        public DeviceDataSource Channel { get; }

        public IReadOnlyList<double> Samples { get; }

        public IDataMetaInformation MetaInformation { get; }
    }

    public abstract class MultiChannelDemuxerBase
    {
        public abstract IReadOnlyList<KeyValuePair<DeviceDataSource, List<double>>> Demux(IReadOnlyList<double> samples);
    }
}

namespace AnalogDevices.Csa.Evaluation.Capture.Standard
{
    /// <summary>
    /// The capture settings of a device or a channel.
    /// </summary>
    public class StandardCaptureParameters : ParameterCollection
    {
        public StandardCaptureParameters()
        {
            Add(new VirtualParameter<decimal>("Sample Frequency", "samplefreq", decimal.Zero));
            Add(new VirtualParameter<BigInteger>("Sample Count", "samplecount", BigInteger.Zero));
            Add(new VirtualParameter<int>("Bytes Per Sample", "bytespersample", 0));
            Add(new VirtualParameter<int>("Resolution", "resolution", 0));
            Add(new VirtualParameter<int>("Update Mode", "updatemode", 0));
            Add(new VirtualParameter<int>("Display Units", "displayunits", 0));
            Add(new VirtualParameter<int>("Encoding", "encoding", 0));
            Add(new VirtualParameter<bool>("Is Complex", "iscomplex", false));
            Add(new VirtualParameter<bool>("Is Enabled", "isenabled", false));
        }

        public bool IsEnabled
        {
            get => (bool)this["isenabled"].Data;
            set => this["isenabled"].Data = value;
        }

        public bool IsComplex
        {
            get => (bool)this["iscomplex"].Data;
            set => this["iscomplex"].Data = value;
        }

        public int BytesPerSample => (int)this["bytespersample"].Data;

        public int BitOffset { get; set; }

        public void SetDefaultValue(string id, object value) => this[id].Data = value;

        /// <summary>
        /// The setting of this channel follows the device's global one.
        /// </summary>
        public void BindToGlobal(IDataCaptureDevice device, ParameterBindingCollection bindings, string id)
            => bindings.CreateBinding(this[id], device.GlobalCaptureSettings[id],
                new ActionConverter((provider, consumer) => consumer.SetFirst(provider.GetFirst<object>())));
    }

    public class StandardJesd204BParameters : ParameterCollection
    {
        public StandardJesd204BParameters()
        {
            foreach (var id in new[] { "m", "l", "f", "np", "k", "s", "n" })
            {
                Add(new VirtualParameter<byte>(id.ToUpperInvariant(), id, 0));
            }

            Add(new VirtualParameter<bool>("SCR", "scr", false));
            Add(new VirtualParameter<decimal>("Lane Line Rate", "lanelinerate", decimal.Zero));
        }

        public int M => (byte)this["m"].Data;
    }

    /// <summary>
    /// Deals the samples round-robin to the channels of the device's channel sequence.
    /// </summary>
    public class StandardMultiChannelDemuxer : MultiChannelDemuxerBase
    {
        private readonly IDataCaptureDevice device;

        public StandardMultiChannelDemuxer(IDataCaptureDevice device)
        {
            this.device = device;
        }

        public override IReadOnlyList<KeyValuePair<DeviceDataSource, List<double>>> Demux(IReadOnlyList<double> samples)
        {
            var sequence = device.ChannelConfiguration.ChannelSequence;
            var result = sequence.Select(c => new KeyValuePair<DeviceDataSource, List<double>>(c, new List<double>())).ToList();
            for (var i = 0; i < samples.Count && result.Count > 0; i++)
            {
                result[i % result.Count].Value.Add(samples[i]);
            }

            return result;
        }
    }
}

namespace AnalogDevices.Csa.Evaluation.Chips.Data
{
    /// <summary>
    /// A chip that captures data over channels.
    /// </summary>
    public abstract class StandardCaptureChip : ChipBase, IDataCaptureDevice
    {
        private readonly List<DeviceDataSource> channels = new List<DeviceDataSource>();

        protected StandardCaptureChip(IAnalyzerFactory analyzerFactory, RegisterController registerController)
            : base(registerController)
        {
        }

        public StandardCaptureParameters GlobalCaptureSettings { get; } = new StandardCaptureParameters();

        public IEnumerable<DeviceDataSource> Channels => channels;

        public ChannelConfiguration ChannelConfiguration { get; } = new ChannelConfiguration();

        public IDataCaptureController CaptureController { get; private set; }

        protected void InitializeChannels(IEnumerable<DeviceDataSource> sources) => channels.AddRange(sources);

        protected void InitializeCaptureController(IDataCaptureController controller) => CaptureController = controller;

        protected override void InitializeParameters() => InitializeCaptureParameters();

        protected virtual void InitializeCaptureParameters()
        {
        }
    }
}

namespace Chip.GenericFpga
{
    /// <summary>
    /// The maker's generic FPGA chip: a chip on the controller board that names its FPGA image.
    /// </summary>
    public abstract class GenericFpgaChip : ChipBase, IFpgaImageProvider
    {
        protected GenericFpgaChip(RegisterController registerController)
            : base(registerController)
        {
        }

        public abstract bool TryGetImagePath(string controllerId, string componentId, out string imagePath);

        public abstract string GetImagePath(string controllerId, string componentId);
    }
}

namespace Chip.GenericFpga.HadFpgaSupport
{
    /// <summary>
    /// A capture takes the hardware's ADC samples, demuxes them to the channels and runs each
    /// channel's conversion steps in order, each with a new DataMetaInformation.
    /// </summary>
    public class HadDataCaptureController : IDataCaptureController
    {
        private readonly IDataCaptureDevice device;
        private readonly MultiChannelDemuxerBase demuxer;

        public HadDataCaptureController(IDataCaptureDevice device, MultiChannelDemuxerBase demuxer)
        {
            this.device = device;
            this.demuxer = demuxer;
        }

        public IReadOnlyList<CapturedChannel> Capture()
        {
            IEvalConnector connector = null;
            var hardware = (ControllerHardware)device.ResolveController(null, ref connector);
            var result = new List<CapturedChannel>();
            foreach (var channel in demuxer.Demux(hardware.AdcSamples.ToList()))
            {
                IEnumerable<double> samples = channel.Value;
                IDataMetaInformation metaInformation = channel.Key.MetaInformation;
                foreach (var step in channel.Key.ConversionSteps)
                {
                    var next = new DataMetaInformation();
                    samples = step.Convert(samples, metaInformation, next);
                    metaInformation = next;
                }

                result.Add(new CapturedChannel(channel.Key, samples.ToList(), metaInformation));
            }

            return result;
        }
    }
}
