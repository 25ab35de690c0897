using System;
using System.IO;
using System.Reflection;

namespace Privobex.IO
{
    internal static class AssemblyInfo
    {
        /// <summary>
        /// The version of the assembly at the path, or of this program when the path is not a file.
        /// </summary>
        public static Version ReadVersion(string path)
        {
            if (File.Exists(path))
                return AssemblyName.GetAssemblyName(path).Version;

            return typeof(AssemblyInfo).Assembly.GetName().Version;
        }
    }
}
