using System.Text.Json;

namespace Omnia.Core;

/// <summary>
/// Lokaler Suchindex über die Spieldaten. Lädt das kompakte JSON-Format und wird um
/// Missionen, Beschreibungen und Organisationen aus dem Spiel ergänzt
/// (<see cref="ErgaenzeAusSpiel"/>).
/// </summary>
public sealed class OmniaIndex
{
    private const int HoechstensGeprueft = 6;
    private const int SchwelleMager = 2;
    private const int Mindestgewinn = 2;

    public IReadOnlyList<OmniaEintrag> Eintraege { get; private set; } = Array.Empty<OmniaEintrag>();

    private IReadOnlyDictionary<string, string> _spielTexte = new Dictionary<string, string>();
    private readonly Dictionary<int, MissionText> _missionen = new();
    private IReadOnlyDictionary<string, Organisation> _orgs = new Dictionary<string, Organisation>();

    public string? Patch { get; private set; }
    public string? Pruefsumme { get; private set; }
    public string? Stand { get; private set; }
    /// <summary>Herkunft der aus dem Spiel ergänzten Texte, als Zeile für die Anzeige.</summary>
    public string SpielQuelle { get; private set; } = "";
    public int Anzahl => Eintraege.Count;

    public static OmniaIndex Lade(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("Empty index.", nameof(json));
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Typnamen einmal auflösen und teilen, nicht je Eintrag neu lesen.
        var typen = root.TryGetProperty("typen", out var ty) && ty.ValueKind == JsonValueKind.Array
            ? ty.EnumerateArray().Select(x => x.GetString() ?? "").ToArray()
            : Array.Empty<string>();

        // "anzahl" only sets the starting capacity; the actual count comes from the rows in "e".
        var liste = new List<OmniaEintrag>(root.TryGetProperty("anzahl", out var an) && an.TryGetInt32(out var anzahl) ? anzahl : 1024);
        if (root.TryGetProperty("e", out var arr) && arr.ValueKind == JsonValueKind.Array)
        foreach (var r in arr.EnumerateArray())
        {
            if (r.ValueKind != JsonValueKind.Array) continue;
            var f = r.EnumerateArray().ToArray();
            if (f.Length < 3) continue;                   // Zeile ohne Kern wird übergangen
            // A type index outside the "typen" list gives an empty type instead of an exception.
            var typIndex = f[1].TryGetInt32(out var ti) ? ti : -1;
            // The alias field is a single string split on '|'; empty pieces and surrounding spaces
            // are removed.
            var aliasse = f.Length >= 4 ? f[3].GetString() : null;
            liste.Add(new OmniaEintrag
            {
                Id    = f[0].TryGetInt32(out var id) ? id : 0,
                Typ   = typIndex >= 0 && typIndex < typen.Length ? typen[typIndex] : "",
                Name  = f[2].GetString() ?? "",
                Aliasse = string.IsNullOrEmpty(aliasse) ? Array.Empty<string>()
                                                        : aliasse.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            });
        }
        return new OmniaIndex
        {
            Eintraege = liste,
            Patch     = root.TryGetProperty("patch", out var p) ? p.GetString() : null,
            Pruefsumme= root.TryGetProperty("pruefsumme", out var pr) ? pr.GetString() : null,
            Stand     = root.TryGetProperty("stand", out var st) ? st.GetString() : null,
        };
    }

    /// <summary>Treffer nach Güte geordnet, auf Wunsch nur eines Typs; der erste ist das Enter-Ziel.</summary>
    public IReadOnlyList<OmniaTreffer> Suche(string text, int hoechstens = 40, string? nurTyp = null)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return Array.Empty<OmniaTreffer>();

        var treffer = new List<OmniaTreffer>();
        foreach (var e in Eintraege)
        {
            // Type matching ignores case; a null nurTyp means all types.
            if (nurTyp != null && !string.Equals(e.Typ, nurTyp, StringComparison.OrdinalIgnoreCase)) continue;
            var guete = Bewerte(e, t);
            if (guete > 0) treffer.Add(new OmniaTreffer { Eintrag = e, Guete = guete });
        }
        // For equal scores, shorter names come first and then alphabetical order, so the first hit
        // (the Enter target) is stable.
        return treffer
            .OrderByDescending(x => x.Guete)
            .ThenBy(x => x.Eintrag.Name.Length)            // bei gleicher Güte das Kürzere zuerst
            .ThenBy(x => x.Eintrag.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(hoechstens).ToList();
    }

    /// <summary>Tippfehler-Rettung: liefert die Suche kaum etwas, wird ein Erstwort eines
    /// Namens vorgeschlagen, das höchstens zwei Schritte entfernt ist und deutlich mehr
    /// Treffer bringt; sonst <c>null</c>.</summary>
    public string? MeintenSie(string text, int trefferJetzt)
    {
        var s = (text ?? "").Trim();
        // Only short-enough words are worth correcting, and only when the search found at most two
        // hits.
        if (s.Length < 4 || trefferJetzt > 2) return null;
        if (s.Contains(' ')) return null;     // nur einzelne Wörter, verglichen wird mit Erstwörtern
        // Allowed distance grows with the word: length 4 to 7 gives 1, 8 or more gives 2, and
        // never more than 2.
        var grenze = Math.Min(2, Math.Max(1, s.Length / 4));
        var kandidaten = new List<(string W, int E)>();
        foreach (var w in Erstwoerter())
        {
            if (Math.Abs(w.Length - s.Length) > grenze) continue;
            var e = Entfernung(s, w, grenze);
            // Distance 0 is the typed word itself and -1 is over the limit; both are dropped.
            if (e > 0) kandidaten.Add((w, e));
        }
        if (kandidaten.Count == 0) return null;
        // At most six candidates are tried, closest and shortest first, since each try runs a full
        // search.
        foreach (var b in kandidaten.OrderBy(x => x.E).ThenBy(x => x.W.Length).Take(6))
            if (Suche(b.W, trefferJetzt + 2 + 1).Count >= trefferJetzt + 2) return b.W;
        return null;
    }

    /// <summary>Die Erstwörter aller Namen, einmal errechnet.</summary>
    private HashSet<string>? _erstwoerter;
    private IEnumerable<string> Erstwoerter()
    {
        // The cache is built from Eintraege on the first call; ErgaenzeAusSpiel drops it when it
        // changes the entries.
        if (_erstwoerter != null) return _erstwoerter;
        var mengen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var e in Eintraege)
        {
            var n = e.Name;
            if (string.IsNullOrEmpty(n)) continue;
            var i = n.IndexOf(' ');
            // Only the text before the first space counts; a name that starts with a space counts
            // whole.
            var w = i > 0 ? n[..i] : n;
            // Words under three letters are too short to be useful as corrections.
            if (w.Length >= 3) mengen.Add(w);
        }
        return _erstwoerter = mengen;
    }

    /// <summary>Damerau-Levenshtein, an der Grenze gedeckelt und früh abgebrochen; -1 heißt
    /// über der Grenze. Eine Vertauschung zweier Zeichen zählt als <b>ein</b> Schritt.</summary>
    private static int Entfernung(string a, string b, int grenze)
    {
        var n = a.Length; var m = b.Length;
        if (Math.Abs(n - m) > grenze) return -1;
        // Three rolling rows instead of a full matrix; vorletzte holds row i-2, which the
        // transposition step needs. After each row the tuple rotation reuses the oldest array as
        // the next row.
        var vorletzte = new int[m + 1]; var vorige = new int[m + 1]; var dies = new int[m + 1];
        for (var j = 0; j <= m; j++) vorige[j] = j;
        for (var i = 1; i <= n; i++)
        {
            dies[0] = i;
            var reihenmin = dies[0];
            for (var j = 1; j <= m; j++)
            {
                var gleich = char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1;
                var best = Math.Min(Math.Min(dies[j - 1] + 1, vorige[j] + 1), vorige[j - 1] + gleich);
                if (i > 1 && j > 1 && char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 2])
                    && char.ToLowerInvariant(a[i - 2]) == char.ToLowerInvariant(b[j - 1]))
                    best = Math.Min(best, vorletzte[j - 2] + 1);
                dies[j] = best;
                if (best < reihenmin) reihenmin = best;
            }
            // Every later row is at least the smallest value of this one, so once the whole row
            // exceeds grenze the result cannot drop back under it.
            if (reihenmin > grenze) return -1;
            (vorletzte, vorige, dies) = (vorige, dies, vorletzte);
        }
        // After the final rotation the last computed row sits in vorige, not dies.
        return vorige[m] > grenze ? -1 : vorige[m];
    }

    private static int Bewerte(OmniaEintrag e, string t)
    {
        // Wortanfang schlägt jede beliebige Stelle: Enter nimmt den ersten Treffer, und
        // "Caldera" mitten im Namen soll nicht Rang 0 sein, wenn etwas anderes ein Wort beginnt.
        if (Beginnt(e.Name, t)) return 100;
        if (WortBeginnt(e.Name, t)) return 80;
        // An alias hit ranks below any name hit at a word start, but above a match in the middle
        // of the name.
        foreach (var a in e.Aliasse) if (Beginnt(a, t) || WortBeginnt(a, t)) return 60;
        // Aliasse are not searched for matches in the middle of a word.
        return e.Name.Contains(t, StringComparison.CurrentCultureIgnoreCase) ? 30 : 0;
    }

    private static bool Beginnt(string s, string t) => s.StartsWith(t, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Beginnt irgendein Wort mit dem Gesuchten (hinter Leerzeichen, Klammer o. ä.)?</summary>
    private static bool WortBeginnt(string s, string t)
    {
        // Starting at 1 skips position 0, which Beginnt already checks.
        for (var i = 1; i < s.Length; i++)
            if (IstTrenner(s[i - 1]) && i + t.Length <= s.Length
                && string.Compare(s, i, t, 0, t.Length, StringComparison.CurrentCultureIgnoreCase) == 0)
                return true;
        return false;
    }

    private static bool IstTrenner(char c) => c is ' ' or '(' or ',' or '-' or '/' or '.' or '_';

    /// <summary>Übernimmt Beschreibungen und Organisationen aus dem Spiel und ersetzt frühere
    /// Missionseinträge durch die Missionen aus dem Spiel (mit negativen Ids).</summary>
    public void ErgaenzeAusSpiel(SpielTexte? texte)
    {
        if (texte is null) return;
        _spielTexte = texte.Beschreibungen;
        _orgs = texte.Organisationen;
        // Only entries with positive Ids are kept, so missions from an earlier call (negative Ids)
        // are replaced, not doubled. Entries loaded with Id 0 are dropped as well.
        var liste = Eintraege.Where(e => e.Id > 0).ToList();
        var nr = 0;
        foreach (var m in texte.Missionen)
        {
            nr++;
            // Negative Ids keep game missions apart from catalogue Ids; MissionZu relies on this
            // and only looks up negative Ids.
            liste.Add(new OmniaEintrag { Id = -nr, Typ = "mission", Name = m.Titel, Aliasse = Array.Empty<string>() });
            // Entries from earlier calls are not removed from _missionen, but their Ids are
            // overwritten in order, -1, -2, and so on.
            _missionen[-nr] = m;
        }
        Eintraege = liste;
        _erstwoerter = null;
        SpielQuelle = $"{texte.Missionen.Count} missions, {texte.Beschreibungen.Count} descriptions, {texte.Organisationen.Count} organizations from the game";
    }

    public MissionText? MissionZu(int id) => id < 0 && _missionen.TryGetValue(id, out var m) ? m : null;
    public string? BeschreibungZu(string name) =>
        string.IsNullOrWhiteSpace(name) || !_spielTexte.TryGetValue(name, out var t) ? null : t;
    public Organisation? OrganisationZu(string name) =>
        string.IsNullOrWhiteSpace(name) || !_orgs.TryGetValue(name, out var o) ? null : o;

    /// <summary>Anzahl der Einträge je Typ, absteigend.</summary>
    public IReadOnlyList<(string Typ, int Anzahl)> TypenMitAnzahl() =>
        Eintraege.GroupBy(e => e.Typ).Select(g => (g.Key, g.Count())).OrderByDescending(x => x.Item2).ToList();

    /// <summary>Alter in Sekunden als kurzer Anzeigetext.</summary>
    public static string AlterText(long? sekunden) => sekunden is null or < 0 ? "unknown" :
        sekunden < 90    ? "just now" :
        sekunden < 5400  ? $"vor {Math.Round(sekunden.Value / 60.0)} min" :
        sekunden < 172800? $"vor {Math.Round(sekunden.Value / 3600.0)} h" :
                           $"vor {Math.Round(sekunden.Value / 86400.0).ToString(System.Globalization.CultureInfo.CurrentCulture)} d";
}

public sealed class MissionText
{
    public string Schluessel { get; init; } = "";
    public int? Rufpunkte { get; init; }
    public string Titel { get; init; } = "";
    public string Beschreibung { get; init; } = "";
    public override string ToString() => Titel;
}

/// <summary>Organisationen aus dem Spiel: Name, Beschreibung, Gründung, Sitz, Führung,
/// Branche und Gebiet.</summary>
public sealed class Organisation
{
    public string Name { get; init; } = "";
    public string? Beschreibung { get; init; }
    public string? Gegruendet { get; init; }
    public string? Sitz { get; init; }
    public string? Fuehrung { get; init; }
    public string? Branche { get; init; }
    public string? Gebiet { get; init; }
    public override string ToString() => Name;
    /// <summary>Nur belegte Felder, als Beschriftung und Wert.</summary>
    public IEnumerable<(string, string)> Felder()
    {
        // The labels are yielded in a fixed order, which is the display order, and it differs from
        // the order of the properties.
        if (!string.IsNullOrWhiteSpace(Branche))   yield return ("Focus", Branche);
        if (!string.IsNullOrWhiteSpace(Gegruendet))yield return ("Founded", Gegruendet);
        if (!string.IsNullOrWhiteSpace(Sitz))      yield return ("HQ", Sitz);
        if (!string.IsNullOrWhiteSpace(Fuehrung))  yield return ("Leadership", Fuehrung);
        if (!string.IsNullOrWhiteSpace(Gebiet))    yield return ("Area", Gebiet);
    }
}
