/*
 * Builds an in-process device tree (a subsystem over a controller board holding the hardware and
 * an FPGA chip, and over an evaluation board holding a capture chip) and carries out text commands
 * against it: parameter access, raw register access, sequence runs, wizard edits and captures.
 * Build is the only member that creates an instance. Execute then takes one command at a time and
 * splits it at its first colon into verb and argument. Wizard, set by a "wizard" command, is what
 * later "w" and "apply" commands act on. Any exception a handler throws comes back as one "failed"
 * line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using AnalogDevices.Csa;
using AnalogDevices.Csa.Evaluation;
using AnalogDevices.Csa.Evaluation.Boards;
using AnalogDevices.Csa.Evaluation.Chips;
using AnalogDevices.Csa.Evaluation.Devices.Interfaces;
using AnalogDevices.Csa.Evaluation.Devices.Parameters;
using AnalogDevices.Csa.Evaluation.Devices.Sequences;
using AnalogDevices.Csa.Evaluation.MemoryMap;
using AnalogDevices.Csa.Evaluation.Wizard.ViewModels;
using AnalogDevices.Csa.Hardware;
using AnalogDevices.Csa.Objects;
using AnalogDevices.Csa.Transactions;
using AnalogDevices.Csa.UI.Transactions;
using AnalogDevices.Csa.Validation.ViewModels;
using Board.AD9213;
using Chip.AD9213;
using Chip.AD9213.FPGA;

namespace Example
{
    /// <summary>
    /// The host's part: builds the system, joins the plug-ins to the stand-in as the host does and
    /// runs the user's commands.
    /// </summary>
    public class EvaluationHost
    {
        /// <summary>
        /// The constructor is private, so instances come from Build, which sets every property
        /// except Wizard before returning.
        /// </summary>
        private EvaluationHost()
        {
        }

        public EvalSubsystem Subsystem { get; private set; }

        public ControllerHardware Hardware { get; private set; }

        public ControllerBoardBase ControllerBoard { get; private set; }

        public AD9213Board Board { get; private set; }

        public AD9213CaptureChip Chip { get; private set; }

        public AD9213FpgaADS8 Fpga { get; private set; }

        /// <summary>
        /// Stays null until a "wizard" command opens one; a "w" or "apply" command before that
        /// fails on the null, and Execute reports it as a failed command.
        /// </summary>
        public WizardViewModel Wizard { get; private set; }

        /// <summary>
        /// Builds the subsystem with the controller board and the evaluation board, initializes the
        /// chips from their memory maps, connects the board, then lets the FPGA chip arrive on the
        /// controller board so that the board binds its chip to it.
        /// </summary>
        public static EvaluationHost Build(string boardName = "AD9213-6GEBZ", string chipName = "AD9213")
        {
            var host = new EvaluationHost
            {
                Subsystem = new EvalSubsystem { Name = "Subsystem" },
                Hardware = new ControllerHardware(),
                Board = new AD9213Board(null) { Name = boardName },
                Chip = new AD9213CaptureChip(null) { Name = chipName },
                Fpga = new AD9213FpgaADS8 { Name = "AD9213FpgaADS8" },
            };
            // The controller board is made after the initializer because it needs host.Hardware,
            // and host cannot be read inside its own object initializer.
            host.ControllerBoard = new ControllerBoardBase(host.Hardware) { Name = "ADS8" };
            host.Subsystem.AddChild(host.ControllerBoard);
            host.Subsystem.AddChild(host.Board);
            host.Board.AddChild(host.Chip);
            // The capture chip is already under the board when its memory map is loaded, and its
            // Name, taken from chipName, chooses which map file is read.
            Initialize(host.Chip);
            host.Board.Connect(host.ControllerBoard);
            // The FPGA chip gets its memory map, from a file named after its Name, before it is
            // added, so it already has its parameters when the controller board takes it in.
            Initialize(host.Fpga);
            host.ControllerBoard.AddChild(host.Fpga);
            return host;
        }

        /// <summary>
        /// Runs one command and answers what it printed.
        /// </summary>
        public string Execute(string command)
        {
            // Only the first colon splits, so "set:x=a:b" keeps "x=a:b" as its argument. A command
            // with no colon, such as "apply", is all verb with an empty argument.
            var colon = command.IndexOf(':');
            var verb = colon < 0 ? command : command.Substring(0, colon);
            var argument = colon < 0 ? string.Empty : command.Substring(colon + 1);
            // Everything below that can throw ends in the catch, from a missing parameter or a bad
            // number to a missing "=" or a null Wizard, so one bad command yields a "failed" line
            // and the following commands still run.
            try
            {
                switch (verb)
                {
                    case "get":
                        return Show(argument, FindParameter(argument));
                    case "set":
                        var assignment = Split(argument);
                        var parameter = FindParameter(assignment.Key);
                        // The text is parsed to the parameter's own DataType and the parameter is
                        // then read back, so the printed value is what it holds after the
                        // assignment rather than the text that was given.
                        parameter.Data = Parse(assignment.Value, parameter.DataType);
                        return Show(assignment.Key, parameter);
                    case "read":
                        return Read(argument);
                    case "write":
                        return Write(Split(argument));
                    case "run":
                        return Run(argument);
                    case "wizard":
                        // Opening a wizard replaces any earlier one; the file lies in Wizards
                        // beside the capture chip's assembly, so "wizard:Analysis" loads
                        // Wizards/Analysis.xml.
                        Wizard = WizardViewModel.Open(Chip, Path.Combine(Chip.PluginDirectory, "Wizards", argument + ".xml"));
                        return ShowWizard();
                    case "w":
                        var change = Split(argument);
                        // The id is searched across the parameters of every step in order, and the
                        // first match wins; an id found in no step throws, which Execute turns
                        // into a failed line.
                        var viewModel = Wizard.Steps.SelectMany(s => s.Parameters).FirstOrDefault(p => p.Id == change.Key)
                                        ?? throw new ArgumentException("The wizard has no parameter " + change.Key + ".");
                        // The value goes through the parameter's view model, not the parameter
                        // itself, and is parsed to the underlying parameter's DataType; the whole
                        // wizard is then printed again, so flags and choices show as they are
                        // after the change.
                        viewModel.ParameterViewModel.Value = Parse(change.Value, viewModel.Parameter.DataType);
                        return ShowWizard();
                    case "apply":
                        // Apply's result is only reported; "not done" does not make the command
                        // fail.
                        return "apply: " + (Wizard.Apply() ? "done" : "not done");
                    case "capture":
                        // Each comma-separated item goes through Parse as a decimal and is then
                        // turned into a double, so items may be decimal or 0x-prefixed hexadecimal
                        // text. An empty item, as from a trailing comma or a bare "capture", makes
                        // decimal.Parse throw and fails the whole command.
                        return Capture(argument.Split(',').Select(v => (double)(decimal)Parse(v, typeof(decimal))));
                    default:
                        return "unknown command: " + command;
                }
            }
            catch (Exception e)
            {
                return command + ": failed: " + e.Message;
            }
        }

        /// <summary>
        /// Decimals print with up to 28 fractional digits and no trailing zeros or exponent, so
        /// 2.500m gives "2.5" and 3.0m gives "3". Null prints as "null", and anything else goes
        /// through the invariant culture, so a bool prints as "True" or "False".
        /// </summary>
        public static string Format(object value)
        {
            switch (value)
            {
                case decimal number:
                    return number.ToString("0.############################", CultureInfo.InvariantCulture);
                case null:
                    return "null";
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The memory map file is MemoryMaps/&lt;Name&gt;.xml beside the chip's assembly, so the
        /// chip's Name must be set before this is called.
        /// </summary>
        private static void Initialize(ChipBase chip)
            => chip.Initialize(RegisterMemoryMap.Load(Path.Combine(chip.PluginDirectory, "MemoryMaps", chip.Name + ".xml")));

        /// <summary>
        /// Splits at the first "=", so "0x10=0x3" gives key "0x10" and value "0x3", and a value may
        /// itself contain "=". Text with no "=" makes IndexOf answer -1 and Substring throw, which
        /// Execute reports as a failure.
        /// </summary>
        private static KeyValuePair<string, string> Split(string assignment)
        {
            var equals = assignment.IndexOf('=');
            return new KeyValuePair<string, string>(assignment.Substring(0, equals), assignment.Substring(equals + 1));
        }

        /// <summary>
        /// Text for strings, bools and enums is handed over as it is, and everything else is read
        /// as a number first. A "0x" or "0X" prefix means hexadecimal into a long ("0x1F" is 31).
        /// Otherwise the text is read as a decimal with sign, point and exponent allowed ("1e3" is
        /// 1000). DataConversion then converts that number to the wanted type.
        /// </summary>
        private static object Parse(string text, Type type)
        {
            if (type == typeof(string) || type == typeof(bool) || type.IsEnum)
            {
                return DataConversion.To(text, type);
            }

            var number = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? long.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            return DataConversion.To(number, type);
        }

        private static string Show(string id, IDeviceParameter parameter) => id + " = " + Format(parameter.Data);

        /// <summary>
        /// An id starting "fpga." is looked up on the FPGA chip without those five characters, so
        /// "fpga.x" means parameter "x" there; any other id goes to the capture chip as it stands.
        /// A lookup that gives null becomes an ArgumentException naming the parameter and the chip.
        /// </summary>
        private IDeviceParameter FindParameter(string id)
        {
            var onFpga = id.StartsWith("fpga.", StringComparison.Ordinal);
            var chip = onFpga ? (ChipBase)Fpga : Chip;
            var name = onFpga ? id.Substring(5) : id;
            return chip.Parameters[name] ?? throw new ArgumentException("There is no parameter " + name + " on " + chip.Name + ".");
        }

        /// <summary>
        /// The raw read goes to the capture chip as the transaction's context. TryThrow is called
        /// before the result is used, so a failure it raises reaches Execute's catch before
        /// anything is printed. The address prints with at least four hex digits and the value with
        /// at least two, so a result of 5 at 0x0A shows as "read 0x000A = 0x05".
        /// </summary>
        private string Read(string address)
        {
            var read = TransactionManager.TransactionBroker.Create<RawReadRegisterTransaction>();
            read.Context = Chip;
            read.Address = (uint)(long)Parse(address, typeof(long));
            TransactionManager.ExecuteTransaction(read);
            read.TryThrow();
            return "read 0x{0:X4} = 0x{1:X2}".FormatInvariant(read.Address, (int)read.Result);
        }

        private string Write(KeyValuePair<string, string> assignment)
        {
            var write = TransactionManager.TransactionBroker.Create<RawWriteRegisterTransaction>();
            write.Context = Chip;
            // The address text goes through Parse as a long and is cast to uint, and the value
            // text is parsed as a BigInteger. The echo comes from the transaction's fields, not
            // the text, so address 16 with value 3 prints "write 0x0010 = 0x03".
            write.Address = (uint)(long)Parse(assignment.Key, typeof(long));
            write.Data = (BigInteger)Parse(assignment.Value, typeof(BigInteger));
            TransactionManager.ExecuteTransaction(write);
            write.TryThrow();
            return "write 0x{0:X4} = 0x{1:X2}".FormatInvariant(write.Address, (int)write.Data);
        }

        /// <summary>
        /// Runs the sequence of the board, else the chip, else the FPGA ("board.", "chip." or
        /// "fpga." picks one), and tells what the hardware and the view did.
        /// </summary>
        private string Run(string name)
        {
            // With no prefix, all three devices are tried in this order, and Any stops at the
            // first that has the sequence, so a board sequence hides a chip or FPGA one of the
            // same name. "chip.Reset" narrows the list to the chip and looks up "Reset".
            var devices = new List<(string Prefix, IDevice Device)> { ("board", Board), ("chip", Chip), ("fpga", Fpga) };
            var picked = devices.Where(d => name.StartsWith(d.Prefix + ".", StringComparison.Ordinal)).ToList();
            if (picked.Any())
            {
                devices = picked;
                // Only the text up to the first dot is stripped, so "fpga.a.b" looks up "a.b".
                name = name.Substring(name.IndexOf('.') + 1);
            }

            DeviceSequenceTransaction sequence = null;
            // sequence keeps what the last lookup gave; because Any stops on the first success,
            // that is the sequence found.
            if (!devices.Any(d => d.Device.Sequences.TryGetSequence(name, out sequence)))
            {
                return name + ": failed: there is no sequence " + name + ".";
            }

            // The loaded image and the current view are taken before the run and compared after
            // it, so only what this sequence changed is reported.
            var image = Hardware.LoadedImage;
            var view = NavigateToPathTransaction.CurrentView;
            TransactionManager.ExecuteTransaction(sequence);
            // A failed sequence is reported from its Exception property rather than thrown, so its
            // line says "failed" and the image and view checks below still run.
            var lines = new List<string> { name + ": " + (sequence.Exception == null ? "done" : "failed: " + sequence.Exception.Message) };
            if (Hardware.LoadedImage != image)
            {
                lines.Add("FPGA image loaded: " + Path.GetFileName(Hardware.LoadedImage));
            }

            if (NavigateToPathTransaction.CurrentView != view)
            {
                lines.Add("view: " + NavigateToPathTransaction.CurrentView.Path());
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Prints one line per step with its enabled state, then each of its parameters indented by
        /// two spaces. Each parameter line shows its value, the " (hidden)" and " (disabled)"
        /// flags, and the offered choices when its validator is an enumeration, as in "  id = 5
        /// (hidden) choices: a, b".
        /// </summary>
        private string ShowWizard()
        {
            var lines = new List<string>();
            foreach (var step in Wizard.Steps)
            {
                lines.Add("step " + step.Name + (step.IsEnabled ? " (enabled)" : " (disabled)"));
                foreach (var parameter in step.Parameters)
                {
                    var viewModel = parameter.ParameterViewModel;
                    var flags = (parameter.IsHidden ? " (hidden)" : string.Empty) + (viewModel.ParameterIsEnabled ? string.Empty : " (disabled)");
                    var choices = viewModel.Validator is EnumerationValidationViewModel enumeration
                        ? " choices: " + string.Join(", ", enumeration.OfferedChoices)
                        : string.Empty;
                    lines.Add("  " + parameter.Id + " = " + Format(viewModel.Value) + flags + choices);
                }
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The hardware's ADC gives the samples; ConfigureChannels runs, then a capture.
        /// </summary>
        private string Capture(IEnumerable<double> samples)
        {
            // Clearing before adding means a capture uses only the samples given in this command,
            // not those of earlier ones.
            Hardware.AdcSamples.Clear();
            Hardware.AdcSamples.AddRange(samples);
            // ConfigureChannels runs on the capture chip before the channel list is printed, so
            // each channel's enabled and complex state shown is what the sequence left. TryThrow
            // lets a failed configuration stop the command before any capture.
            Chip.Sequences.TryGetSequence("ConfigureChannels", out var configure);
            TransactionManager.ExecuteTransaction(configure);
            configure.TryThrow();
            var lines = new List<string>();
            foreach (var channel in Chip.Channels)
            {
                lines.Add(channel.Name + ": " + (channel.CaptureSettings.IsEnabled ? "enabled" : "disabled") + ", " + (channel.CaptureSettings.IsComplex ? "complex" : "not complex"));
            }

            // Each captured channel gives one line of samples formatted through Format, followed
            // by its metadata entries as indented "key = value" lines.
            foreach (var data in Chip.CaptureController.Capture())
            {
                lines.Add(data.Channel.Name + " samples: " + string.Join(", ", data.Samples.Select(s => Format(s))));
                lines.AddRange(data.MetaInformation.Values.Select(v => "  " + v.Key + " = " + Format(v.Value)));
            }

            return string.Join(Environment.NewLine, lines);
        }
    }
}
