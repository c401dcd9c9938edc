// Stands in for Windows Media Foundation's resampler on this machine: NAudio.Core's managed
// WDL resampler and channel providers do the conversion.
using System;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    /// <summary>
    /// Converts a provider to another sample rate and channel count. The output is always 16-bit
    /// PCM at the requested rate and channels; more than two source channels are averaged.
    /// </summary>
    public class MediaFoundationResampler : IWaveProvider, IDisposable
    {
        private readonly IWaveProvider _output;
        private int _quality = 60;

        public MediaFoundationResampler(IWaveProvider sourceProvider, WaveFormat outputFormat)
        {
            if (sourceProvider == null) throw new ArgumentNullException(nameof(sourceProvider));
            if (outputFormat == null) throw new ArgumentNullException(nameof(outputFormat));
            int channels = outputFormat.Channels;
            if (channels < 1 || (channels > 2 && channels != sourceProvider.WaveFormat.Channels))
                throw new ArgumentException("Only mono or stereo output, or the source's own channel count, is supported", nameof(outputFormat));

            ISampleProvider samples = sourceProvider.ToSampleProvider();
            if (samples.WaveFormat.Channels != channels)
            {
                if (samples.WaveFormat.Channels == 2 && channels == 1)
                    samples = new StereoToMonoSampleProvider(samples);
                else
                {
                    if (samples.WaveFormat.Channels > 2)
                        samples = new DownmixToMono(samples);
                    if (channels == 2)
                        samples = new MonoToStereoSampleProvider(samples);
                }
            }
            if (samples.WaveFormat.SampleRate != outputFormat.SampleRate)
                samples = new WdlResamplingSampleProvider(samples, outputFormat.SampleRate);
            _output = new SampleToWaveProvider16(samples);
        }

        public WaveFormat WaveFormat => _output.WaveFormat;

        /// <summary>1 (lowest) to 60 (highest), as on Windows; the managed resampler has one fixed quality.</summary>
        public int ResamplerQuality
        {
            get => _quality;
            set
            {
                if (value < 1 || value > 60)
                    throw new ArgumentOutOfRangeException(nameof(value), "Quality must be between 1 and 60");
                _quality = value;
            }
        }

        public int Read(byte[] buffer, int offset, int count) => _output.Read(buffer, offset, count);

        /// <summary>Nothing to release; the source provider is left to its owner, as on Windows.</summary>
        public void Dispose() { }

        // Averages all channels of each frame into one.
        private sealed class DownmixToMono : ISampleProvider
        {
            private readonly ISampleProvider _source;
            private readonly int _channels;
            private float[] _buffer = new float[0];

            public DownmixToMono(ISampleProvider source)
            {
                _source = source;
                _channels = source.WaveFormat.Channels;
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
            }

            public WaveFormat WaveFormat { get; }

            public int Read(float[] buffer, int offset, int count)
            {
                int needed = count * _channels;
                if (_buffer.Length < needed) _buffer = new float[needed];
                int frames = _source.Read(_buffer, 0, needed) / _channels;
                for (int f = 0; f < frames; f++)
                {
                    float sum = 0;
                    for (int c = 0; c < _channels; c++) sum += _buffer[f * _channels + c];
                    buffer[offset + f] = sum / _channels;
                }
                return frames;
            }
        }
    }
}
