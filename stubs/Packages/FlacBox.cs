// Stand-in for the FlacBox package (not served here): a write-only stream that takes a PCM WAV
// file and writes it out as FLAC, with uncompressed (VERBATIM) subframes. Only encoding is done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FlacBox
{
    public enum WaveOverFlacStreamMode
    {
        Encode,
        Decode,
    }

    /// <summary>
    /// In Encode mode, the WAV bytes written to this stream are kept until Flush (or Dispose);
    /// Flush then writes the whole FLAC stream to the target stream. Nothing may be written after
    /// that. Disposing closes the target stream.
    /// </summary>
    public class WaveOverFlacStream : Stream
    {
        private const int BlockSize = 4096;

        private readonly Stream _target;
        private readonly MemoryStream _wave = new MemoryStream();
        private bool _finished;
        private bool _disposed;

        public WaveOverFlacStream(Stream target, WaveOverFlacStreamMode mode)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }
            if (mode != WaveOverFlacStreamMode.Encode)
            {
                throw new NotSupportedException("Only WaveOverFlacStreamMode.Encode is supported.");
            }
            _target = target;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => !_disposed && !_finished;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(WaveOverFlacStream));
            }
            if (_finished)
            {
                throw new InvalidOperationException("The FLAC stream was already written by Flush.");
            }
            _wave.Write(buffer, offset, count);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                Write(buffer, offset, count);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        public override void Flush()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(WaveOverFlacStream));
            }
            Finish();
            _target.Flush();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                Flush();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                try
                {
                    if (_wave.Length > 0)
                    {
                        Finish();
                    }
                }
                finally
                {
                    _disposed = true;
                    _target.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Encodes what was written, once; a failure is not retried.
        /// </summary>
        private void Finish()
        {
            if (_finished)
            {
                return;
            }
            _finished = true;
            var wave = WaveData.Parse(_wave.ToArray());
            var flac = FlacWriter.Encode(wave, BlockSize);
            _target.Write(flac, 0, flac.Length);
        }
    }

    /// <summary>
    /// The format and the samples of a PCM WAV file, the samples as signed integers interleaved
    /// by channel.
    /// </summary>
    internal sealed class WaveData
    {
        public int Channels;
        public int SampleRate;
        public int BitsPerSample;
        public int[] Samples;

        public int SampleCount => Samples.Length / Channels;

        public static WaveData Parse(byte[] bytes)
        {
            if (bytes.Length < 12 || Ascii(bytes, 0) != "RIFF" || Ascii(bytes, 8) != "WAVE")
            {
                throw new InvalidDataException("Not a RIFF WAVE file.");
            }

            WaveData wave = null;
            int position = 12;
            while (position + 8 <= bytes.Length)
            {
                string id = Ascii(bytes, position);
                long size = BitConverter.ToUInt32(bytes, position + 4);
                int body = position + 8;
                // A data chunk whose size runs past the end (or is unknown) takes the rest.
                int available = (int)Math.Min(size, bytes.Length - body);

                if (id == "fmt ")
                {
                    wave = ParseFormat(bytes, body, available);
                }
                else if (id == "data")
                {
                    if (wave == null)
                    {
                        throw new InvalidDataException("The WAV data chunk comes before its fmt chunk.");
                    }
                    wave.ReadSamples(bytes, body, available);
                    return wave;
                }
                // Chunks are padded to an even length.
                position = (int)Math.Min(bytes.Length, body + size + (size & 1));
            }
            throw new InvalidDataException("The WAV file has no data chunk.");
        }

        private static WaveData ParseFormat(byte[] bytes, int offset, int length)
        {
            if (length < 16)
            {
                throw new InvalidDataException("The WAV fmt chunk is too short.");
            }
            int format = BitConverter.ToUInt16(bytes, offset);
            // WAVE_FORMAT_EXTENSIBLE names the real format in the first two bytes of its sub-format.
            if (format == 0xFFFE && length >= 26)
            {
                format = BitConverter.ToUInt16(bytes, offset + 24);
            }
            var wave = new WaveData
            {
                Channels = BitConverter.ToUInt16(bytes, offset + 2),
                SampleRate = BitConverter.ToInt32(bytes, offset + 4),
                BitsPerSample = BitConverter.ToUInt16(bytes, offset + 14),
            };
            if (format != 1)
            {
                throw new NotSupportedException($"WAV format {format} is not PCM.");
            }
            if (wave.BitsPerSample != 8 && wave.BitsPerSample != 16 && wave.BitsPerSample != 24)
            {
                throw new NotSupportedException($"{wave.BitsPerSample}-bit WAV is not supported (8, 16 or 24 bits only).");
            }
            if (wave.Channels < 1 || wave.Channels > 8)
            {
                throw new NotSupportedException($"{wave.Channels} channels are not supported (1 to 8 only).");
            }
            if (wave.SampleRate < 1 || wave.SampleRate > 655350)
            {
                throw new NotSupportedException($"Sample rate {wave.SampleRate} is not supported.");
            }
            return wave;
        }

        private void ReadSamples(byte[] bytes, int offset, int length)
        {
            int bytesPerSample = BitsPerSample / 8;
            int frameBytes = bytesPerSample * Channels;
            // A trailing partial sample frame is dropped.
            int count = length / frameBytes * Channels;
            Samples = new int[count];
            for (int i = 0; i < count; i++)
            {
                int p = offset + i * bytesPerSample;
                switch (bytesPerSample)
                {
                    case 1:
                        // 8-bit WAV samples are unsigned.
                        Samples[i] = bytes[p] - 128;
                        break;
                    case 2:
                        Samples[i] = (short)(bytes[p] | bytes[p + 1] << 8);
                        break;
                    default:
                        Samples[i] = (bytes[p] | bytes[p + 1] << 8 | bytes[p + 2] << 16) << 8 >> 8;
                        break;
                }
            }
        }

        private static string Ascii(byte[] bytes, int offset)
        {
            return Encoding.ASCII.GetString(bytes, offset, 4);
        }
    }

    /// <summary>
    /// Writes a FLAC stream: the "fLaC" marker, a STREAMINFO block, then fixed-size frames with one
    /// VERBATIM subframe per channel (independent channels).
    /// </summary>
    internal static class FlacWriter
    {
        public static byte[] Encode(WaveData wave, int blockSize)
        {
            var frames = new List<byte[]>();
            int total = wave.SampleCount;
            for (int start = 0, number = 0; start < total; start += blockSize, number++)
            {
                frames.Add(Frame(wave, number, start, Math.Min(blockSize, total - start)));
            }

            int minFrame = 0;
            int maxFrame = 0;
            foreach (var frame in frames)
            {
                minFrame = minFrame == 0 ? frame.Length : Math.Min(minFrame, frame.Length);
                maxFrame = Math.Max(maxFrame, frame.Length);
            }

            var output = new MemoryStream();
            output.Write(Encoding.ASCII.GetBytes("fLaC"), 0, 4);

            var info = new BitWriter();
            info.Write(1, 1);   // last metadata block
            info.Write(0, 7);   // type STREAMINFO
            info.Write(34, 24); // length
            info.Write(blockSize, 16);
            info.Write(blockSize, 16);
            info.Write(minFrame, 24);
            info.Write(maxFrame, 24);
            info.Write(wave.SampleRate, 20);
            info.Write(wave.Channels - 1, 3);
            info.Write(wave.BitsPerSample - 1, 5);
            info.Write(total >> 4, 32);  // 36-bit total: the top 32 bits ...
            info.Write(total & 0xF, 4);  // ... then the low 4
            var md5 = Md5OfSamples(wave);
            var header = info.ToArray();
            output.Write(header, 0, header.Length);
            output.Write(md5, 0, md5.Length);

            foreach (var frame in frames)
            {
                output.Write(frame, 0, frame.Length);
            }
            return output.ToArray();
        }

        private static byte[] Frame(WaveData wave, int number, int start, int count)
        {
            var frame = new BitWriter();
            frame.Write(0x3FFE, 14); // sync code
            frame.Write(0, 1);       // reserved
            frame.Write(0, 1);       // fixed block size

            int blockCode = BlockSizeCode(count);
            int rateCode = SampleRateCode(wave.SampleRate);
            frame.Write(blockCode, 4);
            frame.Write(rateCode, 4);
            frame.Write(wave.Channels - 1, 4); // independent channels
            frame.Write(SampleSizeCode(wave.BitsPerSample), 3);
            frame.Write(0, 1);       // reserved
            WriteUtf8Number(frame, number);
            if (blockCode == 6)
            {
                frame.Write(count - 1, 8);
            }
            else if (blockCode == 7)
            {
                frame.Write(count - 1, 16);
            }
            if (rateCode == 12)
            {
                frame.Write(wave.SampleRate / 1000, 8);
            }
            else if (rateCode == 13)
            {
                frame.Write(wave.SampleRate, 16);
            }
            else if (rateCode == 14)
            {
                frame.Write(wave.SampleRate / 10, 16);
            }
            frame.Write(Crc8(frame.ToArray()), 8);

            for (int channel = 0; channel < wave.Channels; channel++)
            {
                frame.Write(0, 1);   // padding
                frame.Write(1, 6);   // VERBATIM
                frame.Write(0, 1);   // no wasted bits
                for (int i = 0; i < count; i++)
                {
                    frame.Write(wave.Samples[(start + i) * wave.Channels + channel], wave.BitsPerSample);
                }
            }
            frame.PadToByte();
            frame.Write(Crc16(frame.ToArray()), 16);
            return frame.ToArray();
        }

        private static int BlockSizeCode(int count)
        {
            if (count == 192)
            {
                return 1;
            }
            for (int code = 2; code <= 5; code++)
            {
                if (count == 576 << (code - 2))
                {
                    return code;
                }
            }
            for (int code = 8; code <= 15; code++)
            {
                if (count == 256 << (code - 8))
                {
                    return code;
                }
            }
            return count <= 256 ? 6 : 7;
        }

        private static int SampleRateCode(int rate)
        {
            switch (rate)
            {
                case 88200: return 1;
                case 176400: return 2;
                case 192000: return 3;
                case 8000: return 4;
                case 16000: return 5;
                case 22050: return 6;
                case 24000: return 7;
                case 32000: return 8;
                case 44100: return 9;
                case 48000: return 10;
                case 96000: return 11;
            }
            if (rate % 1000 == 0 && rate / 1000 <= 255)
            {
                return 12;
            }
            if (rate <= 65535)
            {
                return 13;
            }
            if (rate % 10 == 0 && rate / 10 <= 65535)
            {
                return 14;
            }
            return 0; // as in STREAMINFO
        }

        private static int SampleSizeCode(int bits)
        {
            switch (bits)
            {
                case 8: return 1;
                case 16: return 4;
                case 24: return 6;
                default: return 0; // as in STREAMINFO
            }
        }

        /// <summary>
        /// The frame number in the UTF-8 style variable-length code that FLAC frame headers use.
        /// </summary>
        private static void WriteUtf8Number(BitWriter writer, int value)
        {
            if (value < 0x80)
            {
                writer.Write(value, 8);
                return;
            }
            int extra = value < 0x800 ? 1 : value < 0x10000 ? 2 : value < 0x200000 ? 3 : value < 0x4000000 ? 4 : 5;
            // The first byte has extra + 1 leading ones, a zero, then the top bits of the value.
            int lead = (0xFF << (7 - extra)) & 0xFF;
            writer.Write(lead | (value >> (6 * extra)), 8);
            for (int i = extra - 1; i >= 0; i--)
            {
                writer.Write(0x80 | ((value >> (6 * i)) & 0x3F), 8);
            }
        }

        private static int Crc8(byte[] bytes)
        {
            int crc = 0;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0x07) & 0xFF : (crc << 1) & 0xFF;
                }
            }
            return crc;
        }

        private static int Crc16(byte[] bytes)
        {
            int crc = 0;
            foreach (byte b in bytes)
            {
                crc ^= b << 8;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x8005) & 0xFFFF : (crc << 1) & 0xFFFF;
                }
            }
            return crc;
        }

        /// <summary>
        /// MD5 of the samples as signed little-endian integers, interleaved, as STREAMINFO wants.
        /// </summary>
        private static byte[] Md5OfSamples(WaveData wave)
        {
            int bytesPerSample = wave.BitsPerSample / 8;
            var raw = new byte[wave.Samples.Length * bytesPerSample];
            for (int i = 0; i < wave.Samples.Length; i++)
            {
                for (int b = 0; b < bytesPerSample; b++)
                {
                    raw[i * bytesPerSample + b] = (byte)(wave.Samples[i] >> (8 * b));
                }
            }
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(raw);
            }
        }
    }

    /// <summary>
    /// Writes values most significant bit first.
    /// </summary>
    internal sealed class BitWriter
    {
        private readonly List<byte> _bytes = new List<byte>();
        private int _current;
        private int _used;

        public void Write(int value, int bits)
        {
            for (int i = bits - 1; i >= 0; i--)
            {
                _current = (_current << 1) | ((value >> i) & 1);
                _used++;
                if (_used == 8)
                {
                    _bytes.Add((byte)_current);
                    _current = 0;
                    _used = 0;
                }
            }
        }

        public void PadToByte()
        {
            if (_used > 0)
            {
                Write(0, 8 - _used);
            }
        }

        /// <summary>
        /// The whole bytes written so far.
        /// </summary>
        public byte[] ToArray()
        {
            return _bytes.ToArray();
        }
    }
}
