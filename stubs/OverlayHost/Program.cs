// Stand-in for the host program that loads the add-on. It does the host's part and no more: it
// finds the [Addon] class in Omnia.dll, creates it, hands it an IAddonHost (log, settings from
// key=value arguments, hotkeys as buttons, the sample global.ini beside it as the game's file, no
// shared look), shows its menu buttons, reports overlay visibility, paints through Draw and shuts
// it down on close. Start (Windows only): dotnet run --project stubs/OverlayHost -- Omnia_Basis=http://127.0.0.1:5080/api/omnia/
using System.Reflection;
using SCOverlay.API;

namespace OverlayHost;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var einstellungen = args.Select(a => a.Split('=', 2)).Where(t => t.Length == 2)
                                 .ToDictionary(t => t[0], t => t[1]);
        Application.EnableVisualStyles();
        Application.Run(new HostFenster(einstellungen));
    }
}

internal sealed class HostFenster : Form, IAddonHost, ISpielPfade
{
    private readonly Dictionary<string, string> _einstellungen;
    private readonly FlowLayoutPanel _knoepfe = new() { Dock = DockStyle.Top, AutoSize = true };
    private readonly ListBox _log = new() { Dock = DockStyle.Fill };
    private readonly Panel _zeichenflaeche = new() { Dock = DockStyle.Bottom, Height = 60 };
    private IAddon? _addon;

    public HostFenster(Dictionary<string, string> einstellungen)
    {
        _einstellungen = einstellungen;
        Width = 760;
        Height = 480;
        Controls.Add(_log);
        Controls.Add(_zeichenflaeche);
        Controls.Add(_knoepfe);
        _zeichenflaeche.Paint += (_, e) => _addon?.Draw(e.Graphics, _zeichenflaeche.ClientRectangle);
        FormClosed += (_, _) => _addon?.Shutdown();
    }

    // The form exists here, so the add-on's awaits resume on this thread's synchronization context.
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var omnia = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Omnia.dll"));
        var typ = omnia.GetTypes().First(t => t.GetCustomAttribute<AddonAttribute>() != null);
        _addon = (IAddon)Activator.CreateInstance(typ)!;
        _addon.Initialize(this);
        Text = $"{_addon.Name} {_addon.Version}";
        foreach (var knopf in _addon.GetMainMenuButtons())
            Knopf(knopf.Label(), knopf.OnClick);
        var sichtbar = new CheckBox { Text = "Overlay visible", AutoSize = true };
        sichtbar.CheckedChanged += (_, _) => _addon.OnOverlayVisibilityChanged(sichtbar.Checked);
        _knoepfe.Controls.Add(sichtbar);
        _zeichenflaeche.Invalidate();
    }

    private void Knopf(string text, Action aktion)
    {
        var knopf = new Button { Text = text, AutoSize = true };
        knopf.Click += (_, _) => aktion();
        _knoepfe.Controls.Add(knopf);
    }

    private void Schreibe(string zeile)
    {
        Console.WriteLine(zeile);
        if (IsHandleCreated) BeginInvoke(() => _log.Items.Add(zeile));
    }

    public void LogInfo(string message) => Schreibe(message);
    public void LogError(string message, Exception? exception) => Schreibe("ERROR " + message + (exception == null ? "" : " " + exception));
    public string GetSetting(string key, string standard) => _einstellungen.TryGetValue(key, out var wert) ? wert : standard;
    public void SetSetting(string key, string value) => _einstellungen[key] = value;
    public void RegisterHotkey(Action action, string id, string standardKeys, string description) =>
        Knopf($"{standardKeys}: {description}", action);

    public ISpielPfade? Spiel => this;
    public INyx? Nyx => null;
    public string? GlobalIni => Path.Combine(AppContext.BaseDirectory, "global.ini");
    public bool Bekannt => File.Exists(GlobalIni);
}
