using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace PelviTec.Windows.Tests
{
    public class ScreenTests
    {
        private const string Vod = "{\"url\":\"av://lavfi:testsrc=d=60\",\"title\":\"T\"}";

        // Moves and clicks as X delivers them, at a point of the player in its own pixels.
        private static void Pointer(Player p, int x, int y, string then = "")
        {
            var at = p.Do(() => p.View.PointToScreen(new Point(x, y)));
            Process.Start("xdotool", "mousemove " + at.X + " " + at.Y + " " + then).WaitForExit();
        }

        // Job 9: a fullscreen start, and the window follows f and F11.
        [Fact]
        public void FullScreenFollowsThePlayer()
        {
            using (var p = new Player(Vod, true))
            {
                Assert.Equal(FormBorderStyle.None, p.Do(() => p.Form.FormBorderStyle));
                Assert.True(p.WaitFor(() => p.Mpv.GetFlag("fullscreen")));
                p.Key(Keys.F);
                Assert.True(p.WaitFor(() => p.Form.FormBorderStyle == FormBorderStyle.Sizable));
                Assert.Equal(FormWindowState.Normal, p.Do(() => p.Form.WindowState));
                p.Key(Keys.F11);
                Assert.True(p.WaitFor(() => p.Form.FormBorderStyle == FormBorderStyle.None));
            }
        }

        // Job 10: a move shows the pointer and "← Back", both hide after 2 s at rest; a double-click
        // reaches mpv's bindings; a click on the control leaves with the result.
        [Fact]
        public void MouseShowsBackAndLeavesFromIt()
        {
            using (var p = new Player(Vod))
            {
                Assert.True(p.WaitFor(() => p.Position > 0));
                Pointer(p, 640, 400);
                Assert.True(p.WaitFor(() => p.Field<bool>("backVisible")));
                Assert.True(p.WaitFor(() => !p.Field<bool>("backVisible") && p.Field<bool>("cursorHidden"), 3000));
                Pointer(p, 642, 400, "click --repeat 2 --delay 80 1");
                Assert.True(p.WaitFor(() => p.Form.FormBorderStyle == FormBorderStyle.None));
                Assert.False(p.Field<bool>("cursorHidden"));
                Pointer(p, 60, 50, "click 1");
                var r = p.Result();
                Assert.Equal(false, r["completed"]);
            }
        }
    }
}
