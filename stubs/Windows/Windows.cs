// Stand-in for the WinRT members of Windows' Bluetooth audio playback API that LoopPair calls.
// There is no Bluetooth radio here: the paired audio sources are read from the environment
// variable BLUETOOTH_AUDIO_SOURCES, written as "id=name;id=name" (a name may be empty).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        public string Id { get; private set; }
        public string Name { get; private set; }

        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string selector)
        {
            IReadOnlyList<DeviceInformation> devices = Paired().Select(pair => new DeviceInformation { Id = pair.Key, Name = pair.Value }).ToList();
            return Task.FromResult(devices);
        }

        internal static IEnumerable<KeyValuePair<string, string>> Paired()
        {
            string list = Environment.GetEnvironmentVariable("BLUETOOTH_AUDIO_SOURCES") ?? "";
            foreach (string entry in list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = entry.IndexOf('=');
                yield return equals < 0
                    ? new KeyValuePair<string, string>(entry, "")
                    : new KeyValuePair<string, string>(entry.Substring(0, equals), entry.Substring(equals + 1));
            }
        }
    }
}

namespace Windows.Media.Audio
{
    using Windows.Devices.Enumeration;

    public enum AudioPlaybackConnectionOpenResultStatus
    {
        Success,
        UnknownFailure
    }

    public sealed class AudioPlaybackConnectionOpenResult
    {
        public AudioPlaybackConnectionOpenResultStatus Status { get; internal set; }
    }

    public sealed class AudioPlaybackConnection : IDisposable
    {
        readonly string id;
        bool disposed;

        AudioPlaybackConnection(string id)
        {
            this.id = id;
        }

        public static string GetDeviceSelector()
        {
            return "System.Devices.AudioPlaybackConnection";
        }

        /// <summary>
        /// Returns null for an id that is not among the paired sources.
        /// </summary>
        public static AudioPlaybackConnection TryCreateFromId(string id)
        {
            return DeviceInformation.Paired().Any(pair => pair.Key == id) ? new AudioPlaybackConnection(id) : null;
        }

        public Task StartAsync()
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Succeeds while the source is still paired and the connection is not disposed.
        /// </summary>
        public Task<AudioPlaybackConnectionOpenResult> OpenAsync()
        {
            bool paired = !disposed && DeviceInformation.Paired().Any(pair => pair.Key == id);
            return Task.FromResult(new AudioPlaybackConnectionOpenResult { Status = paired ? AudioPlaybackConnectionOpenResultStatus.Success : AudioPlaybackConnectionOpenResultStatus.UnknownFailure });
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
