/*
 * Checks OmniaIndex on a compact index text: rows of id, type position, name and optional aliases,
 * ranked and filtered search, "did you mean" suggestions before and after game missions are merged
 * in, per-type counts with display labels, and the age text.
 */
using Omnia.Core;

namespace Omnia.Tests;

public class IndexTests
{
    /// <summary>
    /// Row 10 has no name, row 9 points past the three types, row 6 has null aliases and row 4 an
    /// alias string with blank parts.
    /// </summary>
    private const string Kompakt = """
        {"typen":["schiff","ort","hersteller"],"anzahl":9,"patch":"4.0","stand":"2026-12-01","pruefsumme":"abc",
         "e":[[1,1,"Hurston Dynamics Hub"],[2,1,"Hurston"],[3,1,"Lorville (Hurston)"],[4,1,"Everus Harbor"," Hurston orbit | |HUR "],
              [5,1,"Arthur"],[6,2,"Hurston Dynamics",null],[7,0,"Carrack"],[8,0,"Carrack Expedition"],[9,7,"Oddity"],[10,0]]}
        """;

    [Fact]
    public void Lade_ReadsCompactRows()
    {
        var index = OmniaIndex.Lade(Kompakt);

        // the row without a name is skipped; "anzahl" is only a capacity
        Assert.Equal(9, index.Anzahl);
        Assert.Equal(("4.0", "abc", "2026-12-01"), (index.Patch, index.Pruefsumme, index.Stand));
        var harbor = index.Eintraege.Single(e => e.Id == 4);
        Assert.Equal("ort", harbor.Typ);
        // " Hurston orbit | |HUR " splits at "|"; each part is trimmed and the empty one dropped.
        Assert.Equal(new[] { "Hurston orbit", "HUR" }, harbor.Aliasse);
        Assert.Empty(index.Eintraege.Single(e => e.Id == 6).Aliasse);
        // a type index outside "typen" gives an empty type
        Assert.Equal("", index.Eintraege.Single(e => e.Id == 9).Typ);
        Assert.Throws<ArgumentException>(() => OmniaIndex.Lade(" "));
    }

    [Fact]
    public void Suche_RanksNameStartThenWordStartThenAliasThenInside()
    {
        var index = OmniaIndex.Lade(Kompakt);

        // The query is trimmed and matched without case: the three names starting with "Hurston",
        // then "Lorville (Hurston)" by a word start, "Everus Harbor" only by its alias, and
        // "Arthur" only by "hur" inside.
        var namen = index.Suche(" hur ").Select(t => t.Eintrag.Name).ToList();

        Assert.Equal(new[] { "Hurston", "Hurston Dynamics", "Hurston Dynamics Hub", "Lorville (Hurston)", "Everus Harbor", "Arthur" }, namen);
        Assert.Equal(2, index.Suche("hur", hoechstens: 2).Count);
        Assert.Empty(index.Suche("   "));
    }

    [Fact]
    public void Suche_FiltersByTypeIgnoringCase()
    {
        var index = OmniaIndex.Lade(Kompakt);

        var treffer = index.Suche("hur", nurTyp: "ORT");

        Assert.All(treffer, t => Assert.Equal("ort", t.Eintrag.Typ));
        Assert.DoesNotContain(treffer, t => t.Eintrag.Name == "Hurston Dynamics");
        // Ids 1 to 5 are all "ort" and all match "hur"; "Hurston Dynamics" is a "hersteller".
        Assert.Equal(5, treffer.Count);
    }

    [Fact]
    public void MeintenSie_SuggestsCloseFirstWordThatFindsMore()
    {
        var index = OmniaIndex.Lade(Kompakt);

        // a swap of two letters counts as one step
        Assert.Equal("Carrack", index.MeintenSie("Crarack", index.Suche("Crarack").Count));
        // One changed letter is one step.
        Assert.Equal("Hurston", index.MeintenSie("Hursten", 0));
        // too short, several words, or enough hits already
        Assert.Null(index.MeintenSie("Crr", 0));
        Assert.Null(index.MeintenSie("Crarack ship", 0));
        Assert.Null(index.MeintenSie("Crarack", 3));
        // "Arthus" is one step from "Arthur", which finds only one entry: no gain
        Assert.Null(index.MeintenSie("Arthus", 0));
        // two steps are allowed only from eight letters on
        Assert.Null(index.MeintenSie("Hurxxon", 0));
        // Nine letters allow two steps, so removing the two extra letters counts; "Hurxxon" has
        // seven letters and needs two changes.
        Assert.Equal("Hurston", index.MeintenSie("Hurstonxx", 0));
    }

    [Fact]
    public void MeintenSie_OffersMissionsMergedAfterAnEarlierCall()
    {
        var index = OmniaIndex.Lade(Kompakt);
        var pfad = Path.GetTempFileName();
        File.WriteAllText(pfad, """
            Deliver_mission_01_title=Deliver Cargo to Area18
            Deliver_mission_01_desc=Take the crates to ~mission(Location).
            Deliver_mission_02_title=Deliver Medical Supplies
            Deliver_mission_02_desc=Bring the supplies to ~mission(Location).
            """);
        // Nothing is close to "Delivr" until the merged mission titles add "Deliver" as a first
        // word that finds two entries.
        Assert.Null(index.MeintenSie("Delivr", 0));

        index.ErgaenzeAusSpiel(SpielTexte.Lade(pfad));
        File.Delete(pfad);

        Assert.Equal("Deliver", index.MeintenSie("Delivr", 0));
    }

    [Fact]
    public void TypenMitAnzahl_CountsEachTypeDescending_WithDisplayLabels()
    {
        var index = OmniaIndex.Lade(Kompakt);

        var typen = index.TypenMitAnzahl();

        // Five "ort", two "schiff", then one "hersteller" and one entry with the empty type make
        // four groups.
        Assert.Equal(("ort", 5), typen[0]);
        Assert.Equal(("schiff", 2), typen[1]);
        Assert.Equal(4, typen.Count);
        // Labels ignore case; an unknown type shows as it is and a blank one as "Entry".
        Assert.Equal("Location", Kategorie.Anzeige("ort"));
        Assert.Equal("Commodity", Kategorie.Anzeige("WARE"));
        Assert.Equal("weird", Kategorie.Anzeige("weird"));
        Assert.Equal("Entry", Kategorie.Anzeige(" "));
    }

    [Fact]
    public void AlterText_PicksUnitByAge()
    {
        Assert.Equal("unknown", OmniaIndex.AlterText(null));
        Assert.Equal("unknown", OmniaIndex.AlterText(-1));
        // 89 seconds is still "just now"; 90 seconds is 1.5 minutes and shows as 2, as 5400
        // seconds shows 1.5 hours as 2.
        Assert.Equal("just now", OmniaIndex.AlterText(89));
        Assert.Equal("vor 2 min", OmniaIndex.AlterText(90));
        Assert.Equal("vor 2 h", OmniaIndex.AlterText(5400));
        Assert.Equal("vor 2 d", OmniaIndex.AlterText(172800));
    }
}
