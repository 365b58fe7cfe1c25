/*
 * Settings for the timed error-log purge, bound from the ElasticAdapter.LogErrorMessageService
 * section by Program.Bind. LogErrorMessageService ignores any enable switch, so only a missing
 * Timer stops the purge.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config
{
    public interface ILogErrorMessageServiceConfig
    {
        int DeleteLogOlderThanOffsetDays { get; }

        TimerOptions Timer { get; }
    }

    [ConfigSection("ElasticAdapter.LogErrorMessageService")]
    public class LogErrorMessageServiceConfig : ILogErrorMessageServiceConfig
    {
        public int DeleteLogOlderThanOffsetDays { get; set; }

        public TimerOptions Timer { get; set; }
    }
}
