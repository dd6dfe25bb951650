/*
 * Serialises archetypes to and from an XML file under Application.dataPath/Config. Load parses
 * each archetype element into an Archetype, reading slots through readSlot, DNA by attribute name
 * and optional expression data, and registers it with Archetypes.Instance. It then rebuilds the
 * static alt hair map. Save turns a given list back into elements through writeSlot and appends
 * the current alt hair map, so a save holds whatever Load or later edits left there. Colours
 * travel as comma-separated invariant floats through FormatColor and ParseColor, which ProfileSDF
 * also uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using UnityEngine;

/// <summary>
/// Reads and writes the archetypes file in the game's Config folder: every archetype with its
/// slots, DNA, colours and expression data, and the alt hair slots.
/// </summary>
public static class ArchetypesFromXml
{
    /// <summary>
    /// Load always passes "archetypes" while Save passes the caller's name, so a file saved under
    /// another name is not what Load reads.
    /// </summary>
    static string path(string _name)
    {
        return Path.Combine(Application.dataPath, "Config", _name + ".xml");
    }

    /// <summary>
    /// Loads archetypes.xml into Archetypes.Instance, made when there is none, and fills the alt
    /// hair slots, keyed by lower-cased hair name.
    /// </summary>
    public static void Load()
    {
        // The new object is not kept; the loop below relies on Archetypes.Instance being non-null
        // after this.
        if (Archetypes.Instance == null)
        {
            new Archetypes();
        }

        // XElement.Load throws on a missing or malformed file, and nothing catches it here, so no
        // archetype is added then.
        XElement root = XElement.Load(path("archetypes"));
        foreach (XElement e in root.Elements("archetype"))
        {
            // name, male and customize are required: an explicit bool cast of a missing attribute
            // throws, while a string cast only yields null.
            Archetype archetype = new Archetype((string)e.Attribute("name"), (bool)e.Attribute("male"), (bool)e.Attribute("customize"));
            // type is required as well, since Enum.Parse throws on null or an unknown name; the
            // attributes below fall back through ?? instead.
            archetype.Type = Enum.Parse<ArchetypeType>((string)e.Attribute("type"));
            // A missing bundle or stance becomes the enum member None, a missing dev_only false, a
            // missing voice an empty string.
            archetype.BundleType = Enum.Parse<Archetype.ArchetypeBundle>((string)e.Attribute("bundle") ?? "None");
            archetype.DevOnly = (bool?)e.Attribute("dev_only") ?? false;
            archetype.CurrentStance = Enum.Parse<NPCInfo.StanceTypes>((string)e.Attribute("stance") ?? "None");
            archetype.VoiceSet = (string)e.Attribute("voice") ?? "";
            // A missing colour attribute reads as black through ParseColor.
            archetype.HairColor = ParseColor((string)e.Attribute("hair_color"));
            archetype.SkinColor = ParseColor((string)e.Attribute("skin_color"));
            archetype.EyeColor = ParseColor((string)e.Attribute("eye_color"));
            // Cyan stands for no alt hair colour: the hair colour is used then.
            archetype.AltHairColor = e.Attribute("alt_hair_color") != null ? ParseColor((string)e.Attribute("alt_hair_color")) : Color.cyan;
            // Slots keep document order; AddRange enumerates the lazy Select at once.
            archetype.BaseSlots.AddRange(e.Elements("base_slot").Select(readSlot));
            archetype.PreviewSlots.AddRange(e.Elements("preview_slot").Select(readSlot));
            // Each attribute of the optional dna element sets one value by name: an attribute
            // named like entry 3 of Dna.Names sets index 3. A name not in Dna.Names gives index
            // -1, which SetValue receives unchanged.
            foreach (XAttribute value in e.Element("dna")?.Attributes() ?? Enumerable.Empty<XAttribute>())
            {
                archetype.Dna.SetValue(Array.IndexOf(archetype.Dna.Names, value.Name.LocalName), (float)value);
            }
            // Without an expression element, ExpressionData keeps what the Archetype constructor
            // gave it.
            XElement expression = e.Element("expression");
            if (expression != null)
            {
                // When the element is present, all five settings are required, as their explicit
                // casts throw on a missing attribute; each value child then adds one named
                // expression weight.
                archetype.ExpressionData = new UMAExpressionData((bool)expression.Attribute("blinking"), (bool)expression.Attribute("saccades"),
                    (float)expression.Attribute("blink_duration"), (int)expression.Attribute("blink_min_delay"), (int)expression.Attribute("blink_max_delay"));
                foreach (XElement value in expression.Elements("value"))
                {
                    archetype.ExpressionData.AddExpression((string)value.Attribute("name"), (float)value.Attribute("value"));
                }
            }
            // Registered only after every field has been read, so a parse error in one archetype
            // stops the load with the earlier ones already added.
            Archetypes.Instance.AddArchtype(archetype);
        }

        // The map is static and cleared first, so a second Load keeps no stale entries. Keys are
        // lower-cased, so "Hair_A" and "hair_a" collide and the later element wins.
        Archetypes.AltHairSlots.Clear();
        foreach (XElement e in root.Elements("alt_hair"))
        {
            // The alt_hair element itself is read as the slot; alt_overlay stays null when absent,
            // matching Save, which leaves it out then.
            Archetypes.AltHairSlots[((string)e.Attribute("hair")).ToLower()] = new UMAAltSlot { SlotData = readSlot(e), AltOverlay = (string)e.Attribute("alt_overlay") };
        }
    }

    /// <summary>
    /// Writes the archetypes and the alt hair slots to Config/&lt;name&gt;.xml.
    /// </summary>
    public static void Save(string _name, List<Archetype> _archetypes)
    {
        XElement root = new XElement("archetypes");
        // Every field is written, defaults included, so the file reads back through Load without
        // using its fallbacks.
        foreach (Archetype archetype in _archetypes)
        {
            // Save always writes an expression element from ExpressionData, even though Load
            // treats it as optional.
            XElement expression = new XElement("expression",
                new XAttribute("blinking", archetype.ExpressionData.BlinkingEnabled),
                new XAttribute("saccades", archetype.ExpressionData.SaccadesEnabled),
                new XAttribute("blink_duration", archetype.ExpressionData.BlinkDuration),
                new XAttribute("blink_min_delay", archetype.ExpressionData.BlinkMinDelay),
                new XAttribute("blink_max_delay", archetype.ExpressionData.BlinkMaxDelay),
                archetype.ExpressionData.ExpressionValues.Select(_v => new XElement("value", new XAttribute("name", _v.Key), new XAttribute("value", _v.Value))));
            // Enums are written by name through ToString, the form Enum.Parse reads back. DNA is
            // one attribute per entry of Dna.Names with the value at the same index, as the DNA
            // loop in Load expects.
            root.Add(new XElement("archetype",
                new XAttribute("name", archetype.Name),
                new XAttribute("male", archetype.IsMale),
                new XAttribute("customize", archetype.CanCustomize),
                new XAttribute("type", archetype.Type),
                new XAttribute("bundle", archetype.BundleType),
                new XAttribute("dev_only", archetype.DevOnly),
                new XAttribute("stance", archetype.CurrentStance),
                new XAttribute("voice", archetype.VoiceSet),
                new XAttribute("hair_color", FormatColor(archetype.HairColor)),
                new XAttribute("skin_color", FormatColor(archetype.SkinColor)),
                new XAttribute("eye_color", FormatColor(archetype.EyeColor)),
                new XAttribute("alt_hair_color", FormatColor(archetype.AltHairColor)),
                archetype.BaseSlots.Select(_s => writeSlot("base_slot", _s)),
                archetype.PreviewSlots.Select(_s => writeSlot("preview_slot", _s)),
                new XElement("dna", archetype.Dna.Names.Select((_n, _i) => new XAttribute(_n, archetype.Dna.Values[_i]))),
                expression));
        }
        // The static alt hair map is written, not anything from _archetypes, so it lands in every
        // file saved; its keys are already lower-cased by Load.
        foreach (KeyValuePair<string, UMAAltSlot> alt in Archetypes.AltHairSlots)
        {
            // alt_hair reuses the slot layout with a hair key added, which lets readSlot read it
            // back.
            XElement e = writeSlot("alt_hair", alt.Value.SlotData);
            e.Add(new XAttribute("hair", alt.Key));
            if (alt.Value.AltOverlay != null)
            {
                e.Add(new XAttribute("alt_overlay", alt.Value.AltOverlay));
            }
            root.Add(e);
        }
        // XElement.Save overwrites the file; the Config folder is not created here.
        root.Save(path(_name));
    }

    /// <summary>
    /// Missing slot, layer and name fall back to Head, 0 and an empty string. Overlay colours stay
    /// raw strings, paired with textures by position through AddTexture. A mask's slot and layer
    /// are required.
    /// </summary>
    static UMASlot readSlot(XElement _e)
    {
        UMASlot slot = new UMASlot(Enum.Parse<EquipmentSlots>((string)_e.Attribute("slot") ?? "Head"), (int?)_e.Attribute("layer") ?? 0, (string)_e.Attribute("name") ?? "");
        foreach (XElement overlay in _e.Elements("overlay"))
        {
            slot.AddTexture((string)overlay.Attribute("name"), (string)overlay.Attribute("color"));
        }
        foreach (XElement mask in _e.Elements("mask"))
        {
            slot.Masks.Add(new UMASlot.Mask { EquipmentSlot = Enum.Parse<EquipmentSlots>((string)mask.Attribute("slot")), EquipmentLayer = (int)mask.Attribute("layer") });
        }
        return slot;
    }

    /// <summary>
    /// Overlays pair Textures[i] with Colors[i], which relies on AddTexture keeping both lists the
    /// same length.
    /// </summary>
    static XElement writeSlot(string _element, UMASlot _slot)
    {
        return new XElement(_element,
            new XAttribute("slot", _slot.EquipmentSlot),
            new XAttribute("layer", _slot.EquipmentLayer),
            new XAttribute("name", _slot.Name),
            _slot.Textures.Select((_t, _i) => new XElement("overlay", new XAttribute("name", _t), new XAttribute("color", _slot.Colors[_i]))),
            _slot.Masks.Select(_m => new XElement("mask", new XAttribute("slot", _m.EquipmentSlot), new XAttribute("layer", _m.EquipmentLayer))));
    }

    /// <summary>
    /// "r,g,b,a", each a float from 0 to 1.
    /// </summary>
    public static string FormatColor(Color _color)
    {
        // XmlConvert keeps the format culture-independent and round-trippable: opaque red gives
        // "1,0,0,1".
        return string.Join(",", new[] { _color.r, _color.g, _color.b, _color.a }.Select(_v => XmlConvert.ToString(_v)));
    }

    /// <summary>
    /// Reads FormatColor's "r,g,b,a"; black when there is no colour.
    /// </summary>
    public static Color ParseColor(string _text)
    {
        // Null and empty read the same, so a missing attribute and an empty one both give black.
        if (string.IsNullOrEmpty(_text))
        {
            return Color.black;
        }
        // Items are trimmed, so spaces after commas are accepted. Three items give alpha 1:
        // "1,0.5,0" becomes (1, 0.5, 0, 1). Fewer than three throw on indexing.
        float[] v = _text.Split(',').Select(_p => XmlConvert.ToSingle(_p.Trim())).ToArray();
        return new Color(v[0], v[1], v[2], v.Length > 3 ? v[3] : 1f);
    }
}
