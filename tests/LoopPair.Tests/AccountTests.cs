using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[Collection("LoopPair")]
public sealed class AccountTests
{
    readonly Stand stand;

    public AccountTests(Stand stand)
    {
        this.stand = stand;
    }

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
            foreach (var (plan, summary) in new[] { ((string)null, "Current plan: Free"), ("relay-pro-monthly", "Current plan: CydeDor Pro") })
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
            stand.Plan(null);
        }
    }

    [Fact]
    public void RejectedSessionIsClearedWhileAnUnreachableServiceKeepsIt()
    {
        stand.SignIn();
        using (var owner = new Form())
        using (var lifetime = new CancellationTokenSource())
        {
            stand.Stop();
            try
            {
                var kept = new DesktopAccount(owner, lifetime.Token);
                Stand.Complete(() => kept.Restore());
                Assert.NotNull(StoredSession());
                Assert.Null(kept.SignedInEmail);
            }
            finally
            {
                stand.Start();
            }
            // The restarted service no longer knows the session.
            var account = new DesktopAccount(owner, lifetime.Token);
            var signedOut = false;
            account.SignedOut += () => signedOut = true;
            Stand.Complete(() => account.Restore());
            Assert.True(signedOut);
            Assert.Null(StoredSession());
            Assert.Equal("Sign in", account.Button.Text);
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
            var waiting = callback.Wait(state, given => { received = given; return System.Threading.Tasks.Task.FromResult(0); }, CancellationToken.None);
            var host = "Host: 127.0.0.1:" + callback.Port + "\r\n";
            Func<string, string, string> request = (query, headers) => Stand.Request(callback.Port, "GET /looppair/callback?" + query + " HTTP/1.1\r\n" + headers + "\r\n");
            Assert.Contains("400 Bad Request", request("state=" + new string('b', 64) + "&code=" + code, host));
            Assert.Contains("400 Bad Request", request("state=" + state + "&code=" + code, "Host: localhost:" + callback.Port + "\r\n"));
            Assert.Contains("400 Bad Request", request("state=" + state + "&code=" + code, host + host));
            // A client that never finishes its request is dropped after three seconds.
            using (var stalled = new System.Net.Sockets.TcpClient("127.0.0.1", callback.Port))
            {
                stalled.GetStream().Write(new byte[] { 71 }, 0, 1);
                Assert.Equal(0, stalled.GetStream().Read(new byte[16], 0, 16));
            }
            Assert.False(waiting.IsCompleted);
            Assert.Contains("Signed in to LoopPair.", request("state=" + state + "&code=" + code, host));
            Stand.Wait(() => waiting.IsCompleted);
            Assert.Equal(code, received);
        }
    }
}
