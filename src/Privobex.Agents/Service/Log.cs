/*
 * Static logging front end for the service: each message is mapped to a Microsoft logging level
 * and written to the logger assigned at startup; until that logger is set, messages are silently
 * dropped.
 */
using Microsoft.Extensions.Logging;

namespace Privobex.Agents.Service
{
    internal static class Log
    {
        public static void Debug(string message) => Log.Write(message, Level.Debug);
        public static void Info(string message) => Log.Write(message, Level.Info);
        public static void Error(string message) => Log.Write(message, Level.Error);

        public static ILogger? Logger { get; set; }

        private static void Write(string message, Level level)
        {
            if (Logger == null)
                return;

            var logLevel = level switch
            {
                Level.Debug => LogLevel.Debug,
                Level.Info => LogLevel.Information,
                _ => LogLevel.Error
            };

            Logger.Log(logLevel, message);
        }

        private enum Level
        {
            Debug = 0,
            Info = 1,
            Error = 2
        }
    }
}
