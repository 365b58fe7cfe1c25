/*
 * Carries an event's code and title with a flag saying whether it was sent.
 */
namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models
{
    public class OmniaResponseOnInsert
    {
        public string EventCode { get; set; }
        public string EventTitle { get; set; }
        public bool IsSent { get; set; }

    }
}
