/*
 * Feeds a SampleAggregator a known stereo signal from an in-memory provider. The first test checks
 * that every sample passes through unchanged, that FftCalculated fires once per fftLength frames,
 * and that the sine's energy lands in its bin. The second test checks that getBandValues gives a
 * full-length spectrum by polling alone, with no handler attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;
using Xunit;

namespace GpuBoids.Tests
{
    public class SampleAggregatorTests
    {
        private const int SampleRate = 8192;
        private const int FftLength = 1024;

        /// <summary>
        /// Stereo sine on the left channel at bin 64's frequency; the right channel is a constant
        /// that the aggregator must leave out of its window.
        /// </summary>
        private static float[] StereoSine(int frames)
        {
            var samples = new float[frames * 2];
            for (int n = 0; n < frames; n++)
            {
                // The frequency is 64 × 8192 / 1024 = 512 Hz, and the bin width is 8 Hz. That is
                // exactly 64 whole cycles per 1024-frame window, so the energy lands in bin 64
                // without leaking into its neighbours.
                samples[2 * n] = (float)Math.Sin(2 * Math.PI * 64 * SampleRate / FftLength * n / SampleRate);
                // A constant of 0.9 mixed into the window would put more energy into bin 0 than
                // the unit sine puts into bin 64. The peak check therefore also checks that the
                // right channel is left out.
                samples[2 * n + 1] = 0.9f;
            }
            return samples;
        }

        [Fact]
        public void SinePeaksInItsBinPassesThroughAndFiresOncePerWindow()
        {
            // 3072 frames are three full windows, so exactly three spectra are expected.
            float[] input = StereoSine(FftLength * 3);
            var source = new ArraySampleProvider(input, WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2));
            var aggregator = new SampleAggregator(source, FftLength, 1.0);
            var spectra = new List<double[]>();
            aggregator.FftCalculated += (sender, values) => spectra.Add(values);

            var output = new List<float>();
            // 1000 floats do not divide the 2048 floats of a stereo window, so window boundaries
            // fall in the middle of a read. The 6144 samples arrive in six reads of 1000 and one
            // of 144.
            var buffer = new float[1000];
            int read;
            while ((read = aggregator.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.AddRange(buffer.Take(read));
            }

            Assert.Equal(input, output);
            Assert.Equal(3, spectra.Count);
            double[] spectrum = aggregator.getBandValues();
            // getBandValues returns the same array instance that the last event delivered, not a
            // copy.
            Assert.Same(spectra[2], spectrum);
            // The mirrored bin 960 can equal bin 64 in size, but Array.IndexOf returns the first
            // maximum.
            int peak = Array.IndexOf(spectrum, spectrum.Max());
            Assert.Equal(64, peak);
        }

        [Fact]
        public void BandValuesCanBePolledWithoutAnFftSubscriber()
        {
            var source = new ArraySampleProvider(StereoSine(FftLength), WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2));
            var aggregator = new SampleAggregator(source, FftLength, 1.0);

            // 2048 floats are exactly one stereo window of 1024 frames.
            aggregator.Read(new float[FftLength * 2], 0, FftLength * 2);

            Assert.Equal(FftLength, aggregator.getBandValues().Length);
        }
    }

    /// <summary>
    /// Hands out a fixed array of samples in whatever chunk sizes the reader asks for.
    /// </summary>
    internal class ArraySampleProvider : ISampleProvider
    {
        private readonly float[] samples;
        private int position;

        public ArraySampleProvider(float[] samples, WaveFormat format)
        {
            this.samples = samples;
            WaveFormat = format;
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Near the end it returns fewer samples than asked for, and 0 once the array is used
            // up, which ends the read loop.
            int n = Math.Min(count, samples.Length - position);
            Array.Copy(samples, position, buffer, offset, n);
            position += n;
            return n;
        }
    }
}
