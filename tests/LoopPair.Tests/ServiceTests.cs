/*
 * Tests of the update check and of usage reporting against the shared service. The update panel
 * reads latest.json from the download folder, and the automatic check is held to once in ten days
 * using a time kept in the registry. Usage reports must carry the session id and the signed-in
 * email, and they must stop once sharing is switched off.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[Collection("LoopPair")]
public sealed class ServiceTests
{
    readonly Stand stand;

    public ServiceTests(Stand stand)
    {
        this.stand = stand;
    }

    [Fact]
    public void ManualUpdateCheckOffersNewerVersionsAndReportsFailures()
    {
        // Counts as the automatic check, so the window's own check at start stays away.
        UpdateService.ShouldCheck(false);
        // The download folder the service serves from; each check below rewrites this file or
        // deletes it before clicking.
        var latest = Path.Combine(stand.Downloads, "latest.json");
        using (var usage = new DesktopUsage())
        using (var window = Stand.Open(usage))
        {
            var panel = Stand.All(window).OfType<UpdatePanel>().Single();
            // A check is finished once the menu item is enabled again and the panel shows the
            // expected text.
            Action<string, string> check = (version, expected) =>
            {
                if (version == null) File.Delete(latest);
                else File.WriteAllText(latest, "{\"version\":\"" + version + "\"}");
                panel.CheckItem.PerformClick();
                Stand.Wait(() => panel.CheckItem.Enabled && Stand.All(panel).Any(control => control.Text == expected));
            };
            // The running version is 1.1.6, so 1.2.0 is offered with download and release-notes
            // buttons, and 1.1.6 itself counts as up to date.
            check("1.2.0", "LoopPair 1.2.0 is available.");
            Assert.True(Stand.Find<Button>(panel, "Download update").Visible);
            Assert.True(Stand.Find<Button>(panel, "Release notes").Visible);
            check("1.1.6", "LoopPair 1.1.6 is up to date.");
            Assert.False(Stand.Find<Button>(panel, "Download update").Visible);
            // A missing file counts as a failure. The next check of 1.1.6 shows the panel
            // recovers, and the two-part version "1.2" is also treated as a failure.
            check(null, "Could not check for updates. Try again later.");
            check("1.1.6", "LoopPair 1.1.6 is up to date.");
            check("1.2", "Could not check for updates. Try again later.");
        }
    }

    [Fact]
    public void AutomaticUpdateCheckRunsOnceInTenDays()
    {
        // Stores the last check time as UTC ticks in a QWord value, which is how ShouldCheck finds
        // it.
        Action<int> checkedDaysAgo = days =>
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\CydeDor"))
                key.SetValue("ZipUpdateCheckUtc", DateTime.UtcNow.AddDays(-days).Ticks, RegistryValueKind.QWord);
        };
        checkedDaysAgo(11);
        // After 11 days the first call is allowed and the second is refused, so an allowed check
        // records itself. Passing true checks regardless.
        Assert.True(UpdateService.ShouldCheck(false));
        Assert.False(UpdateService.ShouldCheck(false));
        Assert.True(UpdateService.ShouldCheck(true));
        checkedDaysAgo(9);
        // Nine days is inside the ten-day gap.
        Assert.False(UpdateService.ShouldCheck(false));
        // A time in the future, as after the clock was moved back, does not hold checks off.
        checkedDaysAgo(-1);
        Assert.True(UpdateService.ShouldCheck(false));
    }

    [Fact]
    public void UsageReportsCarrySessionAndEmailAndStopWhenSharingIsOff()
    {
        stand.SignIn();
        using (var usage = new DesktopUsage())
        using (var window = Stand.Open(usage))
        {
            var account = Stand.Field<DesktopAccount>(window, "account");
            Stand.Wait(() => account.SignedInEmail != null);
            // Takes the 32-character lowercase hex session id from the "usage start" line that the
            // service printed.
            var session = Regex.Match(stand.Lines().Last(line => line.StartsWith("usage start ")), "session=([0-9a-f]{32}) ").Groups[1].Value;
            var tabs = Stand.All(window).OfType<DirectionTabs>().Single();
            // Selecting tab 2 sends the file transfer report; the body carries the version, 1.1.6.
            tabs.SelectedIndex = 2;
            Stand.Wait(() => stand.Lines().Contains("usage file_transfer_click session=" + session + " email=" + Stand.Member + " body=1.1.6"));
            usage.OnClosed();
            // Checked without waiting, so the close report has reached the service by the time
            // OnClosed returns.
            Assert.Contains("usage close session=" + session + " email=" + Stand.Member + " body=1.1.6", stand.Lines());

            var share = Stand.Field<ContextMenuStrip>(window, "settingsMenu").Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Share usage statistics");
            Assert.True(share.Checked);
            share.PerformClick();
            try
            {
                Assert.False(share.Checked);
                var sent = stand.Lines().Length;
                tabs.SelectedIndex = 2;
                usage.OnClosed();
                // With sharing off, one full second passes and the service must have printed no
                // new lines.
                var until = DateTime.UtcNow.AddSeconds(1);
                Stand.Wait(() => DateTime.UtcNow > until);
                Assert.Equal(sent, stand.Lines().Length);
            }
            finally
            {
                // Switches sharing back on for the tests that follow.
                share.PerformClick();
            }
        }
    }
}
