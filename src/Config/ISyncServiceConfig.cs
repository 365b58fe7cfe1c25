/*
 * Switch and timer for SyncService; disabled or timerless, it never runs.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config
{
    public interface ISyncServiceConfig
    {
        bool Enabled { get; }

        TimerOptions Timer { get; }
    }
}
