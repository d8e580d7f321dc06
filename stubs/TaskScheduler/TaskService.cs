// A stand-in for the Windows Task Scheduler, which this machine lacks. Each registered task is kept
// as a plain text file named after it in the folder Tasks under LocalApplicationData; no task is run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        internal static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tasks");

        public IEnumerable<Task> AllTasks => Directory.Exists(Folder)
            ? Directory.GetFiles(Folder).Select(f => new Task {Name = Path.GetFileName(f)})
            : Enumerable.Empty<Task>();

        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask() => new TaskDefinition();

        /// <summary>
        /// Dispose does nothing here, whereas the library's TaskService releases its connection to
        /// the Task Scheduler service.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Task
    {
        public string Name { get; internal set; }
    }

    public class TaskFolder
    {
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            Directory.CreateDirectory(TaskService.Folder);
            File.WriteAllLines(Path.Combine(TaskService.Folder, path),
                new[] {definition.RegistrationInfo.Description}
                    .Concat(definition.Triggers.Select(t => t.ToString()))
                    .Concat(definition.Actions.Select(a => a.ToString())));
            return new Task {Name = path};
        }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public List<DailyTrigger> Triggers { get; } = new List<DailyTrigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class DailyTrigger
    {
        public DateTime StartBoundary { get; set; }
        /// <summary>
        /// This defaults to 0 here, whereas the library's DailyTrigger defaults to an interval of 1
        /// day.
        /// </summary>
        public short DaysInterval { get; set; }
        public RepetitionPattern Repetition { get; set; }

        public override string ToString() =>
            $"Daily from {StartBoundary:s} every {DaysInterval} days, repeating every {Repetition}";
    }

    public class RepetitionPattern
    {
        private readonly TimeSpan interval, duration;

        public RepetitionPattern(TimeSpan interval, TimeSpan duration)
        {
            this.interval = interval;
            this.duration = duration;
        }

        public override string ToString() => $"{interval} for {duration}";
    }

    public class ExecAction
    {
        private readonly string path;

        public ExecAction(string path) => this.path = path;

        public override string ToString() => $"Run {path}";
    }
}
