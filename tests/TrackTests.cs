/*
 * Tests that audio and subtitle language requests pick tracks in a generated mkv, and that the
 * result reports only tracks the user chose. They read mpv's current-tracks and sid properties.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PelviTec.Windows.Tests
{
    public class TrackTests
    {
        // Audio tracks spa, eng; subtitle tracks eng, fre.
        private static string Tracks()
        {
            string en = Player.Temp("en.srt"), fr = Player.Temp("fr.srt");
            File.WriteAllText(en, "1\n00:00:00,000 --> 00:00:20,000\nHello\n");
            File.WriteAllText(fr, "1\n00:00:00,000 --> 00:00:20,000\nBonjour\n");
            // All five inputs are mapped into one file: video, two sine tones, and two subtitles
            // whose 20 s cues cover the whole clip. Media caches the file, so the srt files are
            // rewritten each time but the mkv is made once.
            return Player.Media("tracks.mkv", "-f lavfi -i testsrc=d=20:s=160x120:r=10 -f lavfi -i sine=d=20 " +
                "-f lavfi -i sine=f=880:d=20 -i " + en + " -i " + fr + " -map 0 -map 1 -map 2 -map 3 -map 4 " +
                "-c:v mpeg4 -c:a mp2 -b:a 32k -c:s srt -metadata:s:a:0 language=spa -metadata:s:a:1 language=eng " +
                "-metadata:s:s:0 language=eng -metadata:s:s:1 language=fre");
        }

        // Job 8: 3-letter and regional codes choose the tracks; tracks the user cycles to are
        // reported, no subtitles as "off".
        [Fact]
        public void ChoosesAndReportsTracks()
        {
            using (var p = new Player("{\"url\":\"" + Tracks() + "\",\"audioLang\":\"spa\",\"textLang\":\"fr-FR\"}"))
            {
                Assert.True(p.WaitFor(() => p.Position > 0));
                Assert.Equal("spa", p.Mpv.Get("current-tracks/audio/lang"));
                // fr-FR picks the track tagged fre.
                Assert.Equal("fre", p.Mpv.Get("current-tracks/sub/lang"));
                p.Key(Keys.A);
                Assert.Equal("eng", p.Mpv.Get("current-tracks/audio/lang"));
                p.Key(Keys.S);
                // From the last subtitle track, S cycles to no subtitles, which mpv shows as "no".
                Assert.Equal("no", p.Mpv.Get("sid"));
                p.Key(Keys.Escape);
                var r = p.Result();
                // The user's audio choice is reported with the 2-letter code en, not eng.
                Assert.Equal("en", r["audioLang"]);
                Assert.Equal("off", r["textLang"]);
            }
        }

        // "off" starts without subtitles; tracks mpv chose itself are not reported.
        [Fact]
        public void OffStartsWithoutSubtitles()
        {
            using (var p = new Player("{\"url\":\"" + Tracks() + "\",\"audioLang\":\"en\",\"textLang\":\"off\"}"))
            {
                Assert.True(p.WaitFor(() => p.Position > 0));
                Assert.Equal("eng", p.Mpv.Get("current-tracks/audio/lang"));
                Assert.Equal("no", p.Mpv.Get("sid"));
                p.Key(Keys.Escape);
                var r = p.Result();
                // Choices made only by the request, with no key pressed, are left out of the
                // result.
                Assert.False(r.ContainsKey("audioLang") || r.ContainsKey("textLang"));
            }
        }
    }
}
