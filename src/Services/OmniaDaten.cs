/*
 * Fetches a search index, single entries and prices from an HTTP API and keeps the index, a
 * remembered checksum and cached entries under the user's application-data folder. The usual order
 * is LadeVonPlatte to fill Index from disk at once, then GleicheAbAsync, which downloads the index
 * only when the server's checksum differs or no non-empty index is loaded, and ErgaenzeAusSpiel to
 * merge local game texts into whatever index is loaded. Entry details are cached per id for seven
 * days, while prices are fetched on every call. All network requests go through HoleAsync, which
 * retries with growing delays, waits as told on 429 and stops at once on other 4xx codes. Zustand
 * carries a readable status that each step updates.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Omnia.Core;

namespace Omnia.Services;

/// <summary>
/// Duenner HTTP-Client zur Omnia-API. Hintergrundthread; liefert Rohpayloads und den fertigen Index.
/// </summary>
public sealed class OmniaDaten
{
    /// <summary>
    /// Request paths such as "meta", "index" and "entity/{id}" are appended to the base by plain
    /// string concatenation, so any base passed in must end with a slash.
    /// </summary>
    private const string Basis = "https://omnia-daten.example/api/omnia/";
    private readonly HttpClient _http;
    private readonly string _basis;
    private readonly string _ordner;
    private readonly Action<string> _log;

    /// <summary>
    /// Null until LadeVonPlatte or GleicheAbAsync has parsed an index; both replace the whole
    /// object rather than changing it.
    /// </summary>
    public OmniaIndex? Index { get; private set; }
    public string Zustand { get; private set; } = "Synchronisiere Daten...";
    /// <summary>
    /// The property pattern fails for a null Index as well as for an index with zero entries.
    /// </summary>
    public bool Bereit => Index is { Anzahl: > 0 };

    public OmniaDaten(Action<string> log, string? basis = null)
    {
        _basis = string.IsNullOrWhiteSpace(basis) ? Basis : basis;
        // A null callback becomes a no-op, so every later _log call can skip a null check.
        _log = log ?? (_ => { });
        _ordner = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SCOverlay", "Omnia");
        // Creating the folder here lets later writes of index.json and the checksum file assume it
        // exists; the detail subfolder is created only when the first entry is fetched.
        Directory.CreateDirectory(_ordner);
        // Lets the server send gzip or deflate bodies, which the handler unpacks before
        // ReadAsStringAsync sees them.
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };
        // The 60-second timeout applies to each request; when it expires, HttpClient raises an
        // OperationCanceledException with the caller's token untouched, so HoleAsync retries it
        // like any other failure.
        _http = new HttpClient(handler)
        {
            Timeout            = TimeSpan.FromSeconds(60),
            DefaultRequestHeaders = { { "User-Agent", "SCOverlay-Omnia/0.1" } },
        };
    }

    private string IndexPfad    => Path.Combine(_ordner, "index.json");
    /// <summary>
    /// Holds the checksum, patch and read time of the last stored index; GleicheAbAsync compares
    /// the server checksum against this file.
    /// </summary>
    private string MerkPfad     => Path.Combine(_ordner, "zwischenspeicher.json");
    private string DetailOrdner => Path.Combine(_ordner, "detail");

    /// <summary>
    /// Ersetzt die api-abgeleiteten Namen im Index durch die Spielnamen aus der global.ini. Laeuft
    /// rein lokal - keine Netzwerkaktion, kein Mehraufwand fuer den Server.
    /// </summary>
    public bool ErgaenzeAusSpiel(string? pfadAusEinstellung = null)
    {
        // Needs an index already loaded; the game texts are merged into the current Index object,
        // not written to disk.
        if (Index is null) return false;
        var ini = SpielTexte.FindeDatei(pfadAusEinstellung);
        if (ini is null)
        {
            _log("[Omnia] Keine global.ini gefunden - ohne Missionen und Beschreibungen.");
            return false;
        }
        try
        {
            var start = DateTime.UtcNow;
            var texte = SpielTexte.Lade(ini);
            Index.ErgaenzeAusSpiel(texte);
            var ms = (DateTime.UtcNow - start).TotalMilliseconds;
            _log($"[Omnia] {ini}: {texte.Missionen.Count} missions, {texte.Beschreibungen.Count} descriptions in {ms:F0} ms.");
            // Status changes only on success; both failure paths keep the previous status text.
            Zustand = $"{Index.Anzahl} entries (Patch {Index.Patch ?? "?"}), {texte.Missionen.Count} missions from the game";
            return true;
        }
        catch (Exception ex)
        {
            _log("[Omnia] global.ini nicht lesbar: " + ex.Message);
            return false;
        }
    }

    /// <summary>Laedt einen bereits vorhandenen Index von der Platte - sofort nach Fensteroeffnung.</summary>
    public bool LadeVonPlatte()
    {
        try
        {
            // A missing file is a normal first start and returns false without logging.
            if (!File.Exists(IndexPfad)) return false;
            Index = OmniaIndex.Lade(File.ReadAllText(IndexPfad));
            Zustand = $"{Index.Anzahl} entries from disk (Patch {Index.Patch ?? "?"})";
            _log("[Omnia] " + Zustand);
            // An index file that parses to zero entries is still assigned, but the method returns
            // false and Bereit stays false, so GleicheAbAsync will download.
            return Index.Anzahl > 0;
        }
        catch (Exception ex)
        {
            _log("[Omnia] Index auf der Platte unlesbar: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable, lacks the field, or holds a non-string
    /// there (GetString throws, which is caught); null never matches a server checksum, so the
    /// index is fetched again.
    /// </summary>
    private string? GemerkeePruefsumme()
    {
        try
        {
            if (!File.Exists(MerkPfad)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(MerkPfad));
            return doc.RootElement.TryGetProperty("pruefsumme", out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Failures are only logged: the fresh index stays in use, but without a stored checksum the
    /// next sync downloads again.
    /// </summary>
    private void Merke(string pruefsumme, string? patch)
    {
        try
        {
            var json = JsonSerializer.Serialize(new { pruefsumme, patch, gelesen = DateTimeOffset.UtcNow.ToString("O") });
            SchreibeAtomar(MerkPfad, json);
        }
        catch (Exception ex) { _log("[Omnia] Zwischenspeicher nicht schreibbar: " + ex.Message); }
    }

    /// <summary>Datei erst unter Temp-Name, dann umbenennen - ein Absturz hinterlaesst nie eine kaputte Datei.</summary>
    private static void SchreibeAtomar(string pfad, string inhalt)
    {
        var temp = pfad + ".tmp";
        File.WriteAllText(temp, inhalt);
        // The move replaces the target in one step, so readers see either the old file or the new
        // one; a crash before it leaves only a stray .tmp file.
        File.Move(temp, pfad, overwrite: true);
    }

    /// <summary>
    /// Gleicht gegen /meta ab, zieht den Index nur bei Aenderung nach.
    /// </summary>
    public async Task<bool> GleicheAbAsync(CancellationToken ab = default)
    {
        try
        {
            var metaText = await HoleAsync("meta", ab).ConfigureAwait(false);
            using var meta = JsonDocument.Parse(metaText);
            var serverSumme = meta.RootElement.TryGetProperty("pruefsumme", out var p) ? p.GetString() : null;
            var patch       = meta.RootElement.TryGetProperty("patch", out var pa) ? pa.GetString() : null;

            // The download is skipped only when the server sent a checksum, it equals the
            // remembered one and a non-empty index is loaded. Example: after LadeVonPlatte
            // succeeds and the checksum is unchanged, this returns false without fetching the
            // index, so false means "no new index" here as well as on failure.
            if (serverSumme is not null && serverSumme == GemerkeePruefsumme() && Bereit)
            {
                Zustand = $"{Index!.Anzahl} entries, current (Patch {patch ?? "?"})";
                _log("[Omnia] Pruefsumme unveraendert - kein Indexabruf noetig.");
                return false;
            }

            var text = await HoleAsync("index", ab).ConfigureAwait(false);
            var neu = OmniaIndex.Lade(text);
            // Thrown inside the try, so the catch below keeps the old disk file and the old Index
            // in place.
            if (neu.Anzahl == 0) throw new EndgueltigException("Index is empty.");

            // The index is written before the checksum: a crash between the two leaves a new index
            // with an old checksum, which just causes one more download instead of trusting a
            // stale file.
            SchreibeAtomar(IndexPfad, text);
            Merke(neu.Pruefsumme ?? serverSumme ?? "", neu.Patch ?? patch);
            Index = neu;
            Zustand = $"{neu.Anzahl} entries, freshly loaded (Patch {neu.Patch ?? "?"})";
            _log("[Omnia] " + Zustand);
            return true;
        }
        catch (OperationCanceledException) when (ab.IsCancellationRequested) { return false; }
        catch (Exception ex)
        {
            _log("[Omnia] Abgleich fehlgeschlagen: " + ex.Message);
            // The status is replaced only when nothing usable is loaded; otherwise the earlier
            // status stays.
            if (!Bereit) Zustand = "Sync failed and nothing is cached on disk.";
            return false;
        }
    }

    /// <summary>Ein Detail - lokal bis zu 7 Tage zwischengespeichert.</summary>
    public async Task<string?> HoleDetailAsync(int id, CancellationToken ab = default)
    {
        var pfad = Path.Combine(DetailOrdner, $"{id}.json");
        try
        {
            // A cached file younger than seven days is returned without a request; read errors
            // fall through to the network.
            if (File.Exists(pfad) && DateTime.UtcNow - File.GetLastWriteTimeUtc(pfad) < TimeSpan.FromDays(7))
                return File.ReadAllText(pfad);
        }
        catch { }

        try
        {
            var text = await HoleAsync($"entity/{id}", ab).ConfigureAwait(false);
            Directory.CreateDirectory(DetailOrdner);
            SchreibeAtomar(pfad, text);
            return text;
        }
        catch (Exception ex)
        {
            _log($"[Omnia] Detail {id} nicht abrufbar: {ex.Message}");
            // On a failed request a cached file of any age is returned, and null only when none
            // exists; a caller's cancellation also ends up here.
            try { return File.Exists(pfad) ? File.ReadAllText(pfad) : null; }
            catch { return null; }
        }
    }

    /// <summary>Die Preise zu einem Eintrag - nicht im Index enthalten.</summary>
    public async Task<string?> HolePreiseAsync(int id, CancellationToken ab = default)
    {
        // Nothing is cached; any failure, cancellation included, is logged and gives null.
        try { return await HoleAsync($"preise/{id}", ab).ConfigureAwait(false); }
        catch (Exception ex) { _log($"[Omnia] Preise {id} nicht abrufbar: {ex.Message}"); return null; }
    }

    // ------------------------------------------------------------------
    // HTTP-Aufruf mit Wartezeit, bei 429 wird Retry-After respektiert.
    // ------------------------------------------------------------------

    private static readonly TimeSpan[] Wartezeiten =
    {
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
    };

    /// <summary>
    /// Makes up to five attempts: one at once, then one after each delay in Wartezeiten (5 s, 30 s,
    /// 2 min, 5 min).
    /// </summary>
    private async Task<string> HoleAsync(string pfad, CancellationToken ab)
    {
        Exception? letzter = null;
        for (var versuch = 0; versuch <= Wartezeiten.Length; versuch++)
        {
            if (versuch > 0) await Task.Delay(Wartezeiten[versuch - 1], ab).ConfigureAwait(false);
            try
            {
                using var antwort = await _http.GetAsync(_basis + pfad, ab).ConfigureAwait(false);
                if (antwort.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // Vom Server genannt, nicht geraten.
                    var warte = antwort.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(60);
                    // The server's delay is capped at 10 minutes; it comes on top of the next
                    // scheduled delay in Wartezeiten.
                    if (warte > TimeSpan.FromMinutes(10)) warte = TimeSpan.FromMinutes(10);
                    await Task.Delay(warte, ab).ConfigureAwait(false);
                    letzter = new Exception("429 - too many requests");
                    continue;
                }
                // Any 4xx other than 429, which was handled above, cannot succeed on retry and
                // ends all attempts at once.
                if ((int)antwort.StatusCode is >= 400 and < 500)
                    throw new EndgueltigException($"HTTP {(int)antwort.StatusCode} auf {pfad}");
                // A 5xx status throws here, lands in the generic catch and is retried.
                antwort.EnsureSuccessStatusCode();
                return await antwort.Content.ReadAsStringAsync(ab).ConfigureAwait(false);
            }
            catch (EndgueltigException) { throw; }
            // A timeout of the client is no cancellation by the caller: it is retried like any
            // other failure.
            catch (OperationCanceledException) when (ab.IsCancellationRequested) { throw; }
            catch (Exception ex) { letzter = ex; }
        }
        // The loop always runs at least once, so letzter holds the last failure and the fallback
        // message is only a guard.
        throw letzter ?? new Exception(pfad + ": unbekannter Fehler");
    }
}
