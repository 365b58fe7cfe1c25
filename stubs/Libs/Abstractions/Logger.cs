// Small replacement of the outside library Braroro.Elvovia.TC.Libs.Abstractions (logging), written for this project.
using System;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    /// <summary>
    /// Writes one console line per entry, with the time and the level.
    /// </summary>
    public static class Logger
    {
        public static void Trace(string message)
        {
            Write("TRACE", message, null);
        }

        public static void Debug(string message)
        {
            Write("DEBUG", message, null);
        }

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Warn(string message, Exception ex = null)
        {
            Write("WARN", message, ex);
        }

        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", message, ex);
        }

        private static void Write(string level, string message, Exception ex)
        {
            var suffix = ex == null ? "" : " | " + ex.GetType().Name + ": " + ex.Message;
            Console.WriteLine($"{DateTime.UtcNow:O} {level} {message}{suffix}");
        }
    }
}
