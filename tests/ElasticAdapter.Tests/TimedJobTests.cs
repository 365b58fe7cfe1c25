/*
 * Integration tests for the adapter's two timer-driven jobs: event sync against Omnia and purging
 * of old error-log rows. Each test builds a TestHost with command-line style overrides and then
 * either starts the adapter or calls a manager directly. Timer-driven checks poll with
 * TestHost.Eventually, because the job runs on its own schedule. The last two tests cover config
 * validation, both at app build time and on SyncServiceConfig itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Xunit;

namespace ElasticAdapter.Tests
{
    public class TimedJobTests
    {
        [Fact]
        public async Task SyncDropsExpiredClosedAndUnknownEventsAndResendsWhatOmniaMissed()
        {
            await using var host = new TestHost();
            await host.StartBroker();
            // A 0.1 second due time and period make the sync run repeatedly within the polling
            // waits below.
            host.Build("--ElasticAdapter.SyncService:Enabled=true",
                "--ElasticAdapter.SyncService:Timer:DueTime=00:00:00.1", "--ElasticAdapter.SyncService:Timer:Period=00:00:00.1");
            await host.Adapter.StartAsync();
            using var http = new HttpClient();
            EventInstance Stored(string id) => host.All<EventInstance>().SingleOrDefault(x => x.EventInstanceID == id);

            // Omnia is down: the DENM goes out, the Omnia send waits for a sync.
            await http.PostAsJsonAsync(host.Adapter.Urls.First() + "/events", TestHost.Alert());
            Assert.True(Stored("alert-1").SentToDenm);
            await host.StartOmnia();
            await TestHost.Eventually(() => Stored("alert-1")?.EventCode == "EVT1" && Stored("alert-1").SentToOmnia);
            // After Omnia comes up, the resend goes to Omnia only, so exactly one DENM publish is
            // expected.
            Assert.Single(host.Published, x => x.Topic == "rsum/denm");

            var repository = host.Get<IRepository<EventInstance>>();
            var expired = TestHost.Fog(0.5);
            expired.EventInstanceID = "expired";
            await repository.AddAsync(expired);
            var unknown = TestHost.Fog();
            unknown.EventInstanceID = "unknown";
            unknown.EventCode = "EVT99";
            // Both sent flags are set, so nothing is pending for this row; the sync is still
            // expected to delete it.
            unknown.SentToOmnia = unknown.SentToDenm = true;
            await repository.AddAsync(unknown);
            await TestHost.Eventually(() => Stored("expired") == null && Stored("unknown") == null);
            // The alert sent earlier survives the same sync passes that drop the other two rows.
            Assert.NotNull(Stored("alert-1"));

            // The event is closed on the Omnia side; a later sync is expected to delete the stored
            // instance and every EventParameter row.
            await http.PostAsync(host.OmniaUrl + "/events/EVT1/close", null);
            await TestHost.Eventually(() => Stored("alert-1") == null);
            Assert.Empty(host.All<EventParameter>());
        }

        [Fact]
        public async Task PurgeDeletesErrorLogRowsOlderThanTheSetting()
        {
            await using var host = new TestHost();
            host.Build("--ElasticAdapter.LogErrorMessageService:Timer:DueTime=00:00:00.1",
                "--ElasticAdapter.LogErrorMessageService:Timer:Period=00:00:00.1");
            var repository = host.Get<IRepository<LogErrorMessage>>();
            // The two rows are 8 and 6 days old, on either side of the configured age, so only
            // "old" should be purged.
            await repository.AddAsync(new LogErrorMessage { LogTimeUTC = DateTime.UtcNow.AddDays(-8).ToString("o"), ErrorMessage = "old" });
            await repository.AddAsync(new LogErrorMessage { LogTimeUTC = DateTime.UtcNow.AddDays(-6).ToString("o"), ErrorMessage = "new" });

            // Rows are added before start, so the first tick after 0.1 seconds already sees both.
            await host.Adapter.StartAsync();

            await TestHost.Eventually(() => host.All<LogErrorMessage>().All(x => x.ErrorMessage != "old"));
            Assert.Equal("new", Assert.Single(host.All<LogErrorMessage>()).ErrorMessage);
        }

        [Fact]
        public async Task PurgeTakesOneDayForZeroAndDeletesUnreadableTimes()
        {
            await using var host = new TestHost();
            // An offset of 0 is expected to act as one day: the 2-day-old row goes and the
            // 12-hour-old row stays.
            host.Build("--ElasticAdapter.LogErrorMessageService:DeleteLogOlderThanOffsetDays=0");
            var repository = host.Get<IRepository<LogErrorMessage>>();
            await repository.AddAsync(new LogErrorMessage { LogTimeUTC = DateTime.UtcNow.AddDays(-2).ToString("o"), ErrorMessage = "old" });
            await repository.AddAsync(new LogErrorMessage { LogTimeUTC = DateTime.UtcNow.AddHours(-12).ToString("o"), ErrorMessage = "new" });
            await repository.AddAsync(new LogErrorMessage { LogTimeUTC = "not a time", ErrorMessage = "unreadable" });

            // Called directly with no timer, so the assertion needs no polling.
            await host.Get<ILogErrorMessageManager>().DeleteExpiredErrorMessages();

            Assert.Equal("new", Assert.Single(host.All<LogErrorMessage>()).ErrorMessage);
        }

        [Fact]
        public void StartRefusesSyncEnabledWithoutTimer()
        {
            // An empty temporary content root keeps settings files from supplying a Timer, so the
            // command-line switch alone enables sync.
            var emptyContentRoot = Directory.CreateTempSubdirectory().FullName;

            var ex = Assert.Throws<ArgumentException>(() =>
                Program.BuildApp(new[] { "--contentRoot=" + emptyContentRoot, "--ElasticAdapter.SyncService:Enabled=true" }));

            Assert.Equal("Timer is null", ex.Message);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void SyncConfigIsValidWhenDisabledOrGivenTimer(bool enabled, bool hasTimer)
        {
            // Only the consistent pairs are tested: disabled with no timer, and enabled with
            // default TimerOptions.
            var config = new SyncServiceConfig { Enabled = enabled, Timer = hasTimer ? new TimerOptions() : null };

            Assert.True(config.IsValid(out Exception ex));
            Assert.Null(ex);
        }
    }
}
