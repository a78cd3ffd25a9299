/*
 * Reads, writes and clears signed command XML files kept in a data\commands folder under a root
 * given by the caller. Each command is a cmd_N.xml file paired with a .sig file of the same base
 * name. Writers serialize a CommandInfo and then sign it. The reader checks sizes, verifies the
 * signature on a temporary copy, deserializes that copy and keeps the command with the latest
 * Created time. GetCommandInfo then deletes every other entry, using the file names the reader
 * stored in the shared static LatestXmlSig, so the read must come before that cleanup. Each public
 * operation can refuse to run when the SOS boot mode is OSMode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using utilities;
using CryptoUtilities;
using SOSCore;

namespace CommandUtils
{
    public class Commands
    {
        /// <summary>
        /// These names and values are for callers to place in CommandInfo fields or pass as
        /// commandNameFilter; no method in this class reads them.
        /// </summary>
        public const string COMMAND_RESTORE_SNAPSHOT = "feature.snapshot";
        public const string COMMAND_FEATURE_OSRI = "feature.osri";
        public const string COMMAND_FEATURE_COSRI = "feature.cosri";
        public const string COMMAND_FEATURE_FIR = "feature.fir";
        public const string COMMAND_FEATURE_REPAIR = "feature.repair";
        public const string COMMAND_FEATURE_DIAGS = "feature.diags";       
        public const string COMMAND_FEATURE_BACKUP = "feature.backup";       
        public const string COMMAND_FEATURE_OSRI_PARAMETER_SECURERESET = "SecureReset";
        public const string COMMAND_FEATURE_OSRI_SECURE_RESET = "feature.osri.securereset";
        public const string COMMAND_FEATURE_DISK_CLONING = "feature.diskcloning";
        public const string COMMAND_FEATURE_DISK_CLONING_AFTER_RESTART = "feature.diskcloning.AfterRestart";
        public const string SNAPSHOT_COMMAND_NAME           = COMMAND_RESTORE_SNAPSHOT;
        public const string SNAPSHOT_COMMAND_SOURCE         = "SupportAssist Client";
        public const string SNAPSHOT_COMMAND_TARGET         = "SOS.launcher";
        public const string SNAPSHOT_COMMAND_PARAMETER      = COMMAND_RESTORE_SNAPSHOT;

        /// <summary>
        /// Root for result files: the main OS partition letter followed by a fixed ProgramData
        /// subfolder, ending in a backslash. It is computed once, when the class is first used, and
        /// CreateCommandResultFile appends data\commands to it.
        /// </summary>
        public static readonly string Command_Result_XML_PATH = Path.Combine(OSUtilities.GetMainOSPartitionLetter() + "ProgramData", "Torritix", "SARemediation", "SnapshotXml") + "\\";

        private static readonly string Commands_XML_SRC_PATH = "data\\commands";

        private static readonly string Commands_FILE_Prefix     = "cmd_";
        private static readonly string Commands_FILE_NAME_XML   = "cmd_{0}.xml";
        private static readonly string Commands_FILE_Ext_XML    = ".xml";
        private static readonly string Commands_FILE_Ext_SIG    = ".sig";       
        /// <summary>
        /// Upper bound in bytes for both the xml file and the sig file; empty files are rejected as
        /// well. The logged size divides by the same unit, so a file of 3 × SIZE_MB bytes logs as
        /// 3.
        /// </summary>
        private static readonly long XML_SIG_MAXIMUM_SIZE = Utils.SIZE_MB;
        private static readonly int MAXIMUM_XML_COUNT = 5000;
        /// <summary>
        /// File names (xml, sig) of the newest command picked by ReadCommandFiles. The field is
        /// static and kept across calls; GetCommandInfo's cleanup reads it right after the read
        /// that set it.
        /// </summary>
        private static Tuple<string, string> LatestXmlSig = null;
        
        /// <summary>
        /// Returns the newest valid command under dsppath, or null when none is found, the boot
        /// check fails or the folder is missing. After a successful read with isRemoveUselessFile,
        /// it deletes every subfolder and every top-level file except the chosen xml and its sig.
        /// That includes commands skipped by the name filter or by failed checks. Nothing is
        /// deleted when null is returned.
        /// </summary>
        public static CommandInfo GetCommandInfo(string dsppath, bool needCheckSOSBootMode, string commandNameFilter = null, bool isRemoveUselessFile = true)
        {
            string sourcePath = Path.Combine(dsppath, Commands_XML_SRC_PATH);

            CommandInfo latestCommand = ReadCommandFiles(sourcePath, needCheckSOSBootMode, commandNameFilter);
            if(latestCommand == null)
            {
                // No Command or other Failures
                return null;
            }

            if (isRemoveUselessFile)
            {
                try
                {
                    foreach (string linkPath in Directory.GetDirectories(sourcePath))
                    {
                        FileUtils.DeleteDirQuietly(linkPath, true);
                    }

                    foreach (string cmdFile in Directory.GetFiles(sourcePath))
                    {
                        string fileName = Path.GetFileName(cmdFile);
                        // LatestXmlSig is non-null here because ReadCommandFiles sets it whenever
                        // it picks the command it returns.
                        if (!fileName.Equals(LatestXmlSig.Item1) && !fileName.Equals(LatestXmlSig.Item2))
                        {
                            FileUtils.DeleteFileQuietly(cmdFile);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure stops the cleanup partway through, but the command already read is
                    // still returned.
                    LogWrapper.Logger.Error(string.Format("Exception on DeleteCommandFile: {0}", ex));
                }
            }

            return latestCommand;
        }

        /// <summary>
        /// Returns true unless the SOS boot mode reads as OSMode. An exception while reading the
        /// mode also yields false, so an unknown mode blocks the caller.
        /// </summary>
        private static bool CheckSOSBootMode()
        {
            bool checkResult = true;

            try
            {
                if (SOSUtils.SOSBootMode == SOSBootMode.OSMode)
                {
                    checkResult = false;
                }
                LogWrapper.Logger.Info("CommandUtils Judge SOSUtils.SOSBootMode： " + SOSUtils.SOSBootMode + "; Result: " + checkResult);
            }
            catch
            {
                checkResult = false;
            }

            return checkResult;
        }

        /// <summary>
        /// Scans the top-level cmd_*.xml files in enumeration order and returns the one with the
        /// latest Created, or null. A file is skipped when it is empty or too large, has no sig
        /// file of acceptable size, or fails verification or deserialization. It is also skipped
        /// when its Name differs from nameFilter, compared ignoring case; a null or empty filter
        /// accepts every name.
        /// </summary>
        private static CommandInfo ReadCommandFiles(string fullPath, bool needCheckSOSBootMode, string nameFilter)
        {
            CommandInfo latestCommand = null;
            try
            {
                // && binds before ||, so this returns null when the boot check is required and
                // fails, or when the folder is missing. CheckSOSBootMode runs only when
                // needCheckSOSBootMode is true.
                if (needCheckSOSBootMode && !CheckSOSBootMode() || !Directory.Exists(fullPath))
                {
                    return null;
                }

                LogWrapper.Logger.Info("Commands ReadCommandFiles enter");

                try
                {
                    var commandDirectory = new DirectoryInfo(fullPath);

                    int index = 0;
                    foreach (FileInfo xmlFile in commandDirectory.EnumerateFiles(Commands_FILE_Prefix + "*" + Commands_FILE_Ext_XML, SearchOption.TopDirectoryOnly))
                    {
                        LogWrapper.Logger.Info("The full path of the xml file:" + xmlFile.FullName + ".");
                        // The counter allows MAXIMUM_XML_COUNT files before stopping, which
                        // bounds work on a flooded folder.
                        if (index < MAXIMUM_XML_COUNT)
                        {
                            index ++ ;
                            LogWrapper.Logger.Info(string.Format("The index of the xml file:{0}.", index));
                        }
                        else
                        {
                            LogWrapper.Logger.Info("The xml file read in the " + commandDirectory.FullName + " directory has reached the threshold.");
                            break;
                        }

                        if (xmlFile.Length == 0 || xmlFile.Length > XML_SIG_MAXIMUM_SIZE)
                        {
                            double sizeInMB = Math.Round(xmlFile.Length * 1.0 / Utils.SIZE_MB, 2);
                            LogWrapper.Logger.Info(string.Format("The size of the xml file {0} is {1}MB.", xmlFile.FullName, sizeInMB));
                            continue;
                        }

                        // ChangeExtension swaps only the last extension, so cmd_1234.xml pairs
                        // with cmd_1234.sig in the same folder. This is the same name
                        // CreateCommandSignature writes.
                        string sigFilePath = Path.ChangeExtension(xmlFile.FullName, Commands_FILE_Ext_SIG);
                        if (!File.Exists(sigFilePath))
                        {
                            LogWrapper.Logger.Info("The sig file " + sigFilePath + " of the xml file " + xmlFile.FullName + " does not exist.");
                            continue;
                        }

                        var commandSig = new FileInfo(sigFilePath);
                        if (commandSig.Length == 0 || commandSig.Length > XML_SIG_MAXIMUM_SIZE)
                        {
                            double sizeInMB = Math.Round(commandSig.Length * 1.0 / Utils.SIZE_MB, 2);
                            LogWrapper.Logger.Info(string.Format("The size of the sig file {0} is {1}MB.", commandSig.FullName, sizeInMB));
                            continue;
                        }

                        // The signature is checked on a private copy, and the same copy is
                        // deserialized, so a file replaced between the two reads is never trusted.
                        CommandInfo ci;
                        string xmlCopy = Path.GetTempFileName();
                        try
                        {
                            // Overwrite is needed because GetTempFileName has already created an
                            // empty file at that path.
                            File.Copy(xmlFile.FullName, xmlCopy, true);

                            // validate xml file
                            if (!IsValidCommand(xmlCopy, sigFilePath))
                            {
                                LogWrapper.Logger.Info("The signature of the xml file does not match the sig file." );
                                // A continue inside the try still runs the finally block, so the
                                // temporary copy is deleted on every path.
                                continue;
                            }

                            // deserialize xml file to CommandInfo
                            ci = XMLHelper.Deserialize<CommandInfo>(xmlCopy);
                        }
                        catch (Exception e)
                        {
                            // Copy and deserialization failures both land here; the file is
                            // skipped and the scan goes on.
                            LogWrapper.Logger.Error("The xml file " + xmlFile.FullName + " could not be copied: " + e.Message);
                            continue;
                        }
                        finally
                        {
                            FileUtils.DeleteFileQuietly(xmlCopy);
                        }

                        if (ci != null)
                        {
                            if (!string.IsNullOrEmpty(nameFilter) && !nameFilter.Equals(ci.Name, StringComparison.InvariantCultureIgnoreCase))
                            {
                                LogWrapper.Logger.Info("The current command's name " + ci.Name + " doesn't match the name filter " + nameFilter + ". Skip to process it!");
                                continue;
                            }

                            // Only a strictly later time replaces the current pick, so when times
                            // are equal the file enumerated first is kept. For example, two
                            // commands both dated MinValue keep the first one. The stored names
                            // belong to the original files, not to the temporary copy.
                            if (latestCommand == null || 
                                DateTime.Compare(ci.Created, latestCommand.Created) > 0)
                            {
                                latestCommand = ci;
                                LatestXmlSig = Tuple.Create(xmlFile.Name, Path.GetFileName(sigFilePath));
                            }
						}
                        else
                        {
                            LogWrapper.Logger.Error("The result of xml file " + xmlFile.FullName + " deserialization is null!");
                        }
                    }
                }
                catch (PathTooLongException)
                {
					// Paths that are too long end the search quietly.
                }
            }
            catch (Exception e)
            {
                // Any other failure returns whatever command had been picked before it occurred.
                LogWrapper.Logger.Error("Commands mount_dellsupport failed with exception:" + e);
            }

            return latestCommand;
        }

        /// <summary>
        /// Writes commandInfo as a new cmd_N.xml in the command folder under dsppath and then signs
        /// it. It returns false when the boot check fails (unless skipped), when serialization or
        /// signing fails, or when an exception occurs.
        /// </summary>
        public static bool CreateCommandFile(CommandInfo commandInfo, string dsppath, bool skipBootModeCheck = false)
        {
            bool createResult = true;

            if (!skipBootModeCheck && !CheckSOSBootMode())
            {
                createResult = false;
                return createResult;
            }

            // generate random file name
            Random random = new Random();
            // Produces a number between 1000 and 9997; a name already taken is drawn again below.
            int fileNumber = random.Next(random.Next(1000, 1999), random.Next(2000, 9999));
            string fileName = String.Format(Commands_FILE_NAME_XML, fileNumber);

            try
            {
                string xmlPath = Path.Combine(Path.Combine(dsppath, Commands_XML_SRC_PATH), fileName);

                // Draw again while the name is taken, so no pending file is overwritten.
                while (File.Exists(xmlPath))
                {
                    xmlPath = Path.Combine(Path.GetDirectoryName(xmlPath), String.Format(Commands_FILE_NAME_XML, random.Next(random.Next(1000, 1999), random.Next(2000, 9999))));
                }

                // A failed serialize still attempts signing; either failure, or an exception,
                // makes the result false.
                if (!XMLHelper.Serialize(commandInfo, xmlPath, true))
                {
                    createResult = false;
                }

                // Signing reads the file just written, so it must follow serialization.
                if (!CreateCommandSignature(xmlPath))
                {
                    createResult = false;
                }
            }
            catch (Exception e)
            {
                createResult = false;
                LogWrapper.Logger.Error("Commands mount_dellsupport failed with exception:" + e);
            }

            return createResult;
        }

        /// <summary>
        /// Records a result as a signed command file holding only Name, CreatedStr and ResultCode.
        /// The file goes under Command_Result_XML_PATH\data\commands, and that folder is created
        /// when absent. The boot check cannot be skipped here.
        /// </summary>
        public static bool CreateCommandResultFile(string name, string resultCode)
        {
            bool createResult = true;

            if (!CheckSOSBootMode())
            {
                createResult = false;
                return createResult;
            }

            // generate random file name
            Random random = new Random();
            // Same name range as in CreateCommandFile: 1000 to 9997.
            int fileNumber = random.Next(random.Next(1000, 1999), random.Next(2000, 9999));
            string fileName = String.Format(Commands_FILE_NAME_XML, fileNumber);

            try
            {
				string fullPath = Path.Combine(Command_Result_XML_PATH, Commands_XML_SRC_PATH);
                if (!Directory.Exists(fullPath))
                {
                    Directory.CreateDirectory(fullPath);
                }
                CommandInfo ci = new CommandInfo();
                ci.Name = name;
                // DateTime.Now.ToString() formats with the current culture, and Created parses
                // with the current culture. The time reads back only where the two cultures agree;
                // otherwise it becomes MinValue.
                ci.CreatedStr = DateTime.Now.ToString();
                ci.ResultCode = resultCode;
                string xmlPath = Path.Combine(fullPath, fileName);

                // Draw again while the name is taken, so no pending file is overwritten.
                while (File.Exists(xmlPath))
                {
                    xmlPath = Path.Combine(Path.GetDirectoryName(xmlPath), String.Format(Commands_FILE_NAME_XML, random.Next(random.Next(1000, 1999), random.Next(2000, 9999))));
                }

                if (!XMLHelper.Serialize(ci, xmlPath, true))
                {
                    createResult = false;
                }

                if (!CreateCommandSignature(xmlPath))
                {
                    createResult = false;
                }
            }
            catch (Exception e)
            {
                createResult = false;
                LogWrapper.Logger.Error("Commands mount_dellsupport failed with exception:" + e);
            }

            return createResult;
        }

        /// <summary>
        /// Empties the command folder under dsppath. It returns false when the boot check fails or
        /// an exception occurs, and true when the folder is missing, already empty or cleared.
        /// Subfolders are removed first, then files at any remaining depth.
        /// </summary>
        public static bool DeleteAllCommandFile(string dsppath)
        {
            bool deleteResult = true;
            try
            {
                if (!CheckSOSBootMode())
                {
                    deleteResult = false;
                    return deleteResult;
                }
                string commandPath = Path.Combine(dsppath, Commands_XML_SRC_PATH);
                if (!Directory.Exists(commandPath))
                {
                    return true;
                }

				foreach (string linkPath in Directory.GetDirectories(commandPath))
				{
					FileUtils.DeleteDirQuietly(linkPath, true);
				}

				List<string> commandFiles = Directory
					.GetFiles(commandPath, "*", SearchOption.AllDirectories)
					.ToList();
	
				if (commandFiles == null || commandFiles.Count <= 0)
				{
					return true;
				}
			
                LogWrapper.Logger.Info("Commands DeleteCommandFile enter");


                foreach (var commandFile in commandFiles)
                {
	                FileUtils.DeleteFileQuietly(commandFile);
                }
            }
            catch (Exception e)
            {
                deleteResult = false;
                LogWrapper.Logger.Error(string.Format("Exception on DeleteCommandFile: {0}", e));
            }
	
            return deleteResult;
        }

        /// <summary>
        /// Verify the signature of the xml is validate
        /// </summary>
        /// <param name="xmlFilePath">xml file path</param>
        /// <param name="sigFilePath">signature file path</param>
        /// <returns></returns>
        private static bool IsValidCommand(string xmlFilePath, string sigFilePath)
        {
            var result = false;
            try
            {
                if (File.Exists(xmlFilePath) && File.Exists(sigFilePath))
                {
                    string signature = File.ReadAllText(sigFilePath);
                    LogWrapper.Logger.Info("The content of the sig file is:" + signature);
                    result = MBoxCipher.GetInstance().VerifySignature(xmlFilePath, signature);
                    LogWrapper.Logger.Info(string.Format("The matched result of the speceifed xml file is {0}", result));
                }
            }
            catch (IOException e)
            {
                LogWrapper.Logger.Error(@"IOException on SignatureIsMatched : " + e.Message);
            }
            catch (Exception exception)
            {
                LogWrapper.Logger.Error(@"Exception on SignatureIsMatched : " + exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Create signature file for specified command file
        /// </summary>
        /// <param name="commandFilePath">command file path</param>
        /// <returns></returns>
        private static bool CreateCommandSignature(string commandFilePath)
        {
            // Returns false when no signature text is produced; otherwise it returns the result of
            // writing that text next to the xml with the .sig extension. Exceptions from signing
            // are not caught here and reach the caller's handler.
            string signature = MBoxCipher.GetInstance().GetSignatureOfFileAsString(commandFilePath);
            if (string.IsNullOrWhiteSpace(signature))
            {
                return false;
            }

            return FileUtils.WriteAllText(Path.ChangeExtension(commandFilePath, Commands_FILE_Ext_SIG),
                signature);
        }

    }
}
