/*
 * Sends usage events as HTTP POSTs to a configurable endpoint while a per-user registry preference
 * allows it. The constructor reads that preference, and SavePreference writes it and then either
 * starts reporting or cancels pending reports by replacing the shared lifetime token source. One
 * "start" event is sent, only after OnShown and only while enabled. Other events are sent without
 * waiting and give up after a short timeout, while OnClosed blocks until its send finishes or
 * times out. Each request carries the version label, a per-instance session id and the signed-in
 * email.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

internal sealed class DesktopUsage : IDisposable {
  private const string RegistryPath = @"Software\CydeDor", Preference = "ShareClientUsageStatistics";
  private static readonly string Endpoint = Environment.GetEnvironmentVariable("CYDEDOR_USAGE_ENDPOINT") ?? "https://api.usage-host.example/api/desktop-usage/";
  private const int ReportTimeoutMs = 2000, CloseTimeoutMs = 4000;
  private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, SslProtocols = SslProtocols.Tls12 }) { Timeout = Timeout.InfiniteTimeSpan };
  private CancellationTokenSource enabledLifetime = new CancellationTokenSource();
  private readonly string pvuvSession = Guid.NewGuid().ToString("N");
  private bool shown, startupReported;

  internal bool Enabled { get; private set; }
  internal Func<string> SignedInEmail { private get; set; }
  internal DesktopUsage() {
    try {
      // A missing key means enabled. A primary value disables only when it equals 0; without one,
      // both older values must be non-zero or absent, so ShareVersionStatistics=0 alone yields
      // disabled. A registry failure leaves Enabled false.
      using (RegistryKey settings = Registry.CurrentUser.OpenSubKey(RegistryPath)) Enabled = settings == null ? true : settings.GetValue(Preference) is object primary ? !Equals(primary, 0) : !Equals(settings.GetValue("ShareVersionStatistics"), 0) && !Equals(settings.GetValue("SharePvuvDesktopActivityWithCountry") ?? settings.GetValue("SharePvuvDesktopStatisticsWithCountry"), 0);
    }
    catch (IOException) { } catch (SecurityException) { } catch (UnauthorizedAccessException) { }
  }
  internal bool SavePreference(bool enabled) {
    // The value is written first, so a failed write returns false and leaves Enabled and running
    // reports unchanged.
    if (!WritePreference(enabled)) return false;
    if (Enabled == enabled) return true;
    Enabled = enabled;
    if (Enabled) StartIfEnabled();
    else { enabledLifetime.Cancel(); enabledLifetime.Dispose(); enabledLifetime = new CancellationTokenSource(); }
    return true;
  }
  private static bool WritePreference(bool enabled) {
    try { using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(RegistryPath)) settings.SetValue(Preference, enabled ? 1 : 0, RegistryValueKind.DWord); return true; }
    catch (IOException) { return false; } catch (SecurityException) { return false; } catch (UnauthorizedAccessException) { return false; }
  }
  internal void OnShown() { shown = true; StartIfEnabled(); }
  /// <summary>
  /// startupReported limits the start event to one send per instance, even across a disable and
  /// re-enable.
  /// </summary>
  private void StartIfEnabled() { if (!shown || !Enabled || startupReported) return; startupReported = true; Report("start"); }
  /// <summary>
  /// The wait runs 250 ms past the token timeout so the cancelled send can unwind before returning.
  /// </summary>
  internal void OnClosed() { if (!Enabled) return; using (var cancellation = new CancellationTokenSource(CloseTimeoutMs)) Send("close", cancellation.Token).Wait(CloseTimeoutMs + 250); }
  internal void ReportBluetoothConnected() { Report("bluetooth_connect"); }
  internal void ReportWifiShareStarted(bool internet) { Report(internet ? "wifi_internet_share_start" : "wifi_lan_share_start"); }
  internal void ReportFileTransferClicked() { Report("file_transfer_click"); }

  /// <summary>
  /// Callers never wait on this, and Send swallows its expected failures.
  /// </summary>
  private async void Report(string action) {
    if (!Enabled) return;
    // The linked token ends on either the 2 s timeout or a preference turn-off, whichever comes
    // first.
    using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(enabledLifetime.Token)) { cancellation.CancelAfter(ReportTimeoutMs); await Send(action, cancellation.Token).ConfigureAwait(false); }
  }
  private async Task Send(string action, CancellationToken cancellation) {
    using (var request = new HttpRequestMessage(HttpMethod.Post, Endpoint + action)) {
      request.Content = new StringContent(UpdateService.VersionLabel(UpdateService.CurrentVersion));
      request.Headers.Add("X-CydeDor-Usage-Session", pvuvSession);
      request.Headers.Add("X-CydeDor-Usage-Country", "1");
      // The email is percent-escaped so non-ASCII text fits in a header, and a fixed placeholder
      // is sent when none is known.
      var email = SignedInEmail == null ? null : SignedInEmail(); request.Headers.Add("X-CydeDor-Usage-Email", Uri.EscapeDataString(email == null ? "未登录" : email));
      // The response is disposed unread, and network failures and timeouts are ignored.
      try { using (await Client.SendAsync(request, cancellation).ConfigureAwait(false)) { } }
      catch (HttpRequestException) { } catch (OperationCanceledException) { } catch (IOException) { }
    }
  }
  public void Dispose() { enabledLifetime.Cancel(); enabledLifetime.Dispose(); }
}
