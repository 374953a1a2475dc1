// Stand-in for the host product's MqUtilsNET logging: writes each line to standard error,
// or to LogFile when one is set, so that a run can be read.
using System;
using System.IO;

namespace MqUtilsNET
{
    public class MqEventLog
    {
        public enum EventLogLevel { Minimal, LoggingLevel1, Information, Warning, Error, Verbose, Trace, Extreme, All }

        public static string LogFile { get; set; }

        public static void LogInformation(string message, EventLogLevel m_logEvents = EventLogLevel.Information, string sMethod = "")
        {
            Write(m_logEvents.ToString(), (sMethod != "" ? sMethod + ": " : "") + message);
        }

        public static void LogWarning(string message, EventLogLevel m_logEvents = EventLogLevel.Warning)
        {
            Write("Warning", message);
        }

        public static void LogError(string message)
        {
            Write("Error", message);
        }

        public static void LogError(Exception ex)
        {
            Write("Error", ex.ToString());
        }

        private static void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + " [" + level + "] " + message;
            if (string.IsNullOrEmpty(LogFile))
                Console.Error.WriteLine(line);
            else
                File.AppendAllText(LogFile, line + Environment.NewLine);
        }
    }

    /// <summary>The same log under the name that older files use.</summary>
    public class EventLog : MqEventLog
    {
    }
}
