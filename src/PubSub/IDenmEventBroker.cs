/*
 * Publishes bytes on a topic; DenmEventBroker returns true when the broker acknowledges.
 */
namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub
{
    public interface IDenmEventBroker
    {
        bool Send(string topic, byte[] data);
    }
}
