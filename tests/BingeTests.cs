/*
 * xUnit tests that open the real player window through Player on lavfi sources and check the
 * up-next countdown between playlist items. They read PlayerView's private index and upNextLeft
 * fields and the reported result.
 */
using System.Windows.Forms;
using Xunit;

namespace PelviTec.Windows.Tests
{
    public class BingeTests
    {
        private static string Item(string url, string title)
        {
            // Values go in unescaped, so they must hold no quote or backslash.
            return "{\"url\":\"" + url + "\",\"title\":\"" + title + "\"}";
        }

        // Job 4: at the end of an item the countdown runs to 0 and plays on; the last item's end
        // finishes with completed true.
        [Fact]
        public void CountsDownIntoTheNextItem()
        {
            using (var p = new Player("{\"playlist\":[" + Item("av://lavfi:testsrc=d=1", "One") + "," +
                Item("av://lavfi:testsrc2=d=1", "Two") + "]}"))
            {
                Assert.True(p.WaitFor(() => p.Field<int>("upNextLeft") == 9));
                // Tab isn't a player key here, so HandleKey reports it as unhandled.
                Assert.False(p.Key(Keys.Tab));
                p.Key(Keys.Right);
                // Pressing Right during the countdown leaves the index on the first item.
                Assert.Equal(0, p.Field<int>("index"));
                var r = p.Result(20000);
                Assert.Equal(true, r["completed"]);
                Assert.Equal(1, r["index"]);
                Assert.True((long)r["durationMs"] > 0);
                // Finishing at the end reports a position equal to the duration.
                Assert.Equal(r["durationMs"], r["positionMs"]);
            }
        }

        // Job 4: Next skips ahead, OK plays the next item now, Back leaves during the countdown.
        [Fact]
        public void KeysDuringPlaybackAndCountdown()
        {
            using (var p = new Player("{\"playlist\":[" + Item("av://lavfi:testsrc=d=60", "Long") + "," +
                Item("av://lavfi:testsrc=d=1", "A") + "," + Item("av://lavfi:testsrc=d=1", "B") + "," +
                Item("av://lavfi:testsrc=d=1", "C") + "]}"))
            {
                Assert.True(p.WaitFor(() => p.Position > 0));
                // The skip is synchronous: the index changes before HandleKey returns.
                p.Key(Keys.MediaNextTrack);
                Assert.Equal(1, p.Field<int>("index"));
                Assert.True(p.WaitFor(() => p.Field<int>("upNextLeft") >= 0));
                p.Key(Keys.Return);
                // -1 is the value when no countdown is running, and OK sets it at once.
                Assert.Equal(-1, p.Field<int>("upNextLeft"));
                Assert.True(p.WaitFor(() => p.Field<int>("upNextLeft") >= 0 && p.Field<int>("index") == 2));
                p.Key(Keys.Escape);
                var r = p.Result();
                Assert.Equal(true, r["completed"]);
                Assert.Equal(2, r["index"]);
            }
        }
    }
}
