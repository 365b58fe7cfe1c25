/*
 * Builds and runs the adapter for tests through Program.BuildApp, with command-line settings that
 * point it at a per-instance SQLite file, an MQTT broker and the Omnia server program. Their
 * loopback ports are picked when the host is constructed. Build creates the adapter without
 * starting it, which is enough for tests that only resolve services through Get and All.
 * StartBroker and StartOmnia are needed only when the adapter must publish or send for real, and
 * Published collects every message the broker sees. The assembly attribute turns off parallel test
 * runs, and DisposeAsync tears everything down and deletes the database file.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElasticAdapter.Tests
{
    /// <summary>
    /// The adapter as Program builds it from src/appsettings.json, with a temporary SQLite file,
    /// an in-process MQTT broker and the stand-in Omnia server, all on free loopback ports.
    /// </summary>
    public sealed class TestHost : IAsyncDisposable
    {
        /// <summary>
        /// A concurrent queue, because the broker's publish handler adds to it while the test reads
        /// it.
        /// </summary>
        public readonly ConcurrentQueue<(string Topic, byte[] Payload)> Published = new ConcurrentQueue<(string, byte[])>();
        /// <summary>
        /// FreePort lets the operating system choose an unused port and then releases it, so the
        /// number can be given to a server started later.
        /// </summary>
        public readonly string OmniaUrl = "http://127.0.0.1:" + FreePort();
        /// <summary>
        /// A new file name for each host keeps every test's database apart.
        /// </summary>
        private readonly string dbPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        private readonly int brokerPort = FreePort();
        private MqttServer broker;
        private WebApplication omnia;

        public WebApplication Adapter { get; private set; }

        public static int FreePort()
        {
            // Port 0 asks the operating system for any free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public WebApplication Build(params string[] settings)
        {
            // The caller's settings come after the defaults, so for a repeated key the caller's
            // value wins. Urls on port 0 lets the adapter bind any free port, TopicsForDENMdata:1
            // adds rsum/second beside the configured topic, the sync service is turned off, and
            // the error-log timer's due time is set to one hour.
            Adapter = Program.BuildApp(new[]
            {
                "--Urls=http://127.0.0.1:0",
                "--ConnectionStrings:ElasticAdapter=Data Source=" + dbPath,
                "--OmniaServerGateway:BaseUrl=" + OmniaUrl,
                "--ElasticAdapter.STS:BrokerPort=" + brokerPort,
                "--ElasticAdapter.STS:TopicsForDENMdata:1=rsum/second",
                "--ElasticAdapter.SyncService:Enabled=false",
                "--ElasticAdapter.LogErrorMessageService:Timer:DueTime=01:00:00"
            }.Concat(settings).ToArray());
            return Adapter;
        }

        public async Task StartBroker()
        {
            // The broker listens only on loopback, on the port the adapter is given in Build.
            var options = new MqttServerOptionsBuilder().WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(brokerPort).Build();
            broker = new MqttServerFactory().CreateMqttServer(options);
            broker.InterceptingPublishAsync += e =>
            {
                // ToArray copies the payload into an array that the tests can index and measure.
                Published.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
            await broker.StartAsync();
        }

        public async Task StartOmnia()
        {
            // The server listens on the same URL that the adapter gets as
            // OmniaServerGateway:BaseUrl.
            omnia = OmniaServer.Program.BuildApp(new[] { "--urls=" + OmniaUrl });
            await omnia.StartAsync();
        }

        public T Get<T>()
        {
            // Adapter is null until Build runs, so Build must come first.
            return Adapter.Services.GetRequiredService<T>();
        }

        public List<T> All<T>() where T : class, IPersistenceEntity
        {
            // This reads through the adapter's own repository, so it sees what the adapter wrote
            // to this host's SQLite file.
            return Get<IRepository<T>>().GetAll().ToList();
        }

        /// <summary>
        /// DESIGN's Fog alert, active from an hour ago to an hour from now.
        /// </summary>
        public static EventMessage Alert(string id = "alert-1")
        {
            // The times are relative to now, so the alert is active when posted; its single
            // parameter is the one AlertJobTests expects to find stored.
            return new EventMessage
            {
                id = id, type = "Alert", category = "Weather", subcategory = "Fog", severity = "high",
                title = "Fog", description = "Dense fog near exit 12", source = "Elastic",
                startTime = DateTime.UtcNow.AddHours(-1).ToString("o"), endTime = DateTime.UtcNow.AddHours(1).ToString("o"),
                lat = 45.46, lon = 9.19, parameters = new Dictionary<string, string> { ["visibility"] = "50m" }
            };
        }

        /// <summary>
        /// A stored Fog event with its DENM values, from an hour ago for durationHours.
        /// </summary>
        public static EventInstance Fog(double durationHours = 2)
        {
            var start = DateTime.UtcNow.AddHours(-1);
            // X is longitude and Y is latitude, matching Alert's lon and lat; with the default 2
            // hours the event ends an hour from now.
            return new EventInstance
            {
                EventInstanceID = "alert-1", StartTime = start.ToString("o"), EndTime = start.AddHours(durationHours).ToString("o"),
                X = 9.19, Y = 45.46, DenmEventType = 18, DenmEventSubType = 1, Status = 'A'
            };
        }

        /// <summary>
        /// Waits up to 15 seconds for a timed job to bring the condition about.
        /// </summary>
        public static async Task Eventually(Func<bool> condition)
        {
            // 150 tries 100 ms apart give the 15 seconds; the condition is checked once more after
            // the loop, so a timeout fails the test.
            for (int i = 0; i < 150 && !condition(); i++)
            {
                await Task.Delay(100);
            }

            Assert.True(condition());
        }

        public async ValueTask DisposeAsync()
        {
            // Each part is disposed only if it was created, so a host that was only built, or
            // never built, still disposes without error.
            if (Adapter != null)
            {
                await Adapter.DisposeAsync();
            }

            if (omnia != null)
            {
                await omnia.DisposeAsync();
            }

            broker?.Dispose();
            // Pooled SQLite connections can keep the file open, so the pools are cleared before
            // the delete; File.Delete does nothing if the file was never created.
            SqliteConnection.ClearAllPools();
            File.Delete(dbPath);
        }
    }
}
