/*
 * Provides the shared base for the app's audio service: derived classes supply recording,
 * playback, stopping, verification, the volume check and MP4 conversion, while this class
 * implements the format conversions on in-memory byte arrays. A WAV buffer can be split into its
 * sample rate and raw samples, rebuilt from 16-bit samples with a fresh 44-byte mono header, or
 * re-encoded as FLAC through FlacBox. None of the conversions touch files or keep state between
 * calls.
 */
using System;
using FlacBox;
using System.Text;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

namespace PeldaLin.MobileApp.Services
{
    public abstract class AudioManager : IAudioManager
    {
        public abstract Task RecordInitAsync();

        public abstract Task<byte[]> RecordWaveAsync(int maxTimeInSeconds);

        public abstract Task PlayAsync(byte[] audiodata);

        public abstract Task PlayAsync(string fileName);

        public abstract Task<bool> VerifyAudio(byte[] audioData);

        public abstract Task StopAsync();

        public abstract bool IsVolumeZero();

        public abstract Task<byte[]> ConvertWaveToMP4Async(byte[] waveData);

        /// <summary>
        /// Reads the sample rate as the 32-bit value at byte offset 24 and treats every byte after
        /// offset 44 as sample data, so it expects the canonical 44-byte header with the data chunk
        /// directly after the format chunk.
        /// </summary>
        protected async Task<Tuple<int, byte[]>> ConvertWaveToPCM16Async(byte[] waveData)
        {
            int sampleRate = BitConverter.ToInt32(waveData, 24);
            byte[] pcm16Data = waveData.Skip(44).ToArray();

            return Tuple.Create(sampleRate, pcm16Data);
        }

        /// <summary>
        /// Builds a mono 16-bit PCM WAV file in memory; the header is always 44 bytes, so the
        /// result is pcmData.Length + 44 bytes long.
        /// </summary>
        protected async Task<byte[]> ConvertPCM16ToWaveAsync(byte[] pcmData, int sampleRate)
        {
            short bitsPerSample = 16;
            short channels = 1;
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8))
                {
                    // With UTF-8 each of these ASCII chars is written as a single byte, which
                    // gives the four-byte chunk tags.
                    writer.Write('R');
                    writer.Write('I');
                    writer.Write('F');
                    writer.Write('F');
                    // The RIFF size counts everything after this field, the 36 remaining header
                    // bytes plus the samples, e.g. 32000 sample bytes give 32036.
                    writer.Write(BitConverter.GetBytes(pcmData.Length + 36), 0, 4);//sub-chunk size
                    writer.Write('W');
                    writer.Write('A');
                    writer.Write('V');
                    writer.Write('E');
                    writer.Write('f');
                    writer.Write('m');
                    writer.Write('t');
                    writer.Write(' ');
                    writer.Write(BitConverter.GetBytes(16), 0, 4);//sub-chunk1 size
                    writer.Write(BitConverter.GetBytes((short)1), 0, 2);//audio format (1=pcm)
                    writer.Write(BitConverter.GetBytes(channels), 0, 2);//channels
                    writer.Write(sampleRate);//sample rate

                    // For 16000 Hz mono this gives 32000 bytes per second, and the block align
                    // below works out to 2.
                    var byteRate = (sampleRate * bitsPerSample) / 8;
                    writer.Write(BitConverter.GetBytes(byteRate), 0, 4);//byte-rate
                    var blockAlign = (channels * bitsPerSample) / 8;
                    writer.Write(BitConverter.GetBytes((short)blockAlign), 0, 2);//block-allign
                    writer.Write(BitConverter.GetBytes(bitsPerSample), 0, 2);//bits per sample
                    writer.Write('d');
                    writer.Write('a');
                    writer.Write('t');
                    writer.Write('a');
                    writer.Write(BitConverter.GetBytes(pcmData.Length), 0, 4);//sub-chunk2 size
                    writer.Write(pcmData);

                    return stream.ToArray();


                }
            }
        }

        public virtual async Task<byte[]> ConvertWaveToFlacAsync(byte[] waveData)
        {
            using (var streamIn = new MemoryStream(waveData))
            {
                using (var streamOut = new MemoryStream())
                {
                    using (var outputStream = new WaveOverFlacStream(streamOut, WaveOverFlacStreamMode.Encode))
                    {
                        // The whole WAV buffer, header included, is passed through in 4096-byte
                        // chunks while the encoder stream writes FLAC into streamOut.
                        byte[] buffer = new byte[4096];
                        int c = await streamIn.ReadAsync(buffer, 0, buffer.Length);
                        while (c > 0)
                        {
                            await outputStream.WriteAsync(buffer, 0, c);
                            c = await streamIn.ReadAsync(buffer, 0, buffer.Length);
                        }

                        // Closing before ToArray makes the encoder write its last frame into
                        // streamOut, otherwise the result is cut short.
                        await outputStream.FlushAsync();
                        outputStream.Close();

                        return streamOut.ToArray();
                    }
                }
            }
        }
    }
}
