/*
 * Turns an EventInstance into an Omnia Event, validates it, sends it through IEventRestClient and
 * reports the outcome. SendEvent drives the flow: MapEventInstanceToOmniaEvent maps and checks the
 * event, SendEventToOmnia wraps the REST call in an EventResponse, and ManageBadRequest sorts the
 * failures. The failure paths in mapping, validation and bad responses end in LogError, which
 * writes a warning and stores the instance through ILogErrorMessageManager.
 * MapElasticValuesToOmniaValues is a separate step that fills the Omnia severity, type and subtype
 * on the instance from configuration tables.
 */
using OmniaServer.DataLayer.V4.Events;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Exceptions;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    public class OmniaEventManager : IOmniaEventManager
    {
        private readonly IElasticConfig config;
        private readonly IMapperResolver mapper;
        private readonly IEventRestClient eventRestClient;
        private readonly ILogErrorMessageManager logErrorMessageManager;

        public OmniaEventManager(IElasticConfig config, IMapperResolver mapper, IEventRestClient eventRestClient, ILogErrorMessageManager logErrorMessageManager)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            this.eventRestClient = eventRestClient ?? throw new ArgumentNullException(nameof(eventRestClient));
            this.logErrorMessageManager = logErrorMessageManager ?? throw new ArgumentNullException(nameof(logErrorMessageManager));
        }

        #region Public Methods

        /// <summary>
        /// Returns a response whose IsSent stays false unless Omnia accepted the event with a
        /// report; mapping failures, rejected sends and caught exceptions all yield that default
        /// instead of throwing.
        /// </summary>
        public async Task<OmniaResponseOnInsert> SendEvent(EventInstance eventInstance)
        {
            OmniaResponseOnInsert omniaResponse = new OmniaResponseOnInsert();

            try
            {
                Event omniaEvent =  await MapEventInstanceToOmniaEvent(eventInstance);

                // A null event means mapping or validation failed, so nothing is sent.
                if (omniaEvent != null)
                {
                    EventResponse response = SendEventToOmnia(omniaEvent);

                    // Success needs both the validity flag and a report, because EventCode and
                    // EventTitle are read from the report.
                    if (response.IsValidEvent && response.Report != null)
                    {
                        omniaResponse.EventCode = response.Report.EvtCode;
                        omniaResponse.EventTitle = response.Report.EvtTitle;
                        omniaResponse.IsSent = true;

                        Logger.Info("Event successfully sent to omnia. EventInstanceID: " + eventInstance.EventInstanceID + " - EventCode: " + omniaResponse.EventCode);
                    }
                    else
                        await ManageBadRequest(response, eventInstance);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on sending event " + eventInstance.EventInstanceID + " to omnia", ex);
            }

            return omniaResponse;
        }

        /// <summary>
        /// Queries Omnia by the instance's EventCode and returns the first match; when the call
        /// yields null or an empty list, it stores an error entry for the instance and returns
        /// null, so callers must handle a missing event.
        /// </summary>
        public async Task<Event> FindEventOnOmnia(EventInstance eventInstance)
        {
            var result = eventRestClient.Get(eventInstance.EventCode);

            if (result == null || result.Count == 0)
            {
                var message = "Event " + eventInstance.EventCode + " not found on Omnia. Delete eventInstrance " + eventInstance.EventInstanceID;

                Logger.Debug(message);

                await logErrorMessageManager.AddErrorMessage(eventInstance, message);

                return null;
            }

            return result.FirstOrDefault();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Exceptions raised by the send are caught and recorded in the returned EventResponse,
        /// either as a report with IsValidEvent or as a ResponseException.
        /// </summary>
        private EventResponse SendEventToOmnia(Event omniaEvent)
        {
            EventResponse eventResponse = new EventResponse();

            try
            {
                Logger.Info($"Send new event to OmniaServer. Event Description: {omniaEvent.Description}");

                var response = eventRestClient.Send(omniaEvent);

                // The report is kept even when it carries errors, so ManageBadRequest can read its
                // Errors, EvtCode and HttpStatus.
                eventResponse.Report = response;                

                // Validity needs an empty error list and a non-blank EvtCode; a report with no
                // errors but a blank code stays invalid.
                if (response.Errors.Count == 0 && !string.IsNullOrWhiteSpace(response.EvtCode))
                    eventResponse.IsValidEvent = true;
            }
            catch (ValidationException vex)
            {
                Logger.Warn("Event not valid, error on validation. Event Description: " + omniaEvent.Description, vex);

                //Posso ospitare errori di qualunque tipo, anche imprevedibili
                //specificando qui che l'errore è di validazione posso anche scegliere un comportamento diverso: ad esempio non ritentare l'invio se l'eccezione non riguarda validazione omniaEvent
                eventResponse.ResponseException = new ResponseException(vex.Message, vex)
                {
                    IsValidationException = true
                };
            }
            catch (Exception ex)
            {
                Logger.Warn("OmniaServer not reachable, event will send later. Event Description: " + omniaEvent.Description, ex);

                // Any other exception is treated as a reachability problem, leaving
                // IsValidationException false so ManageBadRequest words it as a send to be done
                // later.
                eventResponse.ResponseException = new ResponseException(ex.Message, ex);
            }

            return eventResponse;
        }

        /// <summary>
        /// Throws MappingException at the first failing check, so the message names only one
        /// problem: a category with type and subtype, type and subtype ids other than -1, a
        /// non-blank classification id other than "-1", a start time holding a value, a status id,
        /// a source, and a location of type "2" whose geometry has at least two coordinates.
        /// </summary>
        private void ValidateOmniaEvent(Event omniaEvent)
        {
            if (omniaEvent.Category == null || omniaEvent.Category.Type == null || omniaEvent.Category.Subtype == null)
                throw new MappingException("omniaEvent.Category not valid");

            if (omniaEvent.Category.Type.Id == -1 || omniaEvent.Category.Subtype.Id == -1)
                throw new MappingException($"omniaEvent.Type and subtype not valid. Type: {omniaEvent.Category.Type.Id} - Subtype: {omniaEvent.Category.Subtype.Id}");

            if (omniaEvent.Classification == null || string.IsNullOrWhiteSpace(omniaEvent.Classification.Id))
                throw new MappingException("omniaEvent.Classification not valid");

            if (omniaEvent.Classification.Id == "-1")
                throw new MappingException("omniaEvent.Classification not valid. Classification.Id: " + omniaEvent.Classification.Id);

            if (omniaEvent.StartTime == null || !omniaEvent.StartTime.Value.HasValue)
                throw new MappingException("omniaEvent.StartTime not valid");

            if (omniaEvent.Status == null || String.IsNullOrWhiteSpace(omniaEvent.Status.Id))
                throw new MappingException("omniaEvent.Status not valid");

            if (omniaEvent.Source == null)
                throw new MappingException("omniaEvent.Source not valid");

            if ( omniaEvent.Location == null || omniaEvent.Location.type != "2" || omniaEvent.Location.geometry == null || 
                (omniaEvent.Location.geometry.coordinates == null || omniaEvent.Location.geometry.coordinates.Count < 2))
                throw new MappingException("omniaEvent.Location not valid");
        }

        /// <summary>
        /// Returns null instead of throwing when mapping throws, yields null, or fails validation;
        /// the thrown and invalid cases are logged and stored through LogError, while a null
        /// mapping result returns null without a record.
        /// </summary>
        private async Task<Event> MapEventInstanceToOmniaEvent(EventInstance eventInstance)
        {
            Event omniaEvent = null;

            try
            {
                omniaEvent = mapper.Map<Event>(eventInstance);
            }
            catch (Exception ex)
            {
                await LogError(eventInstance, "Error on mapping eventInstance '" + eventInstance.EventInstanceID + "' to omniaEvent. Ex: " + ex.Message);
            }

            if (omniaEvent == null)
                return null;

            try
            {
                ValidateOmniaEvent(omniaEvent);
                return omniaEvent;
            }
            catch (MappingException mex)
            {
                await LogError(eventInstance, "Error on mapping eventInstance '" + eventInstance.EventInstanceID + "' to omniaEvent. " + mex.Message);
            }

            return null;
        }

        /// <summary>
        /// The severity lookup must succeed and land in 1 to 10, so a mapping with MapToValue 11
        /// throws after Severity has already been assigned. The type and subtype lookup needs an
        /// exact match on category, subcategory and severity; when no entry matches, it only warns
        /// and leaves the existing type values unchanged.
        /// </summary>
        public void MapElasticValuesToOmniaValues(EventInstance eventInstance)
        {
            // A null SeverityMapping list is treated like a missing entry and leads to the
            // exception below.
            SeverityMapperHelper severityMapping = config.SeverityMapping?.FirstOrDefault(x => x.AlertSeverity == eventInstance.ElasticSeverity);

            if (severityMapping == null)
                throw new MappingException("Severity '" + eventInstance.ElasticSeverity + "' not found in SeverityMapping configuration");

            eventInstance.Severity = severityMapping.MapToValue;

            if (eventInstance.Severity < 1 || eventInstance.Severity > 10)
                throw new MappingException($"Severity '{eventInstance.Severity}' out of range. Must be between 1 and 10");

            ElasticMapperHelper elasticMapping = config.OmniaEventsMapping?.FirstOrDefault(x => x.ElasticCategory == eventInstance.ElasticCategory 
                                                                                                && x.ElasticSubCategory == eventInstance.ElasticSubCategory 
                                                                                                && x.ElasticSeverity == eventInstance.ElasticSeverity);
            if (elasticMapping != null)
            {
                eventInstance.OmniaEventType = elasticMapping.MapToType;
                eventInstance.OmniaEventSubType = elasticMapping.MapToSubType;
            }
            else
                Logger.Warn("Category '" + eventInstance.ElasticCategory + "' SubCategory '" + eventInstance.ElasticSubCategory + "' and Severity '" + eventInstance.ElasticSeverity + "' not found in OmniaEventsMapping configuration");
        }

        /// <summary>
        /// Writes the warning to the logger first, then stores the instance together with the same
        /// message.
        /// </summary>
        private async Task LogError(EventInstance eventInstance, string errorMessage)
        {
            Logger.Warn(errorMessage);

            await logErrorMessageManager.AddErrorMessage(eventInstance, errorMessage);
        }

        /// <summary>
        /// Picks one message per failure kind, checked in order: a caught exception, then a report
        /// listing errors, then a report without an event code; a response matching none of these
        /// is not logged.
        /// </summary>
        private async Task ManageBadRequest(EventResponse response, EventInstance eventInstance)
        {
            //If ResponseException i've to retry to send event
            if (response.ResponseException != null)
            {
                // IsValidationException, set only in the ValidationException catch, decides
                // between the validation wording and the unreachable-server wording.
                string requestExceptionMessage = response.ResponseException.IsValidationException ?
                "OmniaEvent " + eventInstance.EventInstanceID + " not valid. Error on validation. " + response.ResponseException.Message :
                "Omnia server not reachable. Event " + eventInstance.EventInstanceID + " will send later";

                await LogError(eventInstance, requestExceptionMessage + ". " + response.ResponseException.Message);
            }
            //If not Valid Event and i've errors because my omniaEvent is not valid for omnia, should not retry to send event 
            else if (!response.IsValidEvent && response.Report != null && response.Report.Errors != null && response.Report.Errors.Count > 0)
            {
                // The errors are joined with " - " through the ToString extension to form one
                // stored message.
                await LogError(eventInstance, "OmniaEvent " + eventInstance.EventInstanceID + " not valid. " + response.Report.Errors.ToString(" - "));
            }
            //Omnia not valid
            else if (!response.IsValidEvent && response.Report != null && string.IsNullOrWhiteSpace(response.Report.EvtCode))
            {
                // In this case only the HTTP status is available to explain the rejection.
                await LogError(eventInstance, "OmniaEvent " + eventInstance.EventInstanceID + " not valid. " + response.Report.HttpStatus);
            }
        }

        #endregion
    }
}
