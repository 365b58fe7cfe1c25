/*
 * ReceiveEvent takes each POST /events alert; SyncEvents runs on SyncService's timer.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    public interface IEventInstanceManager
    {
        Task ReceiveEvent(EventMessage eventMessage);

        Task SyncEvents();
    }
}
