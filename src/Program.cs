using System.Drawing.Imaging;

using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

using OpenTK.Input;
using System.Runtime.Remoting.Messaging;
using System.Runtime;
using NAudio.Dsp;
using NAudio.Wave;

namespace GpuBoids
{
    class Program
    {
        static void Main(string[] args)
        {
            // DemoMain is expected to attach its handlers to the window before Run starts the
            // loop.
            GameWindow window = new GameWindow(1280, 720);
            window.WindowState = WindowState.Normal;

            DemoMain demo = new DemoMain(window);

            window.Run();
        }
    }
}
