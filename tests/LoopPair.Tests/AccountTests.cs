/*
 * xUnit tests of signing in and of the stored session. They run against a shared Stand instance
 * that the tests use to sign a member in, set that member's plan, and stop and restart the local
 * service. The tests check that a stored session is restored together with its plan summary, and
 * that only an explicit rejection by the service deletes the stored session. They also check that
 * signing out ends the session on the server and stops Internet sharing, and that the local
 * sign-in callback refuses bad requests. StoredSession reads the registry value directly, so each
 * test sees what the account code left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The tests share one collection, so xUnit runs them one after another; they all use the same
/// registry key and the same local service.
/// </summary>
[Collection("LoopPair")]
public sealed class AccountTests
{
    readonly Stand stand;

    public AccountTests(Stand stand)
    {
        this.stand = stand;
    }

    /// <summary>
    /// Gives null when either the key or the value is missing, which is how the tests detect a
    /// deleted session.
    /// </summary>
    static object StoredSession()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\CydeDor"))
            return key?.GetValue("DesktopSession");
    }

    [Fact]
    public void StoredSessionIsRestoredWithItsPlan()
    {
        stand.SignIn();
        try
        {
            // Each pass sets the plan before opening the window. With no plan the summary reads
            // Free; with "relay-pro-monthly" it reads the Pro summary.
            foreach (var (plan, summary) in new[] { (null, "Current plan: Free"), ("relay-pro-monthly", "Current plan: CydeDor Pro") })
            {
                stand.Plan(plan);
                using (var usage = new DesktopUsage())
                using (var window = Stand.Open(usage))
                {
                    var account = Stand.Field<DesktopAccount>(window, "account");
                    Stand.Wait(() => account.Button.Text == "ali...");
                    var wifi = Stand.All(window).OfType<WifiPage>().Single();
                    Stand.Wait(() => Stand.All(wifi).Any(control => control.Text == summary));
                }
            }
        }
        finally
        {
            // The plan is reset even when an assertion fails, so later tests start with no plan
            // set.
            stand.Plan(null);
        }
    }

    [Fact]
    public void RejectedSessionIsClearedWhileAnUnreachableServiceOrAnEmptyMemberKeepsIt()
    {
        stand.SignIn();
        using (var owner = new Form())
        using (var lifetime = new CancellationTokenSource())
        {
            // With the service stopped, the first Restore finds nothing listening on the site's
            // port. The session must stay stored and nobody is signed in.
            stand.Stop();
            // The listener takes over the site's port, so the account, still pointed at the site,
            // reaches this hand-written server.
            var listener = new TcpListener(IPAddress.Loopback, new Uri(stand.Site).Port);
            try
            {
                var kept = new DesktopAccount(owner, lifetime.Token);
                Stand.Complete(() => kept.Restore());
                Assert.NotNull(StoredSession());
                Assert.Null(kept.SignedInEmail);
                // A service that accepts the session but names no member leaves it stored as well.
                listener.Start();
                var answered = Task.Run(() =>
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream);
                        // Reads the request headers up to the blank line that ends them; the
                        // request is otherwise ignored.
                        while (reader.ReadLine().Length != 0) { }
                        // Content-Length 31 is the byte count of the body
                        // {"member":{"id":"","email":""}}: 9 for {"member", 1 for the colon, then
                        // 21 for the inner object and the closing brace.
                        var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 31\r\nConnection: close\r\n\r\n{\"member\":{\"id\":\"\",\"email\":\"\"}}");
                        stream.Write(reply, 0, reply.Length);
                    }
                });
                Stand.Complete(() => kept.Restore());
                // Proves that Restore actually reached this server before it returned, rather than
                // failing as in the unreachable case.
                Assert.True(answered.IsCompleted);
                Assert.NotNull(StoredSession());
                Assert.Null(kept.SignedInEmail);
            }
            finally
            {
                listener.Stop();
                stand.Start();
            }
            // The restarted service no longer knows the session.
            var account = new DesktopAccount(owner, lifetime.Token);
            var signedOut = false;
            account.SignedOut += () => signedOut = true;
            Stand.Complete(() => account.Restore());
            // Only an explicit rejection raises SignedOut, deletes the stored value and puts the
            // button back to "Sign in".
            Assert.True(signedOut);
            Assert.Null(StoredSession());
            Assert.Equal("Sign in", account.Button.Text);
        }
    }

    [Fact]
    public void SigningOutEndsTheSessionAndTheInternetShare()
    {
        var token = stand.SignIn();
        stand.Plan("relay-monthly");
        try
        {
            using (var usage = new DesktopUsage())
            using (var window = Stand.Open(usage))
            using (var answer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                var account = Stand.Field<DesktopAccount>(window, "account");
                // Sharing is started only once the account holds a sharing token, because the
                // Internet option depends on it.
                Stand.Wait(() => account.InternetSharingToken != null);
                var page = WifiTests.Page(window);
                Stand.Find<CheckBox>(page, "Internet").Checked = true;
                Stand.Find<Button>(page, "Start sharing").PerformClick();
                // Text appearing in the page's text box marks that sharing has started.
                Stand.Wait(() => Stand.All(page).OfType<TextBox>().Single().Text.Length > 0);
                // The helper's process id is read from the page's "sender" field so the test can
                // later check that the process has ended.
                var helper = Stand.Field<Process>(page, "sender").Id;
                // The confirmation is modal, so the timer answers it from within its message loop.
                answer.Tick += delegate
                {
                    // Ticks that arrive before the dialog titled "Account" has opened do nothing;
                    // the first tick that finds it stops the timer and confirms.
                    var confirmation = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Account");
                    if (confirmation == null) return;
                    answer.Stop();
                    Stand.Find<Button>(confirmation, "Yes").PerformClick();
                };
                answer.Start();
                account.Button.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Sign out on this PC").PerformClick();
                Stand.Wait(() => account.Button.Text == "Sign in" && WifiTests.Shows(page, "Sharing stopped."));
                Assert.Null(StoredSession());
                // GetProcessById throws ArgumentException when no process has that id, so this
                // proves the helper has exited.
                Assert.Throws<ArgumentException>(() => Process.GetProcessById(helper));
                // The old token now gets 401 from the service, which shows the sign-out ended the
                // session on the server and not only on this PC.
                Assert.Contains("401 Unauthorized", Stand.Request(new Uri(stand.Site).Port, $"GET /_desktop/session HTTP/1.1\r\nHost: 127.0.0.1\r\nAuthorization: Bearer {token}\r\nConnection: close\r\n\r\n"));
            }
        }
        finally
        {
            stand.Plan(null);
        }
    }

    [Fact]
    public void CallbackRefusesWrongStateHostAndStalledClients()
    {
        var state = new string('a', 64);
        var code = new string('c', 64);
        using (var callback = new DesktopCallback())
        {
            string received = null;
            // The handler records the code it receives. The returned Task lets the test see
            // whether the wait has finished.
            var waiting = callback.Wait(state, given => { received = given; return System.Threading.Tasks.Task.FromResult(0); }, CancellationToken.None);
            var host = "Host: 127.0.0.1:" + callback.Port + "\r\n";
            Func<string, string, string> request = (query, headers) => Stand.Request(callback.Port, "GET /looppair/callback?" + query + " HTTP/1.1\r\n" + headers + "\r\n");
            Assert.Contains("400 Bad Request", request("state=" + new string('b', 64) + "&code=" + code, host));
            Assert.Contains("400 Bad Request", request("state=" + state + "&code=" + code, "Host: localhost:" + callback.Port + "\r\n"));
            Assert.Contains("400 Bad Request", request("state=" + state + "&code=" + code, host + host));
            // A client that never finishes its request is dropped after three seconds.
            using (var stalled = new System.Net.Sockets.TcpClient("127.0.0.1", callback.Port))
            {
                // Sends one byte and never completes the request. A Read that returns 0 shows that
                // the callback closed the connection.
                stalled.GetStream().Write(new byte[] { 71 }, 0, 1);
                Assert.Equal(0, stalled.GetStream().Read(new byte[16], 0, 16));
            }
            // None of the refused or dropped requests ended the wait; only the correct request
            // below does.
            Assert.False(waiting.IsCompleted);
            Assert.Contains("Signed in to LoopPair.", request("state=" + state + "&code=" + code, host));
            Stand.Wait(() => waiting.IsCompleted);
            Assert.Equal(code, received);
        }
    }
}
