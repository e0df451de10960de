/*
 * Binds this FPGA chip's JESD204B link and capture settings to its own register parameters. The
 * constructor creates a JESD204B sub-device and a capture parameter set, and adds both groups of
 * parameters to InternalParameters so that InitializeParameters can bind them to the link and
 * capture-size parameters. Bitstream image lookups resolve to one fixed file under the plugin
 * directory. RefreshBindings re-runs the bindings when called.
 */
using System.Linq;
using System.Numerics;
using AnalogDevices.Csa.Evaluation.Capture.Standard;
using AnalogDevices.Csa.Evaluation.Chips.Data;
using AnalogDevices.Csa.Evaluation.Control;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.Devices.Parameters.Converters;
using Chip.AD9213.RegisterControllers;
using Chip.GenericFpga;

namespace Chip.AD9213.FPGA
{
	public class AD9213FpgaADS8 : GenericFpgaChip
	{
		private const string VirtualParameterPrefix = "virtual-parameter-";
		private readonly Jesd204BSubDevice jesd204BInterface;

		private StandardCaptureParameters standardCaptureParameters;

		public AD9213FpgaADS8()
			: base(new ADS8FpgaRegisterController())
		{
			jesd204BInterface = new Jesd204BSubDevice {SubDeviceName = "FpgaJesd204BInterface"};
			AddChild(jesd204BInterface);
			// StandardCaptureParameters must be assigned before the loop, because the loop reads
			// it to gather the capture and JESD204B settings that the bindings later refer to.
			StandardCaptureParameters = new StandardCaptureParameters();
			foreach (var p in StandardCaptureParameters.Concat(jesd204BInterface.JESD204BSettings))
				InternalParameters.Add(p);
		}

		public Jesd204BSubDevice Jesd204BInterface => jesd204BInterface;

		public StandardCaptureParameters StandardCaptureParameters
		{
			get => standardCaptureParameters;
			set => standardCaptureParameters = value;
		}

		public void RefreshBindings() => InternalParameterBindings.RefreshBindings();

		/// <summary>
		/// Ignores both ids and returns true with the same path that GetImagePath builds.
		/// </summary>
		public override bool TryGetImagePath(string controllerId, string componentId, out string imagePath)
		{
			imagePath = System.IO.Path.Combine(PluginDirectory, "FPGAImages", "ad9213_image.ads8v1.gz");
			return true;
		}

		public override string GetImagePath(string controllerId, string componentId)
		{
			return System.IO.Path.Combine(PluginDirectory, "FPGAImages", "ad9213_image.ads8v1.gz");
		}

		protected override void InitializeParameters()
		{
			var jesd = Jesd204BInterface.JESD204BSettings;
			// The converter reads the first provider value as a byte and copies it unchanged into
			// the consumer; iscomplex is listed next to the JESD m setting, but the converter
			// never reads it.
			InternalParameterBindings.CreateBinding(new IDeviceParameter[] {Parameters["link0_m_param"]},
				new IDeviceParameter[] {jesd["m"], StandardCaptureParameters["iscomplex"]},
				new ActionConverter((provider, consumer) =>
				{
					var m = provider.GetFirst<byte>();
					consumer.SetFirst(m);
				}));

			// The l, f, np, scr and k bindings use the same one-to-one copy, with scr carried as a
			// bool and the rest as bytes.
			InternalParameterBindings.CreateBinding(Parameters["link0_l_param"], jesd["l"], new ActionConverter((provider, consumer) =>
			{
				var l = provider.GetFirst<byte>();
				consumer.SetFirst(l);
			}));

			InternalParameterBindings.CreateBinding(Parameters["link0_f_param"], jesd["f"], new ActionConverter((provider, consumer) =>
			{
				var f = provider.GetFirst<byte>();
				consumer.SetFirst(f);
			}));

			InternalParameterBindings.CreateBinding(Parameters["link0_np_param"], jesd["np"], new ActionConverter((provider, consumer) =>
			{
				var np = provider.GetFirst<byte>();
				consumer.SetFirst(np);
			}));

			InternalParameterBindings.CreateBinding(Parameters["link0_scr_param"], jesd["scr"], new ActionConverter((provider, consumer) =>
			{
				var scr = provider.GetFirst<bool>();
				consumer.SetFirst(scr);
			}));

			InternalParameterBindings.CreateBinding(Parameters["link0_k_param"], jesd["k"], new ActionConverter((provider, consumer) =>
			{
				var k = provider.GetFirst<byte>();
				consumer.SetFirst(k);
			}));


			// Sizes the capture in 65536-byte SDRAM words: (m+1) × sample count × bytes per sample
			// gives the byte total, which is rounded up to whole words and doubled for complex
			// data.
			InternalParameterBindings.CreateBinding(Parameters["capture_size_sdram"],
				new IDeviceParameter[] {StandardCaptureParameters["bytespersample"], StandardCaptureParameters["samplecount"], jesd["m"], StandardCaptureParameters["iscomplex"]},
				new ActionConverter((provider, consumer) =>
				{
					var complex = provider.GetData<bool>(VirtualParameterPrefix + "iscomplex");
					var iq = complex ? 2 : 1;
					var bytes = (provider.GetData<byte>(VirtualParameterPrefix + "m") + 1)
					            * (provider.GetData<BigInteger>(VirtualParameterPrefix + "samplecount")
					               * provider.GetData<int>(VirtualParameterPrefix + "bytespersample"));
					// For example, m=0 with 1000 samples of 2 bytes gives 2000 bytes, quotient 0
					// and remainder 2000, so 1 word (2 if complex); m=1 with 32768 samples of 2
					// bytes gives 131072 bytes, exactly 2 words.
					var quotient = BigInteger.DivRem(bytes, 65536, out var remainder);
					var numSdramWords = remainder > 0 ? quotient + 1 : quotient;
					consumer.SetFirst(numSdramWords * iq);
				}));
		}
	}
}
