// Stand-in for the FlacBox package (not served here): a write-only stream that takes the mono 16-bit
// PCM WAV file the app writes (44-byte header) and writes it out as FLAC, with uncompressed (VERBATIM)
// subframes. Only encoding is done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FlacBox
{
    public enum WaveOverFlacStreamMode
    {
        Encode,
    }

    /// <summary>
    /// The WAV bytes written to this stream are kept until it is closed; closing then writes the
    /// whole FLAC stream to the target stream, as only then is the last frame complete.
    /// </summary>
    public class WaveOverFlacStream : Stream
    {
        private const int BlockSize = 4096;
        private const int HeaderSize = 44;

        private readonly Stream _target;
        private readonly MemoryStream _wave = new MemoryStream();
        private bool _closed;

        public WaveOverFlacStream(Stream target, WaveOverFlacStreamMode mode)
        {
            _target = target;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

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
            _wave.Write(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_closed)
            {
                _closed = true;
                var wave = _wave.ToArray();
                var flac = Encode(wave, BitConverter.ToInt32(wave, 24), (wave.Length - HeaderSize) / 2);
                _target.Write(flac, 0, flac.Length);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The "fLaC" marker, a STREAMINFO block, then fixed-size frames of one VERBATIM subframe.
        /// </summary>
        private static byte[] Encode(byte[] wave, int sampleRate, int total)
        {
            var frames = new List<byte[]>();
            for (int start = 0; start < total; start += BlockSize)
            {
                frames.Add(Frame(wave, frames.Count, start, Math.Min(BlockSize, total - start)));
            }

            var info = new BitWriter();
            info.Write(1, 1);   // last metadata block
            info.Write(0, 7);   // type STREAMINFO
            info.Write(34, 24); // length
            info.Write(BlockSize, 16);
            info.Write(BlockSize, 16);
            info.Write(0, 24);  // minimum frame size: unknown
            info.Write(0, 24);  // maximum frame size: unknown
            info.Write(sampleRate, 20);
            info.Write(0, 3);   // one channel
            info.Write(15, 5);  // 16 bits per sample
            info.Write(total >> 4, 32);  // 36-bit total: the top 32 bits ...
            info.Write(total & 0xF, 4);  // ... then the low 4

            var output = new MemoryStream();
            output.Write(Encoding.ASCII.GetBytes("fLaC"), 0, 4);
            var header = info.ToArray();
            output.Write(header, 0, header.Length);
            using (var md5 = MD5.Create())
            {
                // The MD5 of the samples as signed little-endian integers: the WAV data as it is.
                output.Write(md5.ComputeHash(wave, HeaderSize, total * 2), 0, 16);
            }
            foreach (var frame in frames)
            {
                output.Write(frame, 0, frame.Length);
            }
            return output.ToArray();
        }

        private static byte[] Frame(byte[] wave, int number, int start, int count)
        {
            var frame = new BitWriter();
            frame.Write(0x3FFE, 14); // sync code
            frame.Write(0, 1);       // reserved
            frame.Write(0, 1);       // fixed block size
            frame.Write(7, 4);       // block size: 16 bits at the end of the header
            frame.Write(0, 4);       // sample rate: as in STREAMINFO
            frame.Write(0, 4);       // one channel
            frame.Write(4, 3);       // 16 bits per sample
            frame.Write(0, 1);       // reserved
            WriteUtf8Number(frame, number);
            frame.Write(count - 1, 16);
            frame.Write(Crc8(frame.ToArray()), 8);

            frame.Write(0, 1);       // padding
            frame.Write(1, 6);       // VERBATIM
            frame.Write(0, 1);       // no wasted bits
            for (int i = 0; i < count; i++)
            {
                frame.Write(BitConverter.ToInt16(wave, HeaderSize + (start + i) * 2), 16);
            }
            frame.Write(Crc16(frame.ToArray()), 16);
            return frame.ToArray();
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

        /// <summary>
        /// The whole bytes written so far.
        /// </summary>
        public byte[] ToArray()
        {
            return _bytes.ToArray();
        }
    }
}
