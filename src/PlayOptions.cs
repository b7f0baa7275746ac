/*
 * Turns the loosely typed dictionary from the portal into typed options with a playlist that is
 * never empty. Entries come from a playlist list, or else from flat keys, and Index is then
 * clamped into range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelviTec.Windows
{
    // Entrada de la lista de reproducción recibida desde el portal.
    internal sealed class PlayEntry
    {
        public string Url;
        public string Title;
        public string Subtitle;
    }

    // Todo lo que el portal pasa al abrir un contenido, ya leído y validado.
    internal sealed class PlayOptions
    {
        public bool Live;
        public long StartPositionMs;
        public int Index;
        public string Lang;
        public string AudioLang;
        public string TextLang;
        public string UserAgent;
        public List<PlayEntry> Playlist = new List<PlayEntry>();

        public static PlayOptions From(IDictionary<string, object> d)
        {
            PlayOptions o = new PlayOptions();
            // Only a boxed bool true counts; a string such as "true" leaves Live false.
            o.Live = d.ContainsKey("live") && (d["live"] is bool) && (bool)d["live"];
            // Missing or null keys give 0; numeric strings are parsed with the invariant culture,
            // and non-numeric strings throw.
            o.StartPositionMs = d.ContainsKey("startPositionMs") && d["startPositionMs"] != null
                ? Convert.ToInt64(d["startPositionMs"], CultureInfo.InvariantCulture) : 0;
            o.Index = d.ContainsKey("index") && d["index"] != null
                ? Convert.ToInt32(d["index"], CultureInfo.InvariantCulture) : 0;
            o.Lang = StringValue(d, "lang");
            o.AudioLang = StringValue(d, "audioLang");
            o.TextLang = StringValue(d, "textLang");
            o.UserAgent = StringValue(d, "userAgent");

            object pl;
            // A string value also passes this test but yields no dictionaries, so it falls through
            // to the single-item case.
            if (d.TryGetValue("playlist", out pl) && pl is System.Collections.IEnumerable)
            {
                // Elements that are not string-keyed dictionaries are skipped without error.
                foreach (var e in ((System.Collections.IEnumerable)pl).OfType<IDictionary<string, object>>())
                {
                    o.Playlist.Add(new PlayEntry {
                        Url = StringValue(e, "url"), Title = StringValue(e, "title"), Subtitle = StringValue(e, "subtitle") });
                }
            }
            if (o.Playlist.Count == 0)
            {
                // Entrega de un solo ítem con el formato plano anterior.
                o.Playlist.Add(new PlayEntry {
                    Url = StringValue(d, "url"), Title = StringValue(d, "title"), Subtitle = StringValue(d, "subtitle") });
                o.Index = 0;
            }
            // Playlist has at least one entry here, so with three entries an Index of 5 becomes 2
            // and -1 becomes 0.
            o.Index = Math.Max(0, Math.Min(o.Index, o.Playlist.Count - 1));
            return o;
        }

        internal static string StringValue(IDictionary<string, object> x, string k)
        {
            object v;
            // Returns null when the key is missing or its value is not a string, such as a number.
            return x.TryGetValue(k, out v) ? v as string : null;
        }
    }
}
