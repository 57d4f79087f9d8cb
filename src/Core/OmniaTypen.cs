namespace Omnia.Core;

/// <summary>Ein Eintrag aus dem Sonderindex - Name, Art und woruebe gesucht wird.</summary>
public sealed class OmniaEintrag
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Typ { get; init; } = "";
    /// <summary>
    /// The array is never null by default, so search code can iterate it without a check.
    /// </summary>
    public string[] Aliasse { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Returns the name so that lists without a template show the name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Ein Treffer mit seiner Guete.</summary>
public sealed class OmniaTreffer
{
    public OmniaEintrag Eintrag { get; init; } = new();
    /// <summary>
    /// A higher Guete means a better match when results are ranked.
    /// </summary>
    public int Guete { get; init; }
    public override string ToString() => Eintrag.Name;
}

/// <summary>Fehler, bei dem kein erneuter Versuch unternommen wird.</summary>
public sealed class EndgueltigException : Exception
{
    /// <summary>
    /// HoleAsync rethrows this at once and makes no further attempts.
    /// </summary>
    public EndgueltigException(string meldung) : base(meldung) { }
}
