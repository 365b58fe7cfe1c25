/*
 * Drives the whole adapter end to end. A real HTTP post reaches the adapter, which must store the
 * alert in SQLite, send it to the Omnia server program and publish an encoded DENM payload on each
 * configured MQTT topic. The broker and the Omnia server are started before the adapter.
 * Afterwards the test checks the stored rows, the Omnia server's answer and the publishes the
 * broker captured. A second alert without coordinates then checks the failure path: the post still
 * answers 200, but nothing new is stored, sent or published, and two error rows appear.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Xunit;

namespace ElasticAdapter.Tests
{
    public class AlertJobTests
    {
        [Fact]
        public async Task PostedAlertIsStoredSentToOmniaAndBroadcastOnEveryTopic()
        {
            // Disposing the host stops all three servers and deletes its SQLite file, even when an
            // assertion fails.
            await using var host = new TestHost();
            await host.StartBroker();
            await host.StartOmnia();
            await host.Build().StartAsync();
            using var http = new HttpClient();
            // The adapter was given port 0, so its real address is known from Urls only once it
            // has started.
            var adapterUrl = host.Adapter.Urls.First();

            var response = await http.PostAsJsonAsync(adapterUrl + "/events", TestHost.Alert());

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var stored = Assert.Single(host.All<EventInstance>());
            Assert.True(stored.SentToOmnia);
            Assert.True(stored.SentToDenm);
            // The Omnia server builds codes from a counter that starts at zero in each fresh
            // instance, so the first event sent to it is EVT1.
            Assert.Equal("EVT1", stored.EventCode);
            Assert.Equal("50m", Assert.Single(host.All<EventParameter>()).Value);
            // Reading EVT1 back from the Omnia server shows that the alert's description travelled
            // in the event sent there.
            Assert.Contains("Dense fog near exit 12", await http.GetStringAsync(host.OmniaUrl + "/events/EVT1"));
            // Topics are sorted because the order of arrival is not fixed; rsum/second comes from
            // the setting that TestHost adds at index 1.
            Assert.Equal(new[] { "rsum/denm", "rsum/second" }, host.Published.Select(x => x.Topic).OrderBy(x => x));
            foreach (var (_, payload) in host.Published)
            {
                // Each payload is expected to be 45 bytes long. In the quality check below, byte
                // 42 holds bits 336 to 343 with bit 343 lowest, so a shift by one and a mask of 7
                // leave bits 340 to 342.
                Assert.Equal(45, payload.Length);
                // protocol version 1, message id 1, station id 1000
                Assert.Equal(new byte[] { 1, 1, 0, 0, 0x03, 0xE8 }, payload.Take(6));
                // information quality 3, as configured, in bits 340 to 342
                Assert.Equal(3, (payload[42] >> 1) & 7);
            }

            var noPosition = TestHost.Alert("alert-2");
            noPosition.lat = null;
            noPosition.lon = null;
            // Without lat and lon, the alert must fail coordinate validation.
            response = await http.PostAsJsonAsync(adapterUrl + "/events", noPosition);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var errors = host.All<LogErrorMessage>();
            // Two error rows are expected: one tied to the alert's ID, and one that keeps the raw
            // JSON of the rejected message.
            Assert.Contains(errors, x => x.EventInstanceID == "alert-2" && x.ErrorMessage.Contains("has not valid coordinates"));
            Assert.Contains(errors, x => x.ErrorMessage.StartsWith("EventMessage not valid") && x.JsonMessage.Contains("alert-2"));
            Assert.Single(host.All<EventInstance>());
            // The count is still two, the publishes of the first alert only.
            Assert.Equal(2, host.Published.Count);
            // The Omnia server answers an unknown code with an empty list, so "[]" shows that
            // nothing reached it for the second alert.
            Assert.Equal("[]", await http.GetStringAsync(host.OmniaUrl + "/events/EVT2"));
        }
    }
}
