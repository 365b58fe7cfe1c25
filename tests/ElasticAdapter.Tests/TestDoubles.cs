/*
 * Hand-written doubles for the adapter's error log, its DENM broker and the Omnia REST client,
 * used by the manager tests in place of the wired services. Each double keeps what it receives in
 * public fields, and tests read these after the call. The broker lets a test choose its result
 * through RejectedTopic, and the REST client through OnSend.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Managers;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.Models;
using Braroro.Elvovia.TC.Omnia.ElasticAdapter.PubSub;
using Braroro.Elvovia.TC.Omnia.OmniaServerGateway.Events;
using OmniaServer.DataLayer.V4.Events;

namespace ElasticAdapter.Tests
{
    public class RecordingErrorLog : ILogErrorMessageManager
    {
        public readonly List<string> Messages = new List<string>();

        public Task AddErrorMessage(string json, string errorMessage)
        {
            // Only the message text is kept; the JSON is dropped.
            Messages.Add(errorMessage);
            return Task.CompletedTask;
        }

        public Task AddErrorMessage(EventInstance eventInstance, string errorMessage)
        {
            // The cast picks the string overload, since a bare null would match both overloads.
            // The instance is dropped, so tests see only the text.
            return AddErrorMessage((string)null, errorMessage);
        }

        public Task DeleteExpiredErrorMessages()
        {
            return Task.CompletedTask;
        }
    }

    public class RecordingBroker : IDenmEventBroker
    {
        public readonly List<(string Topic, byte[] Data)> Sent = new List<(string, byte[])>();
        public string RejectedTopic;

        public bool Send(string topic, byte[] data)
        {
            // Every call is recorded in call order, whether it is rejected or not.
            Sent.Add((topic, data));
            // While RejectedTopic is null, any topic is accepted.
            return topic != RejectedTopic;
        }
    }

    public class ScriptedRestClient : IEventRestClient
    {
        public Func<Event, EventReport> OnSend;
        public int Sends;

        public EventReport Send(Event evt)
        {
            // The call is counted before OnSend runs, so a send that throws still counts; any test
            // that reaches a send must set OnSend.
            Sends++;
            return OnSend(evt);
        }

        public List<Event> Get(string eventCode)
        {
            // This always returns an empty list, whatever the code.
            return new List<Event>();
        }
    }
}
