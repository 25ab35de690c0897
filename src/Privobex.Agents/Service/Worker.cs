/*
 * Starts the agent service, then keeps the host alive by waking every 250 milliseconds until stop
 * is requested; when the stopping token fires, the registered callback stops the service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Privobex.Agents.Service
{
    public sealed class Worker : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            AgentService.Instance.Start();
            using var registration = stoppingToken.Register(() => AgentService.Instance.Stop());

            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(250).ConfigureAwait(false);
            }
        }
    }
}
