using System;
using System.Threading.Tasks;

namespace Privobex.Agents
{
    internal static class Util
    {
        public static bool IsWindows => OperatingSystem.IsWindows();
        public static Task CompletedTask => Task.CompletedTask;
    }
}
