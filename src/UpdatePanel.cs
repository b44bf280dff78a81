/*
 * Shows a top-docked strip that reports update checks and, when an update is found, offers buttons
 * to download it, read its notes or put it off. Checks go through UpdateService, either from
 * CheckItem as a manual check or once at launch after a short delay. The checking flag stops runs
 * from overlapping and disables the menu item while one is running. Every result lands in offer
 * and message, and ApplyLanguage rebuilds all captions and visibility from those fields, so it
 * must run after any change to them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

internal sealed class UpdatePanel : FlowLayoutPanel {
    internal readonly ToolStripMenuItem CheckItem = new ToolStripMenuItem();
    private readonly Label status = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly Button download = new Button { AutoSize = true };
    private readonly Button notes = new Button { AutoSize = true };
    private readonly Button later = new Button { AutoSize = true };
    private readonly CancellationToken cancellation;
    /// <summary>
    /// The update found by the last check, or null; download and notes do nothing while it is null.
    /// </summary>
    private AvailableUpdate offer;
    /// <summary>
    /// An untranslated format string whose {0} is the current version label; when set, it takes
    /// priority over offer in the status text.
    /// </summary>
    private string message;
    private bool checking;

    internal UpdatePanel(CancellationToken cancellation) {
        this.cancellation = cancellation;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Dock = DockStyle.Top;
        Padding = new Padding(12, 3, 12, 5);
        BackColor = SystemColors.ControlLight;
        Controls.AddRange(new Control[] { status, download, notes, later });
        Visible = false;
        CheckItem.Click += async delegate { await Check(true); };
        download.Click += delegate { if (offer != null) Open(offer.Download); };
        notes.Click += delegate { if (offer != null) Open(offer.Notes); };
        // Clearing both fields makes ApplyLanguage hide the whole panel.
        later.Click += delegate { offer = null; message = null; ApplyLanguage(); };
        ApplyLanguage();
    }

    internal async Task CheckOnLaunch() {
        try {
            await Task.Delay(1500, cancellation);
            await Check(false);
        } catch (OperationCanceledException) {}
    }

    private async Task Check(bool manual) {
        // A second click during a check returns here without starting another request.
        if (checking || cancellation.IsCancellationRequested || !UpdateService.ShouldCheck(manual)) return;
        checking = true;
        CheckItem.Enabled = false;
        if (manual) {
            offer = null;
            message = "Checking for updates…";
            ApplyLanguage();
        }
        try {
            AvailableUpdate result = await UpdateService.CheckAsync(cancellation);
            // The form may have closed during the await, so its controls are left alone.
            if (cancellation.IsCancellationRequested || IsDisposed) return;
            offer = result;
            // An automatic check that finds nothing leaves message null, so the panel stays
            // hidden; a manual one reports that the version is current.
            message = result == null && manual ? "LoopPair {0} is up to date." : null;
        } catch (OperationCanceledException) {
            CheckFailed(manual);
        } catch (HttpRequestException) {
            CheckFailed(manual);
        } catch (IOException) {
            CheckFailed(manual);
        } catch (InvalidDataException) {
            CheckFailed(manual);
        } catch (SerializationException) {
            CheckFailed(manual);
        } catch (XmlException) {
            CheckFailed(manual);
        } finally {
            checking = false;
            if (!cancellation.IsCancellationRequested && !IsDisposed) {
                CheckItem.Enabled = true;
                ApplyLanguage();
            }
        }
    }

    private void CheckFailed(bool manual) {
        // Automatic checks fail silently and keep whatever offer was already shown.
        if (manual) message = "Could not check for updates. Try again later.";
    }

    internal void ApplyLanguage() {
        CheckItem.Text = Ui.Text("Check for updates");
        download.Text = Ui.Text("Download update");
        notes.Text = Ui.Text("Release notes");
        later.Text = Ui.Text(offer == null ? "Dismiss" : "Later");
        status.Text = message != null ? Ui.Text(message, UpdateService.VersionLabel(UpdateService.CurrentVersion)) :
            offer != null ? Ui.Text("LoopPair {0} is available.", UpdateService.VersionLabel(offer.Version)) : "";
        download.Visible = notes.Visible = offer != null;
        // Hiding this button during a check keeps the user from clearing the "Checking" message
        // halfway through.
        later.Visible = !checking;
        Visible = message != null || offer != null;
    }

    private void Open(Uri url) {
        try {
            // Shell execution hands the link to the default browser; if no handler exists, this
            // throws Win32Exception.
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        } catch (Win32Exception) {
            message = "Could not open the download page.";
            ApplyLanguage();
        }
    }
}
