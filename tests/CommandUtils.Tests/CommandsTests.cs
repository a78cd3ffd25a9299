/*
 * Xunit tests that drive Commands against temporary folders. A module initializer sets the boot
 * mode to SOSMode and points MAIN_OS_PARTITION at a fresh temp folder before any test runs. NewDsp
 * gives each test its own command folder. Write places signed command pairs in it under chosen
 * base names, so a test controls which files compete. The tests check newest-wins selection and
 * cleanup, signature checks, the name filter, the boot-mode refusal, a missing folder and undated
 * commands. One test changes SOS_BOOT_MODE and restores it in a finally block, because the
 * variable is process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace CommandUtils.Tests
{
    /// <summary>
    /// All tests sit in one class, so none runs beside another: the boot mode is process-wide and
    /// Commands remembers the last winning file.
    /// </summary>
    public class CommandsTests
    {
        /// <summary>
        /// Same relative command folder that Program creates under a dsp path.
        /// </summary>
        private const string CommandFolder = "data\\commands";

        /// <summary>
        /// Runs once when the test assembly loads, before any test, so every Commands call sees
        /// SOSMode.
        /// </summary>
        [ModuleInitializer]
        internal static void SetUpEnvironment()
        {
            Environment.SetEnvironmentVariable("SOS_BOOT_MODE", "SOSMode");
            // The boot-mode test treats this folder as where result files land and snapshots it.
            Environment.SetEnvironmentVariable("MAIN_OS_PARTITION", Directory.CreateTempSubdirectory().FullName);
        }

        /// <summary>
        /// A fresh folder per call keeps tests from seeing each other's command files.
        /// </summary>
        private static string NewDsp()
        {
            string dsppath = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dsppath, CommandFolder));
            return dsppath;
        }

        /// <summary>
        /// Only Name and CreatedStr are set; Source, Target, Parameter and Parameters stay null.
        /// </summary>
        private static CommandInfo Command(string name, string created)
        {
            return new CommandInfo { Name = name, CreatedStr = created };
        }

        /// <summary>
        /// Writes the command through CreateCommandFile and gives the pair a known base name, so
        /// that random names can't collide; returns the xml's path.
        /// </summary>
        private static string Write(string dsppath, CommandInfo command, string baseName)
        {
            // CreateCommandFile chooses its own cmd_ name, so writing into a scratch folder first
            // avoids two random names colliding in the real one.
            string scratch = NewDsp();
            Assert.True(Commands.CreateCommandFile(command, scratch, true));
            // The scratch folder is new, so exactly one xml must be there; Single throws
            // otherwise.
            string xml = Directory.GetFiles(Path.Combine(scratch, CommandFolder), "*.xml").Single();
            string target = Path.Combine(dsppath, CommandFolder, baseName);
            File.Move(xml, target + ".xml");
            // The signature covers only the file's bytes, so moving the pair under a new base name
            // keeps it valid.
            File.Move(Path.ChangeExtension(xml, ".sig"), target + ".sig");
            // Returns the xml path so a test can damage that file afterwards.
            return target + ".xml";
        }

        private static string[] Entries(string dsppath)
        {
            // Lists files and subfolders by name, sorted so arrays compare independently of
            // enumeration order.
            return Directory.GetFileSystemEntries(Path.Combine(dsppath, CommandFolder)).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void GetCommandInfo_ReturnsNewestAndRemovesTheRest()
        {
            string dsppath = NewDsp();
            Write(dsppath, Command("older", "2020-01-01 10:00:00"), "cmd_1000");
            Write(dsppath, Command("newer", "2021-01-01 10:00:00"), "cmd_2000");
            File.WriteAllText(Path.Combine(dsppath, CommandFolder, "stray.txt"), "x");
            Directory.CreateDirectory(Path.Combine(dsppath, CommandFolder, "sub"));

            // The newer command wins on its CreatedStr; stray.txt and the sub folder count as "the
            // rest" too.
            Assert.Equal("newer", Commands.GetCommandInfo(dsppath, true).Name);
            // Only the winning pair survives: winners are kept, losers and strays removed.
            Assert.Equal(new[] { "cmd_2000.sig", "cmd_2000.xml" }, Entries(dsppath));
        }

        [Fact]
        public void CreateCommandFile_WritesSignedCommandThatReadsBack()
        {
            string dsppath = NewDsp();
            CommandInfo command = Command(Commands.SNAPSHOT_COMMAND_NAME, DateTime.Now.ToString());
            command.Source = Commands.SNAPSHOT_COMMAND_SOURCE;
            command.Target = Commands.SNAPSHOT_COMMAND_TARGET;
            command.Parameter = Commands.SNAPSHOT_COMMAND_PARAMETER;
            command.Parameters = new List<Parameter> { new Parameter { Name = "a", Value = "1" }, new Parameter { Name = "b", Value = "2" } };

            Assert.True(Commands.CreateCommandFile(command, dsppath));
            string[] files = Entries(dsppath);
            Assert.Equal(2, files.Length);
            // After sorting, the .sig sorts before its .xml; the name is cmd_ plus four digits.
            Assert.Matches(@"^cmd_\d{4}\.sig$", files[0]);
            Assert.Equal(Path.ChangeExtension(files[0], ".xml"), files[1]);

            CommandInfo read = Commands.GetCommandInfo(dsppath, true);
            Assert.Equal(command.Name, read.Name);
            Assert.Equal(command.Source, read.Source);
            Assert.Equal(command.Target, read.Target);
            Assert.Equal(command.Parameter, read.Parameter);
            // Parameters come back in the order they were written.
            Assert.Equal(new[] { "a=1", "b=2" }, read.Parameters.Select(p => p.Name + "=" + p.Value));
        }

        [Fact]
        public void CreateFiles_ReturnFalseWhenAnExceptionEndsThem()
        {
            // A null dsp path makes the write fail inside the call, which must show up as false,
            // not an exception.
            Assert.False(Commands.CreateCommandFile(Command("x", "2020-01-01"), null, true));

            // A file where the result folder should be created makes creating it throw.
            string resultFolder = Path.Combine(Commands.Command_Result_XML_PATH, CommandFolder);
            // A folder left by an earlier result test is removed so a plain file can take its
            // path.
            if (Directory.Exists(resultFolder))
            {
                Directory.Delete(resultFolder, true);
            }
            // The parent must exist for the blocking file to be written.
            Directory.CreateDirectory(Commands.Command_Result_XML_PATH);
            File.WriteAllText(resultFolder, "");
            try
            {
                Assert.False(Commands.CreateCommandResultFile("x", "1"));
                // A failed result write must leave no xml anywhere under the result root.
                Assert.Empty(Directory.GetFiles(Commands.Command_Result_XML_PATH, "*.xml", SearchOption.AllDirectories));
            }
            finally
            {
                // Removing the blocking file lets later result tests create the folder again.
                File.Delete(resultFolder);
            }
        }

        [Fact]
        public void CreateCommandResultFile_WritesResultThatReadsBack()
        {
            // The window is widened by a second each side around the call.
            DateTime before = DateTime.Now.AddSeconds(-1);

            Assert.True(Commands.CreateCommandResultFile("feature.result", "7"));

            CommandInfo read = Commands.GetCommandInfo(Commands.Command_Result_XML_PATH, false);
            Assert.Equal("feature.result", read.Name);
            Assert.Equal("7", read.ResultCode);
            // Created is checked as a DateTime, so the stored CreatedStr must parse back.
            Assert.InRange(read.Created, before, DateTime.Now.AddSeconds(1));
        }

        [Fact]
        public void DeleteAllCommandFile_EmptiesCommandFolder()
        {
            string dsppath = NewDsp();
            Write(dsppath, Command("one", "2020-01-01"), "cmd_1000");
            // A nested folder holding a file means emptying the folder has to recurse.
            Directory.CreateDirectory(Path.Combine(dsppath, CommandFolder, "sub", "deeper"));
            File.WriteAllText(Path.Combine(dsppath, CommandFolder, "sub", "deeper", "f.txt"), "x");

            Assert.True(Commands.DeleteAllCommandFile(dsppath));
            // The command folder itself remains; only its contents go.
            Assert.Empty(Entries(dsppath));
        }

        [Theory]
        [InlineData("changed")]
        [InlineData("unsigned")]
        [InlineData("empty")]
        public void GetCommandInfo_SkipsCommandsWithoutValidSignature(string fault)
        {
            string dsppath = NewDsp();
            Write(dsppath, Command("valid", "2020-01-01"), "cmd_1000");
            string xml = Write(dsppath, Command("bad", "2021-01-01"), "cmd_2000");
            // Each fault hits the newer command: appended bytes break the signature, a missing
            // .sig leaves none, and emptying the xml changes its bytes. In every case the older
            // valid one must win.
            if (fault == "changed")
            {
                File.AppendAllText(xml, " ");
            }
            else if (fault == "unsigned")
            {
                File.Delete(Path.ChangeExtension(xml, ".sig"));
            }
            else
            {
                File.WriteAllText(xml, "");
            }

            Assert.Equal("valid", Commands.GetCommandInfo(dsppath, true).Name);
        }

        [Fact]
        public void GetCommandInfo_FiltersByNameIgnoringCase()
        {
            string dsppath = NewDsp();
            Write(dsppath, Command("feature.snapshot", "2020-01-01"), "cmd_1000");
            Write(dsppath, Command("feature.other", "2021-01-01"), "cmd_2000");

            // The name filter ignores case; false keeps the files, so the second lookup still sees
            // both pairs.
            Assert.Equal("feature.snapshot", Commands.GetCommandInfo(dsppath, true, "FEATURE.Snapshot", false).Name);
            Assert.Null(Commands.GetCommandInfo(dsppath, true, "feature.none", false));
        }

        /// <summary>
        /// OSMode is a known mode that Commands refuses; NoSuchMode makes the boot-mode getter
        /// throw. Both must give null or false rather than an exception.
        /// </summary>
        [Theory]
        [InlineData("OSMode")]
        [InlineData("NoSuchMode")]
        public void Commands_RefuseOutsideAllowedBootMode(string mode)
        {
            string dsppath = NewDsp();
            Write(dsppath, Command("one", "2020-01-01"), "cmd_1000");
            string results = Environment.GetEnvironmentVariable("MAIN_OS_PARTITION");
            // Snapshot of the command folder and result tree, compared afterwards to prove no call
            // wrote or deleted anything.
            string[] before = Entries(dsppath).Concat(Directory.GetFiles(results, "*", SearchOption.AllDirectories)).ToArray();
            Environment.SetEnvironmentVariable("SOS_BOOT_MODE", mode);
            try
            {
                Assert.Null(Commands.GetCommandInfo(dsppath, true));
                Assert.False(Commands.CreateCommandFile(Command("two", "2021-01-01"), dsppath));
                Assert.False(Commands.CreateCommandResultFile("two", "0"));
                Assert.False(Commands.DeleteAllCommandFile(dsppath));
            }
            finally
            {
                // Restored in finally because later tests rely on SOSMode in this process-wide
                // variable.
                Environment.SetEnvironmentVariable("SOS_BOOT_MODE", "SOSMode");
            }
            Assert.Equal(before, Entries(dsppath).Concat(Directory.GetFiles(results, "*", SearchOption.AllDirectories)));
        }

        [Fact]
        public void Commands_AcceptMissingCommandFolder()
        {
            // No data\commands folder is created: a missing folder means no command, and deleting
            // still succeeds.
            string dsppath = Directory.CreateTempSubdirectory().FullName;

            Assert.Null(Commands.GetCommandInfo(dsppath, true));
            Assert.True(Commands.DeleteAllCommandFile(dsppath));
        }

        [Fact]
        public void GetCommandInfo_KeepsOtherFilesWhenAsked()
        {
            string dsppath = NewDsp();
            Write(dsppath, Command("older", "2020-01-01"), "cmd_1000");
            Write(dsppath, Command("newer", "2021-01-01"), "cmd_2000");
            File.WriteAllText(Path.Combine(dsppath, CommandFolder, "stray.txt"), "x");
            string[] before = Entries(dsppath);

            // Passing false as the fourth argument leaves the losing pair and the stray file in
            // place.
            Assert.Equal("newer", Commands.GetCommandInfo(dsppath, true, null, false).Name);
            Assert.Equal(before, Entries(dsppath));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not a date")]
        public void GetCommandInfo_PrefersDatedCommand(string created)
        {
            string dsppath = NewDsp();
            Write(dsppath, Command("dated", "2000-01-01"), "cmd_1000");
            Write(dsppath, Command("undated", created), "cmd_2000");

            // A null or unparsable CreatedStr loses to a dated command, even one dated 2000.
            Assert.Equal("dated", Commands.GetCommandInfo(dsppath, true).Name);
        }
    }
}
