/*
 * Builds a borderless, transparent, topmost help window that shows a fixed English guide, rendered
 * from a small markdown-like text into one wrapping TextBlock. The constructor sets the window
 * chrome, hands the window to the host bridge, and builds a rounded Border around a two-row Grid:
 * a draggable header with the title and a close button, then a focused ScrollViewer holding the
 * text. Fuellen turns each text line into Runs and LineBreaks according to its prefix.
 * PositionSetzen then places the window beside its owner or in the work area. Colours come from
 * resource keys looked up at runtime, not from fixed brushes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SCOverlay.API;

namespace Omnia.UI
{
    internal sealed class HilfeWindow : Window
    {
        private const string Inhalt = @"
# Omnia

Ein Nachschlagewerk fuer Star Citizen. Tippen genuegt: was zum Suchtext passt,
steht sofort da - Schiffe, Teile, Gegenstaende, Orte, Waren, Hersteller,
Fraktionen und Missionen, alles in einer Liste.

## Kurzfassung

* Tippen | Filtert sofort. Die Suche braucht KEIN Netz.
* Shift+F5 | Oeffnet die schmale Schnellsuche ueber dem Overlay.
* Strg+Umschalt+L | Oeffnet dieses grosse Fenster.
* Vertippt? | Findet die Eingabe kaum etwas, schlaegt Omnia ein
  aehnliches Wort vor - aber nur eines, das wirklich mehr findet.
* Pfeiltasten | Waehlen in der Liste, ohne das Feld zu verlassen.
* ESC | Leert das Feld. Ist es schon leer, schliesst das Fenster.
* Auswahl rechts | Schraenkt auf einen Typ ein, etwa nur Schiffe.
* Fenster: ... | Schaltet um, wann Omnia erscheint.

## Wann die Fenster erscheinen

* mit dem Overlay | Standard. Mit dem Overlay kommt die schmale
  Schnellsuche - beim Fliegen willst du kurz nachsehen, nicht eine
  Detailspalte vor dir haben. Geht das Overlay zu, verschwinden beide
  Fenster wieder.
* immer sichtbar | Bleibt offen, auch waehrend du fliegst.
* nur auf Zuruf | Nur ueber den Menueknopf, Shift+F5 oder
  Strg+Umschalt+L. Was du dir so geholt hast, bleibt stehen - das
  Overlay nimmt es dir nicht wieder weg.

## Woher die Daten kommen

* UEX Corp | Schiffe, Teile, Gegenstaende, Orte, Waren, Preise. Werden auf
  data-mirror.example gespiegelt und von dort geholt - nicht bei jeder Suche,
  sondern nur, wenn sich wirklich etwas geaendert hat.
* Dein Spiel | Missionen und Beschreibungstexte liest Omnia aus der
  Lokalisierungsdatei deiner eigenen Installation. Sie verlaesst deinen
  Rechner nie.

> Der Suchindex liegt vollstaendig bei dir. Deshalb funktioniert das Suchen
> auch ohne Verbindung - nur die Detailtexte und Preise brauchen eine.

## Preise

Preise sind Meldungen anderer Spieler an UEX, keine amtlichen Werte. Neben
jedem Preis steht deshalb, wie alt die Meldung ist. Ein Preis ohne diese
Angabe waere eine Behauptung - ein 'vor 3 d' sagt dir, was du davon halten
sollst.

## Wenn etwas fehlt

* Keine Missionen? | Omnia hat deine Spielinstallation nicht gefunden. Sie
  wird auf allen Laufwerken unter StarCitizen\LIVE gesucht.
* Keine Daten? | Ohne Verbindung und ohne frueheren Abgleich gibt es nichts
  anzuzeigen. Einmal mit Netz starten genuegt.
* Alte Zahlen? | Der Server gleicht stuendlich ab und zieht bei einem
  Patchwechsel alles neu. Deine Kopie erneuert sich beim naechsten Start.
";

        /// <summary>
        /// The owner is optional. It is assigned only when it is not this window itself. The try
        /// swallows the exception WPF throws when Owner is set to a window that cannot own this
        /// one, for example one never shown, so the window then simply opens without an owner.
        /// </summary>
        public HilfeWindow(IAddonHost host, Window? besitzer)
        {
            Title = "Omnia - Guide";
            Width = 620;
            Height = 640;
            // WPF only accepts AllowsTransparency together with WindowStyle.None, and both must be
            // set before the window is shown. With the transparent background, only the rounded
            // Border below is visible, so its corners really appear round.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            Topmost = true;
            if (besitzer is not null && !ReferenceEquals(besitzer, this))
            {
                try { Owner = besitzer; } catch { }
            }

            SCOverlayNyx.NyxBridge.Apply(this, host);

            var tafel = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
            };
            // SetResourceReference resolves "Bg" and "PanelSoft" dynamically, so the panel follows
            // whatever those keys hold at runtime. If a key cannot be found, the property stays at
            // its default.
            tafel.SetResourceReference(Border.BackgroundProperty, "Bg");
            tafel.SetResourceReference(Border.BorderBrushProperty, "PanelSoft");

            var aussen = new Grid();
            // Row 0 sizes itself to the 40-pixel header and row 1 takes all remaining height for
            // the scrolling text.
            aussen.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aussen.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Kopfzeile - sie zieht das Fenster.
            var kopf = new Grid
            {
                Height = 40,
                Background = Brushes.Transparent,
            };
            // Dragging anywhere on the header moves the whole window, since it has no system title
            // bar.
            kopf.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // DragMove throws if the left button is no longer down. The state check plus
                    // the empty catch keep a quick click from surfacing that exception.
                    try { DragMove(); } catch { }
                }
            };

            var titel = new TextBlock
            {
                Text = "OMNIA — GUIDE",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            titel.SetResourceReference(TextBlock.ForegroundProperty, "Accent");

            // Title and close button share the header's single cell. The button sits on the right
            // by alignment and the title on the left by its margin.
            var schliessen = new Button
            {
                Content = "X",
                Width = 34,
                Height = 26,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 10, 0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                FontSize = 12,
            };
            schliessen.SetResourceReference(Control.ForegroundProperty, "TextDim");
            schliessen.Click += (_, _) => Close();
            kopf.Children.Add(titel);
            kopf.Children.Add(schliessen);
            Grid.SetRow(kopf, 0);

            // Der Text.
            var absatz = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
                FontSize = 13,
            };
            absatz.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            // The text is filled once, here. Nothing refreshes it later apart from colour changes
            // through the resource references.
            Fuellen(absatz);

            var roller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(18, 4, 18, 16),
                Focusable = true,
                Content = absatz,
            };
            // Focusing the viewer once it is loaded lets arrow and page keys scroll right away,
            // without a click first; Focusable must be true for this to work.
            roller.Loaded += (_, _) => roller.Focus();
            Grid.SetRow(roller, 1);

            aussen.Children.Add(kopf);
            aussen.Children.Add(roller);
            tafel.Child = aussen;
            Content = tafel;

            // Lets keyboard messages reach this WPF window when it runs modeless under a Windows
            // Forms message loop. Without it, keys such as Escape may never arrive.
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(this);

            // PreviewKeyDown tunnels from the window down, so Escape closes the window whichever
            // child has focus. Handled stops the key from being processed further.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Close();
                    e.Handled = true;
                }
            };

            // Runs last because placement reads Width, which is fixed above.
            PositionSetzen(besitzer);
        }

        /// <summary>
        /// With a visible owner, the window docks 12 pixels to its right, top-aligned. Example:
        /// owner Left 1300, Width 400 gives Left 1712; with a work area right edge of 1920,
        /// 1712+620 overflows, so Left becomes max(0, 1300-620-12) = 668. Without a visible owner
        /// it is centred horizontally, with Top at a quarter of the vertical slack but at least 30:
        /// height 1040 gives (1040-640)/4 = 100. Any failure leaves the position as it was.
        /// </summary>
        private void PositionSetzen(Window? besitzer)
        {
            try
            {
                if (besitzer is not null && besitzer.IsVisible)
                {
                    Left = besitzer.Left + besitzer.Width + 12;
                    Top = besitzer.Top;

                    // Passt es rechts nicht mehr auf den Schirm, legt es sich
                    // links neben das Feld.
                    var ar = SystemParameters.WorkArea;
                    if (Left + Width > ar.Right)
                    {
                        Left = Math.Max(ar.Left, besitzer.Left - Width - 12);
                    }
                    return;
                }

                var a = SystemParameters.WorkArea;
                Left = a.Left + (a.Width - Width) / 2;
                Top = a.Top + Math.Max(30, (a.Height - Height) / 4);
            }
            catch { }
        }

        // -----------------------------------------------------------------
        // Einfaches Markdown in den Flusstext uebersetzen

        // Schriftgroessen und Farben der Zeilenarten. Die Farben liegen als
        // Fensterressourcen, sodass sie im Theme mitziehen; nur die Groesse
        // steht hier fest.
        private static void Fuellen(TextBlock ziel)
        {
            // CRLF is normalised before splitting so each source line becomes one entry with no
            // stray carriage return. The newline right after @" and the one before the closing
            // quote yield empty entries, so there is one blank line at the top and one at the end.
            var zeilen = @"
# Omnia

A Star Citizen reference. Type to filter instantly: ships, parts, items,
locations, commodities, manufacturers, factions, and missions in one list.

## Shortcuts

* Type | Filters immediately. Search needs NO network.
* Shift+F5 | Opens the slim quick-search bar over the overlay.
* Ctrl+Shift+L | Opens this large window.
* Typo? | If the query finds almost nothing, Omnia suggests one
  similar word — only if that word actually finds more.
* Arrow keys | Move in the list without leaving the field.
* ESC | Clears the field. If already empty, closes the window.
* Right-hand filter | Restricts to one type, e.g. ships only.
* Window: ... | Chooses when Omnia appears.

## When the windows appear

* with overlay | Default. Slim quick search appears with the overlay —
  glance while flying, without a detail column in the way. When the overlay
  hides, both windows hide too.
* always visible | Stays open while you fly.
* on demand only | Menu button, Shift+F5, or Ctrl+Shift+L only.
  Whatever you opened stays until you close it — overlay will not hide it.

## Where the data comes from

* UEX Corp | Ships, parts, items, locations, commodities, prices. Mirrored
  on data-mirror.example and fetched from there — not on every search, only
  when something actually changed.
* Your game | Missions and descriptions come from your own install's
  localization file. It never leaves your PC.

> The search index lives entirely on your machine. Search works offline —
> only detail text and prices need a connection.

## Prices

Prices are other players' reports to UEX, not official values. Each price
shows how old that report is. A price with no age would be a claim — '3 d ago'
tells you how much to trust it.

## If something is missing

* No missions? | Omnia did not find your game install. It searches every
  drive under StarCitizen\LIVE.
* No data? | Without a connection and without a previous sync there is
  nothing to show. Start once with network access.
* Stale numbers? | The server syncs hourly and fully refreshes on a patch
  change. Your copy updates on the next start.
".Replace("\r\n", "\n").Split('\n');

            foreach (var roh in zeilen)
            {
                // Only the end is trimmed. Indented continuation lines keep their leading spaces
                // and, not matching any prefix, fall through to the plain-text case.
                var z = roh.TrimEnd();

                // The previous line already ended with a LineBreak, so a blank line adds one more
                // and shows as an empty line between blocks.
                if (z.Length == 0)
                {
                    ziel.Inlines.Add(new LineBreak());
                    continue;
                }

                // A "## " line never matches here, because its second character is '#' and not a
                // space, so the order of the two heading checks does not matter.
                if (z.StartsWith("# "))
                {
                    var run = new Run(z.Substring(2)) { FontSize = 21, FontWeight = FontWeights.SemiBold };
                    run.SetResourceReference(TextElement.ForegroundProperty, "Accent");
                    ziel.Inlines.Add(run);
                    ziel.Inlines.Add(new LineBreak());
                    continue;
                }

                // Section headings get an extra LineBreak before them for spacing and are
                // upper-cased invariantly, for example "Prices" becomes "PRICES".
                if (z.StartsWith("## "))
                {
                    ziel.Inlines.Add(new LineBreak());
                    var run = new Run(z.Substring(3).ToUpperInvariant())
                    {
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                    };
                    run.SetResourceReference(TextElement.ForegroundProperty, "TextDim");
                    ziel.Inlines.Add(run);
                    ziel.Inlines.Add(new LineBreak());
                    continue;
                }

                // Listeneintrag: Begriff | Erklaerung.
                if (z.StartsWith("* "))
                {
                    // Everything before the first '|' is the bold term, padded by two spaces. Any
                    // further pieces are joined back with '|', so pipes inside the explanation
                    // survive. Example: "* Type | Filters immediately." renders as "Type  "
                    // followed by "Filters immediately." in TextDim. A line with no '|' shows only
                    // the term.
                    var teile = z.Substring(2).Split('|');
                    var kopf = new Run(teile[0].Trim() + "  ") { FontWeight = FontWeights.SemiBold };
                    kopf.SetResourceReference(TextElement.ForegroundProperty, "Text");
                    ziel.Inlines.Add(kopf);

                    if (teile.Length > 1)
                    {
                        var rest = new Run(string.Join("|", teile.Skip(1)).Trim());
                        rest.SetResourceReference(TextElement.ForegroundProperty, "TextDim");
                        ziel.Inlines.Add(rest);
                    }
                    ziel.Inlines.Add(new LineBreak());
                    continue;
                }

                // Hinweisblock.
                if (z.StartsWith("> "))
                {
                    // Each "> " line becomes its own indented italic run with its own break, so a
                    // two-line note renders as two separate lines.
                    var run = new Run("  " + z.Substring(2)) { FontStyle = FontStyles.Italic };
                    run.SetResourceReference(TextElement.ForegroundProperty, "AccentDim");
                    ziel.Inlines.Add(run);
                    ziel.Inlines.Add(new LineBreak());
                    continue;
                }

                // Plain lines take the TextBlock's "Text" foreground. This includes the indented
                // continuations of list items, which therefore appear on their own line in that
                // colour rather than in TextDim.
                ziel.Inlines.Add(new Run(z));
                ziel.Inlines.Add(new LineBreak());
            }
        }
    }
}
