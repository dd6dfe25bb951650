/*
 * Drives the archetypes editor window through its controls. Opening it on a saved player profile
 * edits that profile, and opening it on a template name edits a copy of the template. Helpers
 * select the profile, open the group and advance a frame, then reach the preview avatar's UMAData
 * and the hair combo boxes by id. Tests follow each control change into the edited object and the
 * rebuilt preview, then check what Apply saves and what Back and ReloadData do.
 */
using System.IO;
using UMA;
using UnityEngine;
using Xunit;

public class WindowTests : GameTest
{
    readonly GUIWindowManager windows = LocalPlayerUI.primaryUI.windowManager;

    XUiC_ArchetypesWindowGroup open(string _profile)
    {
        ProfileSDF.SetSelectedProfile(_profile);
        windows.Open("archetypes", true);
        Frames(1);
        return (XUiC_ArchetypesWindowGroup)windows.GetWindowGroup("archetypes").Controller;
    }

    static UMAData preview(XUiController _window)
    {
        return _window.GetChildByType<XUiC_ArchetypePreviewWindow>().archetypePreview.avatar.umaData;
    }

    static XUiC_ComboBoxList<XUiC_ArchetypesWindowGroup.HairName> list(XUiController _window, string _id)
    {
        return _window.GetChildById(_id).GetChildByType<XUiC_ComboBoxList<XUiC_ArchetypesWindowGroup.HairName>>();
    }

    static void select(XUiController _window, string _id, string _name)
    {
        // FindIndex gives -1 when no element has that InternalName, and the assertion requires
        // Select to report success.
        Assert.True(list(_window, _id).Select(list(_window, _id).Elements.FindIndex(_e => _e.InternalName == _name)));
    }

    [Fact]
    public void ProfileModeEditsAndSavesTheSelectedProfile()
    {
        SaveProfile("Ann", true, "unisex_hair_dreads", "male_wizard_beard", "m_eyebrows_flat", Color.white);
        XUiC_ArchetypesWindowGroup window = open("Ann");
        PlayerProfile profile = window.playerProfile;
        Assert.Equal("True", window.BindingValues["isPlayerProfile"]);
        Assert.Equal("False", window.BindingValues["isArchetype"]);
        Assert.Equal("male_wizard_beard", list(window, "cbxFacialHairStyle").Value.InternalName);
        Assert.Equal("unisex_hair_dreads: unisex_hair_dreads 102,51,0,255", Slot(preview(window), 8));
        Assert.Equal("unisex_shirt", preview(window).GetSlot(11).asset.slotName);
        // A freshly opened window reports no changes.
        Assert.False(window.HasChanges);

        // Index 0 of cbxMale is female. Switching moves the profile to BaseFemale and clears beard
        // and eyebrow, but the unisex dreads stay.
        Assert.True(window.GetChildById("cbxMale").Select(0));
        Assert.False(profile.IsMale);
        Assert.Equal("BaseFemale", profile.Archetype);
        Assert.Equal("", profile.BeardName);
        Assert.Equal("unisex_hair_dreads", profile.HairName);
        Assert.Equal("", profile.EyebrowName);
        Assert.Equal("female_ponytail", list(window, "cbxHairStyle").Elements[13].InternalName);
        Assert.Equal("HumanFemale", preview(window).umaRecipe.raceData.raceName);
        Assert.Null(Slot(preview(window), 26));
        // The isMale binding only reflects the switch after a frame.
        Frames(1);
        Assert.Equal("False", window.BindingValues["isMale"]);

        select(window, "cbxHairStyle", "female_hair_long");
        select(window, "cbxEyebrowStyle", "f_eyebrows_round");
        Assert.Equal("female_hair_long", profile.HairName);
        Assert.Equal("f_eyebrows_round", profile.EyebrowName);
        Assert.Equal("female_hair_long", preview(window).GetSlot(8).asset.slotName);
        // The "none" entry stores an empty hair name, and the preview's slot 8 empties.
        select(window, "cbxHairStyle", "none");
        Assert.Equal("", profile.HairName);
        Assert.Null(Slot(preview(window), 8));

        // The eye colour slot shows the current blue. Picking green updates the profile and the
        // preview's eye slot.
        Assert.True(window.GetChildById("cbxColorSlot").Select((int)XUiC_ArchetypesWindowGroup.EColorSlot.Eyes));
        Assert.Equal(new Color(0f, 0f, 1f), window.GetChildById("colorProfile").GetChildByType<XUiC_ColorPicker>().SelectedColor);
        Assert.True(window.GetChildById("colorProfile").PickColor(new Color(0f, 1f, 0f)));
        Assert.Equal(new Color(0f, 1f, 0f), profile.EyeColor);
        Assert.Equal("unisex_eyes: unisex_eyes 0,255,0,255", Slot(preview(window), 1));

        string file = Path.Combine(Application.persistentDataPath, "Profiles.xml");
        // Apply saves the edited profile. A second Apply with nothing changed does not recreate
        // the deleted file.
        Assert.True(window.GetChildById("btnApply").Press());
        PlayerProfile saved = PlayerProfile.LoadProfile("Ann");
        Assert.Equal(new Color(0f, 1f, 0f), saved.EyeColor);
        Assert.False(saved.IsMale);
        Assert.Equal("f_eyebrows_round", saved.EyebrowName);
        File.Delete(file);
        window.GetChildById("btnApply").Press();
        Assert.False(File.Exists(file));

        // Back closes the editor, opens the profiles window and drops the edited profile.
        window.GetChildById("btnBack").Press();
        Assert.False(windows.IsWindowOpen("archetypes"));
        Assert.True(windows.IsWindowOpen(XUiC_OptionsProfiles.ID));
        Assert.Null(window.playerProfile);
    }

    [Fact]
    public void RandomiseStaysWithinItsRanges()
    {
        XUiC_ArchetypesWindowGroup window = open("Player1");
        for (int i = 0; i < 20; i++)
        {
            window.GetChildById("btnRandomize").Press();
            UMADnaHumanoid dna = window.playerProfile.Dna;
            Assert.InRange(dna.height, 0.3f, 0.5f);
            Assert.InRange(dna.mandibleSize, 0.45f, 0.52f);
            Assert.InRange(dna.upperWeight, 0f, 1f);
            // Lower muscle stays within 0.2 of upper muscle, clamped to 0..1. For example, upper
            // 0.1 allows lower from 0 to 0.3. Lower weight stays within 0.1 of upper weight.
            Assert.InRange(dna.lowerMuscle, System.Math.Max(0f, dna.upperMuscle - 0.2f), System.Math.Min(1f, dna.upperMuscle + 0.2f));
            Assert.InRange(dna.lowerWeight, System.Math.Max(0f, dna.upperWeight - 0.1f), System.Math.Min(1f, dna.upperWeight + 0.1f));
            Assert.Equal(dna.upperWeight, dna.belly);
            Assert.Equal(0.5f, dna.waist);
            // Randomise leaves skin at 128,128,128 and keeps the hair list's selection in step
            // with the profile.
            Assert.Equal(new Color32(128, 128, 128, 255).ToString(), Bytes(window.playerProfile.SkinColor));
            Assert.Equal(window.playerProfile.HairName, list(window, "cbxHairStyle").Value.InternalName);
        }
        Assert.True(window.HasChanges);
        Frames(1);
        // After a frame, the DNA list binds height as three decimals in invariant culture.
        Assert.Equal(window.playerProfile.Dna.height.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture), window.GetChildByType<XUiC_ArchetypeDnaList>().BindingValues["height"]);
    }

    [Fact]
    public void TemplateModeEditsSlotsColoursAndSavesTheTemplatesFile()
    {
        XUiC_ArchetypesWindowGroup window = open("Ranger");
        Assert.Equal("True", window.BindingValues["isArchetype"]);
        // The window edits a copy, never the registered Ranger.
        Assert.NotSame(Get("Ranger"), window.archetype);
        XUiV_Label slotName = (XUiV_Label)window.GetChildById("slotName").ViewComponent;
        XUiV_Label overlayName = (XUiV_Label)window.GetChildById("overlayName").ViewComponent;
        XUiController picker = window.GetChildById("colorSlot");
        Assert.Equal("0.600", window.GetChildByType<XUiC_ArchetypeDnaList>().BindingValues["height"]);

        // Layer 1 shows the hair. Picking red changes only the copy's HairColor, and the preview
        // beard takes it too.
        window.GetChildById("layerSelector").Select(1);
        Assert.Equal(("male_base_hair", "male_base_hair"), (slotName.Text, overlayName.Text));
        Assert.Equal(Get("Ranger").HairColor, picker.GetChildByType<XUiC_ColorPicker>().SelectedColor);
        picker.PickColor(new Color(1f, 0f, 0f));
        Assert.Equal(new Color(1f, 0f, 0f), window.archetype.HairColor);
        Assert.NotEqual(new Color(1f, 0f, 0f), Get("Ranger").HairColor);
        Assert.Equal("male_shaggy_beard: male_shaggy_beard 255,0,0,255", Slot(preview(window), 26));

        // Chest layer 2 shows the preview duster. The picked colour is stored in PreviewSlots[0]
        // as the byte string "10,20,30,255".
        window.GetChildById("slotSelector").Select((int)EquipmentSlots.Chest);
        window.GetChildById("layerSelector").Select(2);
        Assert.Equal(("duster", "duster"), (slotName.Text, overlayName.Text));
        Assert.Equal("107,68,35,255", Bytes(picker.GetChildByType<XUiC_ColorPicker>().SelectedColor));
        picker.PickColor(new Color32(10, 20, 30, 255));
        Assert.Equal("10,20,30,255", window.archetype.PreviewSlots[0].Colors[0]);
        // Overlay 1 of the duster slot reads "None".
        window.GetChildById("overlaySelector").Select(1);
        Assert.Equal(("duster", "None"), (slotName.Text, overlayName.Text));

        // With clothing hidden, overlay 0 reaches the base shirt at BaseSlots[8], which renders in
        // preview slot 19.
        window.GetChildByType<XUiC_ArchetypePreviewWindow>().archetypePreview.ShowClothing = false;
        window.GetChildById("overlaySelector").Select(0);
        Assert.Equal(("shirt", "shirt"), (slotName.Text, overlayName.Text));
        picker.PickColor(new Color32(1, 2, 3, 255));
        Assert.Equal("1,2,3,255", window.archetype.BaseSlots[8].Colors[0]);
        Assert.Equal("unisex_shirt: unisex_shirt 1,2,3,255", Slot(preview(window), 19));

        // Apply copies the edits into the registered Ranger and writes the duster colour into
        // Config/archetypes.xml.
        window.GetChildById("btnApply").Press();
        Assert.Equal(new Color(1f, 0f, 0f), Get("Ranger").HairColor);
        Assert.Contains("10,20,30,255", File.ReadAllText(Path.Combine(Application.dataPath, "Config", "archetypes.xml")));

        // ReloadData discards the unapplied 4,5,6 and takes a new copy of the applied template.
        picker.PickColor(new Color32(4, 5, 6, 255));
        window.ReloadData();
        Assert.Equal("1,2,3,255", window.archetype.BaseSlots[8].Colors[0]);
        Assert.Equal(new Color(1f, 0f, 0f), window.archetype.HairColor);
        Assert.NotSame(Get("Ranger"), window.archetype);
    }
}
