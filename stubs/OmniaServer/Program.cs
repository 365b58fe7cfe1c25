// Stand-in Omnia server for this project: a plain web program that keeps events in memory.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using OmniaServer.DataLayer.V4.Events;

namespace OmniaServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            BuildApp(args).Run();
        }

        public static WebApplication BuildApp(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var events = new ConcurrentDictionary<string, Event>();
            var lastNumber = 0;

            app.MapPost("/events", (Event evt) =>
            {
                if (string.IsNullOrWhiteSpace(evt.Description))
                {
                    return Results.Text("Description is required", statusCode: StatusCodes.Status400BadRequest);
                }

                var code = "EVT" + Interlocked.Increment(ref lastNumber);
                events[code] = evt;
                return Results.Ok(new EventReport { EvtCode = code, EvtTitle = evt.Title });
            });

            app.MapGet("/events/{code}", (string code) =>
                events.TryGetValue(code, out var evt) ? new List<Event> { evt } : new List<Event>());

            app.MapPost("/events/{code}/close", (string code) =>
            {
                if (!events.TryGetValue(code, out var evt))
                {
                    return Results.NotFound();
                }

                evt.Status = new EventStatus { Id = "C" };
                return Results.Ok();
            });

            return app;
        }
    }
}
