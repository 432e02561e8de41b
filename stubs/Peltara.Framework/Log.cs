// Stand-in for Peltara.Framework's logger, written from SharedDataService's calls to it.
// It appends each line (time, level, text) to that day's file yyyyMMdd.log in the log folder,
// and echoes it to the console when asked to.
using System;
using System.IO;

namespace Peltara.Framework
{
    public enum LogLevel
    {
        Audit = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4
    }

    public static class Log
    {
        private static readonly object Sync = new object();
        private static DirectoryInfo logDir;
        private static int logLevel;
        private static bool toConsole;

        /// <summary>
        ///     Lines whose level is above <paramref name="level"/> are not written.
        ///     The last two numbers are taken and not used: the callers do not tell what they set.
        /// </summary>
        public static void Init(DirectoryInfo dir, int level, bool console, int option1, int option2)
        {
            dir.Create();
            logDir = dir;
            logLevel = level;
            toConsole = console;
        }

        public static void Start(string text) => LogWrapper(LogLevel.Info, text);

        public static void Stop(string text) => LogWrapper(LogLevel.Info, text);

        public static void Inf(string format, params object[] args) => LogWrapper(LogLevel.Info, Format(format, args));

        public static void Dbg(string format, params object[] args) => LogWrapper(LogLevel.Debug, Format(format, args));

        public static void Warn(string format, params object[] args) => LogWrapper(LogLevel.Warning, Format(format, args));

        public static void Exc(Exception ex) => LogWrapper(LogLevel.Error, ex.ToString());

        public static void Exc(string format, params object[] args) => LogWrapper(LogLevel.Error, Format(format, args));

        public static void LogWrapper(LogLevel level, string text)
        {
            if (logDir == null || (int)level > logLevel) return;

            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant()} {text}";
            lock (Sync)
            {
                File.AppendAllText(Path.Combine(logDir.FullName, now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
                if (toConsole) Console.WriteLine(line);
            }
        }

        private static string Format(string format, object[] args)
        {
            return args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
