/*
 * One stored row per alert, keyed by the alert id, holding the Elastic values it arrived with, the
 * Omnia and DENM values mapped from them, and two send flags.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    /// <summary>
    /// Entity for one received alert and its send state. A type of -1 means no mapping was found,
    /// so the event is not sent to that target.
    /// </summary>
    public class EventInstance : IPersistenceEntity
    {
        /// <summary>
        /// The alert's own id, so a second alert with the same id clashes with the stored row when
        /// added; it is also the foreign key of the parameter rows.
        /// </summary>
        [Key]
        public string EventInstanceID { get; set; }
        public string EventCode { get; set; }
        public string EventTitle { get; set; }
        public string Description { get; set; }
        public bool SentToOmnia { get; set; }
        public bool SentToDenm { get; set; }
        public int OmniaEventType { get; set; } = -1;
        public int OmniaEventSubType { get; set; }
        public string ElasticCategory { get; set; }
        public string ElasticSubCategory { get; set; }
        public int DenmEventType { get; set; } = -1;
        public int DenmEventSubType { get; set; }
        public int DenmInformationQuality { get; set; }
        /// <summary>
        /// X is longitude and Y latitude, copied from lon and lat; null when the alert had none.
        /// </summary>
        public double? X { get; set; }
        public double? Y { get; set; }
        /// <summary>
        /// Times stay as the received text and are parsed only when mapped, so a bad time is stored
        /// and fails only at that later map.
        /// </summary>
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string UpdateTime { get; set; }
        public int Severity { get; set; }
        public string ElasticSeverity { get; set; }
        /// <summary>
        /// The Omnia map sends this as one-letter text.
        /// </summary>
        public char Status { get; set; }
        public string Source { get; set; }
        public List<EventParameter> Parameters { get; set; }
    }
}
