using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
namespace ControllerUpgrader.Tests
{
    /// <summary>
    /// Starts the program as Program.Main does, a Form1 run by Application.Run on an STA thread of
    /// its own, with a stand-in controller folder of its own (see stubs/HidLibrary).
    /// </summary>
    public sealed class running_program : IDisposable
    {
        public readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly Thread ui_thread;
        /// <summary>
        /// Filled on the UI thread and read on the test thread, so it must be a concurrent queue.
        /// </summary>
        public readonly ConcurrentQueue<string> statuses = new ConcurrentQueue<string>();
        /// <summary>
        /// Set on the UI thread before Load fires, so it is non-null once the constructor returns.
        /// </summary>
        public Form1 form = null!;

        public running_program(string? device, byte[]? flash = null)
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("STANDIN_CONTROLLER", folder);
            if (flash != null)
                File.WriteAllBytes(FolderFile("flash.bin"), flash);
            // Left stick x = 1, so that the window shows when input has come.
            var input = new byte[64];
            input[0] = 0x01;
            input[1] = 1;
            File.WriteAllBytes(FolderFile("input.bin"), input);
            Plug(device);

            var loaded = new ManualResetEventSlim();
            ui_thread = new Thread(() =>
            {
                form = new Form1();
                form.Load += (sender, e) => loaded.Set();
                var status_label = Control("status_label");
                // Subscribed before Application.Run, so every status text from Load on is queued
                // in order.
                status_label.TextChanged += (sender, e) => statuses.Enqueue(status_label.Text);
                Application.Run(form);
            });
            // WinForms needs an STA thread, and the apartment can only be set before Start.
            ui_thread.SetApartmentState(ApartmentState.STA);
            ui_thread.Start();
            Assert.True(loaded.Wait(TimeSpan.FromSeconds(30)), "the window did not load");
        }

        public string FolderFile(string name) => Path.Combine(folder, name);

        public void Plug(string? device)
        {
            // File.Delete does nothing when the file is absent, so unplugging twice is harmless.
            if (device == null)
                File.Delete(FolderFile("device"));
            else
                File.WriteAllText(FolderFile("device"), device);
        }

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// The device handles that the program holds open: this process's file descriptors on the
        /// folder's device file, which the stand-in's OpenDevice opens.
        /// </summary>
        public int DeviceHandles()
        {
            var buffer = new byte[4096];
            return Directory.GetFileSystemEntries("/proc/self/fd").Count(fd =>
            {
                // readlink returns the target's byte length with no terminator, or -1 when the
                // descriptor has closed meanwhile. StartsWith also matches Linux's " (deleted)"
                // suffix on removed files.
                int length = readlink(fd, buffer, buffer.Length);
                return length > 0 && Encoding.UTF8.GetString(buffer, 0, length).StartsWith(FolderFile("device"));
            });
        }

        /// <summary>
        /// Searches nested controls too; an unknown name throws on [0].
        /// </summary>
        public Control Control(string name) => form.Controls.Find(name, true)[0];

        public T OnUiThread<T>(Func<T> read) => (T)form.Invoke(read);

        public string Text(string name) => OnUiThread(() => Control(name).Text);

        public int Progress() => OnUiThread(() => ((ProgressBar)Control("programming_progress")).Value);

        public void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
                Thread.Sleep(10);
            }
        }

        public void Close()
        {
            // BeginInvoke queues the close without blocking; Application.Run then returns and the
            // thread ends for Join.
            form.BeginInvoke(new Action(() => form.Close()));
            Assert.True(ui_thread.Join(TimeSpan.FromSeconds(30)), "the window did not close");
        }

        public void Dispose()
        {
            // Skipped once the thread has ended, because invoking on the closed form would fail.
            if (ui_thread.IsAlive)
                Close();
            Environment.SetEnvironmentVariable("STANDIN_CONTROLLER", null);
            Directory.Delete(folder, true);
        }
    }
}
