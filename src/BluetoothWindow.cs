/*
 * Builds the main form and runs the Bluetooth page. The page lists audio playback sources found by
 * device enumeration, opens an AudioPlaybackConnection to the chosen one and keeps at most one
 * connection open at a time. Each piece of translatable text is set by a callback registered with
 * the LocalizedText collection. ApplyLanguage reruns those callbacks and then passes the change on
 * to the account, the update panel and the Wi-Fi page. One CancellationTokenSource is handed to
 * the account and the update panel, and it is cancelled when the form closes and again in Dispose.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Devices.Enumeration;
using Windows.Media.Audio;

namespace Loopback
{
    /// <summary>
    /// The main window: the account and settings bar, the update banner, and the direction tabs with
    /// the Bluetooth page (phone audio played on this PC) and the Wi-Fi page.
    /// </summary>
    internal sealed class BluetoothWindow : Form
    {
        readonly DesktopUsage usage;
        readonly DesktopAccount account;
        readonly UpdatePanel updatePanel;
        readonly WifiPage wifiPage;
        /// <summary>
        /// Cancelled in both FormClosed and Dispose; the second Cancel on a source that is already
        /// cancelled has no further effect.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Collects the callbacks that set text; Apply reruns all of them, so registering a
        /// control's text here is all it takes for that text to follow a language change.
        /// </summary>
        readonly LocalizedText localized = new LocalizedText();
        readonly ContextMenuStrip settingsMenu = new ContextMenuStrip();
        readonly TabPage bluetoothPage = new TabPage();
        readonly ListBox sources = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        readonly Button refresh = new Button { AutoSize = true };
        readonly Button connect = new Button { AutoSize = true, Enabled = false };
        readonly Button disconnect = new Button { AutoSize = true, Enabled = false };
        /// <summary>
        /// A maximum height of 0 leaves the height unlimited, so long messages wrap at 440 pixels
        /// and the label grows downwards.
        /// </summary>
        readonly Label status = new Label { Dock = DockStyle.Fill, AutoSize = true, MaximumSize = new Size(440, 0) };
        /// <summary>
        /// Kept as a function so that a language change renders the status again.
        /// </summary>
        Func<string> statusText = () => "";
        /// <summary>
        /// The one open playback connection, or null. Connect always passes through Disconnect
        /// before it creates another, and Dispose releases whatever is left.
        /// </summary>
        AudioPlaybackConnection connection;

        internal BluetoothWindow(DesktopUsage usage)
        {
            this.usage = usage;
            Text = "LoopPair";
            ClientSize = new Size(640, 600);
            account = new DesktopAccount(this, lifetime.Token);
            updatePanel = new UpdatePanel(lifetime.Token);
            wifiPage = new WifiPage(account, usage);
            // Passed as a function, so usage reports read the email at send time and pick up
            // sign-ins and sign-outs that happen later.
            usage.SignedInEmail = () => account.SignedInEmail;

            // Tab indices matter: the Bluetooth page is 0, Wi-Fi is 1 and the empty file transfer
            // page is 2, the index the tests select to trigger the file transfer report.
            var tabs = new DirectionTabs(OpenFileTransfer);
            var fileTransfer = new TabPage();
            tabs.TabPages.AddRange(new[] { bluetoothPage, wifiPage, fileTransfer });
            BuildBluetoothPage();

            var settings = new Button { AutoSize = true, MinimumSize = new Size(70, 30) };
            // The menu opens at the button's lower left corner, directly below it.
            settings.Click += (_, _) => settingsMenu.Show(settings, new Point(0, settings.Height));
            var language = new ToolStripMenuItem();
            // code and name are declared inside the loop body, so each item's handlers capture
            // their own language. The callback shows the translated "System language" for the
            // "auto" entry, and Checked tracks Ui.Preference, so after a change only the chosen
            // entry stays checked.
            for (var index = 0; index < Ui.Codes.Length; index++)
            {
                var code = Ui.Codes[index];
                var name = Ui.LanguageNames[index];
                var item = new ToolStripMenuItem();
                item.Click += (_, _) =>
                {
                    // SavePreference returns false for a code it refuses, and in that case the
                    // window is not rendered again.
                    if (Ui.SavePreference(code)) ApplyLanguage();
                };
                localized.Add(() =>
                {
                    item.Text = code == "auto" ? Ui.Text("System language") : name;
                    item.Checked = code == Ui.Preference;
                });
                language.DropDownItems.Add(item);
            }
            var shareUsage = new ToolStripMenuItem { Checked = usage.Enabled };
            // Checked is read back from usage.Enabled instead of being flipped, so the box shows
            // whatever state was actually saved.
            shareUsage.Click += (_, _) =>
            {
                usage.SavePreference(!usage.Enabled);
                shareUsage.Checked = usage.Enabled;
            };
            settingsMenu.Items.Add(language);
            settingsMenu.Items.Add(shareUsage);
            // The manual check item is added only when UsesStoreUpdates is false; otherwise the
            // menu holds just the language and usage items.
            if (!UpdateService.UsesStoreUpdates) settingsMenu.Items.Add(updatePanel.CheckItem);

            // With right-to-left flow the settings button, added first, sits at the right edge and
            // the account button sits to its left.
            var bar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 0) };
            bar.Controls.Add(settings);
            bar.Controls.Add(account.Button);
            // Docking runs from the last added control, so the bar sits above the update banner and
            // the tabs fill the rest.
            Controls.Add(tabs);
            Controls.Add(updatePanel);
            Controls.Add(bar);

            localized.Add(() =>
            {
                bluetoothPage.Text = Ui.Text("Phone audio → PC");
                bluetoothPage.AccessibleName = bluetoothPage.Text;
                bluetoothPage.ToolTipText = bluetoothPage.Text + " · Bluetooth";
                fileTransfer.ToolTipText = Ui.Text("File transfer");
                settings.Text = Ui.Text("Settings");
                language.Text = Ui.Text("Language");
                shareUsage.Text = Ui.Text("Share usage statistics");
            });

            // The device listing is started before account restore and the launch update check are
            // awaited, and it is awaited last, so the enumeration overlaps the other two steps.
            Shown += async (_, _) =>
            {
                usage.OnShown();
                var listing = RefreshSources();
                await account.Restore();
                if (!UpdateService.UsesStoreUpdates) await updatePanel.CheckOnLaunch();
                await listing;
            };
            FormClosed += (_, _) => lifetime.Cancel();
        }

        void BuildBluetoothPage()
        {
            // Five rows: heading, instructions, source list, buttons and status. Only row 2, the
            // list, is a 100 percent row, so it takes all the height the auto-sized rows leave
            // over.
            var layout = new TableLayoutPanel { ColumnCount = 1, RowCount = 5, Dock = DockStyle.Fill, Padding = new Padding(20) };
            for (var row = 0; row < layout.RowCount; row++)
                layout.RowStyles.Add(new RowStyle(row == 2 ? SizeType.Percent : SizeType.AutoSize, row == 2 ? 100 : 0));
            var heading = new Label { AutoSize = true, Font = new Font("Segoe UI", 20, FontStyle.Bold) };
            var instructions = new Label { AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(3, 4, 3, 12) };
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.AddRange(new Control[] { refresh, connect, disconnect });
            layout.Controls.Add(heading, 0, 0);
            layout.Controls.Add(instructions, 0, 1);
            layout.Controls.Add(sources, 0, 2);
            layout.Controls.Add(buttons, 0, 3);
            layout.Controls.Add(status, 0, 4);
            bluetoothPage.Controls.Add(layout);
            localized.Add(() =>
            {
                heading.Text = Ui.Text("Phone audio → PC");
                instructions.Text = "Bluetooth · " + Ui.Text("Pair your phone with this PC, then choose it and connect.");
                refresh.Text = Ui.Text("Refresh");
                connect.Text = Ui.Text("Connect");
                disconnect.Text = Ui.Text("Disconnect");
                // Calling the stored function renders the current status again in the new
                // language, including the device name it captured.
                status.Text = statusText();
                // Each item is set again so the placeholder for an unnamed device is translated.
                for (var index = 0; index < sources.Items.Count; index++)
                    sources.Items[index] = sources.Items[index];
            });
            refresh.Click += async (_, _) => await RefreshSources();
            connect.Click += async (_, _) => await Connect();
            disconnect.Click += (_, _) => Disconnect();
            // Connect can only be pressed while a source is selected.
            sources.SelectedIndexChanged += (_, _) => connect.Enabled = sources.SelectedItem != null;
        }

        internal void ApplyLanguage()
        {
            // The window's own text is set first; the three parts that keep their own text are
            // then told in turn.
            localized.Apply();
            account.ApplyLanguage();
            updatePanel.ApplyLanguage();
            wifiPage.ApplyLanguage();
        }

        /// <summary>
        /// Stores the function so that later language changes can render it again, then shows it
        /// now.
        /// </summary>
        void SetStatus(Func<string> text)
        {
            statusText = text;
            status.Text = text();
        }

        async Task RefreshSources()
        {
            // Refresh is disabled while the search runs, so repeated clicks cannot start
            // overlapping enumerations.
            refresh.Enabled = false;
            var devices = await DeviceInformation.FindAllAsync(AudioPlaybackConnection.GetDeviceSelector());
            // The window may have been closed during the await; in that case its controls are left
            // untouched.
            if (IsDisposed) return;
            sources.Items.Clear();
            foreach (var device in devices)
                sources.Items.Add(new AudioSource(device));
            refresh.Enabled = true;
            // Clearing the list removes the selection, so Connect stays disabled until the user
            // picks a source again.
            connect.Enabled = sources.SelectedItem != null;
        }

        async Task Connect()
        {
            if (!(sources.SelectedItem is AudioSource source)) return;
            connect.Enabled = false;
            // Any open connection is closed first. Its "Disconnected." status is replaced below by
            // the result of this attempt.
            Disconnect();
            // TryCreateFromId can give null, and that case goes straight to the failure branch
            // with opened still false.
            connection = AudioPlaybackConnection.TryCreateFromId(source.Id);
            var opened = false;
            if (connection != null)
            {
                await connection.StartAsync();
                // Only a Success status counts as connected; any other result, or a null
                // connection, is reported as a failure.
                opened = (await connection.OpenAsync()).Status == AudioPlaybackConnectionOpenResultStatus.Success;
            }
            if (IsDisposed) return;
            if (opened)
            {
                SetStatus(() => Ui.Text("Connected to {0}.", source.Name));
                usage.ReportBluetoothConnected();
            }
            else
            {
                // A failed connection is released and cleared, so Disconnect stays disabled and
                // the next Connect starts from nothing.
                connection?.Dispose();
                connection = null;
                SetStatus(() => Ui.Text("Could not connect to {0}.", source.Name));
            }
            disconnect.Enabled = connection != null;
            connect.Enabled = sources.SelectedItem != null;
        }

        void Disconnect()
        {
            // With nothing open the status is left as it is, so a first Connect does not show
            // "Disconnected." at all.
            if (connection == null) return;
            connection.Dispose();
            connection = null;
            disconnect.Enabled = false;
            SetStatus(() => Ui.Text("Disconnected."));
        }

        void OpenFileTransfer()
        {
            // The click is reported before the browser is launched, so it is counted even when no
            // browser opens.
            usage.ReportFileTransferClicked();
            // With no browser to open, the click has no further effect.
            try { Process.Start(new ProcessStartInfo(DesktopAccount.WebPage("/transfer")) { UseShellExecute = true }); }
            catch (Win32Exception) { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                connection?.Dispose();
                connection = null;
                // The settings menu is not one of the form's controls, so the base Dispose does
                // not release it; it is released here.
                settingsMenu.Dispose();
                lifetime.Cancel();
            }
            base.Dispose(disposing);
        }
    }
}
