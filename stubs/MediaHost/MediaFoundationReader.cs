// Stands in for Windows Media Foundation on this machine: ffmpeg decodes the file to a temp
// 16-bit PCM WAV and NAudio.Core's WaveFileReader reads it.
using System;

namespace NAudio.Wave
{
    /// <summary>Reads the audio of any media file (audio or video) ffmpeg can decode, as PCM.</summary>
    public class MediaFoundationReader : WaveStream
    {
        private readonly string _tempWav;
        private WaveFileReader _reader;
        private readonly WaveFormat _format;

        public MediaFoundationReader(string file)
        {
            _tempWav = Ffmpeg.TempWavPath();
            try
            {
                Ffmpeg.DecodeToWav(file, _tempWav);
                _reader = new WaveFileReader(_tempWav);
                // ffmpeg writes an extensible header for more than two channels; report plain PCM
                // as Media Foundation does, so NAudio.Core's converters accept it.
                _format = new WaveFormat(_reader.WaveFormat.SampleRate, 16, _reader.WaveFormat.Channels);
            }
            catch
            {
                Ffmpeg.TryDelete(_tempWav);
                throw;
            }
        }

        public override WaveFormat WaveFormat => _format;
        public override long Length => _reader.Length;
        public override long Position
        {
            get => _reader.Position;
            set => _reader.Position = value;
        }
        public override int Read(byte[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing && _reader != null)
            {
                _reader.Dispose();
                _reader = null;
                Ffmpeg.TryDelete(_tempWav);
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>Reads an MP3 file as PCM (decoded by ffmpeg like <see cref="MediaFoundationReader"/>).</summary>
    public class Mp3FileReader : MediaFoundationReader
    {
        public Mp3FileReader(string mp3FileName) : base(mp3FileName) { }
    }
}
