/*
 * Merges the host's shared Nyx resource dictionary into a window's resources. When the host offers
 * none, a locally built dictionary of colour brushes is merged instead. Errors are logged, never
 * thrown to the caller.
 */
using System;
using System.Windows;
using SCOverlay.API;

namespace SCOverlayNyx;

internal static class NyxBridge
{
    public static void Apply(Window window, IAddonHost host)
    {
        try
        {
            if (window == null) return;

            if (host?.Nyx?.SharedResourceDictionary is ResourceDictionary nyx)
            {
                // The Contains check stops repeated Apply calls from merging the shared dictionary
                // twice. Index 0 gives it the lowest precedence, because later merged dictionaries
                // win in WPF.
                if (!window.Resources.MergedDictionaries.Contains(nyx))
                    window.Resources.MergedDictionaries.Insert(0, nyx);
                return;
            }

            // A new fallback dictionary is inserted on every call, without a duplicate check.
            window.Resources.MergedDictionaries.Insert(0, Rueckfall());
        }
        catch (Exception ex)
        {
            try { host?.LogError($"[Omnia] Nyx konnte nicht gemergt werden: {ex.Message}", null); } catch { }
        }
    }

    private static ResourceDictionary Rueckfall()
    {
        var d = new ResourceDictionary();
        // Parses an ARGB hex string into a solid brush and stores it under the given key.
        void F(string k, string hex) => d[k] = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        F("Bg", "#EE0A1626");
        F("Panel", "#FF101D30");
        F("PanelSoft", "#FF16263D");
        F("Accent", "#FF1FD9C4");
        F("AccentDim", "#FF158C80");
        F("Text", "#FFE6ECF2");
        F("TextDim", "#FF8FA3B8");
        F("Pos", "#FF35D67A");
        F("Neg", "#FFFF5A4E");
        F("Btn", "#FF16263D");
        return d;
    }
}
