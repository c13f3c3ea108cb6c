// Stands in for the services the Android head (PeldaLin.MobileApp.Droid) registers with DependencyService: the phone's
// microphone, speaker and codec (IAudioManager), analytics and ads. They print what they do.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PeldaLin.MobileApp.Services;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace PeldaLin.Phone
{
    /// <summary>
    /// The microphone hears the WAV file named by TextPhone.Microphone (mono 16-bit PCM with the
    /// plain 44-byte header, as the base class's helpers read it); the speaker prints what it plays.
    /// </summary>
    public class PhoneAudioManager : AudioManager
    {
        private readonly TextPhone _phone;
        private CancellationTokenSource _running;

        public PhoneAudioManager(TextPhone phone)
        {
            _phone = phone;
        }

        public override Task RecordInitAsync()
        {
            if (_phone.Microphone == null || !File.Exists(_phone.Microphone))
            {
                throw new InvalidOperationException("no microphone: PELDALIN_MIC names no WAV file");
            }
            return Task.CompletedTask;
        }

        /// <summary>Records the microphone's file, cut to maxTime seconds; StopAsync ends it early.</summary>
        public override async Task<byte[]> RecordWaveAsync(int maxTime)
        {
            await RecordInitAsync();
            var wave = await ConvertWaveToPCM16Async(File.ReadAllBytes(_phone.Microphone));
            int rate = wave.Item1;
            var pcm = Cut(wave.Item2, (long)maxTime * rate * 2);
            _phone.Print("audio: recording " + Path.GetFileName(_phone.Microphone));
            var watch = Stopwatch.StartNew();
            if (await Run(Seconds(pcm.Length, rate * 2)))
            {
                pcm = Cut(pcm, (long)(watch.Elapsed.TotalSeconds * rate) * 2);
            }
            _phone.Print("audio: recorded " + Seconds(pcm.Length, rate * 2).TotalSeconds.ToString("0.0") + " s");
            return await ConvertPCM16ToWaveAsync(pcm, rate);
        }

        public override Task PlayAsync(byte[] audiodata) => Play(audiodata, audiodata?.Length + " bytes");

        public override Task PlayAsync(string fileName) => Play(File.ReadAllBytes(fileName), Path.GetFileName(fileName));

        /// <summary>A clip this speaker plays: a RIFF/WAVE with a data chunk.</summary>
        public override Task<bool> VerifyAudio(byte[] audioData) => Task.FromResult(Duration(audioData) != null);

        public override Task StopAsync()
        {
            _running?.Cancel();
            return Task.CompletedTask;
        }

        public override bool IsVolumeZero() => _phone.VolumeZero;

        /// <summary>There is no AAC encoder here: the clip stays WAV.</summary>
        public override Task<byte[]> ConvertWaveToMP4Async(byte[] waveData) => Task.FromResult(waveData);

        private async Task Play(byte[] clip, string name)
        {
            var duration = Duration(clip);
            if (duration == null)
            {
                _phone.Print("audio: cannot play " + name + ": not a WAV clip");
                return;
            }
            _phone.Print("audio: playing " + name + ", " + duration.Value.TotalSeconds.ToString("0.0") + " s");
            bool stopped = await Run(duration.Value);
            _phone.Print(stopped ? "audio: playing stopped" : "audio: played");
        }

        // Waits the clip's time; true when StopAsync ended it early.
        private async Task<bool> Run(TimeSpan duration)
        {
            var running = new CancellationTokenSource();
            _running = running;
            try
            {
                await Task.Delay(duration, running.Token);
                return false;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
        }

        private static byte[] Cut(byte[] pcm, long length)
        {
            length = Math.Max(0, Math.Min(pcm.Length, length & ~1L));
            var cut = new byte[length];
            Array.Copy(pcm, cut, length);
            return cut;
        }

        private static TimeSpan Seconds(long bytes, int bytesPerSecond)
        {
            return TimeSpan.FromSeconds(bytesPerSecond > 0 ? (double)bytes / bytesPerSecond : 0);
        }

        // The clip's length from its fmt and data chunks; null when it is not a RIFF/WAVE with data.
        private static TimeSpan? Duration(byte[] clip)
        {
            if (clip == null || clip.Length < 12 || Encoding.ASCII.GetString(clip, 0, 4) != "RIFF" || Encoding.ASCII.GetString(clip, 8, 4) != "WAVE")
            {
                return null;
            }
            int byteRate = 0;
            int pos = 12;
            while (pos + 8 <= clip.Length)
            {
                var id = Encoding.ASCII.GetString(clip, pos, 4);
                long size = BitConverter.ToUInt32(clip, pos + 4);
                if (id == "fmt " && pos + 20 <= clip.Length)
                {
                    byteRate = BitConverter.ToInt32(clip, pos + 16);
                }
                else if (id == "data")
                {
                    return Seconds(Math.Min(size, clip.Length - pos - 8), byteRate);
                }
                pos += 8 + (int)Math.Min(size + (size & 1), clip.Length);
            }
            return null;
        }
    }

    public class PhoneAnalytics : IAnalyticsService
    {
        private readonly TextPhone _phone;

        public PhoneAnalytics(TextPhone phone)
        {
            _phone = phone;
        }

        public void TrackEvent(string eventName) => _phone.Print("analytics: event " + eventName);

        public void TrackError(Exception exception) => _phone.Print("analytics: error " + exception?.GetType().Name + ": " + exception?.Message);

        public void SetScreen(string screenName) => _phone.Print("analytics: screen " + screenName);
    }

    public class PhoneAdMob : IAdMobService
    {
        private readonly TextPhone _phone;

        public PhoneAdMob(TextPhone phone)
        {
            _phone = phone;
        }

        public Task LoadAdvertAsync(string name, string adUnitID_Android, string adUnitID_IOS)
        {
            _phone.Print("ad: loaded " + name + " (" + adUnitID_Android + ")");
            return Task.CompletedTask;
        }

        public Task ShowAdAsync(string name)
        {
            _phone.Print("ad: shown " + name);
            return Task.CompletedTask;
        }
    }
}
