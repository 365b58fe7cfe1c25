/*
 * Tests OmniaEventManager with the adapter's configuration and mapper resolver, but with a
 * ScriptedRestClient and a RecordingErrorLog. Each test can therefore choose the Omnia reply or
 * failure and read every logged message. Fog extends TestHost.Fog with the Omnia type, subtype,
 * severity, description and source that pass validation. Each failing case then breaks one value
 * or scripts one reply. The last theory calls MapElasticValuesToOmniaValues directly, on a manager
 * built around a one-entry severity mapping.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models.ConfigurationModels.Elastic;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events;
using Xunit;

namespace ElasticAdapter.Tests
{
    public class OmniaEventManagerTests : IAsyncDisposable
    {
        private readonly TestHost host = new TestHost();
        private readonly RecordingErrorLog errorLog = new RecordingErrorLog();
        private readonly ScriptedRestClient restClient = new ScriptedRestClient();
        private readonly OmniaEventManager manager;

        public OmniaEventManagerTests()
        {
            host.Build();
            manager = new OmniaEventManager(host.Get<IElasticConfig>(), host.Get<IMapperResolver>(), restClient, errorLog);
        }

        private static EventInstance Fog()
        {
            var evt = TestHost.Fog();
            evt.OmniaEventType = 5;
            evt.OmniaEventSubType = 12;
            evt.Severity = 8;
            evt.Description = "Dense fog";
            evt.Source = "Elastic";
            return evt;
        }

        [Theory]
        [InlineData(-1, 8, "Elastic", "Type and subtype not valid")]
        [InlineData(5, -1, "Elastic", "Classification not valid")]
        [InlineData(5, 8, null, "Source not valid")]
        public async Task InvalidOmniaEventIsLoggedAndNotSent(int type, int severity, string source, string expected)
        {
            var evt = Fog();
            evt.OmniaEventType = type;
            // Each row breaks one check: type -1 fails the type check, Severity -1 fails the
            // classification check, and a null Source fails the source check.
            evt.Severity = severity;
            evt.Source = source;

            Assert.False((await manager.SendEvent(evt)).IsSent);

            Assert.Contains(expected, Assert.Single(errorLog.Messages));
            // Sends staying 0 shows that the checks run before the REST client is called; OnSend
            // is left null here, so reaching it would throw.
            Assert.Equal(0, restClient.Sends);
        }

        [Theory]
        [InlineData("validation", "not valid. Error on validation. Description is required")]
        [InlineData("unreachable", "Omnia server not reachable. Event alert-1 will send later")]
        [InlineData("errors", "OmniaEvent alert-1 not valid. Bad type - Bad place")]
        [InlineData("no code", "OmniaEvent alert-1 not valid. 500")]
        public async Task FailedSendIsLoggedByItsCause(string outcome, string expected)
        {
            // The manager is expected to catch what OnSend throws. A ValidationException is logged
            // with its text after Error on validation, and an HttpRequestException as an
            // unreachable server, with the note that the event will be sent later.
            restClient.OnSend = evt => outcome switch
            {
                "validation" => throw new ValidationException("Description is required"),
                "unreachable" => throw new HttpRequestException("Connection refused"),
                "errors" => new EventReport { EvtCode = "EVT1", Errors = new List<string> { "Bad type", "Bad place" } },
                _ => new EventReport { HttpStatus = 500 }
            };

            // A report with errors fails even though it carries a code, and its errors are joined
            // with " - ", as in Bad type - Bad place. A report with neither a code nor errors
            // fails with its HTTP status, here 500.
            var response = await manager.SendEvent(Fog());

            Assert.False(response.IsSent);
            Assert.Contains(expected, Assert.Single(errorLog.Messages));
        }

        [Theory]
        [InlineData("high", 0, false)]
        [InlineData("high", 1, true)]
        [InlineData("high", 11, false)]
        [InlineData("medium", 5, false)]
        public void SeverityMustBeMappedWithinOneToTen(string severity, int mapToValue, bool valid)
        {
            // Only high is mapped, so medium has no entry; the rows expect MapToValue 1 to pass
            // and 0 and 11 to fail.
            var config = new ElasticConfig { SeverityMapping = new List<SeverityMapperHelper> { new SeverityMapperHelper { AlertSeverity = "high", MapToValue = mapToValue } } };
            var severityManager = new OmniaEventManager(config, host.Get<IMapperResolver>(), restClient, errorLog);
            var evt = new EventInstance { ElasticSeverity = severity };

            // Record.Exception gives null when nothing is thrown, so a null ex means the mapping
            // succeeded.
            var ex = Record.Exception(() => severityManager.MapElasticValuesToOmniaValues(evt));

            Assert.Equal(valid, ex == null);
            // When the mapping fails, the exception must be a MappingException.
            Assert.True(valid || ex is MappingException);
        }

        public ValueTask DisposeAsync()
        {
            return host.DisposeAsync();
        }
    }
}
