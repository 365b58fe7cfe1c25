/*
 * DENM settings nested in ElasticConfig; ElasticAdapterMapper reads StationId on every DENM map,
 * and MapToDenmConfig reuses the ElasticMapperHelper rows.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models.ConfigurationModels
{
    public class DenmConfig
    {
        public bool Enabled { get; set; }

        public long StationId { get; set; }

        public int InformationQuality { get; set; }

        public int ValidityDuration { get; set; }

        public List<ElasticMapperHelper> MapToDenmConfig { get; set; }
    }
}
