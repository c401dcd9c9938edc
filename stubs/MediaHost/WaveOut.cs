// Stands in for Windows' audio output device on this machine: there is no sound card, so the
// provider is read at real-time pace on a background thread and the samples are discarded.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
    /// <summary>
    /// A silent output device. Like the real one it keeps about <see cref="DesiredLatency"/> ms of
    /// audio read ahead, and raises <see cref="PlaybackStopped"/> (through the
    /// SynchronizationContext current at construction, e.g. the WinForms UI thread) when the end
    /// of the stream has been played, on <see cref="Stop"/>, or when reading throws.
    /// </summary>
    public class WaveOut : IWavePlayer
    {
        private const int TickMs = 10;
        private readonly SynchronizationContext _syncContext;
        private readonly object _lock = new object();
        private IWaveProvider _provider;
        private Thread _thread;
        private volatile PlaybackState _state = PlaybackState.Stopped;

        public WaveOut()
        {
            _syncContext = SynchronizationContext.Current;
        }

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public PlaybackState PlaybackState => _state;

        /// <summary>Kept for callers; the samples are not heard, so it changes nothing.</summary>
        public float Volume { get; set; } = 1.0f;

        public int DesiredLatency { get; set; } = 300;

        public WaveFormat OutputWaveFormat => _provider?.WaveFormat;

        public void Init(IWaveProvider waveProvider)
        {
            if (_state != PlaybackState.Stopped)
                throw new InvalidOperationException("Can't re-initialize during playback");
            _provider = waveProvider ?? throw new ArgumentNullException(nameof(waveProvider));
        }

        public void Play()
        {
            if (_provider == null)
                throw new InvalidOperationException("Must call Init first");
            lock (_lock)
            {
                if (_state == PlaybackState.Playing)
                    return;
                bool resume = _state == PlaybackState.Paused;
                _state = PlaybackState.Playing;
                if (resume)
                {
                    Monitor.PulseAll(_lock);
                    return;
                }
                // A thread still finishing after an earlier stop is left to end on its own.
                _thread = new Thread(PlaybackThread) { IsBackground = true, Name = "WaveOut (silent)" };
                _thread.Start(_provider);
            }
        }

        public void Pause()
        {
            lock (_lock)
            {
                if (_state == PlaybackState.Playing)
                    _state = PlaybackState.Paused;
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (_lock)
            {
                if (_state == PlaybackState.Stopped)
                    return;
                _state = PlaybackState.Stopped;
                Monitor.PulseAll(_lock);
                thread = _thread;
            }
            // Waits for the thread so no Read is running when Stop returns.
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        public void Dispose()
        {
            Stop();
            _provider = null;
        }

        private void PlaybackThread(object state)
        {
            var provider = (IWaveProvider)state;
            var format = provider.WaveFormat;
            int blockAlign = Math.Max(1, format.BlockAlign);
            long bytesPerSecond = format.AverageBytesPerSecond;
            var buffer = new byte[Math.Max(blockAlign, (int)(bytesPerSecond * TickMs * 4 / 1000) / blockAlign * blockAlign)];
            var clock = Stopwatch.StartNew();   // runs only while playing
            long bytesRead = 0;
            bool endOfStream = false;
            Exception error = null;
            try
            {
                while (true)
                {
                    lock (_lock)
                    {
                        if (_thread != Thread.CurrentThread || _state == PlaybackState.Stopped)
                            break;
                        if (_state == PlaybackState.Paused)
                        {
                            clock.Stop();
                            while (_state == PlaybackState.Paused)
                                Monitor.Wait(_lock);
                            clock.Start();
                            continue;
                        }
                    }

                    long playedBytes = clock.ElapsedMilliseconds * bytesPerSecond / 1000;
                    if (endOfStream)
                    {
                        if (playedBytes >= bytesRead)
                            break;   // the last buffer has been "heard"
                    }
                    else
                    {
                        long wanted = playedBytes + bytesPerSecond * DesiredLatency / 1000;
                        while (bytesRead < wanted)
                        {
                            int read = provider.Read(buffer, 0, buffer.Length);
                            if (read <= 0) { endOfStream = true; break; }
                            bytesRead += read;
                        }
                    }
                    Thread.Sleep(TickMs);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            lock (_lock)
            {
                if (_thread != Thread.CurrentThread)
                    return;   // superseded by a newer Play; that thread reports its own stop
                _state = PlaybackState.Stopped;
                _thread = null;
            }
            RaisePlaybackStopped(error);
        }

        private void RaisePlaybackStopped(Exception error)
        {
            var handler = PlaybackStopped;
            if (handler == null)
                return;
            var args = new StoppedEventArgs(error);
            if (_syncContext == null)
                handler(this, args);
            else
                _syncContext.Post(_ => handler(this, args), null);
        }
    }
}
