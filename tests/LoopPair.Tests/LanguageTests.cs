/*
 * Tests of the language setting. Choosing German in the settings menu must translate every part of
 * the window, and choosing the first entry must return to the system language. Unknown codes must
 * be refused while cultures map to their own translations. Helper error messages must be
 * translated, except one that names the .NET runtime.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[Collection("LoopPair")]
public sealed class LanguageTests
{
    [Fact]
    public void ChoosingDeutschTranslatesEveryPartOfTheWindow()
    {
        // Removes any stored session, so the account button shows the signed-out label that the
        // assertions expect.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\CydeDor"))
            key.DeleteValue("DesktopSession", false);
        using (var usage = new DesktopUsage())
        using (var window = Stand.Open(usage))
        {
            var menu = Stand.Field<ContextMenuStrip>(window, "settingsMenu");
            // The language submenu is the settings menu's first item. Its entry 0 is the
            // system-language entry, which the finally block clicks to restore the preference.
            var languages = ((ToolStripMenuItem)menu.Items[0]).DropDownItems.Cast<ToolStripMenuItem>().ToArray();
            try
            {
                languages.Single(item => item.Text == "Deutsch").PerformClick();
                Assert.Equal("de", Ui.Preference);
                var tabs = Stand.All(window).OfType<DirectionTabs>().Single();
                Assert.Equal("Handy-Audio → PC", tabs.TabPages[0].Text);
                Assert.Equal("PC-Audio → Handy", tabs.TabPages[1].Text);
                Assert.Equal("Dateiübertragung", tabs.TabPages[2].ToolTipText);
                Assert.Contains(Stand.All(tabs.TabPages[0]), control => control.Text == "Verbinden");
                Assert.Contains(Stand.All(tabs.TabPages[1]), control => control.Text == "Freigabe starten");
                Assert.Contains(Stand.All(tabs.TabPages[1]), control => control.Text == "Freigabe ist aus.");
                Assert.Equal("Anmelden", Stand.Field<DesktopAccount>(window, "account").Button.Text);
                // The update check item exists only when UsesStoreUpdates is false, so this
                // assertion depends on that setting.
                Assert.Contains(menu.Items.Cast<ToolStripItem>(), item => item.Text == "Nach Updates suchen");
                Assert.Equal("Systemsprache", languages[0].Text);
                Assert.True(languages.Single(item => item.Text == "Deutsch").Checked);
                Assert.False(languages[0].Checked);
            }
            finally
            {
                languages[0].PerformClick();
            }
            Assert.Equal("auto", Ui.Preference);
            // The English label coming back shows that the whole window was rendered again, not
            // only the menu.
            Assert.Equal("Sign in", Stand.Field<DesktopAccount>(window, "account").Button.Text);
        }
    }

    [Fact]
    public void UnknownCodesAreRefusedAndCulturesFindTheirColumn()
    {
        // "it" is not an accepted code, so it is refused and the preference stays "auto".
        Assert.False(Ui.SavePreference("it"));
        Assert.Equal("auto", Ui.Preference);
        // The first three cultures map to their own translations. it-IT still gives an accepted
        // code, but "Sign in" stays in English.
        foreach (var (culture, signIn) in new[] { ("pt-BR", "Entrar"), ("zh-TW", "登入"), ("zh-CN", "登录"), ("it-IT", "Sign in") })
        {
            try
            {
                Assert.True(Ui.SavePreference(Ui.Locale(new CultureInfo(culture))));
                Assert.Equal(signIn, Ui.Text("Sign in"));
            }
            finally
            {
                Ui.SavePreference("auto");
            }
        }
    }

    [Fact]
    public void HelperErrorsAreTranslatedUnlessTheyNameTheRuntime()
    {
        const string runtime = "You must install or update .NET: Microsoft.NETCore.App 10.0.0";
        Assert.Equal("Helper crashed.", Ui.HelperError("Helper crashed."));
        Assert.True(Ui.SavePreference("de"));
        try
        {
            Assert.Equal("Die Wi-Fi-Freigabe konnte nicht starten.", Ui.HelperError("Helper crashed."));
            Assert.Equal("Handy verbunden.", Ui.HelperError("Phone connected."));
            // A message that names the required runtime passes through untranslated, even with
            // German chosen.
            Assert.Equal(runtime, Ui.HelperError(runtime));
        }
        finally
        {
            Ui.SavePreference("auto");
        }
    }
}
