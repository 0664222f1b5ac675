// Stands in for Google's Calendar API client (Google.Apis.Calendar.v3): events.list of the "primary" calendar,
// served from <GOOGLE_STUB_ROOT>/<access token>/events.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Stubs;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        public CalendarService() : this(new BaseClientService.Initializer()) { }

        public CalendarService(BaseClientService.Initializer initializer)
        {
            Events = new EventsResource(StubStore.TokenOf(initializer));
        }

        public static class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
        }

        public virtual EventsResource Events { get; private set; }
    }

    public class EventsResource
    {
        private readonly string serviceToken;

        internal EventsResource(string serviceToken) { this.serviceToken = serviceToken; }

        /// <summary>
        /// Here calendarId is ignored, so every id lists the same stored events, unlike the Google
        /// client, which requests the calendar that id names.
        /// </summary>
        public virtual ListRequest List(string calendarId) { return new ListRequest(serviceToken); }

        public class ListRequest
        {
            private readonly string serviceToken;

            internal ListRequest(string serviceToken) { this.serviceToken = serviceToken; }

            public enum OrderByEnum { StartTime }

            public virtual string OauthToken { get; set; }
            public virtual DateTime? TimeMin { get; set; }
            public virtual bool? ShowDeleted { get; set; }
            public virtual bool? SingleEvents { get; set; }
            public virtual int? MaxResults { get; set; }
            public virtual OrderByEnum? OrderBy { get; set; }

            public Data.Events Execute()
            {
                string dir = StubStore.Account("calendar", OauthToken, serviceToken);
                var stored = StubStore.Read<Data.Events>(dir, "events.json");
                if (OrderBy == OrderByEnum.StartTime && SingleEvents != true)
                    throw StubStore.Fail("calendar", HttpStatusCode.BadRequest, "The requested ordering is not available for the particular query.");

                IEnumerable<Event> items = stored == null || stored.Items == null ? new List<Event>() : stored.Items;
                // singleEvents: instances of recurring events instead of the recurring events themselves
                items = items.Where(e => SingleEvents == true ? e.Recurrence == null : e.RecurringEventId == null);
                if (ShowDeleted != true)
                    items = items.Where(e => e.Status != "cancelled");
                if (TimeMin.HasValue)
                    items = items.Where(e => Utc(e.End ?? e.Start) > TimeMin.Value.ToUniversalTime());
                if (OrderBy == OrderByEnum.StartTime)
                    items = items.OrderBy(e => Utc(e.Start));
                return new Data.Events { Items = StubStore.List(items.Take(MaxResults ?? 250)) };
            }

            private static DateTime Utc(EventDateTime when)
            {
                if (when != null && when.DateTime.HasValue)
                    return when.DateTime.Value.ToUniversalTime();
                if (when != null && !string.IsNullOrEmpty(when.Date))
                    return DateTime.ParseExact(when.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToUniversalTime();
                return DateTime.MinValue;
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    /// <summary>
    /// Unlike the Google client's Events, this has no NextPageToken, so a caller cannot learn that
    /// events beyond MaxResults exist.
    /// </summary>
    public class Events
    {
        [JsonProperty("items")] public virtual IList<Event> Items { get; set; }
    }

    public class Event
    {
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("location")] public virtual string Location { get; set; }
        [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
        [JsonProperty("end")] public virtual EventDateTime End { get; set; }
        // Google always sends "reminders" (at least {"useDefault": true}).
        [JsonProperty("reminders")] public virtual RemindersData Reminders { get; set; } = new RemindersData();

        // Read only by the stand-in's filters.
        [JsonProperty("status")] internal string Status { get; set; }
        /// <summary>
        /// Recurrence and RecurringEventId are internal in this stub, so callers can neither read
        /// nor set them, whereas the Google client exposes both as public properties.
        /// </summary>
        [JsonProperty("recurrence")] internal IList<string> Recurrence { get; set; }
        [JsonProperty("recurringEventId")] internal string RecurringEventId { get; set; }

        public class RemindersData
        {
            [JsonProperty("overrides")] public virtual IList<EventReminder> Overrides { get; set; }
        }
    }

    public class EventDateTime
    {
        [JsonProperty("date")] public virtual string Date { get; set; }
        [JsonProperty("dateTime")] public virtual DateTime? DateTime { get; set; }
    }

    public class EventReminder
    {
        [JsonProperty("minutes")] public virtual int? Minutes { get; set; }
    }
}
