/*
 * Tests of the main window's tabs and its Bluetooth page, run in the shared collection so usage
 * reports reach the same services process. The Bluetooth test supplies audio sources through an
 * environment variable and changes it mid-test, so a selected source is gone by the second
 * connect.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[Collection("LoopPair")]
public sealed class WindowTests
{
    readonly Stand stand;

    public WindowTests(Stand stand)
    {
        this.stand = stand;
    }

    [Fact]
    public void WindowOpensWithBluetoothWifiAndFileTransferTabs()
    {
        using (var usage = new DesktopUsage())
        using (var window = Stand.Open(usage))
        {
            var tabs = Stand.All(window).OfType<DirectionTabs>().Single();
            // Only the end of the first tab's tooltip is checked.
            Assert.EndsWith(" · Bluetooth", tabs.TabPages[0].ToolTipText);
            Assert.IsType<WifiPage>(tabs.TabPages[1]);
            Assert.Equal("File transfer", tabs.TabPages[2].ToolTipText);
            // The fixture emptied the registry key, so the account starts signed out.
            Assert.Equal("Sign in", Stand.Field<DesktopAccount>(window, "account").Button.Text);
            // Choosing file transfer reports the click and leaves the selected tab as it was.
            tabs.SelectedIndex = 2;
            Assert.Equal(0, tabs.SelectedIndex);
            // The report reaches the services output asynchronously, so it is polled.
            Stand.Wait(() => stand.Lines().Any(line => line.StartsWith("usage file_transfer_click ")));
        }
    }

    [Fact]
    public void BluetoothPageListsConnectsAndFailsForAGoneSource()
    {
        // Entries are id=name pairs split by semicolons; the empty name of the second is expected
        // to show as "Unknown Bluetooth device".
        Environment.SetEnvironmentVariable("BLUETOOTH_AUDIO_SOURCES", "pixel=Pixel 8;quiet=");
        try
        {
            using (var usage = new DesktopUsage())
            using (var window = Stand.Open(usage))
            {
                var sources = Stand.All(window).OfType<ListBox>().Single();
                Stand.Wait(() => sources.Items.Count == 2);
                Assert.Equal(new[] { "Pixel 8", "Unknown Bluetooth device" }, sources.Items.Cast<object>().Select(item => item.ToString()));
                var connect = Stand.Find<Button>(window, "Connect");
                // Connect stays disabled until a source is selected.
                Assert.False(connect.Enabled);
                sources.SelectedIndex = 0;
                connect.PerformClick();
                Stand.Wait(() => Stand.All(window).Any(control => control.Text == "Connected to Pixel 8."));
                Stand.Wait(() => stand.Lines().Any(line => line.StartsWith("usage bluetooth_connect ")));
                Stand.Find<Button>(window, "Disconnect").PerformClick();
                Assert.Contains(Stand.All(window), control => control.Text == "Disconnected.");

                // Pixel 8 is removed while still selected, so the next connect targets a source
                // that no longer exists.
                Environment.SetEnvironmentVariable("BLUETOOTH_AUDIO_SOURCES", "quiet=");
                connect.PerformClick();
                Stand.Wait(() => Stand.All(window).Any(control => control.Text == "Could not connect to Pixel 8."));
                Assert.False(Stand.Find<Button>(window, "Disconnect").Enabled);
                Stand.Find<Button>(window, "Refresh").PerformClick();
                // Refresh reads the variable again, leaving one source.
                Stand.Wait(() => sources.Items.Count == 1);
            }
        }
        finally
        {
            // Cleared in finally so later tests start without the variable.
            Environment.SetEnvironmentVariable("BLUETOOTH_AUDIO_SOURCES", null);
        }
    }
}
