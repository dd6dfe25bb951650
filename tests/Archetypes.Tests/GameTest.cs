/*
 * Base fixture that rebuilds the game's static state for every test and removes it afterwards. The
 * constructor points Application at a fresh copy of the data folder and clears the singletons and
 * caches. Only then does it load all XML and create the UMA generator, so nothing reads the
 * previous test's paths. Because these statics are shared, the assembly attribute turns off
 * parallel tests. The protected helpers build avatars, run frames and format slots and colours for
 * asserts.
 */
using System;
using System.IO;
using System.Linq;
using UMA;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts the game afresh, as the start does: a copy of Data/, an empty user folder, the
/// templates loaded and a UMA generator; "Player1" is the selected profile.
/// </summary>
public abstract class GameTest : IDisposable
{
    /// <summary>
    /// The GUID gives each test instance its own folder, so runs never share or overwrite files.
    /// </summary>
    protected readonly string data = Path.Combine(Path.GetTempPath(), "archetypes-test-" + Guid.NewGuid().ToString("N"));

    protected GameTest()
    {
        string repo = AppContext.BaseDirectory;
        // Walks up from the test binaries to the first folder containing Data/Config. If none
        // exists, GetDirectoryName reaches null at the root and Path.Combine throws.
        while (!Directory.Exists(Path.Combine(repo, "Data", "Config")))
        {
            repo = Path.GetDirectoryName(repo);
        }
        // Copies every file, because tests save config and profiles into this copy.
        foreach (string file in Directory.GetFiles(Path.Combine(repo, "Data"), "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(data, "Data", Path.GetRelativePath(Path.Combine(repo, "Data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        // These must be set before LoadAllXmls, since config and Resources paths are built from
        // them.
        Application.dataPath = Path.Combine(data, "Data");
        Application.persistentDataPath = Path.Combine(data, "User");
        // Clearing these lets the loads below build new instances instead of reusing the previous
        // test's.
        Archetypes.Instance = null;
        UMAGeneratorBase.ArchetypeTextureCache = null;
        GameManager.IsDedicatedServer = false;
        GamePrefs.Set(EnumGamePrefs.OptionsGfxUMATexQuality, 0);
        ProfileSDF.SetSelectedProfile("Player1");
        WorldStaticData.LoadAllXmls();
        // With the stub, AddComponent runs the generator's Awake at once.
        new GameObject("UMAGenerator").AddComponent<UMAGenerator>();
        EntityClass.list[1] = new EntityClass { entityClassName = "playerMale", modelType = typeof(EModelUMA) };
        EntityClass.list[2] = new EntityClass { entityClassName = "animalBear", modelType = typeof(EModelAnimalUMA), ArchetypeName = "BearBase", UMARace = "Bear", UMAGeneratedModelName = "bear", CollidersRagdollAsset = "Entities/AnimalCollidersRagdoll" };
    }

    public void Dispose()
    {
        // Destroys every object with a live behaviour, so the next test's frame loop starts empty;
        // the folder is deleted afterwards.
        EngineLoop.Reset();
        Directory.Delete(data, true);
    }

    protected static Archetype Get(string _name)
    {
        return Archetypes.Instance.GetArchetype(_name);
    }

    /// <summary>
    /// Each Tick sets Time.deltaTime and runs Update once; with the default step, Frames(3)
    /// advances 0.3 seconds of game time.
    /// </summary>
    protected static void Frames(int _count, float _deltaTime = 0.1f)
    {
        for (int i = 0; i < _count; i++)
        {
            EngineLoop.Tick(_deltaTime);
        }
    }

    protected static UMAData NewUMA()
    {
        UMADynamicAvatar avatar = new GameObject("test").AddComponent<UMADynamicAvatar>();
        // Initialize runs before the generator is assigned, so the generator is set on the umaData
        // that Initialize leaves on the avatar.
        avatar.Initialize();
        avatar.umaData.umaGenerator = UMAGenerator.Instance;
        return avatar.umaData;
    }

    protected static UMAData UMAOf(Entity _entity)
    {
        // Inactive objects are included so a hidden model still yields its UMAData. First throws
        // if the entity has none.
        return _entity.GetComponentsInChildren<UMAData>(true).First();
    }

    /// <summary>"mesh: overlay r,g,b,a; ..." for the recipe slot, or null when it is empty.</summary>
    protected static string Slot(UMAData _umaData, int _index)
    {
        SlotData slot = _umaData.GetSlot(_index);
        // For example, a slot "torso" holding one overlay "skin" with the default white gives
        // "torso: skin 255,255,255,255".
        return slot == null ? null : slot.asset.slotName + ": " + string.Join("; ", slot.GetOverlayList().Select(_o => _o.overlayName + " " + _o.GetColor(0)));
    }

    protected static string Bytes(Color _color)
    {
        // Compares colours as bytes, each channel being rounded from its value times 255. For
        // example, (0.5, 0, 1, 1) gives 127.5 → 128, so the result is "128,0,255,255".
        return ((Color32)_color).ToString();
    }

    protected static PlayerProfile SaveProfile(string _name, bool _isMale, string _hair, string _beard, string _eyebrow, Color _skin, string _archetype = "")
    {
        // Hair (0.4, 0.2, 0), blue eyes, black eyebrows and height 0.9 are fixed. The profile
        // returned is the one read back from disk, not the objects passed in.
        UMADnaHumanoid dna = new UMADnaHumanoid { height = 0.9f };
        new ProfileSDF().SaveProfile(_name, new Color(0.4f, 0.2f, 0f), _skin, new Color(0f, 0f, 1f), Color.black, _hair, _beard, _eyebrow, dna, _isMale, _archetype);
        return PlayerProfile.LoadProfile(_name);
    }
}
