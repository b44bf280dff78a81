/*
 * Tests for the Wi-Fi sharing tab that open the real main window against the shared services
 * process and click its buttons. Results are checked by the status texts the page shows, by the
 * clipboard, by a raw TCP client playing the phone, and by counting the "usage" lines the services
 * process prints for reported actions. One test loads the portable build by reflection and checks
 * how it unpacks its helper executable into the local application data folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[Collection("LoopPair")]
public sealed class WifiTests
{
    readonly Stand stand;

    public WifiTests(Stand stand)
    {
        this.stand = stand;
    }

    internal static bool Shows(Control page, string text)
    {
        // True when any control at any depth under the page has exactly this text.
        return Stand.All(page).Any(control => control.Text == text);
    }

    /// <summary>
    /// Brings the Wi-Fi tab to the front, as its buttons only take clicks there.
    /// </summary>
    internal static WifiPage Page(Form window)
    {
        // Single throws unless the window holds exactly one Wi-Fi page, and the cast assumes its
        // parent is the tab control.
        var page = Stand.All(window).OfType<WifiPage>().Single();
        ((TabControl)page.Parent).SelectedTab = page;
        return page;
    }

    int Reports(string action)
    {
        // Earlier tests leave lines in the shared output, so callers compare a count taken before
        // the action with one taken after.
        return stand.Lines().Count(line => line.StartsWith("usage " + action + " "));
    }

    [Fact]
    public void LocalSharingShowsLinkAndQrFollowsThePhoneAndStops()
    {
        using (var usage = new DesktopUsage())
        using (var window = Stand.Open(usage))
        {
            var page = Page(window);
            var reported = Reports("wifi_lan_share_start");
            Stand.Find<Button>(page, "Start sharing").PerformClick();
            var link = Stand.All(page).OfType<TextBox>().Single();
            // The link and the QR image fill in asynchronously, so the loop is pumped until both
            // are present.
            Stand.Wait(() => link.Text.StartsWith("http://127.0.0.1:") && Stand.All(page).OfType<PictureBox>().Single().Image != null);
            Stand.Find<Button>(page, "Copy link").PerformClick();
            Assert.True(Shows(page, "Listening link copied."));
            Assert.Equal(link.Text, Clipboard.GetText());
            Stand.Find<Button>(page, "Copy QR code").PerformClick();
            Assert.True(Shows(page, "QR code image copied."));

            var address = new Uri(link.Text);
            // A plain HTTP request to the shared link plays the phone; the connected message must
            // appear while the socket is still open.
            using (var phone = new TcpClient(address.Host, address.Port))
            {
                var request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: " + address.Authority + "\r\n\r\n");
                phone.GetStream().Write(request, 0, request.Length);
                Stand.Wait(() => Shows(page, "Phone connected."));
            }
            // Leaving the using block closes the socket, which the page reports as the phone
            // disconnecting.
            Stand.Wait(() => Shows(page, "Phone disconnected. The link is ready for another connection."));
            Stand.Find<Button>(page, "Stop").PerformClick();
            Stand.Wait(() => Shows(page, "Sharing stopped."));
            Assert.Equal("", link.Text);
            // One start report for one start, whatever earlier tests printed.
            Assert.Equal(reported + 1, Reports("wifi_lan_share_start"));
        }
    }

    [Fact]
    public void SignedOutInternetSharingAndMissingHelperStartNothing()
    {
        // Removing the stored session makes this window start signed out; false means no error if
        // it is already gone.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\CydeDor"))
            key.DeleteValue("DesktopSession", false);
        // Moving the helper folder away beside the test binaries makes it look missing to the
        // page.
        var folder = Path.Combine(Stand.Here, "wifi");
        using (var usage = new DesktopUsage())
        using (var window = Stand.Open(usage))
        {
            var page = Page(window);
            var start = Stand.Find<Button>(page, "Start sharing");
            var internet = Stand.Find<CheckBox>(page, "Internet");
            internet.Checked = true;
            start.PerformClick();
            // The refusal comes before any await, so no helper was started.
            Assert.True(Shows(page, "Sign in to LoopPair to share over the internet."));
            Assert.True(start.Enabled);

            internet.Checked = false;
            Directory.Move(folder, folder + ".away");
            try
            {
                start.PerformClick();
                Stand.Wait(() => Shows(page, "Wi-Fi files are missing. Keep the wifi folder next to LoopPair.exe."));
            }
            finally
            {
                // Moved back in finally even if the wait times out, since later tests need the
                // folder.
                Directory.Move(folder + ".away", folder);
            }
        }
    }

    [Fact]
    public void InternetSharingNeedsAPaidPlanAndShowsHelperErrors()
    {
        // Stores the token in the registry before the window opens, so the window starts signed
        // in.
        stand.SignIn();
        using (var usage = new DesktopUsage())
        using (var window = Stand.Open(usage))
        {
            var account = Stand.Field<DesktopAccount>(window, "account");
            // The account fetches its sharing token in the background; a start before it arrives
            // would be treated as signed out.
            Stand.Wait(() => account.InternetSharingToken != null);
            var page = Page(window);
            var start = Stand.Find<Button>(page, "Start sharing");
            Stand.Find<CheckBox>(page, "Internet").Checked = true;
            start.PerformClick();
            // With no plan set for the member, the start is refused; waiting for the button to be
            // enabled again shows the attempt has finished.
            Stand.Wait(() => start.Enabled && Shows(page, "An active paid plan is required for internet sharing."));

            // Gives the member a paid plan through the services process; the finally block takes
            // it back so later tests see no plan.
            stand.Plan("relay-monthly");
            var site = Environment.GetEnvironmentVariable("CYDEDOR_ACCOUNT_SITE");
            try
            {
                var reported = Reports("wifi_internet_share_start");
                start.PerformClick();
                // A non-empty link means sharing over the internet has started.
                Stand.Wait(() => Stand.All(page).OfType<TextBox>().Single().Text.Length > 0);
                Stand.Wait(() => Reports("wifi_internet_share_start") == reported + 1);
                Stand.Find<Button>(page, "Stop").PerformClick();
                Stand.Wait(() => start.Enabled);

                // The helper inherits an address where no service answers.
                Environment.SetEnvironmentVariable("CYDEDOR_ACCOUNT_SITE", "http://127.0.0.1:9");
                start.PerformClick();
                Stand.Wait(() => start.Enabled && Stand.All(page).Any(control => control.Text.StartsWith("Could not reach the CydeDor relay service: ")));
            }
            finally
            {
                // The environment is process-wide and shared with later tests, so the address is
                // restored even on failure.
                Environment.SetEnvironmentVariable("CYDEDOR_ACCOUNT_SITE", site);
                stand.Plan(null);
            }
        }
    }

    [Fact]
    public void PortableBuildUnpacksItsHelperOnceAndReplacesAChangedCopy()
    {
        // The expected folder is named by the uppercase hex SHA-256 of the helper in the plain
        // build's wifi folder.
        var helper = File.ReadAllBytes(Path.Combine(Stand.Here, "wifi", "CydeDor.Wifi.exe"));
        string hash;
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(helper)).Replace("-", "");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeDor", "Portable", hash);
        // The build that carries the helper, loaded beside the plain LoopPair the other tests use.
        var portable = Assembly.Load(File.ReadAllBytes(Path.Combine(Stand.Here, "portable", "LoopPair.exe")));
        // Calls the portable build's private static resolver, which returns the helper's path.
        Func<string> resolve = () => (string)portable.GetType("WifiExecutable").GetMethod("Resolve", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        // Deleted first so the first call has to unpack.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        try
        {
            var path = resolve();
            Assert.Equal(Path.Combine(folder, "CydeDor.Wifi.exe"), path);
            Assert.Equal(helper, File.ReadAllBytes(path));
            // Unpacking leaves no temporary files behind.
            Assert.Empty(Directory.GetFiles(folder, "*.tmp"));
            // A second call with the copy unchanged returns the same path.
            Assert.Equal(path, resolve());
            // Overwriting the copy with two other bytes makes its content differ, so the next call
            // must put the original bytes back at the same path.
            File.WriteAllBytes(path, new byte[] { 77, 90 });
            Assert.Equal(path, resolve());
            Assert.Equal(helper, File.ReadAllBytes(path));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
