// Stand-in for the outside logging library: FileLogger appends each line to a log file.
using System;
using System.IO;

namespace Logger
{
    public static class FileLogger
    {
        public static string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Communication.log");

        public static void WriteError(string message)
        {
            lock (LogFile)
                File.AppendAllText(LogFile, DateTime.Now.ToString("s") + " ERROR " + message + Environment.NewLine);
        }
    }
}
