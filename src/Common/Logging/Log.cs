using System;
using System.Globalization;
using System.IO;

namespace TALTALOR.Common.Logging
{
    /// <summary>
    /// Writes timestamped lines "yyyy-MM-dd HH:mm:ss.fff [Category] source: message" to
    /// Logs/Alignment_yyyyMMdd.log under the program folder. Thread-safe; never throws.
    /// </summary>
    public static class Log
    {
        #region members
        private static readonly object mLock = new object();
        #endregion

        #region LogFolder
        /// <summary>The folder the daily log files go to.</summary>
        public static string LogFolder
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Logs"); }
        }
        #endregion

        #region WriteIfEnabled
        /// <summary>
        /// Writes one line. With no arguments the message is written as it is (braces and all);
        /// with arguments it is formatted with string.Format.
        /// </summary>
        public static void WriteIfEnabled(LogCategory category, string source, string format, params object[] args)
        {
            string message;
            if (args == null || args.Length == 0)
            {
                message = format ?? string.Empty;
            }
            else
            {
                try
                {
                    message = string.Format(CultureInfo.InvariantCulture, format ?? string.Empty, args);
                }
                catch (FormatException)
                {
                    message = format + " [" + string.Join(", ", args) + "]";
                }
            }
            Write(category.ToString(), source, message);
        }
        #endregion

        #region WriteExceptionCatch
        /// <summary>Writes a caught exception with its stack trace.</summary>
        public static void WriteExceptionCatch(string source, Exception ex)
        {
            Write(LogCategory.Abnormal.ToString(), source, "Exception caught: " + (ex == null ? "(null)" : ex.ToString()));
        }
        #endregion

        #region Write
        private static void Write(string category, string source, string message)
        {
            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " [" + category + "] " + source + ": " + message + Environment.NewLine;
            try
            {
                lock (mLock)
                {
                    string folder = LogFolder;
                    Directory.CreateDirectory(folder);
                    string file = Path.Combine(folder, "Alignment_" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                    File.AppendAllText(file, line);
                }
            }
            catch (Exception)
            {
                // Logging must never break the caller.
            }
        }
        #endregion
    }
}
