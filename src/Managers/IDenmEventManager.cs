/*
 * Two operations on one EventInstance: an async send that reports success, and a void mapping
 * step.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    public interface IDenmEventManager
    {
        Task<bool> SendEvent(EventInstance eventInstance);

        void MapElasticValuesToDenmValues(EventInstance eventInstance);
    }
}
