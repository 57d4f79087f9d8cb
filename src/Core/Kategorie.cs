/*
 * Maps an entry's type string to a display style (English label, colour string, symbol shape) and
 * maps each shape to up to three path strings that are drawn as base, detail and depth layers.
 * Lookup is case-insensitive against one static table built once and shared by every caller, and
 * null or unknown types fall back to a single default style. A caller resolves a style with Zu and
 * then passes its Form to PfadGrund, PfadDetail and PfadTief; an empty string from the last two
 * means that layer has nothing to draw.
 */
namespace Omnia.Core;

/// <summary>
/// Gestaltung je Kategorie - Form und Farbe.
/// </summary>
public sealed class KategorieStil
{
    /// <summary>
    /// Text shown to the user; the table fills it with English words while the keys stay in the
    /// internal type spelling.
    /// </summary>
    public string Anzeige { get; init; } = "";
    /// <summary>
    /// Same colour string as the default style and the "mond" entry, so a style built without a
    /// colour looks like an unknown entry.
    /// </summary>
    public string Farbe { get; init; } = "#FFB9C6D6";
    /// <summary>
    /// Planet matches the default style's shape, so an instance created without a Form draws like
    /// an unknown type.
    /// </summary>
    public Symbolform Form { get; init; } = Symbolform.Planet;
}

/// <summary>
/// Stateless apart from the two read-only styles below, so it can be called from any thread without
/// setup.
/// </summary>
public static class Kategorie
{
    /// <summary>
    /// OrdinalIgnoreCase makes "Station", "station" and "STATION" hit the same entry. Entries use
    /// indexer syntax, so a repeated key would silently replace the earlier one instead of
    /// throwing. Two keys, "kategorie" and "raffinerie", share Symbolform.Ebenen, so a shape alone
    /// does not identify the type.
    /// </summary>
    private static readonly Dictionary<string, KategorieStil> Karte =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["system"]          = new KategorieStil { Anzeige = "System",        Farbe = "#FFFFC861", Form = Symbolform.Sonne },
            ["planet"]          = new KategorieStil { Anzeige = "Planet",        Farbe = "#FF58C6F0", Form = Symbolform.Planet },
            ["mond"]            = new KategorieStil { Anzeige = "Moon",          Farbe = "#FFB9C6D6", Form = Symbolform.Mond },
            ["orbit"]           = new KategorieStil { Anzeige = "Orbit",         Farbe = "#FFA78BFA", Form = Symbolform.Umlaufbahn },
            ["station"]         = new KategorieStil { Anzeige = "Station",       Farbe = "#FF7BA7FF", Form = Symbolform.Station },
            ["stadt"]           = new KategorieStil { Anzeige = "City",          Farbe = "#FFF58FC4", Form = Symbolform.Stadt },
            ["aussenposten"]    = new KategorieStil { Anzeige = "Outpost",       Farbe = "#FFFFA45C", Form = Symbolform.Aussenposten },
            ["ort"]             = new KategorieStil { Anzeige = "Location",      Farbe = "#FF9FB4C7", Form = Symbolform.Ortsnadel },
            ["terminal"]        = new KategorieStil { Anzeige = "Terminal",      Farbe = "#FF5BD98A", Form = Symbolform.Terminal },
            ["schiff"]          = new KategorieStil { Anzeige = "Ship",          Farbe = "#FF6FD3FF", Form = Symbolform.Schiff },
            ["gegenstand"]      = new KategorieStil { Anzeige = "Item",          Farbe = "#FFC9B6FF", Form = Symbolform.Kiste },
            ["ware"]            = new KategorieStil { Anzeige = "Commodity",     Farbe = "#FFFFB86B", Form = Symbolform.Ware },
            ["hersteller"]      = new KategorieStil { Anzeige = "Manufacturer",  Farbe = "#FF8FE3C9", Form = Symbolform.Werk },
            ["fraktion"]        = new KategorieStil { Anzeige = "Faction",       Farbe = "#FFFF8A8A", Form = Symbolform.Wimpel },
            ["zustaendigkeit"]  = new KategorieStil { Anzeige = "Jurisdiction",  Farbe = "#FFD6C27A", Form = Symbolform.Schild },
            ["kategorie"]       = new KategorieStil { Anzeige = "Category",      Farbe = "#FF9AA7B8", Form = Symbolform.Ebenen },
            ["mission"]         = new KategorieStil { Anzeige = "Mission",       Farbe = "#FFFFD166", Form = Symbolform.Auftrag },
            ["kleidung"]        = new KategorieStil { Anzeige = "Clothing",      Farbe = "#FFC5CFD9", Form = Symbolform.Kleidung },
            ["bauplan"]         = new KategorieStil { Anzeige = "Blueprint",     Farbe = "#FF7FD4FF", Form = Symbolform.Bauplan },
            ["raffinerie"]      = new KategorieStil { Anzeige = "Refinery",      Farbe = "#FFB8D96B", Form = Symbolform.Ebenen },
            ["werkzeug"]        = new KategorieStil { Anzeige = "Tool",          Farbe = "#FF6FE0D0", Form = Symbolform.Werkzeug },
            ["vorschlag"]       = new KategorieStil { Anzeige = "Suggestion",    Farbe = "#FF7FE3A8", Form = Symbolform.Lupe },
        };

    /// <summary>
    /// Returned by Zu for null or unlisted types and used by Anzeige for blank input; it is one
    /// shared instance, and its init-only properties keep callers from changing it.
    /// </summary>
    private static readonly KategorieStil Standard = new() { Anzeige = "Entry", Farbe = "#FFB9C6D6", Form = Symbolform.Planet };

    /// <summary>
    /// The null test comes first because Dictionary.TryGetValue throws on a null key. Example:
    /// Zu("PLANET") returns the "planet" style, Zu("foo") and Zu(null) return the default with
    /// label "Entry". The same object is handed out on every call.
    /// </summary>
    public static KategorieStil Zu(string? typ)
        => typ is not null && Karte.TryGetValue(typ, out var s) ? s : Standard;

    /// <summary>
    /// Alle bekannten Typen aus der Stiltabelle selbst.
    /// </summary>
    public static IReadOnlyCollection<string> Bekannte => Karte.Keys;

    /// <summary>
    /// Unlike Zu, an unknown but non-blank type is echoed back rather than replaced by "Entry".
    /// Example: Anzeige("mond") gives "Moon", Anzeige("Xyz") gives "Xyz", Anzeige("  ") gives
    /// "Entry".
    /// </summary>
    public static string Anzeige(string typ)
    {
        // IsNullOrWhiteSpace also covers a null passed in despite the non-nullable parameter, so
        // the dictionary lookup below never sees null.
        if (string.IsNullOrWhiteSpace(typ)) return Standard.Anzeige;
        return Karte.TryGetValue(typ, out var s) ? s.Anzeige : typ;
    }

    /// <summary>
    /// Base layer: every listed shape has a non-empty path, and the discard arm gives a fallback
    /// for any Symbolform value not listed, for example one cast from an integer. Arcs that end
    /// 0.01 short of their start point draw a nearly full circle, because path syntax draws nothing
    /// for an arc whose end equals its start.
    /// </summary>
    public static string PfadGrund(Symbolform f) => f switch
    {
        Symbolform.Sonne           => "M8,5.6 A2.4,2.4 0 1 1 7.99,5.6 Z M14.4,4.6 A1.3,1.3 0 1 1 14.39,4.6 Z M1.7,9.0 A1.1,1.1 0 1 1 1.69,9.0 Z M7.2,4.4 A1.0,1.0 0 1 1 7.19,4.4 Z",
        Symbolform.Planet          => "M4.3,5.4 C5.5,3.9 7.4,3.5 8.6,4.6 C9.4,5.3 8.7,6.3 7.5,6.6 C6.3,6.8 5.1,6.8 4.3,5.4 Z M10.1,7.3 C11.5,7.0 12.6,8.0 12.0,9.3 C11.4,10.4 10.0,10.3 9.6,9.3 C9.3,8.5 9.3,7.5 10.1,7.3 Z M4.9,9.6 C6.1,9.2 7.3,9.8 7.1,10.8 C6.9,11.8 5.5,12.2 4.7,11.4 C4.1,10.8 4.2,9.9 4.9,9.6 Z M8.9,12.1 A0.8,0.8 0 1 1 8.89,12.1 Z",
        Symbolform.Mond            => "M8.6,1 A7,7 0 1 0 8.6,15 A8.4,8.4 0 0 1 8.6,1 Z",
        Symbolform.Umlaufbahn      => "M8,6.2 A1.8,1.8 0 1 1 7.99,6.2 Z M13.7,6.0 A2.0,2.0 0 1 1 13.69,6.0 Z",
        Symbolform.Station         => "M8,3.2 L11.6,5.4 V10.6 L8,12.8 L4.4,10.6 V5.4 Z",
        Symbolform.Stadt           => "M1.4,7.6 H5.4 V14.4 H1.4 Z M6.4,4.4 H10 V14.4 H6.4 Z M11,9 H14.6 V14.4 H11 Z",
        Symbolform.Aussenposten    => "M2.6,11.4 A5.4,5.4 0 0 1 13.4,11.4 Z M1.6,12.2 H14.4 V14 H1.6 Z",
        Symbolform.Ortsnadel       => "M8,1 A5,5 0 0 1 13,6 C13,9.6 8,15 8,15 C8,15 3,9.6 3,6 A5,5 0 0 1 8,1 Z M8,4 A2,2 0 1 0 8.01,4 Z",
        Symbolform.Terminal        => "M1.6,2.6 H14.4 V11 H1.6 Z M1.6,4.4 H14.4 V9.2 H1.6 Z M7,11 H9 V13 H7 Z M4.6,13 H11.4 V14.6 H4.6 Z",
        Symbolform.Schiff          => "M15.6,8 L11.2,6.75 L4.8,6.45 L2.3,7.05 V8.95 L4.8,9.55 L11.2,9.25 Z",
        Symbolform.Kiste           => "M8,1.5 L14.7,5.3 L8,9.1 L1.3,5.3 Z",
        Symbolform.Ware            => "M2,4.6 H14 V13.6 H2 Z M2,4.6 H14 V6.4 H2 Z",
        Symbolform.Werk            => "M2,7.6 L7,10.2 V7.6 L12,10.2 V14.4 H2 Z M9.9,3.2 H11.7 V10.6 H9.9 Z",
        Symbolform.Wimpel          => "M4.6,1.6 H14.6 L11.6,5.2 L14.6,8.8 H4.6 Z",
        Symbolform.Schild          => "M8,1 L14,3.4 V8 C14,11.6 11.2,14 8,15.2 C4.8,14 2,11.6 2,8 V3.4 Z",
        Symbolform.Ebenen          => "M8,1.4 L14.6,5 L8,8.6 L1.4,5 Z",
        Symbolform.Auftrag         => "M8,5.4 L10.6,8 L8,10.6 L5.4,8 Z",
        Symbolform.Kleidung        => "M3.4,3.6 C5.2,2.3 10.8,2.3 12.6,3.6 L13.0,7.0 C13.0,10.4 11.4,13.0 8,14.9 C4.6,13.0 3.0,10.4 3.0,7.0 Z M8,2.0 C6.7,2.0 6.0,2.7 6.0,3.5 C6.0,4.1 6.9,4.4 8,4.4 C9.1,4.4 10.0,4.1 10.0,3.5 C10.0,2.7 9.3,2.0 8,2.0 Z M4.2,9.0 L8,6.3 L11.8,9.0 L11.6,10.0 L8,7.4 L4.4,10.0 Z M4.3,10.8 C6.1,11.4 9.9,11.4 11.7,10.8 L11.5,11.6 C9.8,12.2 6.2,12.2 4.5,11.6 Z M5.4,12.5 C6.6,13.0 9.4,13.0 10.6,12.5 L10.3,13.3 C9.2,13.7 6.8,13.7 5.7,13.3 Z",
        Symbolform.Lupe            => "M6.6,2.0 A4.6,4.6 0 1 1 6.59,2.0 Z M6.6,3.8 A2.8,2.8 0 1 1 6.59,3.8 Z",
        Symbolform.Werkzeug        => "M2.92,3.96 L7.08,0.84 L9.60,4.20 L5.44,7.32 Z M4.00,3.15 L6.00,1.65 L7.24,3.72 L5.64,4.92 Z",
        Symbolform.Bauplan         => "M10.4,1.2 L13.6,4.4 H10.4 Z M4.4,6.6 H11.6 V7.7 H4.4 Z M4.4,9.1 H11.6 V10.2 H4.4 Z M4.4,11.6 H9.0 V12.7 H4.4 Z",
        _                          => "M8,1.6 A5.2,5.2 0 1 1 7.99,1.6 Z",
    };

    /// <summary>
    /// Detail layer drawn over the base; Ortsnadel and unlisted shapes return an empty string, so
    /// whatever renders these strings has to accept an empty path. The Sonne arcs carry a rotation
    /// of -18 in their x-axis-rotation field, so its ring is tilted rather than axis-aligned.
    /// </summary>
    public static string PfadDetail(Symbolform f) => f switch
    {
        Symbolform.Sonne           => "M12.375,6.579 A4.6,2.8 -18 1 0 3.625,9.421 A4.6,2.8 -18 1 0 12.375,6.579 Z M11.234,6.949 A3.4,1.6 -18 1 1 4.766,9.051 A3.4,1.6 -18 1 1 11.234,6.949 Z",
        Symbolform.Planet          => "M8,1.3 A6.7,6.7 0 1 1 7.99,1.3 Z",
        Symbolform.Mond            => "M4.6,5.4 A1.5,1.5 0 1 1 4.59,5.4 Z M5.6,10.4 A1.1,1.1 0 1 1 5.59,10.4 Z",
        Symbolform.Umlaufbahn      => "M1.3,8 A6.7,3.6 0 1 0 14.7,8 A6.7,3.6 0 1 0 1.3,8 Z M2.9,8 A5.1,2.2 0 1 1 13.1,8 A5.1,2.2 0 1 1 2.9,8 Z",
        Symbolform.Station         => "M0.6,6.6 H4.4 V9.4 H0.6 Z M11.6,6.6 H15.4 V9.4 H11.6 Z M7.2,0.4 H8.8 V3.6 H7.2 Z",
        Symbolform.Stadt           => "M7.4,6 H9 V7.6 H7.4 Z M2.4,9.2 H4.4 V10.8 H2.4 Z M11.9,10.6 H13.7 V12.2 H11.9 Z",
        Symbolform.Aussenposten    => "M7.4,1 H8.6 V6.6 H7.4 Z M5.4,1 H10.6 V2.4 H5.4 Z",
        Symbolform.Ortsnadel       => "",
        Symbolform.Terminal        => "M3.4,5.6 H9.6 V6.6 H3.4 Z M3.4,7.4 H7.4 V8.4 H3.4 Z",
        Symbolform.Schiff          => "M11.0,7.1 L5.6,1.4 L3.2,1.9 L5.0,7.0 Z M11.0,8.9 L5.6,14.6 L3.2,14.1 L5.0,9.0 Z",
        Symbolform.Kiste           => "M1.3,5.3 L8,9.1 V15.3 L1.3,11.5 Z",
        Symbolform.Ware            => "M6.4,6.4 H9.6 V13.6 H6.4 Z M2,8.8 H14 V10.4 H2 Z",
        Symbolform.Werk            => "M10.8,0 A1.2,1.2 0 1 1 10.79,0 Z M13.0,0.9 A0.9,0.9 0 1 1 12.99,0.9 Z",
        Symbolform.Wimpel          => "M2.4,0.8 H4.4 V15.2 H2.4 Z",
        Symbolform.Schild          => "M8,4.4 L10.6,5.6 V8.4 C10.6,9.9 9.4,10.9 8,11.6 C6.6,10.9 5.4,9.9 5.4,8.4 V5.6 Z",
        Symbolform.Ebenen          => "M1.4,7.6 L8,11.2 L14.6,7.6 L14.6,9.2 L8,12.8 L1.4,9.2 Z M1.4,11 L8,14.6 L14.6,11 L14.6,12.6 L8,16 L1.4,12.6 Z",
        Symbolform.Auftrag         => "M8,0.6 L15.4,8 L8,15.4 L0.6,8 Z M8,3 L12.9,8 L8,13 L3.1,8 Z",
        Symbolform.Kleidung        => "M3.8,2.8 C1.6,3.3 0.3,4.9 0.0,7.2 L3.2,8.0 C3.1,5.8 3.4,4.0 3.8,2.8 Z M12.2,2.8 C14.4,3.3 15.7,4.9 16.0,7.2 L12.8,8.0 C12.9,5.8 12.6,4.0 12.2,2.8 Z",
        Symbolform.Lupe            => "M9.5,10.9 L10.9,9.5 L15.2,13.1 L13.8,14.5 Z",
        Symbolform.Werkzeug        => "M5.88,5.49 L7.72,4.11 L13.60,11.95 L11.76,13.33 Z",
        Symbolform.Bauplan         => "M2.4,1.2 H10.4 L13.6,4.4 V14.8 H2.4 Z",
        _                          => "",
    };

    /// <summary>
    /// Depth layer exists only for Sonne, Kiste, Kleidung and Schiff; all other shapes get an empty
    /// string. The Kleidung path is identical to the first subpath of its base path, so that
    /// outline is drawn a second time in this layer.
    /// </summary>
    public static string PfadTief(Symbolform f) => f switch
    {
        Symbolform.Sonne           => "M15.038,5.713 A7.4,4.4 -18 1 0 0.962,10.287 A7.4,4.4 -18 1 0 15.038,5.713 Z M13.707,6.146 A6.0,3.0 -18 1 1 2.293,9.854 A6.0,3.0 -18 1 1 13.707,6.146 Z",
        Symbolform.Kiste           => "M14.7,5.3 L8,9.1 V15.3 L14.7,11.5 Z",
        Symbolform.Kleidung        => "M3.4,3.6 C5.2,2.3 10.8,2.3 12.6,3.6 L13.0,7.0 C13.0,10.4 11.4,13.0 8,14.9 C4.6,13.0 3.0,10.4 3.0,7.0 Z",
        Symbolform.Schiff          => "M4.4,6.9 L1.9,3.7 L0.7,4.1 L3.1,7.05 Z M4.4,9.1 L1.9,12.3 L0.7,11.9 L3.1,8.95 Z M0,7.35 H2.3 V8.65 H0 Z",
        _                          => "",
    };
}
