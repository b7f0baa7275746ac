/*
 * Looks up localized player messages by language code and key and fills their placeholders. Get
 * picks one language table from All and falls back to the English table for a null or unknown
 * language. It also falls back to English for a key missing from the chosen table, and it formats
 * the string only when arguments are given. All six tables carry the same eleven keys, so for
 * those keys the per-key fallback is not reached with a known language.
 */
using System.Collections.Generic;

namespace PelviTec.Windows {

// On-screen player strings per language, with English as fallback.
internal static class PlayerTexts {
    /// <summary>
    /// lang must match a table key exactly, because the dictionary uses the default ordinal
    /// comparer: "es" finds Spanish, while "ES" or "es-ES" gets English.
    /// </summary>
    public static string Get(string lang, string key, params object[] args) {
        Dictionary<string, string> t;
        // Null is checked first because TryGetValue throws on a null key.
        if (lang == null || !All.TryGetValue(lang, out t)) t = All["en"];
        string s;
        // A key absent from the chosen table is read from English with the indexer, so a key
        // unknown to English as well throws KeyNotFoundException instead of returning null.
        if (!t.TryGetValue(key, out s)) s = All["en"][key];
        // With no arguments the text is returned as stored, so braces are not treated as
        // placeholders. With arguments, string.Format fills them using the current culture. For
        // example, Get("es", "reconnecting", 2, 5) gives "Reconectando… (2/5)".
        return args.Length == 0 ? s : string.Format(s, args);
    }

    /// <summary>
    /// Keyed by two-letter code (es, ca, en, fr, it, pt); the "en" table must stay present because
    /// Get indexes it directly for every fallback. Placeholders per key match across languages, so
    /// callers pass the same arguments whatever the language. reconnecting takes two values shown
    /// as {0}/{1}, and nextIn takes a number of seconds and then a second value on its own line.
    /// audio, subs and channel take one value each, and the rest take none. Several texts contain
    /// \n line breaks.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> All =
        new Dictionary<string, Dictionary<string, string>> {
            ["es"] = new Dictionary<string, string> {
                ["connecting"] = "Conectando…",
                ["reconnecting"] = "Reconectando… ({0}/{1})",
                ["liveFailed"] = "No se puede reproducir este canal.\nPrueba con otro (↑ ↓) o pulsa Atrás para salir.",
                ["vodFailed"] = "No se puede reproducir este contenido.\nPulsa Atrás para salir.",
                ["error"] = "No se pudo reproducir este contenido.",
                ["nextIn"] = "Siguiente episodio en {0} s\n{1}\nOK: verlo ahora · Atrás: salir",
                ["audio"] = "Audio: {0}",
                ["subs"] = "Subtítulos: {0}",
                ["subsOff"] = "Subtítulos: no",
                ["channel"] = "Canal {0}",
                ["back"] = "Volver",
            },
            ["ca"] = new Dictionary<string, string> {
                ["connecting"] = "Connectant…",
                ["reconnecting"] = "Tornant a connectar… ({0}/{1})",
                ["liveFailed"] = "No es pot reproduir aquest canal.\nProva’n un altre (↑ ↓) o prem Enrere per sortir.",
                ["vodFailed"] = "No es pot reproduir aquest contingut.\nPrem Enrere per sortir.",
                ["error"] = "No s’ha pogut reproduir aquest contingut.",
                ["nextIn"] = "Episodi següent d’aquí a {0} s\n{1}\nOK: veure’l ara · Enrere: sortir",
                ["audio"] = "Àudio: {0}",
                ["subs"] = "Subtítols: {0}",
                ["subsOff"] = "Subtítols: no",
                ["channel"] = "Canal {0}",
                ["back"] = "Tornar",
            },
            ["en"] = new Dictionary<string, string> {
                ["connecting"] = "Connecting…",
                ["reconnecting"] = "Reconnecting… ({0}/{1})",
                ["liveFailed"] = "This channel can’t be played.\nTry another one (↑ ↓) or press Back to exit.",
                ["vodFailed"] = "This content can’t be played.\nPress Back to exit.",
                ["error"] = "This content couldn’t be played.",
                ["nextIn"] = "Next episode in {0} s\n{1}\nOK: watch now · Back: exit",
                ["audio"] = "Audio: {0}",
                ["subs"] = "Subtitles: {0}",
                ["subsOff"] = "Subtitles: off",
                ["channel"] = "Channel {0}",
                ["back"] = "Back",
            },
            ["fr"] = new Dictionary<string, string> {
                ["connecting"] = "Connexion…",
                ["reconnecting"] = "Reconnexion… ({0}/{1})",
                ["liveFailed"] = "Impossible de lire cette chaîne.\nEssaie une autre (↑ ↓) ou appuie sur Retour pour quitter.",
                ["vodFailed"] = "Impossible de lire ce contenu.\nAppuie sur Retour pour quitter.",
                ["error"] = "Impossible de lire ce contenu.",
                ["nextIn"] = "Épisode suivant dans {0} s\n{1}\nOK : le regarder · Retour : quitter",
                ["audio"] = "Audio : {0}",
                ["subs"] = "Sous-titres : {0}",
                ["subsOff"] = "Sous-titres : non",
                ["channel"] = "Chaîne {0}",
                ["back"] = "Retour",
            },
            ["it"] = new Dictionary<string, string> {
                ["connecting"] = "Connessione…",
                ["reconnecting"] = "Riconnessione… ({0}/{1})",
                ["liveFailed"] = "Impossibile riprodurre questo canale.\nProvane un altro (↑ ↓) o premi Indietro per uscire.",
                ["vodFailed"] = "Impossibile riprodurre questo contenuto.\nPremi Indietro per uscire.",
                ["error"] = "Non è stato possibile riprodurre questo contenuto.",
                ["nextIn"] = "Prossimo episodio tra {0} s\n{1}\nOK: guardalo ora · Indietro: esci",
                ["audio"] = "Audio: {0}",
                ["subs"] = "Sottotitoli: {0}",
                ["subsOff"] = "Sottotitoli: no",
                ["channel"] = "Canale {0}",
                ["back"] = "Indietro",
            },
            ["pt"] = new Dictionary<string, string> {
                ["connecting"] = "A ligar…",
                ["reconnecting"] = "A voltar a ligar… ({0}/{1})",
                ["liveFailed"] = "Não é possível reproduzir este canal.\nExperimente outro (↑ ↓) ou carregue em Voltar para sair.",
                ["vodFailed"] = "Não é possível reproduzir este conteúdo.\nCarregue em Voltar para sair.",
                ["error"] = "Não foi possível reproduzir este conteúdo.",
                ["nextIn"] = "Próximo episódio daqui a {0} s\n{1}\nOK: ver agora · Voltar: sair",
                ["audio"] = "Áudio: {0}",
                ["subs"] = "Legendas: {0}",
                ["subsOff"] = "Legendas: não",
                ["channel"] = "Canal {0}",
                ["back"] = "Voltar",
            },
        };
}
}
