/*
 * Keeps the UI language choice and the translation table that every string lookup uses. The static
 * constructor reads the saved code from the current user's registry and falls back to "auto". It
 * then loads a table from a pipe-separated embedded resource, and SavePreference writes a new code
 * and reloads that table. Text and HelperError look English strings up in the table, and
 * LocalizedText reruns registered setters after a change. DirectionTabs owner-draws icon-only
 * tabs, and its third tab runs a callback instead of being selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Ui
{
    /// <summary>
    /// Same per-user key that UpdateService uses for its check times.
    /// </summary>
    private const string PreferencesKey = "Software\\CydeDor";
    /// <summary>
    /// Captured once when the type loads; it drives "auto" detection and also formats Text
    /// arguments, whichever language is chosen.
    /// </summary>
    private static readonly CultureInfo SystemLanguage = CultureInfo.CurrentUICulture;
    /// <summary>
    /// Index-aligned with LanguageNames, whose entry for "auto" is empty.
    /// </summary>
    internal static readonly string[] Codes = { "auto", "en", "zh-Hans", "zh-Hant", "ja", "ko", "vi", "ru", "es", "fr", "de", "pt" };
    internal static readonly string[] LanguageNames = { "", "English", "简体中文", "繁體中文", "日本語", "한국어", "Tiếng Việt", "Русский", "Español", "Français", "Deutsch", "Português" };
    /// <summary>
    /// Maps English source text to its translation with ordinal keys; it is empty for English, so
    /// every lookup falls back to the key itself.
    /// </summary>
    private static Dictionary<string, string> strings;

    internal static string Preference { get; private set; }

    /// <summary>
    /// Registry failures of the three caught kinds leave selected null, and a missing key, a
    /// missing value, a non-string value or an unknown code all end as "auto".
    /// </summary>
    static Ui()
    {
        string selected = null;
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PreferencesKey))
                if (key != null)
                    selected = key.GetValue("Language") as string;
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (System.Security.SecurityException)
        {
        }
        SetPreference(Array.IndexOf(Codes, selected) >= 0 ? selected : "auto");
    }

    /// <summary>
    /// Rejects codes outside Codes before touching the registry. The table is reloaded only after
    /// the write succeeds, so when this returns false the current language and Preference stay
    /// unchanged.
    /// </summary>
    internal static bool SavePreference(string preference)
    {
        if (Array.IndexOf(Codes, preference) < 0)
            return false;
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PreferencesKey))
                key.SetValue("Language", preference);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (System.Security.SecurityException)
        {
            return false;
        }
        SetPreference(preference);
        return true;
    }

    private static void SetPreference(string preference)
    {
        // With "auto" the system culture goes through Locale, so de-AT becomes "de".
        strings = Load(preference == "auto" ? Locale(SystemLanguage) : preference);
        Preference = preference;
    }

    /// <summary>
    /// Untranslated keys come back as the English text. Arguments are formatted only when some are
    /// given, so a lone string with literal braces is returned as is.
    /// </summary>
    internal static string Text(string english, params object[] arguments)
    {
        string translated;
        if (!strings.TryGetValue(english, out translated))
            translated = english;
        return arguments.Length == 0 ? translated : string.Format(SystemLanguage, translated, arguments);
    }

    internal static string HelperError(string message)
    {
        // With an empty table (English) the message passes through untranslated, and messages
        // naming the .NET runtime packages are always passed through whole.
        if (strings.Count == 0 || message.Contains("Microsoft.NETCore.App") || message.Contains("Microsoft.AspNetCore.App"))
            return message;
        string translated = Text(message);
        // For a non-English user an unknown helper message is replaced by the translated generic
        // failure text rather than shown in English.
        return translated == message ? Text("Wi-Fi sharing could not start.") : translated;
    }

    /// <summary>
    /// Walks from the culture up its Parent chain to the invariant culture, whose Name is empty,
    /// and returns the first supported code. For example, pt-BR has no case, so its parent pt
    /// matches and "pt" is returned. zh-TW maps to zh-Hant, while en-US and any unsupported chain
    /// end as "en".
    /// </summary>
    internal static string Locale(CultureInfo culture)
    {
        for (; culture.Name.Length != 0; culture = culture.Parent)
        {
            switch (culture.Name.ToLowerInvariant())
            {
                case "zh-hant":
                case "zh-tw":
                case "zh-hk":
                case "zh-mo":
                    return "zh-Hant";
                case "zh-hans":
                case "zh-cn":
                case "zh-sg":
                case "zh":
                    return "zh-Hans";
                case "ja":
                case "ko":
                case "vi":
                case "ru":
                case "es":
                case "fr":
                case "de":
                case "pt":
                    // These names already match the form used in Codes and in the resource header.
                    return culture.Name;
            }
        }
        return "en";
    }

    /// <summary>
    /// The resource's first line is a header whose cells name the columns. Each later line holds
    /// the English key in cell 0 and the translations in the following cells.
    /// </summary>
    private static Dictionary<string, string> Load(string locale)
    {
        Dictionary<string, string> table = new Dictionary<string, string>(StringComparer.Ordinal);
        if (locale == "en")
            return table;
        using (Stream stream = typeof(Ui).Assembly.GetManifestResourceStream("CydeDor.Strings"))
        using (StreamReader reader = new StreamReader(stream))
        {
            int column = Array.IndexOf(reader.ReadLine().Split('|'), locale);
            // A column below 1 covers a code missing from the header (-1) and cell 0, which holds
            // the keys; both give an empty table and therefore English text.
            if (column < 1)
                return table;
            string row;
            while ((row = reader.ReadLine()) != null)
            {
                string[] fields = row.Split('|');
                // Short rows and empty cells are skipped, so Text falls back to English for them.
                // Each key may appear only once, because Add throws on a repeat.
                if (fields.Length > column && fields[column].Length != 0)
                    table.Add(fields[0], fields[column]);
            }
        }
        return table;
    }
}

/// <summary>
/// Remembers setters that assign localized text to controls, so they can all be rerun after the
/// language changes.
/// </summary>
internal sealed class LocalizedText
{
    private readonly List<Action> updates = new List<Action>();

    /// <summary>
    /// Runs the setter at once, so the control shows current text from the moment it is registered.
    /// </summary>
    internal void Add(Action update)
    {
        updates.Add(update);
        update();
    }

    /// <summary>
    /// Reruns every setter in registration order; call it after SavePreference succeeds so the text
    /// picks up the new table.
    /// </summary>
    internal void Apply()
    {
        foreach (Action update in updates)
            update();
    }
}

/// <summary>
/// Owner-draws fixed-size tabs with icons in place of captions, and turns selection of the third
/// tab into a callback.
/// </summary>
internal sealed class DirectionTabs : TabControl
{
    private const int FileTransferIndex = 2;
    private readonly Action openFileTransfer;

    internal DirectionTabs(Action openFileTransfer)
    {
        this.openFileTransfer = openFileTransfer;
        Dock = DockStyle.Fill;
        DrawMode = TabDrawMode.OwnerDrawFixed;
        SizeMode = TabSizeMode.Fixed;
        ShowToolTips = true;
    }

    /// <summary>
    /// The base runs first so other Selecting handlers can veto the change, and if they do the
    /// callback is skipped. Otherwise the switch is canceled before the callback runs, so index 2
    /// never becomes the selected tab.
    /// </summary>
    protected override void OnSelecting(TabControlCancelEventArgs e)
    {
        base.OnSelecting(e);
        if (e.Cancel || e.TabPageIndex != FileTransferIndex)
            return;
        e.Cancel = true;
        openFileTransfer();
    }

    /// <summary>
    /// Tab size depends on DPI, so it is measured once a handle exists and again whenever the DPI
    /// changes.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ResizeTabs();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        ResizeTabs();
    }

    /// <summary>
    /// Scales a 110 by 38 size defined at 96 DPI, using DpiX for both dimensions. Multiplying
    /// before the integer divide keeps precision, so 144 DPI gives 165 by 57.
    /// </summary>
    private void ResizeTabs()
    {
        using (Graphics graphics = CreateGraphics())
            ItemSize = new Size(110 * (int)graphics.DpiX / 96, 38 * (int)graphics.DpiX / 96);
    }

    /// <summary>
    /// Fills the tab and draws a 74 by 22 unit icon centered in DPI-scaled units. It then restores
    /// the transform and adds the underline and focus cues in device pixels.
    /// </summary>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        bool selected = e.Index == SelectedIndex;
        // High contrast uses the system window and control colors; otherwise the selected tab
        // blends with its page's BackColor.
        Color background = SystemInformation.HighContrast
            ? selected ? SystemColors.Window : SystemColors.Control
            : selected ? TabPages[e.Index].BackColor : SystemColors.Control;
        Color foreground = selected ? SystemColors.WindowText : SystemColors.ControlText;
        using (SolidBrush backing = new SolidBrush(background))
            e.Graphics.FillRectangle(backing, e.Bounds);
        System.Drawing.Drawing2D.GraphicsState state = e.Graphics.Save();
        float scale = e.Graphics.DpiX / 96f;
        // Centers the icon box; at 96 DPI in a 110-wide tab the left offset is (110 - 74) / 2 =
        // 18.
        e.Graphics.TranslateTransform(e.Bounds.Left + (e.Bounds.Width - 74 * scale) / 2, e.Bounds.Top + (e.Bounds.Height - 22 * scale) / 2);
        e.Graphics.ScaleTransform(scale, scale);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (Pen icon = new Pen(foreground, 1.8f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
        {
            if (e.Index == FileTransferIndex)
            {
                DrawFileTransfer(e.Graphics, icon);
            }
            else
            {
                // Tab 0 draws phone then PC, and tab 1 draws PC then phone. The arrow always
                // points from left to right.
                DrawDevice(e.Graphics, icon, 0, e.Index == 0);
                e.Graphics.DrawLine(icon, 29, 11, 45, 11);
                e.Graphics.DrawLines(icon, new[] { new Point(40, 6), new Point(45, 11), new Point(40, 16) });
                DrawDevice(e.Graphics, icon, 52, e.Index != 0);
            }
        }
        // Restored before the indicator so the bar is placed in device pixels, not in icon units.
        e.Graphics.Restore(state);
        // The selected tab gets a 2-unit highlight bar inset 8 units on each side, which is
        // omitted in high contrast.
        if (selected && !SystemInformation.HighContrast)
            using (SolidBrush indicator = new SolidBrush(SystemColors.Highlight))
                e.Graphics.FillRectangle(indicator, e.Bounds.Left + 8 * scale, e.Bounds.Bottom - 2 * scale, e.Bounds.Width - 16 * scale, 2 * scale);
        if (selected && (e.State & DrawItemState.Focus) != 0)
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(e.Bounds, -3, -3), foreground, background);
    }

    /// <summary>
    /// Draws a page with a folded corner between x 20 and 36, then an arrow from 41 to 54, both
    /// inside the 74 by 22 box.
    /// </summary>
    private static void DrawFileTransfer(Graphics graphics, Pen pen)
    {
        graphics.DrawLines(pen, new[] { new Point(20, 3), new Point(31, 3), new Point(36, 8), new Point(36, 20), new Point(20, 20), new Point(20, 3) });
        graphics.DrawLines(pen, new[] { new Point(31, 3), new Point(31, 8), new Point(36, 8) });
        graphics.DrawLine(pen, 41, 11, 54, 11);
        graphics.DrawLines(pen, new[] { new Point(49, 6), new Point(54, 11), new Point(49, 16) });
    }

    /// <summary>
    /// Draws inside a 22-unit slot starting at x: a 10 by 20 phone with a bottom bar, or a 20 by 13
    /// monitor on a stand.
    /// </summary>
    private static void DrawDevice(Graphics graphics, Pen pen, int x, bool phone)
    {
        if (phone)
        {
            graphics.DrawRectangle(pen, x + 6, 1, 10, 20);
            graphics.DrawLine(pen, x + 9, 17, x + 13, 17);
        }
        else
        {
            graphics.DrawRectangle(pen, x + 1, 3, 20, 13);
            graphics.DrawLine(pen, x + 11, 16, x + 11, 21);
            graphics.DrawLine(pen, x + 6, 21, x + 16, 21);
        }
    }
}
