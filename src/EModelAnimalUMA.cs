/*
 * Builds an animal entity's model at runtime as a UMA avatar, using the entity class's race,
 * archetype and generated model name. Init reads the class data, falls back to the "BearBase"
 * archetype when lookup gives null, and calls createModel, which does nothing without a model
 * parent. generateOneUMA creates the avatar, applies DNA and race to its recipe and hooks
 * onCharacterCreated. onCharacterCreated adds colliders, an avatar controller, a fur layer and
 * facial expressions, then hooks onCharacterUpdated, which unhooks itself once it has run. Loaded
 * fur materials are cached in a static dictionary shared by every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;
using UMA;
using UMA.PoseTools;

[Preserve]
public class EModelAnimalUMA : EModelStandard
{
    public UMA.UMAData umaData;
    public RuntimeAnimatorController animationController;

    public float atlasResolutionScale;

    protected int lastScreenWidth;
    protected bool isTextureDirty;
    protected bool hadFocus = true;
    protected bool wasFullscreen;
    protected string raceName;

    protected Archetype archetype;

    public void Awake()
    {
        lastScreenWidth = Screen.width;
        wasFullscreen = Screen.fullScreen;
        // Tells the shared generator whether this process is a dedicated server before any avatar
        // is generated.
        UMAGenerator.Instance.IsDedicatedServer = GameManager.IsDedicatedServer;
    }

    public override void Init(World _world, Entity _entity)
    {
        entity = _entity;
        ragdollChance = EntityClass.list[entity.entityClass].RagdollOnDeathChance;
        bHasRagdoll = EntityClass.list[entity.entityClass].HasRagdoll;
        raceName = EntityClass.list[entity.entityClass].UMARace;
        modelName = EntityClass.list[entity.entityClass].UMAGeneratedModelName;

        string archetypeName = EntityClass.list[entity.entityClass].ArchetypeName;
        archetype = Archetypes.Instance.GetArchetype(archetypeName);

        // An unknown archetype name falls back to "BearBase", so later reads of archetype.IsMale
        // and archetype.ExpressionData have an object to read.
        if (archetype == null)
        {
            archetype = Archetypes.Instance.GetArchetype("BearBase");
        }

        // When no model parent is found, createModel returns early and SwitchModelAndView is
        // skipped, leaving modelTransform unset.
        modelTransformParent = FindModel(transform);
        createModel(_world, EntityClass.list[entity.entityClass]);

        if (modelTransformParent != null)
        {
            SwitchModelAndView(false, archetype.IsMale);
        }
    }

    protected override void createModel(World _world, EntityClass _ec)
    {
        if (modelTransformParent == null)
        {
            return;
        }
        _ec.mesh = null;

        // The transform is available at once, but colliders, controller and fur are set up only
        // later, when OnCharacterCreated fires.
        Transform umaGameObject = generateOneUMA(_ec);

        umaGameObject.parent = modelTransformParent.transform;
        umaGameObject.name = modelName;
        umaGameObject.localPosition = _ec.ModelTransformAdjust;
        umaGameObject.localEulerAngles = Vector3.zero;
        umaGameObject.gameObject.SetActive(true);

        // The generated root gets the body tag so it is recognised as this entity's body.
        umaGameObject.tag = "E_BP_Body";
        umaGameObject.gameObject.AddComponent<AnimationEventBridge>();

        modelTransform = umaGameObject;
    }

    /// <summary>
    /// Instantiates and sets up a UMA.
    /// </summary>
    /// <param name="_ec"> The EntityClass </param>
    protected virtual Transform generateOneUMA(EntityClass _ec)
    {
        GameObject avatarObject = new GameObject("Generated Character");

        UMADynamicAvatar dynamicAvatar = avatarObject.AddComponent<UMADynamicAvatar>();
        dynamicAvatar.Initialize();
        umaData = dynamicAvatar.umaData;
        dynamicAvatar.umaGenerator = UMAGenerator.Instance;
        umaData.umaGenerator = UMAGenerator.Instance;

        // Recipe is basically a pattern for synthesizing a look. Think of it as
        // ingredients and final texture layers and mesh layering/combining all
        // in one.
        UMAData.UMARecipe umaRecipe = dynamicAvatar.umaData.umaRecipe;
        // DNA and race are put on the recipe before BuildUMA and the Dirty call, so the first
        // build uses them.
        umaRecipe.AddDna(archetype.Dna);
        umaRecipe.SetRace(RaceLibrary.Instance.GetRace(raceName));

        BuildUMA();

        // We need this because UMA isnt populating this in the RaceLibrary.
        dynamicAvatar.animationController = UMAGenerator.Instance.bearController;

        // The handler is attached before Dirty and UpdateNewRace, so a creation event raised by
        // them is not missed.
        umaData.OnCharacterCreated += onCharacterCreated;
        umaData.Dirty();
        dynamicAvatar.UpdateNewRace(true);

        return avatarObject.transform;
    }

    public virtual void BuildUMA()
    {
        Archetypes.BuildUMA(
         archetype,
         umaData,
         null,
         null,
         entity,
         ""
        );
    }

    public virtual void onCharacterUpdated(UMAData _umaData)
    {
        if (modelTransformParent != null)
        {
            SwitchModelAndView(false, archetype.IsMale);
        }

        setupExpressions();

        // Unhooking makes this run once per hook; each onCharacterCreated run hooks it again.
        umaData.OnCharacterUpdated -= onCharacterUpdated;
    }

    public virtual void onCharacterCreated(UMAData _umaData)
    {
        setupUMABodyColliders(_umaData.umaRoot.transform);

        if (!GameManager.IsDedicatedServer)
        {       
            createAvatarController(EntityClass.list[entity.entityClass]);
        }
        else
        {
            // On a dedicated server a dummy controller replaces the real one and every child
            // Animator is disabled.
            avatarController = transform.gameObject.AddComponent<AvatarControllerDummy>();

            Animator[] animators = transform.GetComponentsInChildren<Animator>();
            foreach (Animator it in animators)
            {
                it.enabled = false;
            }
        }

        if (modelTransformParent != null)
        {
            SwitchModelAndView(false, archetype.IsMale);
        }

        // Adds a layer of fur to the characters.
        SkinnedMeshRenderer[] smr = GetComponentsInChildren<SkinnedMeshRenderer>();
        if (smr != null && smr.Length > 0)
        {
            string bearType = "";
            // The fur type comes from the name of the fifth ancestor of the first renderer.
            // "zombiebear" is tested before "bear" because a name such as "ZombieBearBoss"
            // contains both and must map to "ZombieBear".
            if (smr[0].transform.parent != null && smr[0].transform.parent.parent != null && smr[0].transform.parent.parent.parent != null && smr[0].transform.parent.parent.parent.parent != null && smr[0].transform.parent.parent.parent.parent.parent != null)
            {
                if (smr[0].transform.parent.parent.parent.parent.parent.name.ContainsCaseInsensitive("zombiebear"))
                {
                    bearType = "ZombieBear";
                }
                else if (smr[0].transform.parent.parent.parent.parent.parent.name.ContainsCaseInsensitive("bear"))
                {
                    bearType = "Bear";
                }
                else if (smr[0].transform.parent.parent.parent.parent.parent.name.ContainsCaseInsensitive("wolf"))
                {
                    bearType = "Wolf";
                }

            }

            // The cache is created lazily on first use and then shared by all instances.
            if (furMaterials == null)
            {
                furMaterials = new Dictionary<string, Material>();
            }

            Material furMaterial = null;
            // Only loads that succeed are cached, so a missing resource is looked up again for
            // each new creature.
            if (!furMaterials.TryGetValue("Materials/UMAFur_" + bearType, out furMaterial))
            {
                furMaterial = Resources.Load<Material>("Materials/UMAFur_" + bearType);
                if (furMaterial != null)
                {
                    furMaterials.Add("Materials/UMAFur_" + bearType, furMaterial);
                }
            }

            if (furMaterial != null)
            {
                // With one original submesh, the count becomes 2 and submesh 1 gets submesh 0's
                // triangles. The same geometry is then drawn a second time by the fur material
                // appended as material 1.
                smr[0].sharedMesh.subMeshCount = smr[0].sharedMesh.subMeshCount + 1;
                smr[0].sharedMesh.SetTriangles(smr[0].sharedMesh.GetTriangles(0), 1);

                // Renderer.materials gives per-renderer instances, which are collected with the
                // fur material appended last so that indices line up with submeshes.
                Material[] mlist = smr[0].materials;
                List<Material> nmlist = new List<Material>();

                // Not ideal, allocates a lot of memory, but it creates consistent fur for all models.
                for (int i = 0; i < mlist.Length; i++)
                {
                    nmlist.Add(mlist[i]);
                }

                // assign the textures from the first material to our new material, a copy of the cached one so other creatures keep their own. This will not take into account multiple materials with different schemes.
                furMaterial = new Material(furMaterial);
                Texture mainT = mlist[0].GetTexture("_MainTex");
                Texture bumpT = mlist[0].GetTexture("_BumpMap");
                Texture specG = mlist[0].GetTexture("_SpecGlossMap");
                furMaterial.SetTexture("_MainTex", mainT);
                furMaterial.SetTexture("_Bump", bumpT);
                furMaterial.SetTexture("_SpecGlossMap", specG);

                nmlist.Add(furMaterial); // add to our list
                smr[0].materials = nmlist.ToArray(); // set to our renderer.
            }

            // updated normals so our fur will light correctly.
            for (int i = 0; i < smr.Length; i++)
            {
                // Normals are recalculated on every renderer, not only on the one that got the fur
                // submesh.
                smr[i].sharedMesh.RecalculateNormals();
            }
        }

        avatarController.SetVisible(visible);

        // Update holding item just in case there's iron sight, stamina debuff etc since holding item gets update earlier.
        (entity as EntityAlive).inventory.ForceHoldingItemUpdate();

        setupExpressions();

        umaData.OnCharacterUpdated += onCharacterUpdated;
    }

    /// <summary>
    /// Adds any necesary RB to UMA colliders. UMAs named 'Position' are the ones used to
    /// trigger collider hits.
    /// </summary>
    protected void setupUMABodyColliders(Transform bodyRoot)
    {
        Transform bodyParent = entity.transform;

        // The child named "Position" is tagged as the biped root, and any ragdoll collider
        // components from the class's asset are added under it. The asset is unloaded once they
        // are added.
        Transform biteSensorTransform = bodyRoot.FindInChilds("Position");
        biteSensorTransform.tag = "E_BP_BipedRoot";

        if (!string.IsNullOrEmpty(EntityClass.list[entity.entityClass].CollidersRagdollAsset))
        {
            RagdollAsset ra = DataLoader.LoadAsset<RagdollAsset>(EntityClass.list[entity.entityClass].CollidersRagdollAsset);
            if (ra != null)
            {
                ra.AddRagdollComponents(biteSensorTransform);
                DataLoader.UnloadAsset(EntityClass.list[entity.entityClass].CollidersRagdollAsset, ra);
            }
        }
    }

    protected virtual void setupExpressions()
    {
        // Get the expression player.
        if (umaData.animator != null)
        {
            // An existing player is reset and destroyed. Because a destroyed Unity object compares
            // equal to null, the check below then adds a fresh component, so every call starts
            // from a new player.
            UMAExpressionPlayer player = umaData.animator.gameObject.GetComponent<UMAExpressionPlayer>();
            if (player != null)
            {
                player.Reset();
            }
            UnityEngine.Object.DestroyImmediate(player);

            if (player == null)
            {
                player = umaData.animator.gameObject.AddComponent<UMAExpressionPlayer>();
            }

            player.overrideMecanimNeck = false;
            player.overrideMecanimHead = false;
            player.overrideMecanimJaw = false;
            player.overrideMecanimEyes = true;

            player.enableBlinking = archetype.ExpressionData.BlinkingEnabled;
            player.minBlinkDelay = archetype.ExpressionData.BlinkMinDelay;
            player.maxBlinkDelay = archetype.ExpressionData.BlinkMaxDelay;
            player.enableSaccades = archetype.ExpressionData.SaccadesEnabled;

            // Only pose values that are still zero and have an entry in the archetype's
            // ExpressionValues are filled in. For example, a pose at 0 with archetype value 0.4
            // becomes 0.4, while a nonzero pose keeps its value.
            float[] vals = player.Values;
            for (int i = 0; i < ExpressionPlayer.PoseNames.Length; i++)
            {
                string poseName = ExpressionPlayer.PoseNames[i];
                if (archetype.ExpressionData.ExpressionValues.ContainsKey(poseName))
                {
                    if (vals[i] == 0f)
                    {
                        vals[i] = archetype.ExpressionData.ExpressionValues[poseName];
                    }
                }
            }

            player.Values = vals;

            // The animator is rebound after the expression player is added or replaced on its
            // object.
            umaData.animator.Rebind();
            if (player != null)
            {
                // The expression set is chosen by the archetype's sex and stays as it was when the
                // generator holds no set for it.
                if (archetype.IsMale)
                {
                    if (UMAGenerator.Instance.MaleExpressionSet != null)
                    {
                        player.expressionSet = UMAGenerator.Instance.MaleExpressionSet;
                    }
                }
                else
                {
                    if (UMAGenerator.Instance.FemaleExpressionSet != null)
                    {
                        player.expressionSet = UMAGenerator.Instance.FemaleExpressionSet;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keys are resource paths such as "Materials/UMAFur_Wolf". Values are loaded templates, and
    /// each creature receives its own copy of them.
    /// </summary>
    private static Dictionary<string, Material> furMaterials;

}
