// Stand-in for the UMA avatar library's generator and avatar component, and for the game's
// renderer-side helpers around them (texture cache, render textures, atlas sizes). It is not the
// library: a build makes a bone tree, a renderer with a placeholder mesh and material, and an
// animator, and raises the library's events.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UMA.PoseTools;
using UnityEngine;

namespace UMA
{
    public class UMAGeneratorBase : MonoBehaviour
    {
        public static ArchetypeTextureCache ArchetypeTextureCache;

        public bool IsDedicatedServer;
    }

    public class UMAGeneratorBuiltin : UMAGeneratorBase
    {
        readonly List<UMAData> dirtyList = new List<UMAData>();

        public RuntimeAnimatorController characterPreviewController = new RuntimeAnimatorController { name = "characterPreview" };
        public RuntimeAnimatorController bearPreviewController = new RuntimeAnimatorController { name = "bearPreview" };
        public RuntimeAnimatorController wolfPreviewController = new RuntimeAnimatorController { name = "wolfPreview" };
        public RuntimeAnimatorController suvivorController = new RuntimeAnimatorController { name = "survivor" };
        public RuntimeAnimatorController bearController = new RuntimeAnimatorController { name = "bear" };
        public UMAExpressionSet MaleExpressionSet = new UMAExpressionSet { name = "MaleExpressionSet" };
        public UMAExpressionSet FemaleExpressionSet = new UMAExpressionSet { name = "FemaleExpressionSet" };

        public void addDirtyUMA(UMAData _umaData)
        {
            if (!dirtyList.Contains(_umaData))
            {
                dirtyList.Add(_umaData);
            }
        }

        /// <summary>
        /// Builds every queued avatar: the first build makes its skeleton, renderer and animator
        /// and raises OnCharacterCreated, later ones raise OnCharacterUpdated.
        /// </summary>
        public void OnDirtyUpdate()
        {
            UMAData[] queued = dirtyList.ToArray();
            dirtyList.Clear();
            foreach (UMAData umaData in queued)
            {
                if (umaData)
                {
                    build(umaData);
                }
            }
        }

        void Update()
        {
            OnDirtyUpdate();
        }

        void build(UMAData _umaData)
        {
            _umaData.dirty = false;
            bool created = _umaData.umaRoot == null;
            if (created)
            {
                _umaData.umaRoot = new GameObject("Root");
                _umaData.umaRoot.transform.SetParent(_umaData.transform);
                Transform position = bone("Position", bone("Global", _umaData.umaRoot.transform));
                Transform spine = bone("Spine", bone("Hips", position));
                bone("Head", bone("Neck", spine));
                bone("LeftArm", spine);
                bone("RightArm", spine);
                _umaData.myRenderer = new GameObject("UMARenderer").AddComponent<SkinnedMeshRenderer>();
                _umaData.myRenderer.transform.SetParent(_umaData.transform);
                _umaData.animator = _umaData.gameObject.AddComponent<Animator>();
                _umaData.animator.runtimeAnimatorController = _umaData.GetComponent<UMADynamicAvatar>()?.animationController;
            }
            Mesh mesh = new Mesh { name = _umaData.ArchetypeName };
            mesh.SetTriangles(Enumerable.Range(0, 3 * _umaData.umaRecipe.slotDataList.Count(_s => _s != null)).ToArray(), 0);
            _umaData.myRenderer.sharedMesh = mesh;
            Material material = new Material { name = "UMA_" + _umaData.ArchetypeName };
            material.SetTexture("_MainTex", new Texture2D(_umaData.AtlasSize, _umaData.AtlasSize));
            _umaData.myRenderer.materials = new[] { material };
            if (!_umaData.ArchetypeIsPlayer && _umaData.ArchetypeName != "")
            {
                ArchetypeTextureCache?.SaveToFile(_umaData.ArchetypeName);
            }
            _umaData.RaiseBuilt(created);
        }

        static Transform bone(string _name, Transform _parent)
        {
            Transform bone = new GameObject(_name).transform;
            bone.SetParent(_parent);
            return bone;
        }
    }

    public class UMAGenerator : UMAGeneratorBuiltin
    {
        public static UMAGenerator Instance;

        void Awake()
        {
            Instance = this;
        }
    }

    public class UMADynamicAvatar : MonoBehaviour
    {
        public UMAGeneratorBuiltin umaGenerator;
        public UMAData umaData;
        public RuntimeAnimatorController animationController;

        public void Initialize()
        {
            umaData = GetComponent<UMAData>() ?? gameObject.AddComponent<UMAData>();
        }

        /// <summary>Queues the avatar for a build with its current race and recipe.</summary>
        public void UpdateNewRace(bool _keepAnimator)
        {
            umaData.Dirty();
        }
    }

    public class UMAExpressionSet : ScriptableObject
    {
    }
}

/// <summary>
/// The generated textures of non-player archetypes, kept as files in the user folder so that
/// later starts load them instead of building the archetype again.
/// </summary>
public class ArchetypeTextureCache
{
    public static ArchetypeTextureCache Instance;

    readonly HashSet<string> cached = new HashSet<string>();

    public ArchetypeTextureCache()
    {
        Instance = this;
    }

    static string path(string _archetypeName, int _index)
    {
        return Path.Combine(Application.persistentDataPath, "TextureCache", _archetypeName + "_" + _index + ".cache");
    }

    public bool LoadFromFile(string _archetypeName, bool _isPlayer, int _index)
    {
        if (!File.Exists(path(_archetypeName, _index)))
        {
            return false;
        }
        cached.Add(_archetypeName);
        return true;
    }

    public void SaveToFile(string _archetypeName)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path(_archetypeName, 0)));
        File.WriteAllText(path(_archetypeName, 0), _archetypeName);
        cached.Add(_archetypeName);
    }

    public bool HasTextureCache(string _archetypeName)
    {
        return cached.Contains(_archetypeName);
    }
}

/// <summary>Keeps track of the avatars whose render textures it manages.</summary>
public class UMARenderTextureManager
{
    public static readonly UMARenderTextureManager Instance = new UMARenderTextureManager();

    public readonly HashSet<UMA.UMAData> Managed = new HashSet<UMA.UMAData>();

    public void OnCreated(UMA.UMAData _umaData)
    {
        Managed.Add(_umaData);
    }

    public void OnUpdate(UMA.UMAData _umaData)
    {
        Managed.Add(_umaData);
    }

    public void OnDestroyed(UMA.UMAData _umaData)
    {
        Managed.Remove(_umaData);
    }
}

public static class UmaAtlasSizeManager
{
    /// <summary>Atlas size for each step of the UMA texture quality preference.</summary>
    public static readonly int[] QualityTable = { 2048, 1024, 512, 256 };
}
