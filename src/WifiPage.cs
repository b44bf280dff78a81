/*
 * Runs a helper child process that shares PC audio to a phone, either on the local Wi-Fi or over
 * the internet when the Internet box is checked. Share starts the helper and, in internet mode,
 * passes it the account's sharing token on standard input. It then reads the helper's output and
 * error streams line by line, turning LINK and QR lines into a copyable link and QR image. When
 * the helper exits, Share maps the exit code and error text to a final status. StopSharing and
 * Dispose close the helper's input and kill it if it outlives a timeout. The running process, the
 * stopping and closing flags and the current status function are shared by all of these paths.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class WifiPage : TabPage
{
    /// <summary>
    /// Reused both by the check before launch and by the mapping of helper exit code 3.
    /// </summary>
    const string SignInRequired = "Sign in to LoopPair to share over the internet.";
    const string PaidPlanRequired = "An active paid plan is required for internet sharing.";
    readonly DesktopAccount account;
    readonly DesktopUsage usage;
    readonly Button start = new Button { AutoSize = true };
    readonly Button stop = new Button { AutoSize = true, Enabled = false };
    readonly Button copyLink = new Button { AutoSize = true, Enabled = false };
    readonly Button copyQr = new Button { AutoSize = true, Enabled = false };
    readonly CheckBox internetMode = new CheckBox { AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
    readonly TextBox link = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
    readonly PictureBox qr = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
    readonly Label status = new Label { Dock = DockStyle.Fill, AutoSize = true, MaximumSize = new Size(440, 0) };
    readonly Label relaySummary = new Label { AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, TextAlign = ContentAlignment.TopRight, MaximumSize = new Size(205, 0), Margin = new Padding(10, 10, 3, 4), Visible = false };
    readonly LocalizedText localized = new LocalizedText();
    /// <summary>
    /// Kept as a function rather than a string so that a language change can re-render whatever
    /// status is current.
    /// </summary>
    Func<string> statusText = () => Ui.Text("Sharing is off.");
    /// <summary>
    /// The running helper, or null when none is running. Share refuses to start while it is set, so
    /// at most one helper runs at a time.
    /// </summary>
    Process? sender;
    /// <summary>
    /// Set by StopSharing to suppress output handling and the exit-code error mapping. Share's
    /// finally block resets it.
    /// </summary>
    bool stopping;
    /// <summary>
    /// Set once by Dispose. After that, Share no longer touches any controls.
    /// </summary>
    bool closing;

    internal WifiPage(DesktopAccount account, DesktopUsage usage)
    {
        this.account = account;
        this.usage = usage;
        // Both handlers are removed again in Dispose.
        account.SignedOut += StopInternetSharing;
        account.RelaySummaryChanged += UpdateRelaySummary;
        var layout = new TableLayoutPanel { ColumnCount = 2, RowCount = 7, Dock = DockStyle.Fill, Padding = new Padding(20) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Row 4, the QR frame, takes all leftover height; every other row sizes to its content.
        for (var row = 0; row < layout.RowCount; row++)
            layout.RowStyles.Add(new RowStyle(row == 4 ? SizeType.Percent : SizeType.AutoSize, row == 4 ? 100 : 0));
        var heading = new Label { AutoSize = true, Font = new Font("Segoe UI", 20, FontStyle.Bold) };
        layout.Controls.Add(heading, 0, 0);
        var instructions = new Label { AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(3, 4, 3, 12) };
        layout.Controls.Add(instructions, 0, 1);
        // The relay summary sits in the right column beside the heading, instructions and buttons.
        layout.Controls.Add(relaySummary, 1, 0);
        layout.SetRowSpan(relaySummary, 3);
        // The wording depends on the Internet box, so it is rebuilt when that box changes and on
        // each language change.
        Action updateInstructions = () => instructions.Text = "Wi-Fi · " + (internetMode.Checked ? Ui.Text("Scan to listen over the internet.") : Ui.Text("Connect to the same Wi-Fi, then scan the code or open the link."));
        internetMode.CheckedChanged += (_, _) => updateInstructions();
        // This block is handed to localized, whose Apply is what ApplyLanguage calls. Status text
        // is re-rendered from statusText so the current message follows the new language.
        localized.Add(() =>
        {
            Text = Ui.Text("PC audio → Phone");
            AccessibleName = Text;
            ToolTipText = Text + " · Wi-Fi";
            heading.Text = Text;
            updateInstructions();
            start.Text = Ui.Text("Start sharing");
            stop.Text = Ui.Text("Stop");
            copyLink.Text = Ui.Text("Copy link");
            copyQr.Text = Ui.Text("Copy QR code");
            internetMode.Text = Ui.Text("Internet");
            link.AccessibleName = Ui.Text("Listening link");
            qr.AccessibleName = Ui.Text("QR code for the listening link");
            status.AccessibleName = Ui.Text("Wi-Fi status");
            status.Text = statusText();
            UpdateRelaySummary();
        });

        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(start);
        buttons.Controls.Add(stop);
        buttons.Controls.Add(internetMode);
        layout.Controls.Add(buttons, 0, 2);

        layout.Controls.Add(link, 0, 3);
        layout.SetColumnSpan(link, 2);

        // The QR stays square and centered in the remaining area, up to a DPI-scaled size.
        var qrFrame = new Panel { Dock = DockStyle.Fill };
        qrFrame.Controls.Add(qr);
        qrFrame.ClientSizeChanged += (_, _) =>
        {
            using var graphics = qrFrame.CreateGraphics();
            // DpiX is cast to int before scaling. At 144 DPI the cap is 260*144/96 = 390; in a
            // 300×500 frame the edge becomes 300, placed at (0, 100).
            var edge = Math.Min(260 * (int)graphics.DpiX / 96, Math.Min(qrFrame.ClientSize.Width, qrFrame.ClientSize.Height));
            qr.SetBounds((qrFrame.ClientSize.Width - edge) / 2, (qrFrame.ClientSize.Height - edge) / 2, edge, edge);
        };
        layout.Controls.Add(qrFrame, 0, 4);
        layout.SetColumnSpan(qrFrame, 2);

        var copy = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        copy.Controls.Add(copyLink);
        copy.Controls.Add(copyQr);
        layout.Controls.Add(copy, 0, 5);
        layout.SetColumnSpan(copy, 2);

        layout.Controls.Add(status, 0, 6);
        layout.SetColumnSpan(status, 2);
        Controls.Add(layout);
        start.Click += async (_, _) => await Share();
        stop.Click += async (_, _) => await StopSharing();
        copyLink.Click += (_, _) =>
        {
            // With no link shown, the click does nothing.
            if (link.Text.Length > 0)
                CopyData(new DataObject(DataFormats.UnicodeText, link.Text), "Listening link copied.");
        };
        copyQr.Click += (_, _) =>
        {
            if (qr.Image == null) return;
            // The bitmap copy is disposed as soon as CopyData returns.
            using var image = new Bitmap(qr.Image);
            var data = new DataObject();
            data.SetImage(image);
            CopyData(data, "QR code image copied.");
        };
    }

    internal void ApplyLanguage()
    {
        localized.Apply();
    }

    void UpdateRelaySummary()
    {
        relaySummary.Text = account.RelaySummaryText();
        // The label is hidden whenever the account reports an empty summary.
        relaySummary.Visible = relaySummary.Text.Length > 0;
    }

    void SetStatus(Func<string> text)
    {
        // Stores the function for later re-translation and shows its result now.
        statusText = text;
        status.Text = text();
    }

    void CopyData(DataObject data, string message)
    {
        try
        {
            // Retries up to 5 times, 80 ms apart; ExternalException means the clipboard stayed
            // unavailable.
            Clipboard.SetDataObject(data, true, 5, 80);
            SetStatus(() => Ui.Text(message));
        }
        catch (ExternalException) { SetStatus(() => Ui.Text("Could not access the clipboard. Try again.")); }
    }

    async Task Share()
    {
        if (sender != null || closing) return;
        var internet = internetMode.Checked;
        // Fails fast before any process is built. The token is read again after the await below,
        // because a sign-out can happen in between.
        if (internet && account.InternetSharingToken == null)
        {
            SetStatus(() => Ui.Text(SignInRequired));
            return;
        }
        var child = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                Arguments = internet ? "--desktop-child --internet" : "--desktop-child",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            }
        };
        // Final status shown by the finally block. Each failure path replaces it; a normal or
        // requested stop keeps this text.
        Func<string> ended = () => Ui.Text("Sharing stopped.");
        var errors = new StringBuilder();
        // Set for exit codes 3 and 4 so the account session is restored once cleanup is done.
        var startsSession = false;
        // Ensures usage is reported at most once per run.
        var shareReported = false;
        start.Enabled = false;
        internetMode.Enabled = false;
        SetStatus(() => internet ? Ui.Text("Starting internet sharing…") : Ui.Text("Starting Wi-Fi sharing…"));
        try
        {
            // The executable path is resolved off the UI thread; an empty result means it was not
            // found.
            child.StartInfo.FileName = await Task.Run(() => WifiExecutable.Resolve());
            // The page was disposed during the await; return without spawning, and the finally
            // block skips all UI work.
            if (closing) return;
            if (child.StartInfo.FileName.Length == 0)
            {
                ended = () => Ui.Text("Wi-Fi files are missing. Keep the wifi folder next to LoopPair.exe.");
                return;
            }
            var internetToken = internet ? account.InternetSharingToken : null;
            if (internet && internetToken == null)
            {
                ended = () => Ui.Text(SignInRequired);
                return;
            }
            child.Start();
            // Assigned only after Start succeeds, so the catch block kills only a process that
            // really started.
            sender = child;
            if (internet)
            {
                // The token goes to the helper as a single newline-terminated ASCII line, flushed
                // immediately.
                var tokenLine = Encoding.ASCII.GetBytes(internetToken + "\n");
                child.StandardInput.BaseStream.Write(tokenLine, 0, tokenLine.Length);
                child.StandardInput.BaseStream.Flush();
            }
            stop.Enabled = true;
            void HandleOutput(string line)
            {
                ShowOutput(line);
                // Runs after ShowOutput, so a non-empty link confirms the LINK line was actually
                // displayed and not skipped.
                if (!shareReported && !closing && !stopping && line.StartsWith("LINK ", StringComparison.Ordinal) && link.Text.Length > 0)
                {
                    shareReported = true;
                    usage.ReportWifiShareStarted(internet);
                }
            }
            void HandleError(string line)
            {
                // A line is appended whenever the buffer is under 1200 characters, so the total
                // can overshoot by one line.
                if (errors.Length < 1200) errors.AppendLine(line);
                // Error lines appear as status only once a link is showing. Earlier ones are just
                // collected for the exit diagnosis.
                if (!closing && !stopping && link.Text.Length > 0) SetStatus(() => Ui.HelperError(line));
            }
            var reads = new[]
            {
                ReadLines(child.StandardOutput, HandleOutput),
                ReadLines(child.StandardError, HandleError)
            };
            // Both pipes are drained together until end of stream, so neither can fill up and
            // block the helper, before waiting for it to exit.
            await Task.WhenAll(reads);
            await Task.Run(() => child.WaitForExit());
            if (!stopping && child.ExitCode != 0)
            {
                var diagnostic = errors.ToString().Trim();
                // Exit codes 3 and 4 are checked first and only in internet mode. Otherwise the
                // collected error text decides the message.
                if (internet && child.ExitCode == 3)
                {
                    startsSession = true;
                    ended = () => Ui.Text(SignInRequired);
                }
                else if (internet && child.ExitCode == 4)
                {
                    startsSession = true;
                    ended = () => Ui.Text(PaidPlanRequired);
                }
                else if (diagnostic.Contains("Microsoft.NETCore.App") || diagnostic.Contains("Microsoft.AspNetCore.App"))
                    ended = () => Ui.Text("Wi-Fi sharing requires the ASP.NET Core .NET 10 Runtime.");
                else if (diagnostic.Length > 0)
                {
                    // Only the first line is shown; for example, "Bad port\n  at Main" becomes
                    // "Bad port".
                    var firstError = diagnostic.Split('\n')[0].Trim();
                    ended = () => Ui.HelperError(firstError);
                }
                else ended = () => Ui.Text("Wi-Fi sharing could not start.");
            }
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(sender, child)) ForceStop(child);
            // Eight hex digits of the base exception's HResult; for example, -2147467259 becomes
            // "80004005".
            var code = ex.GetBaseException().HResult.ToString("X8");
            ended = () => Ui.Text("Wi-Fi sharing could not start.") + $" (0x{code})";
        }
        finally
        {
            if (ReferenceEquals(sender, child)) sender = null;
            child.Dispose();
            // While closing, the controls are being disposed, so none of them are updated.
            if (!closing)
            {
                stopping = false;
                ClearPairing();
                SetStatus(ended);
                start.Enabled = true;
                internetMode.Enabled = true;
                stop.Enabled = false;
            }
        }
        // Runs after the finally block, so the buttons are already re-enabled when the restore
        // starts.
        if (startsSession && !closing)
            await account.Restore(null);
    }

    async void StopInternetSharing()
    {
        // The Internet box is disabled while a helper runs, so its state matches the running mode
        // and only an internet share is stopped on sign-out.
        if (internetMode.Checked && sender != null) await StopSharing();
    }

    static async Task ReadLines(StreamReader reader, Action<string> handle)
    {
        string? line;
        // Returns when the stream ends, which happens once the helper exits or closes that stream.
        while ((line = await reader.ReadLineAsync()) != null)
            handle(line);
    }

    // Shows the listening link and its QR code.
    void ShowOutput(string line)
    {
        if (closing || stopping) return;
        if (line.StartsWith("LINK ", StringComparison.Ordinal))
        {
            // Everything after the "LINK " prefix becomes the link.
            link.Text = line.Substring(5);
            copyLink.Enabled = true;
            SetStatus(() => Ui.Text("Ready. Open the link on your phone and tap Start listening."));
        }
        else if (line.StartsWith("QR ", StringComparison.Ordinal))
        {
            try
            {
                // The payload after "QR " is base64 image data. It is copied into a new Bitmap so
                // the displayed image does not depend on the stream disposed here, and the
                // previous image is released.
                var png = Convert.FromBase64String(line.Substring(3));
                using var stream = new MemoryStream(png);
                using var source = Image.FromStream(stream);
                qr.Image?.Dispose();
                qr.Image = new Bitmap(source);
                copyQr.Enabled = true;
            }
            catch (FormatException) { SetStatus(() => Ui.Text("Could not display the QR code. Use the listening link.")); }
            catch (ArgumentException) { SetStatus(() => Ui.Text("Could not display the QR code. Use the listening link.")); }
        }
        else if (line == "Phone connected.")
            SetStatus(() => Ui.Text("Phone connected."));
        else if (line == "Phone session ended.")
            SetStatus(() => Ui.Text("Phone disconnected. The link is ready for another connection."));
    }

    // Ends the pairing immediately and gives the helper a short time to exit on its own before killing it.
    async Task StopSharing()
    {
        var child = sender;
        // Ignored when nothing is running or a stop is already in progress.
        if (child == null || stopping) return;
        stopping = true;
        stop.Enabled = false;
        ClearPairing();
        SetStatus(() => Ui.Text("Stopping Wi-Fi sharing…"));
        SignalStop(child);
        // Share's finally block clears sender once the helper exits. If the same process is still
        // recorded after 1.8 s, it is killed.
        await Task.Delay(1800);
        if (ReferenceEquals(sender, child)) ForceStop(child);
    }

    // Ask the helper to exit on its own by closing its input.
    static void SignalStop(Process child)
    {
        // Closing standard input gives the helper end of input. The exceptions cover input that is
        // already closed or a process that is already gone.
        try { child.StandardInput.Close(); }
        catch (InvalidOperationException) { }
        catch (IOException) { }
    }

    static void ForceStop(Process child)
    {
        // The helper can exit between the HasExited check and Kill; those races end in the ignored
        // exceptions.
        try { if (!child.HasExited) child.Kill(); }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }

    void ClearPairing()
    {
        link.Clear();
        copyLink.Enabled = false;
        copyQr.Enabled = false;
        // The image is detached from the PictureBox before it is disposed, so the box never holds
        // a disposed image.
        var image = qr.Image;
        qr.Image = null;
        image?.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        // Runs the shutdown only once. It blocks up to 1.5 s for the helper to exit before killing
        // it, since Dispose cannot await.
        if (disposing && !closing)
        {
            closing = true;
            account.SignedOut -= StopInternetSharing;
            account.RelaySummaryChanged -= UpdateRelaySummary;
            if (sender is { } child)
            {
                SignalStop(child);
                if (!child.WaitForExit(1500)) ForceStop(child);
            }
            ClearPairing();
        }
        base.Dispose(disposing);
    }
}
