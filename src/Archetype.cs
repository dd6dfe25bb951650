/*
 * Holds the data that defines a character archetype: its body slots for the base and preview
 * layers, humanoid DNA, default colors, classification flags and facial expression settings. The
 * constructor starts every archetype with empty slot lists, a fresh DNA object and empty
 * expression data. Clone builds an independent copy by creating new slot, mask and expression
 * objects and copying DNA values by index, rather than sharing the original lists.
 * UMAExpressionData carries blink and saccade settings plus named expression weights.
 */
using System;
using System.Collections.Generic;
using UMA;
using UnityEngine;

public class Archetype
{
    public enum ArchetypeBundle
    {
        None,
        Preorder,
        DLC1,
        DLC2,
        DLC3
    }

    public string Name;
    public List<UMASlot> BaseSlots;
    public List<UMASlot> PreviewSlots;
    public UMADnaHumanoid Dna;
    public bool IsMale;
    public bool CanCustomize;
    public bool DevOnly;
    public ArchetypeBundle BundleType;
    public ArchetypeType Type;
    public string VoiceSet = "";
    /// <summary>
    /// The equipment layer in Archetypes uses the resolved hair color instead of this one when this
    /// value is exactly Color.cyan.
    /// </summary>
    public Color AltHairColor;
    public Color HairColor;
    public Color SkinColor;
    public Color EyeColor;
    public UMAExpressionData ExpressionData;
    public NPCInfo.StanceTypes CurrentStance;
    
    public Archetype(string _name, bool _isMale, bool _canCustomize)
    {
        Name = _name;
        IsMale = _isMale;
        CanCustomize = _canCustomize;

        BaseSlots = new List<UMASlot>();
        PreviewSlots = new List<UMASlot>();
        Dna = new UMA.UMADnaHumanoid();
        ExpressionData = new UMAExpressionData();
    }

    /// <summary>
    /// Returns a deep copy: flags, stance, voice set and colors are copied directly, while slots,
    /// masks and expression data are new objects, so adding or removing entries on the clone leaves
    /// this archetype's lists untouched.
    /// </summary>
    public Archetype Clone()
    {
        Archetype newArchetype = new Archetype(Name, IsMale, CanCustomize);
        newArchetype.DevOnly = DevOnly;
        newArchetype.BundleType = BundleType;
        newArchetype.Type = Type;
        newArchetype.CurrentStance = CurrentStance;
        newArchetype.CanCustomize = CanCustomize;
        newArchetype.VoiceSet = VoiceSet;
        newArchetype.AltHairColor = AltHairColor;
        newArchetype.HairColor = HairColor;
        newArchetype.EyeColor = EyeColor;
        newArchetype.SkinColor = SkinColor;
        
        // Clone Base Layer
        for (int i = 0; i < BaseSlots.Count; ++i)
        {
            UMASlot newSlot = new UMASlot(BaseSlots[i].EquipmentSlot, BaseSlots[i].EquipmentLayer, BaseSlots[i].Name);
            for (int j = 0; j < BaseSlots[i].Masks.Count; j++)
            {
                UMASlot.Mask newMask = new UMASlot.Mask
                {
                    EquipmentLayer = BaseSlots[i].Masks[j].EquipmentLayer,
                    EquipmentSlot = BaseSlots[i].Masks[j].EquipmentSlot
                };
                newSlot.Masks.Add(newMask);
            }

            for (int j = 0; j < BaseSlots[i].Textures.Count; j++)
            {
                // Textures and Colors are read as parallel lists by index, so a slot whose Colors
                // list has fewer entries than Textures throws an out-of-range exception here.
                newSlot.AddTexture(BaseSlots[i].Textures[j], BaseSlots[i].Colors[j]);
            }
            newArchetype.BaseSlots.Add(newSlot);
        }

        // Clone Preview Layer
        for (int i = 0; i < PreviewSlots.Count; ++i)
        {
            // Preview slots are copied the same way as base slots, into the clone's own preview
            // list.
            UMASlot newSlot = new UMASlot(PreviewSlots[i].EquipmentSlot, PreviewSlots[i].EquipmentLayer, PreviewSlots[i].Name);
            for (int j = 0; j < PreviewSlots[i].Masks.Count; j++)
            {
                UMASlot.Mask newMask = new UMASlot.Mask
                {
                    EquipmentLayer = PreviewSlots[i].Masks[j].EquipmentLayer,
                    EquipmentSlot = PreviewSlots[i].Masks[j].EquipmentSlot
                };
                newSlot.Masks.Add(newMask);
            }

            for (int j = 0; j < PreviewSlots[i].Textures.Count; j++)
            {
                newSlot.AddTexture(PreviewSlots[i].Textures[j], PreviewSlots[i].Colors[j]);
            }
            newArchetype.PreviewSlots.Add(newSlot);
        }

        // Clone Dna
        for (int i = 0; i < newArchetype.Dna.Values.Length; ++i)
        {
            // Copies DNA by index, bounded by the value count of the clone's DNA object, which the
            // constructor created fresh.
            newArchetype.Dna.SetValue(i, Dna.Values[i]);
        }

        // Clone ExpressionData
        newArchetype.ExpressionData = new UMAExpressionData();
        
        // A new expression object replaces the one the constructor made; blink settings are copied
        // field by field and every named expression value is added, so the clone's dictionary is
        // separate from this one.
        newArchetype.ExpressionData.BlinkingEnabled = ExpressionData.BlinkingEnabled;
        newArchetype.ExpressionData.SaccadesEnabled = ExpressionData.SaccadesEnabled;
        newArchetype.ExpressionData.BlinkDuration = ExpressionData.BlinkDuration;
        newArchetype.ExpressionData.BlinkMinDelay = ExpressionData.BlinkMinDelay;
        newArchetype.ExpressionData.BlinkMaxDelay = ExpressionData.BlinkMaxDelay;
        foreach (var ev in ExpressionData.ExpressionValues)
        {
            if (!newArchetype.ExpressionData.ExpressionValues.ContainsKey(ev.Key))
            {
                newArchetype.ExpressionData.ExpressionValues.Add(ev.Key, ev.Value);
            }
        }

        return newArchetype;
    }


}

/// <summary>
/// Blinking defaults to a 0.15 duration with a delay range of 5 to 15 unless the five-argument
/// constructor supplies other values; both constructors create an empty expression dictionary.
/// </summary>
public class UMAExpressionData
{
    public bool BlinkingEnabled;
    public bool SaccadesEnabled;
    public float BlinkDuration = 0.15f;
    public int BlinkMinDelay = 5;
    public int BlinkMaxDelay = 15;
    public Dictionary<string, float> ExpressionValues;

    public UMAExpressionData()
    {
        ExpressionValues = new Dictionary<string, float>();
    }

    public UMAExpressionData(bool _blink, bool _saccades, float _blinkDuration, int _blinkMinDelay, int _blinkMaxDelay)
    {
        BlinkingEnabled = _blink;
        SaccadesEnabled = _saccades;
        BlinkDuration = _blinkDuration;
        BlinkMinDelay = _blinkMinDelay;
        BlinkMaxDelay = _blinkMaxDelay;
        ExpressionValues = new Dictionary<string, float>();
    }

    /// <summary>
    /// Keeps the first value stored for a name: a second call with the same name is ignored rather
    /// than overwriting the value or throwing.
    /// </summary>
    public void AddExpression(string _name, float _value)
    {
        if (!ExpressionValues.ContainsKey(_name))
        {
            ExpressionValues.Add(_name, _value);
        }
    }
}
