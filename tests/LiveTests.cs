/*
 * Tests of live playlists: zapping between lavfi channels, retrying a channel that stops or can't
 * be opened, and what the result reports. They read through Player from PlayerView's private
 * index, watched, retries, retryTimer and failed fields.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PelviTec.Windows.Tests
{
    public class LiveTests
    {
        private static string Live(params string[] urls)
        {
            // Each URL becomes a channel titled by its position, for example C0 and C1.
            return "{\"live\":true,\"playlist\":[" + string.Join(",", urls.Select((u, i) =>
                "{\"url\":\"" + u + "\",\"title\":\"C" + i + "\"}")) + "]}";
        }

        // Job 6: zapping wraps around, a held key loads only the last channel reached, and the
        // result lists the watched time per channel.
        [Fact]
        public void ZapsAndReportsWatchedTimePerChannel()
        {
            using (var p = new Player(Live("av://lavfi:testsrc", "av://lavfi:testsrc2", "av://lavfi:smptebars")))
            {
                Assert.True(p.WaitFor(() => p.Field<Dictionary<int, long>>("watched").ContainsKey(0)));
                // From channel 0, Up wraps back to the last channel, 2.
                p.Key(Keys.Up);
                Assert.Equal(2, p.Field<int>("index"));
                p.Key(Keys.MediaPreviousTrack);
                Assert.Equal(1, p.Field<int>("index"));
                // Right after the keys the old channel is still loaded: zapping changes the index
                // at once, but loading comes later.
                Assert.Equal("av://lavfi:testsrc", p.Mpv.Get("path"));
                Assert.True(p.WaitFor(() => p.Mpv.Get("path") == "av://lavfi:testsrc2"));
                Assert.True(p.WaitFor(() => p.Field<Dictionary<int, long>>("watched").ContainsKey(1)));
                p.Key(Keys.Down);
                p.Key(Keys.MediaNextTrack);
                Assert.Equal(0, p.Field<int>("index"));
                p.Key(Keys.Return);
                p.Key(Keys.Escape);
                var watched = (List<Dictionary<string, object>>)p.Result()["watched"];
                // Channel 2 was only passed through, so it has no watched time. The order of the
                // list isn't asserted.
                Assert.Equal(new[] { 0, 1 }, watched.Select(w => (int)w["index"]).OrderBy(i => i));
                Assert.All(watched, w => Assert.True((long)w["ms"] > 0));
            }
        }

        // Job 7: a dead channel retries after 1.5, 3 and 4.5 s, then fails with "error"; a zap
        // restores the budget.
        [Fact]
        public void ReconnectsThreeTimesThenFails()
        {
            using (var p = new Player(Live("/nonexistent/channel.ts", "av://lavfi:testsrc")))
            {
                Assert.True(p.WaitFor(() => p.Field<int>("retries") == 1, 1000));
                // The first retry waits 1500 ms and the third waits 4500, which is 1500 times the
                // retry count.
                Assert.Equal(1500, p.Field<Timer>("retryTimer").Interval);
                Assert.True(p.WaitFor(() => p.Field<int>("retries") == 2, 3000));
                p.Key(Keys.Down);
                // Zapping away resets the count to 0, and zapping back gives the dead channel a
                // fresh budget.
                Assert.Equal(0, p.Field<int>("retries"));
                p.Key(Keys.Up);
                Assert.True(p.WaitFor(() => p.Field<int>("retries") == 3, 6000));
                Assert.Equal(4500, p.Field<Timer>("retryTimer").Interval);
                // After the third retry the channel isn't failed yet; the failure comes when that
                // retry also fails.
                Assert.False(p.Field<bool>("failed"));
                Assert.True(p.WaitFor(() => p.Field<bool>("failed"), 6000));
                p.Key(Keys.Escape);
                Assert.Equal("This content couldn’t be played.", p.Result()["error"]);
            }
        }

        // Job 7: more than 20 s of playback before a drop refills the retry budget.
        [Fact]
        public void StablePlaybackRefillsTheBudget()
        {
            var channel = Player.Temp("channel.mkv");
            // A 1 s clip ends quickly, which counts as a drop and starts retry 1. The copy
            // overwrites any file left by an earlier run.
            File.Copy(Player.Media("short.mkv", "-f lavfi -i testsrc=d=1:s=160x120:r=10 -c:v mpeg4"), channel, true);
            string stable = Player.Media("stable.mkv", "-f lavfi -i testsrc=d=22:s=160x120:r=10 -c:v mpeg4");
            using (var p = new Player(Live(channel)))
            {
                Assert.True(p.WaitFor(() => p.Field<int>("retries") == 1));
                // The retry then opens a 22 s clip at the same path.
                File.Copy(stable, channel, true);
                Assert.True(p.WaitFor(() => p.Position >= 21, 30000));
                Assert.True(p.WaitFor(() => p.Field<Timer>("retryTimer").Enabled, 5000));
                // The count is still 1 after the 22 s clip ends: its playback reset the count to
                // 0, and the new drop took it to 1.
                Assert.Equal(1, p.Field<int>("retries"));
            }
        }
    }
}
