/*
 * Checks IEventInstanceManager.ReceiveEvent as the adapter's own service container wires it,
 * reading results back through the adapter's repositories on the test's SQLite file. Each test
 * starts from TestHost.Alert and changes one or two fields, so a single cause explains each
 * outcome. The outcomes are a discarded type, a logged validation error, a severity with no
 * mapping, and an end time filled in from configuration.
 */
using System;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Xunit;

namespace ElasticAdapter.Tests
{
    /// <summary>
    /// ReceiveEvent through the app's own wiring; none of these alerts reaches a send.
    /// </summary>
    public class EventInstanceManagerTests : IAsyncDisposable
    {
        private readonly TestHost host = new TestHost();
        private readonly IEventInstanceManager manager;

        public EventInstanceManagerTests()
        {
            host.Build();
            // The manager is resolved from the built but unstarted adapter, so it shares the
            // repositories that All reads.
            manager = host.Get<IEventInstanceManager>();
        }

        [Fact]
        public async Task AlertOfAnotherTypeIsDiscarded()
        {
            var alert = TestHost.Alert();
            // An alert of another type leaves no record and, unlike an invalid alert, no error row
            // either.
            alert.type = "Heartbeat";

            await manager.ReceiveEvent(alert);

            Assert.Empty(host.All<EventInstance>());
            Assert.Empty(host.All<LogErrorMessage>());
        }

        [Theory]
        [InlineData(" ", 0, 1, "high", "EventInstanceID is null or empty")]
        [InlineData("alert-1", 1, 1, "high", "has not valid startTime and endTime")]
        [InlineData("alert-1", 0, 1, "", "has not valid severity")]
        public async Task InvalidAlertIsLoggedAndNotStored(string id, int startHours, int endHours, string severity, string expected)
        {
            // now is read once so start and end keep their exact distance. startHours 1 with
            // endHours 1 makes them equal, which the manager rejects; an ID of a single space
            // counts as empty.
            var now = DateTime.UtcNow;
            var alert = TestHost.Alert(id);
            alert.startTime = now.AddHours(startHours).ToString("o");
            alert.endTime = now.AddHours(endHours).ToString("o");
            // An empty severity fails validation outright, unlike an unmapped one, which is still
            // stored.
            alert.severity = severity;

            await manager.ReceiveEvent(alert);

            Assert.Empty(host.All<EventInstance>());
            Assert.Contains(host.All<LogErrorMessage>(), x => x.ErrorMessage.Contains(expected));
        }

        [Fact]
        public async Task AlertWithUnmappedSeverityIsStoredButNotSent()
        {
            var alert = TestHost.Alert();
            // medium has no entry in SeverityMapping, so the alert is stored but neither send
            // happens, and one error row names the missing mapping.
            alert.severity = "medium";

            await manager.ReceiveEvent(alert);

            var stored = Assert.Single(host.All<EventInstance>());
            Assert.False(stored.SentToOmnia || stored.SentToDenm);
            Assert.Contains("not found in SeverityMapping", Assert.Single(host.All<LogErrorMessage>()).ErrorMessage);
        }

        [Fact]
        public async Task MissingEndTimeLastsTheConfiguredValidity()
        {
            // Starting an hour ago puts start plus the 600 seconds the test expects about 50
            // minutes in the past.
            var start = DateTime.UtcNow.AddHours(-1);
            var alert = TestHost.Alert();
            alert.startTime = start.ToString("o");
            alert.endTime = null;

            await manager.ReceiveEvent(alert);

            var stored = Assert.Single(host.All<EventInstance>());
            // Exact equality needs the stored string to keep full precision; converting the parsed
            // value to UTC makes it comparable with the UTC start.
            Assert.Equal(start.AddSeconds(600), DateTime.Parse(stored.EndTime).ToUniversalTime());
            // already over, so stored as terminated and never sent
            Assert.Equal('T', stored.Status);
            Assert.False(stored.SentToOmnia || stored.SentToDenm);
        }

        public ValueTask DisposeAsync()
        {
            return host.DisposeAsync();
        }
    }
}
