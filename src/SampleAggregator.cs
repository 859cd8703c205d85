/*
 * Passes audio samples through unchanged while collecting the first channel of each frame into a
 * Hamming-windowed buffer. Each time that buffer fills, it runs an in-place FFT and publishes
 * scaled magnitudes through FftCalculated and getBandValues. Read is the only path that feeds
 * data, so spectra update only as fast as a consumer pulls samples.
 */
using System;

using NAudio.Dsp;
using NAudio.Wave;

namespace GpuBoids
{
    public class SampleAggregator : ISampleProvider
    {
        private readonly Complex[] fftBuffer;
        private int fftPos;
        private readonly int fftLength;
        private readonly int m;

        private readonly ISampleProvider source;

        private readonly int channels;

        private readonly double scale;

        private double[] values;

        public event EventHandler<double[]> FftCalculated; 

        public SampleAggregator(ISampleProvider source, int fftLength, double scale)
        {
            this.source = source;
            this.scale = scale;
            this.fftLength = fftLength;
            channels = source.WaveFormat.Channels;
            // m is log2 of fftLength, the exponent the NAudio FFT takes; for 1024 it is 10.
            m = (int)Math.Log(fftLength, 2.0);
            fftBuffer = new Complex[fftLength];
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int samplesRead = source.Read(buffer, offset, count);

            // store as mono
            for (int n = 0; n < samplesRead; n += channels)
            {
                // Stepping by channels takes only the first channel of each interleaved frame; for
                // stereo, n = 0, 2, 4 picks the left samples.
                Add(buffer[n + offset]);               
            }
            return samplesRead;
        }

        private void Add(float value)
        {
            // Remember the window function! There are many others as well.
            fftBuffer[fftPos].X = (float)(value * FastFourierTransform.HammingWindow(fftPos, fftLength));
            fftBuffer[fftPos].Y = 0;
            fftPos++;
            if (fftPos >= fftBuffer.Length)
            {
                fftPos = 0;
                // do the FFT
                FastFourierTransform.FFT(true, m, fftBuffer);
                // A fresh array per spectrum, so an array handed out earlier is not overwritten;
                // only the first half receives magnitudes and the rest stay zero.
                values = new double[fftBuffer.Length];
                for (var i = 0; i < fftBuffer.Length/2; i++)
                {
                    Complex fftVal = fftBuffer[i];
                    double amp = Math.Sqrt(fftVal.X * fftVal.X + fftVal.Y * fftVal.Y);
                    values[i] = amp*scale;
                }

                FftCalculated?.Invoke(this, values);
            }
        }

        public double[] getBandValues()
        {
            return values;
        }

        public WaveFormat WaveFormat { get { return source.WaveFormat; } }

    }
}
