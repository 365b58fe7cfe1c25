using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Exceptions;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    /// <summary>
    /// The outcome of one send to Omnia: the report, or the exception the send threw.
    /// </summary>
    public class EventResponse
    {
        public EventReport Report { get; set; }
        public bool IsValidEvent { get; set; }
        public ResponseException ResponseException { get; set; }
    }
}
