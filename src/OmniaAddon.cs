/*
 * Provides an addon that opens a main search window and a floating quick search bar over one
 * shared data object, through two hotkeys and a main menu button. Initialize loads the stored
 * snapshot from disk and then starts a background reconciliation. That reconciliation looks up the
 * game's global.ini and refreshes whichever windows are open. Both windows are created lazily,
 * once each. Their Closing is cancelled until Shutdown sets _beendet, so hiding and showing reuse
 * the same instances. The Modus setting, together with overlay visibility changes, decides when
 * the bar is shown or hidden.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SCOverlay.API;
using Omnia.Services;
using Omnia.UI;


namespace Omnia
{
    [Addon]
    public class OmniaAddon : IAddon
    {
        private const string SchluesselModus = "Omnia_Modus";
        private const string SchluesselIni = "Omnia_GlobalIni";
        private const string SchluesselBasis = "Omnia_Basis";

        private const string HotkeyId = "omnia_toggle";
        private const string HotkeyStandard = "Ctrl+Shift+L";
        private const string HotkeyLeisteId = "omnia_leiste";
        private const string HotkeyLeisteStandard = "Shift+F5";
        private IAddonHost _host;
        private OmniaDaten _daten;
        private OmniaWindow _fenster;
        private SuchleisteWindow _leiste;
        private OmniaBilder _bilder;
        private CancellationTokenSource _abgleich;
        private bool _overlaySichtbar;
        private bool _beendet;

        public string Name => "OMNIA Knowledge Base";
        public string Author => "CalleZa";
        public string Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.1.0.0";
        public string Kurzbeschreibung => "Search everything the game knows";

        public void Initialize(IAddonHost host)
        {
            _host = host;
            // Each log delegate swallows exceptions from the host's logger, so logging failures
            // never reach the data or image code. The stored base setting defaults to an empty
            // string.
            _daten = new OmniaDaten(s => { try { host.LogInfo(s); } catch { } }, host.GetSetting(SchluesselBasis, ""));
            _bilder = new OmniaBilder(s => { try { host.LogInfo(s); } catch { } });
            // Loads synchronously before the background reconciliation starts, so the Zustand
            // logged below already reflects the disk snapshot; null is logged as "no snapshot
            // yet".
            _daten.LadeVonPlatte();

            host.RegisterHotkey(Umschalten, HotkeyId, HotkeyStandard, "Open and close the Omnia window");
            host.RegisterHotkey(LeisteUmschalten, HotkeyLeisteId, HotkeyLeisteStandard, "Omnia quick search");
            
            _abgleich = new CancellationTokenSource();
            // The task is deliberately not awaited; GleicheAbAsync catches its own exceptions, so
            // none go unobserved.
            _ = GleicheAbAsync(_abgleich.Token);
            host.LogInfo($"[Omnia] gestartet. {_daten.Zustand ?? "no snapshot yet"}");
        }

        private async Task GleicheAbAsync(CancellationToken ab)
        {
            if (_daten == null) return;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the window refreshes at
                // the end run on the same thread WPF windows need.
                await _daten.GleicheAbAsync(ab).ConfigureAwait(true);
                // locate ini path: own memory, then via core property host.Spiel.
                var pfad = _host?.GetSetting(SchluesselIni, "") ?? "";
                if (string.IsNullOrWhiteSpace(pfad))
                    pfad = ErmittleIniVomCore() ?? "";
                // A missing path is passed as null. The token only prevents the work from
                // starting; it does not interrupt ErgaenzeAusSpiel once running.
                await Task.Run(() => _daten.ErgaenzeAusSpiel(string.IsNullOrWhiteSpace(pfad) ? null : pfad), ab)
                          .ConfigureAwait(true);
                _fenster?.Aktualisiere();
                _leiste?.Aktualisiere();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _host?.LogError($"[Omnia] Abgleich: {ex.Message}", null); }
        }

        private string ErmittleIniVomCore()
        {
            try
            {
                // IMPORTANT: Core must not know host.Spiel as a *type*, otherwise
                // assembly verification may reject the load. MethodImpl keeps type resolution deferred.
                var p = HoleIniVomCore();
                if (!string.IsNullOrWhiteSpace(p)) _host?.LogInfo($"[Omnia] global.ini vom Core: {p}");
                return p;
            }
            catch (Exception ex)
            {
                // Any failure, including the host type failing to load, yields null, so the
                // reconciliation falls back to ErgaenzeAusSpiel(null).
                _host?.LogInfo($"[Omnia] Core kennt host.Spiel noch nicht ({ex.GetType().Name}), suche selbst.");
                return null;
            }
        }

        /// <summary>
        /// NoInlining keeps the access to host.Spiel in its own method, so that type is resolved
        /// only when this method is compiled, which happens inside the caller's try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string HoleIniVomCore()
        {
            var spiel = _host?.Spiel;          // type ISpielPfade only loads here
            // An unknown game location returns null rather than a possibly stale GlobalIni.
            if (spiel == null || !spiel.Bekannt) return null;
            return spiel.GlobalIni;
        }

    // Main menu button
        public IEnumerable<AddonButton> GetMainMenuButtons()
        {
            yield return new AddonButton("omnia_open", () => "Omnia", Umschalten, "scan");
        }


        // --- Settings ----------------------------------------------------------
        // MitOverlay: quick search shown with the overlay, hidden when the overlay closes
        // Immer: always visible (quick search floats on top)
        // Aus: only on demand via hotkey or menu
        public string Modus
        {
            get => _host?.GetSetting(SchluesselModus, "MitOverlay") ?? "MitOverlay";
            // Applies the new mode at once with modusGewechselt true, so switching to "Aus" hides
            // both windows immediately.
            set { _host?.SetSetting(SchluesselModus, value); AufModusReagieren(true); }
        }
        public string ModusText => Modus switch
        {
            "Aus"  => "on demand only",
            "Immer" => "always visible",
            _ => "with overlay",
        };
        public void ModusWeiter()
        {
            // Cycles MitOverlay → Immer → Aus → MitOverlay; any unrecognised stored value restarts
            // at MitOverlay.
            Modus = Modus switch { "MitOverlay" => "Immer", "Immer" => "Aus", _ => "MitOverlay" };
        }

        public IEnumerable<AddonControl> GetSettingsControls()
    => Array.Empty<AddonControl>();

public void OnOverlayVisibilityChanged(bool isVisible)
        {
            _overlaySichtbar = isVisible;
            AufModusReagieren();
        }

        /// <summary>
        /// In "Aus" mode, windows are hidden only on an actual mode change, so overlay toggles
        /// leave windows opened by hotkey alone. In the default mode, hiding the overlay hides both
        /// windows.
        /// </summary>
        private void AufModusReagieren(bool modusGewechselt = false)
        {
            switch (Modus)
            {
                case "Immer":
                    LeisteZeigen();                 
                    break;
                case "Aus":
                    if (modusGewechselt) { LeisteVerbergen(); FensterVerbergen(); }
                    break;
                default:                             // MitOverlay
                    if (_overlaySichtbar) LeisteZeigen();
                    else { LeisteVerbergen(); FensterVerbergen(); }
                    break;
            }
        }

        private void LeisteVerbergen()
        {
            // MerkeLage runs before Hide so the position is saved while the window is still
            // visible.
            if (_leiste != null && _leiste.IsVisible) { _leiste.MerkeLage(); _leiste.Hide(); }
        }
        private void FensterVerbergen()
        {
            if (_fenster != null && _fenster.IsVisible) { _fenster.MerkeLage(); _fenster.Hide(); }
        }


        private void Umschalten()
        {
            if (_fenster != null && _fenster.IsVisible)
                _fenster.Hide();        // hiding only, window stays
            else
                Zeigen();
        }

        private void LeisteUmschalten()
        {
            // A visible bar is hidden and its position saved; otherwise it is created or shown.
            if (_leiste != null && _leiste.IsVisible) { _leiste.MerkeLage(); _leiste.Hide(); return; }
            LeisteZeigen();
        }

        private void LeisteZeigen()
        {
            // Does nothing before Initialize has run.
            if (_host == null || _daten == null) return;
            try
            {
                if (_leiste == null)
                {
                    // open main window on the chosen entry
                    _leiste = new SuchleisteWindow(_host, _daten, eintrag => AusLeisteOeffnen(eintrag));
                    // Closing is cancelled so the same bar instance survives and is simply hidden
                    // and shown again, until Shutdown closes it.
                    _leiste.Closing += (s, e) => { e.Cancel = !_beendet; _leiste?.MerkeLage(); _leiste?.Hide(); };
                }
                // Activate after Show brings an already open bar to the front and gives it focus.
                _leiste.Show();
                _leiste.Activate();
            }
            catch (Exception ex) { _host.LogError($"[Omnia] Schnellsuche: {ex.Message}", ex); }
        }

        private void AusLeisteOeffnen(Omnia.Core.OmniaEintrag eintrag)
        {
            // open main window on the entry, then hide quick search
            Zeigen();
            // Zeigen creates the window if needed; the null check covers a Zeigen that failed and
            // only logged.
            _fenster?.ZeigeEintrag(eintrag);
            _leiste?.MerkeLage();
            _leiste?.Hide();
        }

        private void Zeigen()
        {
            if (_host == null || _daten == null) return;
            try
            {
                if (_fenster == null)
                {
                    // Receives the addon itself and the shared image loader alongside the host and
                    // data.
                    _fenster = new OmniaWindow(_host, _daten, this, _bilder);
                    // Cancelling Close keeps the single window instance reusable, and its position
                    // is saved before hiding. Only Shutdown lets it close.
                    _fenster.Closing += (s, e) => { e.Cancel = !_beendet; _fenster?.MerkeLage(); _fenster?.Hide(); };
                    // remember position whenever the window gets hidden
                    _fenster.IsVisibleChanged += (s, e) => { if (e.NewValue is bool b && !b) _fenster?.MerkeLage(); };
                }
                _fenster.Show();
                _fenster.Activate();
            }
            catch (Exception ex) { _host.LogError($"[Omnia] Fenster: {ex.Message}", ex); }
        }

        /// <summary>
        /// Nothing is drawn here, because the UI is a separate WPF window.
        /// </summary>
        public void Draw(System.Drawing.Graphics g, System.Drawing.Rectangle bounds)
        {
            // WPF window, overlay stays untouched
        }

        public IDictionary<string, (string en, string de)> GetLocalizations() =>
            new Dictionary<string, (string, string)>
            {
                // Each tuple holds the English text first and the German text second.
                ["omnia.title"] = ("Omnia Knowledge Base", "OMNIA Knowledge Base"),
                ["omnia.search"] = ("Search", "Search"),
                ["omnia.window"] = ("Search window", "Suchfenster"),
            };

        public void Shutdown()
        {
            // Each step has its own try, so one failure does not skip the remaining cleanup.
            try { _abgleich?.Cancel(); } catch { }
            try { _bilder?.Dispose(); } catch { }
            // Must be set before the Close calls, otherwise the Closing handlers would cancel them
            // and only hide the windows.
            _beendet = true;
            try { _fenster?.Close(); } catch { }
            try { _leiste?.Close(); } catch { }
            _host?.LogInfo("[Omnia] beendet.");
        }
    }
}
