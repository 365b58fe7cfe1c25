/*
 * Omnia side of an event: an async send returning the insert response, an async lookup giving an
 * Omnia Event, and a void mapping step.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using OmniaServer.DataLayer.V4.Events;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    public interface IOmniaEventManager
    {
        Task<OmniaResponseOnInsert> SendEvent(EventInstance eventInstance);

        Task<Event> FindEventOnOmnia(EventInstance eventInstance);

        void MapElasticValuesToOmniaValues(EventInstance eventInstance);
    }
}
