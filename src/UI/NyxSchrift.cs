/*
 * Loads the Orbitron and Inter font families at most once per process from a fonts folder under
 * the local application data folder, and applies them to a TextBlock or a window. When the folder
 * or a family is missing, the element keeps its current font.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;

namespace Omnia.UI
{
    /// <summary>
    /// Findet Schrift, die schon auf diesem Rechner liegt: die Schnitte im
    /// Schriftordner des Overlays. Fehlt der Ordner, bleibt die Standardschrift.
    /// </summary>
    internal static class NyxSchrift
    {
        private static FontFamily? _orbitron;
        private static FontFamily? _inter;
        /// <summary>
        /// Set before loading starts, so a missing folder or a failed load is not attempted again;
        /// both fonts then stay null.
        /// </summary>
        private static bool _versucht;

        private static readonly string Ordner = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SCOverlay", "fonts");

        public static FontFamily? Orbitron { get { Lade(); return _orbitron; } }
        public static FontFamily? Inter { get { Lade(); return _inter; } }

        private static void Lade()
        {
            if (_versucht)
            {
                return;
            }
            _versucht = true;

            try
            {
                if (!Directory.Exists(Ordner))
                {
                    return;
                }

                // The trailing backslash is required: without it, the relative "./#Family"
                // references would resolve against the parent folder.
                var basis = new Uri(Ordner.EndsWith("\\") ? Ordner : Ordner + "\\");

                // Erster Schnitt, der einen passenden Typ hergibt.
                // Orbitron wird im Schnitt 900 gebraucht, Inter in 300.
                _orbitron = Ersten(basis, "./#Orbitron Black", "./#Orbitron");
                _inter = Ersten(basis, "./#Inter Light", "./#Inter");
            }
            catch { }
        }

        /// <summary>
        /// Tries the names in order. Constructing a FontFamily for an absent family does not fail,
        /// so a name is accepted only once it enumerates at least one typeface. Returns null when
        /// no name does.
        /// </summary>
        private static FontFamily? Ersten(Uri basis, params string[] namen)
        {
            foreach (var n in namen)
            {
                try
                {
                    var f = new FontFamily(basis, n);
                    foreach (var _ in f.GetTypefaces())
                    {
                        return f;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Does nothing when Orbitron could not be loaded, leaving the TextBlock's font unchanged.
        /// </summary>
        public static void MarkeAuf(TextBlock t)
        {
            var f = Orbitron;
            if (f is not null) t.FontFamily = f;
        }

        public static void KoerperAuf(System.Windows.Window w)
        {
            var f = Inter;
            if (f is not null) w.FontFamily = f;
        }
    }
}
