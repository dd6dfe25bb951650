/*
 * Builds and maintains the UMA avatar that serves as a player entity's body model. Awake finds the
 * player component that Init later reads, and Init then resolves an archetype and calls
 * createModel, which has GenerateOneUMA set up the avatar's DNA, race and recipe and parent it
 * under the model transform. When UMA reports the character created, onCharacterCreated adds
 * ragdoll colliders, the avatar controller, facial expressions and the model layer, then
 * subscribes onCharacterUpdated to redo the view, expression, visibility and animator work after
 * each regeneration. Update polls the avatar's dirty flag, re-queues the avatar while its mesh is
 * missing, and runs deferred rebuilds once rebuildTimer runs out.
 */
using UMA;
using UMA.PoseTools;
using UnityEngine;
using UnityEngine.Scripting;

/// <summary>
/// Preserve keeps Unity's managed code stripping from removing this class.
/// </summary>
[Preserve]
public class EModelUMA : EModelPlayer
{
    /// <summary>
    /// Setting this only stores the value; it does not dirty or rebuild the avatar.
    /// </summary>
    public Color SkinColor
    {
        get
        {
            return this.skinColor;
        }
        set
        {
            this.skinColor = value;
        }
    }

    /// <summary>
    /// EntityPlayerLocal is tried first, then plain EntityPlayer; Init reads
    /// playerEntity.playerProfile, so the object must carry one of them.
    /// </summary>
    public void Awake()
    {
        this.playerEntity = base.transform.GetComponent<EntityPlayerLocal>();
        if (this.playerEntity == null)
        {
            this.playerEntity = base.transform.GetComponent<EntityPlayer>();
        }
        UMAGenerator.Instance.IsDedicatedServer = GameManager.IsDedicatedServer;
        // The handler only raises buildUMANextFrame, so a settings change is applied by Update
        // rather than inside the event.
        XUiC_OptionsVideo.OnSettingsChanged += XUiC_OptionsVideo_OnSettingsChanged;
    }

    private void OnDestroy()
    {
        // Releases render-texture bookkeeping for this avatar, then drops the static event
        // subscription so the destroyed component is no longer referenced by it.
        UMARenderTextureManager.Instance.OnDestroyed(this.umaDynamicAvatar.umaData);
        XUiC_OptionsVideo.OnSettingsChanged -= XUiC_OptionsVideo_OnSettingsChanged;
    }

    public override void Init(World _world, Entity _entity)
    {
        this.entity = _entity;
        EntityClass entityClass = EntityClass.list[this.entity.entityClass];
        this.ragdollChance = entityClass.RagdollOnDeathChance;
        this.bHasRagdoll = entityClass.HasRagdoll;
        // If no model transform is found, createModel returns at once and the view switch below is
        // skipped.
        this.modelTransformParent = EModelBase.FindModel(base.transform);
        this.archetype = Archetypes.Instance.GetArchetype(this.playerEntity.playerProfile.Archetype);
        if (this.archetype == null)
        {
            Log.Warning("Player Archetype '" + this.playerEntity.playerProfile.Archetype + "' not found! Using Base UMA Archetype.");
            // Example: a male profile whose archetype is missing falls back to the archetype named
            // "BaseMale".
            this.archetype = Archetypes.Instance.GetArchetype("Base" + (this.playerEntity.playerProfile.IsMale ? "Male" : "Female"));
        }
        // The archetype must be resolved first, because GenerateOneUMA and setBodyColors both read
        // it.
        this.createModel(_world, entityClass);
        if (this.modelTransformParent != null)
        {
            // First-person view is chosen only when the entity is the local player.
            this.SwitchModelAndView(this.entity is EntityPlayerLocal, entityClass.bIsMale);
        }
    }

    protected override void createModel(World _world, EntityClass _ec)
    {
        if (this.modelTransformParent == null)
        {
            return;
        }
        // The body mesh comes from the generated avatar below, so the class's own mesh is cleared.
        _ec.mesh = null;
        // Example: a male archetype gives "player_maleRagdoll", which becomes the generated
        // object's name.
        this.modelName = "player_" + (this.archetype.IsMale ? "male" : "female") + "Ragdoll";
        Transform umaTransform = this.GenerateOneUMA(_ec);
        umaTransform.name = this.modelName;
        umaTransform.tag = "E_BP_Body";
        umaTransform.SetParent(this.modelTransformParent);
        umaTransform.localPosition = Vector3.zero;
        umaTransform.localEulerAngles = Vector3.zero;
        umaTransform.gameObject.SetActive(true);
        // Update waits for the avatar to stop being dirty, then reassigns equipment transforms and
        // adds the IK controller once.
        this.isUMAUpdatePending = true;
        this.updateLight = umaTransform.gameObject.AddComponent<UpdateLightOnPlayers>();
        this.updateLight.IsSkinnedMesh = true;
        umaTransform.gameObject.AddComponent<AnimationEventBridge>();
        this.setBodyColors();
    }

    protected Transform GenerateOneUMA(EntityClass _ec)
    {
        GameObject avatarObject = new GameObject("Generated Character");
        this.umaDynamicAvatar = avatarObject.AddComponent<UMADynamicAvatar>();
        this.umaDynamicAvatar.Initialize();
        this.umaDynamicAvatar.umaGenerator = UMAGenerator.Instance;
        this.umaDynamicAvatar.umaData.umaGenerator = UMAGenerator.Instance;
        // Archetypes that cannot be customized use their fixed DNA; customizable ones use the DNA
        // saved in the player profile.
        if (!this.archetype.CanCustomize)
        {
            this.umaDynamicAvatar.umaData.umaRecipe.AddDna(this.archetype.Dna);
        }
        else
        {
            this.umaDynamicAvatar.umaData.umaRecipe.AddDna(this.playerEntity.playerProfile.Dna);
        }
        if (this.archetype.IsMale)
        {
            this.umaDynamicAvatar.umaData.umaRecipe.SetRace(RaceLibrary.Instance.GetRace("HumanMale"));
        }
        else
        {
            this.umaDynamicAvatar.umaData.umaRecipe.SetRace(RaceLibrary.Instance.GetRace("HumanFemale"));
        }
        // The recipe is built from the archetype before the avatar is dirtied, so the first
        // generation already has slots and overlays.
        this.fullyBuildUMA();
        this.umaDynamicAvatar.animationController = UMAGenerator.Instance.suvivorController;
        // The created handler is attached before Dirty and UpdateNewRace start generation, so it
        // is in place when generation completes.
        this.umaDynamicAvatar.umaData.OnCharacterCreated += this.onCharacterCreated;
        this.umaDynamicAvatar.umaData.Dirty();
        this.umaDynamicAvatar.UpdateNewRace(true);
        return avatarObject.transform;
    }

    private void setBodyColors()
    {
        // A profile skin color of exactly Color.black counts as unset and falls back to the
        // archetype's color; any other profile color is used as is. Non-customizable archetypes
        // and non-player entities always get the archetype color.
        if (this.archetype.CanCustomize && this.entity is EntityPlayer)
        {
            PlayerProfile playerProfile = null;
            if (this.entity is EntityPlayer)
            {
                playerProfile = (this.entity as EntityPlayer).playerProfile;
            }
            if (playerProfile != null)
            {
                if (playerProfile.SkinColor == Color.black)
                {
                    this.skinColor = this.archetype.SkinColor;
                }
                else
                {
                    this.skinColor = playerProfile.SkinColor;
                }
            }
            else
            {
                this.skinColor = this.archetype.SkinColor;
            }
        }
        else
        {
            this.skinColor = this.archetype.SkinColor;
        }
    }

    /// <summary>
    /// Sets all three of UMA's dirty flags, so the next generator pass regenerates the whole
    /// avatar.
    /// </summary>
    public void SetDirty()
    {
        this.umaDynamicAvatar.umaData.Dirty(true, true, true);
    }

    public override void SwitchModelAndView(bool _isFPV, bool _isMale)
    {
        // The renderer exists only after generation, so it is tested before being tagged; the tag
        // is set before the base call runs.
        SkinnedMeshRenderer myRenderer = this.umaDynamicAvatar.umaData.myRenderer;
        if (myRenderer)
        {
            myRenderer.gameObject.tag = "E_Mesh";
        }
        base.SwitchModelAndView(_isFPV, _isMale);
    }

    public void onCharacterUpdated(UMAData _umaData)
    {
        // Skips the whole refresh while the local player is attached to another entity, such as a
        // vehicle, unless the "character" window is open.
        if (this.entity.AttachedToEntity != null && this.entity as EntityPlayerLocal != null && LocalPlayerUI.primaryUI != null && LocalPlayerUI.primaryUI.windowManager != null && !LocalPlayerUI.primaryUI.windowManager.IsWindowOpen("character"))
        {
            return;
        }
        // In third person the character body is handed UMA's animator only if it has none yet, so
        // an existing one is never replaced.
        if (!this.IsFPV && this.avatarController is AvatarCharacterController)
        {
            AvatarCharacterController avatarCharacterController = (AvatarCharacterController)this.avatarController;
            if (this.umaDynamicAvatar.umaData.animator != null && avatarCharacterController.CharacterBody.Animator == null)
            {
                avatarCharacterController.CharacterBody.Animator = this.umaDynamicAvatar.umaData.animator;
            }
        }
        if (this.modelTransformParent != null)
        {
            // Regeneration can replace the renderer, so the model and view are switched again
            // after each update.
            this.SwitchModelAndView(this.IsFPV, EntityClass.list[this.entity.entityClass].bIsMale);
        }
        UMARenderTextureManager.Instance.OnUpdate(_umaData);
        this.setupExpressions();
        if (this.updateLight != null)
        {
            this.updateLight.ForceUpdate();
        }
        // isOnlyMesh is passed as true when the world is not remote.
        this.SetVisible(this.visible, !this.entity.world.IsRemote());
        this.SyncAnimatorState();
        EntityPlayerLocal entityPlayerLocal = this.entity as EntityPlayerLocal;
        if (entityPlayerLocal != null)
        {
            // Layer 24 is applied here as in onCharacterCreated, so it is set again after every
            // regeneration.
            entityPlayerLocal.SetModelLayer(24, true, null);
        }
    }

    /// <summary>
    /// When only the mesh is being hidden, the base call handles it and the model object stays
    /// active; otherwise the model object's active state follows the visible field as left by the
    /// base call.
    /// </summary>
    public override void SetVisible(bool _bVisible, bool isOnlyMesh = false)
    {
        base.SetVisible(_bVisible, isOnlyMesh);
        if (isOnlyMesh && !_bVisible)
        {
            return;
        }
        Transform modelTransform = this.GetModelTransform();
        if (modelTransform != null)
        {
            modelTransform.gameObject.SetActive(this.visible);
        }
    }

    public void onCharacterCreated(UMAData _umaData)
    {
        // Ragdoll parts go on the "Position" bone before the avatar controller is created below.
        this.SetupUMABodyColliders(_umaData.umaRoot.transform);
        if (!GameManager.IsDedicatedServer)
        {
            this.createAvatarController(EntityClass.list[this.entity.entityClass]);
        }
        else
        {
            // On a dedicated server a dummy controller is used and every child Animator is
            // disabled, so no animation is evaluated there.
            this.avatarController = base.transform.gameObject.AddComponent<AvatarControllerDummy>();
            foreach (Animator animator in base.transform.GetComponentsInChildren<Animator>())
            {
                animator.enabled = false;
            }
        }
        if (this.modelTransformParent != null)
        {
            this.SwitchModelAndView(this.IsFPV, EntityClass.list[this.entity.entityClass].bIsMale);
        }
        UMARenderTextureManager.Instance.OnCreated(_umaData);
        if (this.entity.isEntityRemote || !this.IsFPV)
        {
            // Held items are refreshed for remote entities, or for the local player in third
            // person while the "character" window is closed.
            if (this.entity.isEntityRemote)
            {
                (this.entity as EntityAlive).inventory.ForceHoldingItemUpdate();
            }
            else if (this.entity as EntityPlayerLocal != null && LocalPlayerUI.primaryUI != null && LocalPlayerUI.primaryUI.windowManager != null && !LocalPlayerUI.primaryUI.windowManager.IsWindowOpen("character"))
            {
                (this.entity as EntityAlive).inventory.ForceHoldingItemUpdate();
            }
        }
        this.setupExpressions();
        if (this.updateLight != null)
        {
            this.updateLight.ForceUpdate();
        }
        // Only remote entities have the model object's active state synced to visible here.
        if (this.entity.isEntityRemote)
        {
            Transform modelTransform = this.GetModelTransform();
            if (modelTransform != null)
            {
                modelTransform.gameObject.SetActive(this.visible);
            }
        }
        this.AddIKController();
        this.SyncAnimatorState();
        EntityPlayerLocal entityPlayerLocal = this.entity as EntityPlayerLocal;
        if (entityPlayerLocal != null)
        {
            entityPlayerLocal.SetModelLayer(24, true, null);
        }
        // Updates are handled only after creation has finished; AddOnCharacterUpdatedListener
        // relies on this single subscription when it removes and re-adds the handler.
        this.umaDynamicAvatar.umaData.OnCharacterUpdated += this.onCharacterUpdated;
    }

    private void XUiC_OptionsVideo_OnSettingsChanged()
    {
        this.buildUMANextFrame = true;
    }

    /// <summary>
    /// The entity must be an EntityAlive, because the cast throws otherwise. The vehicle idle
    /// animation is on exactly when the entity is attached to a vehicle, and IK targets come from
    /// the occupied seat.
    /// </summary>
    private void SyncAnimatorState()
    {
        EntityAlive entityAlive = (EntityAlive)this.entity;
        bool isCrouching = entityAlive.IsCrouching;
        this.avatarController.SetCrouching(isCrouching);
        EntityVehicle entityVehicle = entityAlive.AttachedToEntity as EntityVehicle;
        entityAlive.SetVehicleAnimation(AvatarController.vehicleIdleHash, entityVehicle != null);
        if (entityVehicle != null)
        {
            int seat = entityVehicle.FindAttachSlot(entityAlive);
            Vehicle vehicle = entityVehicle.GetVehicle();
            entityAlive.SetIKTargets(vehicle.GetIKTargets(seat));
        }
    }

    /// <summary>
    /// Removing first keeps repeated calls from stacking duplicate handlers, and it re-adds
    /// onCharacterUpdated after the window's handler so the window's handler runs first.
    /// </summary>
    public void AddOnCharacterUpdatedListener(XUiC_CharacterFrameWindow _listener)
    {
        this.RemoveOnCharacterUpdatedListener(_listener);
        this.umaDynamicAvatar.umaData.OnCharacterUpdated += _listener.umaData_OnCharacterUpdated;
        this.umaDynamicAvatar.umaData.OnCharacterUpdated += this.onCharacterUpdated;
    }

    public void RemoveOnCharacterUpdatedListener(XUiC_CharacterFrameWindow _listener)
    {
        this.umaDynamicAvatar.umaData.OnCharacterUpdated -= _listener.umaData_OnCharacterUpdated;
        this.umaDynamicAvatar.umaData.OnCharacterUpdated -= this.onCharacterUpdated;
    }

    protected override void Update()
    {
        base.Update();
        if (this.isUMAUpdatePending && !this.umaDynamicAvatar.umaData.dirty)
        {
            this.isUMAUpdatePending = false;
            base.GetComponent<EntityAlive>().ReassignEquipmentTransforms();
            this.AddIKController();
        }
        // While the renderer or its mesh is missing, the avatar is queued with the generator and
        // processed immediately, every frame until a mesh exists.
        if (this.umaDynamicAvatar.umaData.myRenderer == null || this.umaDynamicAvatar.umaData.myRenderer.sharedMesh == null)
        {
            UMAGenerator generator = UMAGenerator.Instance;
            generator.addDirtyUMA(this.umaDynamicAvatar.umaData);
            generator.OnDirtyUpdate();
        }
        // The timer is checked before it is decremented, so a rebuild runs on the first Update
        // after it reaches zero or below. Example: BuildUMA on a local entity sets it to 1; at 60
        // frames per second the rebuild happens about 61 frames later.
        if (this.buildUMANextFrame && this.rebuildTimer <= 0f)
        {
            this.fullyBuildUMA();
            this.buildUMANextFrame = false;
            this.rebuildTimer = 0f;
        }
        if (this.rebuildTimer > 0f)
        {
            this.rebuildTimer -= Time.deltaTime;
        }
    }

    /// <summary>
    /// Delegates to BuildUMA, so the rebuild still waits for rebuildTimer rather than a single
    /// frame.
    /// </summary>
    public void BuildUMANextFrame()
    {
        this.BuildUMA();
    }

    public void BuildUMA()
    {
        // A null or remote entity waits 2 seconds, the local one 1 second.
        this.rebuildTimer = (this.entity == null || this.entity.isEntityRemote) ? 2f : 1f;
        this.buildUMANextFrame = true;
    }

    public void BuildUMANow()
    {
        this.fullyBuildUMA();
    }

    private void fullyBuildUMA()
    {
        if (this.archetype != null)
        {
            Archetypes.BuildUMA(this.archetype, this.umaDynamicAvatar.umaData, SlotLibrary.Instance, OverlayLibrary.Instance, this.entity, "", false, false, default(Color), default(Color), default(Color), null);
        }
    }

    /// <summary>
    /// Finds the bone named by the damage source under the UMA root; returns null when there is no
    /// name or no matching child.
    /// </summary>
    public override Transform GetHitTransform(DamageSource _damageSource)
    {
        if (this.umaDynamicAvatar.umaData.umaRoot.transform != null)
        {
            string hitTransformName = _damageSource.getHitTransformName();
            if (hitTransformName != null)
            {
                return this.umaDynamicAvatar.umaData.umaRoot.transform.FindInChilds(hitTransformName, false);
            }
        }
        return null;
    }

    private void SetupUMABodyColliders(Transform bodyRoot)
    {
        // The "Position" bone is tagged as the biped root even if the ragdoll asset fails to load,
        // in which case no ragdoll components are added.
        Transform positionTransform = bodyRoot.FindInChilds("Position", false);
        positionTransform.tag = "E_BP_BipedRoot";
        RagdollAsset ragdollAsset = Resources.Load<RagdollAsset>("UMA/HumanRagdoll");
        if (ragdollAsset != null)
        {
            ragdollAsset.AddRagdollComponents(positionTransform);
            // The asset is unloaded right after use, so each call loads it again from Resources.
            Resources.UnloadAsset(ragdollAsset);
        }
    }

    /// <summary>
    /// All components are gathered before anything is destroyed. Joints are destroyed before
    /// rigidbodies because a CharacterJoint requires its Rigidbody. DestroyImmediate removes the
    /// old parts before fresh ragdoll components are added, and BindColliders then binds the
    /// physics body to the new colliders.
    /// </summary>
    protected override void restoreTPose(PhysicsBodyInstance physicsBody)
    {
        base.restoreTPose(physicsBody);
        Transform umaRoot = this.umaDynamicAvatar.umaData.umaRoot.transform;
        Collider[] colliders = umaRoot.GetComponentsInChildren<Collider>();
        Rigidbody[] rigidbodies = umaRoot.GetComponentsInChildren<Rigidbody>();
        CharacterJoint[] characterJoints = umaRoot.GetComponentsInChildren<CharacterJoint>();
        foreach (RagdollWhenHit ragdollWhenHit in umaRoot.GetComponentsInChildren<RagdollWhenHit>())
        {
            UnityEngine.Object.DestroyImmediate(ragdollWhenHit);
        }
        foreach (Collider collider in colliders)
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }
        foreach (CharacterJoint characterJoint in characterJoints)
        {
            UnityEngine.Object.DestroyImmediate(characterJoint);
        }
        foreach (Rigidbody rigidbody in rigidbodies)
        {
            UnityEngine.Object.DestroyImmediate(rigidbody);
        }
        Transform positionTransform = umaRoot.FindInChilds("Position", false);
        RagdollAsset ragdollAsset = Resources.Load<RagdollAsset>("UMA/HumanRagdoll");
        if (ragdollAsset != null)
        {
            ragdollAsset.AddRagdollComponents(positionTransform);
            Resources.UnloadAsset(ragdollAsset);
        }
        physicsBody.BindColliders();
    }

    private void setupExpressions()
    {
        // Nothing is done until an animator exists and the avatar has a first slot.
        if (this.umaDynamicAvatar.umaData.animator != null)
        {
            if (this.umaDynamicAvatar.umaData.GetSlot(0) == null)
            {
                return;
            }
            UMAExpressionPlayer player = this.umaDynamicAvatar.umaData.animator.gameObject.GetComponent<UMAExpressionPlayer>();
            if (player != null)
            {
                player.Reset();
            }
            // Any existing player is reset and destroyed at once; Unity then reports it as null,
            // so a fresh one is always added below.
            UnityEngine.Object.DestroyImmediate(player);
            if (player == null)
            {
                player = this.umaDynamicAvatar.umaData.animator.gameObject.AddComponent<UMAExpressionPlayer>();
            }
            player.overrideMecanimNeck = true;
            player.overrideMecanimHead = true;
            player.overrideMecanimJaw = true;
            player.overrideMecanimEyes = true;
            player.enableBlinking = this.archetype.ExpressionData.BlinkingEnabled;
            player.minBlinkDelay = this.archetype.ExpressionData.BlinkMinDelay;
            player.maxBlinkDelay = this.archetype.ExpressionData.BlinkMaxDelay;
            player.enableSaccades = this.archetype.ExpressionData.SaccadesEnabled;
            float[] values = player.Values;
            for (int i = 0; i < ExpressionPlayer.PoseNames.Length; i++)
            {
                string key = ExpressionPlayer.PoseNames[i];
                // An archetype value is copied only where the current pose value is zero, so
                // nonzero values are kept.
                if (this.archetype.ExpressionData.ExpressionValues.ContainsKey(key) && values[i] == 0f)
                {
                    values[i] = this.archetype.ExpressionData.ExpressionValues[key];
                }
            }
            player.Values = values;
            // Rebind makes the animator pick up the newly added expression player.
            this.umaDynamicAvatar.umaData.animator.Rebind();
            if (player != null)
            {
                // The expression set is chosen by the archetype's gender and is left unset if the
                // generator has none for it.
                if (this.archetype.IsMale)
                {
                    if (UMAGenerator.Instance.MaleExpressionSet != null)
                    {
                        player.expressionSet = UMAGenerator.Instance.MaleExpressionSet;
                    }
                }
                else if (UMAGenerator.Instance.FemaleExpressionSet != null)
                {
                    player.expressionSet = UMAGenerator.Instance.FemaleExpressionSet;
                }
            }
        }
    }

    public const int MAX_LAYERS = 4;

    private EntityPlayer playerEntity;

    private Archetype archetype;

    private UMADynamicAvatar umaDynamicAvatar;

    private UpdateLightOnPlayers updateLight;

    /// <summary>
    /// Set when a model is created and cleared by Update once UMA finishes regenerating.
    /// </summary>
    private bool isUMAUpdatePending;

    /// <summary>
    /// Raised by BuildUMA and by video settings changes; Update rebuilds once rebuildTimer is zero
    /// or below.
    /// </summary>
    private bool buildUMANextFrame;

    /// <summary>
    /// Counts down in seconds by Time.deltaTime in Update.
    /// </summary>
    private float rebuildTimer;

    /// <summary>
    /// Stays clear until setBodyColors runs during createModel.
    /// </summary>
    private Color skinColor = Color.clear;
}
