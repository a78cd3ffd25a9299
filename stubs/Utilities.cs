// Stand-in for the suite's utilities library, which is not in this repo and no registry serves:
// only the members that CommandUtils calls. Logging hands on to log4net.
using System;
using System.IO;
using System.Xml.Serialization;
using log4net;

namespace utilities
{
    public static class Utils
    {
        /// <summary>
        /// One mebibyte.
        /// </summary>
        public const long SIZE_MB = 1024 * 1024;
    }

    public static class LogWrapper
    {
        /// <summary>
        /// The suite's logger; the host configures log4net.
        /// </summary>
        public static readonly ILog Logger = LogManager.GetLogger(typeof(LogWrapper));
    }

    public static class OSUtilities
    {
        /// <summary>
        /// Root of the partition that holds the main OS, ending in a separator: the folder in
        /// MAIN_OS_PARTITION when set, else the root of the system directory.
        /// </summary>
        public static string GetMainOSPartitionLetter()
        {
            string folder = Environment.GetEnvironmentVariable("MAIN_OS_PARTITION");
            if (string.IsNullOrEmpty(folder))
            {
                return Path.GetPathRoot(Environment.SystemDirectory);
            }
            return Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar;
        }
    }

    public static class FileUtils
    {
        /// <summary>
        /// Deletes a folder, logging and swallowing any failure.
        /// </summary>
        public static void DeleteDirQuietly(string path, bool recursive)
        {
            try
            {
                Directory.Delete(path, recursive);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("DeleteDirQuietly failed on " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Deletes a file, logging and swallowing any failure.
        /// </summary>
        public static void DeleteFileQuietly(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("DeleteFileQuietly failed on " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Writes the text to the file; false, logged, on failure.
        /// </summary>
        public static bool WriteAllText(string path, string contents)
        {
            try
            {
                File.WriteAllText(path, contents);
                return true;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("WriteAllText failed on " + path + ": " + e.Message);
                return false;
            }
        }
    }

    public static class XMLHelper
    {
        /// <summary>
        /// Serializes the object into the file, replacing an existing file only when overwrite is
        /// true; false, logged, on failure.
        /// </summary>
        public static bool Serialize<T>(T obj, string filePath, bool overwrite)
        {
            try
            {
                using (var stream = new FileStream(filePath, overwrite ? FileMode.Create : FileMode.CreateNew))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, obj);
                }
                return true;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Serialize failed on " + filePath + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The object read from the file, or null when the file can't be read or is not that XML.
        /// </summary>
        public static T Deserialize<T>(string filePath) where T : class
        {
            try
            {
                using (var stream = File.OpenRead(filePath))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Deserialize failed on " + filePath + ": " + e.Message);
                return null;
            }
        }
    }
}
