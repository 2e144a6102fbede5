/*
 * Starts the app once per test run and gives tests access to it. The static constructor, run the
 * first time any test touches TestApp, points XDG_DATA_HOME at a new temp folder, wraps the
 * console in a Recorder, seeds the SQLite database with one saved download, then launches the app
 * through UIApplication. Helpers run work on the main thread, read services from the app's
 * container and poll for conditions, while Mark and Printed slice the recorded console text by
 * position. Test parallelization is disabled for the assembly because every test shares this app,
 * its statics and the recorder.
 */
using System.Net;
using System.Text;
using App.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Core.Data;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.Platforms.MacCatalyst;
using UIKit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObroZa.Tests;

/// <summary>The app, launched once for all tests on the host stand-in, in a data folder of its own.</summary>
public static class TestApp
{
    static TestApp()
    {
        // The variable is set before launch so the app stores its data in this folder; the
        // database goes to the ObroZa subfolder, where StartTests also expects preferences.json.
        var data = Directory.CreateTempSubdirectory("obroza-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Console.SetOut(new Recorder(Console.Out));
        // A download saved by an earlier run, for the app to load when it starts.
        var options = new DbContextOptionsBuilder<ClientAppDbContext>().UseSqlite($"Data Source={Directory.CreateDirectory(Path.Combine(data, "ObroZa")).FullName}/ObroZa.db").Options;
        using (var dbContext = new ClientAppDbContext(options))
        {
            dbContext.Database.EnsureCreated();
            // Four of ten bytes received with a saved progress of 40, so this row is an unfinished
            // download.
            dbContext.DownloadPackages.Add(new() { Id = SavedDownloadId, Urls = ["http://127.0.0.1:1/saved.bin"], FileName = "saved.bin", TotalFileSize = 10, ReceivedBytesSize = 4, SaveProgress = 40 });
            dbContext.SaveChanges();
        }
        UIApplication.Launch([], typeof(AppDelegate));
    }

    public const int SavedDownloadId = 4242;

    public static IServiceProvider Services => IPlatformApplication.Current!.Services;

    public static T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Throws InvalidCastException if the first window's page is not a NavigationPage.
    /// </summary>
    public static NavigationPage Navigation => (NavigationPage)Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!;

    public static Task Publish(int message, object payload) => Run(() => Get<IPubSubService>().Publish(ResourceStrings.LookupText(message), payload));

    public static Task Run(Func<Task> action) => MainThread.InvokeOnMainThreadAsync(action);

    public static Task Run(Action action) => MainThread.InvokeOnMainThreadAsync(action);

    public static Task<T> Run<T>(Func<T> action) => MainThread.InvokeOnMainThreadAsync(action);

    /// <summary>Pops every page above the main page.</summary>
    public static Task Reset() => Run(() => Navigation.PopToRootAsync());

    /// <summary>Everything printed since the mark.</summary>
    public static string Printed(int mark) { lock (Recorder.Output) return Recorder.Output.ToString(mark, Recorder.Output.Length - mark); }

    /// <summary>
    /// Returns the current length of the recorded text, which Printed later uses as its start
    /// index.
    /// </summary>
    public static int Mark() { lock (Recorder.Output) return Recorder.Output.Length; }

    /// <summary>Waits until the condition holds, for at most the given seconds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        // Checks the condition, fails the test once the deadline has passed, and otherwise waits
        // 50 ms; with the default 10 seconds that is about 200 checks, run on the caller's thread
        // rather than the main thread.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    /// <summary>
    /// Only Write(char) and Write(string) are overridden; other TextWriter writes go through them
    /// by default, and each write is both appended to the shared static Output and passed on to the
    /// original console.
    /// </summary>
    sealed class Recorder(TextWriter console) : TextWriter
    {
        public static readonly StringBuilder Output = new();
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { lock (Output) Output.Append(value); console.Write(value); }
        public override void Write(string? value) { lock (Output) Output.Append(value); console.Write(value); }
    }
}

/// <summary>A server on 127.0.0.1 that answers each request with the handler's status and body.</summary>
public sealed class TestServer : IDisposable
{
    /// <summary>
    /// Requests is filled by the background loop, so adding to it takes a lock.
    /// </summary>
    readonly HttpListener listener = new();
    public List<string> Requests { get; } = [];

    public TestServer(string prefix, Func<HttpListenerRequest, string, (int Status, string Body)> handle)
    {
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                // Each request body is read in full before the handler runs, and the recorded
                // entry is the path, a space and that body.
                var context = await listener.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                lock (Requests) Requests.Add($"{context.Request.Url!.AbsolutePath} {body}");
                var (status, answer) = handle(context.Request, body);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer));
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Closing the listener ends IsListening, which is what stops the loop.
    /// </summary>
    public void Dispose() => listener.Close();
}
