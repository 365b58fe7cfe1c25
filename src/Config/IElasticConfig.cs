using System.Collections.Generic;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models.ConfigurationModels;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config
{
    public interface IElasticConfig
    {
        DenmConfig DenmConfig { get; }

        List<SeverityMapperHelper> SeverityMapping { get; }

        List<ElasticMapperHelper> OmniaEventsMapping { get; }
    }

    /// <summary>
    /// Maps one Elastic category, subcategory and severity to an event type and subtype.
    /// </summary>
    public class ElasticMapperHelper
    {
        public string ElasticCategory { get; set; }

        public string ElasticSubCategory { get; set; }

        public string ElasticSeverity { get; set; }

        public int MapToType { get; set; }

        public int MapToSubType { get; set; }
    }
}
