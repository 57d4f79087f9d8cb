/*
 * Finds the game's global.ini language file and turns its key=value lines into three lookups:
 * description by display name, a sorted list of mission texts, and organisations by name.
 * FindeDatei only returns a path, and Lade does all the reading. Lade first sorts every line into
 * raw maps by key pattern. It then joins item names with their descriptions, splits
 * title/description pairs into missions or plain descriptions, and builds organisations from their
 * collected attributes. Each result dictionary keeps the first entry for a name, so the order of
 * these joining steps decides which text wins.
 */
using System.Text.RegularExpressions;

namespace Omnia.Core;

/// <summary>
/// Die Klartexte, die Star Citizen selbst mitbringt: Gegenstände, Missionen und Organisationen
/// in der Sprache, die das Spiel spricht, gelesen aus der Sprachdatei auf der Festplatte.
/// </summary>
public sealed class SpielTexte
{
    /// <summary>
    /// Path that Lade read from; null on an instance made with the empty constructor.
    /// </summary>
    public string? Pfad { get; private set; }
    /// <summary>
    /// Last write time of the file in UTC, taken when Lade starts.
    /// </summary>
    public DateTime Stand { get; private set; }
    /// <summary>
    /// First line of the cleaned value of the first usable key=value line.
    /// </summary>
    public string? Kopfzeile { get; private set; }

    /// <summary>
    /// Sucht die Sprachdatei global.ini. Ein eingestellter Pfad, der existiert, hat Vorrang.
    /// </summary>
    public static string? FindeDatei(string? ausEinstellung = null)
    {
        // A configured path counts only if the file exists; otherwise the drive search runs.
        if (!string.IsNullOrWhiteSpace(ausEinstellung) && File.Exists(ausEinstellung))
            return ausEinstellung;

        // Unter jedem bereiten Laufwerk werden die üblichen Installationsorte geprüft.
        var tiefhausStaemme = new List<string>();
        // Drives that are not ready are skipped, so absent media or disconnected drives add no
        // candidate roots.
        foreach (var laufwerk in DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.Name))
        {
            tiefhausStaemme.Add(Path.Combine(laufwerk, "StarCitizen"));
            tiefhausStaemme.Add(Path.Combine(laufwerk, "Roberts Space Industries", "StarCitizen"));
            tiefhausStaemme.Add(Path.Combine(laufwerk, "Program Files", "Roberts Space Industries", "StarCitizen"));
            tiefhausStaemme.Add(Path.Combine(laufwerk, "Games", "StarCitizen"));
        }
        // Alle Staffeln werden der Reihe nach geprüft; die erste gefundene Sprachdatei gewinnt.
        foreach (var staffel in new[] { "LIVE", "PTU", "HOTFIX", "EPTU" })
            foreach (var stamm in tiefhausStaemme)
            {
                // The channel loop is the outer loop, so a LIVE install on any drive is found
                // before a PTU install on the first drive.
                var ordner = Path.Combine(stamm, staffel, "data", "Localization");
                // Folders that cannot be checked count as missing, because the helper turns
                // exceptions into false.
                if (!SicherOrdnerDa(ordner)) continue;
                // The first language subfolder that holds global.ini wins, in the order
                // Directory.GetDirectories returns them.
                foreach (var sprach in SicherOrdner(ordner))
                {
                    var datei = Path.Combine(sprach, "global.ini");
                    if (File.Exists(datei)) return datei;
                }
            }
        // Returns null when no channel under any root has a language file.
        return null;
    }

    private static bool SicherOrdnerDa(string p) { try { return Directory.Exists(p); } catch { return false; } }
    /// <summary>
    /// A folder that cannot be listed yields an empty array, so the search simply moves on.
    /// </summary>
    private static string[] SicherOrdner(string p) { try { return Directory.GetDirectories(p); } catch { return []; } }

    public SpielTexte() { }

    /// <summary>
    /// Captures the number between the label and "XP", which may contain dots or apostrophes as
    /// thousands separators.
    /// </summary>
    private static readonly Regex RufpunkteMuster = new(@"Zu erwartende Rufpunkte:\s*([\d\.']+)\s*XP", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a trailing "_desc" or "_description", optionally followed by "_&lt;digits&gt;"; the
    /// match index marks where the shared stem ends.
    /// </summary>
    private static readonly Regex BeschreibungsEndung = new(@"_(?:desc|description)(?:_\d+)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TitelEndung = new(@"_(?:title|name|displayname)(?:_\d+)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// True when "mission" starts the stem or follows an underscore anywhere in it.
    /// </summary>
    private static readonly Regex MissionsStamm = new(@"(?:^|_)mission", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// German and English phrases that mark a text as a contract description.
    /// </summary>
    private static readonly Regex AuftragsMerkmal = new(@"EINZELHEITEN ZUM AUFTRAG|Cooldown f(?:ü|ue)r Mission|kann geteilt werden|MISSION DETAILS|Mission Cooldown", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static SpielTexte Lade(string pfad)
    {
        // Inside the class the private setters can be set through an object initializer.
        var liste = new SpielTexte { Pfad = pfad, Stand = File.GetLastWriteTimeUtc(pfad) };

        var name = new Dictionary<string, string>(StringComparer.Ordinal);
        // Item class suffix to raw description; a later duplicate key overwrites an earlier one,
        // as in name.
        var art = new Dictionary<string, string>(StringComparer.Ordinal);
        // Stem to raw title; only the first title per stem is kept.
        var titel = new Dictionary<string, string>(StringComparer.Ordinal);
        // Stem to raw description; a later line with the same stem overwrites the earlier one.
        var beschr = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keyed by the readable vehicle name from FahrzeugName, compared without case.
        var fahrzeug = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Organisation stem to its attributes (Name, Description, …), with attribute names
        // compared without case.
        var organisationen = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        // Reads as UTF-8 unless a byte order mark names another encoding.
        using (var leser = new StreamReader(pfad, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
        {
            string? zeile;
            var erste = true;
            while ((zeile = leser.ReadLine()) != null)
            {
                var trenn = zeile.IndexOf('=');
                // Skips lines without '=' and lines whose key would be empty.
                if (trenn <= 0) continue;
                var schluessel = zeile[..trenn];
                var wert = zeile[(trenn + 1)..];
                // Lines with an empty value are skipped before they can become the header line.
                if (wert.Length == 0) continue;

                // The header is taken only once, from the first line that passes the checks above.
                if (erste) { liste.Kopfzeile = Saeubere(wert).Split('\n')[0]; erste = false; }

                // Zusätze nach einem Komma im Schlüssel werden abgeschnitten.
                var komma = schluessel.IndexOf(',');
                if (komma > 0) schluessel = schluessel[..komma];

                // Organisationen folgen einem eigenen Stamm (…_RepUI_<Merkmal>).
                var teils = schluessel.IndexOf("_RepUI_", StringComparison.Ordinal);
                // The branches are tested in order, so a key containing "_RepUI_" is never read as
                // an item, and "item_Name…" keys are claimed before the description and title
                // suffix tests. For example, "Org_Foo_RepUI_Name" gives the stem "Org_Foo" and the
                // attribute "Name".
                if (teils > 0)
                {
                    var orgStamm = schluessel[..teils];
                    // 7 is the length of "_RepUI_".
                    var orgMerkmal = schluessel[(teils + 7)..];
                    if (!organisationen.TryGetValue(orgStamm, out var eigen))
                        organisationen[orgStamm] = eigen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // The first value for an attribute wins and later repeats are ignored.
                    eigen.TryAdd(orgMerkmal, wert);
                }
                else if (schluessel.StartsWith("item_Name", StringComparison.Ordinal) && schluessel.Length > 9)
                    name[schluessel.Substring(9)] = wert;
                else if (schluessel.StartsWith("item_Desc", StringComparison.Ordinal) && schluessel.Length > 9)
                    art[schluessel.Substring(9)] = wert;
                else if (schluessel.StartsWith("vehicle_Desc", StringComparison.Ordinal) && schluessel.Length > 12)
                    fahrzeug[FahrzeugName(schluessel.Substring(12))] = wert;
                else if (BeschreibungsEndung.Match(schluessel) is { Success: true } b)
                    beschr[schluessel.Substring(0, b.Index)] = wert;
                else if (TitelEndung.Match(schluessel) is { Success: true } t)
                {
                    // For example, "intro_title_2" gives the stem "intro", which matches the
                    // description key "intro_desc".
                    var stamm = schluessel.Substring(0, t.Index);
                    if (!titel.ContainsKey(stamm)) titel[stamm] = wert;
                }
            }
        }

        // Gegenstände: Anzeigename → Beschreibung.
        var beschreibungen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only items that have both a name and a description are kept; later steps cannot replace
        // these entries.
        foreach (var (klasse, anzeigename) in name)
            if (art.TryGetValue(klasse, out var text))
            {
                var n = Saeubere(anzeigename);
                if (n.Length > 0 && !beschreibungen.ContainsKey(n)) beschreibungen[n] = Saeubere(text);
            }
        // Fahrzeugbeschreibungen, sofern der Name noch nicht belegt ist.
        foreach (var (anzeigename, text) in fahrzeug)
            if (anzeigename.Length > 0 && !beschreibungen.ContainsKey(anzeigename)) beschreibungen[anzeigename] = Saeubere(text);

        // Missionen: Titel mit Beschreibung, die Rufpunkte nennt, einen Missionsstamm hat
        // oder ein Auftragsmerkmal trägt.
        var bloecke = new List<MissionText>();
        // Titles with no description under the same stem are dropped.
        foreach (var (stamm, rohtitel) in titel)
            if (beschr.TryGetValue(stamm, out var rohtext))
            {
                var t = Saeubere(rohtitel); var b = Saeubere(rohtext);
                // Pairs with a title shorter than 2 characters or a description shorter than 20
                // are dropped entirely, not even kept as plain descriptions.
                if (t.Length < 2 || b.Length < 20) continue;

                int? rufpunkte = null;
                var m = RufpunkteMuster.Match(b);
                // Separators are removed before parsing, so "1.500" and "1'500" both give 1500; if
                // parsing fails, for example on overflow, the value stays null.
                if (m.Success && int.TryParse(m.Groups[1].Value.Replace(".", "").Replace("'", ""), out var rp)) rufpunkte = rp;
                var nenntAuftrag = AuftragsMerkmal.IsMatch(b);

                // Any one of the three signs is enough to make the pair a mission; otherwise the
                // cleaned title becomes a description key.
                if (rufpunkte.HasValue || MissionsStamm.IsMatch(stamm) || nenntAuftrag)
                    bloecke.Add(new MissionText { Schluessel = stamm, Titel = t, Beschreibung = b, Rufpunkte = rufpunkte });
                // Alles übrige gilt als gewöhnliche Beschreibung.
                else if (!beschreibungen.ContainsKey(t)) beschreibungen[t] = b;
            }
        // Beschreibungen ohne Titel zählen nur als Mission, wenn sie Rufpunkte nennen.
        foreach (var (stamm, rohtext) in beschr)
            if (!titel.ContainsKey(stamm))
            {
                var b = Saeubere(rohtext);
                var m = RufpunkteMuster.Match(b);
                // The title is built from the key stem. If the number cannot be parsed, the text
                // is still added as a mission with null points.
                if (m.Success) bloecke.Add(new MissionText { Schluessel = stamm, Titel = StammAlsName(stamm), Beschreibung = b, Rufpunkte = int.TryParse(m.Groups[1].Value.Replace(".", "").Replace("'", ""), out var rp) ? rp : null });
            }

        // Organisationen aus ihren gesammelten Merkmalen.
        var organisation = new Dictionary<string, Organisation>(StringComparer.OrdinalIgnoreCase);
        foreach (var (orgStamm, werte) in organisationen)
        {
            // Returns the cleaned value of the first listed attribute that is not blank, or null
            // if there is none.
            string? gk(params string[] namen) { foreach (var n in namen) if (werte.TryGetValue(n, out var v) && !string.IsNullOrWhiteSpace(v)) return Saeubere(v); return null; }
            var orgName = gk("Name", "DisplayName");
            // Organisations without a usable name are left out.
            if (string.IsNullOrWhiteSpace(orgName)) continue;
            var org = new Organisation
            {
                Name = orgName!,
                Beschreibung = gk("Description"),
                Gegruendet = gk("Founded"),
                Sitz = gk("Headquarters", "HQ", "Headquaters"),
                Fuehrung = gk("Leadership"),
                Branche = gk("Focus"),
                Gebiet = gk("Area"),
            };
            // When two stems share a name (compared without case), the first organisation built is
            // kept.
            if (!organisation.ContainsKey(org.Name)) organisation[org.Name] = org;
            // Die Beschreibung der Organisation steht auch unter ihrem Namen bereit.
            if (!string.IsNullOrWhiteSpace(org.Beschreibung) && !beschreibungen.ContainsKey(org.Name))
                beschreibungen[org.Name] = org.Beschreibung!;
        }

        liste.Organisationen = organisation;
        liste.Beschreibungen = beschreibungen;
        // Missions are grouped by title without case and the first one added is kept; titled pairs
        // come before untitled descriptions in the list. The result is then sorted by title in the
        // current culture.
        liste.Missionen = bloecke
            .GroupBy(m => m.Titel, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(m => m.Titel, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return liste;
    }

    // Macht aus einem Schlüsselstamm einen lesbaren Titel.
    private static string StammAlsName(string stamm) => Regex.Replace(stamm.Replace('_', ' ').Trim(), "(?<=[a-z])(?=[A-Z])", " ");

    // Ein vorangestelltes Herstellerkürzel (3–5 Großbuchstaben) fällt weg.
    private static string FahrzeugName(string rest)
    {
        // For example, "ANVL_Hornet_F7C" becomes "Hornet F7C", and "Hornet_F7C" also becomes
        // "Hornet F7C" through the fallback.
        var teile = rest.Split('_');
        // Requires at least two parts, so a single uppercase word is kept as the name.
        if (teile.Length > 1 && teile[0].Length is >= 3 and <= 5 && teile[0].All(char.IsUpper))
            return string.Join(" ", teile.Skip(1));
        return rest.Replace('_', ' ');
    }

    /// <summary>
    /// Bereinigt einen Rohtext: maskierte Umbrüche und Tabulatoren werden echt, Formatierungstags
    /// entfallen, und Platzhalter wie ‹~mission(Location)› werden zu ‹[Location]›.
    /// </summary>
    public static string Saeubere(string? roh)
    {
        if (string.IsNullOrEmpty(roh)) return "";
        // Escaped "\n" and "\t" sequences become real control characters before tags like "<EM4>"
        // or "</EM4>" are removed.
        var t = Regex.Replace(roh.Replace("\\n", "\n").Replace("\\t", "\t"), @"<[/A-Za-z0-9]+>", "");
        // Only placeholders whose argument is at most 60 characters with no ')' are rewritten;
        // longer ones stay as they are.
        t = Regex.Replace(t, @"~\w+\(([^)]{0,60})\)", "[$1]");
        return t.Trim();
    }

    /// <summary>
    /// Starts empty, so an instance not built by Lade returns empty lookups instead of null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Beschreibungen { get; private set; } = new Dictionary<string, string>();
    public IReadOnlyList<MissionText> Missionen { get; private set; } = [];
    public IReadOnlyDictionary<string, Organisation> Organisationen { get; private set; } = new Dictionary<string, Organisation>();
}
