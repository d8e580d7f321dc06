/*
 * Checks a list of websites with HTTP HEAD requests and logs the status of each. Every run first
 * makes sure a Windows scheduled task exists that reruns this executable through the day. It then
 * reads URLs from a .config file beside the assembly and sends all requests concurrently. After
 * waiting for them, it logs one line per URL to a .log file with the same base name. A request
 * that throws is logged as an error and recorded as 500.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using log4net;
using Microsoft.Win32.TaskScheduler;
using Nito.AsyncEx.Synchronous;
using Task = System.Threading.Tasks.Task;

namespace KeepWebsitesAlive
{
    internal static class Program
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Program));

        [STAThread]
        public static void Main()
        {
            CreateScheduledTask();

            // The assignment replaces the enabled protocol set, so older protocols are not
            // offered.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; // force to use TLS 1.2

            // For example, C:\app\Site.exe gives C:\app\Site.config for the URL list and
            // C:\app\Site.log for the log.
            string configPath = Path.ChangeExtension(GetAssemblyFullPath(), "config");
            LoggerConfiguration.Configure(Path.ChangeExtension(configPath, ".log"));

            // Blocks until every request finishes; results follow file order because Task.WhenAll
            // keeps input order.
            foreach (StatusResult result in CheckAllAsync(GetRequestUris(configPath)).WaitAndUnwrapException())
                Logger.Info(result.ToString());
        }

        private static Task<StatusResult[]> CheckAllAsync(IEnumerable<string> requestUris)
            => Task.WhenAll(requestUris.Select(RequestHttpHeaderAsync));

        private static void CreateScheduledTask()
        {
            using (var taskService = new TaskService())
            {
                // Only the name is matched, so an existing task is left unchanged even if its
                // settings differ.
                bool exists = taskService.AllTasks.Any(t => t.Name == "KeepWebsitesAlive");
                if (exists) return;

                TaskDefinition taskDefinition = taskService.NewTask();
                taskDefinition.RegistrationInfo.Description = "Keep websites alive by sending a HEAD request";

                // A past start date makes the trigger active at once; it repeats every 5 minutes
                // for 23h59m each day.
                taskDefinition.Triggers.Add(new DailyTrigger
                {
                    StartBoundary = new DateTime(2000, 1, 1),
                    DaysInterval = 1,
                    Repetition = new RepetitionPattern(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(23 * 60 + 59))
                });

                taskDefinition.Actions.Add(new ExecAction(Path.ChangeExtension(GetAssemblyFullPath(), "exe")));

                taskService.RootFolder.RegisterTaskDefinition("KeepWebsitesAlive", taskDefinition);
            }
        }

        private static string GetAssemblyFullPath()
        {
            // CodeBase is a file URI, so its path is unescaped (for example %20 to a space) to get
            // a normal file path.
            var builder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetFullPath(Uri.UnescapeDataString(builder.Path));
        }

        private static IEnumerable<string> GetRequestUris(string path)
            => File.ReadLines(path)
                .Select(s => Regex.Replace(s.Trim(), @"\s.*", string.Empty))
                .Where(s => !string.IsNullOrEmpty(s));

        private static async Task<StatusResult> RequestHttpHeaderAsync(string requestUri)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Head, requestUri);
                    // Any returned status, including 404, is recorded as is; only thrown
                    // exceptions reach the catch.
                    HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);

                    return new StatusResult
                    {
                        StatusCode = response.StatusCode,
                        RequestUri = requestUri
                    };
                }
            }
            catch (Exception ex)
            {
                // Failures such as a bad URI or a DNS error become a 500 result, so the whole
                // batch still completes.
                Logger.Error($"{requestUri} {ex.Message}");

                return new StatusResult
                {
                    StatusCode = HttpStatusCode.InternalServerError,
                    RequestUri = requestUri
                };
            }
        }

        private class StatusResult
        {
            public string RequestUri;
            public HttpStatusCode StatusCode;

            public override string ToString() => $"[{StatusCode}] {RequestUri}";
        }
    }
}
