/*
 * Checks that the UMA model components turn a player profile or an entity class into a built
 * avatar: recipe slots, race, colliders, controller, expression player, lighting hook and render
 * texture registration. Two helpers create entities through EntityFactory and advance one frame
 * before handing them back. The animal helper first writes an EntityClass into list index 3 so
 * that creating id 3 uses it. The tests also cover archetype fallback, delayed and immediate
 * rebuilds, hit transforms, T-pose restoration, listener handling, vehicle seating, fur materials
 * and the dedicated-server controller.
 */
using System.Collections.Generic;
using System.Reflection;
using UMA;
using UMA.PoseTools;
using UnityEngine;
using Xunit;

public class ModelTests : GameTest
{
    /// <summary>
    /// Creates a local player of entity class 1, sets the profile through the factory's callback,
    /// then advances one frame.
    /// </summary>
    static EntityPlayerLocal player(PlayerProfile _profile)
    {
        EntityPlayerLocal entity = EntityFactory.CreateEntity<EntityPlayerLocal>(1, new World(), _p => _p.playerProfile = _profile);
        Frames(1);
        return entity;
    }

    /// <summary>
    /// Replaces EntityClass.list[3] on every call, so each call overwrites the class the previous
    /// call registered. The archetype name is passed through as given and need not be a registered
    /// template, which the fallback test relies on.
    /// </summary>
    static EntityAlive animal(string _className, string _archetype)
    {
        EntityClass.list[3] = new EntityClass { entityClassName = _className, modelType = typeof(EModelAnimalUMA), ArchetypeName = _archetype, UMARace = "Bear", UMAGeneratedModelName = "animal", CollidersRagdollAsset = "Entities/AnimalCollidersRagdoll" };
        EntityAlive entity = EntityFactory.CreateEntity<EntityAlive>(3, new World());
        Frames(1);
        return entity;
    }

    [Fact]
    public void PlayerModelIsBuiltFromItsProfile()
    {
        // The red Color argument comes back as the model's SkinColor, while the long hair lands in
        // slot 8 tinted 102,51,0,255.
        EntityPlayerLocal entity = player(SaveProfile("Ann", false, "female_hair_long", "", "", new Color(1f, 0f, 0f)));
        EModelUMA model = entity.GetComponent<EModelUMA>();
        UMAData uma = UMAOf(entity);

        Assert.Equal("BaseFemale", uma.ArchetypeName);
        Assert.Equal("female_hair_long: female_hair_long 102,51,0,255", Slot(uma, 8));
        Assert.Equal("HumanFemale", uma.umaRecipe.raceData.raceName);
        Assert.Same(model.GetModelTransform().gameObject, uma.gameObject);
        Assert.Equal("player_femaleRagdoll", uma.name);
        Assert.Equal(new Color(1f, 0f, 0f), model.SkinColor);
        Transform position = uma.umaRoot.transform.FindInChilds("Position");
        Assert.Equal("E_BP_BipedRoot", position.tag);
        // There are as many colliders under Position as there are transforms, Position itself
        // included.
        Assert.Equal(position.GetComponentsInChildren<Transform>().Length, position.GetComponentsInChildren<Collider>().Length);
        Assert.IsType<AvatarCharacterController>(model.avatarController);
        Assert.Equal(24, uma.gameObject.layer);
        Assert.Contains(uma, UMARenderTextureManager.Instance.Managed);

        UMAExpressionPlayer expressions = uma.animator.GetComponent<UMAExpressionPlayer>();
        Assert.True(expressions.enableBlinking && expressions.enableSaccades && expressions.overrideMecanimJaw);
        Assert.Equal(15f, expressions.maxBlinkDelay);
        Assert.Same(UMAGenerator.Instance.FemaleExpressionSet, expressions.expressionSet);

        UpdateLightOnPlayers light = uma.GetComponent<UpdateLightOnPlayers>();
        // The light hook counts updates: one from the first build, and BuildUMANow plus a frame
        // adds exactly one more.
        Assert.Equal(1, light.updates);
        model.BuildUMANow();
        Frames(1);
        Assert.Equal(2, light.updates);
        // A rebuild gives the animator a new UMAExpressionPlayer instead of keeping the old one.
        Assert.NotSame(expressions, uma.animator.GetComponent<UMAExpressionPlayer>());
    }

    [Fact]
    public void TemplateAndSkinColourFallBack()
    {
        // "Nobody" is not a registered template, so the female profile falls back to BaseFemale,
        // and the model takes BaseFemale's skin colour instead of the profile's black.
        PlayerProfile nameless = new PlayerProfile { Archetype = "Nobody", IsMale = false, SkinColor = Color.black };
        EntityPlayerLocal entity = player(nameless);
        Assert.Equal("BaseFemale", UMAOf(entity).ArchetypeName);
        Assert.Equal(Get("BaseFemale").SkinColor, entity.GetComponent<EModelUMA>().SkinColor);

        // Ranger's own skin colour wins over the profile's white. Its expression data sets
        // leftMouthSmile_Frown to 0.3, and it uses the male expression set.
        entity = player(new PlayerProfile { Archetype = "Ranger", SkinColor = Color.white });
        UMAData uma = UMAOf(entity);
        Assert.Equal("Ranger", uma.ArchetypeName);
        Assert.Equal(Get("Ranger").SkinColor, entity.GetComponent<EModelUMA>().SkinColor);
        float[] values = uma.animator.GetComponent<UMAExpressionPlayer>().Values;
        Assert.Equal(0.3f, values[System.Array.IndexOf(ExpressionPlayer.PoseNames, "leftMouthSmile_Frown")]);
        Assert.Same(UMAGenerator.Instance.MaleExpressionSet, uma.animator.GetComponent<UMAExpressionPlayer>().expressionSet);
    }

    [Theory]
    [InlineData(false, 1f)]
    [InlineData(true, 2f)]
    public void BuildUMAWaitsBeforeRebuilding(bool _remote, float _delay)
    {
        EntityPlayerLocal entity = player(new PlayerProfile());
        entity.isEntityRemote = _remote;
        EModelUMA model = entity.GetComponent<EModelUMA>();
        UMAData uma = UMAOf(entity);

        model.BuildUMA();
        Frames((int)(_delay / 0.25f), 0.25f);
        Assert.False(uma.dirty);
        Frames(1, 0.25f);
        Assert.True(uma.dirty);

        Frames(1);
        // Applying video option changes still leaves the UMA dirty after a frame.
        XUiC_OptionsVideo.ApplyChanges();
        Frames(1);
        Assert.True(uma.dirty);

        Frames(1);
        // BuildUMANow marks the UMA dirty straight away, with no frame in between.
        model.BuildUMANow();
        Assert.True(uma.dirty);
    }

    [Fact]
    public void HitTransformsTPoseListenersAndDestroy()
    {
        EntityPlayerLocal entity = player(new PlayerProfile());
        EModelUMA model = entity.GetComponent<EModelUMA>();
        UMAData uma = UMAOf(entity);
        Assert.Equal("Head", model.GetHitTransform(new DamageSource("Head")).name);
        // A damage source with a null name maps to no hit transform.
        Assert.Null(model.GetHitTransform(new DamageSource(null)));

        Transform position = uma.umaRoot.transform.FindInChilds("Position");
        position.gameObject.AddComponent<RagdollWhenHit>();
        Collider oldCollider = position.GetComponent<Collider>();
        PhysicsBodyInstance body = new PhysicsBodyInstance(uma.umaRoot.transform);
        // restoreTPose is non-public, so it is invoked by reflection with a physics body built on
        // the UMA root.
        typeof(EModelUMA).GetMethod("restoreTPose", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(model, new object[] { body });
        Assert.Null(position.GetComponent<RagdollWhenHit>());
        // Unity's overloaded == reports the destroyed collider as null. Assert.Null would only see
        // the managed reference, which is still there.
        Assert.True(oldCollider == null);
        Assert.Equal(position.GetComponentsInChildren<Collider>().Length, body.BoundColliders.Count);
        // Every transform under Position except one gets a CharacterJoint, and the body binds
        // every collider under Position.
        Assert.Equal(position.GetComponentsInChildren<Transform>().Length - 1, position.GetComponentsInChildren<CharacterJoint>().Length);

        XUiC_CharacterFrameWindow listener = new XUiC_CharacterFrameWindow();
        model.AddOnCharacterUpdatedListener(listener);
        // The same listener is added twice, yet it receives one callback per rebuild, so
        // duplicates are not registered twice.
        model.AddOnCharacterUpdatedListener(listener);
        int lights = uma.GetComponent<UpdateLightOnPlayers>().updates;
        model.BuildUMANow();
        Frames(1);
        Assert.Equal(1, listener.characterUpdates);
        Assert.Equal(lights + 1, uma.GetComponent<UpdateLightOnPlayers>().updates);
        // After removal, a further rebuild leaves the listener's count at 1.
        model.RemoveOnCharacterUpdatedListener(listener);
        model.BuildUMANow();
        Frames(1);
        Assert.Equal(1, listener.characterUpdates);

        // Destroying the model takes the UMA out of the render texture manager and clears
        // XUiC_OptionsVideo's non-public static OnSettingsChanged field, which is read by
        // reflection.
        Object.DestroyImmediate(model);
        Assert.DoesNotContain(uma, UMARenderTextureManager.Instance.Managed);
        Assert.Null(typeof(XUiC_OptionsVideo).GetField("OnSettingsChanged", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
    }

    [Fact]
    public void SeatedPlayersTakeTheirSeatAndLocalOnesSkipUpdatesWhileTheCharacterWindowIsShut()
    {
        EntityVehicle vehicle = new GameObject("vehicle").AddComponent<EntityVehicle>();
        // Seat 0 has no IK targets and holds null in seats. Seat 1 targets the vehicle's own
        // transform and holds the remote player, so the player must resolve to index 1.
        vehicle.vehicle.seatIKTargets.AddRange(new[] { new List<Transform>(), new List<Transform> { vehicle.transform } });
        EntityPlayer remote = EntityFactory.CreateEntity<EntityPlayer>(1, new World(), _p =>
        {
            _p.playerProfile = new PlayerProfile();
            _p.isEntityRemote = true;
            _p.AttachedToEntity = vehicle;
        });
        vehicle.seats.AddRange(new Entity[] { null, remote });
        Frames(1);
        // The remote player shares seat 1's IK target list instance, switches to vehicle animation
        // and updates its held item once.
        Assert.Same(vehicle.vehicle.seatIKTargets[1], remote.ikTargets);
        Assert.True(remote.vehicleAnimation);
        Assert.Equal(1, remote.inventory.holdingItemUpdates);
        ((EModelUMA)remote.emodel).BuildUMANow();
        Frames(1);
        // After a rebuild, the character controller's body drives the UMA's own animator.
        Assert.Same(UMAOf(remote).animator, ((AvatarCharacterController)remote.emodel.avatarController).CharacterBody.Animator);

        EntityPlayerLocal local = player(new PlayerProfile());
        // The local player sits in the vehicle too. Its light count stays at 1 across a rebuild
        // while the "character" window is shut, and rises to 2 once that window is open.
        local.AttachedToEntity = vehicle;
        UpdateLightOnPlayers light = UMAOf(local).GetComponent<UpdateLightOnPlayers>();
        ((EModelUMA)local.emodel).BuildUMANow();
        Frames(1);
        Assert.Equal(1, light.updates);
        LocalPlayerUI.primaryUI.windowManager.Open("character", false);
        ((EModelUMA)local.emodel).BuildUMANow();
        Frames(1);
        Assert.Equal(2, light.updates);
    }

    [Fact]
    public void AnimalModelFallsBackToBearBaseAndGetsFur()
    {
        // The first bear asks for a missing template and is built on BearBase. The second call
        // only re-registers class 3, and the assertions read the first entity.
        EntityAlive entity = animal("animalBear", "NoSuchTemplate");
        animal("animalBear", "BearBase");
        EModelAnimalUMA model = entity.GetComponent<EModelAnimalUMA>();
        UMAData uma = model.umaData;
        Assert.Equal("BearBase", uma.ArchetypeName);
        Assert.Equal("unisex_bear_body: unisex_bear_fur 90,60,40,255", Slot(uma, 0));
        Assert.Same(uma.transform, model.GetModelTransform());
        Transform position = uma.umaRoot.transform.FindInChilds("Position");
        Assert.NotEmpty(position.GetComponentsInChildren<Rigidbody>());
        Assert.IsType<AvatarCharacterController>(model.avatarController);

        // Fur adds a second material and a second submesh with the same triangles as the first,
        // and both materials share one _MainTex. In Unity this draws the same geometry twice, once
        // per material.
        Material[] materials = uma.myRenderer.materials;
        Assert.Equal(new[] { "UMA_BearBase", "UMAFur_Bear" }, System.Array.ConvertAll(materials, _m => _m.name));
        Assert.Equal(2, uma.myRenderer.sharedMesh.subMeshCount);
        Assert.Equal(uma.myRenderer.sharedMesh.GetTriangles(0), uma.myRenderer.sharedMesh.GetTriangles(1));
        Assert.Same(materials[0].GetTexture("_MainTex"), materials[1].GetTexture("_MainTex"));
        Assert.True(uma.myRenderer.sharedMesh.normalsCalculated);

        UMAExpressionPlayer expressions = uma.animator.GetComponent<UMAExpressionPlayer>();
        Assert.True(expressions.overrideMecanimEyes && !expressions.overrideMecanimHead && !expressions.overrideMecanimJaw);
        Assert.Equal(-0.2f, expressions.Values[System.Array.IndexOf(ExpressionPlayer.PoseNames, "leftEyeOpen_Close")]);
        // The animator is rebound once on creation. Two further BuildUMA calls, each followed by a
        // frame, leave the count at 2.
        Assert.Equal(1, uma.animator.rebinds);
        model.BuildUMA();
        Frames(1);
        model.BuildUMA();
        Frames(1);
        Assert.Equal(2, uma.animator.rebinds);
    }

    [Theory]
    [InlineData("animalZombieBear", "BearBase", "UMAFur_ZombieBear")]
    [InlineData("animalWolf", "WolfBase", "UMAFur_Wolf")]
    [InlineData("animalStag", "WolfBase", null)]
    public void FurFollowsTheRootName(string _className, string _archetype, string _fur)
    {
        UMAData uma = animal(_className, _archetype).GetComponent<EModelAnimalUMA>().umaData;
        Assert.Equal(_fur == null ? 1 : 2, uma.myRenderer.materials.Length);
        // [^1] is the last material: the fur when there is one, otherwise the base.
        Assert.Equal(_fur ?? "UMA_" + _archetype, uma.myRenderer.materials[^1].name);
    }

    [Fact]
    public void DedicatedServerGetsTheDummyController()
    {
        // With the dedicated-server flag set before creation, the model gets AvatarControllerDummy
        // and a disabled animator, and the UMA generator reports a dedicated server too.
        GameManager.IsDedicatedServer = true;
        EntityAlive entity = animal("animalBear", "BearBase");
        Assert.IsType<AvatarControllerDummy>(entity.GetComponent<EModelAnimalUMA>().avatarController);
        Assert.False(UMAOf(entity).animator.enabled);
        Assert.True(UMAGenerator.Instance.IsDedicatedServer);
    }
}
