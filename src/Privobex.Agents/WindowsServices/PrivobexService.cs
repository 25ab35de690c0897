using Privobex.Agents.Service;

namespace Privobex.WindowsServices
{
    /// <summary>
    /// A service the host starts and stops; a failed start is logged and thrown to the host.
    /// </summary>
    internal abstract class PrivobexService
    {
        public abstract string Name { get; }

        public void Start()
        {
            Log.Info($"Starting {this.Name}...");
            try
            {
                this.OnStart();
            }
            catch (System.Exception ex)
            {
                Log.Error($"{this.Name} could not start: {ex.Message}");
                throw;
            }
        }
        public void Stop()
        {
            Log.Info($"Stopping {this.Name}...");
            this.OnStop();
        }

        protected abstract void OnStart();
        protected abstract void OnStop();
    }
}
