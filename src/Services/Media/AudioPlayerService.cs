/*
 * Wraps one NAudio output device and file reader so a caller can load a single audio file and
 * play, pause, stop or seek in it. LoadFile always releases the previous pair through Cleanup
 * first, and Dispose does the same. The shared _isPlaying flag is changed by the control methods
 * and by the device's stopped callback, and each change is announced through PlaybackStateChanged.
 */
using NAudio.Wave;
using System;

namespace CytaNor.Services.Media
{
    public class AudioPlayerService : IDisposable
    {
        private WaveOut? _waveOut;
        private AudioFileReader? _audioFileReader;
        private string? _currentFilePath;
        private bool _isPlaying;

        public bool IsPlaying => _isPlaying;
        /// <summary>
        /// True only while a path is remembered and that file still exists on disk, so a file
        /// deleted after loading reports false.
        /// </summary>
        public bool HasFile => !string.IsNullOrEmpty(_currentFilePath) && System.IO.File.Exists(_currentFilePath);

        public TimeSpan CurrentTime => _audioFileReader?.CurrentTime ?? TimeSpan.Zero;
        public TimeSpan TotalTime => _audioFileReader?.TotalTime ?? TimeSpan.Zero;

        public double ProgressPercentage
        {
            get
            {
                // A zero length would make the ratio divide by zero, so progress is reported as 0
                // instead.
                if (_audioFileReader == null || _audioFileReader.Length == 0)
                    return 0;

                // Byte position over byte length, e.g. 250000 of 1000000 gives 25.0.
                return (double)_audioFileReader.Position / _audioFileReader.Length * 100.0;
            }
        }

        public string FormattedStatus => $"{TimeUtil.Format(CurrentTime)} / {TimeUtil.Format(TotalTime)}";

        public event EventHandler? PlaybackStateChanged;
        public event EventHandler? PlaybackFinished;

        public bool LoadFile(string filePath)
        {
            // Releases any earlier device and reader first, so a failed load leaves nothing loaded
            // rather than the previous file.
            Cleanup();

            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
                return false;

            try
            {
                _currentFilePath = filePath;
                _audioFileReader = new AudioFileReader(filePath);
                _waveOut = new WaveOut();
                _waveOut.Init(_audioFileReader);
                _waveOut.PlaybackStopped += OnPlaybackStopped;

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ses dosyası yüklenemedi: {ex.Message}");
                Cleanup();
                return false;
            }
        }

        public void Play()
        {
            // Reopens the remembered file when no reader exists; a failed reload returns without
            // touching playback state.
            if (_audioFileReader == null && !string.IsNullOrEmpty(_currentFilePath))
            {
                if (!LoadFile(_currentFilePath))
                    return;
            }

            // The flag check makes repeated Play calls no-ops, so the state event fires once per
            // actual change.
            if (_waveOut != null && !_isPlaying)
            {
                _waveOut.Play();
                _isPlaying = true;
                PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Pause()
        {
            if (_waveOut != null && _isPlaying)
            {
                _waveOut.Pause();
                _isPlaying = false;
                PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void TogglePlayPause()
        {
            if (_isPlaying)
                Pause();
            else
                Play();
        }

        public void Stop()
        {
            if (_audioFileReader != null)
            {
                _waveOut?.Stop();
                // Rewinds to the start so the next Play begins from zero rather than where
                // playback stopped.
                _audioFileReader.Position = 0;
                _isPlaying = false;
                PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SeekToTime(TimeSpan time)
        {
            if (_audioFileReader == null)
                return;

            try
            {
                var totalTime = _audioFileReader.TotalTime;

                // Out-of-range times are clamped, e.g. minus two seconds becomes zero and anything
                // past the end becomes the total time.
                if (time < TimeSpan.Zero)
                    time = TimeSpan.Zero;
                if (time > totalTime)
                    time = totalTime;

                _audioFileReader.CurrentTime = time;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Seek hatası: {ex.Message}");
            }
        }

        public void SeekToPercentage(double percentage)
        {
            if (_audioFileReader == null)
                return;

            try
            {
                // Percentage is clamped to 0–100 then scaled to bytes, e.g. 50 on a 1000000-byte
                // file gives 500000, and 150 gives the full length.
                var newPosition = (long)(Math.Max(0, Math.Min(100, percentage)) / 100.0 * _audioFileReader.Length);
                newPosition = Math.Max(0, Math.Min(newPosition, _audioFileReader.Length));
                _audioFileReader.Position = newPosition;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Seek hatası: {ex.Message}");
            }
        }

        private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
        {
            _isPlaying = false;

            // When the device stopped because the end was reached, the reader is rewound so a
            // later Play starts again from the beginning, and only then is playback finished; a
            // Stop partway through is not.
            if (_audioFileReader != null && _audioFileReader.Position >= _audioFileReader.Length)
            {
                _audioFileReader.Position = 0;
                PlaybackFinished?.Invoke(this, EventArgs.Empty);
            }

            PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Cleanup()
        {
            try
            {
                if (_waveOut != null)
                {
                    // Unsubscribing before Stop keeps the stopped callback from raising finish
                    // events while the file is being unloaded.
                    _waveOut.PlaybackStopped -= OnPlaybackStopped;
                    _waveOut.Stop();
                    _waveOut.Dispose();
                    _waveOut = null;
                }

                if (_audioFileReader != null)
                {
                    _audioFileReader.Dispose();
                    _audioFileReader = null;
                }

                _isPlaying = false;
                _currentFilePath = null;
            }
            catch
            {
                // Ignore cleanup errors
            }
        }

        public void Dispose()
        {
            Cleanup();
        }
    }
}
