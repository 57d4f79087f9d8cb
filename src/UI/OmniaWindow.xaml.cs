/*
 * Implements the search window of a knowledge base: a text box and a type filter feed the index
 * search, and the hits go into a list with a one-row "did you mean" suggestion appended. Selecting
 * a hit cancels any pending detail load and starts a new one that fetches a JSON detail text. That
 * text is rendered into DetailFeld and BildFeld as headings, label/value rows, blueprints, offers,
 * prices and an image. A single cancellation source, replaced on every selection, keeps a slow
 * earlier load from writing over a newer one. The `_bereit` flag stays false until the constructor
 * has filled the controls, so the change handlers ignore events raised during setup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using Omnia.Core;
using Omnia.Services;
using SCOverlay.API;
using SCOverlayNyx;

namespace Omnia.UI
{
    public partial class OmniaWindow : Window
    {
        /// <summary>Alle Typen, unabhaengig vom Index sichtbar.</summary>
        private static readonly string[] AlleTypen = { "(all)" };

        /// <summary>
        /// Host used to read and write the saved window position and to log; every call goes
        /// through `?.`, so the window also runs without a host.
        /// </summary>
        private readonly IAddonHost _host;
        /// <summary>
        /// Data source for the search index, the status text and the detail and price downloads; it
        /// is dereferenced without a null check, so it must not be null.
        /// </summary>
        private readonly OmniaDaten _daten;
        /// <summary>
        /// Optional; when null the mode button shows an empty label and Modus_Click does nothing.
        /// </summary>
        private readonly OmniaAddon _addon;

        /// <summary>Anzeigename → interner Typname, befuellt beim Aufbau.</summary>
        private readonly Dictionary<string, string> _typZuRoh = new Dictionary<string, string>();

        /// <summary>
        /// Optional image cache; when null no thumbnail appears and clicking for the full-size
        /// image is not wired up.
        /// </summary>
        private readonly OmniaBilder _bilder;
        /// <summary>
        /// False while the constructor fills the controls, so that setting CmbTyp.SelectedIndex
        /// there does not start a search on a half-built window.
        /// </summary>
        private bool _bereit;
        /// <summary>
        /// Owned by the most recent detail load; replacing and cancelling it is how an older load
        /// learns after its await that it must not touch the panels.
        /// </summary>
        private CancellationTokenSource _detailAbbruch;
        /// <summary>
        /// Settings key for the position, stored as "left;top;width;height" in invariant culture.
        /// </summary>
        private const string SchluesselLage = "Omnia_Lage";
        /// <summary>
        /// Caps both the vehicle offer rows per group and the names listed under "Contains".
        /// </summary>
        private const int MaxAngebote = 40;
        /// <summary>
        /// Parsed once on first use by ZeilenVorlage and reused for every search.
        /// </summary>
        private DataTemplate _vorlage;
        /// <summary>Verhindert zwei parallele Vollbild-Ladevorgaenge nach schnellem Zweitklick.</summary>
        private bool _grossLaeuft;
        /// <summary>
        /// Open help window, or null; reset by its Closed handler so the next click creates a new
        /// one.
        /// </summary>
        private HilfeWindow _hilfe;

        /// <summary>Felder eines Werkzeug-Eintrags, die ZeigeWerkzeug bereits anzeigt und die unter „Eigenschaften" daher nicht doppelt gelistet werden.</summary>
        private static readonly System.Collections.Generic.HashSet<string> WerkzeugFelder = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "art", "beschreibung", "url", "hinweis", "beleg", "kategorien",
        };

        /// <summary>Reihenfolge, in der Fahrzeugdaten erscheinen sollen. Alles andere haengt hintendran.</summary>
        private static readonly string[] Reihenfolge =
        {
            "category", "class", "grade", "size", "section", "company_name", "crew",
            "scu", "mass", "length", "width", "height", "integrity", "power_pips",
            "volume", "pad_type", "star_system_name", "planet_name", "moon_name",
            "type", "code", "game_version", "url_store",
        };

        /// <summary>
        /// addon and bilder may be null; host and daten are stored as given.
        /// </summary>
        public OmniaWindow(IAddonHost host, OmniaDaten daten, OmniaAddon addon = null, OmniaBilder bilder = null)
        {
            _host = host;
            _daten = daten;
            _addon = addon;
            _bilder = bilder;

            // Must run before anything below touches the named XAML controls.
            InitializeComponent();

            // Tastatureingaben erreichen das Fenster auch neben einer Windows-Forms-Nachrichtenschleife.
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(this);

            // dasselbe Gefuehl wie im Overlay: Schrift, volle NyxDarstellung.
            NyxBridge.Apply(this, host);
            // Applies the shared body font to the window and the brand font to the title mark.
            NyxSchrift.KoerperAuf(this);
            NyxSchrift.MarkeAuf(TxtMarke);

            // Runs before the window is first shown, so it opens directly at the restored or
            // centered position.
            PositionSetzen();
            // Fills the type list while _bereit is still false; its SelectedIndex = 0 therefore
            // raises no search.
            FuelleTypen();
            // From here on the text, type and list handlers react to user input.
            _bereit = true;

            // Fokus auf das Suchfeld beim Laden und bei jedem Einblenden.
            Loaded += (_, _) => Tastaturfokus.Hol(this, TxtSuche);

            // Hiding and showing the window again returns the keyboard focus to the search box, so
            // typing can continue immediately.
            IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is bool sichtbar && sichtbar) Tastaturfokus.Hol(this, TxtSuche);
            };
            // Fills status, subtitle and mode button from the current data state.
            ZeigeZustand();
        }

        /// <summary>
        /// Bevorzugt die zuletzt gemerkte Lage, die aber nicht mehr auf den Bildschirm passen muss
        /// (Aufloesung/Monitor geaendert) - dann mittig einblenden, sonst waere das Fenster
        /// einfach weg.
        /// </summary>
        private void PositionSetzen()
        {
            // Window placement is best effort; any exception leaves the position XAML gives.
            try
            {
                // A work area without size gives nothing to center on, so the window is left where
                // it is.
                var schirm = SystemParameters.WorkArea;
                if (schirm.Width <= 0 || schirm.Height <= 0) return;

                // A missing setting becomes "" and splits into a single part, failing the length
                // check and falling through to centering.
                string[] teile = (_host?.GetSetting(SchluesselLage, "") ?? "").Split(';');
                // Only a complete, parseable record with at least 500 × 320 is accepted; smaller
                // saved sizes are ignored.
                if (teile.Length == 4
                    && double.TryParse(teile[0], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double links)
                    && double.TryParse(teile[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double oben)
                    && double.TryParse(teile[2], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double breit)
                    && double.TryParse(teile[3], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double hoch)
                    && breit >= 500 && hoch >= 320)
                {
                    // ueber alle Monitore pruefen - Fenster auf einen zweiten Bildschirm duerfen bleiben
                    var alle = SystemParameters.VirtualScreenWidth > 0
                        ? new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                   SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight)
                        : schirm;
                    // Example: saved "3000;100;800;600" on a single 1920-wide desktop intersects
                    // to an empty rect, so the code falls through to centering.
                    var lage = new Rect(links, oben, breit, hoch);
                    // Intersect replaces the rect with the visible part, or with Rect.Empty when
                    // nothing overlaps.
                    lage.Intersect(alle);
                    // At least 200 × 150 of the window must be visible on some monitor; a thinner
                    // sliver counts as lost.
                    if (lage.Width > 200 && lage.Height > 150)
                    {
                        // The saved values are restored as they were, not the clipped rect, so a
                        // window partly off screen keeps its size and position.
                        Left = links; Top = oben; Width = breit; Height = hoch;
                        return;
                    }
                }
                // Centers horizontally and sits a third down, at least 40 from the top; e.g. a
                // 1920 × 1040 work area and a 900 × 600 window give Left 510 and Top about 146.7.
                Left = schirm.Left + Math.Max(0, (schirm.Width - Width) / 2);
                Top = schirm.Top + Math.Max(40, (schirm.Height - Height) / 3);
            }
            catch { }
        }

        /// <summary>Merkt die aktuelle Lage des Fensters.</summary>
        public void MerkeLage()
        {
            // Errors while saving are swallowed so closing or hiding the window never fails on a
            // settings problem.
            try
            {
                if (WindowState != WindowState.Normal) return;   // Maximiert merken wir uns nicht
                // Invariant culture keeps the decimal point from clashing with the ';' separator
                // and matches the parsing in PositionSetzen.
                _host?.SetSetting(SchluesselLage, $"{Left.ToString(CultureInfo.InvariantCulture)};{Top.ToString(CultureInfo.InvariantCulture)};{Width.ToString(CultureInfo.InvariantCulture)};{Height.ToString(CultureInfo.InvariantCulture)}");
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the filter list: "(all)" at index 0, then one "label (count)" item per indexed
        /// type.
        /// </summary>
        private void FuelleTypen()
        {
            // The map is cleared together with the items so that stale labels from an older index
            // cannot resolve.
            CmbTyp.Items.Clear();
            _typZuRoh.Clear();
            foreach (var n in AlleTypen) CmbTyp.Items.Add(n);
            if (_daten.Index != null)
                foreach (var (typ, anzahl) in _daten.Index.TypenMitAnzahl())
                {
                    // The count is part of the label, so the same type can get a different key
                    // after a refresh; that is why the map is rebuilt each time.
                    string anzeige = $"{Kategorie.Anzeige(typ)} ({anzahl})";
                    _typZuRoh[anzeige] = typ;
                    CmbTyp.Items.Add(anzeige);
                }
            // Resets the filter to "(all)"; when _bereit is already true this raises
            // SelectionChanged and with it a new search.
            CmbTyp.SelectedIndex = 0;
        }

        /// <summary>
        /// Called after data or mode changes; only updates texts and starts no search.
        /// </summary>
        public void ZeigeZustand()
        {
            TxtStatus.Text = _daten.Zustand ?? "No snapshot.";
            // The subtitle only gets a patch suffix when the index carries a patch string.
            TxtUntertitel.Text = _daten.Index?.Patch is string p ? "Knowledge Base  ·  Patch " + p : "Knowledge Base";
            BtnModus.Content = _addon == null ? "" : "Window: " + _addon.ModusText;
        }

        private void Modus_Click(object sender, RoutedEventArgs e)
        {
            // Ignored until construction is done or when no addon was passed.
            if (!_bereit || _addon == null) return;
            _addon.ModusWeiter();
            ZeigeZustand();
        }

        /// <summary>
        /// Oeffnet direkt einen bestimmten Eintrag.
        /// Ersetzt die Suche durch den genauen Namen - dadurch taucht der Eintrag in der Trefferliste
        /// auf und wird dort ausgewaehlt; findet er sich nicht, wird nur die Detailansicht gezeigt.
        /// </summary>
        public void ZeigeEintrag(Omnia.Core.OmniaEintrag eintrag)
        {
            // Ignored before construction finishes or for a null entry.
            if (!_bereit || eintrag == null) return;
            // Clearing the type filter first makes sure an entry of any type can appear in the
            // hits.
            CmbTyp.SelectedIndex = 0;
            // Setting the text raises TextChanged only when it differs, so the explicit search
            // below is what guarantees the list is current before it is looked up.
            TxtSuche.Text = eintrag.Name;
            SucheAusfuehren();
            var quelle = LstTreffer.ItemsSource as IEnumerable<TrefferZeile>;
            // Matched by Id rather than name, because several entries can share the searched name.
            var treffer = quelle?.FirstOrDefault(z => z.Eintrag.Id == eintrag.Id);
            if (treffer != null)
            {
                // Selecting the row raises SelectionChanged, which loads the details, so no direct
                // detail call is needed in this branch.
                LstTreffer.SelectedItem = treffer;
                LstTreffer.ScrollIntoView(treffer);
            }
            else
            {
                // Fire-and-forget: the load renders into the panels by itself and handles its own
                // errors and cancellation.
                _ = ZeigeDetailAsync(eintrag);
            }
        }

        /// <summary>
        /// Refresh after new data: rebuilds the type list, the status texts and the current hit
        /// list, in that order.
        /// </summary>
        public void Aktualisiere()
        {
            if (!_bereit) return;
            FuelleTypen();
            ZeigeZustand();
            SucheAusfuehren();
        }

        private void TxtSuche_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_bereit) return;
            SucheAusfuehren();
        }

        private void CmbTyp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_bereit) return;
            SucheAusfuehren();
        }

        /// <summary>
        /// Returns the raw type name to filter by, or null for "(all)", for nothing selected (-1)
        /// or for a label missing from the map.
        /// </summary>
        private string GewaehlterTyp()
        {
            if (CmbTyp.SelectedIndex <= 0) return null;
            string anzeige = CmbTyp.SelectedItem as string ?? "";
            return _typZuRoh.TryGetValue(anzeige, out string roh) ? roh : null;
        }

        /// <summary>
        /// Runs on every keystroke and filter change, so it works only with the in-memory index and
        /// never awaits.
        /// </summary>
        private void SucheAusfuehren()
        {
            string anfrage = TxtSuche.Text;
            // Without an index or with a blank query the list is emptied and a hint explains which
            // of the two cases applies.
            if (_daten.Index == null || string.IsNullOrWhiteSpace(anfrage))
            {
                LstTreffer.ItemsSource = null;
                TxtLeer.Visibility = Visibility.Visible;
                TxtLeer.Text = _daten.Index == null
                    ? "No data yet. Sync is running in the background."
                    : "Type something, e.g. Hurston or Carrack.";
                return;
            }

            // At most 60 hits, filtered by the raw type chosen in the combo box.
            var treffer = _daten.Index.Suche(anfrage, 60, GewaehlterTyp()).Select(t => new TrefferZeile(t.Eintrag)).ToList();

            // Counted before the suggestion row is appended, so the status reports only real hits.
            int echte = treffer.Count;
            // The suggestion depends on how many real hits there were; null means no row is added.
            string meintenSie = _daten.Index.MeintenSie(anfrage, echte);
            if (meintenSie != null)
                treffer.Add(new TrefferZeile(meintenSie));

            LstTreffer.ItemsSource = treffer;
            // ItemTemplate and DisplayMemberPath cannot both be set on an ItemsControl, so the
            // path is cleared before assigning the template.
            LstTreffer.DisplayMemberPath = null;
            LstTreffer.ItemTemplate = ZeilenVorlage();
            // A lone suggestion row counts as content, so the "nothing found" hint is hidden when
            // only a suggestion exists.
            TxtLeer.Visibility = treffer.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (treffer.Count == 0) TxtLeer.Text = "Nothing for \"" + anfrage + "\" found.";
            TxtStatus.Text = $"{echte} hits  ·  {_daten.Zustand}";
        }

        /// <summary>
        /// Bindet an <see cref="TrefferZeile"/>: Name links, rechts ein runder Typ-Kreis mit drei
        /// uebereinanderliegenden Symbolformen in den Farben des Typs.
        /// </summary>
        private DataTemplate ZeilenVorlage()
        {
            // Reused after the first parse; the template holds only bindings and no per-search
            // state.
            if (_vorlage != null) return _vorlage;
            const string x =
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                "  <Grid>" +
                "    <Grid.ColumnDefinitions>" +
                "      <ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/>" +
                "    </Grid.ColumnDefinitions>" +
                "    <TextBlock Text='{Binding Name}' TextTrimming='CharacterEllipsis'" +
                "               Foreground='{DynamicResource Text}' VerticalAlignment='Center'/>" +
                "    <Border Grid.Column='1' CornerRadius='999' Padding='6' Margin='12,0,0,0'" +
                "            Background='{Binding TypHinten}' BorderBrush='{Binding TypRand}'" +
                "            BorderThickness='1' ToolTip='{Binding TypText}'" +
                "            HorizontalAlignment='Right'>" +
                "      <Grid Width='16' Height='16'>" +
                "        <Path Data='{Binding SymbolTief}' Fill='{Binding TypRand}' Stretch='None'/>" +
                "        <Path Data='{Binding SymbolDetail}' Fill='{Binding TypHalb}' Stretch='None'/>" +
                "        <Path Data='{Binding Symbol}' Fill='{Binding TypVorn}' Stretch='None'/>" +
                "      </Grid>" +
                "    </Border>" +
                "  </Grid></DataTemplate>";
            // The Text brush is a DynamicResource, so the rows follow theme brushes changed at
            // runtime.
            _vorlage = (DataTemplate)XamlReader.Parse(x);
            return _vorlage;
        }

        /// <summary>
        /// Lets the list be steered from the search box without moving the focus away from it.
        /// </summary>
        private void TxtSuche_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_bereit) return;
            // Handled is set so that the arrow keys do not also move the text caret.
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                // Nothing to move through when the list is empty.
                if (LstTreffer.Items.Count == 0) return;
                // With nothing selected SelectedIndex is -1: Down gives 0, Up gives -2 and is
                // clamped to 0, and Down on the last row stays there.
                int neu = LstTreffer.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                LstTreffer.SelectedIndex = Math.Clamp(neu, 0, LstTreffer.Items.Count - 1);
                LstTreffer.ScrollIntoView(LstTreffer.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter uebernimmt einen ausgewaehlten Vorschlag. Ist noch nichts ausgewaehlt, wird der
                // erste Treffer gewaehlt; ein bereits ausgewaehlter Eintrag bleibt unveraendert.
                if (LstTreffer.SelectedItem is TrefferZeile z && z.Vorschlagswort != null)
                {
                    // Replaces the query with the suggested word, which starts a new search
                    // through TextChanged.
                    UebernimmVorschlag(z.Vorschlagswort);
                    e.Handled = true;
                }
                else if (LstTreffer.SelectedIndex < 0 && LstTreffer.Items.Count > 0)
                {
                    // Selecting the first row loads its details via the selection handler.
                    LstTreffer.SelectedIndex = 0;
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                // First Escape empties the query, a second one hides the window.
                if (TxtSuche.Text.Length > 0) TxtSuche.Clear();
                else Hide();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The detail loader for normal hits; a suggestion row gets only a hint instead.
        /// </summary>
        private void LstTreffer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_bereit) return;
            var z = LstTreffer.SelectedItem as TrefferZeile;
            if (z == null) return;
            if (z.Vorschlagswort != null)
            {
                // Also cancels any detail load still running, so it cannot fill the panels
                // afterwards.
                DetailLeeren("Click or Enter applies the suggestion.");
                return;
            }
            // Fire-and-forget; each call cancels the one before it through _detailAbbruch.
            _ = ZeigeDetailAsync(z.Eintrag);
        }

        /// <summary>
        /// Suchbegriff setzen und dem Textfeld den Fokus zurueckgeben.
        /// </summary>
        private void UebernimmVorschlag(string wort)
        {
            // Raises TextChanged, so the search for the word runs immediately.
            TxtSuche.Text = wort;
            // Puts the caret after the word so typing continues at the end.
            TxtSuche.CaretIndex = wort.Length;
            Tastaturfokus.Hol(this, TxtSuche);
        }

        /// <summary>
        /// Ein Klick auf die Vorschlagszeile uebernimmt den Vorschlag. Vom angeklickten Element wird
        /// bis zum naechsten ListBoxItem hochgegangen - dessen Inhalt ist die angeklickte Zeile.
        /// </summary>
        private void LstTreffer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only the suggestion row reacts to a click here; normal rows are handled through
            // SelectionChanged.
            if (!_bereit) return;
            // The original source is whatever element inside the row template was hit, such as the
            // TextBlock or a Path.
            DependencyObject ziel = e.OriginalSource as DependencyObject;
            while (ziel != null && !(ziel is ListBoxItem))
                ziel = System.Windows.Media.VisualTreeHelper.GetParent(ziel);
            // Clicks on the list's empty area walk up to null and fall through without effect.
            if (ziel is ListBoxItem zeile && zeile.DataContext is TrefferZeile ze && ze.Vorschlagswort != null)
            {
                UebernimmVorschlag(ze.Vorschlagswort);
                // Handled keeps the ListBox from treating the click any further.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancelling first makes sure a load still in flight finds its token cancelled and leaves
        /// the hint in place.
        /// </summary>
        private void DetailLeeren(string hinweis)
        {
            _detailAbbruch?.Cancel();
            DetailFeld.Children.Clear();
            BildFeld.Children.Clear();
            DetailFeld.Children.Add(Klein(hinweis));
        }

        /// <summary>
        /// Builds the detail view in two steps: a heading with "loading ..." at once, then the full
        /// content once the detail text has arrived.
        /// </summary>
        private async Task ZeigeDetailAsync(OmniaEintrag eintrag)
        {
            // Cancels the previous load and claims a fresh source; the local copy lets this call
            // later check its own token even after the field has been replaced.
            _detailAbbruch?.Cancel();
            var quelle = _detailAbbruch = new CancellationTokenSource();

            DetailFeld.Children.Clear();
            BildFeld.Children.Clear();
            // Shown right away so the selection gives visible feedback before any download.
            DetailFeld.Children.Add(Ueberschrift(eintrag.Name, 20, "Accent"));

            // Missionen liegen schon im Speicher - kein Netzwerk noetig.
            if (eintrag.Id < 0)
            {
                // Negative Ids denote missions kept in memory by the index; a null result means
                // the text has been dropped from there.
                var m = _daten.Index?.MissionZu(eintrag.Id);
                DetailFeld.Children.Add(Klein("Mission"));
                if (m == null) { DetailFeld.Children.Add(Absatz("Text is no longer in memory.")); return; }
                // The Rep section appears only when the mission carries a reputation value.
                if (m.Rufpunkte is int xp) { DetailFeld.Children.Add(Ueberschrift("Rep", 12, "TextDim")); DetailFeld.Children.Add(Paar("expected", $"{xp} XP")); }
                DetailFeld.Children.Add(Ueberschrift("Contract text", 12, "TextDim"));
                DetailFeld.Children.Add(Absatz(m.Beschreibung));
                DetailFeld.Children.Add(Klein("Text: game localization file, read locally."));
                return;
            }
            DetailFeld.Children.Add(Klein(Kategorie.Anzeige(eintrag.Typ)));
            DetailFeld.Children.Add(Klein("loading ..."));

            // ConfigureAwait(true) resumes on the UI thread, which is required because the code
            // below edits WPF elements.
            string text = await _daten.HoleDetailAsync(eintrag.Id, quelle.Token).ConfigureAwait(true);
            // A newer selection or DetailLeeren has taken over; returning here leaves their
            // content alone.
            if (quelle.IsCancellationRequested) return;

            // Clears the placeholder rows and rebuilds from the heading, since the panels are
            // assembled in one pass.
            DetailFeld.Children.Clear();
            BildFeld.Children.Clear();
            DetailFeld.Children.Add(Ueberschrift(eintrag.Name, 20, "Accent"));
            // A null text means the detail could not be fetched; only a notice is shown.
            if (text == null)
            {
                // Die Suche funktioniert weiterhin auch ohne Netz.
                DetailFeld.Children.Add(Klein(Kategorie.Anzeige(eintrag.Typ)));
                DetailFeld.Children.Add(Absatz("Detail text is unavailable right now. Search still works — it does not need a network."));
                return;
            }

            // Any exception while reading the JSON or building rows appends an error line under
            // what has already been rendered.
            try
            {
                using (var doc = JsonDocument.Parse(text))
                {
                    var root = doc.RootElement;
                    // The type from the detail response wins over the list entry's type. Only the
                    // heading uses this display label; the werkzeug, ware and schiff branches test
                    // the raw eintrag.Typ.
                    string typ = Kategorie.Anzeige(Text(root, "typ") ?? eintrag.Typ);
                    string lang = Text(root, "name_lang");
                    DetailFeld.Children.Add(Klein(lang == null ? typ : typ + "  ·  " + lang));

                    // The path is shown as a breadcrumb of the "name" of each level; levels
                    // without a string name are skipped.
                    if (root.TryGetProperty("pfad", out var pfad) && pfad.ValueKind == JsonValueKind.Array)
                    {
                        var stufen = pfad.EnumerateArray().Select(x => Text(x, "name")).Where(x => x != null).ToList();
                        if (stufen.Count > 0) DetailFeld.Children.Add(Absatz(string.Join("  >  ", stufen)));
                    }

                    // Organization data comes from the local index by name, not from the detail
                    // response.
                    var org = _daten.Index?.OrganisationZu(eintrag.Name);
                    if (org != null && org.Felder().Any())
                    {
                        DetailFeld.Children.Add(Ueberschrift("Organization", 12, "TextDim"));
                        foreach (var (b, w) in org.Felder()) DetailFeld.Children.Add(Paar(b, w));
                    }

                    // Raw type comparison, case-sensitive, unlike the "ware" check further down.
                    if (eintrag.Typ == "werkzeug")
                    {
                        ZeigeWerkzeug(root);
                    }

                    // The description also comes from the index by name and is shown whenever it
                    // is not blank.
                    var beschreibung = _daten.Index?.BeschreibungZu(eintrag.Name);
                    if (!string.IsNullOrWhiteSpace(beschreibung))
                    {
                        DetailFeld.Children.Add(Ueberschrift("Description", 12, "TextDim"));
                        DetailFeld.Children.Add(Absatz(beschreibung));
                    }

                    // The image block needs an object; ZeigeBild itself decides whether anything
                    // can be shown.
                    if (root.TryGetProperty("bild", out var bild) && bild.ValueKind == JsonValueKind.Object)
                        ZeigeBild(eintrag.Id, Text(bild, "gross_url"), Text(bild, "quelle"));

                    if (root.TryGetProperty("verwandt", out var verwandt) && verwandt.ValueKind == JsonValueKind.Array && verwandt.GetArrayLength() > 0)
                    {
                        DetailFeld.Children.Add(Ueberschrift("Possibly the same entry", 12, "TextDim"));
                        // Only the first non-null "grund" among the related entries is kept and
                        // shown once under the list.
                        string grund = null;
                        foreach (var v in verwandt.EnumerateArray())
                        {
                            // Counts as confirmed on JSON true or any non-zero number; a string or
                            // false stays unconfirmed. GetInt32 throws on a non-integral number,
                            // which ends in the catch below.
                            bool bestaetigt = v.TryGetProperty("bestaetigt", out var b) && (b.ValueKind == JsonValueKind.True || (b.ValueKind == JsonValueKind.Number && b.GetInt32() != 0));
                            DetailFeld.Children.Add(Paar(Text(v, "name") ?? "?", bestaetigt ? "bestaetigt" : "unconfirmed"));
                            grund ??= Text(v, "grund");
                        }
                        if (grund != null) DetailFeld.Children.Add(Klein("Linked because: " + grund + ". Values are NOT copied — what is shown applies only to this entry."));
                    }

                    // Baupläne - Zutaten, Zerleg-Ergebnis, Bauzeit.
                    if (root.TryGetProperty("bauplan", out var bp) && bp.ValueKind == JsonValueKind.Object)
                    {
                        // Build time is shown only for a numeric "dauer_sekunden", formatted by
                        // DauerText.
                        if (bp.TryGetProperty("dauer_sekunden", out var dauer) && dauer.ValueKind == JsonValueKind.Number)
                            DetailFeld.Children.Add(Paar("Build time", DauerText(dauer.GetInt32())));
                        ZeigeTeile(bp, "zutaten", "Required");
                        ZeigeTeile(bp, "zerlegen", "Returned on salvage");
                        DetailFeld.Children.Add(Klein("Baupläne: Star Citizen Wiki (star-citizen.wiki)"));
                    }

                    // Umkehrung der Baupläne: wo der Eintrag gebraucht wird und was Zerlegen liefert.
                    if (root.TryGetProperty("verwendung", out var vw) && vw.ValueKind == JsonValueKind.Object)
                    {
                        if (vw.TryGetProperty("beim_zerlegen", out var gib) && gib.ValueKind == JsonValueKind.Array && gib.GetArrayLength() > 0)
                        {
                            DetailFeld.Children.Add(Ueberschrift("Returned on salvage", 12, "TextDim"));
                            foreach (var t in gib.EnumerateArray())
                                DetailFeld.Children.Add(Paar(Text(t, "name") ?? "?", MengeText(t)));
                        }
                        if (vw.TryGetProperty("wird_gebraucht_fuer", out var brauch) && brauch.ValueKind == JsonValueKind.Array && brauch.GetArrayLength() > 0)
                        {
                            // Materialised once so the total count and the shortened list come
                            // from the same enumeration.
                            var baeume = brauch.EnumerateArray().ToList();
                            // Ueberschrift zeigt die Gesamtzahl - die Liste darunter kann gekuerzt sein.
                            DetailFeld.Children.Add(Ueberschrift($"Required for ({baeume.Count})", 12, "TextDim"));
                            // Example: 20 blueprints give the heading "Required for (20)", 14 rows
                            // and a line "... und 6 more blueprints".
                            foreach (var t in baeume.Take(14))
                                DetailFeld.Children.Add(Paar(Text(t, "name") ?? "?", MengeText(t)));
                            if (baeume.Count > 14) DetailFeld.Children.Add(Klein($"... und {baeume.Count - 14} more blueprints"));
                        }
                    }

                    if (root.TryGetProperty("attribute", out var attr) && attr.ValueKind == JsonValueKind.Array)
                    {
                        // Bei Werkzeugen zeigt ZeigeWerkzeug diese Felder bereits; sie werden hier nicht wiederholt.
                        var zeilen = attr.EnumerateArray()
                            .Where(a => eintrag.Typ != "werkzeug" || !WerkzeugFelder.Contains(Text(a, "schluessel") ?? ""))
                            .OrderBy(a => ReihenfolgeVon(Text(a, "schluessel")))
                            .ToList();
                        if (zeilen.Count > 0)
                        {
                            DetailFeld.Children.Add(Ueberschrift("Properties", 12, "TextDim"));
                            foreach (var a in zeilen)
                            {
                                // Text returns only JSON strings, so rows whose key or value is a
                                // number or missing are skipped below.
                                var s = Text(a, "schluessel");
                                var w = Text(a, "wert");
                                var einheit = Text(a, "einheit");
                                if (s != null && w != null)
                                    DetailFeld.Children.Add(Paar(SchoenerSchluessel(s), SchoenerWert(s, einheit == null ? w : w + " " + einheit)));
                            }
                        }
                    }

                    // The heading counts all child names, while the list shows at most MaxAngebote
                    // of them.
                    if (root.TryGetProperty("kinder", out var kinder) && kinder.ValueKind == JsonValueKind.Array)
                    {
                        var namen = kinder.EnumerateArray().Select(x => Text(x, "name")).Where(x => x != null).ToList();
                        if (namen.Count > 0)
                        {
                            DetailFeld.Children.Add(Ueberschrift($"Contains ({namen.Count})", 12, "TextDim"));
                            DetailFeld.Children.Add(Absatz(string.Join(", ", namen.Take(MaxAngebote))));
                        }
                    }

                    // Prices for a commodity are fetched with the same token, so a newer selection
                    // cancels this download too.
                    if (string.Equals(eintrag.Typ, "ware", StringComparison.OrdinalIgnoreCase))
                        await ZeigePreiseAsync(eintrag.Id, quelle.Token).ConfigureAwait(true);

                    // Fahrzeuge: Kauf- und Mietangebote.
                    if (eintrag.Typ == "schiff")
                        ZeigeFahrzeugAngebote(root);
                    // Quellenvermerk. Werkzeug-Eintraege tragen ihren Nachweis bereits selbst (ZeigeWerkzeug).
                    if (eintrag.Typ != "werkzeug")
                        DetailFeld.Children.Add(Klein("Data: UEX Corp (uexcorp.space)"));
                }
            }
            catch (Exception ex)
            {
                // Shown under whatever was already rendered, so partial content stays visible.
                DetailFeld.Children.Add(Absatz("Detailtext unlesbar: " + ex.Message));
            }
        }

        /// <summary>
        /// Kauf- und Mietangebote eines Fahrzeugs aus UEX Corp (uexcorp.space), getrennt nach Kauf und Miete.
        /// </summary>
        private void ZeigeFahrzeugAngebote(JsonElement root)
        {
            // Missing or non-array "schiffspreise" behaves like an empty list.
            var preise = root.TryGetProperty("schiffspreise", out var pr) && pr.ValueKind == JsonValueKind.Array
                ? pr.EnumerateArray().ToList()
                : new List<JsonElement>();

            DetailFeld.Children.Add(Ueberschrift("Buy and rent", 12, "TextDim"));
            // With no listing at all, a notice explains it and no buy or rent sections appear.
            if (preise.Count == 0)
            {
                DetailFeld.Children.Add(Klein("No buy or rent listing known. Either none exists in-game — many vehicles are shop-only — or nobody has reported one to UEX yet."));
                return;
            }

            // Every listing whose "art" is not exactly "miete", including those with no "art" at
            // all, counts as a purchase.
            Abschnitt("Buy", preise.Where(z => Text(z, "art") != "miete").ToList());
            Abschnitt("Rent", preise.Where(z => Text(z, "art") == "miete").ToList());

            // Local function: renders one group under a heading with its size and a "from" price.
            void Abschnitt(string titel, List<JsonElement> gruppe)
            {
                // Empty groups produce no heading at all.
                if (gruppe.Count == 0) return;
                // The "from" price is the first listing's price in the order the response gives.
                double? guenstigster = Preis(gruppe[0]);
                DetailFeld.Children.Add(Ueberschrift(titel + " (" + gruppe.Count + ")" + (guenstigster.HasValue ? "   from " + guenstigster.Value.ToString("N0") + " aUEC" : ""), 12, "Accent"));
                foreach (var p in gruppe.Take(MaxAngebote))
                {
                    string terminal = Text(p, "terminal") ?? "?";
                    string mond = Text(p, "ort");
                    string system = Text(p, "system");
                    // The place is appended only when the terminal name does not already contain
                    // its first word.
                    string ziel = mond != null && !SchonEnthalten(terminal, mond) ? terminal + "  ·  " + mond : terminal;
                    // N0 formats with thousands separators of the current culture and no decimals.
                    string geld = Preis(p) is double v ? v.ToString("N0") + " aUEC" : "Price unknown";
                    long? alter = p.TryGetProperty("alter_sekunden", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt64() : null;
                    // The system part is included only when present; the age text comes from the
                    // index helper.
                    string rest = system != null ? geld + "   ·   " + system + "   (" + OmniaIndex.AlterText(alter) + ")" : geld + "   (" + OmniaIndex.AlterText(alter) + ")";
                    DetailFeld.Children.Add(Paar(ziel, rest));
                }
                // Shows how many listings beyond MaxAngebote were left out.
                if (gruppe.Count > MaxAngebote)
                    DetailFeld.Children.Add(Klein("... und " + (gruppe.Count - MaxAngebote) + " more (highest)."));
            }

            // Null for a missing or non-numeric "preis", which the caller shows as "Price unknown"
            // or omits from the heading.
            double? Preis(JsonElement q) => q.TryGetProperty("preis", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetDouble() : null;

            // Der Ort wird nicht angehaengt, wenn sein erstes Wort schon im Terminalnamen steht.
            bool SchonEnthalten(string terminal, string ort)
            {
                // Example: place "Port North" gives the anchor "Port", found in terminal "Port
                // North Shop", so the place is not repeated.
                string anker = ort.Split(' ')[0];
                // Anchors of one character or less never count, so a short first word does not
                // suppress the place.
                return anker.Length > 1 && terminal.IndexOf(anker, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // Runs after both sections and also after the empty-list early return has been passed.
            DetailFeld.Children.Add(Klein("Listings are player reports to UEX. Age is shown in parentheses."));
        }

        /// <summary>
        /// Appends a price block for a commodity after the detail view is built; failures add
        /// nothing.
        /// </summary>
        private async Task ZeigePreiseAsync(int id, CancellationToken ab)
        {
            // Resumes on the UI thread, where the rows are added.
            string antwort = await _daten.HolePreiseAsync(id, ab).ConfigureAwait(true);
            // Returns quietly when cancelled or when no price answer came back.
            if (ab.IsCancellationRequested || antwort == null) return;
            try
            {
                using var doc = JsonDocument.Parse(antwort);
                if (!doc.RootElement.TryGetProperty("preise", out var preise) || preise.ValueKind != JsonValueKind.Array) return;
                // At most 12 terminals are listed, in the order of the answer.
                var zeilen = preise.EnumerateArray().Take(12).ToList();
                if (zeilen.Count == 0) return;
                DetailFeld.Children.Add(Ueberschrift("Prices", 12, "TextDim"));
                foreach (var p in zeilen)
                {
                    string ort = Text(p, "terminal") ?? "?";
                    // A missing or non-numeric sell price is shown as "-".
                    string verkauf = p.TryGetProperty("verkauf", out var v) && v.ValueKind == JsonValueKind.Number
                        ? v.GetDouble().ToString("N0") : "-";
                    long? alter = p.TryGetProperty("alter_sekunden", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt64() : null;
                    DetailFeld.Children.Add(Paar(ort, verkauf + " aUEC   (" + OmniaIndex.AlterText(alter) + ")"));
                }
                DetailFeld.Children.Add(Klein("Prices are player reports to UEX. Age is shown in parentheses."));
            }
            catch { }
        }

        /// <summary>
        /// Waehlt aus einem Text mit „DE:"-/„EN:"-Abschnitten den deutschen Teil, sonst den ersten
        /// vorhandenen. Ohne solche Abschnitte wird der Text nur getrimmt zurueckgegeben.
        /// </summary>
        private static string SprachAbschnitt(string text)
        {
            // Splits into lines and files each under the most recent "DE:" or "EN:" marker; lines
            // before the first marker are dropped.
            var zeilen = text.Replace("\r\n", "\n").Split('\n');
            var abschnitte = new Dictionary<string, List<string>>();
            string aktuell = null;
            // Appends a line to the current section, creating its list on first use; does nothing
            // while no marker has been seen yet.
            void Nimm(string s) { if (aktuell == null) return; if (!abschnitte.TryGetValue(aktuell, out var l)) abschnitte[aktuell] = l = new List<string>(); l.Add(s); }
            foreach (var zeile_iter in zeilen)
            {
                // Markers are recognised after leading whitespace and regardless of case.
                var zeile = zeile_iter.TrimStart();
                if (zeile.StartsWith("DE:", StringComparison.OrdinalIgnoreCase))
                {
                    aktuell = "DE";
                    var r = zeile;
                    // Keeps the rest of the marker line, e.g. "DE: Hallo" stores " Hallo"; the
                    // final Trim removes the leading space.
                    Nimm(r.Substring(3, r.Length - 3));
                }
                else if (zeile.StartsWith("EN:", StringComparison.OrdinalIgnoreCase))
                {
                    aktuell = "EN";
                    var r = zeile;
                    Nimm(r.Substring(3, r.Length - 3));
                }
                else
                {
                    // Continuation lines are stored untrimmed so their indentation survives.
                    Nimm(zeile_iter);
                }
            }
            // No marker anywhere: the whole text is returned, only trimmed.
            if (abschnitte.Count == 0) return text.Trim();
            // Prefers German; otherwise takes the first section in dictionary order. Example: "EN:
            // Hi\nDE: Hallo\nmehr" returns "Hallo\nmehr".
            var ausgabe = abschnitte.TryGetValue("DE", out var deutsch) ? deutsch : abschnitte.Values.First();
            return string.Join("\n", ausgabe).Trim();
        }

        /// <summary>
        /// Renders a tool entry from its attribute list: kind, description, categories, a clickable
        /// address, note and source.
        /// </summary>
        private void ZeigeWerkzeug(JsonElement w)
        {
            // Returns the string value of the first attribute with exactly this key, or null when
            // none exists or the value is not a string.
            string Attribut(string name)
            {
                if (!w.TryGetProperty("attribute", out var liste) || liste.ValueKind != JsonValueKind.Array) return null;
                foreach (var a in liste.EnumerateArray())
                {
                    if (Text(a, "schluessel") == name) return Text(a, "wert");
                }
                return null;
            }

            if (Attribut("art") is string art) DetailFeld.Children.Add(Absatz(art));
            var b = Attribut("beschreibung");
            if (!string.IsNullOrWhiteSpace(b))
            {
                DetailFeld.Children.Add(Ueberschrift("Description", 12, "TextDim"));
                // The description is reduced to one language section before it is shown.
                DetailFeld.Children.Add(Absatz(SprachAbschnitt(b)));
            }
            if (Attribut("kategorien") is string kategorien) DetailFeld.Children.Add(Paar("Categories", kategorien));
            if (Attribut("url") is string url)
            {
                DetailFeld.Children.Add(Ueberschrift("Address", 12, "TextDim"));
                var verweis = new TextBlock { Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
                // A relative or malformed address makes new Uri throw; the exception reaches the
                // catch in ZeigeDetailAsync.
                var link = new Hyperlink(new Run(url)) { NavigateUri = new Uri(url) };
                link.SetResourceReference(TextElement.ForegroundProperty, "Accent");
                link.RequestNavigate += (s, e) =>
                {
                    // Opens the address through the shell, so the system's default handler for the
                    // scheme takes it.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
                    catch (Exception ex) { _host?.LogError("[Omnia] Verweis: " + ex.Message, null); }
                    // Marked handled so the link does not try to navigate inside the window.
                    e.Handled = true;
                };
                verweis.Inlines.Add(link);
                DetailFeld.Children.Add(verweis);
            }
            if (Attribut("hinweis") is string hinweis) DetailFeld.Children.Add(Klein(hinweis));
            if (Attribut("beleg") is string beleg) DetailFeld.Children.Add(Klein("Source: " + beleg));
        }

        // Vorschaubild mit Quellenvermerk; ein Klick laedt das Vollbild.
        private void ZeigeBild(int id, string grossUrl, string quelle)
        {
            // Thumbnail from the image cache, null when not cached or when no cache was passed.
            var klein = _bilder?.Klein(id);

            // Without a thumbnail and without a full-size address there is nothing to show or
            // load.
            if (klein == null && grossUrl == null) return;

            // The hand cursor hints at clicking only when a full-size address exists.
            var rahmen = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Margin = new Thickness(0, 8, 0, 4), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(1), Cursor = grossUrl == null ? null : Cursors.Hand };
            rahmen.SetResourceReference(Border.BorderBrushProperty, "NyxHairline");

            var anzeige = new Image { Source = klein, MaxWidth = 128, MaxHeight = 128, Stretch = Stretch.Uniform, SnapsToDevicePixels = true };
            // Without a thumbnail a "Load image" placeholder stands in the frame until the full
            // image replaces it.
            if (klein == null)
            {
                var platz = new TextBlock { Text = "Load image", TextAlignment = TextAlignment.Center, Width = 118, Height = 118, Padding = new Thickness(0, 46, 0, 0), FontSize = 11 };
                platz.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
                rahmen.Child = platz;
            }
            else rahmen.Child = anzeige;

            var reihe = new StackPanel { Orientation = Orientation.Horizontal };
            reihe.Children.Add(rahmen);

            // Source label beside the image; created at most once, by Markieren.
            TextBlock marke = null;

            // Adds the rotated source label the first time an image is actually shown; calling it
            // again, or with no source, does nothing.
            void Markieren()
            {
                if (marke != null || quelle == null) return;
                marke = Klein(quelle);
                marke.FontSize = 9;
                marke.Margin = new Thickness(4, 2, 0, 0);
                marke.VerticalAlignment = VerticalAlignment.Top;
                // LayoutTransform, unlike RenderTransform, lets the rotated text take up vertical
                // space in the row.
                marke.LayoutTransform = new RotateTransform(-90);
                reihe.Children.Add(marke);
            }

            // The label appears straight away only when a thumbnail is shown; with the placeholder
            // it waits for the full image.
            if (klein != null) Markieren();
            BildFeld.Children.Add(reihe);

            // Without an address or a cache there is nothing to load, so no click handler is
            // attached.
            if (grossUrl == null || _bilder == null) return;
            rahmen.ToolTip = "Click for full size";
            TextBlock fehlertext = null;
            // Per-image toggle state kept by the closure: false shows the thumbnail size, true the
            // full-size view.
            bool gezeigtGross = false;
            rahmen.MouseLeftButtonUp += async (_, _) =>
            {
                // Ein zweiter Klick waehrend eines noch laufenden Ladevorgangs darf nicht parallel
                // loslaufen - sonst widerspricht sich am Ende der Zustand.
                if (_grossLaeuft)
                {
                    return;
                }
                if (gezeigtGross)
                {
                    // Zurueck zur Vorschau.
                    anzeige.MaxWidth = anzeige.MaxHeight = 128;
                    rahmen.ToolTip = "Click for full size";
                    gezeigtGross = false;
                    return;
                }
                _grossLaeuft = true;
                try
                {
                    rahmen.ToolTip = "Loading full image ...";
                    // Resumes on the UI thread so the image and frame can be changed below.
                    var gross = await _bilder.GrossAsync(id, grossUrl).ConfigureAwait(true);
                    if (gross != null)
                    {
                        anzeige.Source = gross;
                        // Replaces the placeholder when the frame started without a thumbnail.
                        rahmen.Child = anzeige;
                        Markieren();
                        anzeige.MaxWidth = 320;
                        anzeige.MaxHeight = 420;
                        rahmen.ToolTip = "Click again for thumbnail";
                        gezeigtGross = true;
                        // Hides an error text left over from an earlier failed attempt.
                        if (fehlertext != null) fehlertext.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        // The error text is created once and then only shown again, so repeated
                        // failures do not stack lines.
                        if (fehlertext == null)
                        {
                            fehlertext = Klein("Full image unavailable — preview stays.");
                            fehlertext.MaxWidth = 150;
                            BildFeld.Children.Add(fehlertext);
                        }
                        fehlertext.Visibility = Visibility.Visible;
                    }
                }
                finally { _grossLaeuft = false; }
            };
        }

        /// <summary>
        /// Lists one blueprint part array under a heading; a missing, non-array or empty field adds
        /// nothing.
        /// </summary>
        private void ZeigeTeile(JsonElement bauplan, string feld, string ueberschrift)
        {
            if (!bauplan.TryGetProperty(feld, out var teile) || teile.ValueKind != JsonValueKind.Array) return;
            var liste = teile.EnumerateArray().ToList();
            if (liste.Count == 0) return;
            DetailFeld.Children.Add(Ueberschrift(ueberschrift, 12, "TextDim"));
            foreach (var t in liste)
                DetailFeld.Children.Add(Paar(Text(t, "name") ?? "?", MengeText(t)));
        }

        /// <summary>Eine Menge mit Einheit - "6 cSCU" statt getrennt stehender Zahl und Einheitenwort.</summary>
        private static string MengeText(JsonElement z)
        {
            // Without a numeric "menge" only the unit is returned, or "" when that is also
            // missing.
            string einheit = Text(z, "einheit");
            if (!z.TryGetProperty("menge", out var m) || m.ValueKind != JsonValueKind.Number)
                return einheit ?? "";
            double zahl = m.GetDouble();
            // "0.##" drops trailing zeros: 6 gives "6" and 2.5 gives "2.5".
            string text = zahl < 10 && zahl != Math.Floor(zahl) ? zahl.ToString("0.##") : zahl.ToString("0.##");
            return einheit == null ? text : text + " " + einheit;
        }

        /// <summary>
        /// Example: 45 gives "45 s", 150 gives "2 min", 3660 gives "1 h 1 min" and 7200 gives "2
        /// h"; leftover seconds are dropped by integer division.
        /// </summary>
        private static string DauerText(int sekunden)
        {
            if (sekunden < 60) return sekunden + " s";
            if (sekunden < 3600) return (sekunden / 60) + " min";
            int h = sekunden / 3600, m = (sekunden % 3600) / 60;
            return m == 0 ? h + " h" : h + " h " + m + " min";
        }

        /// <summary>
        /// Only JSON strings count: numbers, booleans, null or a missing property give null, and a
        /// non-object element makes TryGetProperty throw.
        /// </summary>
        private static string Text(JsonElement el, string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>Sortierrang fuer den Fahrzeugdaten; unbekannte Schluessel stehen nach den bekannten.</summary>
        private static int ReihenfolgeVon(string schluessel)
        {
            // Null and unknown keys share the rank just after the last listed key.
            if (schluessel == null) return Reihenfolge.Length;
            int i = Array.IndexOf(Reihenfolge, schluessel);
            return i >= 0 ? i : Reihenfolge.Length;
        }

        /// <summary>
        /// Macht aus einem Datenschluessel einen Anzeigenamen; unbekannte Schluessel bleiben, wie sie sind.
        /// </summary>
        private static string SchoenerSchluessel(string s) => s switch
        {
            "company_name" => "Manufacturer",
            "crew" => "Crew",
            "scu" => "Cargo",
            "mass" => "Mass",
            "length" => "Length",
            "width" => "Width",
            "height" => "Height",
            "pad_type" => "Landing pad",
            "game_version" => "Since patch",
            "url_store" => "In shop",
            "leihschiffe" => "Loaner ships",
            "star_system_name" => "System",
            "planet_name" => "Planet",
            "moon_name" => "Moon",
            "faction_name" => "Faction",
            "jurisdiction_name" => "Jurisdiction",
            "is_illegal" => "Illegal",
            "kind" => "Kind",
            "category" => "Category",
            "size" => "Size",
            "carrying_capacity" => "Carry capacity",
            "capacity" => "Capacity",
            "slots_-_ammo" => "Ammo slots",
            "slots_-_consumable" => "Consumable slots",
            "slots_-_throwable" => "Throwable slots",
            "backpack_compatibility" => "Backpack compatible",
            "helmet_type" => "Helmet type",
            "radiation_protection" => "Radiation protection",
            "radiation_scrub_rate" => "Radiation scrub",
            "class" => "Class",
            "grade" => "Grade",
            "integrity" => "Integrity",
            "power_pips" => "Power pips",
            "volume" => "Volume",
            "armor_class" => "Armor class",
            "damage_reduction" => "Damage reduction",
            "min_temperature" => "Min. temperature",
            "max_temperature" => "Max. temperature",
            "code" => "Code",
            "type" => "Type",
            "section" => "Section",
            _ => s,
        };

        /// <summary>
        /// Key and value are matched case-sensitively for the is_/has_ prefixes and trimmed only
        /// for that check.
        /// </summary>
        private static string SchoenerWert(string schluessel, string wert) => schluessel switch
        {
            var s when s.StartsWith("is_", StringComparison.Ordinal) || s.StartsWith("has_", StringComparison.Ordinal) => wert.Trim() switch { "1" => "yes", "0" => "no", _ => wert },
            _ when wert.StartsWith("http", StringComparison.OrdinalIgnoreCase) => TryHost(wert) is string h ? h : wert,
            _ => wert,
        };

        private static string TryHost(string url) { try { return new Uri(url).Host.Replace("www.", ""); } catch { return url; } }
        /// <summary>
        /// The brush is a resource reference, so headings follow theme changes.
        /// </summary>
        private TextBlock Ueberschrift(string text, double groesse, string pinsel)
        {
            var t = new TextBlock { Text = text, FontSize = groesse, Margin = new Thickness(0, 10, 0, 4), TextWrapping = TextWrapping.Wrap };
            t.SetResourceReference(TextBlock.ForegroundProperty, pinsel);
            return t;
        }

        /// <summary>
        /// Small dimmed note line, used for hints, sources and placeholders.
        /// </summary>
        private TextBlock Klein(string text)
        {
            var t = new TextBlock { Text = text, FontSize = 11, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            return t;
        }

        /// <summary>
        /// Regular wrapped body text in the main text brush.
        /// </summary>
        private TextBlock Absatz(string text)
        {
            var t = new TextBlock { Text = text, FontSize = 13, Margin = new Thickness(0, 2, 0, 6), TextWrapping = TextWrapping.Wrap };
            t.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            return t;
        }

        /// <summary>
        /// A label/value row: a fixed 190-wide dimmed label column and a value column that takes
        /// the rest and wraps.
        /// </summary>
        private Grid Paar(string links, string rechts)
        {
            var g = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var a = new TextBlock { Text = links, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            a.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            var b = new TextBlock { Text = rechts, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            b.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            Grid.SetColumn(b, 1);
            g.Children.Add(a);
            g.Children.Add(b);
            return g;
        }

        // ---- Fenster ----

        private void Titelleiste_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Fenster an der Titelleiste verschieben.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws when the left button is no longer down; that exception is
                // ignored.
                try { DragMove(); }
                catch { }
            }
        }

        // Schliessen versteckt das Fenster nur; es bleibt fuer das naechste Oeffnen erhalten.
        private void Schliessen_Click(object sender, RoutedEventArgs e) => Hide();

        /// <summary>
        /// Shows a single help window: a visible one is brought to the front, otherwise a new one
        /// is created.
        /// </summary>
        private void Hilfe_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A help window that exists but is hidden counts as gone and is replaced.
                if (_hilfe is { IsVisible: true })
                {
                    _hilfe.Activate();
                    return;
                }

                _hilfe = new HilfeWindow(_host, this);
                // Clearing the field on close lets the next click create a fresh window.
                _hilfe.Closed += (_, _) => _hilfe = null;
                _hilfe.Show();
                // The logged position and size are read right after Show, as the help window has
                // placed itself.
                _host?.LogInfo($"[Omnia] Anleitung geoeffnet ({_hilfe.Left};{_hilfe.Top} {_hilfe.Width}x{_hilfe.Height}).");
            }
            catch (Exception ex)
            {
                // The full exception text goes to the log; the window itself shows nothing.
                _host?.LogError($"[Omnia] Anleitung liess sich nicht oeffnen: {ex}", ex);
            }
        }
    }
}
