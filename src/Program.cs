/*
 * Runs Form1 on a single-threaded apartment thread until the window closes.
 */
namespace ControllerUpgrader
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
