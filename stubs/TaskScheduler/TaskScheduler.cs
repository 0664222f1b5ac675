// Stands in for the Windows Task Scheduler service (Microsoft.Win32.TaskScheduler). Each task is a
// line-based text file in the folder named by MIGRATOR_TASKS_DIR (default: <temp>/tasks), one file per
// task path; the schtasks.exe script beside this file runs a task's actions from that file.
// File lines: path=, description=, author=, date= (round-trip "o"), trigger=<start "o">|<interval "c">,
// action=<program>|<arguments>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask() => new TaskDefinition();

        // null when no task is registered under that path.
        public Task GetTask(string taskPath)
        {
            var file = TaskFolder.FileOf(taskPath);
            return File.Exists(file) ? new Task { Definition = TaskFolder.Load(file) } : null;
        }

        /// <summary>
        /// Disposing does nothing in this stub, while the library's TaskService releases its
        /// connection to the Task Scheduler service.
        /// </summary>
        public void Dispose() { }
    }

    public class TaskFolder
    {
        internal TaskFolder() { }

        // Registering under an existing path replaces that task.
        public void RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            // This stub returns nothing and only writes a file; the library's
            // RegisterTaskDefinition registers the task with the Task Scheduler service and
            // returns the registered Task.
            var d = definition;
            var s = new StringBuilder();
            s.Append("path=").Append(Line(path)).Append('\n');
            s.Append("description=").Append(Line(d.RegistrationInfo.Description)).Append('\n');
            s.Append("author=").Append(Line(d.RegistrationInfo.Author)).Append('\n');
            s.Append("date=").Append(d.RegistrationInfo.Date.ToString("o")).Append('\n');
            foreach (var t in d.Triggers)
                s.Append("trigger=").Append(t.StartBoundary.ToString("o")).Append('|')
                 .Append(t.Repetition.Interval.ToString("c")).Append('\n');
            foreach (var a in d.Actions)
                s.Append("action=").Append(Line(a.Path)).Append('|').Append(Line(a.Arguments)).Append('\n');
            File.WriteAllText(FileOf(path), s.ToString());
        }

        public void DeleteTask(string path, bool exceptionOnNotExists)
        {
            var file = FileOf(path);
            if (File.Exists(file)) File.Delete(file);
            else if (exceptionOnNotExists) throw new FileNotFoundException("The task does not exist: " + path);
        }

        static string Line(string s) => (s ?? "").Replace('\r', ' ').Replace('\n', ' ');

        // Keeps letters, digits and '-'; every other character becomes _XXXX (its hex code), so
        // different paths never share a file.
        internal static string FileOf(string path)
        {
            var dir = Environment.GetEnvironmentVariable("MIGRATOR_TASKS_DIR");
            if (string.IsNullOrEmpty(dir)) dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tasks");
            Directory.CreateDirectory(dir);
            var name = new StringBuilder();
            foreach (var c in path)
                if (c < 128 && (char.IsLetterOrDigit(c) || c == '-')) name.Append(c);
                else name.Append('_').Append(((int)c).ToString("X4"));
            return System.IO.Path.Combine(dir, name + ".task");
        }

        internal static TaskDefinition Load(string file)
        {
            var d = new TaskDefinition();
            foreach (var line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('='), bar = line.IndexOf('|');
                if (eq < 0) continue;
                string key = line.Substring(0, eq), value = line.Substring(eq + 1);
                string left = bar < 0 ? value : line.Substring(eq + 1, bar - eq - 1), right = bar < 0 ? "" : line.Substring(bar + 1);
                if (key == "description") d.RegistrationInfo.Description = value;
                else if (key == "author") d.RegistrationInfo.Author = value;
                else if (key == "date") d.RegistrationInfo.Date = Date(value);
                else if (key == "trigger")
                {
                    var t = new TimeTrigger { StartBoundary = Date(left) };
                    t.Repetition.Interval = TimeSpan.ParseExact(right, "c", CultureInfo.InvariantCulture);
                    d.Triggers.Add(t);
                }
                else if (key == "action") d.Actions.Add(new ExecAction(left, right));
            }
            return d;
        }

        static DateTime Date(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    public class Task
    {
        internal Task() { }
        public TaskDefinition Definition { get; internal set; }
    }

    public class TaskDefinition
    {
        internal TaskDefinition() { }
        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();
        public TaskSettings Settings { get; } = new TaskSettings();
        public TriggerCollection Triggers { get; } = new TriggerCollection();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class TaskRegistrationInfo
    {
        public string Description { get; set; }
        public string Author { get; set; }
        public DateTime Date { get; set; }
    }

    // Kept in memory only: nothing reads these back.
    public class TaskSettings
    {
        public bool DisallowStartIfOnBatteries { get; set; }
        public int RestartCount { get; set; }
        public bool RunOnlyIfNetworkAvailable { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public bool StartWhenAvailable { get; set; }
    }

    public class TriggerCollection : List<Trigger> { }

    public abstract class Trigger
    {
        public RepetitionPattern Repetition { get; } = new RepetitionPattern();
        public DateTime StartBoundary { get; set; } = DateTime.Now;
    }

    public class TimeTrigger : Trigger { }

    public class RepetitionPattern
    {
        public TimeSpan Interval { get; set; }
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments)
        {
            Path = path;
            Arguments = arguments;
        }

        /// <summary>
        /// Path and Arguments are internal and fixed at construction here, whereas the library's
        /// ExecAction exposes them as public settable properties.
        /// </summary>
        internal string Path { get; }
        internal string Arguments { get; }
    }
}
