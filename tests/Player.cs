/*
 * Each Player constructor writes the request to a temp file, reads it with Program.Read, and runs
 * Program.Open's window on its own STA thread with a message loop. It returns once the window has
 * been shown. Every read of the form, the view or their private fields goes through Form.Invoke
 * onto that thread. WaitFor polls such reads, Result waits for the finished callback, and Dispose
 * closes a window that is still open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelviTec.Windows.Tests
{
    // One run of the program's window (Program.Open) on its own UI thread,
    // with the real libmpv, for a request written as JSON.
    internal sealed class Player : IDisposable
    {
        private readonly Thread ui;
        private readonly ManualResetEventSlim shown = new ManualResetEventSlim();
        private readonly ManualResetEventSlim done = new ManualResetEventSlim();
        /// <summary>
        /// The finished callback writes this on the UI thread before done is set, so Result sees it
        /// once done fires.
        /// </summary>
        private Dictionary<string, object> result;
        public Form Form;
        public PlayerView View;

        static Player()
        {
            // Xvfb has only software GL, no sound card here; input-cursor=no leaves the pointer to
            // the host panel on X11.
            Environment.SetEnvironmentVariable("PELVITEC_MPV_DEBUG", "gpu-sw=yes input-cursor=no ao=null");
        }

        public Player(string json, bool fullScreen = false)
        {
            var path = Temp("request.json");
            File.WriteAllText(path, json);
            var options = Program.Read(path);
            ui = new Thread(() =>
            {
                // Open subscribes its own Shown handler first, so shown is set only after
                // view.Start has succeeded. If Start failed, Open ends the whole process.
                Form = Program.Open(options, fullScreen, r => { result = r; done.Set(); });
                View = (PlayerView)Form.Controls[0];
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.Wait(10000), "the window did not open");
        }

        public static string Temp(string name)
        {
            var dir = Path.Combine(Path.GetTempPath(), "pelvitec-tests");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        // A media file made by ffmpeg from its arguments, once per run.
        public static string Media(string name, string args)
        {
            var path = Temp(name);
            // An existing file is reused whatever its arguments, so changing a recipe needs a new
            // name.
            if (File.Exists(path)) return path;
            var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + args + " " + path)
                { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return path;
        }

        public T Do<T>(Func<T> f)
        {
            // Invoke runs f on the UI thread and waits, so reads see the window's current state.
            return (T)Form.Invoke(f);
        }

        public bool Key(Keys key)
        {
            return Do(() => View.HandleKey(key));
        }

        public T Field<T>(string name)
        {
            var f = typeof(PlayerView).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            return Do(() => (T)f.GetValue(View));
        }

        public Mpv Mpv { get { return Field<Mpv>("mpv"); } }

        /// <summary>
        /// The value is -1 while no time-pos is available, so Position &gt; 0 waits for playback.
        /// </summary>
        public double Position { get { return Mpv.GetDouble("time-pos") ?? -1; } }

        public bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            var clock = Stopwatch.StartNew();
            // The condition is checked at once, then every 50 ms, and the method returns false
            // once ms has passed.
            while (!Do(condition))
            {
                if (clock.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        // The result the window reported, waiting up to ms for it.
        public Dictionary<string, object> Result(int ms = 10000)
        {
            Assert.True(done.Wait(ms), "no result");
            return result;
        }

        public void Dispose()
        {
            if (ui.IsAlive && !Form.IsDisposed)
            {
                // BeginInvoke keeps the test thread from blocking. Closing runs the FormClosing
                // handler, which stops the view and so reports the result. The catch covers a
                // window whose handle is already gone.
                try { Form.BeginInvoke(new Action(Form.Close)); }
                catch (InvalidOperationException) { }
            }
            ui.Join(10000);
        }
    }
}
