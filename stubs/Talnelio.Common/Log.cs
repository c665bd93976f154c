// Stand-in for the host's framework (Talnelio.Common, the maker's ECM exporter program, not available):
// the log, written from the plug-in's calls. Lines go to a log file in the temp folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talnelio.Common
{
    public enum LogLevel
    {
        Trace, Debug, Detailed, Low, Info, INFO, Medium, Warn, WARN, Warning, WARNING, High,
        Error, ERROR, Err, EROR, Exception
    }

    public static class Log
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, string> SeparateFiles = new Dictionary<string, string>();

        /// <summary>Folder of the log files.</summary>
        public static string LogFolder = Path.Combine(Path.GetTempPath(), "TalnelioLogs");

        /// <summary>The default log file.</summary>
        public static string LogFile => Path.Combine(LogFolder, "EcmExporter.log");

        /// <summary>Lines written from a source of type <paramref name="typeFullName"/> go to their own file.</summary>
        public static void SetSeparateLogFile(string typeFullName, string logName)
        {
            lock (Sync) SeparateFiles[typeFullName] = Path.Combine(LogFolder, logName + ".log");
        }

        public static void WriteLine(LogLevel level, object source, string format, params object[] args)
        {
            Write(level.ToString(), source, Format(format, args));
        }

        public static void WriteLine(LogLevel level, string source, string format, params object[] args)
        {
            Write(level.ToString(), source, Format(format, args));
        }

        public static void WriteLine(object source, string format, params object[] args)
        {
            Write("Info", source, Format(format, args));
        }

        public static void WriteLine(object source, Exception exception)
        {
            Write("Error", source, exception.ToString());
        }

        /// <summary>The message, followed by the exception given among the arguments.</summary>
        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0) return format;
            string message;
            try { message = string.Format(format, args); }
            catch (FormatException) { message = format + " " + string.Join(" ", args); }
            Exception exception = args.OfType<Exception>().FirstOrDefault();
            return exception == null ? message : message + Environment.NewLine + exception;
        }

        private static void Write(string level, object source, string message)
        {
            string sourceName = source is Type ? ((Type)source).FullName : source is string ? (string)source : source?.GetType().FullName;
            lock (Sync)
            {
                string file;
                if (sourceName == null || !SeparateFiles.TryGetValue(sourceName, out file)) file = LogFile;
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}", DateTime.Now, level, sourceName, message, Environment.NewLine));
            }
        }
    }
}
