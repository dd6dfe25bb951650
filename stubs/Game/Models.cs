// Stand-in for the game's entity model base classes, avatar controllers, ragdoll and damage
// pieces. It is not the game: it keeps the state the character scripts read and set.
using System.Collections.Generic;
using UnityEngine;

public class EModelBase : MonoBehaviour
{
    public Entity entity;
    public AvatarController avatarController;
    public string modelName;
    public bool visible = true;
    public bool IsFPV;

    protected float ragdollChance;
    protected bool bHasRagdoll;
    protected Transform modelTransformParent;
    protected Transform modelTransform;

    /// <summary>The entity object's model parent, Graphics/Model.</summary>
    public static Transform FindModel(Transform _t)
    {
        Transform graphics = _t.Find("Graphics");
        return graphics != null ? graphics.Find("Model") : null;
    }

    public virtual void Init(World _world, Entity _entity)
    {
    }

    protected virtual void createModel(World _world, EntityClass _ec)
    {
    }

    protected virtual void Update()
    {
    }

    public virtual void SwitchModelAndView(bool _isFPV, bool _isMale)
    {
        IsFPV = _isFPV;
    }

    public virtual void SetVisible(bool _bVisible, bool isOnlyMesh = false)
    {
        visible = _bVisible;
    }

    /// <summary>The model: the one set, else the child of the model parent named modelName.</summary>
    public Transform GetModelTransform()
    {
        if (modelTransform != null)
        {
            return modelTransform;
        }
        return modelTransformParent != null ? modelTransformParent.Find(modelName) : null;
    }

    protected void createAvatarController(EntityClass _ec)
    {
        avatarController = transform.gameObject.AddComponent<AvatarCharacterController>();
    }

    /// <summary>The stand-in has no inverse kinematics.</summary>
    protected void AddIKController()
    {
    }

    public virtual Transform GetHitTransform(DamageSource _damageSource)
    {
        return null;
    }

    protected virtual void restoreTPose(PhysicsBodyInstance physicsBody)
    {
    }
}

public class EModelPlayer : EModelBase
{
}

public class EModelStandard : EModelBase
{
}

public class AvatarController : MonoBehaviour
{
    public static int vehicleIdleHash = 1;

    public bool crouching;
    public bool visible = true;

    public void SetCrouching(bool _crouching)
    {
        crouching = _crouching;
    }

    public void SetVisible(bool _visible)
    {
        visible = _visible;
    }
}

public class AvatarCharacterController : AvatarController
{
    public BodyAnimator CharacterBody = new BodyAnimator();

    public class BodyAnimator
    {
        public Animator Animator;
    }
}

public class AvatarControllerDummy : AvatarController
{
}

public class AnimationEventBridge : MonoBehaviour
{
}

public class UpdateLightOnPlayers : MonoBehaviour
{
    public bool IsSkinnedMesh;
    public int updates;

    public void ForceUpdate()
    {
        updates++;
    }
}

public class RagdollWhenHit : MonoBehaviour
{
}

/// <summary>A ragdoll asset: it gives the bone and each bone below it a collider and a
/// rigidbody, and joins each lower bone to its parent.</summary>
public class RagdollAsset : ScriptableObject
{
    public void AddRagdollComponents(Transform _bone)
    {
        foreach (Transform t in _bone.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.AddComponent<Collider>();
            t.gameObject.AddComponent<Rigidbody>();
            if (t != _bone)
            {
                t.gameObject.AddComponent<CharacterJoint>();
            }
        }
    }
}

public class PhysicsBodyInstance
{
    readonly Transform root;

    public PhysicsBodyInstance(Transform _root)
    {
        root = _root;
    }

    public List<Collider> BoundColliders { get; } = new List<Collider>();

    public void BindColliders()
    {
        BoundColliders.Clear();
        BoundColliders.AddRange(root.GetComponentsInChildren<Collider>(true));
    }
}

public class DamageSource
{
    readonly string hitTransformName;

    public DamageSource(string _hitTransformName)
    {
        hitTransformName = _hitTransformName;
    }

    public string getHitTransformName()
    {
        return hitTransformName;
    }
}
