/*
 * Runs one round trip through Commands and prints what each call returns. It writes a snapshot
 * command into the command folder under the given path, reads it back, writes a result file and
 * reads it from Command_Result_XML_PATH, then empties the command folder. Each read can come back
 * null, so it is checked before its fields are printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommandUtils;

namespace Example
{
    /// <summary>
    /// Passes a command and a result through Commands. Takes the folder that holds the command
    /// folder; the boot mode and the main OS partition come from the environment.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument is accepted; anything else prints usage and exits with 1.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Example <dsppath>");
                return 1;
            }
            string dsppath = args[0];
            // The host's part: the command folder exists before commands are written.
            Directory.CreateDirectory(Path.Combine(dsppath, "data\\commands"));

            // Only the snapshot constants from Commands fill the fixed fields; CreatedStr is the
            // local time in the current culture's default format.
            CommandInfo command = new CommandInfo();
            command.Name = Commands.SNAPSHOT_COMMAND_NAME;
            command.CreatedStr = DateTime.Now.ToString();
            command.Source = Commands.SNAPSHOT_COMMAND_SOURCE;
            command.Target = Commands.SNAPSHOT_COMMAND_TARGET;
            command.Parameter = Commands.SNAPSHOT_COMMAND_PARAMETER;
            // SnapshotId is a sample value; the secure reset flag travels as the string "false",
            // since parameter values are text.
            command.Parameters = new List<Parameter>
            {
                new Parameter { Name = "SnapshotId", Value = "42" },
                new Parameter { Name = Commands.COMMAND_FEATURE_OSRI_PARAMETER_SECURERESET, Value = "false" }
            };
            Console.WriteLine("CreateCommandFile: " + Commands.CreateCommandFile(command, dsppath));

            // Going by the tests, this two-argument call returns the newest command with a valid
            // signature and removes every other entry in the folder.
            CommandInfo read = Commands.GetCommandInfo(dsppath, true);
            Console.WriteLine("GetCommandInfo: " + (read == null ? "null" : string.Format(
                "name={0} created={1} source={2} target={3} parameter={4}",
                read.Name, read.CreatedStr, read.Source, read.Target, read.Parameter)));
            // read is null when no signed command is found or the boot mode is refused, and
            // Parameters may be null too.
            if (read != null && read.Parameters != null)
            {
                foreach (Parameter parameter in read.Parameters)
                {
                    Console.WriteLine("  parameter " + parameter.Name + "=" + parameter.Value);
                }
            }

            Console.WriteLine("CreateCommandResultFile: " + Commands.CreateCommandResultFile(Commands.SNAPSHOT_COMMAND_NAME, "0"));
            // The result root is passed where the dsp path would go, so the result file is found
            // under its own data\commands folder.
            CommandInfo result = Commands.GetCommandInfo(Commands.Command_Result_XML_PATH, true);
            Console.WriteLine("GetCommandInfo(Command_Result_XML_PATH): " + (result == null ? "null" :
                "name=" + result.Name + " resultcode=" + result.ResultCode));

            Console.WriteLine("DeleteAllCommandFile: " + Commands.DeleteAllCommandFile(dsppath));
            // Returns 0 whatever the calls printed; only a bad argument count gives a nonzero
            // exit.
            return 0;
        }
    }
}
