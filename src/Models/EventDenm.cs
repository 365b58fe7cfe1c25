/*
 * Filled by ElasticAdapterMapper from an EventInstance, with latitude taken from Y and longitude
 * from X.
 */
using System;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    /// <summary>
    /// The values of an event that a DENM carries.
    /// </summary>
    public class EventDenm
    {
        public string EventId { get; set; }
        /// <summary>
        /// Nullable, but the mapper sets them from plain ints, so -1 comes through when no DENM
        /// mapping was found.
        /// </summary>
        public int? EventType { get; set; }
        public int? EventSubType { get; set; }
        public EventPosition EventPosition { get; set; }
        public int ValidityDuration { get; set; }
        public DateTime EventTime { get; set; }
        public long StationId { get; set; }
        public int InformationQuality { get; set; }
    }

    public class EventPosition
    {
        public double EventLatitude { get; set; }
        public double EventLongitude { get; set; }
    }
}
