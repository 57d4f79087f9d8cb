// Stand-in for the host program's API (namespace SCOverlay.API): only the types and members that
// the add-on and the stand-in host call, with no behaviour of their own. The real host program
// ships its own API assembly; this one lets the add-on build and start without it.
using System.Drawing;

namespace SCOverlay.API;

/// <summary>Marks the class that the host program creates as the add-on's entry point.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AddonAttribute : Attribute
{
}

/// <summary>What a host program calls on an add-on.</summary>
public interface IAddon
{
    string Name { get; }
    string Author { get; }
    string Version { get; }
    void Initialize(IAddonHost host);
    IEnumerable<AddonButton> GetMainMenuButtons();
    IEnumerable<AddonControl> GetSettingsControls();
    void OnOverlayVisibilityChanged(bool isVisible);
    void Draw(Graphics g, Rectangle bounds);
    IDictionary<string, (string en, string de)> GetLocalizations();
    void Shutdown();
}

/// <summary>What the host program offers an add-on.</summary>
public interface IAddonHost
{
    void LogInfo(string message);
    void LogError(string message, Exception? exception);
    string GetSetting(string key, string standard);
    void SetSetting(string key, string value);
    void RegisterHotkey(Action action, string id, string standardKeys, string description);
    /// <summary>Where the game is installed; null where the host does not know it.</summary>
    ISpielPfade? Spiel { get; }
    /// <summary>The host's shared look; null where the host has none.</summary>
    INyx? Nyx { get; }
}

/// <summary>The game's files as the host program knows them.</summary>
public interface ISpielPfade
{
    bool Bekannt { get; }
    string? GlobalIni { get; }
}

/// <summary>The host program's shared look.</summary>
public interface INyx
{
    /// <summary>A WPF ResourceDictionary where the host has one.</summary>
    object? SharedResourceDictionary { get; }
}

/// <summary>A button in the host program's main menu.</summary>
public sealed class AddonButton
{
    public AddonButton(string id, Func<string> label, Action onClick, string icon)
    {
        Id = id;
        Label = label;
        OnClick = onClick;
        Icon = icon;
    }

    public string Id { get; }
    public Func<string> Label { get; }
    public Action OnClick { get; }
    public string Icon { get; }
}

/// <summary>A control on the host program's settings page.</summary>
public class AddonControl
{
}
