// Stands in for Google's Tasks API client (Google.Apis.Tasks.v1): tasklists.list and tasks.list, served from
// <GOOGLE_STUB_ROOT>/<access token>/tasklists.json and tasks-<tasklistId>.json.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Google.Apis.Services;
using Google.Apis.Stubs;
using Newtonsoft.Json;

namespace Google.Apis.Tasks.v1
{
    public class TasksService
    {
        public TasksService() : this(new BaseClientService.Initializer()) { }

        public TasksService(BaseClientService.Initializer initializer)
        {
            string token = StubStore.TokenOf(initializer);
            Tasklists = new TasklistsResource(token);
            Tasks = new TasksResource(token);
        }

        public static class Scope
        {
            public const string Tasks = "https://www.googleapis.com/auth/tasks";
        }

        public virtual TasklistsResource Tasklists { get; private set; }
        public virtual TasksResource Tasks { get; private set; }

        internal static IList<Data.TaskList> Lists(string dir)
        {
            var stored = StubStore.Read<Data.TaskLists>(dir, "tasklists.json");
            return stored == null || stored.Items == null ? new List<Data.TaskList>() : stored.Items;
        }
    }

    public class TasklistsResource
    {
        private readonly string serviceToken;

        internal TasklistsResource(string serviceToken) { this.serviceToken = serviceToken; }

        public virtual ListRequest List() { return new ListRequest(serviceToken); }

        public class ListRequest
        {
            private readonly string serviceToken;

            internal ListRequest(string serviceToken) { this.serviceToken = serviceToken; }

            public virtual string OauthToken { get; set; }
            public virtual int? MaxResults { get; set; }

            public Data.TaskLists Execute()
            {
                string dir = StubStore.Account("tasks", OauthToken, serviceToken);
                return new Data.TaskLists { Items = StubStore.List(TasksService.Lists(dir).Take(MaxResults ?? 1000)) };
            }
        }
    }

    public class TasksResource
    {
        private readonly string serviceToken;

        internal TasksResource(string serviceToken) { this.serviceToken = serviceToken; }

        public virtual ListRequest List(string tasklist) { return new ListRequest(serviceToken, tasklist); }

        public class ListRequest
        {
            private readonly string serviceToken, tasklist;

            internal ListRequest(string serviceToken, string tasklist)
            {
                this.serviceToken = serviceToken;
                this.tasklist = tasklist;
            }

            public virtual string OauthToken { get; set; }

            // Google's defaults apply: no deleted or hidden tasks, at most 20 on the (first) page.
            public Data.Tasks Execute()
            {
                string dir = StubStore.Account("tasks", OauthToken, serviceToken);
                if (string.IsNullOrEmpty(tasklist) || !TasksService.Lists(dir).Any(l => l.Id == tasklist))
                    throw StubStore.Fail("tasks", HttpStatusCode.NotFound, "Task list not found.");
                var stored = StubStore.Read<Data.Tasks>(dir, "tasks-" + tasklist + ".json");
                IEnumerable<Data.Task> items = stored == null || stored.Items == null ? new List<Data.Task>() : stored.Items;
                return new Data.Tasks { Items = StubStore.List(items.Where(t => t.Deleted != true && t.Hidden != true).Take(20)) };
            }
        }
    }
}

namespace Google.Apis.Tasks.v1.Data
{
    public class TaskLists
    {
        [JsonProperty("items")] public virtual IList<TaskList> Items { get; set; }
    }

    public class TaskList
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
    }

    /// <summary>
    /// Unlike the Google client's Tasks, this has no NextPageToken, so a caller never learns that
    /// there are tasks beyond the first 20.
    /// </summary>
    public class Tasks
    {
        [JsonProperty("items")] public virtual IList<Task> Items { get; set; }
    }

    public class Task
    {
        [JsonProperty("title")] public virtual string Title { get; set; }
        [JsonProperty("notes")] public virtual string Notes { get; set; }
        [JsonProperty("due")] public virtual string Due { get; set; }

        // Read only by the stand-in's filters.
        [JsonProperty("deleted")] internal bool? Deleted { get; set; }
        /// <summary>
        /// Deleted and Hidden are internal in this stub, so callers can neither read nor set them,
        /// whereas the Google client exposes both as public properties.
        /// </summary>
        [JsonProperty("hidden")] internal bool? Hidden { get; set; }
    }
}
