// Small replacement of the outside library OmniaServer.DataLayer.V4.Events (the Omnia event), written for this project.
using System;
using System.Collections.Generic;

namespace OmniaServer.DataLayer.V4.Events
{
    public class Event
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public EventCategory Category { get; set; }
        public EventClassification Classification { get; set; }
        public EventDateTime StartTime { get; set; }
        public EventDateTime EndTime { get; set; }
        public EventStatus Status { get; set; }
        public string Source { get; set; }
        public EventLocation Location { get; set; }
    }

    public class EventCategory
    {
        public EventCategoryType Type { get; set; }
        public EventCategorySubtype Subtype { get; set; }
    }

    public class EventCategoryType
    {
        public int Id { get; set; }
    }

    public class EventCategorySubtype
    {
        public int Id { get; set; }
    }

    public class EventClassification
    {
        public string Id { get; set; }
    }

    public class EventDateTime
    {
        public DateTime? Value { get; set; }
    }

    public class EventStatus
    {
        public string Id { get; set; }
    }

    public class EventLocation
    {
        public string type { get; set; }
        public EventGeometry geometry { get; set; }
    }

    public class EventGeometry
    {
        public List<double> coordinates { get; set; }
    }
}
