/*
 * Turns incoming event messages into stored event instances and forwards active ones to an Omnia
 * server and, when enabled, to a DENM channel. ReceiveEvent keeps only messages of type "Alert"
 * and passes them to ParseEventMessageToEventInstance, which maps, merges with any stored
 * instance, checks fields and sets the status; the result then goes through ValidateEventInstance,
 * SendEvent and SaveEvent in that order. SyncEvents runs three passes in a fixed order: delete
 * expired instances, delete instances whose Omnia event is gone or no longer 'A', then resend
 * instances not yet sent to both targets. Every read goes through GetEventInstances, which loads
 * all instances and attaches their parameters. Most failures are logged and swallowed rather than
 * thrown.
 */
using OmniaServer.DataLayer.V4.Events;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Interop.Mapping;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models.ConfigurationModels;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models.ConfigurationModels.Elastic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    public class EventInstanceManager : IEventInstanceManager
    {
        /// <summary>
        /// DenmConfig.Enabled gates both DENM mapping and DENM sending, and
        /// DenmConfig.ValidityDuration supplies the default event length when a message has no end
        /// time.
        /// </summary>
        private readonly IElasticConfig config;
        private readonly IMapperResolver mapper;

        /// <summary>
        /// instanceRepository is the only store written here; parameterRepository is only read, to
        /// fill each instance's Parameters.
        /// </summary>
        private readonly IRepository<EventInstance> instanceRepository;
        private readonly IRepository<EventParameter> parameterRepository;

        private readonly ILogErrorMessageManager logErrorMessageManager;
        private readonly IDenmEventManager denmEventManager;
        private readonly IOmniaEventManager omniaEventManager;

        public EventInstanceManager(IDenmEventManager denmEventManager,
                                    IOmniaEventManager omniaEventManager,
                                    ILogErrorMessageManager logErrorMessageManager,
                                    IMapperResolver mapper,
                                    IRepository<EventInstance> instanceRepository,
                                    IRepository<EventParameter> parameterRepository,
                                    IElasticConfig config)
        {
            this.denmEventManager = denmEventManager ?? throw new ArgumentNullException(nameof(denmEventManager));
            this.omniaEventManager = omniaEventManager ?? throw new ArgumentNullException(nameof(omniaEventManager));
            this.logErrorMessageManager = logErrorMessageManager ?? throw new ArgumentNullException(nameof(logErrorMessageManager));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));

            this.instanceRepository = instanceRepository ?? throw new ArgumentNullException(nameof(instanceRepository));
            this.parameterRepository = parameterRepository ?? throw new ArgumentNullException(nameof(parameterRepository));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public async Task ReceiveEvent(EventMessage eventMessage)
        {
            // Messages are matched to stored instances by this id, not by the mapped
            // EventInstanceID.
            Logger.Info("Receive event from BSC with id: " + eventMessage.id);
            try
            {
                // Exact, case-sensitive comparison, so "alert" or "ALERT" is discarded too.
                if (eventMessage.type != "Alert")
                {

                    Logger.Warn("Event " + eventMessage.id + " is not valid. Type is not 'Alert', message will be discarged");
                    return;
                }

                // The tuple gives the built instance (null when rejected), whether DENM/Omnia
                // value mapping succeeded, and whether an instance with this id was already
                // stored.
                var result = await ParseEventMessageToEventInstance(eventMessage);

                // Most rejections were already logged against the instance inside the parse, so
                // this adds a second entry that carries the raw JSON.
                if (result.eventInstance == null)
                {
                    await LogMessageValidationError(eventMessage.JsonMessage, "EventMessage not valid. Message: " + eventMessage.JsonMessage);
                    return;
                }

                // The instance is still stored, unsent. An existing instance had its sent flags
                // reset to false during the parse, so the sync retry pass selects it again and
                // retries the mapping.
                if (!result.isConfigurationMapped)
                {
                    Logger.Warn("EventInstance not valid. Verify configuration.");
                    if (result.exists)
                        await UpdateEventInstance(result.eventInstance);
                    else
                        await InsertEventInstance(result.eventInstance);
                    return;
                }


                // Repeats the required-field checks and confirms that both times parse; the
                // coordinate and time checks in the parse have already passed by this point.
                if (!ValidateEventInstance(result.eventInstance))
                {
                    await LogError(result.eventInstance, "EventInstance not valid. Message: " + eventMessage.JsonMessage);
                    return;
                }

                // SendEvent blocks until both sends finish and writes the sent flags and EventCode
                // onto the instance, so it must run before SaveEvent or those results would not be
                // persisted.
                SendEvent(result.eventInstance);

                await SaveEvent(result.eventInstance, result.exists);

            }
            catch (MappingException ex)
            {
                // A MappingException escaping the steps above is only a warning; any other
                // exception is logged as an error with the message id.
                Logger.Warn("EventInstance not valid: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error("Error on receive event " + eventMessage.id, ex);
            }

        }

        /// <summary>
        /// Each pass reloads the instances, so later passes do not see what earlier passes deleted.
        /// Expired instances are therefore never queried on Omnia or resent.
        /// </summary>
        public async Task SyncEvents()
        {
            await RemoveExpiredEvents();

            await RemoveEventsClosedByOmnia();

            await RecoveryEventsNotSent();


        }

        private async Task RecoveryEventsNotSent()
        {

            Logger.Info("Recovery events not sent");

            // Selects instances missing either target, including ones stored after a failed
            // configuration mapping.
            List<EventInstance> list = GetEventInstances()?.Where(x => !x.SentToOmnia || !x.SentToDenm).ToList();

            if (list == null || !list.Any())
                return;


            foreach (var eventInstance in list)
            {

                try
                {
                    // The mapping is rerun every sync, so a configuration change takes effect. A
                    // mapping failure only logs and skips, leaving the instance for the next sync.
                    if (config.DenmConfig.Enabled)
                        denmEventManager.MapElasticValuesToDenmValues(eventInstance);
                    omniaEventManager.MapElasticValuesToOmniaValues(eventInstance);

                    if (string.IsNullOrWhiteSpace(eventInstance.EventTitle))
                        eventInstance.EventTitle = "ElasticEvent";
                }
                catch (MappingException ex)
                {
                    await LogError(eventInstance, "Configurations not valid: " + ex.Message);
                    continue;
                }


                try
                {

                    // Unlike a mapping failure, an instance that fails validation is deleted, so
                    // it is not retried.
                    if (!ValidateEventInstance(eventInstance))
                    {
                        await LogError(eventInstance, "EventInstance not valid");
                        await DeleteEventInstance(eventInstance);
                        continue;
                    }

                    SendEvent(eventInstance);
                    // Passes true because every instance here was loaded from the repository.
                    await SaveEvent(eventInstance, true);
                }
                catch (MappingException ex)
                {
                    Logger.Warn("SwarmEvent not valid: " + ex.Message);
                }
            }

        }

        private async Task RemoveEventsClosedByOmnia()
        {

            Logger.Info("Remove events closed by omnia");
            // Only instances that got an EventCode from an earlier Omnia send can be looked up.
            List<EventInstance> list = GetEventInstances()?.Where(x => !string.IsNullOrWhiteSpace(x.EventCode)).ToList();

            if (list == null || !list.Any())
                return;

            foreach (var eventInstance in list)
            {
                try
                {
                    Event omniaEvent = null;
                    try
                    {
                        // A null result means Omnia no longer has the event, so the local copy is
                        // removed. A lookup exception skips the instance and keeps it.
                        omniaEvent = await omniaEventManager.FindEventOnOmnia(eventInstance);
                        if (omniaEvent == null)
                        {
                            await DeleteEventInstance(eventInstance);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Error on retreive event info from omnia server", ex);
                        continue;
                    }

                    //Check if terminated or closed
                    if (omniaEvent.Status.Id == "A")
                        continue;
                    // Any status id other than "A" is treated as terminated or closed.
                    Logger.Debug("Event " + eventInstance.EventInstanceID + " is terminated or closed by omnia");
                    await DeleteEventInstance(eventInstance);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Error on remove event closed or terminated by omnia. Id: " + eventInstance.EventInstanceID, ex);
                }
            }

        }

        private async Task RemoveExpiredEvents()
        {

            Logger.Info("Remove expired events");
            var list = GetEventInstances();

            if (list == null || !list.Any())
                return;


            foreach (var eventInstance in list)
            {
                try
                {
                    // The instance is kept only while its end time is strictly in the future: an
                    // end time equal to now is deleted. An unparsable EndTime throws into the
                    // catch below and keeps the instance.
                    if (eventInstance.EndTime.FromString() > Clock.Now)
                        continue;
                    Logger.Info("EventInstance '" + eventInstance.EventInstanceID + "' is expired");
                    await DeleteEventInstance(eventInstance);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Error on remove expired eventInstance " + eventInstance.EventInstanceID, ex);
                }
            }
        }

        private void SendEvent(EventInstance eventInstance)
        {
            try
            {
                // Status is set during the parse: 'A' if now is before the end time, otherwise
                // 'T'. The retry pass does not recompute it, so an instance stored as 'T' is never
                // sent.
                if (eventInstance.Status != 'A')
                {
                    Logger.Debug($"EventInstance {eventInstance.EventInstanceID} not sent because expired");
                    return;
                }

                List<Task> allTasks = new List<Task>();

                Task<OmniaResponseOnInsert> omniaTask = null;
                // A type of -1 or an already successful send skips that target.
                if (eventInstance.OmniaEventType != -1 && !eventInstance.SentToOmnia)
                {
                    // Both sends run in parallel on the thread pool and share the same instance
                    // object.
                    omniaTask = Task.Run(async () => await omniaEventManager.SendEvent(eventInstance));
                    allTasks.Add(omniaTask);
                }

                Task<bool> denmTask = null;
                if (config.DenmConfig.Enabled && eventInstance.DenmEventType != -1 && !eventInstance.SentToDenm)
                {
                    denmTask = Task.Run(async () => await denmEventManager.SendEvent(eventInstance));
                    allTasks.Add(denmTask);
                }

                if (allTasks.Count == 0)
                    return;

                // Blocks the calling thread. If either task faults, WaitAll throws an
                // AggregateException into the catch below, and neither target's flags are updated,
                // even for a send that succeeded.
                Task.WaitAll(allTasks.ToArray());

                if (denmTask != null)
                    eventInstance.SentToDenm = denmTask.Result;
                if (omniaTask != null)
                {
                    eventInstance.SentToOmnia = omniaTask.Result.IsSent;
                    eventInstance.EventCode = omniaTask.Result.EventCode;
                }
                // UpdateTime changes only when at least one send was attempted.
                eventInstance.UpdateTime = Clock.Now.ToStringUtc();

            }
            catch (Exception ex)
            {
                Logger.Warn("Error on sending EventInstance " + eventInstance.EventInstanceID, ex);
            }
        }

        /// <summary>
        /// The caller decides whether the instance is inserted or updated; this method does not
        /// check the repository.
        /// </summary>
        private async Task SaveEvent(EventInstance eventInstance, bool exists)
        {
            if (exists)
                await UpdateEventInstance(eventInstance);
            else
                await InsertEventInstance(eventInstance);
        }

        /// <summary>
        /// Checks required fields and that both times parse. It does not check that the start is
        /// before the end; ValidateStartTimeAndEndTime does that during the parse.
        /// </summary>
        private bool ValidateEventInstance(EventInstance eventInstance)
        {

            if (string.IsNullOrWhiteSpace(eventInstance.EventInstanceID))
                return false;

            if (!eventInstance.X.HasValue || !eventInstance.Y.HasValue)
                return false;

            if (string.IsNullOrWhiteSpace(eventInstance.StartTime) || string.IsNullOrWhiteSpace(eventInstance.EndTime))
                return false;

            try
            {
                // The parsed values are discarded; only a parse exception matters here.
                eventInstance.StartTime.FromString();
                eventInstance.EndTime.FromString();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A non-null instance with isConfigurationMapped false means every field check passed but
        /// the DENM/Omnia value mapping threw a MappingException.
        /// </summary>
        private async Task<(EventInstance eventInstance, bool isConfigurationMapped, bool exists)> ParseEventMessageToEventInstance(EventMessage eventMessage)
        {

            string message = string.Empty;
            EventInstance eventInstanceFromMessage = null;
            bool exists = false;
            try
            {

                //Parses message to EventInstance

                try
                {
                    // A null mapping result rejects the message without a log here; ReceiveEvent
                    // then logs it with the JSON.
                    eventInstanceFromMessage = mapper.Map<EventInstance>(eventMessage);

                    if (eventInstanceFromMessage == null)
                        return (null, false, false);

                }
                catch (Exception ex)
                {
                    Logger.Warn("Error on mapping eventMessage to eventInstance", ex);
                    message = "Error on mapping eventMessage '" + eventMessage.id + "' to eventInstance";
                    await LogMessageValidationError(eventMessage.JsonMessage, message);
                    return (null, false, false);

                }


                // Loads every stored instance just to find one id.
                EventInstance eventInstance = GetEventInstances()?.FirstOrDefault(x => x.EventInstanceID == eventMessage.id);

                //Check if exists and copy EventInstance values
                if (eventInstance == null)
                {
                    eventInstance = eventInstanceFromMessage;
                }
                else
                {
                    exists = true;
                    string eventCode = eventInstance.EventCode;
                    // The mapped message instance replaces the stored one. Only EventCode is
                    // carried over, which keeps the link to the existing Omnia event, and both
                    // flags are cleared so the update is sent again.
                    eventInstance = mapper.Map<EventInstance>(eventInstanceFromMessage);
                    eventInstance.SentToDenm = false;
                    eventInstance.SentToOmnia = false;
                    eventInstance.EventCode = eventCode;
                }

                //Validates EventInstance
                if (string.IsNullOrWhiteSpace(eventInstance.EventInstanceID))
                {
                    message = "EventInstanceID is null or empty";
                    await LogError(eventInstance, message);
                    return (null, false, exists);

                }


                // May also fill a missing EndTime on the instance as a side effect.
                if (!ValidateStartTimeAndEndTime(eventInstance))
                {
                    message = "EventInstance " + eventInstance.EventInstanceID + " has not valid startTime and endTime";
                    await LogError(eventInstance, message);
                    return (null, false, exists);
                }

                if (string.IsNullOrWhiteSpace(eventInstance.ElasticSeverity))
                {
                    message = "EventInstance " + eventInstance.EventInstanceID + " has not valid severity";
                    await LogError(eventInstance, message);
                    return (null, false, exists);

                }

                // Same X/Y presence test as ValidateEventInstance.
                if (!CheckCoords(eventInstance))
                {
                    message = "EventInstance " + eventInstance.EventInstanceID + " has not valid coordinates";
                    await LogError(eventInstance, message);
                    return (null, false, exists);

                }

                var endTime = eventInstance.EndTime.FromString();
                // Example: with an end time of 10:00, a message received at 09:59 gets 'A' and one
                // received at 10:00 gets 'T'.
                eventInstance.Status = Clock.Now < endTime ? 'A' : 'T';

                try
                {

                    //Parses OmniaCode and DenmCode

                    if (config.DenmConfig.Enabled)
                        denmEventManager.MapElasticValuesToDenmValues(eventInstance);
                    // Runs after Status is set. A MappingException from either manager lands in
                    // the catch below, so the instance is returned unmapped rather than rejected.
                    omniaEventManager.MapElasticValuesToOmniaValues(eventInstance);

                    if (string.IsNullOrWhiteSpace(eventInstance.EventTitle))
                        eventInstance.EventTitle = "ElasticEvent";

                    return (eventInstance, true, exists);

                }
                catch (MappingException mappingException)
                {
                    message = "Error on configuration mapping from eventMessage '" + eventMessage.id + "' to eventInstance: " + mappingException.Message;
                    await LogError(eventInstance, message);

                }

                // Reached only after a MappingException, and the instance is still returned so
                // ReceiveEvent can store it.
                return (eventInstance, false, exists);

            }
            catch (Exception ex)
            {
                Logger.Warn("Error on EventMessage to EventInstance", ex);
            }
            // Reached only after an unexpected exception; ReceiveEvent treats the null result as
            // an invalid message.
            return (null, false, exists);
        }


        private bool ValidateStartTimeAndEndTime(EventInstance eventInstance)
        {

            if (string.IsNullOrWhiteSpace(eventInstance.StartTime))
                return false;

            DateTime st;

            try
            {
                st = eventInstance.StartTime.FromString();
            }
            catch
            {
                return false;
            }

            // Example: ValidityDuration 0 (or negative) falls back to 600 seconds, so a start of
            // 12:00:00 gets an end of 12:10:00. The end is written as a local-time string, whereas
            // UpdateTime is written with ToStringUtc.
            if (string.IsNullOrWhiteSpace(eventInstance.EndTime))
                eventInstance.EndTime = st.AddSeconds(config.DenmConfig.ValidityDuration <= 0 ? 600 : config.DenmConfig.ValidityDuration).ToStringLocal();

            try
            {
                var et = eventInstance.EndTime.FromString();
                // Strictly later, so equal start and end times are rejected.
                return st < et;
            }
            catch
            {
                return false;
            }

        }

        private bool CheckCoords(EventInstance eventInstance)
        {
            return eventInstance.X != null && eventInstance.Y != null;
        }

        private async Task DeleteEventInstance(EventInstance eventInstance)
        {
            try
            {
                Logger.Debug("Delete event " + eventInstance.EventInstanceID);
                // A repository failure is only logged, and callers continue as if the delete
                // succeeded.
                await instanceRepository.DeleteAsync(eventInstance);
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on delete eventInstance " + eventInstance.EventInstanceID, ex);
            }
        }

        private async Task UpdateEventInstance(EventInstance eventInstance)
        {
            try
            {
                Logger.Debug("Update event " + eventInstance.EventInstanceID);
                // Unlike InsertEventInstance, this does not touch UpdateTime; that value comes
                // from SendEvent.
                await instanceRepository.UpdateAsync(eventInstance);
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on update eventInstance " + eventInstance.EventInstanceID, ex);
            }
        }

        private async Task InsertEventInstance(EventInstance eventInstance)
        {
            try
            {

                // Every insert stamps the time, whether or not a send happened.
                eventInstance.UpdateTime = Clock.Now.ToStringUtc();
                Logger.Debug("Save event. Id: " + eventInstance.EventInstanceID);
                // Errors are logged and not rethrown, so ReceiveEvent cannot tell a failed insert
                // from a successful one.
                await instanceRepository.AddAsync(eventInstance);
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on insert eventInstance " + eventInstance.EventInstanceID, ex);
            }
        }

        private List<EventInstance> GetEventInstances()
        {

            // Reads the whole table on every call, and SyncEvents calls this three times per run.
            var instanceList = instanceRepository.GetAll()?.ToList();

            // Returns an empty list rather than null, so the callers' null checks only guard the
            // LINQ chains.
            if (instanceList == null || instanceList.Count == 0)
                return new List<EventInstance>();


            List<EventParameter> paramList = parameterRepository.GetAll()?.ToList();


            foreach (EventInstance eventInstance in instanceList)
            {
                // Parameters are linked by EventInstanceID. If the parameter repository returns
                // null, each instance gets an empty list instead of null.
                eventInstance.Parameters = paramList?.Where(x => x.EventInstanceID == eventInstance.EventInstanceID).ToList() ?? new List<EventParameter>();
            }


            return instanceList;
        }


        private async Task LogError(EventInstance eventInstance, string errorMessage)
        {
            try
            {
                Logger.Warn(errorMessage);
                // If storing the error fails, the failure is reduced to a trace entry, so error
                // logging never throws into its caller.
                await logErrorMessageManager.AddErrorMessage(eventInstance, errorMessage);
            }
            catch (Exception ex)
            {
                Logger.Trace(ex.Message);
            }

        }

        private async Task LogMessageValidationError(string json, string errorMessage)
        {
            try
            {
                Logger.Warn(errorMessage);
                // Stores the raw message JSON instead of an instance, for messages that could not
                // become an instance.
                await logErrorMessageManager.AddErrorMessage(json, errorMessage);
            }
            catch (Exception ex)
            {
                Logger.Trace(ex.Message);
            }

        }
    }
}
