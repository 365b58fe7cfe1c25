/*
 * Base for the periodic jobs: a subclass supplies Run, and ExecuteAsync schedules it on the host's
 * background task.
 */
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Services
{
    /// <summary>
    /// When enabled and given a timer, waits DueTime, then runs the job every Period until the
    /// host stops.
    /// </summary>
    public abstract class TimedService : BackgroundService
    {
        private readonly bool enabled;
        private readonly TimerOptions timer;

        protected TimedService(bool enabled, TimerOptions timer)
        {
            this.enabled = enabled;
            this.timer = timer;
        }

        protected abstract Task Run();

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // ExecuteAsync returns at once, so the job never runs, but the host keeps going.
            if (!enabled || timer == null)
            {
                return;
            }

            await Task.Delay(timer.DueTime, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // Period counts from the end of one run to the start of the next, so runs never
                // overlap: a 60 s period with a 5 s run starts about every 65 s.
                await Run();
                // Run gets no token, so stopping cancels only the delays and does not cut short a
                // run already under way.
                await Task.Delay(timer.Period, stoppingToken);
            }
        }
    }
}
