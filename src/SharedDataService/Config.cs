/*
 * Reads each setting through AppConfig with a fallback and derives the log, data and file-storage
 * folders from the entry assembly's folder. Every property is recomputed on each access, so each
 * call builds a new DirectoryInfo or a new split array.
 */
using System.IO;
using System.Reflection;
using Peltara.Framework.Configuration;

namespace Peltara.Client.SharedDataService
{
    public static class Config
    {
        public static string CurrentDir => Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

        public static int LogLevel => AppConfig.Get("LogLevel", 3);

        public static DirectoryInfo LogDir => new DirectoryInfo(AppConfig.Get("LogDir", Path.Combine(CurrentDir, "log")));
        public static DirectoryInfo DataDir => new DirectoryInfo(AppConfig.Get("DataDir", Path.Combine(CurrentDir, "data")));
        public static DirectoryInfo FileStorageDir => new DirectoryInfo(Path.Combine(DataDir.FullName, "files"));
        public static string DbFileLocation => Path.Combine(DataDir.FullName, "data.db");

        public static string DbConnectionString => AppConfig.Get("DbConnectionString", "Data Source=" + DbFileLocation);

        public static long MaxRequestBodySize => AppConfig.Get("MaxRequestBodySize", 50 * 1024 * 1024L);

        public static string[] ServiceUrls => AppConfig.Get("ServiceUrls", "http://*:5003").Split(";", System.StringSplitOptions.RemoveEmptyEntries);
        public static long MaxStorageSizeMegaBytes => AppConfig.Get("MaxStorageSizeMegaBytes", -1);
        /// <summary>
        /// The default of -1 MB gives -1048576 here, while a setting of 100 gives 104857600.
        /// </summary>
        public static long MaxStorageSizeBytes => MaxStorageSizeMegaBytes * 1024 * 1024;

        public static int KeepLogsXDays => AppConfig.Get("KeepLogsXDays", 10);
    }
}
