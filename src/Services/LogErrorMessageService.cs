/*
 * Runs the error-log purge on its configured timer through the shared TimedService loop.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Services
{
    /// <summary>
    /// Timed purge of the error log.
    /// </summary>
    public class LogErrorMessageService : TimedService
    {
        private readonly ILogErrorMessageManager logErrorMessageManager;

        /// <summary>
        /// Passes true for enabled, so only a null Timer, as when the section lacks it, keeps the
        /// purge from running.
        /// </summary>
        public LogErrorMessageService(ILogErrorMessageServiceConfig config, ILogErrorMessageManager logErrorMessageManager)
            : base(true, config.Timer)
        {
            this.logErrorMessageManager = logErrorMessageManager;
        }

        protected override Task Run()
        {
            // The loop awaits this task, so the next wait starts only after the purge finishes,
            // and a failing purge ends the loop.
            return logErrorMessageManager.DeleteExpiredErrorMessages();
        }
    }
}
