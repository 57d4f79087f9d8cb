namespace Omnia.Core;

/// <summary>
/// Die Formen der kleinen Symbole, die die Anzeige zeichnet.
/// </summary>
public enum Symbolform
{
    /// <summary>
    /// The order of the members sets their numeric values, so reordering changes any stored
    /// numbers.
    /// </summary>
    Sonne, Planet, Mond, Umlaufbahn, Station, Stadt, Aussenposten, Ortsnadel,
    Terminal, Schiff, Kiste, Ware, Werk, Wimpel, Schild, Ebenen, Auftrag, Bauplan, Kleidung, Werkzeug, Lupe,
}
