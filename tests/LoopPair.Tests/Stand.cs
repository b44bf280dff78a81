/*
 * Shared test fixture that starts a local services process on a free loopback port, points the
 * program's account, update and usage addresses at it through environment variables, and empties
 * the current user's registry key for the run, restoring it on dispose. Tests read the process's
 * stdout lines to see what it received, and write commands to its stdin to change the member's
 * plan. They drive WinForms windows by pumping the message loop from the test thread. All tests
 * share one process, one registry key and one environment, so parallel runs are off and every test
 * class joins the same collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Loopback;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every class marked with this collection name gets the same Stand instance, created before the
/// first such test and disposed after the last.
/// </summary>
[CollectionDefinition("LoopPair")]
public sealed class LoopPairCollection : ICollectionFixture<Stand> { }

/// <summary>
/// Starts the services stand-in and points the program's three addresses at it before any test
/// uses them, and keeps HKCU\Software\CydeDor as it was found.
/// </summary>
public sealed class Stand : IDisposable
{
    internal const string Member = "alice@example.com";
    internal static readonly string Here = Path.GetDirectoryName(typeof(Stand).Assembly.Location);
    /// <summary>
    /// Values found under the key at start, with their kinds, so Dispose can write them back as
    /// they were.
    /// </summary>
    readonly Dictionary<string, (object, RegistryValueKind)> saved = new Dictionary<string, (object, RegistryValueKind)>();
    /// <summary>
    /// Stdout lines from the services process; the output event adds to it off the test thread, so
    /// every access takes the lock.
    /// </summary>
    readonly List<string> output = new List<string>();
    readonly int port = FreePort();
    Process services;
    /// <summary>
    /// A new GUID-named folder for each run, passed to the services process and deleted with its
    /// contents on dispose.
    /// </summary>
    internal readonly string Site, Downloads = Path.Combine(Path.GetTempPath(), "looppair-downloads-" + Guid.NewGuid().ToString("N"));

    public Stand()
    {
        // Every existing value is recorded and then removed, so tests start signed out with no
        // earlier settings; CreateSubKey also opens the key when it already exists.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\CydeDor"))
            foreach (var name in key.GetValueNames())
            {
                saved[name] = (key.GetValue(name), key.GetValueKind(name));
                key.DeleteValue(name);
            }
        Directory.CreateDirectory(Downloads);
        Site = "http://127.0.0.1:" + port;
        // These are set before any window opens, so the program reads the local addresses;
        // processes started later inherit them too.
        Environment.SetEnvironmentVariable("CYDEDOR_ACCOUNT_SITE", Site);
        Environment.SetEnvironmentVariable("CYDEDOR_UPDATE_ROOT", Site + "/downloads/");
        Environment.SetEnvironmentVariable("CYDEDOR_USAGE_ENDPOINT", Site + "/api/desktop-usage/");
        Start();
    }

    internal void Start()
    {
        // Stdin is redirected so Plan can send commands, and stdout so tests can count the lines
        // the process prints.
        services = Process.Start(new ProcessStartInfo(Path.Combine(Here, "CydeDor.Services.exe"), $"--port {port} --member {Member} --downloads \"{Downloads}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        services.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        services.BeginOutputReadLine();
        // Start returns only after a line beginning with "listening" has arrived, so requests
        // don't race the process's startup; Wait fails after 15 seconds.
        Wait(() => Lines().Any(line => line.StartsWith("listening")));
    }

    /// <summary>
    /// Kills the process instead of closing it; the output is cleared so lines from before a
    /// restart aren't counted afterwards, and Start must run again before Plan or SignIn.
    /// </summary>
    internal void Stop()
    {
        services.Kill();
        services.WaitForExit();
        lock (output) output.Clear();
    }

    internal string[] Lines()
    {
        // Returns a copy, so callers can enumerate it while more lines arrive.
        lock (output) return output.ToArray();
    }

    /// <summary>
    /// Sets the member's relay plan, as billing would; null takes it back.
    /// </summary>
    internal void Plan(string plan)
    {
        // One command per line, flushed at once so the process sees it without waiting for a
        // buffer to fill; a null plan leaves the line ending in a space after the member.
        services.StandardInput.WriteLine("plan " + Member + " " + plan);
        services.StandardInput.Flush();
    }

    /// <summary>
    /// Signs the member in through the service and the program's own callback, playing the
    /// browser's part, and returns the token.
    /// </summary>
    internal string SignIn()
    {
        using (var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }))
        using (var callback = new DesktopCallback())
        {
            // A fresh verifier for each sign-in; start sends only its SHA-256 as lowercase hex
            // with no dashes, and the verifier itself goes only to exchange.
            var verifier = Guid.NewGuid().ToString("N");
            var state = new string('5', 64);
            string challenge;
            using (var sha = SHA256.Create()) challenge = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(verifier))).Replace("-", "").ToLowerInvariant();
            // Start returns an id, and the link endpoint answers with a redirect to the program's
            // loopback callback, whose Location is read rather than followed because redirects are
            // off.
            var id = Field(Post(http, "start", $"{{\"challenge\":\"{challenge}\",\"state\":\"{state}\",\"port\":{callback.Port}}}"), "id");
            var location = http.GetAsync(Site + "/_desktop/link?id=" + id).Result.Headers.Location;
            string code = null;
            // The callback starts waiting for this state before the request is sent, so the code
            // carried by the redirect is captured.
            var waiting = callback.Wait(state, received => { code = received; return Task.FromResult(0); }, CancellationToken.None);
            // Sends the redirect's path and query to the callback as a raw HTTP request, playing
            // the browser.
            var page = Request(callback.Port, $"GET {location.PathAndQuery} HTTP/1.1\r\nHost: 127.0.0.1:{callback.Port}\r\n\r\n");
            Assert.Contains("200 OK", page);
            Assert.True(waiting.Wait(5000));
            var token = Field(Post(http, "exchange", $"{{\"id\":\"{id}\",\"verifier\":\"{verifier}\",\"code\":\"{code}\"}}"), "token");
            // Stores the token as the program does, encrypted with DPAPI for the current user, so
            // a window opened afterwards starts signed in.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\CydeDor"))
                key.SetValue("DesktopSession", ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser), RegistryValueKind.Binary);
            return token;
        }
    }

    string Post(System.Net.Http.HttpClient http, string path, string json)
    {
        // Blocks on both async calls and returns the body without checking the status code.
        return http.PostAsync(Site + "/_desktop/" + path, new System.Net.Http.StringContent(json)).Result.Content.ReadAsStringAsync().Result;
    }

    static string Field(string json, string name)
    {
        // Reads a string-valued property from flat JSON by pattern; an absent field gives the
        // empty string.
        return Regex.Match(json, "\"" + name + "\":\"([^\"]*)\"").Groups[1].Value;
    }

    /// <summary>
    /// Sends raw text to a port on this machine and returns all that comes back.
    /// </summary>
    internal static string Request(int port, string text)
    {
        using (var client = new TcpClient("127.0.0.1", port))
        {
            var stream = client.GetStream();
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            // Reads until the other side closes, so the server must close the connection after
            // replying.
            return new StreamReader(stream).ReadToEnd();
        }
    }

    static int FreePort()
    {
        // Binding to port 0 lets the OS choose a free port, which is read back and released for
        // the services process to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var free = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return free;
    }

    /// <summary>
    /// Opens the main window as Program.Main does, on this thread's message loop.
    /// </summary>
    internal static BluetoothWindow Open(DesktopUsage usage)
    {
        // Gives the test thread a WinForms context so awaits inside the window resume here, where
        // Wait pumps messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var window = new BluetoothWindow(usage);
        window.Show();
        return window;
    }

    /// <summary>
    /// Runs the message loop until the condition holds.
    /// </summary>
    internal static void Wait(Func<bool> done, int seconds = 15)
    {
        // Polls every 20 ms, pumping messages each time so events and continuations on this thread
        // run, and fails with "timed out" once the deadline passes.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Runs the message loop until the task that start begins has finished.
    /// </summary>
    internal static void Complete(Func<Task> start)
    {
        // The context is set before start runs so its continuations post back here; GetResult then
        // rethrows any failure of the task.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var task = start();
        Wait(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    internal static IEnumerable<Control> All(Control root)
    {
        // Depth first, each child before its own descendants; the root itself is not included.
        return root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
    }

    internal static T Find<T>(Control root, string text) where T : Control
    {
        // Throws when no control of that type has exactly that text.
        return All(root).OfType<T>().First(control => control.Text == text);
    }

    internal static T Field<T>(object owner, string name)
    {
        // Reads a private instance field, which must be declared on the object's runtime type
        // itself; a base-class private field is not found.
        return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
    }

    public void Dispose()
    {
        // Everything the tests left under the key is removed before the saved values are written
        // back.
        services.Kill();
        Directory.Delete(Downloads, true);
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\CydeDor"))
        {
            foreach (var name in key.GetValueNames())
                key.DeleteValue(name);
            foreach (var value in saved)
                key.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
        }
    }
}
