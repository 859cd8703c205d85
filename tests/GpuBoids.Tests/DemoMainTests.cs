using System.IO;
using System.Linq;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Xunit;

namespace GpuBoids.Tests
{
    public class DemoMainTests
    {
        [Fact]
        public void FramesShowTheLitRoom()
        {
            Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(DemoMain).Assembly.Location));
            using (var window = new GameWindow(320, 180))
            {
                new DemoMain(window);
                int frames = 0;
                var pixels = new byte[320 * 180 * 3];
                // Runs after DemoMain's own handler has drawn and swapped the frame; Mesa keeps
                // the back buffer through the swap.
                window.RenderFrame += (sender, e) =>
                {
                    if (++frames != 5) return;
                    GL.ReadBuffer(ReadBufferMode.Back);
                    GL.ReadPixels(0, 0, 320, 180, PixelFormat.Rgb, PixelType.UnsignedByte, pixels);
                    window.Exit();
                };

                window.Run();

                // The clear colour is black; the lit room fills nearly the whole view.
                int lit = Enumerable.Range(0, 320 * 180).Count(i => pixels[3 * i] + pixels[3 * i + 1] + pixels[3 * i + 2] > 60);
                Assert.True(lit > 320 * 180 * 9 / 10, $"{lit} lit pixels");
            }
        }
    }
}
