// Small replacement of the outside library Braroro.Elvovia.TC.Omnia.OmniaServerGateway (the Omnia REST client), written for this project.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using OmniaServer.DataLayer.V4.Events;

namespace Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events
{
    public interface IEventRestClient
    {
        EventReport Send(Event evt);

        List<Event> Get(string eventCode);
    }

    public class EventReport
    {
        public List<string> Errors { get; set; } = new List<string>();
        public string EvtCode { get; set; }
        public string EvtTitle { get; set; }
        public int HttpStatus { get; set; }
    }

    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Synchronous JSON client of the Omnia server's events resource.
    /// </summary>
    public class EventRestClient : IEventRestClient
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly HttpClient httpClient = new HttpClient();
        private readonly string baseUrl;

        public EventRestClient(string baseUrl)
        {
            this.baseUrl = baseUrl.TrimEnd('/');
        }

        public EventReport Send(Event evt)
        {
            var content = new StringContent(JsonSerializer.Serialize(evt, JsonOptions), Encoding.UTF8, "application/json");
            using var response = httpClient.PostAsync(baseUrl + "/events", content).GetAwaiter().GetResult();
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                throw new ValidationException(text);
            }

            response.EnsureSuccessStatusCode();
            var report = JsonSerializer.Deserialize<EventReport>(text, JsonOptions);
            report.HttpStatus = (int)response.StatusCode;
            return report;
        }

        public List<Event> Get(string eventCode)
        {
            using var response = httpClient.GetAsync(baseUrl + "/events/" + Uri.EscapeDataString(eventCode)).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return JsonSerializer.Deserialize<List<Event>>(text, JsonOptions);
        }
    }
}
