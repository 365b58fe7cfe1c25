/*
 * Tests DenmEventManager.SendEvent on its own. The manager takes its configuration and mappers
 * from the built but unstarted adapter, and it gets a RecordingErrorLog and a RecordingBroker in
 * place of the real ones. Each test can therefore read the logged messages and the exact topics
 * and bytes handed to the broker. Field values are checked by reading bit ranges of the encoded
 * payload with Bits. xUnit creates a new instance for each test and disposes it afterwards, so
 * every test gets its own host.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;
using Xunit;

namespace ElasticAdapter.Tests
{
    public class DenmEventManagerTests : IAsyncDisposable
    {
        private readonly TestHost host = new TestHost();
        private readonly RecordingErrorLog errorLog = new RecordingErrorLog();
        private readonly RecordingBroker broker = new RecordingBroker();
        private readonly DenmEventManager manager;

        public DenmEventManagerTests()
        {
            // Build must run before Get, which reads services from the built adapter; the app is
            // never started, so no broker or server is needed.
            host.Build();
            manager = new DenmEventManager(host.Get<IElasticConfig>(), host.Get<IMapperResolver>(), errorLog, broker, host.Get<IRSUMConfig>());
        }

        /// <summary>
        /// Reads count bits starting at bit offset, most significant first.
        /// </summary>
        private static long Bits(byte[] data, int offset, int count)
        {
            long value = 0;
            for (int bit = offset; bit < offset + count; bit++)
            {
                // bit / 8 picks the byte and 7 - bit % 8 picks the position inside it, counting
                // from the top. For bit 189 that is byte 23, shifted by 2.
                value = (value << 1) | (long)((data[bit / 8] >> (7 - bit % 8)) & 1);
            }

            return value;
        }

        [Theory]
        [InlineData(" ", 2, "EventId is null or empty")]
        [InlineData("alert-1", 0, "ValidityDuration not valid: 0")]
        [InlineData("alert-1", 25, "ValidityDuration not valid: 90000")]
        public async Task InvalidDenmValuesAreLoggedAndNotSent(string id, double durationHours, string expected)
        {
            // Fog starts an hour ago and lasts durationHours. As the expected messages show, 0 and
            // 25 hours give 0 and 90000 seconds, and both are rejected, while the default of 2
            // hours passes in the other tests.
            var evt = TestHost.Fog(durationHours);
            evt.EventInstanceID = id;

            // A false result, a single logged message and an empty broker together show that
            // validation stops before any publish.
            Assert.False(await manager.SendEvent(evt));

            Assert.Contains(expected, Assert.Single(errorLog.Messages));
            Assert.Empty(broker.Sent);
        }

        [Theory]
        [InlineData(-90, -180, -900000000, -1800000000)]
        [InlineData(95, 180.5, 900000001, 1800000001)]
        [InlineData(double.NaN, double.NaN, 900000001, 1800000001)]
        public async Task CoordinatesAreConvertedOrFallBackToUnavailable(double lat, double lon, long expectedLat, long expectedLon)
        {
            var evt = TestHost.Fog();
            // Y is latitude and X is longitude.
            evt.Y = lat;
            evt.X = lon;

            Assert.True(await manager.SendEvent(evt));

            var data = broker.Sent[0].Data;
            // latitude at bit 189 (31 bits from -900000000), longitude after it (32 bits from -1800000000)
            Assert.Equal(expectedLat, Bits(data, 189, 31) - 900000000);
            // Subtracting the offset turns the raw field back into the signed value. -90 degrees
            // is stored as 0 and read back as -900000000, which is degrees times ten million. The
            // out-of-range values 95 and 180.5, and NaN, are expected at 900000001 and 1800000001,
            // the values the test name calls unavailable.
            Assert.Equal(expectedLon, Bits(data, 220, 32) - 1800000000);
        }

        [Theory]
        [InlineData(18, 1, 18, 1)]
        [InlineData(300, 1, 0, 0)]
        public async Task CauseCodeOutOfRangeFallsBackToZero(int type, int subType, long expectedCause, long expectedSubCause)
        {
            var evt = TestHost.Fog();
            evt.DenmEventType = type;
            evt.DenmEventSubType = subType;

            Assert.True(await manager.SendEvent(evt));

            var data = broker.Sent[0].Data;
            Assert.Equal(45, data.Length);
            // These bits follow the three quality bits that end at 342. 300 does not fit an 8-bit
            // field, which holds at most 255, so cause and subcause are expected to fall back to 0
            // together.
            Assert.Equal(expectedCause, Bits(data, 343, 8));
            Assert.Equal(expectedSubCause, Bits(data, 351, 8));
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("rsum/denm", false)]
        public async Task ResultHoldsOnlyWhenEveryTopicAccepts(string rejectedTopic, bool expected)
        {
            // Null never matches a topic, so every send is accepted; naming rsum/denm makes only
            // that publish fail.
            broker.RejectedTopic = rejectedTopic;

            Assert.Equal(expected, await manager.SendEvent(TestHost.Fog()));

            // Both topics are still tried, in configured order, after the first is rejected, so
            // the result only reports the failure and does not stop the sending early.
            Assert.Equal(new List<string> { "rsum/denm", "rsum/second" }, broker.Sent.ConvertAll(x => x.Topic));
        }

        public ValueTask DisposeAsync()
        {
            return host.DisposeAsync();
        }
    }
}
