/*
 * Drives a borderless quick-search box. Each text change queries the data index and shows up to
 * nine matching entries plus an optional did-you-mean row. Enter or a double click then either
 * opens the selected entry through the callback passed in or copies the suggested word into the
 * field. The position is read from a host setting on construction, checked against the virtual
 * screen, and stored again whenever the window is hidden. The _bereit flag, set only at the end of
 * the constructor, keeps the change and key handlers quiet during setup. Tastaturfokus forces
 * keyboard focus into the field over another program, and TrefferZeile turns each entry into
 * bindable text, shared frozen brushes and cached symbol geometries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Omnia.Core;
using SCOverlay.API;

namespace Omnia.UI
{
    /// <summary>
    /// Die Schnellsuche: ein Kasten in der Mitte des Bildschirms, ein Suchfeld,
    /// was es wissen will, und darunter die <i>Vorschläge</i>:
    ///
    /// <code>
    ///   Suche:   speeead
    ///            Did you mean "Speed"?
    /// </code>
    ///
    /// Ein Fenster ohne Rahmen und ohne Taskleisten-Eintrag.
    /// <c>IsVisibleChanged</c> merkt sich, wo es zum letzten Mal stand.
    /// </summary>
    public partial class SuchleisteWindow : Window
    {
        private readonly IAddonHost _host;
        private readonly Services.OmniaDaten _daten;
        /// <summary>
        /// Called with the chosen entry; any exception it throws is logged through the host instead
        /// of being rethrown.
        /// </summary>
        private readonly Action<OmniaEintrag> _oeffnen;

        /// <summary>
        /// Ist das Fenster schon fertig eingerichtet?  WPF meldet Änderungen, noch
        /// während der Konstruktor läuft, und behandelt das <c>Text=""</c> aus dem
        /// XAML wie eine Eingabe.
        /// </summary>
        private bool _bereit;

        /// <summary>
        /// Host setting holding the last position as "left;top" in invariant culture, for example
        /// "812.5;140".
        /// </summary>
        private const string SchluesselLage = "Omnia_LeisteLage";
        /// <summary>
        /// Caps the visible matches. The index is asked for 10, so the list shows at most 9 entries
        /// plus the suggestion row.
        /// </summary>
        private const int Hoechstens = 9;

        /// <summary>Wie ein Vorschlag aussieht — einmal gebaut, dann wiederverwendet.</summary>
        private DataTemplate _vorlage;

        /// <summary>
        /// Order matters here. Controls exist only after InitializeComponent, the position is set
        /// before _bereit turns true, and the visibility handler is attached afterwards, so the
        /// first Show selects the text and pulls focus.
        /// </summary>
        public SuchleisteWindow(IAddonHost host, Services.OmniaDaten daten, Action<OmniaEintrag> oeffnen)
        {
            _host = host;
            _daten = daten;
            _oeffnen = oeffnen;
            InitializeComponent();

            // Lets this WPF window receive keyboard input when it is shown modeless from a Windows
            // Forms message loop.
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(this);
            SCOverlayNyx.NyxBridge.Apply(this, host);

            NyxSchrift.KoerperAuf(this);
            NyxSchrift.MarkeAuf(TxtMarke);

            LageSetzen();

            _bereit = true;

            // Focus is requested again on Loaded, because only then do the native handle and the
            // visual tree exist.
            Loaded += (_, _) => Tastaturfokus.Hol(this, TxtSuche);
            IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is true)
                {
                    TxtSuche.SelectAll();
                    Tastaturfokus.Hol(this, TxtSuche);
                }
                else
                {
                    // Hiding by any route, not only by Escape, stores the current position.
                    MerkeLage();
                }
            };

            ZeigeHinweis();
        }

        // ── Lage ──────────────────────────────────────────────────────────────

        private void LageSetzen()
        {
            try
            {
                // A missing or malformed value, such as the wrong part count or a non-numeric
                // part, falls through to the centered default below.
                string? wert = _host?.GetSetting(SchluesselLage, "");
                string[] teile = (wert ?? "").Split(';');
                System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;

                if (teile.Length == 2
                    && double.TryParse(teile[0], System.Globalization.NumberStyles.Float, c, out double links)
                    && double.TryParse(teile[1], System.Globalization.NumberStyles.Float, c, out double oben))
                {
                    // The virtual screen spans all attached monitors, so a saved spot on a
                    // secondary monitor still counts while that monitor is present.
                    Rect schirm = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                           SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);

                    // Die linke obere Ecke des Kastens muss noch auf einem Bildschirm
                    // liegen — sonst ist vielleicht der Monitor abgezogen.
                    if (schirm.Contains(new Point(links + 60, oben + 30)))
                    {
                        // For example, "100;50" on a 1920x1080 virtual screen starting at 0,0
                        // tests the point 160,80, which lies inside, so the window goes to 100,50.
                        Left = links;
                        Top = oben;
                        return;
                    }
                }

                // Default position: centered horizontally in the primary work area and 14 percent
                // down from its top; a work area 1040 high puts Top at 145.6.
                Rect ar = SystemParameters.WorkArea;
                Left = ar.Left + (ar.Width - Width) / 2;
                Top = ar.Top + ar.Height * 0.14;
            }
            catch { }
        }

        public void MerkeLage()
        {
            try
            {
                System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;
                // Invariant culture keeps the decimal point fixed, so LageSetzen parses the value
                // back regardless of the user's locale.
                _host?.SetSetting(SchluesselLage, Left.ToString(c) + ";" + Top.ToString(c));
            }
            catch { }
        }

        private void Zeile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is TextBox)
            {
                return; // ins Feld klicken, nicht ziehen
            }

            // A left press anywhere outside the text box drags the borderless window; DragMove
            // throws if the button is no longer down, hence the state check and the empty catch.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { }
            }
        }

        // ── Inhalt ────────────────────────────────────────────────────────────

        public void Aktualisiere()
        {
            // Refreshes the count line and reruns the current query against whatever index _daten
            // holds now; before setup finishes it does nothing.
            if (!_bereit)
            {
                return;
            }

            ZeigeHinweis();
            Suchen();
        }

        private void ZeigeHinweis()
        {
            // Shows "no stock" without an index, otherwise the number of entries.
            OmniaIndex? index = _daten.Index;
            TxtHinweis.Text = index == null
                ? "no stock"
                : index.SpielQuelle != null
                    ? index.Anzahl + " entries"
                    : index.Anzahl + " entries";
        }

        private void TxtSuche_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_bereit)
            {
                return;
            }

            // The placeholder shows only while the field is empty.
            TxtPlatzhalter.Visibility = TxtSuche.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Suchen();
        }

        private void Suchen()
        {
            string begriff = TxtSuche.Text;

            // No index, or blank or whitespace-only input, hides the list and clears its source,
            // so stale rows cannot be selected or opened.
            if (_daten.Index == null || string.IsNullOrWhiteSpace(begriff))
            {
                VorschlagBereich.Visibility = Visibility.Collapsed;
                LstVorschlaege.ItemsSource = null;
                return;
            }

            // Takes the ten best matches, keeps the first nine and wraps each one in a row.
            List<TrefferZeile> zeilen = _daten.Index.Suche(begriff, 10)
                                              .Take(Hoechstens)
                                              .Select(t => new TrefferZeile(t.Eintrag))
                                              .ToList();

            // Ein Verbesserungsvorschlag kommt als letzte Zeile dazu.
            string? bessere = _daten.Index.MeintenSie(begriff, zeilen.Count);
            // echte counts only real entries, taken before the suggestion row is added, so the
            // initial selection and the footer ignore that row.
            int echte = zeilen.Count;
            if (bessere != null)
            {
                zeilen.Add(new TrefferZeile(bessere));
            }

            LstVorschlaege.ItemsSource = zeilen;
            // Vorlage builds the template once, so this assignment reuses the same instance on
            // every search.
            LstVorschlaege.ItemTemplate = Vorlage();
            // Preselects the first real entry so that Enter opens it at once. With only a
            // suggestion row, nothing is selected, and Enter does nothing until an arrow key
            // selects it.
            LstVorschlaege.SelectedIndex = echte > 0 ? 0 : -1;
            VorschlagBereich.Visibility = zeilen.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Runs the query a second time with a limit of 500 only to count what the list leaves
            // out. For example, 37 hits minus 9 shown gives "28 more"; hits beyond 500 are never
            // counted.
            int mehr = _daten.Index.Suche(begriff, 500).Count - echte;
            TxtFuss.Text = mehr <= 0
                ? "Enter opens the selected entry"
                : "Enter opens the selected entry  ·  " + mehr + " more in the window (Ctrl+Shift+L)";
        }

        private DataTemplate Vorlage()
        {
            if (_vorlage != null)
            {
                return _vorlage;
            }

            // Eine Zeile: das Wort, und was für eine Sache es ist — in der
            // Farbe der Kartei.
            string xaml =
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                "  <Grid>" +
                "    <Grid.ColumnDefinitions>" +
                "      <ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/>" +
                "    </Grid.ColumnDefinitions>" +
                "    <TextBlock Text='{Binding Name}' FontSize='14'" +
                "               TextTrimming='CharacterEllipsis'" +
                "               Foreground='{DynamicResource Text}' VerticalAlignment='Center'/>" +
                "    <Border Grid.Column='1' CornerRadius='999' Padding='7' Margin='14,0,0,0'" +
                "            Background='{Binding TypHinten}' BorderBrush='{Binding TypRand}'" +
                "            BorderThickness='1' ToolTip='{Binding TypText}'" +
                "            HorizontalAlignment='Right'>" +
                "      <Grid Width='16' Height='16'>" +
                "        <Path Data='{Binding SymbolTief}' Fill='{Binding TypRand}' Stretch='None'/>" +
                "        <Path Data='{Binding SymbolDetail}' Fill='{Binding TypHalb}' Stretch='None'/>" +
                "        <Path Data='{Binding Symbol}' Fill='{Binding TypVorn}' Stretch='None'/>" +
                "      </Grid>" +
                "    </Border>" +
                "  </Grid>" +
                "</DataTemplate>";
            // The string needs the presentation namespace for XamlReader.Parse. In the grid, the
            // three paths stack in order, so the depth layer lies at the back, the detail layer
            // over it and the base shape on top.
            _vorlage = (DataTemplate)XamlReader.Parse(xaml);
            return _vorlage;
        }

        private void TxtSuche_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Tunnel-Ereignis: Pfeiltasten, Enter und Escape, noch bevor das Feld sie frisst.
            if (!_bereit)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Down:
                case Key.Up:
                    if (LstVorschlaege.Items.Count == 0)
                    {
                        return;
                    }
                    // Moves one row and clamps at both ends. From no selection (-1), Down goes to
                    // row 0, and Up also clamps to 0.
                    int neu = LstVorschlaege.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                    LstVorschlaege.SelectedIndex = Math.Clamp(neu, 0, LstVorschlaege.Items.Count - 1);
                    LstVorschlaege.ScrollIntoView(LstVorschlaege.SelectedItem);
                    e.Handled = true;
                    break;

                case Key.Enter:
                    Uebernehmen();
                    e.Handled = true;
                    break;

                case Key.Escape:
                    // Escape first clears a non-empty field; only a second Escape on an empty
                    // field saves the position and hides the window.
                    if (TxtSuche.Text.Length > 0)
                    {
                        TxtSuche.Clear();
                    }
                    else
                    {
                        MerkeLage();
                        Hide();
                    }
                    e.Handled = true;
                    break;
            }
        }

        private void LstVorschlaege_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nichts zu tun: erst Enter oder Doppelklick öffnet den Eintrag.
        }

        private void UebernimmVorschlag(string wort)
        {
            // Setting Text raises TextChanged, which reruns the search with the suggested word;
            // the caret then moves to the end.
            TxtSuche.Text = wort;
            TxtSuche.CaretIndex = wort.Length;
            Tastaturfokus.Hol(this, TxtSuche);
        }

        private void LstVorschlaege_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_bereit)
            {
                return;
            }

            // Die Zeile unter der Maus, nicht der Eintrag, der schon markiert ist.
            DependencyObject hell = e.OriginalSource as DependencyObject;
            // Walks up the visual tree from the clicked element to its ListBoxItem; a click
            // outside any row ends at null and does nothing.
            while (hell != null && hell is not ListBoxItem)
            {
                hell = VisualTreeHelper.GetParent(hell);
            }

            ListBoxItem? reihe = hell as ListBoxItem;
            if (reihe?.DataContext is TrefferZeile ziehle)
            {
                // Ein Klick auf den Verbesserungsvorschlag übernimmt ihn ins Feld.
                if (ziehle.Vorschlagswort is { } wie)
                {
                    // Marked handled so the click ends here; clicks on entry rows pass through and
                    // leave opening to Enter or a double click.
                    UebernimmVorschlag(wie);
                    e.Handled = true;
                }
            }
        }

        private void LstVorschlaege_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_bereit)
            {
                // Acts like Enter on whatever row is currently selected.
                Uebernehmen();
            }
        }

        private void Uebernehmen()
        {
            if (LstVorschlaege.SelectedItem is not TrefferZeile zeile)
            {
                return;
            }

            // Suggestion rows carry Vorschlagswort, and they refill the field instead of calling
            // the open callback.
            if (zeile.Vorschlagswort is { } wort)
            {
                UebernimmVorschlag(wort);
                return;
            }

            try
            {
                // A failure in the callback is logged through the host instead of escaping the key
                // or mouse handler.
                _oeffnen(zeile.Eintrag);
            }
            catch (Exception ex)
            {
                _host?.LogError("[Omnia] Oeffnen aus der Leiste: " + ex.Message, ex);
            }
        }
    }

    /// <summary>Dem Feld die Taste geben, obwohl das Spiel gerade den Fokus hat.</summary>
    internal static class Tastaturfokus
    {
        /// <summary>
        /// Auf Wunsch verfolgbar: meldet, welches Fenster vor und nach dem
        /// Setzen den Fokus hat.
        /// </summary>
        public static Action<string>? Spur;

        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr pid);
        /// <summary>
        /// AttachThreadInput joins this thread's input state to another thread's, which lets
        /// SetForegroundWindow and SetFocus take effect while another process owns the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// Gibt dem Fenster die Tastatur — sofort, und nach 150 ms ein zweites Mal:
        /// erst wenn das Fenster wirklich angezeigt ist, packt es den Fokus.
        ///
        /// <c>Activate()</c> allein reicht nicht, wenn ein anderes Programm im
        /// Vordergrund steht.  Also außerdem <c>SetForegroundWindow</c>,
        /// <c>BringWindowToTop</c> und <c>SetFocus</c>.
        /// </summary>
        public static void Hol(Window? fenster, IInputElement? ziel)
        {
            if (fenster == null)
            {
                return;
            }

            Setze(fenster, ziel);

            // Ein zweiter Anlauf: direkt nach Show() lässt Windows den Fokus
            // häufig noch nicht ins Fenster.
            DispatcherTimer timer = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            // The timer fires once: it stops on its first tick and refocuses only if the window is
            // still visible, so a window hidden within 150 ms is left alone.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (fenster.IsVisible)
                {
                    Setze(fenster, ziel);
                }
            };
            timer.Start();
        }

        private static void Setze(Window fenster, IInputElement? ziel)
        {
            // Any error during the attempt is swallowed, and the delayed second attempt from Hol
            // still runs.
            try
            {
                // votige is kept only for the trace line.
                IntPtr votige = GetFocus();
                fenster.Activate();
                IntPtr griff = new System.Windows.Interop.WindowInteropHelper(fenster).Handle;
                // A zero handle means no native window exists yet; then only the WPF focus calls
                // below run.
                if (griff != IntPtr.Zero)
                {
                    IntPtr vordergrund = GetForegroundWindow();
                    // inhaber is the thread owning the foreground window, or 0 when there is none.
                    uint inhaber = vordergrund == IntPtr.Zero ? 0 : GetWindowThreadProcessId(vordergrund, IntPtr.Zero);
                    uint eigen = GetCurrentThreadId();
                    // Attaches only when another thread owns the foreground. If the foreground
                    // already belongs to this thread, or attaching fails, zusammen stays false and
                    // no detach follows.
                    bool zusammen = inhaber != 0 && inhaber != eigen && AttachThreadInput(eigen, inhaber, true);
                    try
                    {
                        SetForegroundWindow(griff);
                        BringWindowToTop(griff);
                        SetFocus(griff);
                    }
                    finally
                    {
                        // Nicht ohne Not verkleben — sonst leiden die Tasten des Spiels.
                        if (zusammen)
                        {
                            AttachThreadInput(eigen, inhaber, false);
                        }
                    }
                }

                // Erst <i>nachdem</i> das Fenster den Fokus hat, das Feld.
                if (ziel != null)
                {
                    // Keyboard.Focus sets keyboard focus, and UIElement.Focus also makes the
                    // element the logical focus in its scope.
                    Keyboard.Focus(ziel);
                    (ziel as UIElement)?.Focus();
                }

                Spur?.Invoke($"Setze: vorher={votige} nachher={GetFocus()} " +
                    $"vg={GetForegroundWindow()} eigen={new System.Windows.Interop.WindowInteropHelper(fenster).Handle}");
            }
            catch
            {
            }
        }
    }

    /// <summary>Eine Zeile der Vorschlagsliste.</summary>
    public sealed class TrefferZeile
    {
        public OmniaEintrag Eintrag { get; }
        public string Name => Eintrag.Name;
        public string TypText { get; }

        /// <summary>Das Wort der Zeile, als Vorschlag — oder null, wenn es der Eintrag selbst ist.</summary>
        public string? Vorschlagswort { get; }

        public Brush TypVorn { get; }
        public Brush TypHinten { get; }
        public Brush TypRand { get; }

        /// <summary>
        /// Die drei Ebenen des Kategoriesymbols: Grundform, Detail und Tiefe,
        /// übereinander gezeichnet.
        /// </summary>
        public Geometry Symbol { get; }
        public Geometry SymbolDetail { get; }
        public Geometry SymbolTief { get; }

        /// <summary>Die Kategoriefarbe in halber Deckkraft, für die Detailebene.</summary>
        public Brush TypHalb { get; }

        /// <summary>
        /// Eine Zeile mit einem Verbesserungsvorschlag statt eines Eintrags.
        /// </summary>
        public TrefferZeile(string wort)
            : this(new OmniaEintrag { Id = 0, Typ = "vorschlag", Name = "Did you mean \"" + wort + "\"?" })
        {
            // The suggestion row reuses the entry constructor with a placeholder entry: id 0, type
            // "vorschlag", and the "Did you mean" text as its Name, so the template binds it like
            // any other row.
            Vorschlagswort = wort;
        }

        public TrefferZeile(OmniaEintrag eintrag)
        {
            Eintrag = eintrag;

            // The type string is mapped to display text, a colour string and a symbol shape, which
            // the lines below use.
            KategorieStil art = Kategorie.Zu(eintrag.Typ);
            TypText = art.Anzeige;

            Color farbe = Farbe(art.Farbe);
            TypVorn = Pinsel(farbe);
            // One colour yields four brushes by alpha: full for the base symbol, 36 of 255 for the
            // badge background, 102 for the border and depth layer, and 136 for the detail layer.
            // For example, #FF8040 gives the background #24FF8040.
            TypHinten = Pinsel(Color.FromArgb(36, farbe.R, farbe.G, farbe.B));
            TypRand = Pinsel(Color.FromArgb(102, farbe.R, farbe.G, farbe.B));
            TypHalb = Pinsel(Color.FromArgb(136, farbe.R, farbe.G, farbe.B));

            Symbol = Geometrie(art.Form, Ebene.Grund);
            SymbolDetail = Geometrie(art.Form, Ebene.Detail);
            SymbolTief = Geometrie(art.Form, Ebene.Tief);
        }

        /// <summary>
        /// Entries show their type in parentheses, while suggestion rows show only their text.
        /// </summary>
        public override string ToString() => Vorschlagswort == null ? Name + " (" + TypText + ")" : Name;

        /// <summary>
        /// Shared by all rows: each colour yields one frozen brush, and each shape and layer one
        /// geometry, so a long list creates only a few objects.
        /// </summary>
        private static readonly Dictionary<Color, Brush> PinselSpeicher = new Dictionary<Color, Brush>();
        private static readonly Dictionary<(Symbolform, Ebene), Geometry> FormSpeicher = new Dictionary<(Symbolform, Ebene), Geometry>();

        private enum Ebene { Grund, Detail, Tief }

        private static Brush Pinsel(Color c)
        {
            if (PinselSpeicher.TryGetValue(c, out Brush? vorhanden))
            {
                return vorhanden;
            }
            var pinsel = new SolidColorBrush(c);
            // Freezing makes the shared brush read-only and usable from any thread.
            pinsel.Freeze();
            PinselSpeicher[c] = pinsel;
            return pinsel;
        }

        private static Geometry Geometrie(Symbolform f, Ebene ebene)
        {
            if (FormSpeicher.TryGetValue((f, ebene), out Geometry? vorhanden))
            {
                return vorhanden;
            }
            // The base layer takes the default branch.
            string pfad = ebene switch
            {
                Ebene.Detail => Kategorie.PfadDetail(f),
                Ebene.Tief => Kategorie.PfadTief(f),
                _ => Kategorie.PfadGrund(f),
            };
            Geometry g;
            // An empty path gives an empty geometry, so that layer draws nothing; an unparsable
            // path becomes a circle of radius 6 centered in the 16-unit box.
            if (string.IsNullOrWhiteSpace(pfad))
            {
                g = Geometry.Empty;
            }
            else
            {
                try { g = Geometry.Parse(pfad); }
                catch { g = new EllipseGeometry(new Point(8, 8), 6, 6); }
            }
            // Freezing is skipped where the geometry does not allow it; the geometry is cached
            // either way.
            if (g.CanFreeze)
            {
                g.Freeze();
            }
            FormSpeicher[(f, ebene)] = g;
            return g;
        }

        private static Color Farbe(string hex)
        {
            // An invalid colour string falls back to light grey instead of failing the row.
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch { return Colors.LightGray; }
        }
    }
}
