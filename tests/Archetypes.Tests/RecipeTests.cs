/*
 * Drives Archetypes.BuildUMA directly against a fresh UMAData per test and checks the recipe slot
 * by slot. Helpers register ItemClass entries carrying UMASlot data and equip them on a bare
 * entity, so gear is layered over a template, a player profile and optional preview clothing.
 * Colour strings appear as hex, literal bytes or keywords such as "hair" and "eyes". Further cases
 * cover fixed-look templates, per-item property overrides, hats that swap hair, atlas size choice
 * and texture cache pregeneration.
 */
using System.IO;
using System.Reflection;
using UMA;
using UnityEngine;
using Xunit;

public class RecipeTests : GameTest
{
    /// <summary>
    /// The constructor rebuilds this field, and xUnit constructs a new class instance for each
    /// test.
    /// </summary>
    readonly UMAData uma;

    public RecipeTests()
    {
        uma = NewUMA();
    }

    /// <summary>
    /// Each item goes into the slot index equal to its argument position, and a null item is handed
    /// to SetSlotItem as is.
    /// </summary>
    static EntityAlive wearing(params ItemValue[] _items)
    {
        EntityAlive entity = new GameObject("wearer").AddComponent<EntityAlive>();
        for (int i = 0; i < _items.Length; i++)
        {
            entity.equipment.SetSlotItem(i, _items[i]);
        }
        return entity;
    }

    /// <summary>
    /// Registers item _id with a UMASlot for the slot, layer and mesh, one texture tinted by the
    /// colour string, and any masks. Reusing an id overwrites the earlier class.
    /// </summary>
    static ItemValue item(int _id, EquipmentSlots _slot, int _layer, string _mesh, string _color, params UMASlot.Mask[] _masks)
    {
        UMASlot slot = new UMASlot(_slot, _layer, _mesh);
        slot.AddTexture(_mesh, _color);
        slot.Masks.AddRange(_masks);
        ItemClass.list[_id] = new ItemClass { Name = _mesh, UmaSlotData = slot };
        return new ItemValue(_id);
    }

    /// <summary>
    /// Item 1 is a cowboy hat on Head layer 2. Its class property UMA.ShowAltHair comes from the
    /// argument.
    /// </summary>
    static ItemValue hat(string _showAltHair = "true")
    {
        ItemValue hat = item(1, EquipmentSlots.Head, 2, "cowboy_hat", "#6B4423");
        ItemClass.list[1].Properties.Values["UMA.ShowAltHair"] = _showAltHair;
        return hat;
    }

    static UMASlot.Mask mask(EquipmentSlots _slot, int _layer)
    {
        return new UMASlot.Mask { EquipmentSlot = _slot, EquipmentLayer = _layer };
    }

    void build(string _archetype, Entity _entity = null, PlayerProfile _profile = null, bool _preview = false)
    {
        // Only the template, entity, preview flag and profile vary. The three colour arguments
        // stay at default(Color).
        Archetypes.BuildUMA(Get(_archetype), uma, SlotLibrary.Instance, OverlayLibrary.Instance, _entity, "", _preview, false, default(Color), default(Color), default(Color), _profile);
    }

    [Fact]
    public void RecipeLayersTemplateProfilePreviewAndGear()
    {
        PlayerProfile profile = SaveProfile("Ann", true, "male_mohawk", "male_wizard_beard", "", new Color(1f, 0f, 0f));
        // The "eyes" keyword tints the boots with the eye colour, 0,0,255 here, and they mask Feet
        // layer 0.
        ItemValue boots = item(2, EquipmentSlots.Feet, 2, "boots", "eyes", mask(EquipmentSlots.Feet, 0));
        build("BaseMale", wearing(boots), profile, true);

        // The profile's red skin reaches the head, its hair and beard take the hair colour, and
        // the preview flag adds the template's two-overlay shirt in slot 11.
        Assert.Equal("male_head: male_head_skin 255,0,0,255", Slot(uma, 0));
        Assert.Equal("unisex_eyes: unisex_eyes 0,0,255,255", Slot(uma, 1));
        Assert.Equal("male_mohawk: male_mohawk 102,51,0,255", Slot(uma, 8));
        Assert.Equal("male_wizard_beard: male_wizard_beard 102,51,0,255", Slot(uma, 26));
        Assert.Equal("unisex_shirt: unisex_shirt 200,180,160,255; unisex_shirt_stripes 90,60,40,255", Slot(uma, 11));
        Assert.Equal("unisex_boots: unisex_boots 0,0,255,255", Slot(uma, 22));
        Assert.Null(Slot(uma, 3));
        Assert.Null(Slot(uma, 6));
        // The profile's DNA is the only DNA entry.
        Assert.Equal(new[] { profile.Dna }, uma.umaRecipe.dna);
        Assert.Equal("BaseMale", uma.ArchetypeName);
        Assert.True(uma.ArchetypeIsPlayer);
        // BuildUMA leaves the data dirty, and umaRoot exists after one frame.
        Assert.True(uma.dirty);
        Frames(1);
        Assert.NotNull(uma.umaRoot);
    }

    [Fact]
    public void BaseColoursComeFromKeywordsAndLiterals()
    {
        build("ZombieFarmer");
        // The zombie skin and rot colours come from template keywords and literals, shown here as
        // bytes.
        Assert.Equal("unisex_zombie_head: unisex_zombie_skin 140,153,128,255; unisex_zombie_rot 120,90,60,255", Slot(uma, 0));
        Assert.Equal("unisex_shirt: unisex_shirt 122,106,80,255", Slot(uma, 11));
        Assert.Null(Slot(uma, 3));
        Assert.Equal("male_pants: unisex_pants 60,60,40,255", Slot(uma, 13));
        Assert.Equal(new[] { Get("ZombieFarmer").Dna }, uma.umaRecipe.dna);
        Assert.False(uma.ArchetypeIsPlayer);
    }

    [Fact]
    public void FixedLookTemplateKeepsItsOwnLookAndPreviewNeedsAsking()
    {
        PlayerProfile profile = SaveProfile("Ann", true, "male_mohawk", "", "", new Color(1f, 0f, 0f));
        // Ranger keeps its own hair, beard, skin, shirt and DNA although Ann's mohawk profile is
        // passed.
        build("Ranger", null, profile);
        Assert.Equal("male_base_hair: male_base_hair 26,20,15,255", Slot(uma, 8));
        Assert.Equal("male_shaggy_beard: male_shaggy_beard 26,20,15,255", Slot(uma, 26));
        Assert.Equal("male_head: male_head_skin 178,133,102,255", Slot(uma, 0));
        Assert.Equal("unisex_shirt: unisex_shirt 85,107,47,255", Slot(uma, 19));
        Assert.Equal(new[] { Get("Ranger").Dna }, uma.umaRecipe.dna);

        // Without the preview flag, BaseMale gets no shirt in slot 11 and keeps slot 3 filled. An
        // empty profile leaves no hair in slot 8.
        build("BaseMale", null, profile);
        Assert.Null(Slot(uma, 11));
        Assert.NotNull(Slot(uma, 3));
        build("BaseMale", null, new PlayerProfile());
        Assert.Null(Slot(uma, 8));
    }

    [Fact]
    public void GearTakesPerItemOverridesAndMasksOnlyWhenItsMeshIsInPlace()
    {
        // The "hair" keyword gives the duster 59,41,26. Its Hands mask empties slot 4, but the
        // unknown mesh's Legs mask leaves slot 5 filled, because a mask only counts when its
        // item's mesh was placed.
        ItemValue duster = item(2, EquipmentSlots.Chest, 2, "duster", "hair", mask(EquipmentSlots.Hands, 0));
        ItemValue shirt = item(3, EquipmentSlots.Chest, 2, "shirt", "1,2,3");
        ItemValue unknown = item(4, EquipmentSlots.Back, 2, "no_such_mesh", "hair", mask(EquipmentSlots.Legs, 0));
        build("BaseMale", wearing(duster, unknown));
        Assert.Equal("unisex_duster: unisex_duster 59,41,26,255", Slot(uma, 19));
        Assert.Null(Slot(uma, 4));
        Assert.NotNull(Slot(uma, 5));

        // The shirt shares Chest layer 2, comes later and takes slot 19. With the duster mesh
        // gone, slot 4 is back.
        build("BaseMale", wearing(duster, shirt));
        Assert.Equal("unisex_shirt: unisex_shirt 1,2,3,255", Slot(uma, 19));
        Assert.NotNull(Slot(uma, 4));

        // Overrides on a value of item 2 swap its mesh, overlay and tint (#101010 is 16,16,16),
        // and the class's Hands mask still empties slot 4.
        ItemValue black = new ItemValue(2);
        black.PropertyOverrides["UMA.Mesh"] = "shirt";
        black.PropertyOverrides["UMA.Overlay0"] = "shirt_stripes";
        black.PropertyOverrides["UMA.Overlay0Tint"] = "#101010";
        build("BaseMale", wearing(black));
        Assert.Equal("unisex_shirt: unisex_shirt_stripes 16,16,16,255", Slot(uma, 19));
        Assert.Null(Slot(uma, 4));
    }

    [Theory]
    [InlineData("male_base_hair", "BaseMale", "male_base_hair_hat: male_base_hair 102,51,0,255", 1)]
    [InlineData("female_base_hair", "BaseFemale", null, 2)]
    [InlineData("male_shaggy_hair", "BaseMale", "unisex_shaggy_hair_hat: male_shaggy_hair 102,51,0,255", 1)]
    [InlineData("unisex_hair_dreads", "BaseMale", "unisex_hair_dreads_hat: unisex_hair_dreads_hat 102,51,0,255", 1)]
    [InlineData("unisex_hair_afro", "BaseFemale", "unisex_hair_afro_hat: unisex_hair_afro 102,51,0,255", 1)]
    [InlineData("male_mohawk", "BaseMale", null, 2)]
    public void HatShowingAltHairSwapsTheHair(string _hair, string _archetype, string _slot8, int _headOverlays)
    {
        PlayerProfile profile = SaveProfile("Ann", _archetype == "BaseMale", _hair, "", "", Color.white);
        build(_archetype, wearing(hat()), profile);
        Assert.Equal(_slot8, Slot(uma, 8));
        Assert.Equal(_headOverlays, uma.GetSlot(0).OverlayCount);
        // The hat's #6B4423 tint reads back as 107,68,35: 0x6B, 0x44, 0x23.
        Assert.Equal("unisex_cowboy_hat: unisex_cowboy_hat 107,68,35,255", Slot(uma, 16));
        if (_headOverlays == 2)
        {
            // With two head overlays, the second is the hair overlay in the hair colour.
            Assert.Equal("unisex_hair_overlay 102,51,0,255", Slot(uma, 0).Split("; ")[1]);
        }
    }

    [Fact]
    public void AltHairColourWinsUnlessCyanAndHiddenAltHairUsesTheAltOverlay()
    {
        PlayerProfile profile = SaveProfile("Ann", true, "male_mohawk", "", "", Color.white);
        // The template's green AltHairColor replaces the hair colour in the head's hair overlay.
        Get("BaseMale").AltHairColor = new Color(0f, 1f, 0f);
        build("BaseMale", wearing(hat()), profile);
        Assert.EndsWith("unisex_hair_overlay 0,255,0,255", Slot(uma, 0));

        ItemValue hidden = hat();
        // ShowAltHair false on the item value hides the hair entirely, and mohawk gets no head
        // overlay either.
        hidden.PropertyOverrides["UMA.ShowAltHair"] = "false";
        build("BaseMale", wearing(hidden), profile);
        Assert.Null(Slot(uma, 8));
        Assert.Equal(1, uma.GetSlot(0).OverlayCount);

        profile.HairName = "male_base_hair";
        // male_base_hair is also hidden, yet the green hair overlay is still added to the head.
        build("BaseMale", wearing(hidden), profile);
        Assert.Null(Slot(uma, 8));
        Assert.EndsWith("unisex_hair_overlay 0,255,0,255", Slot(uma, 0));

        // Setting false on the class property hides the hair the same way.
        build("BaseMale", wearing(hat("false")), profile);
        Assert.Null(Slot(uma, 8));

        // A null second item leaves the hat in slot 16 untouched.
        build("BaseMale", wearing(hat(), null), profile);
        Assert.Equal("unisex_cowboy_hat: unisex_cowboy_hat 107,68,35,255", Slot(uma, 16));
    }

    [Fact]
    public void AtlasSizeComesFromTheCacheElseTheQualityPreference()
    {
        // The first build uses 2048. Quality preference 2 makes the next build use 512, and after
        // a frame the third build reports 4096, which the test name attributes to the cache.
        build("ZombieFarmer");
        Assert.Equal(2048, uma.AtlasSize);
        GamePrefs.Set(EnumGamePrefs.OptionsGfxUMATexQuality, 2);
        build("ZombieFarmer");
        Assert.Equal(512, uma.AtlasSize);
        Frames(1);
        build("ZombieFarmer");
        Assert.Equal(4096, uma.AtlasSize);

        // With the archetypes window open, even ZombieFarmer is built as a player archetype.
        LocalPlayerUI.primaryUI.windowManager.Open("archetypes", true);
        build("ZombieFarmer");
        Assert.True(uma.ArchetypeIsPlayer);
    }

    [Fact]
    public void PregenBuildsNonPlayerHumansOnceThenLoadsThemFromFile()
    {
        // previewTransform is non-public, so it is read by reflection after each pregeneration
        // pass.
        FieldInfo preview = typeof(Archetypes).GetField("previewTransform", BindingFlags.NonPublic | BindingFlags.Instance);
        string cache = Path.Combine(Application.persistentDataPath, "TextureCache");

        // The first pass builds ZombieFarmer, its object is gone after one frame, and one file
        // "ZombieFarmer_0.cache" exists.
        Archetypes.Instance.PregenStatic();
        GameObject built = (GameObject)preview.GetValue(Archetypes.Instance);
        Assert.Equal("ZombieFarmer", built.name);
        Frames(1);
        Assert.True(built == null);
        Assert.Equal(new[] { "ZombieFarmer_0.cache" }, System.Array.ConvertAll(Directory.GetFiles(cache), Path.GetFileName));

        // With the generator's static cache cleared, a second pass leaves previewTransform on a
        // destroyed WolfBase object. ZombieFarmer has a cache and BearBase has none.
        UMAGeneratorBase.ArchetypeTextureCache = null;
        Archetypes.Instance.PregenStatic();
        GameObject last = (GameObject)preview.GetValue(Archetypes.Instance);
        Assert.Equal("WolfBase", last.name);
        Assert.True(last == null);
        Assert.True(ArchetypeTextureCache.Instance.HasTextureCache("ZombieFarmer"));
        Assert.False(ArchetypeTextureCache.Instance.HasTextureCache("BearBase"));
    }
}
