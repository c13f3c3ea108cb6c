/*
 * Declares audio recording, playback and conversion. Recordings come back as wave bytes. Those
 * bytes can be played, verified, or converted to FLAC or MP4. Playback also accepts a file name,
 * and there is a zero-volume check.
 */
using System.Threading.Tasks;

namespace PeldaLin.MobileApp.Services
{
    public interface IAudioManager
    {
        Task RecordInitAsync();
        Task<byte[]> RecordWaveAsync(int maxTime);
        Task PlayAsync(byte[] audioData);
        Task PlayAsync(string fileName);
        Task<bool> VerifyAudio(byte[] audioData);
        Task StopAsync();
        bool IsVolumeZero();

        Task<byte[]> ConvertWaveToFlacAsync(byte[] waveData);
        Task<byte[]> ConvertWaveToMP4Async(byte[] waveData);
    }
}
