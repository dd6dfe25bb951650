// Stand-in for the game that hosts the character system: its entities, entity classes, items,
// equipment and world. It is not the game: it holds what the character scripts read and builds an
// entity object the way the game lays it out.
using System;
using System.Collections.Generic;
using UnityEngine;

public class World
{
    public bool isRemote;

    public bool IsRemote()
    {
        return isRemote;
    }
}

public class GameManager
{
    public static GameManager Instance;
    public static bool IsDedicatedServer;
}

public class EntityClass
{
    public static readonly Dictionary<int, EntityClass> list = new Dictionary<int, EntityClass>();

    public string entityClassName;
    public Type modelType;
    public float RagdollOnDeathChance;
    public bool HasRagdoll;
    public Transform mesh;
    public bool bIsMale = true;
    public string UMARace;
    public string UMAGeneratedModelName;
    public string ArchetypeName;
    public string CollidersRagdollAsset;
    public Vector3 ModelTransformAdjust;
}

public class Entity : MonoBehaviour
{
    public int entityClass;
    public World world;
    public bool isEntityRemote;
    public Entity AttachedToEntity;
    public EModelBase emodel;
}

public class EntityAlive : Entity
{
    public Equipment equipment = new Equipment();
    public Inventory inventory = new Inventory();
    public bool IsCrouching;
    public bool vehicleAnimation;
    public List<Transform> ikTargets;

    public void SetVehicleAnimation(int _animHash, bool _isOn)
    {
        vehicleAnimation = _isOn;
    }

    public void SetIKTargets(List<Transform> _targets)
    {
        ikTargets = _targets;
    }

    /// <summary>The stand-in holds no equipment objects to move.</summary>
    public void ReassignEquipmentTransforms()
    {
    }
}

public class EntityPlayer : EntityAlive
{
    public PlayerProfile playerProfile;
}

public class EntityPlayerLocal : EntityPlayer
{
    public void SetModelLayer(int _layer, bool _force, string[] _excludeTags)
    {
        foreach (Transform t in emodel.GetModelTransform()?.GetComponentsInChildren<Transform>(true) ?? new Transform[0])
        {
            t.gameObject.layer = _layer;
        }
    }
}

public class EntityVehicle : Entity
{
    public readonly List<Entity> seats = new List<Entity>();
    public readonly Vehicle vehicle = new Vehicle();

    public int FindAttachSlot(Entity _entity)
    {
        return seats.IndexOf(_entity);
    }

    public Vehicle GetVehicle()
    {
        return vehicle;
    }
}

public class Vehicle
{
    public readonly List<List<Transform>> seatIKTargets = new List<List<Transform>>();

    public List<Transform> GetIKTargets(int _seat)
    {
        return _seat >= 0 && _seat < seatIKTargets.Count ? seatIKTargets[_seat] : null;
    }
}

public static class EntityFactory
{
    /// <summary>
    /// Builds an entity as the game lays it out: a root named after its entity class, the entity
    /// object under it with a Graphics/Model parent for the model, then the class's model
    /// component, initialised after the setup (profile, gear) is done.
    /// </summary>
    public static T CreateEntity<T>(int _entityClass, World _world, Action<T> _setup = null) where T : Entity
    {
        EntityClass entityClass = EntityClass.list[_entityClass];
        GameObject root = new GameObject(entityClass.entityClassName);
        GameObject entityObject = new GameObject("Entity");
        entityObject.transform.SetParent(root.transform);
        GameObject graphics = new GameObject("Graphics");
        graphics.transform.SetParent(entityObject.transform);
        new GameObject("Model").transform.SetParent(graphics.transform);
        T entity = entityObject.AddComponent<T>();
        entity.entityClass = _entityClass;
        entity.world = _world;
        _setup?.Invoke(entity);
        entity.emodel = (EModelBase)entityObject.AddComponent(entityClass.modelType);
        entity.emodel.Init(_world, entity);
        return entity;
    }
}

public class Equipment
{
    readonly ItemValue[] slots = { new ItemValue(), new ItemValue(), new ItemValue(), new ItemValue(), new ItemValue(), new ItemValue(), new ItemValue(), new ItemValue() };

    /// <summary>Every slot; an empty one holds an empty item, never null.</summary>
    public ItemValue[] GetItems()
    {
        return (ItemValue[])slots.Clone();
    }

    public void SetSlotItem(int _slot, ItemValue _item)
    {
        slots[_slot] = _item;
    }
}

public class Inventory
{
    public int holdingItemUpdates;

    public void ForceHoldingItemUpdate()
    {
        holdingItemUpdates++;
    }
}

public class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
}

public class ItemClass
{
    public static readonly Dictionary<int, ItemClass> list = new Dictionary<int, ItemClass>();

    public string Name;
    public UMASlot UmaSlotData;
    public DynamicProperties Properties = new DynamicProperties();

    public static ItemClass GetForId(int _id)
    {
        return list.GetValueOrDefault(_id);
    }
}

public class ItemValue
{
    public int type;
    public readonly Dictionary<string, string> PropertyOverrides = new Dictionary<string, string>();

    public ItemValue(int _type = 0)
    {
        type = _type;
    }

    public string GetPropertyOverride(string _name, string _default)
    {
        return PropertyOverrides.GetValueOrDefault(_name, _default);
    }
}

public class NPCInfo
{
    public enum StanceTypes
    {
        None,
        Relax,
        Wary,
        Alert
    }
}
