using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using MQTTnet;
using MQTTnet.Protocol;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub
{
    /// <summary>
    /// Publishes DENM data on the RSU management centre's MQTT broker. The client connects on the
    /// first send and again whenever the connection was lost; an unreachable broker throws.
    /// </summary>
    public class DenmEventBroker : IDenmEventBroker
    {
        private readonly IRSUMConfig config;
        private readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();
        private readonly object sendLock = new object();

        public DenmEventBroker(IRSUMConfig config)
        {
            this.config = config;
        }

        public bool Send(string topic, byte[] data)
        {
            lock (sendLock)
            {
                if (!client.IsConnected)
                {
                    var options = new MqttClientOptionsBuilder().WithTcpServer(config.BrokerHost, config.BrokerPort).Build();
                    client.ConnectAsync(options).GetAwaiter().GetResult();
                }

                // At least once, so success means the broker acknowledged the message.
                var message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(data)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce).Build();
                return client.PublishAsync(message).GetAwaiter().GetResult().IsSuccess;
            }
        }
    }
}
