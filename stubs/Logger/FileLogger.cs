// Stand-in for the outside logging library: FileLogger appends each line to a log file.
using System;
using System.IO;

namespace Logger
{
    public static class FileLogger
    {
        private static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Communication.log");
        private static readonly object Lock = new object();

        public static void WriteError(string message)
        {
            lock (Lock)
                File.AppendAllText(LogFile, DateTime.Now.ToString("s") + " ERROR " + message + Environment.NewLine);
        }
    }
}
