/*
 * Bound from the ElasticAdapter.Elastic section by Program.Bind and registered as the single
 * IElasticConfig; when the section is missing, a default instance with null members is used.
 */
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models.ConfigurationModels.Elastic
{
    [ConfigSection("ElasticAdapter.Elastic")]
    public class ElasticConfig : IElasticConfig
    {
        public DenmConfig DenmConfig { get; set; }

        public List<SeverityMapperHelper> SeverityMapping { get; set; }

        public List<ElasticMapperHelper> OmniaEventsMapping { get; set; }
    }
}
