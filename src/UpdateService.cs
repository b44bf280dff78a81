/*
 * Decides when to look for a newer release, fetches a JSON manifest from a download root and turns
 * a newer version into download and notes links. ShouldCheck throttles automatic checks through a
 * registry timestamp, and CheckAsync fetches the manifest with one shared HttpClient. ParseRelease
 * validates the version and picks either the portable executable or the zip asset.
 * UsesStoreUpdates detects packaged installs.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

internal static class UpdateService
{
    /// <summary>
    /// An environment variable can replace the root; the value must end with a separator because
    /// file names are appended to it directly.
    /// </summary>
    private static readonly string DownloadRoot = Environment.GetEnvironmentVariable("CYDEDOR_UPDATE_ROOT") ?? "https://updates.example/downloads/";
    private const string ReleaseNotes = "https://product.example/#windows-download";
    private const string SettingsKey = "Software\\CydeDor";
    internal static readonly Version CurrentVersion = typeof(UpdateService).Assembly.GetName().Version;
    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// The build counts as portable when the helper executable is embedded; this chooses both the
    /// asset kind and the registry value used for check times.
    /// </summary>
    private static readonly bool Portable = typeof(UpdateService).Assembly.GetManifestResourceInfo("CydeDor.Wifi.Portable.exe") != null;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(ref int length, StringBuilder name);

    internal static string VersionLabel(Version version)
    {
        return version.ToString(3);
    }

    /// <summary>
    /// With a zero-length buffer a packaged process gets ERROR_INSUFFICIENT_BUFFER (122) because a
    /// package name exists; any other result counts as not packaged.
    /// </summary>
    internal static bool UsesStoreUpdates
    {
        get
        {
            int length = 0;
            return GetCurrentPackageFullName(ref length, null) == 122;
        }
    }

    /// <summary>
    /// Redirects are off, so a 3xx reply fails EnsureSuccessStatusCode. Only TLS 1.2 is allowed,
    /// each request gets 8 seconds, and buffered bodies are capped at 1 MiB.
    /// </summary>
    private static HttpClient CreateClient()
    {
        HttpClient client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            SslProtocols = SslProtocols.Tls12
        }) { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = 1048576 };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CydeDor/" + VersionLabel(CurrentVersion));
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    /// <summary>
    /// Manual checks always pass. Automatic ones are skipped when the stored time is within the
    /// last 10 days and not in the future, so a clock set back does not block checks. The time is
    /// recorded before the check runs, and registry errors still allow the check.
    /// </summary>
    internal static bool ShouldCheck(bool manual)
    {
        DateTime now = DateTime.UtcNow;
        string valueName = Portable ? "PortableUpdateCheckUtc" : "ZipUpdateCheckUtc";
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                long? last = key.GetValue(valueName) as long?;
                if (!manual && last.HasValue && last.Value <= now.Ticks && last.Value > now.Ticks - TimeSpan.TicksPerDay * 10)
                    return false;
                key.SetValue(valueName, now.Ticks, RegistryValueKind.QWord);
            }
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
        return true;
    }

    internal static async Task<AvailableUpdate> CheckAsync(CancellationToken cancellation)
    {
        using (HttpResponseMessage response = await Client.GetAsync(DownloadRoot + "latest.json", cancellation).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                return ParseRelease(body, CurrentVersion, Portable);
        }
    }

    internal static AvailableUpdate ParseRelease(Stream body, Version installed, bool portablePackage)
    {
        // A missing required version member makes ReadObject throw, and a JSON null gives null,
        // which is rejected below.
        Release release = (Release)new DataContractJsonSerializer(typeof(Release)).ReadObject(body);
        Version latest;
        if (release == null || !TryReleaseVersion(release.Version, out latest))
            throw new InvalidDataException("The CydeDor release manifest has an invalid version.");
        if (latest <= installed)
            return null;
        string asset = "CydeDor-Windows-x64-v" + VersionLabel(latest) + (portablePackage ? "-Portable.exe" : ".zip");
        return new AvailableUpdate(latest, new Uri(DownloadRoot + asset), new Uri(ReleaseNotes));
    }

    private static bool TryReleaseVersion(string number, out Version version)
    {
        version = null;
        if (string.IsNullOrEmpty(number))
            return false;
        Version parsed;
        if (!Version.TryParse(number, out parsed) || parsed.Build < 0 || parsed.Revision >= 0 || number != parsed.ToString(3))
            return false;
        version = new Version(parsed.Major, parsed.Minor, parsed.Build, 0);
        return true;
    }

    [DataContract]
    private sealed class Release
    {
        [DataMember(Name = "version", IsRequired = true)]
        internal string Version { get; set; }
    }
}

/// <summary>
/// Immutable result of a check that found a newer release: its version, the asset link and the
/// release notes link.
/// </summary>
internal sealed class AvailableUpdate
{
    internal readonly Version Version;
    internal readonly Uri Download;
    internal readonly Uri Notes;
    internal AvailableUpdate(Version version, Uri download, Uri notes)
    {
        Version = version;
        Download = download;
        Notes = notes;
    }
}
