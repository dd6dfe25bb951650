/*
 * Drives the character system from the console. Main reads options, points Application at the data
 * and user folders, loads the libraries and static data, pregenerates archetype textures and
 * reports which came from cache. It then spawns a local player wearing a hat and a bear and prints
 * their built recipes. Finally it opens the archetypes window and loops over standard input,
 * delivering each command to a child control, ticking the engine and printing the window, until
 * input ends, quit is typed or the window closes. Every wait is a fixed number of EngineLoop ticks
 * of FrameTime seconds.
 */
using System;
using System.IO;
using System.Linq;
using UMA;
using UMA.PoseTools;
using UnityEngine;

/// <summary>
/// Does the engine's and the game's part: loads the data, pregenerates the archetypes, spawns a
/// player and a bear, then opens the customisation window and delivers the user's actions read
/// from standard input, one a line.
/// </summary>
public static class Program
{
    /// <summary>
    /// Each tick advances 0.1 s, so frames(2) is 0.2 s.
    /// </summary>
    const float FrameTime = 0.1f;

    public static int Main(string[] _args)
    {
        // Only --profile is required; without it Main prints usage and returns 2.
        string profile = option(_args, "--profile", null);
        if (profile == null)
        {
            Console.Error.WriteLine("usage: --profile NAME [--data DIR] [--user DIR]");
            return 2;
        }
        // --data defaults to the folder findData finds and --user to Application's current
        // persistentDataPath; both are made absolute before anything reads them.
        Application.dataPath = Path.GetFullPath(option(_args, "--data", findData()));
        Application.persistentDataPath = Path.GetFullPath(option(_args, "--user", Application.persistentDataPath));
        // Set before any profile is loaded; printWindow reports it through CurrentProfileName.
        ProfileSDF.SetSelectedProfile(profile);
        Console.WriteLine($"data: {Application.dataPath}\nuser: {Application.persistentDataPath}\nprofile: {profile}");

        // The game's start: the UMA library, the static data and the generator.
        _ = SlotLibrary.Instance;
        _ = OverlayLibrary.Instance;
        _ = RaceLibrary.Instance;
        WorldStaticData.LoadAllXmls();
        // Created before pregeneration and before any entity, so both run with a generator
        // present.
        new GameObject("UMAGenerator").AddComponent<UMAGenerator>();

        Archetypes.Instance.PregenStatic();
        string[] names = Archetypes.Instance.GetArchetypeNames().ToArray();
        // Cache state is sampled before the frames run: an archetype uncached here but cached
        // after frames(3) is reported as built, one cached both times as loaded, one never cached
        // as not pregenerated.
        bool[] fromCache = names.Select(ArchetypeTextureCache.Instance.HasTextureCache).ToArray();
        frames(3);
        for (int i = 0; i < names.Length; i++)
        {
            Archetype archetype = Archetypes.Instance.GetArchetype(names[i]);
            string how = fromCache[i] ? "loaded from cache" : ArchetypeTextureCache.Instance.HasTextureCache(names[i]) ? "built" : "not pregenerated";
            Console.WriteLine($"archetype {names[i]} ({archetype.Type}): {how}");
        }

        // The world: a local player wearing a hat, and a bear.
        World world = new World();
        // Class ids 1 and 2 are the keys CreateEntity is called with below.
        EntityClass.list[1] = new EntityClass { entityClassName = "playerMale", modelType = typeof(EModelUMA), HasRagdoll = true };
        EntityClass.list[2] = new EntityClass { entityClassName = "animalBear", modelType = typeof(EModelAnimalUMA), ArchetypeName = "BearBase", UMARace = "Bear", UMAGeneratedModelName = "bearModel", CollidersRagdollAsset = "Entities/AnimalCollidersRagdoll", HasRagdoll = true };
        // Head slot at layer 2 gives recipe index 2 * 8 + 0 = 16. The band overlay's colour is the
        // word "hair" rather than a hex value.
        UMASlot hat = new UMASlot(EquipmentSlots.Head, 2, "cowboy_hat");
        hat.AddTexture("cowboy_hat", "#6B4423");
        hat.AddTexture("cowboy_hat_band", "hair");
        ItemClass.list[1] = new ItemClass { Name = "apparelCowboyHat", UmaSlotData = hat };
        ItemClass.list[1].Properties.Values["UMA.ShowAltHair"] = "true";
        // Profile and hat are set in the callback, which CreateEntity runs before adding and
        // initialising the model, so the model is built with both.
        EntityPlayerLocal player = EntityFactory.CreateEntity<EntityPlayerLocal>(1, world, _p =>
        {
            _p.playerProfile = PlayerProfile.LoadProfile(profile);
            // Equipment slot 0 gets item type 1, the hat class registered above.
            _p.equipment.SetSlotItem(0, new ItemValue(1));
        });
        EntityAlive bear = EntityFactory.CreateEntity<EntityAlive>(2, world);
        // Waits at most 10 ticks (1 s) for both avatars to get a umaRoot; describe runs afterwards
        // either way.
        for (int i = 0; i < 10 && (avatar(player).umaRoot == null || avatar(bear).umaRoot == null); i++)
        {
            frames(1);
        }
        describe("player", player);
        describe("bear", bear);

        // The customisation window.
        GUIWindowManager windowManager = LocalPlayerUI.primaryUI.windowManager;
        windowManager.Open("archetypes", true);
        XUiC_ArchetypesWindowGroup window = (XUiC_ArchetypesWindowGroup)windowManager.GetWindowGroup("archetypes").Controller;
        // Two ticks let the window build before the first print.
        frames(2);
        printWindow(window);
        string line;
        // Stops at end of input or on a line that is quit after trimming.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            Console.WriteLine("> " + line);
            try
            {
                // Extra spaces between words are dropped. A refused or malformed command skips the
                // tick and print; an exception is reported and the loop goes on.
                if (!deliver(window, line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                {
                    continue;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
                continue;
            }
            frames(2);
            // A command can close the window; the loop then reports whether the profiles options
            // window is open and stops.
            if (!windowManager.IsWindowOpen("archetypes"))
            {
                Console.WriteLine("window closed; open: " + XUiC_OptionsProfiles.ID + " " + windowManager.IsWindowOpen(XUiC_OptionsProfiles.ID));
                break;
            }
            printWindow(window);
        }
        return 0;
    }

    /// <summary>
    /// One action, as a click, a choice or a colour pick on the control with that id.
    /// </summary>
    static bool deliver(XUiController _window, string[] _words)
    {
        // The id is always the second word; control is null when it is missing or unknown, and the
        // null-conditional calls below turn that into false.
        XUiController control = _words.Length > 1 ? _window.GetChildById(_words[1]) : null;
        bool taken;
        // Each case needs an exact word count: "select layerSelector 3" calls Select(3) on that
        // control, while "select layerSelector x" fails TryParse and falls to default.
        switch (_words.Length > 0 ? _words[0] : "")
        {
            case "click" when _words.Length == 2:
                taken = control?.Press() ?? false;
                break;
            case "select" when _words.Length == 3 && int.TryParse(_words[2], out int index):
                taken = control?.Select(index) ?? false;
                break;
            case "color" when _words.Length == 3:
                taken = control?.PickColor(StringParsers.ParseColor32(_words[2])) ?? false;
                break;
            default:
                Console.WriteLine("error: expected 'click ID', 'select ID INDEX', 'color ID R,G,B' or 'quit'");
                return false;
        }
        // Every case that reaches this point has at least two words, so _words[1] exists; false
        // makes Main skip the tick.
        if (!taken)
        {
            Console.WriteLine(control == null ? $"error: no control '{_words[1]}'" : $"error: '{_words[1]}' does not take '{_words[0]}' (or the value is out of range)");
        }
        return taken;
    }

    static void printWindow(XUiC_ArchetypesWindowGroup _window)
    {
        Console.WriteLine("window: " + string.Join(", ", _window.BindingValues.Select(_b => _b.Key + "=" + _b.Value)));
        // Profile mode prints the profile, template mode the selectors; playerProfile decides
        // which.
        if (_window.playerProfile != null)
        {
            PlayerProfile p = _window.playerProfile;
            Console.WriteLine($"  profile {ProfileSDF.CurrentProfileName()}: archetype '{p.Archetype}', {(p.IsMale ? "male" : "female")}, hair '{p.HairName}', beard '{p.BeardName}', eyebrows '{p.EyebrowName}'");
            Console.WriteLine($"  colours: skin {(Color32)p.SkinColor}, hair {(Color32)p.HairColor}, eyes {(Color32)p.EyeColor}, eyebrows {(Color32)p.EyebrowColor}; unsaved changes: {_window.HasChanges}");
        }
        else
        {
            // Both helpers cast without checks, so an unknown id throws, which Main's catch
            // reports.
            string selector(string _id) => ((XUiC_Selector)_window.GetChildById(_id)).SelectedIndex.ToString();
            string label(string _id) => ((XUiV_Label)_window.GetChildById(_id).ViewComponent).Text;
            Color32 colour = _window.GetChildById("colorSlot").GetChildByType<XUiC_ColorPicker>().SelectedColor;
            Console.WriteLine($"  template {_window.archetype.Name}: slot {selector("slotSelector")}, layer {selector("layerSelector")}, overlay {selector("overlaySelector")}: '{label("slotName")}' / '{label("overlayName")}', colour {colour}; unsaved changes: {_window.HasChanges}");
        }
        // DNA and the preview recipe print in both modes.
        Console.WriteLine("  dna: " + string.Join(", ", _window.GetChildByType<XUiC_ArchetypeDnaList>().BindingValues.Select(_b => _b.Key + "=" + _b.Value)));
        printRecipe("  preview", _window.GetChildByType<XUiC_ArchetypePreviewWindow>().archetypePreview.avatar.umaData);
    }

    static void describe(string _what, Entity _entity)
    {
        // Needs a built avatar: umaRoot, the renderer and the animator are dereferenced without
        // checks.
        UMAData umaData = avatar(_entity);
        EModelBase model = _entity.GetComponent<EModelBase>();
        printRecipe(_what, umaData);
        Transform position = umaData.umaRoot.transform.FindInChilds("Position");
        SkinnedMeshRenderer renderer = umaData.myRenderer;
        Console.WriteLine($"  created: {position.GetComponentsInChildren<Collider>().Length} colliders under {position.name} ({position.tag}), controller {model.avatarController.GetType().Name}, " +
            $"{renderer.materials.Length} materials and {renderer.sharedMesh.subMeshCount} submeshes (fur: {(renderer.materials.Length > 1 ? renderer.materials[1].name : "none")})");
        UMAExpressionPlayer expressions = umaData.animator.GetComponent<UMAExpressionPlayer>();
        // Values pair with PoseNames by index; only non-zero ones are printed.
        float[] values = expressions.Values;
        Console.WriteLine($"  expressions: set {expressions.expressionSet?.name ?? "none"}, blinking {expressions.enableBlinking} ({expressions.minBlinkDelay}-{expressions.maxBlinkDelay} s), saccades {expressions.enableSaccades}, " +
            $"eyes only {!expressions.overrideMecanimHead && expressions.overrideMecanimEyes}, values: " +
            string.Join(", ", ExpressionPlayer.PoseNames.Select((_n, _i) => (_n, values[_i])).Where(_v => _v.Item2 != 0f).Select(_v => $"{_v._n}={_v.Item2}")));
    }

    static void printRecipe(string _what, UMAData _umaData)
    {
        Console.WriteLine($"{_what}: template {_umaData.ArchetypeName}, race {_umaData.umaRecipe.raceData?.raceName}, atlas {_umaData.AtlasSize}");
        // Printed by recipe index, layer * 8 + slot; null entries are skipped, so gaps mark unused
        // slots.
        SlotData[] slots = _umaData.umaRecipe.slotDataList;
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i] != null)
            {
                Console.WriteLine($"  {i,2}: {slots[i].asset.slotName} [{string.Join(", ", slots[i].GetOverlayList().Select(_o => $"{_o.overlayName} {_o.GetColor(0)}"))}]");
            }
        }
    }

    static UMAData avatar(Entity _entity)
    {
        // Includes inactive children; null when the entity has no UMAData.
        return _entity.GetComponentsInChildren<UMAData>(true).FirstOrDefault();
    }

    static void frames(int _count)
    {
        for (int i = 0; i < _count; i++)
        {
            EngineLoop.Tick(FrameTime);
        }
    }

    static string option(string[] _args, string _name, string _default)
    {
        int i = Array.IndexOf(_args, _name);
        // A flag given last with no value counts as absent and yields the default.
        return i >= 0 && i + 1 < _args.Length ? _args[i + 1] : _default;
    }

    /// <summary>
    /// The repository's Data folder, looked for from the working folder upwards.
    /// </summary>
    static string findData()
    {
        for (DirectoryInfo dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "Data", "Config", "archetypes.xml")))
            {
                return Path.Combine(dir.FullName, "Data");
            }
        }
        return "Data";
    }
}
