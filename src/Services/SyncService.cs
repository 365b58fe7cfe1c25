using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Services
{
    /// <summary>
    /// Timed sync with Omnia: drops expired and closed events and resends what was not sent.
    /// </summary>
    public class SyncService : TimedService
    {
        private readonly IEventInstanceManager eventInstanceManager;

        public SyncService(ISyncServiceConfig config, IEventInstanceManager eventInstanceManager)
            : base(config.Enabled, config.Timer)
        {
            this.eventInstanceManager = eventInstanceManager;
        }

        protected override Task Run()
        {
            return eventInstanceManager.SyncEvents();
        }
    }
}
