using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PelviTec.Windows
{
    // The program's start. The web portal that asks for playback is not part
    // of this project: a request file stands in for its JSON message, and one
    // line of JSON on stdout for the answer it gets when the user leaves.
    internal static class Program
    {
        [STAThread]
        internal static int Main(string[] args)
        {
            bool fullScreen = args.Length == 2 && args[0] == "--fullscreen";
            if (args.Length != (fullScreen ? 2 : 1))
            {
                Console.Error.WriteLine("usage: PelviTec.Windows.exe [--fullscreen] <request.json>");
                return 2;
            }
            PlayOptions options;
            try
            {
                options = Read(args[args.Length - 1]);
            }
            catch (Exception e)
            {
                // No such file, bad JSON, or a value PlayOptions.From rejects.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            Application.Run(Open(options, fullScreen,
                result => Console.WriteLine(new JavaScriptSerializer().Serialize(result))));
            return 0;
        }

        internal static PlayOptions Read(string path)
        {
            return PlayOptions.From(new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(path)));
        }

        // The window whose client area is the host panel of one PlayerView.
        internal static Form Open(PlayOptions options, bool fullScreen, Action<Dictionary<string, object>> finished)
        {
            var form = new Form { Text = "PelviTec", BackColor = Color.Black, ClientSize = new Size(1280, 720),
                KeyPreview = true };
            var view = new PlayerView(options, fullScreen);
            form.Controls.Add(view);
            bool closing = false;
            // Arrows, Tab and Escape are keys for the player, not for dialog navigation.
            view.PreviewKeyDown += (s, e) => e.IsInputKey = true;
            form.KeyDown += (s, e) => e.Handled = view.HandleKey(e.KeyCode);
            view.FullScreenChanged += full => SetFullScreen(form, full);
            view.Finished += result =>
            {
                finished(result);
                if (!closing) form.Close();
            };
            // Closing the window any other way still reports the result.
            form.FormClosing += (s, e) =>
            {
                closing = true;
                view.Stop();
            };
            form.Shown += (s, e) =>
            {
                if (view.Start()) return;
                Console.Error.WriteLine("libmpv could not be loaded or started.");
                Environment.Exit(1);
            };
            if (fullScreen) SetFullScreen(form, true);
            return form;
        }

        private static void SetFullScreen(Form form, bool full)
        {
            form.FormBorderStyle = full ? FormBorderStyle.None : FormBorderStyle.Sizable;
            form.WindowState = full ? FormWindowState.Maximized : FormWindowState.Normal;
        }
    }
}
