/*
 * Read-only settings of the MQTT broker that DenmEventBroker connects to, plus topic names.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config
{
    public interface IRSUMConfig
    {
        List<string> TopicsForDENMdata { get; }

        string BrokerHost { get; }

        int BrokerPort { get; }
    }
}
