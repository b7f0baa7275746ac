/*
 * Tests of single-item playback on a 60 s mpeg4 file: resuming, keys for playback and volume, an
 * item that can't be opened, and mpv's own key bindings. Each test checks mpv properties and the
 * reported result. Long's JSON lacks its closing brace, so each test appends its own fields and
 * the brace.
 */
using System.Windows.Forms;
using Xunit;

namespace PelviTec.Windows.Tests
{
    public class VodTests
    {
        // lavfi sources don't seek back, so the seekable item is a file.
        private static readonly string Long = "{\"url\":\"" + Player.Media("long.mkv",
            "-f lavfi -i testsrc=d=60:s=160x120:r=10 -c:v mpeg4") + "\",\"title\":\"Long\",\"subtitle\":\"S1E1\"";

        // Job 2: starts at startPositionMs with its title; Back leaves with the position.
        [Fact]
        public void ResumesAndReportsWhereTheUserLeft()
        {
            using (var p = new Player(Long + ",\"startPositionMs\":20000}"))
            {
                // Waits for the resume point and for PlayerView to have a duration, so durationMs
                // is known before the test leaves.
                Assert.True(p.WaitFor(() => p.Position >= 20 && p.Field<double>("duration") > 0));
                // The title and subtitle are joined with a middle dot.
                Assert.Equal("Long · S1E1", p.Mpv.Get("media-title"));
                Assert.True(p.Key(Keys.Escape));
                var r = p.Result();
                // The range allows a few seconds of playback after the 20 s start.
                Assert.InRange((long)r["positionMs"], 20000, 30000);
                Assert.Equal(60000L, r["durationMs"]);
                Assert.Equal(false, r["completed"]);
                Assert.Equal(0, r["index"]);
                Assert.False(r.ContainsKey("error"));
            }
        }

        // Job 3: pause, seeks, volume and mute from the keys.
        [Fact]
        public void KeysDrivePlayback()
        {
            using (var p = new Player(Long + ",\"startPositionMs\":30000}"))
            {
                Assert.True(p.WaitFor(() => p.Position >= 30));
                Assert.True(p.Key(Keys.Space));
                Assert.True(p.WaitFor(() => p.Mpv.GetFlag("pause")));
                double at = p.Position;
                p.Key(Keys.Right);
                // Right seeks forward 10 s, and 9.5 leaves half a second of slack.
                Assert.True(p.WaitFor(() => p.Position >= at + 9.5));
                p.Key(Keys.Left);
                p.Key(Keys.Left);
                // Two presses of Left from at + 10 reach at − 10.
                Assert.True(p.WaitFor(() => p.Position <= at - 9.5));
                p.Key(Keys.MediaPlayPause);
                Assert.True(p.WaitFor(() => !p.Mpv.GetFlag("pause")));
                p.Key(Keys.Pause);
                Assert.True(p.WaitFor(() => p.Mpv.GetFlag("pause")));
                p.Key(Keys.Play);
                Assert.True(p.WaitFor(() => !p.Mpv.GetFlag("pause")));
                p.Key(Keys.Up);
                p.Key(Keys.Add);
                // Up and Add together bring the volume to 110, and Down then takes off 5.
                Assert.Equal(110, p.Mpv.GetDouble("volume"));
                p.Key(Keys.Down);
                Assert.Equal(105, p.Mpv.GetDouble("volume"));
                p.Key(Keys.M);
                Assert.True(p.Mpv.GetFlag("mute"));
                // The player doesn't handle Q.
                Assert.False(p.Key(Keys.Q));
            }
        }

        // Job 5: an item that can't be opened stays on screen as a failure and reports "error".
        [Fact]
        public void AnItemThatCantBeOpenedReportsAnError()
        {
            using (var p = new Player("{\"url\":\"/nonexistent/item.mkv\",\"title\":\"Gone\"}"))
            {
                Assert.True(p.WaitFor(() => p.Field<bool>("failed")));
                // BrowserBack leaves the same way Escape does.
                p.Key(Keys.BrowserBack);
                var r = p.Result();
                Assert.Equal("This content couldn’t be played.", r["error"]);
                Assert.Equal(false, r["completed"]);
            }
        }

        // Job 12: mpv's own key bindings come back as client messages and reach the same actions;
        // closing the window still reports the result.
        [Fact]
        public void MpvKeyBindingsAndClosingTheWindow()
        {
            using (var p = new Player(Long + ",\"startPositionMs\":10000}"))
            {
                Assert.True(p.WaitFor(() => p.Position >= 10));
                // keypress feeds mpv's own input bindings instead of going through HandleKey.
                p.Mpv.Command("keypress", "SPACE");
                Assert.True(p.WaitFor(() => p.Mpv.GetFlag("pause")));
                double at = p.Position;
                p.Mpv.Command("keypress", "FORWARD");
                // FORWARD seeks 30 s ahead, and REWIND seeks 30 s back to about where playback
                // was.
                Assert.True(p.WaitFor(() => p.Position >= at + 29.5));
                p.Mpv.Command("keypress", "REWIND");
                Assert.True(p.WaitFor(() => p.Position <= at + 0.5));
                p.Key(Keys.Space);
                Assert.True(p.WaitFor(() => !p.Mpv.GetFlag("pause")));
                // Do needs a result, hence the 0, and Close runs on the UI thread.
                p.Do(() => { p.Form.Close(); return 0; });
                var r = p.Result();
                // The position is about 10 s in, after seeks that net to zero.
                Assert.InRange((long)r["positionMs"], 9000, 20000);
            }
        }
    }
}
