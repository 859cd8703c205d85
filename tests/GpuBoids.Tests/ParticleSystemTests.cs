/*
 * Runs the particle simulation on a 64 × 64 grid of particles, against the sphere layout of a
 * PolygonSystem, for 100 steps of 40 ms and then one more step. It then reads positions and
 * velocities back from colour attachments 0 and 1 of whatever framebuffer that last ApplyForces
 * left bound. It checks that every particle stays in the box with x and z in -2..2 and y in 0..1,
 * that the flock spreads more than 3.2 on x and z, and that some velocity is not zero.
 */
using System;
using System.IO;
using System.Linq;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Xunit;

namespace GpuBoids.Tests
{
    public class ParticleSystemTests
    {
        /// <summary>
        /// 64 × 64 = 4096 particles, one RGBA float texel each.
        /// </summary>
        private const int Side = 64;

        private static float[] ReadAttachment(ReadBufferMode attachment)
        {
            var data = new float[Side * Side * 4];
            GL.ReadBuffer(attachment);
            GL.ReadPixels(0, 0, Side, Side, PixelFormat.Rgba, PixelType.Float, data);
            return data;
        }

        [Fact]
        public void FlockStaysInsideTheWallsAndMovesThroughTheBlast()
        {
            // The program opens its files relative to the folder it runs in.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(ParticleSystem).Assembly.Location));
            using (var window = new GameWindow(320, 240))
            {
                // Only its sphere positions and radii are read; its setup is not called here.
                var spheres = new PolygonSystem();
                var particles = new ParticleSystem(Side * Side);
                particles.Setup();

                const double delta = 40;
                double time = 0;
                for (; time < 4000; time += delta)
                {
                    particles.ApplyForces(time, delta, spheres.spherePositions, spheres.sphereRadii);
                    // Draw renders to the window, so the default framebuffer is bound again after
                    // ApplyForces.
                    GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
                    particles.Draw(window, Matrix4.Identity);
                }
                // The extra step leaves the simulation's framebuffer bound, so the reads below see
                // its output.
                particles.ApplyForces(time, delta, spheres.spherePositions, spheres.sphereRadii);

                float[] pos = ReadAttachment(ReadBufferMode.ColorAttachment0);
                float[] vel = ReadAttachment(ReadBufferMode.ColorAttachment1);
                Assert.Equal(ErrorCode.NoError, GL.GetError());

                var points = Enumerable.Range(0, Side * Side)
                    .Select(i => new Vector3(pos[4 * i], pos[4 * i + 1], pos[4 * i + 2])).ToArray();
                Assert.All(points, p =>
                {
                    Assert.True(p.X >= -2 && p.X <= 2 && p.Y >= 0 && p.Y <= 1 && p.Z >= -2 && p.Z <= 2, p.ToString());
                });
                float spreadX = points.Max(p => p.X) - points.Min(p => p.X);
                float spreadZ = points.Max(p => p.Z) - points.Min(p => p.Z);
                // The start cloud is 3 wide; the blast carries the flock past it.
                Assert.True(spreadX > 3.2f && spreadZ > 3.2f, $"spread {spreadX} x {spreadZ}");
                // vel holds all four channels of every texel, so any component above 0.01 passes.
                Assert.Contains(vel, v => Math.Abs(v) > 0.01f);
            }
        }
    }
}
