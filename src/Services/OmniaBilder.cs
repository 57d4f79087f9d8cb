/*
 * Supplies preview and full-size images by numeric id. The constructor creates a cache folder
 * under the roaming application data, sets up one HTTP client and opens the bundled zip package
 * once, counting its .jpg entries and reading an optional source notice. Klein reads id.jpg
 * straight from that open package and remembers each result per id, misses included. GrossAsync
 * tries id.bin in the cache folder first, then downloads, and stores the bytes only when they
 * decode. Both paths turn bytes into a frozen image or null through AusBytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace Omnia.Services
{
    /// <summary>
    /// Die Bilder zur Kartei.
    ///
    /// Kleine Vorschauen kommen aus dem mitgelieferten Paket
    /// <c>Daten\bilder.omnia</c>; große Bilder werden von ihrer Adresse
    /// geholt und auf der Platte zwischengespeichert.
    /// </summary>
    public sealed class OmniaBilder : IDisposable
    {
        private readonly Action<string> _log;
        private readonly string _ordner;
        private readonly HttpClient _http;

        /// <summary>
        /// Stays open for the object's lifetime so Klein can read entries on demand; it is null
        /// when the package is missing or unreadable, and then every Klein call yields null.
        /// </summary>
        private ZipArchive? _paket;

        public int AnzahlImPaket { get; private set; }
        public string? Quellenhinweis { get; private set; }

        /// <summary>Vorschauen im Speicher: die Liste blättert sonst bremsend.</summary>
        private readonly Dictionary<int, BitmapImage?> _kleinSpeicher = new Dictionary<int, BitmapImage?>();

        public OmniaBilder(Action<string>? log)
        {
            // A no-op delegate stands in for a null logger, so every later _log call runs without
            // a null check.
            _log = log ?? delegate { };
            _ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   "SCOverlay", "Omnia", "bilder");
            // Creates the folder and any missing parents and leaves an existing one untouched, so
            // GrossAsync can write into it without checking first.
            Directory.CreateDirectory(_ordner);

            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("SCOverlay-Omnia/0.1");

            OeffnePaket();
        }

        private void OeffnePaket()
        {
            try
            {
                // The package is looked up in a Daten subfolder next to the assembly; if no
                // directory can be taken from the assembly location, the current directory is used
                // instead.
                string pfad = Path.Combine(Path.GetDirectoryName(typeof(OmniaBilder).Assembly.Location) ?? ".",
                                           "Daten", "bilder.omnia");
                if (!File.Exists(pfad))
                {
                    _log("[Omnia] Kein Bildpaket unter " + pfad + ".");
                    return;
                }

                _paket = ZipFile.OpenRead(pfad);
                AnzahlImPaket = 0;
                // Only entries whose names end in .jpg, in any letter case, are counted;
                // QUELLEN.txt and other files do not change AnzahlImPaket.
                foreach (ZipArchiveEntry e in _paket.Entries)
                {
                    if (e.Name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    {
                        AnzahlImPaket++;
                    }
                }

                ZipArchiveEntry? hinweis = _paket.GetEntry("QUELLEN.txt");
                if (hinweis != null)
                {
                    using (var leser = new StreamReader(hinweis.Open()))
                    {
                        Quellenhinweis = leser.ReadToEnd();
                    }
                }
                _log($"[Omnia] Bildpaket: {AnzahlImPaket} Vorschauen.");
            }
            catch (Exception ex)
            {
                _log("[Omnia] Bildpaket nicht lesbar: " + ex.Message);
                // Any failure while opening, counting or reading the notice leaves _paket null, so
                // Klein treats the package as absent.
                _paket = null;
            }
        }

        /// <summary>
        /// Die kleine Vorschau aus dem Paket.  Liest den Eintrag
        /// nur — kein Entpacken ins Laufwerk.
        /// </summary>
        public BitmapImage? Klein(int id)
        {
            // A cached null also counts as a hit, so an id without a preview is looked up in the
            // package only once.
            if (_kleinSpeicher.TryGetValue(id, out BitmapImage? zwischen))
            {
                return zwischen;
            }

            BitmapImage? bild = null;
            try
            {
                ZipArchiveEntry? e = _paket?.GetEntry(id + ".jpg");
                if (e != null)
                {
                    // The entry is copied into a byte array first, because AusBytes works on a
                    // complete buffer; the entry stream closes right after.
                    using (Stream strom = e.Open())
                    using (var puffer = new MemoryStream())
                    {
                        strom.CopyTo(puffer);
                        bild = AusBytes(puffer.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                _log($"[Omnia] Vorschau {id}: {ex.Message}");
            }

            _kleinSpeicher[id] = bild;
            return bild;
        }

        /// <summary>
        /// Das große Bild — zuerst von der Platte, dann von der Adresse.
        /// Kein Treffer → <c>null</c>.
        /// </summary>
        public async Task<BitmapImage?> GrossAsync(int id, string? url, CancellationToken ab = default)
        {
            // The cache file is named by id alone, so 42 becomes 42.bin; once that file exists,
            // the url passed in is not used.
            string pfad = Path.Combine(_ordner, id + ".bin");
            try
            {
                if (File.Exists(pfad))
                {
                    return AusBytes(File.ReadAllBytes(pfad));
                }
            }
            catch { /* verriegelt: weiter zum Abruf */ }

            try
            {
                // Cancellation through ab and the client's 45-second timeout both surface as
                // OperationCanceledException and return null without a log line; any other failure
                // is logged. ConfigureAwait(false) may resume on a pool thread, which the frozen
                // image tolerates.
                byte[] eingang = await _http.GetByteArrayAsync(url, ab).ConfigureAwait(false);
                BitmapImage? bild = AusBytes(eingang);

                // Nur was ein Bild ergibt, kommt auf die Platte.
                // Erst beschreiben, dann umbenennen: ein Absturz in der Mitte
                // soll kein halbes Bild in der Mappe liegen lassen.
                // A failed write loses only the copy on disk, not the image.
                if (bild != null)
                {
                    try
                    {
                        string vorlaufig = pfad + ".tmp";
                        File.WriteAllBytes(vorlaufig, eingang);
                        // With overwrite, a file written earlier for the same id is replaced.
                        File.Move(vorlaufig, pfad, overwrite: true);
                    }
                    catch (Exception ex) { _log($"[Omnia] Vollbild {id} nicht speicherbar: {ex.Message}"); }
                }
                return bild;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                _log($"[Omnia] Vollbild {id} nicht abrufbar: {ex.Message}");
                return null;
            }
        }

        private static BitmapImage? AusBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            try
            {
                var bild = new BitmapImage();
                bild.BeginInit();
                bild.CacheOption = BitmapCacheOption.OnLoad; // Strom danach freigeben
                // The stream wraps the given array; with OnLoad, decoding happens inside EndInit,
                // so bad data ends up in the catch below as null.
                bild.StreamSource = new MemoryStream(bytes);
                bild.EndInit();
                bild.Freeze(); // aus jedem Thread sichtbar
                return bild;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each disposal is guarded on its own, so a failure closing the package still lets the
        /// HTTP client be disposed.
        /// </summary>
        public void Dispose()
        {
            try { _paket?.Dispose(); } catch { }
            try { _http.Dispose(); } catch { }
        }
    }
}
