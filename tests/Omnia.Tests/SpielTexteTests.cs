/*
 * Checks SpielTexte reading a global.ini of key=value lines into a header, descriptions, missions
 * and organisations, finding that file from a set path, and OmniaIndex merging those texts. Each
 * test writes the sample as global.ini in its own temporary folder, which Dispose removes.
 */
using Omnia.Core;

namespace Omnia.Tests;

public class SpielTexteTests : IDisposable
{
    /// <summary>
    /// The sample pairs _title and _desc keys, repeats a name and a Founded key, and has one line
    /// with no key and one with no value.
    /// </summary>
    private const string Ini = """
        Frontend_Header=<EM4>Localization</EM4>\nsecond line
        item_NameKLWE_Pistol,P=Arclight Pistol
        item_DescKLWE_Pistol=Manufacturer: Klaus\nA <EM4>light</EM4> pistol.
        item_NameKLWE_Copy=Arclight Pistol
        item_DescKLWE_Copy=The second text for the same name.
        vehicle_DescANVL_Hornet_F7C=A fighter from Anvil.
        vehicle_DescXY_Scout=A scout with a short prefix.
        bounty_HuntEasy_title=Easy Hunt
        bounty_HuntEasy_desc=Kill the target. Zu erwartende Rufpunkte: 1.250 XP
        Deliver_mission_01_title=Parcel Run
        Deliver_mission_01_desc=Bring the parcel to ~mission(Location) quickly.
        Cargo_job_title=Haul Job
        Cargo_job_desc=EINZELHEITEN ZUM AUFTRAG: move all the crates.
        Cargo_job2_title=haul job
        Cargo_job2_desc=EINZELHEITEN ZUM AUFTRAG: the same title again.
        Lore_Hurston_title=Hurston
        Lore_Hurston_desc=A planet owned by Hurston Dynamics.
        Short_mission_title=Tiny
        Short_mission_desc=Too short.
        untitled_RepGain_desc=Something happened. Zu erwartende Rufpunkte: 300 XP
        untitled_Plain_desc=No points are named in this one.
        Crusader_RepUI_Name=Crusader Industries
        Crusader_RepUI_Description=Ship maker of Orison.
        Crusader_RepUI_Founded=2740
        Crusader_RepUI_Headquaters=Orison
        Crusader_RepUI_Founded=2999
        Nameless_RepUI_Description=An organisation without a name.
        =no key
        empty_title=
        """;

    private readonly string _ordner = Directory.CreateTempSubdirectory("omnia-ini").FullName;

    public void Dispose() => Directory.Delete(_ordner, true);

    private static string Schreibe(string ordner, string inhalt)
    {
        var pfad = Path.Combine(ordner, "global.ini");
        File.WriteAllText(pfad, inhalt);
        return pfad;
    }

    [Fact]
    public void Lade_ReadsItemAndVehicleDescriptions()
    {
        var texte = SpielTexte.Lade(Schreibe(_ordner, Ini));

        // The header loses its markup and everything after the first literal \n.
        Assert.Equal("Localization", texte.Kopfzeile);
        // the suffix after a comma in the key is cut; the first item with a name keeps its text
        Assert.Equal("Manufacturer: Klaus\nA light pistol.", texte.Beschreibungen["arclight pistol"]);
        // a maker prefix of three to five capitals is dropped from a vehicle's name, a shorter one stays
        Assert.Equal("A fighter from Anvil.", texte.Beschreibungen["Hornet F7C"]);
        // "XY" has only two capitals and stays; underscores turn into spaces.
        Assert.Equal("A scout with a short prefix.", texte.Beschreibungen["XY Scout"]);
        // a titled text that is no mission stays a description
        Assert.Equal("A planet owned by Hurston Dynamics.", texte.Beschreibungen["Hurston"]);
    }

    [Fact]
    public void Lade_FindsMissionsByPointsKeyStemAndContractMarker()
    {
        var texte = SpielTexte.Lade(Schreibe(_ordner, Ini));

        // Points in the description, "mission" in the key and the contract marker each make a
        // mission. "haul job" repeats "Haul Job" apart from case and is left out, and the untitled
        // entry with points gets a title built from its key.
        Assert.Equal(new[] { "Easy Hunt", "Haul Job", "Parcel Run", "untitled Rep Gain" }, texte.Missionen.Select(m => m.Titel));
        var jagd = texte.Missionen[0];
        // The key stem drops _title or _desc, and "1.250 XP" reads as 1250, the dot being a
        // thousands separator.
        Assert.Equal(("bounty_HuntEasy", 1250), (jagd.Schluessel, jagd.Rufpunkte));
        // A ~mission(...) placeholder shows as its name in brackets.
        Assert.Equal("Bring the parcel to [Location] quickly.", texte.Missionen[2].Beschreibung);
        Assert.Null(texte.Missionen[2].Rufpunkte);
        Assert.Equal("EINZELHEITEN ZUM AUFTRAG: move all the crates.", texte.Missionen[1].Beschreibung);
        Assert.Equal(300, texte.Missionen[3].Rufpunkte);
        // "Too short." is dropped entirely, as neither mission nor description.
        Assert.DoesNotContain(texte.Missionen, m => m.Titel == "Tiny");
        Assert.False(texte.Beschreibungen.ContainsKey("Tiny"));
    }

    [Fact]
    public void Lade_ReadsOrganisations()
    {
        var texte = SpielTexte.Lade(Schreibe(_ordner, Ini));

        // The RepUI entry without a Name is skipped, so only Crusader remains.
        var org = Assert.Single(texte.Organisationen.Values);
        Assert.Equal("Crusader Industries", org.Name);
        // The first of the two Founded values is kept, and the Headquaters key is shown as "HQ".
        Assert.Equal(new[] { ("Founded", "2740"), ("HQ", "Orison") }, org.Felder());
        Assert.Equal("Ship maker of Orison.", texte.Beschreibungen["Crusader Industries"]);
    }

    [Fact]
    public void FindeDatei_TakesAnExistingSetPath()
    {
        var pfad = Schreibe(_ordner, Ini);

        // An existing path is returned as given.
        Assert.Equal(pfad, SpielTexte.FindeDatei(pfad));
    }

    [Fact]
    public void ErgaenzeAusSpiel_MergesMissionsDescriptionsAndOrganisations()
    {
        // Besides id 0, one entry matches an organisation name and one a lore title from the
        // sample.
        var index = OmniaIndex.Lade("""{"typen":["hersteller","ort"],"e":[[0,1,"Nowhere"],[3,0,"Crusader Industries"],[4,1,"Hurston"]]}""");
        var texte = SpielTexte.Lade(Schreibe(_ordner, Ini));

        index.ErgaenzeAusSpiel(texte);
        // Merging a second time shows that missions are replaced, not added again.
        index.ErgaenzeAusSpiel(texte);

        // missions replace earlier ones and are not doubled; an entry with id 0 is dropped
        Assert.Equal(6, index.Anzahl);
        // Missions get negative ids in list order, so Haul Job is -2 and Parcel Run -3; a positive
        // id is no mission.
        Assert.Equal("Haul Job", index.MissionZu(-2)?.Titel);
        Assert.Null(index.MissionZu(2));
        var treffer = Assert.Single(index.Suche("parcel"));
        Assert.Equal(("mission", -3), (treffer.Eintrag.Typ, treffer.Eintrag.Id));
        Assert.Equal("A planet owned by Hurston Dynamics.", index.BeschreibungZu("Hurston"));
        Assert.Null(index.BeschreibungZu(""));
        // Organisation lookup ignores case, and Sitz holds the HQ value.
        Assert.Equal("Orison", index.OrganisationZu("crusader industries")?.Sitz);
        Assert.Null(index.OrganisationZu("Nobody"));
        // The five descriptions are the pistol, Hornet F7C, XY Scout, Hurston and Crusader
        // Industries.
        Assert.Equal("4 missions, 5 descriptions, 1 organizations from the game", index.SpielQuelle);
    }
}
