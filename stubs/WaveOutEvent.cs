// Stand-in for NAudio's WaveOutEvent, whose sound output needs Windows' winmm.dll. It is
// compiled only off Windows, where there is no sound device: it pulls the samples from the
// provider at the real-time rate of its WaveFormat and discards them, so everything that reads
// the samples on the way (the SampleAggregator's FFT) runs as it would while the music plays.
using System;
using System.Diagnostics;
using System.Threading;
using NAudio.Wave;

namespace GpuBoids
{
    public sealed class WaveOutEvent : IDisposable
    {
        private ISampleProvider provider;
        private Thread thread;
        private volatile bool stopped;

        public void Init(ISampleProvider provider)
        {
            this.provider = provider;
        }

        public void Play()
        {
            stopped = false;
            thread = new Thread(Pull) { IsBackground = true };
            thread.Start();
        }

        private void Pull()
        {
            WaveFormat format = provider.WaveFormat;
            // A tenth of a second of samples at a time, all channels interleaved.
            float[] buffer = new float[format.SampleRate / 10 * format.Channels];
            long samplesPlayed = 0;
            Stopwatch clock = Stopwatch.StartNew();
            while (!stopped)
            {
                // Ahead of the clock: wait until the samples already pulled have been played.
                long aheadMs = samplesPlayed * 1000 / (format.SampleRate * format.Channels) - clock.ElapsedMilliseconds;
                if (aheadMs > 0)
                {
                    Thread.Sleep((int)aheadMs);
                    continue;
                }
                int read = provider.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                samplesPlayed += read;
            }
        }

        public void Dispose()
        {
            stopped = true;
            if (thread != null) thread.Join();
        }
    }
}
