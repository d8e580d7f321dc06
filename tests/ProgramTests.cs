/*
 * These tests run the program once per test and then check either the task file written by the
 * Task Scheduler stub or the program's log. Each test gets fresh temporary folders because xUnit
 * builds a new instance for every test. Run writes the sites to check into the config file, starts
 * the program, requires exit code 0 and then returns the log. Serve runs a local HTTP listener
 * that records the request methods it receives.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace KeepWebsitesAlive.Tests;

// Runs the built program under Mono in a copy of its folder, against sites served on 127.0.0.1.
public class ProgramTests
{
    /// <summary>
    /// The four ".." steps climb from the test's framework folder to the folder that holds src. The
    /// parent folder's name is the build configuration, so a Release test build runs
    /// src/bin/Release/net48.
    /// </summary>
    private static readonly string Built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48"));

    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly string dataHome = Directory.CreateTempSubdirectory().FullName;

    public ProgramTests()
    {
        foreach (string file in Directory.GetFiles(Built))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
    }

    private string Run(params string[] list)
    {
        // Each argument becomes one line of the config file.
        File.WriteAllLines(Path.Combine(dir, "KeepWebsitesAlive.config"), list);
        var start = new ProcessStartInfo("mono", "KeepWebsitesAlive.exe") {WorkingDirectory = dir};
        // Mono on Linux resolves LocalApplicationData from XDG_DATA_HOME, so the stub's Tasks
        // folder is created inside dataHome.
        start.Environment["XDG_DATA_HOME"] = dataHome;
        using (Process process = Process.Start(start)!)
        {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
        return File.ReadAllText(Path.Combine(dir, "KeepWebsitesAlive.log"));
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick an unused port, which is read back and then released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint) listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Answers 404 for /missing and 200 otherwise, noting each request's method.
    private static HttpListener Serve(out string url, ConcurrentBag<string> methods)
    {
        url = $"http://127.0.0.1:{FreePort()}/";
        var listener = new HttpListener {Prefixes = {url}};
        listener.Start();
        // This loop answers requests until the listener is disposed.
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                methods.Add(context.Request.HttpMethod);
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/missing" ? 404 : 200;
                context.Response.Close();
            }
        });
        return listener;
    }

    [Fact]
    public void RegistersTheScheduledTaskOnce()
    {
        Run();
        string taskFile = Path.Combine(dataHome, "Tasks", "KeepWebsitesAlive");
        string task = File.ReadAllText(taskFile);
        // The repetition text matches a 5-minute interval repeated for a duration of 23 h 59 min.
        Assert.Contains("every 00:05:00 for 23:59:00", task);
        Assert.Contains($"Run {Path.Combine(dir, "KeepWebsitesAlive.exe")}", task);

        // A second run must leave an existing task alone, so the edited content has to survive.
        File.WriteAllText(taskFile, "changed");
        Run();
        Assert.Equal("changed", File.ReadAllText(taskFile));
    }

    [Fact]
    public void LogsTheStatusOfEachListedSite()
    {
        var methods = new ConcurrentBag<string>();
        using (Serve(out string url, methods))
        {
            // Text after a space is not part of the URL, and the blank line names no site.
            string log = Run($"{url}ok a comment", "", $"{url}missing");
            // The newline right after "ok" shows that the comment text is not logged.
            Assert.Contains($"[OK] {url}ok{Environment.NewLine}", log);
            Assert.Contains($"[NotFound] {url}missing", log);
            // Exactly two HEAD requests show that the blank line sent no request and that the
            // program uses HEAD rather than GET.
            Assert.Equal(new[] {"HEAD", "HEAD"}, methods);
        }
    }

    [Fact]
    public void ReportsFailingSitesWithoutStoppingTheOthers()
    {
        // Nothing listens on this released port, so the connection is refused.
        string closed = $"http://127.0.0.1:{FreePort()}/";
        using (Serve(out string url, new ConcurrentBag<string>()))
        {
            string log = Run(closed, "no-address", url);
            foreach (string failing in new[] {closed, "no-address"})
            {
                // The spaces make sure the failing address appears as a separate word.
                Assert.Contains($" {failing} ", log);
                Assert.Contains($"[InternalServerError] {failing}", log);
            }
            // The working site is still checked after the two failures.
            Assert.Contains($"[OK] {url}", log);
        }
    }
}
