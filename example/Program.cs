/*
 * Reads "--board NAME" and "--chip NAME" from anywhere among the arguments and takes every other
 * argument as a command. It then builds one host and prints the result of each command in order.
 * The exit code is 1 when there is no command and 0 otherwise, even if commands failed.
 */
using System;
using System.Collections.Generic;

namespace Example
{
    /// <summary>
    /// dotnet run --project example -- [--board NAME] [--chip NAME] COMMAND...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var board = "AD9213-6GEBZ";
            var chip = "AD9213";
            var commands = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                // A "--board" or "--chip" with no value after it is kept as a command, which
                // Execute answers as unknown.
                if (args[i] == "--board" && i + 1 < args.Length)
                {
                    board = args[++i];
                }
                else if (args[i] == "--chip" && i + 1 < args.Length)
                {
                    chip = args[++i];
                }
                else
                {
                    commands.Add(args[i]);
                }
            }

            if (commands.Count == 0)
            {
                Console.WriteLine("usage: [--board NAME] [--chip NAME] get:ID set:ID=VALUE read:ADDR write:ADDR=VALUE run:NAME");
                Console.WriteLine("       wizard:Initialization|Analysis w:ID=VALUE apply capture:V1,V2,...");
                return 1;
            }

            var host = EvaluationHost.Build(board, chip);
            foreach (var command in commands)
            {
                Console.WriteLine(host.Execute(command));
            }

            return 0;
        }
    }
}
