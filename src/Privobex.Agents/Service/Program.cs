/*
 * Entry point: on Windows it throws unless the process runs as LocalSystem, then builds a generic
 * host that runs as a Windows service (elsewhere as a console program) with console-only logging
 * and the Worker background service. The static Log is given the host's logger before the host
 * runs.
 */
using System;
using System.Security.Principal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Privobex.Agents.Service
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (Util.IsWindows && !WindowsIdentity.GetCurrent().IsSystem)
                throw new InvalidOperationException("PrivobexAgent.exe must run as LocalSystem account.");

            var host = Host
                .CreateDefaultBuilder(args)
                .UseWindowsService(o => o.ServiceName = "Privobex Agent")
                .ConfigureLogging(builder =>
                {
                    builder.ClearProviders();
                    builder.AddConsole();
                })
                .ConfigureServices(services => services.AddHostedService<Worker>())
                .Build();

            Log.Logger = host.Services.GetRequiredService<ILogger<Worker>>();

            host.Run();
        }
    }
}
