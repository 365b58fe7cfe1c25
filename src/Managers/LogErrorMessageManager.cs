/*
 * Stores failed events as LogErrorMessage rows and removes old ones. Both AddErrorMessage
 * overloads stamp the current time as a UTC string and catch any storage failure with a warning,
 * so the event sending path is never interrupted by logging problems. DeleteExpiredErrorMessages
 * reads every stored row, parses each timestamp back and deletes the old rows one at a time
 * through DeleteErrorMessage.
 */
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    public class LogErrorMessageManager : ILogErrorMessageManager
    {
        private readonly ILogErrorMessageServiceConfig config;
        private readonly IMapperResolver mapper;
        private readonly IRepository<LogErrorMessage> repository;

        public LogErrorMessageManager(ILogErrorMessageServiceConfig config, IMapperResolver mapper, IRepository<LogErrorMessage> repository)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        #region Public Methods

        /// <summary>
        /// Stores a raw JSON payload that may never have become an EventInstance; the timestamp is
        /// set here, not by the caller.
        /// </summary>
        public async Task AddErrorMessage(string json, string errorMessage)
        {
            try
            {
                await repository.AddAsync(new LogErrorMessage
                {
                    LogTimeUTC = Clock.Now.ToStringUtc(),
                    JsonMessage = json,
                    ErrorMessage = errorMessage
                });
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on add log error message", ex);
            }
        }

        public async Task AddErrorMessage(EventInstance eventInstance, string errorMessage)
        {
            try
            {
                // The mapper fills the fields taken from the event; the time and message are set
                // afterwards, so any mapped values for them are overwritten.
                LogErrorMessage logErrorMessage = mapper.Map<LogErrorMessage>(eventInstance);
                logErrorMessage.LogTimeUTC = Clock.Now.ToStringUtc();
                logErrorMessage.ErrorMessage = errorMessage;

                await repository.AddAsync(logErrorMessage);
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on add log error message", ex);
            }
        }

        public async Task DeleteExpiredErrorMessages()
        {
            // A zero or negative retention setting falls back to one day; for example, a setting
            // of 7 puts the cutoff seven days before now.
            var dateOffset = config.DeleteLogOlderThanOffsetDays <= 0 ? 1 : config.DeleteLogOlderThanOffsetDays;
            
            DateTime expiredTime = Clock.Now.AddDays(-dateOffset);

            Logger.Debug($"Delete log error messages older than {expiredTime}");
            
            // The whole table is loaded into a list first, so the deletions do not run while the
            // query is still being enumerated.
            var logErrorMessageList = repository.GetAll().ToList();

            foreach (var logErrorMessage in logErrorMessageList)
            {
                try
                {
                    // Only rows strictly newer than the cutoff are kept; if parsing the stored
                    // timestamp throws, the warning is logged and the row falls through to
                    // deletion.
                    if (logErrorMessage.LogTimeUTC.FromString().ToUniversalTime() > expiredTime)
                        continue;
                }
                catch (Exception ex)
                {
                    Logger.Warn("Error on delete log error message", ex);
                }
                
                await DeleteErrorMessage(logErrorMessage);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Each delete is wrapped on its own, so one failing row does not stop the loop over the
        /// rest.
        /// </summary>
        private async Task DeleteErrorMessage(LogErrorMessage message)
        {
            try
            {
                await repository.DeleteAsync(message);
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on delete log error message", ex);
            }
        }

        #endregion
    }
}
