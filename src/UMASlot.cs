using System.Collections.Generic;

/// <summary>
/// The equipment slots of one recipe layer.
/// </summary>
public enum EquipmentSlots
{
    Head,
    Eyes,
    Face,
    Chest,
    Hands,
    Legs,
    Feet,
    Back
}

/// <summary>
/// One mesh of a recipe at an equipment slot and layer, with its overlay textures and their
/// colours, and the slots it hides (masks). Its recipe index is layer * 8 + slot.
/// </summary>
public class UMASlot
{
    public const int SlotsPerLayer = 8;

    public string Name;
    public EquipmentSlots EquipmentSlot;
    public int EquipmentLayer;
    public List<Mask> Masks;
    public List<string> Textures;
    public List<string> Colors;

    public UMASlot(EquipmentSlots _slot, int _layer, string _name)
    {
        EquipmentSlot = _slot;
        EquipmentLayer = _layer;
        Name = _name;
        Masks = new List<Mask>();
        Textures = new List<string>();
        Colors = new List<string>();
    }

    public int Index => EquipmentLayer * SlotsPerLayer + (int)EquipmentSlot;

    /// <summary>
    /// Colours pair with textures by position, so both are added together.
    /// </summary>
    public void AddTexture(string _texture, string _color)
    {
        Textures.Add(_texture);
        Colors.Add(_color);
    }

    /// <summary>
    /// A slot that is cleared when the mesh that carries this mask is in place.
    /// </summary>
    public class Mask
    {
        public EquipmentSlots EquipmentSlot;
        public int EquipmentLayer;

        public int Index => EquipmentLayer * SlotsPerLayer + (int)EquipmentSlot;
    }
}
