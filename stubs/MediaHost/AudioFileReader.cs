// Stands in for the Windows AudioFileReader (Media Foundation) on this machine: PCM/float WAV files are read
// directly by NAudio.Core's WaveFileReader, every other format is decoded by ffmpeg first.
using System;
using System.IO;

namespace NAudio.Wave
{
    /// <summary>
    /// Reads any audio file. Unlike the Windows class it hands out the samples in the file's own
    /// PCM format (16-bit after ffmpeg), not as 32-bit float; positions are bytes of that format.
    /// </summary>
    public class AudioFileReader : WaveStream
    {
        private WaveStream _reader;

        public AudioFileReader(string fileName)
        {
            FileName = fileName;
            _reader = OpenWave(fileName) ?? new MediaFoundationReader(fileName);
        }

        public string FileName { get; }

        public override WaveFormat WaveFormat => _reader.WaveFormat;
        public override long Length => _reader.Length;
        public override long Position
        {
            get => _reader.Position;
            set
            {
                value = Math.Max(0, Math.Min(value, Length));
                _reader.Position = value - value % BlockAlign;
            }
        }

        /// <summary>Reads whole sample frames only, so any count is accepted.</summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            _reader.Read(buffer, offset, count - count % BlockAlign);

        protected override void Dispose(bool disposing)
        {
            if (disposing && _reader != null)
            {
                _reader.Dispose();
                _reader = null;
            }
            base.Dispose(disposing);
        }

        // A .wav holding plain PCM or float samples is read as it is; anything else (an extensible
        // header, ADPCM, a broken file) returns null and goes through ffmpeg.
        private static WaveStream OpenWave(string fileName)
        {
            if (!string.Equals(Path.GetExtension(fileName), ".wav", StringComparison.OrdinalIgnoreCase))
                return null;
            WaveFileReader reader = null;
            try
            {
                reader = new WaveFileReader(fileName);
                var encoding = reader.WaveFormat.Encoding;
                if (encoding == WaveFormatEncoding.Pcm || encoding == WaveFormatEncoding.IeeeFloat)
                    return reader;
            }
            catch (FileNotFoundException) { throw; }
            catch (Exception) { }
            reader?.Dispose();
            return null;
        }
    }
}
