using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    /// <summary>
    /// The alert as an Elastic rule posts it. JsonMessage keeps the raw body and is not read from JSON.
    /// </summary>
    public class EventMessage
    {
        public string id { get; set; }
        public string type { get; set; }
        public string category { get; set; }
        public string subcategory { get; set; }
        public string severity { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string source { get; set; }
        public string startTime { get; set; }
        public string endTime { get; set; }
        public double? lat { get; set; }
        public double? lon { get; set; }
        public Dictionary<string, string> parameters { get; set; }

        [JsonIgnore]
        public string JsonMessage { get; set; }
    }
}
