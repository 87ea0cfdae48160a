/*
 * Appends timestamped entries to AsyncProcessor.log in a Temp folder, created if it is absent. The
 * folder sits under the Windows folder for the SYSTEM account and under local application data
 * otherwise. The path is fixed once in the static constructor. Each append runs between Acquire
 * and Release on one shared SimpleLock, with Release in finally.
 */
using System;
using System.IO;
using EvtaBex.Framework.Application;

namespace EvtaBex.AsyncProcessor.Utility {
    internal static class Log {
        private const string SCRIPT_LOG_FILE_NAME = "AsyncProcessor.log";
        private static readonly SimpleLock _lock = new SimpleLock();
        private static readonly string _logFilePath;

        static Log() {
            Environment.SpecialFolder specialFolder = Environment.UserName == "SYSTEM" ? Environment.SpecialFolder.Windows : Environment.SpecialFolder.LocalApplicationData;
            var tempFolderPath = Path.Combine(Environment.GetFolderPath(specialFolder), "Temp");
            if (!Directory.Exists(tempFolderPath)) Directory.CreateDirectory(tempFolderPath);
            _logFilePath = Path.Combine(tempFolderPath, SCRIPT_LOG_FILE_NAME);
        }

        // ReSharper disable UnusedMember.Local
        internal static void Write(string message) {
            Write(message, LogEntryType.Information);
        }

        internal static void Write(string message, LogEntryType entryType) {
            _lock.Acquire();
            try {
                // Each entry holds the local time, two spaces, the type name and a colon, then the
                // message on its own line and a blank line.
                File.AppendAllText(_logFilePath, string.Format("{0}  {1}:\n{2}\n\n", DateTime.Now, entryType, message));
            } finally {
                _lock.Release();
            }
        }
        // ReSharper restore UnusedMember.Local
    }
}
