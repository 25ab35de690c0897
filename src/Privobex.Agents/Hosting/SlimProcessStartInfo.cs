/*
 * Holds the settings for launching a helper process: executable path, argument list, an exit
 * callback, and optional account credentials.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security;

namespace Privobex.Agents.Hosting
{
    internal sealed class SlimProcessStartInfo
    {
        public string? FileName { get; set; }
        public IList<string> Arguments { get; } = new List<string>();
        public Action<SlimProcess>? Exited { get; set; }
        public string? UserName { get; set; }
        public SecureString? Password { get; set; }
    }
}
