/*
 * Keeps a desktop account session for a web account service. Sign-in goes through the browser: the
 * PC sends a SHA-256 challenge, waits on a local callback and exchanges the code plus its
 * in-memory verifier for a bearer token. That token is stored per user in the registry, protected
 * with DPAPI, and a timer checks it again on the server every 15 seconds. The token and member
 * fields are shared by the button, menu and timer paths, and ClearSession resets both and raises
 * the change events. A busy flag stops the checks and account actions from overlapping. A relay
 * plan summary is fetched for each confirmed token.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

// The desktop asks the web service for a fresh authorization link on every
// sign-in. The browser still presents the service's website challenge, and the
// PC still proves the matching verifier, but no authorization link is compiled
// into the executable.
internal sealed class DesktopAccount
{
    /// <summary>
    /// An environment variable replaces the default site when it is set. The value serves as the
    /// base of the API address and of every browser page.
    /// </summary>
    static readonly string Site = Environment.GetEnvironmentVariable("CYDEDOR_ACCOUNT_SITE") ?? "https://desktop-link.example";
    const string RegistryPath = @"Software\CydeDor";
    const string SessionValue = "DesktopSession";
    /// <summary>
    /// Created once in the static constructor, so every instance shares the same handler settings
    /// and base address.
    /// </summary>
    static readonly HttpClient Http;
    readonly Form owner;
    readonly CancellationToken lifetime;
    /// <summary>
    /// Stays null until the server confirms the token. A token read from the registry therefore has
    /// no member until the first check succeeds.
    /// </summary>
    Member member;
    bool busy;
    Task sessionCheck;
    /// <summary>
    /// Holds the token whose relay-summary request is in flight, or null when none is running.
    /// </summary>
    string relayRefreshToken;
    RelaySummary relay;
    string token;
    /// <summary>
    /// Returns null for a stored token the server has not yet confirmed.
    /// </summary>
    internal string InternetSharingToken { get { return member == null ? null : token; } }
    internal string SignedInEmail { get { return member == null ? null : member.Email; } }
    internal event Action SignedOut;
    internal event Action RelaySummaryChanged;
    readonly ToolTip accountToolTip = new ToolTip();
    readonly System.Windows.Forms.Timer sessionTimer = new System.Windows.Forms.Timer { Interval = 15000 };
    readonly ContextMenuStrip accountMenu = new ContextMenuStrip();
    readonly ToolStripMenuItem signOut = new ToolStripMenuItem();
    internal readonly Button Button = new Button { AutoSize = true, MinimumSize = new Size(70, 30) };
    internal DesktopAccount(Form owner, CancellationToken lifetime)
    {
        this.owner = owner;
        this.lifetime = lifetime;
        // Only the token is restored here, so the button shows "Sign in" until SyncSession or
        // Click sets member.
        token = ReadSession();
        Button.Click += async delegate { await Click(); };
        signOut.Click += async delegate { await SignOut(); };
        accountMenu.Items.Add(signOut);
        sessionTimer.Tick += async delegate { await SyncSession(); };
        sessionTimer.Start();
        Button.Disposed += delegate
        {
            sessionTimer.Dispose();
            accountToolTip.Dispose();
            accountMenu.Dispose();
        };
        ApplyLanguage();
    }
    // Refreshes the label for Windows' current UI language. The PC proof
    // token never changes during language switches.
    internal void ApplyLanguage()
    {
        string email = member == null ? "" : member.Email;
        int[] starts = StringInfo.ParseCombiningCharacters(email);
        Button.Text = member == null ? Ui.Text("Sign in") : email.Substring(0, starts.Length > 3 ? starts[3] : email.Length) + "...";
        accountToolTip.SetToolTip(Button, email);
        Button.AccessibleName = member == null ? Button.Text : Ui.Text("Account") + " " + member.Email;
        signOut.Text = Ui.Text("Sign out on this PC");
        Button.ContextMenuStrip = member == null ? null : accountMenu;
        // Disabled while an account action runs, so further clicks cannot start a second sign-in.
        Button.Enabled = !busy;
    }
    // Checks the stored PC session once at start-up before enabling website
    // links. A transient service problem keeps the stored proof for a later
    // session check instead of forcing another browser authorization.
    internal async Task Restore(Action afterSession = null)
    {
        await SyncSession();
        if (!lifetime.IsCancellationRequested)
        {
            if (afterSession != null)
            {
                afterSession();
            }
            await RefreshRelaySummary();
        }
    }
    Task SyncSession()
    {
        // Callers that arrive while a check is running share that task instead of sending a second
        // request.
        if (sessionCheck != null && !sessionCheck.IsCompleted) { return sessionCheck; }
        // Skips the check while an account action owns the session, when nothing is stored, or
        // during shutdown, and returns an already completed task.
        if (token == null || busy || lifetime.IsCancellationRequested) { return Task.FromResult(false); }
        sessionCheck = SyncCurrentSession();
        return sessionCheck;
    }
    async Task SyncCurrentSession()
    {
        // Network, parsing and registry errors are swallowed so the stored token survives until
        // the next timer tick. Only a server refusal clears it.
        try
        {
            await CheckSession();
        }
        catch (HttpRequestException) { }
        catch (OperationCanceledException) { }
        catch (SerializationException) { }
        catch (InvalidDataException) { }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Security.SecurityException) { }
        finally
        {
            if (!lifetime.IsCancellationRequested)
            {
                ApplyLanguage();
            }
        }
    }
    async Task CheckSession()
    {
        // Takes a snapshot because a sign-out or new sign-in can replace the token during the
        // await. A reply for the old token is then ignored.
        string current = token;
        if (current != null)
        {
            Reply reply = await Send(HttpMethod.Get, "session", null, current, lifetime);
            if (current == token && !lifetime.IsCancellationRequested)
            {
                // Send returns null here only for 401, so the session is dropped and SignedOut is
                // raised.
                if (reply == null) { ClearSession(); }
                else { member = ValidMember(reply.Member); }
            }
        }
    }
    Task Click()
    {
        return RunAccountAction(async delegate
        {
            // Confirms a stored token before choosing the path. A valid one opens the account
            // page, and a refused one is cleared so the flow falls through to SignIn.
            if (member == null && token != null)
            {
                await CheckSession();
            }
            if (member != null) { Process.Start(new ProcessStartInfo(WebPage("/account")) { UseShellExecute = true }); return; }
            await SignIn();
        });
    }
    internal static string WebPage(string path)
    {
        // An "auto" preference follows the current UI culture. English gets no prefix, and any
        // other language becomes a lowercase path segment, so "de" yields Site + "/de" + path.
        string language = Ui.Preference == "auto" ? Ui.Locale(CultureInfo.CurrentUICulture) : Ui.Preference;
        return Site + (language == "en" ? "" : "/" + language.ToLowerInvariant()) + path;
    }
    Task SignOut()
    {
        return RunAccountAction(async delegate
        {
            if (member != null)
            {
                // No is the default button, so pressing Enter keeps the session.
                DialogResult answer = MessageBox.Show(
                    owner,
                    member.Email + "\n\n" + Ui.Text("Sign out of CydeDor on this PC?"),
                    Ui.Text("Account"), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Asterisk,
                    MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes) { return; }
                // If this request throws, ClearSession is skipped and the session stays, and
                // RunAccountAction reports the error. A 401 returns null and the local session is
                // still cleared.
                await Send(HttpMethod.Delete, "session", null, token, lifetime);
                ClearSession();
            }
        });
    }
    async Task RunAccountAction(Func<Task> action)
    {
        // Stops overlapping actions. SyncSession checks the same flag, so timer checks also wait.
        if (busy) { return; }
        busy = true;
        ApplyLanguage();
        try
        {
            await action();
        }
        catch (Exception)
        {
            if (!lifetime.IsCancellationRequested)
            {
                MessageBox.Show(
                    owner,
                    Ui.Text("Could not connect to the CydeDor account service. Try again."),
                    Ui.Text("Account"), MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
            }
        }
        finally
        {
            busy = false;
            if (!lifetime.IsCancellationRequested)
            {
                ApplyLanguage();
            }
        }
    }
    void ClearSession()
    {
        // Fields are cleared before the events fire, so handlers already read a signed-out state.
        // The registry value is deleted last.
        member = null;
        token = null;
        relay = null;
        var changed = RelaySummaryChanged;
        if (changed != null) { changed(); }
        var signedOut = SignedOut;
        if (signedOut != null) { signedOut(); }
        SaveSession(null);
    }
    internal string RelaySummaryText()
    {
        if (member == null) { return ""; }
        // Shows "loading" while a fetch for the current token is running and no summary has
        // arrived yet.
        if (relayRefreshToken == token && relay == null) { return Ui.Text("Loading relay details…"); }
        if (relay == null) { return Ui.Text("Relay details unavailable."); }
        // Precedence runs: pro plan, then monthly plan or monthly flag, then paid pass days, then
        // test pass days, then an active test pass as 30 days, then Free. For example, PassDays 7
        // with no plan gives a "7-day pass".
        string plan = relay.SubscriptionPlan == "relay-pro-monthly" ? "CydeDor Pro"
            : relay.SubscriptionPlan == "relay-monthly" || relay.MonthlySubscription ? "CydeDor Plus"
            : relay.PassDays > 0 ? Ui.Text("{0}-day pass", relay.PassDays)
            : relay.TestPassDays > 0 ? Ui.Text("{0}-day pass (test)", relay.TestPassDays)
            : relay.TestPassActive ? Ui.Text("{0}-day pass (test)", 30)
            : Ui.Text("Free");
        string summary = Ui.Text("Current plan: {0}", plan);
        if (relay.RedeemedMinutes > 0)
        {
            summary += "\n" + Ui.Text("Voucher time remaining: {0:N0} min", relay.RedeemedMinutes);
        }
        return summary;
    }
    internal async Task RefreshRelaySummary()
    {
        string snapshotToken = InternetSharingToken;
        // Does nothing when signed out or when a fetch for this same token is already running. A
        // new token starts its own fetch.
        if (snapshotToken == null || relayRefreshToken == snapshotToken) { return; }
        relayRefreshToken = snapshotToken;
        var changed = RelaySummaryChanged;
        // Raised first so listeners switch to the loading text.
        if (changed != null) { changed(); }
        RelaySummary summary = null;
        try
        {
            summary = await Send<RelaySummary>(HttpMethod.Get, "relay-summary", null, snapshotToken, lifetime);
        }
        catch (HttpRequestException) { }
        catch (OperationCanceledException) { }
        catch (SerializationException) { }
        catch (IOException) { }
        finally
        {
            // Clears the in-flight marker only if it still names this request. A newer fetch keeps
            // its marker.
            if (relayRefreshToken == snapshotToken) { relayRefreshToken = null; }
            // Stores the summary only if the token is unchanged. A failed fetch leaves relay null,
            // which shows "unavailable".
            if (token == snapshotToken && !lifetime.IsCancellationRequested)
            {
                relay = summary;
                changed = RelaySummaryChanged;
                if (changed != null) { changed(); }
            }
        }
    }
    async Task SignIn()
    {
        using (var callback = new DesktopCallback())
        using (var stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime))
        {
            // Verifier and state are each 32 random bytes as 64 hex characters. Only the hash of
            // the verifier leaves the PC before the exchange.
            string verifier = RandomSecret();
            string state = RandomSecret();
            string challenge;
            using (SHA256 hash = SHA256.Create()) { challenge = Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(verifier))); }
            // Built by string concatenation. Every value is hex or an integer, so no JSON escaping
            // is needed.
            string body = "{\"challenge\":\"" + challenge + "\",\"state\":\"" + state + "\",\"port\":" + callback.Port.ToString(CultureInfo.InvariantCulture) + "}";
            Reply start = await Send(HttpMethod.Post, "start", body, null, lifetime);
            // Accepts only a 32-character lowercase hex id and a lifetime of 1 to 300 seconds.
            if (start == null || !Regex.IsMatch(start.Id ?? "", @"\A[a-f0-9]{32}\z") || start.ExpiresIn < 1 || start.ExpiresIn > 300)
            {
                throw new InvalidDataException();
            }

            using (Form dialog = new Form())
            {
                dialog.Text = Ui.Text("Sign in");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ShowInTaskbar = false;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.AutoSize = true;
                dialog.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                dialog.Font = owner.Font;
                FlowLayoutPanel panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18) };
                Label label = new Label { AutoSize = true, MaximumSize = new Size(380, 0), Text = Ui.Text("Finish signing in in your browser.") };
                Button cancel = new Button { AutoSize = true, Text = Ui.Text("Cancel"), DialogResult = DialogResult.Cancel };
                panel.Controls.Add(label);
                panel.Controls.Add(cancel);
                dialog.Controls.Add(panel);
                dialog.CancelButton = cancel;
                // The wait ends when the server-given lifetime expires, when the app lifetime is
                // cancelled, or when the dialog closes.
                stop.CancelAfter(TimeSpan.FromSeconds(start.ExpiresIn));
                Exception failure = null;
                // Runs after the modal loop has started, so dialog.Close can end ShowDialog from
                // inside this handler.
                dialog.Shown += async delegate
                {
                    try
                    {
                        ProcessStartInfo open = new ProcessStartInfo(Site + "/_desktop/link?id=" + start.Id);
                        open.UseShellExecute = true;
                        Process.Start(open);
                        await callback.Wait(state, async code =>
                        {
                            string exchangeBody = "{\"id\":\"" + start.Id + "\",\"verifier\":\"" + verifier + "\",\"code\":\"" + code + "\"}";
                            // Uses the sign-in token, so an expiry or a Cancel click aborts the
                            // exchange.
                            Reply reply = await Send(HttpMethod.Post, "exchange", exchangeBody, null, stop.Token);
                            // Requires the same 32-hex, dot, 64-hex shape that ReadSession
                            // enforces on stored values.
                            if (reply == null || !Regex.IsMatch(reply.Token ?? "", @"\A[a-f0-9]{32}\.[a-f0-9]{64}\z")) { throw new InvalidDataException(); }
                            Member result = ValidMember(reply.Member);
                            // Drops the result if the user cancelled while the exchange was in
                            // flight.
                            stop.Token.ThrowIfCancellationRequested();
                            // Saves before the fields are assigned. If the registry write throws,
                            // the PC stays signed out.
                            SaveSession(reply.Token);
                            token = reply.Token;
                            member = result;
                        }, stop.Token);
                        dialog.Close();
                        owner.Activate();
                    }
                    catch (OperationCanceledException expired)
                    {
                        // A dialog that is still open means the wait was not ended by the user
                        // closing it. If stop was not triggered, the cancellation came from
                        // elsewhere, such as the HTTP timeout, and is reported as a failure.
                        // Otherwise the request expired.
                        if (!dialog.IsDisposed && dialog.Visible)
                        {
                            if (!stop.IsCancellationRequested) { failure = expired; }
                            else if (!lifetime.IsCancellationRequested) { MessageBox.Show(dialog, Ui.Text("The sign-in request expired. Start again."), Ui.Text("Sign in")); }
                            dialog.Close();
                        }
                    }
                    catch (Exception refused)
                    {
                        // Errors raised after cancellation are ignored, because closing the dialog
                        // already ended the attempt.
                        if (!stop.IsCancellationRequested)
                        {
                            failure = refused;
                            if (!dialog.IsDisposed) { dialog.Close(); }
                        }
                    }
                };
                // Closing the dialog by any means, including Cancel or Escape, cancels the pending
                // wait and exchange.
                dialog.FormClosed += delegate { stop.Cancel(); };
                dialog.ShowDialog(owner);
                stop.Cancel();
                // Rethrown on the caller's path so RunAccountAction can show the error.
                if (failure != null) { throw failure; }
            }
            // Runs only after a successful exchange set member.
            if (member != null) { ApplyLanguage(); await RefreshRelaySummary(); }
        }
    }
    static string RandomSecret()
    {
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) { generator.GetBytes(bytes); }
        return Hex(bytes);
    }
    static Member ValidMember(Member result)
    {
        // A reply without a member id or email counts as invalid server data.
        if (result == null || string.IsNullOrWhiteSpace(result.Id) || string.IsNullOrWhiteSpace(result.Email))
        {
            throw new InvalidDataException();
        }
        return result;
    }
    static async Task<Reply> Send(HttpMethod method, string path, string body, string bearer, CancellationToken cancellation)
    {
        return await Send<Reply>(method, path, body, bearer, cancellation);
    }
    static async Task<T> Send<T>(HttpMethod method, string path, string body, string bearer, CancellationToken cancellation) where T : class
    {
        using (var request = new HttpRequestMessage(method, path))
        {
            if (body != null) { request.Content = new StringContent(body, Encoding.UTF8, "application/json"); }
            if (bearer != null) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer); }
            using (HttpResponseMessage response = await Http.SendAsync(request, cancellation))
            {
                // A 401 returns null on every path, and a 404 returns null only for "exchange".
                // Other error statuses, including redirects since they are not followed, throw
                // HttpRequestException.
                if (response.StatusCode == HttpStatusCode.Unauthorized || path == "exchange" && response.StatusCode == HttpStatusCode.NotFound) { return null; }
                response.EnsureSuccessStatusCode();
                using (Stream data = await response.Content.ReadAsStreamAsync())
                {
                    // Throws SerializationException when a member marked IsRequired is missing
                    // from the JSON.
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(data);
                }
            }
        }
    }
    static string ReadSession()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
            {
                byte[] protectedValue = key == null ? null : key.GetValue(SessionValue) as byte[];
                // Decrypts with the current user's DPAPI key. A value that does not match the
                // token shape counts as no session.
                string value = protectedValue == null ? null : Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedValue, null, DataProtectionScope.CurrentUser));
                return Regex.IsMatch(value ?? "", @"\A[a-f0-9]{32}\.[a-f0-9]{64}\z") ? value : null;
            }
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (System.Security.SecurityException) { return null; }
        catch (CryptographicException) { return null; }
    }
    static void SaveSession(string value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
        {
            // Passing false makes deleting an absent value a no-op rather than an error.
            if (value == null) { key.DeleteValue(SessionValue, false); }
            else { key.SetValue(SessionValue, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser), RegistryValueKind.Binary); }
        }
    }
    /// <summary>
    /// For example, bytes 0xAB and 0x01 become "AB-01" and then "ab01".
    /// </summary>
    static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
    static DesktopAccount()
    {
        // Redirects and cookies are off and only TLS 1.2 is allowed.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            SslProtocols = SslProtocols.Tls12
        };
        // The trailing slash makes relative paths such as "session" resolve to
        // Site/_desktop/session. Each request times out after 10 seconds.
        Http = new HttpClient(handler) { BaseAddress = new Uri(Site + "/_desktop/"), Timeout = TimeSpan.FromSeconds(10) };
    }
    /// <summary>
    /// Deserialization fails unless the three IsRequired fields are present. The plan name and day
    /// counts may be missing.
    /// </summary>
    [DataContract] sealed class RelaySummary
    {
        [DataMember(Name = "monthlySubscription", IsRequired = true)] public bool MonthlySubscription { get; set; }
        [DataMember(Name = "subscriptionPlan")] public string SubscriptionPlan { get; set; }
        [DataMember(Name = "redeemedMinutes", IsRequired = true)] public long RedeemedMinutes { get; set; }
        [DataMember(Name = "testPassActive", IsRequired = true)] public bool TestPassActive { get; set; }
        [DataMember(Name = "testPassDays")] public int TestPassDays { get; set; }
        [DataMember(Name = "passDays")] public int PassDays { get; set; }
    }
    /// <summary>
    /// One reply type serves every call: "start" fills Id and ExpiresIn, "exchange" fills Token and
    /// Member, and "session" fills Member.
    /// </summary>
    [DataContract] sealed class Reply
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "expiresIn")] public int ExpiresIn { get; set; }
        [DataMember(Name = "member")] public Member Member { get; set; }
        [DataMember(Name = "token")] public string Token { get; set; }
    }
    [DataContract] sealed class Member
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "email")] public string Email { get; set; }
    }
}
