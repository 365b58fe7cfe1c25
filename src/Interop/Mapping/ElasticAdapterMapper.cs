/*
 * Holds one private Mapster configuration, built in the constructor, with four maps: the posted
 * alert to a stored EventInstance, and an EventInstance to an error-log row, to an Omnia Event and
 * to DENM values. Callers use only Map<T>, which adapts a source against that configuration. The
 * DENM map reads the station id from the injected config each time it runs, so a null DenmConfig
 * makes that map throw.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Mapster;
using OmniaServer.DataLayer.V4.Events;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Interop.Mapping
{
    /// <summary>
    /// Mapster maps between the alert, the stored event, the error log, the Omnia event and the
    /// DENM values. A map that reads a missing coordinate or an unreadable time throws.
    /// </summary>
    public class ElasticAdapterMapper : IMapperResolver
    {
        /// <summary>
        /// Private to this instance, so global Mapster settings are left untouched; pairs not
        /// configured here fall back to Mapster's name matching.
        /// </summary>
        private readonly TypeAdapterConfig mappings = new TypeAdapterConfig();

        public ElasticAdapterMapper(IElasticConfig elasticConfig)
        {
            // Each parameter becomes an EventParameter carrying the alert id as its foreign key:
            // parameters {"lane":"2"} on alert "a1" give one row {EventInstanceID "a1", Name
            // "lane", Value "2"}. A null dictionary leaves Parameters null. lon goes to X and lat
            // to Y. Omnia and DENM fields have no source here and keep their defaults, -1 for both
            // types.
            mappings.NewConfig<EventMessage, EventInstance>()
                .Map(d => d.EventInstanceID, s => s.id)
                .Map(d => d.ElasticCategory, s => s.category)
                .Map(d => d.ElasticSubCategory, s => s.subcategory)
                .Map(d => d.ElasticSeverity, s => s.severity)
                .Map(d => d.EventTitle, s => s.title)
                .Map(d => d.Description, s => s.description)
                .Map(d => d.Source, s => s.source)
                .Map(d => d.StartTime, s => s.startTime)
                .Map(d => d.EndTime, s => s.endTime)
                .Map(d => d.X, s => s.lon)
                .Map(d => d.Y, s => s.lat)
                .Map(d => d.Parameters, s => s.parameters == null ? null : s.parameters
                    .Select(p => new EventParameter { EventInstanceID = s.id, Name = p.Key, Value = p.Value }).ToList());

            // Id is skipped, so the row keeps its default key. Parameters are stored as the JSON
            // text of the list, so a null list becomes the text null.
            mappings.NewConfig<EventInstance, LogErrorMessage>()
                .Ignore(d => d.Id)
                .Map(d => d.EventType, s => s.OmniaEventType)
                .Map(d => d.EventSubType, s => s.OmniaEventSubType)
                .Map(d => d.ElasticType, s => s.ElasticCategory)
                .Map(d => d.ElasticSubType, s => s.ElasticSubCategory)
                .Map(d => d.Parameters, s => JsonSerializer.Serialize(s.Parameters, (JsonSerializerOptions)null));

            // MapWith replaces member matching, so only the members set here are filled. Severity
            // becomes its decimal text (3 gives "3") and the char Status its one-letter text. The
            // Omnia type and subtype ids are copied as they are, -1 included. Coordinates are
            // listed X first, then Y.
            mappings.NewConfig<EventInstance, Event>().MapWith(s => new Event
            {
                Title = s.EventTitle,
                Description = s.Description,
                Category = new EventCategory
                {
                    Type = new EventCategoryType { Id = s.OmniaEventType },
                    Subtype = new EventCategorySubtype { Id = s.OmniaEventSubType }
                },
                Classification = new EventClassification { Id = s.Severity.ToString() },
                StartTime = new EventDateTime { Value = s.StartTime.FromString() },
                EndTime = new EventDateTime { Value = s.EndTime.FromString() },
                Status = new EventStatus { Id = s.Status.ToString() },
                Source = s.Source,
                Location = new EventLocation
                {
                    type = "2",
                    geometry = new EventGeometry { coordinates = new List<double> { s.X.Value, s.Y.Value } }
                }
            });

            // ValidityDuration is end minus start in seconds, truncated toward zero: 10:00:00 to
            // 10:05:30.9 gives 330, and an end before the start gives a negative count. Event type
            // and subtype are copied even when still -1.
            mappings.NewConfig<EventInstance, EventDenm>().MapWith(s => new EventDenm
            {
                EventId = s.EventInstanceID,
                EventType = s.DenmEventType,
                EventSubType = s.DenmEventSubType,
                EventPosition = new EventPosition { EventLatitude = s.Y.Value, EventLongitude = s.X.Value },
                EventTime = s.StartTime.FromString(),
                ValidityDuration = (int)(s.EndTime.FromString() - s.StartTime.FromString()).TotalSeconds,
                StationId = elasticConfig.DenmConfig.StationId,
                InformationQuality = s.DenmInformationQuality
            });
        }

        /// <summary>
        /// Adapt picks the map by the runtime type of source, so an EventInstance passed as object
        /// still finds its configured maps.
        /// </summary>
        public T Map<T>(object source)
        {
            return source.Adapt<T>(mappings);
        }
    }
}
