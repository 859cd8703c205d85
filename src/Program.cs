/*
 * Opens a 1280×720 OpenTK window, hands it to DemoMain, then runs the window's loop.
 */
using OpenTK;

namespace GpuBoids
{
    class Program
    {
        static void Main(string[] args)
        {
            GameWindow window = new GameWindow(1280, 720);
            window.WindowState = WindowState.Normal;

            DemoMain demo = new DemoMain(window);

            window.Run();
        }
    }
}
