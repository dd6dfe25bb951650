/*
 * Checks the save-and-load paths on the per-test copy of the data folder. Archetype templates are
 * written to XML, reloaded and written again, and in-memory edits are dropped by a reset. Player
 * profiles are saved, read back, kept apart, deleted and cloned. Each test edits state first, then
 * reloads through WorldStaticData.Reset or PlayerProfile.LoadProfile, so the asserts see what the
 * files hold rather than the edited objects.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class FileTests : GameTest
{
    /// <summary>
    /// Resolves to Config/&lt;name&gt;.xml inside the copied data folder, so a test that writes
    /// here never touches the repository's Data folder.
    /// </summary>
    string config(string _name)
    {
        return Path.Combine(Application.dataPath, "Config", _name + ".xml");
    }

    [Fact]
    public void SavedTemplatesLoadBackEqual()
    {
        // Edits one field of each kind (colour, DNA, slot mask, expression, flags, enums, voice,
        // alt hair slot), so the round trip below covers every kind of value.
        Archetype ranger = Get("Ranger");
        ranger.HairColor = new Color(0.25f, 0.5f, 0.75f, 1f);
        ranger.Dna.waist = 0.123f;
        ranger.BaseSlots[0].Masks.Add(new UMASlot.Mask { EquipmentSlot = EquipmentSlots.Face, EquipmentLayer = 3 });
        ranger.ExpressionData.AddExpression("jawOpen_Close", 0.05f);
        ranger.DevOnly = true;
        ranger.BundleType = Archetype.ArchetypeBundle.DLC2;
        ranger.CurrentStance = NPCInfo.StanceTypes.Wary;
        ranger.VoiceSet = "gravel";
        Archetypes.AltHairSlots["male_mohawk"] = new UMAAltSlot { SlotData = new UMASlot(EquipmentSlots.Head, 0, "") };
        Archetypes.AltHairSlots["male_mohawk"].SlotData.AddTexture("hair_overlay", "hair");

        Archetypes.Instance.SaveArchetypesToFile();
        string saved = File.ReadAllText(config("archetypes"));
        // The save must leave archetypes5.xml with exactly the same text as archetypes.xml.
        Assert.Equal(saved, File.ReadAllText(config("archetypes5")));
        // Reloads the templates from the file just saved, which is why Get later returns a new
        // object (see NotSame below).
        WorldStaticData.Reset("archetypes");
        ArchetypesFromXml.Save("again", Archetypes.Instance.GetArchetypeNames().ConvertAll(Get));

        // Saving the reloaded templates must reproduce the first file's text, so a load followed
        // by a save is stable.
        Assert.Equal(saved, File.ReadAllText(config("again")));
        Assert.NotSame(ranger, Get("Ranger"));
        Assert.Equal(ranger.HairColor, Get("Ranger").HairColor);
        // Index is never set in this test, so the value checked here comes from the save-and-load
        // path.
        Assert.Equal(26, Get("Ranger").BaseSlots[0].Masks[0].Index);
        Assert.Equal("gravel", Get("Ranger").VoiceSet);
        Assert.Equal("hair_overlay", Archetypes.AltHairSlots["male_mohawk"].SlotData.Textures[0]);
        // Only a slot was given for this alt hair entry, so its AltOverlay must still be null
        // after the reload.
        Assert.Null(Archetypes.AltHairSlots["male_mohawk"].AltOverlay);
    }

    [Fact]
    public void LoadReadsTheDataFileAndResetDropsEditsInMemory()
    {
        // These first asserts read the data file as shipped, before any edit.
        Assert.Equal(Color.cyan, Get("BaseMale").AltHairColor);
        Assert.NotEqual(Color.cyan, Get("Ranger").AltHairColor);
        Assert.Equal(ArchetypeType.Zombie, Get("ZombieFarmer").Type);
        Assert.Equal("male_base_hair_hat", Archetypes.AltHairSlots["male_base_hair"].SlotData.Name);
        Assert.Equal("", Archetypes.AltHairSlots["female_base_hair"].SlotData.Name);
        // The user folder starts empty, yet a profile named after a template reports that template
        // as its archetype.
        Assert.Equal("Ranger", PlayerProfile.LoadProfile("Ranger").Archetype);

        Get("BaseMale").SkinColor = Color.white;
        Archetypes.Instance.AddArchtype(new Archetype("Temporary", true, true));
        // The reset must discard both the colour edit and the added template, since neither was
        // saved.
        WorldStaticData.Reset("archetypes");

        Assert.NotEqual(Color.white, Get("BaseMale").SkinColor);
        Assert.Null(Get("Temporary"));
        // The data file holds six templates, so a count of six also shows that "Temporary" was not
        // kept.
        Assert.Equal(6, Archetypes.Instance.GetArchetypeNames().Count);
    }

    [Fact]
    public void ProfilesSaveLoadKeepOthersAndDelete()
    {
        // The SaveProfile helper fixes hair, eye and eyebrow colours and a height of 0.9, which
        // are the values the asserts below expect.
        PlayerProfile saved = SaveProfile("Ann", false, "female_hair_long", "", "f_eyebrows_flat", new Color(0.9f, 0.7f, 0.6f));
        new ProfileSDF().SaveArchetype("Ranger", true);
        ProfileSDF other = new ProfileSDF();
        // A separate ProfileSDF writes Bob, so the asserts check that each saved profile stays
        // readable beside the others.
        other.SaveProfile("Bob", Color.black, Color.black, Color.black, Color.black, "", "", "", new UMA.UMADnaHumanoid(), true, "BaseMale");

        PlayerProfile ann = PlayerProfile.LoadProfile("Ann");
        Assert.False(ann.IsMale);
        Assert.Equal("female_hair_long", ann.HairName);
        Assert.Equal("", ann.BeardName);
        Assert.Equal("f_eyebrows_flat", ann.EyebrowName);
        Assert.Equal(new Color(0.9f, 0.7f, 0.6f), ann.SkinColor);
        Assert.Equal(new Color(0.4f, 0.2f, 0f), ann.HairColor);
        Assert.Equal(new Color(0f, 0f, 1f), ann.EyeColor);
        Assert.Equal(Color.black, ann.EyebrowColor);
        Assert.Equal(0.9f, ann.Dna.height);
        Assert.Equal(saved.Dna.Values, ann.Dna.Values);
        Assert.Equal("Ranger", PlayerProfile.LoadProfile("Ranger").Archetype);
        Assert.Equal("BaseMale", PlayerProfile.LoadProfile("Bob").Archetype);

        new ProfileSDF().DeleteProfile("Ann");
        // A deleted profile loads as defaults: an empty hair name and male.
        Assert.Equal("", PlayerProfile.LoadProfile("Ann").HairName);
        Assert.True(PlayerProfile.LoadProfile("Ann").IsMale);
        // Deleting Ann must leave Bob's saved archetype in place.
        Assert.Equal("BaseMale", PlayerProfile.LoadProfile("Bob").Archetype);
    }

    [Fact]
    public void ProfileCloneIsDeep()
    {
        PlayerProfile profile = SaveProfile("Ann", false, "female_hair_long", "", "", Color.white);
        PlayerProfile clone = profile.Clone();
        // Changes are made to the clone only; the original keeping its height and hair shows that
        // the DNA is not shared.
        clone.Dna.height = 0.2f;
        clone.HairName = "none";
        Assert.Equal(0.9f, profile.Dna.height);
        Assert.Equal("female_hair_long", profile.HairName);
    }
}
