/*
 * Keeps a shared list of character archetypes and assembles UMA character recipes from them.
 * Archetypes are found by name with the first match winning, and adding a non-customizable one
 * also records it in a ProfileSDF profile. BuildUMA resets a recipe to 32 empty slots, picks
 * colors, then writes the base, profile, preview and equipment layers in that order so later
 * layers overwrite earlier ones at the same slot index, clears masked slots and marks the data
 * dirty. PregenStatic runs that build for non-player archetypes whose cached textures can't be
 * loaded from file. Mesh and overlay names resolve through male, female or unisex prefixes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UMA;
using UnityStandardAssets.ImageEffects;

public class Archetypes
{
    /// <summary>
    /// Set by the first instance constructed; later instances keep their own list but never replace
    /// this reference.
    /// </summary>
    public static Archetypes Instance;

    /// <summary>
    /// Keyed by lowercase slot name; the equipment layer looks up the name of the slot found at
    /// index 8 here to decide how hair shows under headgear.
    /// </summary>
    public static Dictionary<string, UMAAltSlot> AltHairSlots = new Dictionary<string, UMAAltSlot>();

    List<Archetype> archetypes;

    GameObject previewTransform;

    const string preFemale = "female_";
    const string preMale = "male_";
    const string preUni = "unisex_";

    public Archetypes()
    {
        archetypes = new List<Archetype>();

        if (Instance == null)
        {
            Instance = this;
        }
    }

    /// <summary>
    /// Empties the registered instance's list but keeps the instance, so Instance stays non-null
    /// after cleanup.
    /// </summary>
    public static void Cleanup()
    {
        if (Instance != null)
        {
            Instance.archetypes.Clear();
        }
    }

    /// <summary>
    /// Ensures the shared texture cache exists, then makes a first pass that tries to load cached
    /// data from file for each non-player archetype and records success by list index. A second
    /// pass builds the character only for non-player archetypes whose load failed. Player
    /// archetypes are skipped in both passes.
    /// </summary>
    public void PregenStatic()
    {
        if (UMAGeneratorBase.ArchetypeTextureCache == null)
            UMAGeneratorBase.ArchetypeTextureCache = new ArchetypeTextureCache();

        bool[] cachedFromFile = new bool[archetypes.Count];

        // try to load from file
        for(int i = 0; i < archetypes.Count; ++i)
        {
            if (archetypes[i].Type != ArchetypeType.Player)
            {
                // The inner loop runs once, with index 0, and the player flag passed is always
                // false because player archetypes never reach this call.
                for (int j = 0; j < 1; ++j)
                    cachedFromFile[i] = ArchetypeTextureCache.Instance.LoadFromFile(archetypes[i].Name, archetypes[i].Type == ArchetypeType.Player, j);
            }
        }

        // try to build
        for (int i = 0; i < archetypes.Count; ++i)
        {
            if (archetypes[i].Type != ArchetypeType.Player && !cachedFromFile[i])
            {
                BuildBaseUMA(archetypes[i].Name);
            }
        }
    }
    
    /// <summary>
    /// Creates a temporary GameObject with a dynamic avatar wired to the shared generator and runs
    /// the full BuildUMA on it with preview slots shown; the object is destroyed in
    /// UmaData_OnCharacterCreated once its character is created.
    /// </summary>
    void BuildBaseUMA(string archetypeName)
    {
        previewTransform = new GameObject(archetypeName);
        UMADynamicAvatar previewCharacterAvatar = previewTransform.AddComponent<UMADynamicAvatar>();

        previewCharacterAvatar.Initialize();
        previewCharacterAvatar.umaGenerator = UMAGenerator.Instance;
        previewCharacterAvatar.umaData.umaGenerator = UMAGenerator.Instance;
        // Sized to 32 entries, the same count BuildUMA installs with SetSlots.
        previewCharacterAvatar.umaData.umaRecipe.slotDataList = new SlotData[32];

        Archetype archetype = GetArchetype(archetypeName);
        previewCharacterAvatar.umaData.umaRecipe.AddDna(archetype.Dna);

        // Bear and wolf archetypes are not built here: the new object is destroyed at once and no
        // build starts.
        if (archetype.Type == ArchetypeType.Bear || archetype.Type == ArchetypeType.Wolf)
        {
            UnityEngine.Object.DestroyImmediate(previewTransform);
            return;
        }

        if (archetype.IsMale)
            previewCharacterAvatar.umaData.umaRecipe.SetRace(RaceLibrary.Instance.GetRace("HumanMale"));
        else
            previewCharacterAvatar.umaData.umaRecipe.SetRace(RaceLibrary.Instance.GetRace("HumanFemale"));

        UMAGeneratorBuiltin gen = UMAGenerator.Instance;
        if (archetype.Type == ArchetypeType.Bear)
            previewCharacterAvatar.animationController = gen.bearPreviewController;
        else if (archetype.Type == ArchetypeType.Wolf)
            previewCharacterAvatar.animationController = gen.wolfPreviewController;
        else
            previewCharacterAvatar.animationController = gen.characterPreviewController;

        // Registered before the build starts so the temporary object is removed as soon as
        // generation completes.
        previewCharacterAvatar.umaData.OnCharacterCreated += UmaData_OnCharacterCreated;

        previewCharacterAvatar.UpdateNewRace(false);

        Archetypes.BuildUMA(archetype, previewCharacterAvatar.umaData, SlotLibrary.Instance, OverlayLibrary.Instance, null, ProfileSDF.CurrentProfileName(), true);
    }

    /// <summary>
    /// Destroys the preview GameObject once its character is created, so each pregenerated avatar
    /// lives only until generation finishes.
    /// </summary>
    void UmaData_OnCharacterCreated(UMAData obj)
    {
        UnityEngine.Object.DestroyImmediate(obj.gameObject);
    }

    /// <summary>
    /// Adds the archetype only when no entry has the same name, returning true when it was added
    /// and false for a duplicate, which leaves the list and profiles unchanged. A newly added
    /// archetype that can't be customized is also saved into a freshly opened ProfileSDF with its
    /// name and sex.
    /// </summary>
    public bool AddArchtype(Archetype _archetype)
    {
        int index = -1;
        for (int i = 0; i < archetypes.Count; i++)
        {
            if (_archetype.Name == archetypes[i].Name)
            {
                index = i;
                break;
            }
        }

        if (index == -1)
        {
            archetypes.Add(_archetype);

            if (!_archetype.CanCustomize)
            {
                ProfileSDF profile = new ProfileSDF();
                profile.Open();
                profile.SaveArchetype(_archetype.Name, _archetype.IsMale);
            }
        }

        return index == -1;
    }

    /// <summary>
    /// Removes the archetype and its profile entry. An unknown name changes nothing.
    /// </summary>
    public void RemoveArchtype(string _archetypeName)
    {
        int index = -1;
        for (int i = 0; i < archetypes.Count; i++)
        {
            if (_archetypeName == archetypes[i].Name)
            {
                index = i;
                break;
            }
        }

        if (index == -1)
            return;

        ProfileSDF profile = new ProfileSDF();
        profile.Open();
        profile.DeleteProfile(_archetypeName);
        archetypes.RemoveAt(index);
    }

    /// <summary>
    /// Replaces the first entry with the same name in place, keeping its list position, and touches
    /// no profile; an unknown name goes through AddArchtype, so a new non-customizable archetype
    /// also gets its profile saved.
    /// </summary>
    public void SetArchetype(Archetype _archetype)
    {
        bool modified = false;
        for (int i = 0; i < archetypes.Count; i++)
        {
            if (_archetype.Name == archetypes[i].Name)
            {
                archetypes[i] = _archetype;
                modified = true;
                break;
            }
        }

        if (!modified)
        {
            AddArchtype(_archetype);
        }
    }

    /// <summary>
    /// Linear search by exact, case-sensitive name; returns the first match, or null when no
    /// archetype has that name.
    /// </summary>
    public Archetype GetArchetype(string _name)
    {
        for (int i = 0; i < archetypes.Count; i++)
        {
            if (_name == archetypes[i].Name)
            {
                return archetypes[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Builds a new list in stored order, so callers can change it without affecting the
    /// archetypes.
    /// </summary>
    public List<string> GetArchetypeNames()
    {
        List<string> archList = new List<string>();
        for(int i = 0; i < archetypes.Count; i++)
        {
            archList.Add(archetypes[i].Name);
        }
        return archList;
    }

    /// <summary>
    /// Writes the same full list under five file names through ArchetypesFromXml.Save.
    /// </summary>
    public void SaveArchetypesToFile()
    {
        ArchetypesFromXml.Save("archetypes", archetypes);
        ArchetypesFromXml.Save("archetypes2", archetypes);
        ArchetypesFromXml.Save("archetypes3", archetypes);
        ArchetypesFromXml.Save("archetypes4", archetypes);
        ArchetypesFromXml.Save("archetypes5", archetypes);
    }

    /// <summary>
    /// Rebuilds the recipe in _umaData from scratch for the archetype. The hair, eye and skin
    /// arguments are used only when _useCustomColors is true; otherwise SetBodyColors picks profile
    /// or archetype colors. Layers are written in a fixed order so a later one wins at a shared
    /// index: base slots, then profile hair and beard, then preview slots, then equipped items.
    /// Three masking passes then clear the slot indices listed in equipment, preview and base
    /// masks, each only when its own mesh still sits at its index.
    /// </summary>
    public static void BuildUMA(Archetype _archetype, UMAData _umaData, SlotLibrary _slotLib, OverlayLibrary _overlayLib, Entity _entity = null, string _profileName = "", bool _showPreviewSlots = false, bool _useCustomColors = false, Color hair = new Color(), Color eye = new Color(), Color skin = new Color(), PlayerProfile _playerProfile = null)
    {
        Color hairColor = hair;
        Color eyeColor = eye;
        Color skinColor = skin;

        // Clearing DNA and installing 32 empty slots discards anything from an earlier build, so
        // every layer starts from a blank recipe.
        _umaData.umaRecipe.ClearDna();
        _umaData.SetSlots(new SlotData[32]);

        if (!_useCustomColors)
        {
            // set player colors if this is a player and can customize
            SetBodyColors(_archetype, _entity, _profileName, out hairColor, out eyeColor, out skinColor, _playerProfile);
        }

        // base layer
        BuildArchetypeBaseLayer(_archetype, _umaData, SlotLibrary.Instance, OverlayLibrary.Instance, hairColor, eyeColor, skinColor);

        //// custom character layer
        BuildCustomCharacterLayer(_archetype, _umaData, SlotLibrary.Instance, OverlayLibrary.Instance, _entity, _profileName, hairColor, eyeColor, skinColor, _playerProfile);


        // preview base layer
        BuildCharacterPreviewLayer(_archetype, _umaData, SlotLibrary.Instance, OverlayLibrary.Instance, _showPreviewSlots, hairColor, eyeColor, skinColor);


        // equipment HAT layer
        BuildInGameEquipmentLayer(_archetype, _umaData, SlotLibrary.Instance, OverlayLibrary.Instance, _entity, hairColor, eyeColor, skinColor);

        // Equipment masks: an item hides the slots in its mask list only when the slot at the
        // item's index holds the mesh that item resolves to. For example, an item at index 8 with
        // a mask at index 0 clears slot 0 only if slot 8 holds that item's mesh.
        if (_entity is EntityAlive)
        {
            var list = (_entity as EntityAlive).equipment.GetItems();
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == null)
                    continue;

                var item = ItemClass.GetForId(list[i].type);
                if (item == null || item.UmaSlotData == null)
                    continue;

                var slot = _umaData.umaRecipe.GetSlot(item.UmaSlotData.Index);
                if (slot != null && slot.asset.slotName == getMeshName(_archetype, SlotLibrary.Instance, list[i].GetPropertyOverride("UMA.Mesh", item.UmaSlotData.Name)))
                {
                    for (int j = 0; j < item.UmaSlotData.Masks.Count; j++)
                    {
                        var mask = item.UmaSlotData.Masks[j];
                        _umaData.umaRecipe.SetSlot(mask.Index, null);
                    }
                }
            }
        }

        // preview slots
        if (_showPreviewSlots)
        {
            // Preview slots mask with the same check, and only when preview slots were built; a
            // slot already cleared by an equipment mask fails the check, so its own masks are not
            // applied.
            for (int i = 0; i < _archetype.PreviewSlots.Count; ++i)
            {
                var slot = _umaData.umaRecipe.GetSlot(_archetype.PreviewSlots[i].Index);
                if (slot != null && slot.asset.slotName == getMeshName(_archetype, SlotLibrary.Instance, _archetype.PreviewSlots[i].Name))
                {
                    for (int j = 0; j < _archetype.PreviewSlots[i].Masks.Count; j++)
                    {
                        _umaData.umaRecipe.SetSlot(_archetype.PreviewSlots[i].Masks[j].Index, null);
                    }
                }
            }
        }

        // remove equipment based on archetype masks
        for (int i = 0; i < _archetype.BaseSlots.Count; ++i)
        {
            // Base slots mask last with the same check, so a base slot whose index was overwritten
            // by a profile, preview or equipment mesh, or cleared by an earlier mask, no longer
            // hides anything.
            var slot = _umaData.umaRecipe.GetSlot(_archetype.BaseSlots[i].Index);
            if (slot != null && slot.asset.slotName == getMeshName(_archetype, SlotLibrary.Instance, _archetype.BaseSlots[i].Name))
            {
                for (int j = 0; j < _archetype.BaseSlots[i].Masks.Count; j++)
                {
                    _umaData.umaRecipe.SetSlot(_archetype.BaseSlots[i].Masks[j].Index, null);
                }
            }
        }

        if (UMAGeneratorBase.ArchetypeTextureCache == null)
            UMAGeneratorBase.ArchetypeTextureCache = new ArchetypeTextureCache();

        _umaData.ArchetypeName = _archetype.Name;
        // Treated as a player build for Player archetypes, and for any archetype while the window
        // named "archetypes" is open.
        _umaData.ArchetypeIsPlayer = (_archetype.Type == ArchetypeType.Player || LocalPlayerUI.primaryUI.windowManager.IsWindowOpen("archetypes"));

        // cache optimize
        if (ArchetypeTextureCache.Instance.HasTextureCache(_archetype.Name))
        {
            // Archetypes with cached textures get a fixed 4096 atlas; others use the size from the
            // quality table indexed by the UMA texture quality option.
            _umaData.AtlasSize = 4096;
        }
        else
        {
            _umaData.AtlasSize = UmaAtlasSizeManager.QualityTable[GamePrefs.GetInt(EnumGamePrefs.OptionsGfxUMATexQuality)];
        }

        // Merges matching overlays, then marks the data dirty so the new recipe is generated.
        _umaData.umaRecipe.MergeMatchingOverlays();
        _umaData.Dirty(true, true, true);
    }

    /// <summary>
    /// Uses a player profile's colors only for customizable archetypes, taking the profile from a
    /// player entity first, then _playerProfile, then loading it by _profileName. Otherwise, or
    /// when no profile results, as when LoadProfile returns null, the archetype's own hair, eye and
    /// skin colors are used.
    /// </summary>
    static void SetBodyColors(Archetype _archetype, Entity _entity, string _profileName, out Color hairColor, out Color eyeColor, out Color skinColor, PlayerProfile _playerProfile)
    {

        PlayerProfile playerProfile = null;
        if (_archetype.CanCustomize)
        {
            if (_entity is EntityPlayer || _playerProfile != null || _profileName != "")
            {
                if (_entity is EntityPlayer)
                    playerProfile = (_entity as EntityPlayer).playerProfile;
                else if (_playerProfile != null)
                    playerProfile = _playerProfile;
                else
                    playerProfile = PlayerProfile.LoadProfile(_profileName);
            }
        }

        if (playerProfile != null)
        {
            hairColor = playerProfile.HairColor;
            eyeColor = playerProfile.EyeColor;
            skinColor = playerProfile.SkinColor;
        }
        else
        {
            hairColor = _archetype.HairColor;
            eyeColor = _archetype.EyeColor;
            skinColor = _archetype.SkinColor;
        }
    }




    /// <summary>
    /// Only living entities add anything here. Each equipped item with UMA slot data is
    /// instantiated at its own index, and properties on the item instance can override the mesh
    /// name, each overlay name and each tint.
    /// </summary>
    static void BuildInGameEquipmentLayer(Archetype _archetype, UMAData _umaData, SlotLibrary _slotLib, OverlayLibrary _overlayLib, Entity _entity, Color hairColor, Color eyeColor, Color skinColor)
    {
        if (_entity is EntityAlive)
        {
            const int faceSlot = 8;

            // Read before any item is placed, so this holds whatever the base or profile layer put
            // at index 8; the profile layer writes the player's hair to that index.
            var currentHatSlot = _umaData.umaRecipe.GetSlot(faceSlot);

            var items = (_entity as EntityAlive).equipment.GetItems();
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null)
                {
                    ItemClass itemClass = ItemClass.GetForId(items[i].type);
                    if (itemClass != null && itemClass.UmaSlotData != null)
                    {
                        // An item whose mesh name doesn't resolve is skipped entirely, keeping the
                        // earlier slot at its index.
                        string meshId = getMeshName(_archetype, _slotLib, items[i].GetPropertyOverride("UMA.Mesh", itemClass.UmaSlotData.Name));
                        if (meshId != "")
                        {
                            var slot = _slotLib.InstantiateSlot(meshId);

                            for (int j = 0; j < itemClass.UmaSlotData.Textures.Count; j++)
                            {
                                // Overrides are looked up per texture index, as UMA.Overlay0,
                                // UMA.Overlay0Tint and so on; unresolved overlays are skipped
                                // while the slot itself is still placed.
                                string overlayName = getOverlayName(_archetype, _overlayLib, items[i].GetPropertyOverride("UMA.Overlay" + j, itemClass.UmaSlotData.Textures[j]));

                                if (overlayName != "")
                                {
                                    var textureSlot = _overlayLib.InstantiateOverlay(overlayName);
                                    // Tints go through getColorFromString, so keywords such as
                                    // "hair" or "skin" follow the current body colors.
                                    Color32 color = getColorFromString(items[i].GetPropertyOverride("UMA.Overlay" + j + "Tint", itemClass.UmaSlotData.Colors[j]), hairColor, eyeColor, skinColor);
                                    textureSlot.SetColor(0, color);
                                    slot.AddOverlay(textureSlot);
                                }
                            }

                            _umaData.umaRecipe.SetSlot(itemClass.UmaSlotData.Index, slot);
                        }
                    }
                }
            }

            // hair slot
            if (currentHatSlot != null)
            {
                // Runs once for each head item, and only when index 8 held a slot before equipment
                // was applied.
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] == null)
                        continue;

                    var itemClass = ItemClass.GetForId(items[i].type);
                    // Only items whose EquipmentSlot is Head take part in the hat and hair handling.
                    if (itemClass == null || itemClass.UmaSlotData == null || itemClass.UmaSlotData.EquipmentSlot != EquipmentSlots.Head)
                        continue;

                    // The class property UMA.ShowAltHair gives the default and the item instance
                    // can override it; with neither set, the alternate hair path is off.
                    string showHair = "false";
                    if (itemClass.Properties.Values.ContainsKey("UMA.ShowAltHair"))
                        showHair = itemClass.Properties.Values["UMA.ShowAltHair"];

                    // show custom hat and hair
                    if (StringParsers.ParseBool(items[i].GetPropertyOverride("UMA.ShowAltHair", showHair)))
                    {
                        UMAAltSlot altSlot;
                        // Looks up an alternate entry for the mesh that was at index 8, by its
                        // lowercase name.
                        if (Archetypes.AltHairSlots.TryGetValue(currentHatSlot.asset.slotName.ToLower(), out altSlot))
                        {
                            List<OverlayData> overlays = new List<OverlayData>();
                            for (int j = 0; j < altSlot.SlotData.Textures.Count; j++)
                            {
                                // Each alternate texture is tinted by its color keyword or value;
                                // null overlays are dropped from the list.
                                OverlayData newOverlay = _overlayLib.InstantiateOverlay(getOverlayName(_archetype, _overlayLib, altSlot.SlotData.Textures[j]), getColorFromString(altSlot.SlotData.Colors[j], hairColor, eyeColor, skinColor));
                                if (newOverlay != null)
                                {
                                    overlays.Add(newOverlay);
                                }
                            }

                            // slot
                            if (altSlot.SlotData.Name != "")
                            {
                                // An alternate with a mesh name replaces index 8 with that mesh
                                // carrying the collected overlays.
                                _umaData.SetSlot(faceSlot, _slotLib.InstantiateSlot(getMeshName(_archetype, _slotLib, altSlot.SlotData.Name), overlays));
                            }
                            // overlay instead
                            else
                            {
                                // Without a mesh name, the overlays go onto slot 0 and index 8 is
                                // cleared; with no overlays nothing changes apart from a log line.
                                if (overlays.Count > 0)
                                {
                                    var hairSlot = _umaData.GetSlot(0);
                                    if (hairSlot != null)
                                    {
                                        // Slot 0 takes extra overlays only while it has fewer than
                                        // two: with one overlay, adding one makes two, and a later
                                        // head item then sees two and adds nothing.
                                        if (hairSlot.OverlayCount < 2)
                                        {

                                            for (int j = 0; j < overlays.Count; j++)
                                            {
                                                hairSlot.AddOverlay(overlays[j]);
                                            }

                                            _umaData.SetSlot(0, hairSlot);
                                        }
                                    }
                                    // Index 8 is cleared even when slot 0 is missing or already
                                    // has two overlays.
                                    _umaData.SetSlot(faceSlot, null);
                                }
                                else
                                {
                                    Log.Out(currentHatSlot.asset.slotName + " has no overlay data and no slot mesh data");
                                }
                            }
                        }
                        else
                        {
                            // Names with no alternate entry fall back by substring: shaggy, dread
                            // and afro map to fixed hat meshes tinted with the hair color, and any
                            // other name gets hair_overlay on slot 0 with index 8 cleared.
                            Log.Out("Alt slots does not contain " + currentHatSlot.asset.slotName + "!");
                            
                            // this is a workaround for a slot that doesn't have any mesh and basically wants the existing hair replaced
                            if (currentHatSlot.asset.slotName.Contains("shaggy"))
                            {
                                _umaData.SetSlot(faceSlot, _slotLib.InstantiateSlot(getMeshName(_archetype, _slotLib, "shaggy_hair_hat"),
                                    new List<OverlayData>()
                                    {
                                        _overlayLib.InstantiateOverlay(getOverlayName(_archetype, _overlayLib, "shaggy_hair"), hairColor)
                                    }));
                            }
                            else if (currentHatSlot.asset.slotName.Contains("dread"))
                            {
                                _umaData.SetSlot(faceSlot, _slotLib.InstantiateSlot(getMeshName(_archetype, _slotLib, "hair_dreads_hat"),
                                    new List<OverlayData>()
                                    {
                                        _overlayLib.InstantiateOverlay(getOverlayName(_archetype, _overlayLib, "hair_dreads_hat"), hairColor)
                                    }));
                            }
                            else if (currentHatSlot.asset.slotName.Contains("afro"))
                            {
                                _umaData.SetSlot(faceSlot, _slotLib.InstantiateSlot(getMeshName(_archetype, _slotLib, "hair_afro_hat"),
                                    new List<OverlayData>()
                                    {
                                        _overlayLib.InstantiateOverlay(getOverlayName(_archetype, _overlayLib, "hair_afro"), hairColor)
                                    }));
                            }
                            // overlay instead
                            else
                            {
                                var hairSlot = _umaData.GetSlot(0);
                                if (hairSlot != null)
                                {
                                    if (hairSlot.OverlayCount < 2)
                                    {
                                        _umaData.SetSlot(faceSlot, null);
                                        // When AltHairColor is exactly Color.cyan the resolved
                                        // hair color tints the overlay; any other value is used
                                        // directly.
                                        hairSlot.AddOverlay(_overlayLib.InstantiateOverlay(getOverlayName(_archetype, _overlayLib, "hair_overlay"), _archetype.AltHairColor != Color.cyan ? _archetype.AltHairColor : hairColor));
                                        _umaData.SetSlot(0, hairSlot);
                                    }
                                }
                            }
                        }
                    }
                    // show player custom hair
                    else
                    {
                        // With the alternate path off, index 8 is cleared whenever slot 0 exists
                        // with fewer than two overlays, and an AltOverlay registered for that hat
                        // slot name is added to slot 0 using the same cyan rule for its color.
                        var hairSlot = _umaData.GetSlot(0);
                        if (hairSlot != null && hairSlot.OverlayCount < 2)
                        {
                            string hatSlotName = currentHatSlot.asset.slotName.ToLower();
                            _umaData.SetSlot(faceSlot, null);

                            if (AltHairSlots.ContainsKey(hatSlotName) && AltHairSlots[hatSlotName].AltOverlay != null)
                            {

                                hairSlot.AddOverlay(_overlayLib.InstantiateOverlay(getOverlayName(_archetype, _overlayLib, AltHairSlots[hatSlotName].AltOverlay), _archetype.AltHairColor != Color.cyan ? _archetype.AltHairColor : hairColor));

                                _umaData.SetSlot(0, hairSlot);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolves PreviewSlots the same way the base layer resolves BaseSlots, only when
    /// _showPreviewSlots is true; each preview slot overwrites whatever earlier layers put at its
    /// index.
    /// </summary>
    static void BuildCharacterPreviewLayer(Archetype _archetype, UMAData _umaData, SlotLibrary _slotLib, OverlayLibrary _overlayLib, bool _showPreviewSlots, Color _hairColor, Color _eyeColor, Color _skinColor)
    {
        if (_showPreviewSlots)
        {
            for (int i = 0; i < _archetype.PreviewSlots.Count; ++i)
            {
                string slotName = getMeshName(_archetype, _slotLib, _archetype.PreviewSlots[i].Name);
                if (slotName != "")
                {
                    var slot = _slotLib.InstantiateSlot(slotName);

                    for (int j = 0; j < _archetype.PreviewSlots[i].Textures.Count; ++j)
                    {
                        string overlayName = getOverlayName(_archetype, _overlayLib, _archetype.PreviewSlots[i].Textures[j]);
                        if (overlayName != "")
                        {
                            var textureSlot = _overlayLib.InstantiateOverlay(overlayName);
                            textureSlot.SetColor(0, getColorFromString(_archetype.PreviewSlots[i].Colors[j], _hairColor, _eyeColor, _skinColor));

                            slot.AddOverlay(textureSlot);
                        }
                    }
                    _umaData.umaRecipe.SetSlot(_archetype.PreviewSlots[i].Index, slot);
                }
            }
        }
    }

    /// <summary>
    /// Applies a player profile only for customizable archetypes given a player entity, a profile
    /// name or a profile object, choosing the profile in that order. The profile's DNA replaces the
    /// archetype DNA added by the base layer.
    /// </summary>
    static void BuildCustomCharacterLayer(Archetype _archetype, UMAData _umaData, SlotLibrary _slotLib, OverlayLibrary _overlayLib, Entity _entity, string _profileName, Color hairColor, Color eyeColor, Color skinColor, PlayerProfile playerProfile)
    {
        if (_archetype.CanCustomize == true && (_entity is EntityPlayer || _profileName != "" || playerProfile != null))
        {
            PlayerProfile localPlayerProfile = null;
            if (_entity is EntityPlayer)
            {
                localPlayerProfile = (_entity as EntityPlayer).playerProfile;
            }
            else if (playerProfile != null)
            {
                localPlayerProfile = playerProfile;
            }
            else
            {                
                localPlayerProfile = PlayerProfile.LoadProfile(_profileName);
            }

            if (localPlayerProfile != null)
            {
                _umaData.umaRecipe.ClearDna();
                _umaData.umaRecipe.AddDna(localPlayerProfile.Dna);

                // Profile hair goes to index 8 and beard to index 26, overwriting base-layer slots
                // there.
                int hairSlot = 8;
                int beardSlot = 26;

                // The library check uses the raw profile name, while the instantiated mesh goes
                // through prefix resolution. A name missing from the library clears the index; a
                // slot whose asset has no tags is not placed, so the earlier slot at that index
                // stays.
                if (_slotLib.ContainsSlot(localPlayerProfile.HairName))
                {
                    var newHairSlot = _slotLib.InstantiateSlot(getMeshName(_archetype, _slotLib, localPlayerProfile.HairName));
                    if (newHairSlot != null && newHairSlot.asset.tags.Length > 0)
                    {
                        for (int i = 0; i < newHairSlot.asset.tags.Length; i++)
                        {
                            // Each asset tag names an overlay, resolved with the same prefix rules
                            // and tinted with the hair color; a null overlay is skipped.
                            var overlay = _overlayLib.InstantiateOverlay(getOverlayName(_archetype, _overlayLib, newHairSlot.asset.tags[i]));
                            if (overlay == null)
                                continue;
                            overlay.SetColor(0, hairColor);
                            newHairSlot.AddOverlay(overlay);
                            
                        }
                        _umaData.umaRecipe.SetSlot(hairSlot, newHairSlot);
                    }
                }
                else
                {
                    _umaData.umaRecipe.slotDataList[hairSlot] = null;
                }

                if (_slotLib.ContainsSlot(localPlayerProfile.BeardName))
                {
                    var newBeardSlot = _slotLib.InstantiateSlot(getMeshName(_archetype, _slotLib, localPlayerProfile.BeardName));
                    if (newBeardSlot != null && newBeardSlot.asset.tags.Length > 0)
                    {
                        for(int i = 0; i < newBeardSlot.asset.tags.Length; i++)
                        {
                            var overlay = _overlayLib.InstantiateOverlay(getOverlayName(_archetype, _overlayLib, newBeardSlot.asset.tags[i]));
                            if (overlay == null)
                                continue;
                            
                            // Beard overlays take the hair color too.
                            overlay.SetColor(0, hairColor);
                            newBeardSlot.AddOverlay(overlay);
                            
                        }
                        _umaData.umaRecipe.SetSlot(beardSlot, newBeardSlot);
                    }
                }
                else
                {
                    _umaData.umaRecipe.slotDataList[beardSlot] = null;
                }
            }
        }
    }

    /// <summary>
    /// Adds the archetype DNA to the recipe and places each base slot at its Index with one overlay
    /// per texture, colored from the Colors entry at the same position. Slots whose mesh name
    /// doesn't resolve are skipped, as are individual unresolved overlays.
    /// </summary>
    static void BuildArchetypeBaseLayer(Archetype _archetype, UMAData _umaData, SlotLibrary _slotLib, OverlayLibrary _overlayLib, Color hairColor, Color eyeColor, Color skinColor)
    {
        _umaData.umaRecipe.AddDna(_archetype.Dna);

        for (int i = 0; i < _archetype.BaseSlots.Count; ++i)
        {
            string slotName = getMeshName(_archetype, _slotLib, _archetype.BaseSlots[i].Name);
            if (slotName != "")
            {
                var slot = _slotLib.InstantiateSlot(slotName);

                for (int j = 0; j < _archetype.BaseSlots[i].Textures.Count; ++j)
                {
                    string overlayName = getOverlayName(_archetype, _overlayLib, _archetype.BaseSlots[i].Textures[j]);                    
                    if (overlayName != "")
                    {
                        var textureSlot = _overlayLib.InstantiateOverlay(overlayName);
                        textureSlot.SetColor(0, getColorFromString(_archetype.BaseSlots[i].Colors[j], hairColor, eyeColor, skinColor));
                        slot.AddOverlay(textureSlot);
                    }
                }
                _umaData.umaRecipe.SetSlot(_archetype.BaseSlots[i].Index, slot);
            }
        }
    }

    /// <summary>
    /// Maps keywords to colors: none, white and clear give white; skin, hair, and eyes or eye give
    /// the passed body colors; anything else is parsed as a literal. Matching is case-sensitive, so
    /// "Hair" goes to the parser, which returns white because it has no comma and fewer than six
    /// characters.
    /// </summary>
    protected static UnityEngine.Color getColorFromString(string color, Color hairColor, Color eyeColor, Color skinColor)
    {
        switch (color)
        {
            case "none":
            case "white":
            case "clear":
                return Color.white;
            case "skin":
                return skinColor;
            case "hair":
                return hairColor;
            case "eyes":
            case "eye":
                return eyeColor;
            default:
                return parseColorString(color);
        }
    }

    /// <summary>
    /// Accepts comma-separated components, passed to StringParsers.ParseColor32, or six hex digits
    /// with optional '#' and spaces, returned fully opaque. Null and short strings give white.
    /// Example: "#FF8000" passes the length check, becomes "FF8000" and yields 255, 128, 0, 255.
    /// Characters past the sixth are ignored, and non-hex digits make byte.Parse throw a
    /// FormatException.
    /// </summary>
    protected static UnityEngine.Color parseColorString(string color)
    {
        if (color == null)
            return UnityEngine.Color.white;

        if (color.Contains(","))
        {
            return StringParsers.ParseColor32(color);
        }
        else
        {
            if (color.Length < 6) return UnityEngine.Color.white;

            color = color.Replace("#", "").Replace(" ", "");
            // Checked again after stripping, because removing '#' and spaces can shorten the
            // string: "#FFF 0" passes the first check with six characters but becomes "FFF0".
            if (color.Length < 6) return UnityEngine.Color.white;
            byte red = byte.Parse(color.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            byte green = byte.Parse(color.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            byte blue = byte.Parse(color.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);

            return new UnityEngine.Color32(red, green, blue, 255);
        }

    }

    /// <summary>
    /// A name already starting with male_, female_ or unisex_ is used as is; otherwise the
    /// archetype's male_ or female_ form is tried, then unisex_. The chosen name must exist in the
    /// library or the result is empty. Example for a female archetype and "boots": "female_boots"
    /// if present, else "unisex_boots" if present, else "".
    /// </summary>
    protected static string getMeshName(Archetype a, SlotLibrary slotLibrary, string name)
    {
        string slotName = (a.IsMale == true ? preMale : preFemale) + name;
        if (name.StartsWith(preMale) || name.StartsWith(preFemale) || name.StartsWith(preUni))
        {
            slotName = name;
        }
        else if (!slotLibrary.ContainsSlot(slotName))
        {
            slotName = preUni + name;
        }

        if (!slotLibrary.ContainsSlot(slotName))
        {
            slotName = "";
        }
        return slotName;
    }

    /// <summary>
    /// Same resolution as getMeshName, checked against the overlay library; an empty result means
    /// no overlay exists under the chosen name.
    /// </summary>
    protected static string getOverlayName(Archetype a, OverlayLibrary overlayLibrary, string name)
    {
        string overlayName = (a.IsMale == true ? preMale : preFemale) + name;
        if (name.StartsWith(preMale) || name.StartsWith(preFemale) || name.StartsWith(preUni))
        {
            overlayName = name;
        }
        else if (!overlayLibrary.ContainsOverlay(overlayName))
        {
            overlayName = preUni + name;
        }

        if (!overlayLibrary.ContainsOverlay(overlayName))
        {
            overlayName = "";
        }

        return overlayName;
    }    
}
