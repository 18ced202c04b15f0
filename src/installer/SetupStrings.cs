using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace MondiRadio.Setup;

/// <summary>
/// Lingua del programma di installazione: viene rilevata dalla lingua di
/// Windows o decisa da chi installa, all'inizio, proprio come l'app.
///
/// Le stringhe stanno in Strings/&lt;codice&gt;.xml: lo stesso formato di quelle
/// dell'app, così un traduttore lavora sulle due cartelle nello stesso modo.
/// L'installer non deve dipendere dall'app installata per capire la lingua – in
/// disinstallazione spesso tutto il resto è già sparito – perciò questo piccolo
/// lettore è autonomo.
/// </summary>
public static class SetupStrings
{
    public static string Tag { get; private set; } = "it";

    /// <summary>
    /// Filled only by Load: the Italian entries go in first, then the chosen language's entries
    /// overwrite those with the same name.
    /// </summary>
    private static readonly Dictionary<string, string> Strings = new();

    static void Parse(string tag)
    {
        try
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream($"Strings.{tag}.xml");
            // If there is no embedded resource for this tag, nothing is added, so the Italian
            // entries already loaded stay visible.
            if (s is null) return;
            foreach (var el in XDocument.Load(s).Root!.Elements("string"))
            {
                var name = (string?)el.Attribute("name");
                if (name is not null)
                    Strings[name] = el.Value.Replace("\\n", "\n").Replace("\\'", "'");
            }
        }
        catch
        {
            // un file di traduzione rotto non deve impedire l'installazione.
        }
    }

    /// italiano prima, poi si sovrappone la lingua scelta: le chiavi nuove che una
    /// traduzione non ha ancora si leggono in italiano anziché non vedersi affatto.
    public static void Load(string? tag)
    {
        Tag = tag ?? SystemTag();
        Strings.Clear();
        Parse("it");
        // Italian is already the base, so parsing it twice is skipped.
        if (Tag != "it") Parse(Tag);
    }

    static string SystemTag()
    {
        var c = CultureInfo.InstalledUICulture;
        var name = c.Name;
        // Always returns a tag that appears in Languages, and any unlisted language gets English.
        // All three Norwegian codes map to "nb". Chinese goes to zh-HK only when the culture name
        // contains HK or MO (for example "zh-MO"); every other Chinese culture, "zh-CN" included,
        // goes to zh-TW.
        return c.TwoLetterISOLanguageName switch
        {
            "it" => "it",
            "en" => "en",
            "de" => "de",
            "es" => "es",
            "fr" => "fr",
            "ja" => "ja",
            "ko" => "ko",
            "nb" or "no" or "nn" => "nb",
            "nl" => "nl",
            "pl" => "pl",
            "pt" => "pt",
            "sv" => "sv",
            "tr" => "tr",
            "zh" => name.Contains("HK") || name.Contains("MO") ? "zh-HK" : "zh-TW",
            _ => "en",
        };
    }

    public static string S(string key, params object[] args)
    {
        // A missing key shows up on screen as "[key]" rather than as a blank.
        if (!Strings.TryGetValue(key, out var format)) return $"[{key}]";
        // With no arguments the text is returned as is, so literal braces in it are never read as
        // placeholders.
        if (args.Length == 0) return format;
        // A translation with malformed placeholders shows its raw text instead of throwing.
        try { return string.Format(CultureInfo.CurrentCulture, format, args); }
        catch { return format; }
    }

    /// lingue presentate sempre nella propria lingua, senza tradurre "English" per
    /// un lettore giapponese.
    public static readonly IReadOnlyList<(string Tag, string Name)> Languages =
    [
        ("it", "Italiano"), ("en", "English"), ("de", "Deutsch"), ("es", "Español"),
        ("fr", "Français"), ("ja", "日本語"), ("ko", "한국어"), ("nb", "Norsk"),
        ("nl", "Nederlands"), ("pl", "Polski"), ("pt", "Português"), ("sv", "Svenska"),
        ("tr", "Türkçe"), ("zh-TW", "繁體中文（台灣）"), ("zh-HK", "繁體中文（香港）"),
    ];
}
