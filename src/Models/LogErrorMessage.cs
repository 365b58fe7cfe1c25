/*
 * Stores one error record as a persisted entity: an error text alongside the event's identifiers,
 * its Elastic and Denm classifications, coordinates, times, delivery flags and raw JSON message.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    public class LogErrorMessage : IPersistenceEntity
    {
        /// <summary>
        /// The database assigns this key on insert, so new records leave it at its default.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        /// <summary>
        /// Times are kept as strings, so no parsing or time-zone conversion happens here.
        /// </summary>
        public string LogTimeUTC { get; set; }
        public string ErrorMessage { get; set; }
        public string EventInstanceID { get; set; }
        public string EventCode { get; set; }
        public string EventTitle { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Delivery to Omnia and to Denm is tracked by separate flags.
        /// </summary>
        public bool SentToOmnia { get; set; }
        public bool SentToDenm { get; set; }
        public int EventType { get; set; }
        public string ElasticType { get; set; }
        public int EventSubType { get; set; }
        public string ElasticSubType { get; set; }
        public int DenmEventType { get; set; }
        public int DenmEventSubType { get; set; }
        public int DenmInformationQuality { get; set; }
        /// <summary>
        /// Nullable, so a missing coordinate is stored as null rather than zero.
        /// </summary>
        public double? X { get; set; }
        public double? Y { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string UpdateTime { get; set; }
        public int Severity { get; set; }
        public string ElasticSeverity { get; set; }
        public char Status { get; set; }
        public string Source { get; set; }
        public string Parameters { get; set; }
        public string JsonMessage { get; set; }
    }
}
