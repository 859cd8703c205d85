/*
 * Hooks a GameWindow's load, resize, render and unload events to draw a room lit by a point light
 * with a shadow cube map, plus a GPU particle flock, while music plays through an FFT aggregator.
 * The aggregator's FftCalculated callback stores the latest spectrum, and each frame turns it into
 * 13 band levels for the room draw. Each frame advances the particles by the elapsed milliseconds,
 * renders the light's depth cube map, clears the screen, draws the room and then the particles,
 * and swaps buffers. OnLoad must run before any frame, because the frame handler uses the systems
 * it creates.
 */
using System;
using System.Diagnostics;

using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

using NAudio.Wave;

namespace GpuBoids
{
    /// <summary>
    /// Starts the demo on a window: the room, the shadow cube map, the particles and the music
    /// whose spectrum drives the room's lightmaps and the spheres.
    /// </summary>
    class DemoMain
    {
        private const int particleCount = 256 * 256;
        private const int shadowMapWidth = 512;
        private const int fftLength = 1024;
        private const int bandCount = 13;
        private const float nearPlane = 0.01f;
        /// <summary>
        /// Far plane of the light's shadow projection, also passed to the room draw; the camera
        /// projection uses its own far plane of 20.
        /// </summary>
        private const float farPlane = 5.0f;

        private readonly GameWindow window;

        private PolygonSystem polygonSystem;
        private DepthCubemapRenderer depthCubemapRenderer;
        private ParticleSystem particleSystem;

        private WaveFileReader musicReader;
        private SampleAggregator sampleAggregator;
        private WaveOutEvent waveOut;
        /// <summary>
        /// Latest FFT magnitudes, replaced whole by OnFftCalculated; stays null until the
        /// aggregator has finished its first window.
        /// </summary>
        private double[] spectrum;
        private readonly double[] bands = new double[bandCount];

        private readonly Stopwatch clock = new Stopwatch();
        private double lastFrameTime;

        // A fixed camera inside the room, looking at the sphere ring; the light just under the
        // ceiling light panel.
        private readonly Vector3 cameraPos = new Vector3(0.0f, 0.75f, 1.5f);
        private readonly Matrix4 view;
        private Matrix4 projection;
        private readonly Vector3 lightPos = new Vector3(0.0f, 0.94f, 0.0f);

        public DemoMain(GameWindow window)
        {
            this.window = window;
            view = Matrix4.LookAt(cameraPos, new Vector3(0.0f, 0.5f, 0.0f), Vector3.UnitY);

            window.Load += OnLoad;
            window.Resize += OnResize;
            window.RenderFrame += OnRenderFrame;
            window.Unload += OnUnload;
        }

        private void OnLoad(object sender, EventArgs e)
        {
            polygonSystem = new PolygonSystem();
            polygonSystem.setup();

            depthCubemapRenderer = new DepthCubemapRenderer(shadowMapWidth);

            particleSystem = new ParticleSystem(particleCount);
            particleSystem.Setup();

            musicReader = new WaveFileReader("music.wav");
            sampleAggregator = new SampleAggregator(musicReader.ToSampleProvider(), fftLength, 24.0);
            sampleAggregator.FftCalculated += OnFftCalculated;
            waveOut = new WaveOutEvent();
            // The output pulls its samples through the aggregator, so the FFT is computed as the
            // music is read.
            waveOut.Init(sampleAggregator);
            waveOut.Play();

            // Sets the viewport and projection once before the first frame; otherwise they are
            // only set when Resize fires.
            OnResize(this, EventArgs.Empty);
            clock.Start();
        }

        private void OnFftCalculated(object sender, double[] values)
        {
            spectrum = values;
        }

        /// <summary>
        /// Band i is the loudest bin between two frequencies spaced evenly on a log scale from
        /// 60 Hz to 8 kHz, clamped to 0..1; all bands are 0 before the first spectrum.
        /// </summary>
        private void computeBands()
        {
            // Reads the shared reference once, so the null check and every bin read use the same
            // spectrum even if the callback swaps it meanwhile.
            double[] values = spectrum;
            if (values == null) return;
            double binWidth = musicReader.WaveFormat.SampleRate / (double)fftLength;
            for (int i = 0; i < bandCount; i++)
            {
                // At a 44.1 kHz sample rate a bin is about 43.07 Hz, so band 0 runs from 60 to
                // about 87 Hz (bins 1 to 2) and band 12 from about 5490 to 8000 Hz (bins 127 to
                // 185). Both ends are inclusive, so neighbouring bands can share a boundary bin.
                int lo = (int)(60.0 * Math.Pow(8000.0 / 60.0, i / (double)bandCount) / binWidth);
                int hi = (int)(60.0 * Math.Pow(8000.0 / 60.0, (i + 1) / (double)bandCount) / binWidth);
                double peak = 0;
                // Stops below fftLength / 2 = 512, the Nyquist bin. This bound only takes effect
                // at low sample rates: at 16 kHz, 8000 Hz falls exactly on bin 512, and the loop
                // ends at 511.
                for (int bin = lo; bin <= hi && bin < fftLength / 2; bin++)
                {
                    peak = Math.Max(peak, values[bin]);
                }
                // Because peak starts at 0, a band is never negative; louder bins are capped at 1.
                bands[i] = Math.Min(peak, 1.0);
            }
        }

        private void OnResize(object sender, EventArgs e)
        {
            GL.Viewport(window.ClientRectangle);
            // Math.Max keeps the aspect ratio finite when the window has zero height, for example
            // when it is minimised.
            projection = Matrix4.CreatePerspectiveFieldOfView((float)Math.PI / 3.0f,
                window.Width / (float)Math.Max(window.Height, 1), nearPlane, 20.0f);
        }

        private void OnRenderFrame(object sender, FrameEventArgs e)
        {
            double time = clock.Elapsed.TotalMilliseconds;
            // Milliseconds. On the first frame the delta is the whole time since OnLoad, because
            // lastFrameTime starts at 0.
            double delta = time - lastFrameTime;
            lastFrameTime = time;

            particleSystem.ApplyForces(time, delta, polygonSystem.spherePositions, polygonSystem.sphereRadii);

            // The shadow pass must come before the room draw, which samples the cube map it fills.
            polygonSystem.DrawDepthMap(window, depthCubemapRenderer, lightPos, nearPlane, farPlane);

            // Sets the window viewport again after the shadow pass, before the screen is cleared.
            GL.Viewport(window.ClientRectangle);
            GL.ClearColor(new Color4(0.0f, 0.0f, 0.0f, 1.0f));
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            computeBands();
            polygonSystem.Draw(window, projection, view, cameraPos, lightPos, bands,
                depthCubemapRenderer.getDepthCubeMap(), farPlane);
            // OpenTK multiplies row vectors, so view comes before projection.
            particleSystem.Draw(window, view * projection);

            window.SwapBuffers();
        }

        private void OnUnload(object sender, EventArgs e)
        {
            // Playback is stopped first, so nothing is still reading from the reader when it is
            // closed.
            waveOut.Dispose();
            musicReader.Dispose();
            polygonSystem.Dispose();
            depthCubemapRenderer.Dispose();
        }
    }
}
