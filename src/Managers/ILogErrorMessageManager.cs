/*
 * Error-log writes from raw JSON or from an EventInstance, plus the purge that
 * LogErrorMessageService runs on its timer.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers
{
    public interface ILogErrorMessageManager
    {
        Task AddErrorMessage(string json, string errorMessage);

        Task AddErrorMessage(EventInstance eventInstance, string errorMessage);

        Task DeleteExpiredErrorMessages();
    }
}
