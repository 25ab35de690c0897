using Privobex.Agents.Service;

namespace Privobex.Diagnostics
{
    /// <summary>
    /// Writes to the service log with the source's type name in front.
    /// </summary>
    internal static class LogExtensions
    {
        public static void LogInfo(this object source, string message) => Log.Info(source.GetType().Name + ": " + message);
        public static void LogWarning(this object source, string message) => Log.Error(source.GetType().Name + ": " + message);
    }
}
