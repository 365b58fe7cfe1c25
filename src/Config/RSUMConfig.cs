/*
 * Plain settings holders: a topic list, broker host and port bound from a config section, plus a
 * severity-to-number pair.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config
{
    [ConfigSection("ElasticAdapter.STS")]
    public class RSUMConfig : IRSUMConfig
    {
        public List<string> TopicsForDENMdata { set; get; }

        public string BrokerHost { set; get; }

        public int BrokerPort { set; get; }
    }

    /// <summary>
    /// Pairs an alert severity string with the integer it maps to.
    /// </summary>
    public class SeverityMapperHelper
    {
        public string AlertSeverity { get; set; }

        public int MapToValue { get; set; }
    }
}
