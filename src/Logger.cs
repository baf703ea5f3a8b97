/*
 * Appends each message as one line, prefixed with a local timestamp, to updater.log in the startup
 * folder, serializing writers through a shared lock.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace MixMasterUpdater
{
    public static class Logger
    {
        private static readonly object logLock = new object();

        public static void Log(string message)
        {
            string path = Path.Combine(Application.StartupPath, "updater.log");
            lock (logLock)
            {
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
    }
}
