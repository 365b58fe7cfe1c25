/*
 * Starts a web host that takes Elastic alerts on POST /events and hands each one to the event
 * manager, while two timed background services sync events and purge the error log. Configuration
 * classes are bound and checked first. Every service is registered as a singleton, so the
 * managers, the repositories and the MQTT client live for the whole process.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Config;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Data;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Interop.Mapping;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models.ConfigurationModels.Elastic;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Services;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter
{
    public class Program
    {
        public static void Main(string[] args)
        {
            BuildApp(args).Run();
        }

        /// <summary>
        /// Binds the configuration, registers the managers and the timed services, and maps
        /// POST /events. Throws the config's own exception when a validable config is not valid.
        /// </summary>
        public static WebApplication BuildApp(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var configuration = builder.Configuration;
            var services = builder.Services;

            // Must run before any context is built; a missing connection string leaves the static
            // value null.
            ElasticAdapterDbContext.ConnectionString = configuration.GetConnectionString("ElasticAdapter");

            services.AddSingleton<IElasticConfig>(Bind<ElasticConfig>(configuration));
            services.AddSingleton<IRSUMConfig>(Bind<RSUMConfig>(configuration));
            services.AddSingleton<ISyncServiceConfig>(Bind<SyncServiceConfig>(configuration));
            services.AddSingleton<ILogErrorMessageServiceConfig>(Bind<LogErrorMessageServiceConfig>(configuration));

            services.AddSingleton<IMapperResolver, ElasticAdapterMapper>();
            services.AddSingleton<IDbContextFactory<ElasticAdapterDbContext>, DbContextFactory>();
            // Open generic: one singleton Repository<T> per entity type, which works because each
            // call opens and disposes its own context.
            services.AddSingleton(typeof(IRepository<>), typeof(Repository<>));
            // The base URL is read once here; a missing key passes null to the client.
            services.AddSingleton<IEventRestClient>(new EventRestClient(configuration["OmniaServerGateway:BaseUrl"]));
            services.AddSingleton<IDenmEventBroker, DenmEventBroker>();
            services.AddSingleton<ILogErrorMessageManager, LogErrorMessageManager>();
            services.AddSingleton<IOmniaEventManager, OmniaEventManager>();
            services.AddSingleton<IDenmEventManager, DenmEventManager>();
            services.AddSingleton<IEventInstanceManager, EventInstanceManager>();
            services.AddHostedService<SyncService>();
            services.AddHostedService<LogErrorMessageService>();

            var app = builder.Build();
            // The schema is created once here, so a request and the first sync can't race to create it.
            app.Services.GetRequiredService<IDbContextFactory<ElasticAdapterDbContext>>().GetDbContext().Dispose();
            app.MapPost("/events", async (HttpRequest request, IEventInstanceManager eventInstanceManager) =>
            {
                using var reader = new StreamReader(request.Body);
                var json = await reader.ReadToEndAsync();
                // System.Text.Json matches property names case-sensitively by default. A body that
                // is malformed or empty throws JsonException, and a body of literal null gives a
                // null message, so the next line throws.
                var eventMessage = JsonSerializer.Deserialize<EventMessage>(json);
                eventMessage.JsonMessage = json;
                await eventInstanceManager.ReceiveEvent(eventMessage);
                // Ok is sent only after ReceiveEvent finishes; an exception there propagates and
                // fails the request instead.
                return Results.Ok();
            });

            return app;
        }

        private static T Bind<T>(IConfiguration configuration) where T : new()
        {
            // The config class must carry ConfigSection; without it GetCustomAttribute returns
            // null and reading Name throws.
            var sectionName = typeof(T).GetCustomAttribute<ConfigSectionAttribute>().Name;
            // Get<T> returns null when the section is absent, so a missing section still yields a
            // default instance, which is then checked like any other.
            var config = configuration.GetSection(sectionName).Get<T>() ?? new T();
            if (config is IsValidable validable && !validable.IsValid(out Exception ex))
            {
                throw ex;
            }

            return config;
        }
    }
}
