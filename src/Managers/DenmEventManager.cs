/*
 * Turns an EventInstance into a DENM, encodes it with ASN.1 and publishes the bytes to every
 * configured RSU topic. SendEvent first checks the DENM configuration and then maps the instance
 * to an EventDenm through the mapper resolver. It next validates the mapped fields, builds and
 * encodes the DENM with MapEventToAsn1 and sends it through the broker. Mapping, validation and
 * send failures are logged as warnings and stored with the event through the error message
 * manager, and the caller gets false. MapElasticValuesToDenmValues is a separate public step that
 * writes the DENM type and subtype onto the instance from the configured
 * category/subcategory/severity table.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Com.Objsys.Asn1.Runtime;
using Braroro.Ccam.Etsi.Ts103;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    public class DenmEventManager : IDenmEventManager
    {
        private readonly IElasticConfig elasticConfig;
        private readonly IMapperResolver mapper;
        private readonly ILogErrorMessageManager logErrorMessageManager;
        private readonly IDenmEventBroker denmEventBroker;
        /// <summary>
        /// Supplies TopicsForDENMdata, the list of topics each encoded message is published to.
        /// </summary>
        private readonly IRSUMConfig rsumConfig;

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException before any
        /// field is used.
        /// </summary>
        public DenmEventManager(IElasticConfig config, IMapperResolver mapper,
            ILogErrorMessageManager logErrorMessageManager, IDenmEventBroker denmEventBroker, IRSUMConfig rsumConfig)
        {
            elasticConfig = config ?? throw new ArgumentNullException(nameof(config));
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            this.logErrorMessageManager =
                logErrorMessageManager ?? throw new ArgumentNullException(nameof(logErrorMessageManager));
            this.denmEventBroker = denmEventBroker ?? throw new ArgumentNullException(nameof(denmEventBroker));
            this.rsumConfig = rsumConfig ?? throw new ArgumentNullException(nameof(rsumConfig));
        }

        public async Task<bool> SendEvent(EventInstance eventInstance)
        {
            // Runs outside the try block, so a missing or empty DENM configuration reaches the
            // caller as an ArgumentException rather than being logged and turned into false.
            CheckMappingConfigurations();
            var sentToDenm = false;
            try
            {
                EventDenm eventDenm = await MapEventInstanceToEventDenm(eventInstance);
                if (eventDenm != null)
                {
                    // Stays false when mapping or validation returned null, so such an event is
                    // reported as not sent.
                    sentToDenm = SendEventToRsuManagementCentre(eventInstance, eventDenm);
                }
            }
            catch (TimeoutException ex)
            {
                var message = "Denm Request timeout, event will send later. EventInstanceID: " +
                              eventInstance.EventInstanceID + ". Ex: " + ex.Message;
                await LogError(eventInstance, message);
            }
            catch (Exception ex)
            {
                // A wrapped OperationCanceledException is treated as a timeout; any other failure
                // is logged as the service being unreachable.
                var message = ex.InnerException is OperationCanceledException
                    ? "Denm Request timeout. EventInstanceID: " + eventInstance.EventInstanceID + ". Ex: " + ex.Message
                    : "Denm service not reachable, event will send later. EventInstanceID: " +
                      eventInstance.EventInstanceID + ". Ex: " + ex.Message;
                await LogError(eventInstance, message);
            }

            return sentToDenm;
        }

        private void CheckMappingConfigurations()
        {
            if (elasticConfig.DenmConfig == null)
            {
                Logger.Error("DENM configurations not valid");
                throw new ArgumentException("DENM configurations not valid");
            }

            // Both a null and an empty mapping list are rejected, because
            // MapElasticValuesToDenmValues would otherwise find no type for any event.
            if (elasticConfig.DenmConfig.MapToDenmConfig == null ||
                elasticConfig.DenmConfig.MapToDenmConfig.Count == 0)
            {
                Logger.Error("DENM EventsMapping configurations not valid");
                throw new ArgumentException("DENM EventsMapping configurations not valid");
            }
        }

        /// <summary>
        /// Throws MappingException on the first field that fails; MapEventInstanceToEventDenm
        /// catches it and logs the message.
        /// </summary>
        private void ValidateEventDenm(EventDenm eventDenm)
        {
            if (string.IsNullOrWhiteSpace(eventDenm.EventId))
            {
                throw new MappingException("eventDenm.EventId is null or empty");
            }

            if (!eventDenm.EventType.HasValue)
            {
                throw new MappingException("eventDenm.EventType is null");
            }

            if (!eventDenm.EventSubType.HasValue)
            {
                throw new MappingException("eventDenm.EventSubType is null");
            }

            if (eventDenm.EventPosition == null)
            {
                throw new MappingException("eventDenm.EventPosition is null");
            }
            // Validity must be within 1..86400 inclusive; for example 0 and 86401 are both
            // rejected.
            if (eventDenm.ValidityDuration <= 0)
            {
                throw new MappingException($"eventDenm.ValidityDuration not valid: {eventDenm.ValidityDuration}");
            }
            if (eventDenm.ValidityDuration > 86400)
            {
                throw new MappingException($"eventDenm.ValidityDuration not valid: {eventDenm.ValidityDuration}");
            }

            // Only the two exact sentinel values are rejected; any other time passes, including
            // one before the 2004 epoch used in MapEventToAsn1.
            if (eventDenm.EventTime == DateTime.MinValue)
            {
                throw new MappingException("eventDenm.EventTime must be > of DateTime.MinValue");
            }

            if (eventDenm.EventTime == DateTime.MaxValue)
            {
                throw new MappingException("eventDenm.EventTime must be < of DateTime.MaxValue");
            }
        }

        public void MapElasticValuesToDenmValues(EventInstance eventInstance)
        {
            // A null DenmConfig throws here, before InformationQuality is read, so the later
            // null-conditional access only matters if the configuration changes in between.
            var informationQuality = (elasticConfig.DenmConfig ??
                                      throw new MappingException("InformationQuality is null in DENM configuration"))
                .InformationQuality;

            eventInstance.DenmInformationQuality = informationQuality;
            // All three fields must match exactly; with duplicate rows the first one in the list
            // wins.
            var denmMapping = elasticConfig.DenmConfig?.MapToDenmConfig?.FirstOrDefault(x =>
                x.ElasticCategory == eventInstance.ElasticCategory &&
                x.ElasticSubCategory == eventInstance.ElasticSubCategory &&
                x.ElasticSeverity == eventInstance.ElasticSeverity);

            if (denmMapping != null)
            {
                eventInstance.DenmEventType = denmMapping.MapToType;
                eventInstance.DenmEventSubType = denmMapping.MapToSubType;
            }
            else
            {
                // Without a match the instance keeps its previous DenmEventType and
                // DenmEventSubType, and no exception is raised.
                Logger.Warn(
                    $"Category '{eventInstance.ElasticCategory}' SubCategory '{eventInstance.ElasticSubCategory}' and Severity '{eventInstance.ElasticSeverity}' not found in DENM EventsMapping configuration");
            }
        }

        private async Task<EventDenm> MapEventInstanceToEventDenm(EventInstance eventInstance)
        {
            EventDenm evt = null;
            try
            {
                evt = mapper.Map<EventDenm>(eventInstance);
            }
            catch
            {
                var msg = $"Error on mapping eventInstance '{eventInstance.EventInstanceID}' to EventDenm";
                await LogError(eventInstance, msg);
            }

            if (evt == null)
            {
                return null;
            }

            // Only MappingException is caught here; any other exception from validation propagates
            // to SendEvent's general handler.
            try
            {
                ValidateEventDenm(evt);
                return evt;
            }
            catch (MappingException ex)
            {
                var message =
                    $"Error on mapping eventInstance '{eventInstance.EventInstanceID}' to eventDenm. {ex.Message}";
                await LogError(eventInstance, message);
            }

            return null;
        }

        /// <summary>
        /// Each failure is both written to the log and recorded against the event instance through
        /// the error message manager.
        /// </summary>
        private async Task LogError(EventInstance eventInstance, string errorMessage)
        {
            Logger.Warn(errorMessage);
            await logErrorMessageManager.AddErrorMessage(eventInstance, errorMessage);
        }

        private bool SendEventToRsuManagementCentre(EventInstance eventInstance, EventDenm eventDenm)
        {
            var result = false;
            Logger.Trace($"Send event to DENM queue. EventCode: {eventDenm.EventId}");
            var data = this.MapEventToAsn1(eventDenm);
            if (data != null)
            {
                result = true;
                // The non-short-circuiting &= still calls Send for every topic after a failure,
                // and the result is true only if all sends succeed. An empty topic list leaves the
                // result true.
                foreach (var topic in this.rsumConfig.TopicsForDENMdata)
                {
                    result &= this.denmEventBroker.Send(topic, data);
                }
            }
            
            return result;
        }


        private byte[] MapEventToAsn1(EventDenm data)
        {
            // The header always carries protocolVersion 1, messageID 1 and the event's station id.
            DENM denmData = new DENM
            {
                header = new ItsPduHeader
                {
                    protocolVersion = new Asn1Integer(1),
                    messageID = new ItsPduHeader_messageID(1),
                    stationID = new StationID(data.StationId)
                },
                denm = new DecentralizedEnvironmentalNotificationMessage()
            };
            var epoch = DateTime.SpecifyKind(new DateTime(2004, 1, 1), DateTimeKind.Utc);
            // Times are milliseconds since 2004-01-01 UTC; for example an EventTime of 2004-01-01
            // 00:00:01 gives 1000. Subtracting DateTimes ignores Kind, so EventTime is taken as
            // UTC.
            TimestampIts eventTime = new TimestampIts((long)(data.EventTime - epoch).TotalMilliseconds);
            TimestampIts currentTimestampIts = new TimestampIts((long)(DateTime.UtcNow - epoch).TotalMilliseconds);
            denmData.denm.management = new ManagementContainer();
            // The cast to ushort keeps only the low 16 bits of the hash, so different EventIds can
            // share a sequence number.
            denmData.denm.management.actionID =
                new ActionID(data.StationId, (ushort)data.EventId.GetDeterministicHashCodeAbs());
            denmData.denm.management.detectionTime = eventTime;
            // The reference time is the encoding moment, not the event time, so two encodings of
            // the same event differ in this field.
            denmData.denm.management.referenceTime = currentTimestampIts;
            Latitude latitude = new Latitude(LatitudeConverter(data.EventPosition.EventLatitude));
            Longitude longitude = new Longitude(LongitudeConverter(data.EventPosition.EventLongitude));
            AltitudeConfidence altConfidence = AltitudeConfidence.unavailable();
            // Altitude and the position confidence ellipse are fixed constants and are not taken
            // from the event.
            Altitude altitude = new Altitude(800001, altConfidence);
            PosConfidenceEllipse posConfidenceEllipse = new PosConfidenceEllipse(4095L, 4095L, 3601L);
            ReferencePosition referencePosition = new ReferencePosition(latitude, longitude, posConfidenceEllipse, altitude);
            denmData.denm.management.eventPosition = referencePosition;
            denmData.denm.management.validityDuration = new ValidityDuration(data.ValidityDuration);
            denmData.denm.management.stationType = new StationType(0);
            denmData.denm.situation = new SituationContainer();
            denmData.denm.situation.informationQuality = new InformationQuality(data.InformationQuality);
            // Starts as (0,0) so that a CauseCode constructor that rejects the configured type or
            // subtype still leaves a usable cause.
            var cause = new CauseCode(0, 0);
            try
            {
                cause = new CauseCode(data.EventType.Value, data.EventSubType.Value);
            }
            catch
            {
                Logger.Warn(
                    $"error on mapping event type: {data.EventType} / subtype: {data.EventSubType} to DENM, using defaults");
            }

            denmData.denm.situation.eventType = cause;
            try
            {
                // Encode into byte buffer
                var outBuffer = new Asn1PerEncodeBuffer(false);
                denmData.Encode(outBuffer);
                // The encode buffer can be larger than the message, so only the first MsgByteCnt
                // bytes are copied out.
                byte[] result = new byte[outBuffer.MsgByteCnt];
                Array.Copy(outBuffer.Buffer, result, outBuffer.MsgByteCnt);

                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("unable to encode DENM message", ex);
                // A null result makes SendEventToRsuManagementCentre skip all topics and return
                // false.
                return null;
            }
        }

        /// <summary>
        /// Scales degrees by 10^7; for example 45.5 becomes 455000000. Values outside ±900000000
        /// give the fallback 900000001, such as 100 becoming 1000000000. So does input that
        /// overflows Int32, such as 300, where Convert.ToInt32 throws. Convert.ToInt32 rounds half
        /// to even.
        /// </summary>
        private int LatitudeConverter(double lat)
        {
            int result = 900000001;
            try
            {
                var converted = Convert.ToInt32(lat * 10 * 1000 * 1000);
                if (converted >= -900000000 && converted <= 900000000)
                {
                    result = converted;
                }
            }
            catch
            {
                // ignored
            }

            return result;
        }

        private int LongitudeConverter(double lon)
        {
            int result = 1800000001;
            try
            {
                // Same scaling as latitude. For example, -73.25 becomes -732500000. The accepted
                // range is -1800000000..1800000000, and anything rejected becomes 1800000001.
                var converted = Convert.ToInt32(lon * 10 * 1000 * 1000);
                if (converted >= -1800000000 && converted <= 1800000000)
                {
                    result = converted;
                }
            }
            catch
            {
                // ignored
            }

            return result;
        }
    }
}
