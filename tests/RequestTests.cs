/*
 * Tests of how a request file becomes PlayOptions through Program.Read, of how Main rejects a bad
 * request before any window opens, and of the per-language strings in PlayerTexts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace PelviTec.Windows.Tests
{
    public class RequestTests
    {
        /// <summary>
        /// Writes the JSON to the shared from.json and reads it the way Main does.
        /// </summary>
        private static PlayOptions From(string json)
        {
            var path = Player.Temp("from.json");
            File.WriteAllText(path, json);
            return Program.Read(path);
        }

        // Job 1: a request file of the portal's fields, read the way Main reads it.
        [Fact]
        public void ReadsThePortalsFields()
        {
            var o = From("{\"playlist\":[{\"url\":\"a\",\"title\":\"A\",\"subtitle\":\"S1\"},{\"url\":\"b\",\"title\":\"B\"}]," +
                "\"index\":5,\"startPositionMs\":\"90500\",\"live\":true,\"lang\":\"fr\",\"audioLang\":\"spa\"," +
                "\"textLang\":\"off\",\"userAgent\":\"UA\"}");
            Assert.True(o.Live);
            // A number given as a string is parsed.
            Assert.Equal(90500, o.StartPositionMs);
            // Index 5 in a two-item playlist clamps to the last item, 1.
            Assert.Equal(1, o.Index);
            Assert.Equal(new[] { "a", "b" }, o.Playlist.ConvertAll(e => e.Url));
            Assert.Equal("S1", o.Playlist[0].Subtitle);
            // The language fields pass through as given, including the 3-letter audioLang and
            // "off".
            Assert.Equal(new[] { "fr", "spa", "off", "UA" }, new[] { o.Lang, o.AudioLang, o.TextLang, o.UserAgent });
        }

        [Theory]
        [InlineData("\"true\"", false)]
        [InlineData("false", false)]
        [InlineData("true", true)]
        public void OnlyARealTrueIsLive(string value, bool live)
        {
            // Only the JSON boolean true counts; the string "true" doesn't.
            Assert.Equal(live, From("{\"url\":\"x\",\"live\":" + value + "}").Live);
        }

        [Fact]
        public void FlatItemAndIndexClamp()
        {
            // Without a usable playlist the flat fields make one entry and the index is 0.
            var flat = From("{\"url\":\"u\",\"title\":\"T\",\"subtitle\":\"S\",\"index\":3,\"playlist\":[1,\"x\"]}");
            Assert.Single(flat.Playlist);
            Assert.Equal(new[] { "u", "T", "S" }, new[] { flat.Playlist[0].Url, flat.Playlist[0].Title, flat.Playlist[0].Subtitle });
            // The flat item is the only entry, so index 3 clamps to 0.
            Assert.Equal(0, flat.Index);
            var low = From("{\"playlist\":[{\"url\":\"a\"},{\"url\":\"b\"}],\"index\":-1,\"startPositionMs\":1.5e3}");
            // -1 clamps up to 0, and 1.5e3 is read as 1500.
            Assert.Equal(0, low.Index);
            Assert.Equal(1500, low.StartPositionMs);
            // A value of another type is read as no value.
            Assert.Null(From("{\"url\":5,\"lang\":[\"en\"]}").Playlist[0].Url);
        }

        // A value From rejects, or a request that can't be read, is reported on stderr and not played.
        [Theory]
        [InlineData("{\"url\":\"x\",\"startPositionMs\":\"soon\"}", "format")]
        [InlineData("{\"url\":\"x\",\"index\":1e12}", "Int32")]
        [InlineData("nope", "Invalid JSON")]
        public void ARejectedRequestIsReportedNotPlayed(string json, string message)
        {
            var path = Player.Temp("rejected.json");
            File.WriteAllText(path, json);
            var err = new StringWriter();
            var old = Console.Error;
            // stderr is swapped for a buffer and restored in finally, even when an assertion
            // fails.
            Console.SetError(err);
            try
            {
                // Main returns 1 on a request it can't read, before Application.Run, so no window
                // opens.
                Assert.Equal(1, Program.Main(new[] { path }));
                // The missing file is reported too, with its path in the message.
                Assert.Equal(1, Program.Main(new[] { "--fullscreen", path + ".missing" }));
            }
            finally { Console.SetError(old); }
            // Each expected fragment comes from the exception message that Main writes out.
            Assert.Contains(message, err.ToString());
            Assert.Contains(".missing", err.ToString());
        }

        // Job 11: each language's texts, any other language in English.
        [Theory]
        [InlineData("es", "Volver", "Canal 3")]
        [InlineData("ca", "Tornar", "Canal 3")]
        [InlineData("en", "Back", "Channel 3")]
        [InlineData("fr", "Retour", "Chaîne 3")]
        [InlineData("it", "Indietro", "Canale 3")]
        [InlineData("pt", "Voltar", "Canal 3")]
        [InlineData("es-ES", "Back", "Channel 3")]
        [InlineData(null, "Back", "Channel 3")]
        public void TextsFollowTheRequestsLanguage(string lang, string back, string channel)
        {
            Assert.Equal(back, PlayerTexts.Get(lang, "back"));
            // Only exact codes match: es-ES and null fall back to English.
            Assert.Equal(channel, PlayerTexts.Get(lang, "channel", 3));
        }

        [Fact]
        public void TextsFormatTheirArguments()
        {
            // Arguments fill the text's placeholders in order.
            Assert.Equal("Reconnecting… (2/3)", PlayerTexts.Get("en", "reconnecting", 2, 3));
            Assert.Equal("Siguiente episodio en 7 s\nDos\nOK: verlo ahora · Atrás: salir",
                PlayerTexts.Get("es", "nextIn", 7, "Dos"));
            // Too few arguments throw FormatException, and an unknown key throws
            // KeyNotFoundException rather than falling back.
            Assert.Throws<FormatException>(() => PlayerTexts.Get("en", "reconnecting", 1));
            Assert.Throws<KeyNotFoundException>(() => PlayerTexts.Get("en", "nope"));
        }
    }
}
