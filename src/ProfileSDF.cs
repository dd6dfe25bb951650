/*
 * Stores named player profiles as profile elements in one XML file under
 * Application.persistentDataPath. SaveArchetype, SaveProfile and DeleteProfile each reload the
 * file through Open, remove the entry with that name and save the whole document, so the last
 * write for a name wins and other names are kept. Read makes its own instance and parses one entry
 * back into a PlayerProfile with ArchetypesFromXml's colour format. The selected profile name is
 * static and shared by every instance.
 */
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using UMA;
using UnityEngine;

/// <summary>
/// The player's saved profiles: one file in the user folder with an entry per profile name. Each
/// write reads the file first, so it keeps the other profiles whether or not Open ran.
/// </summary>
public class ProfileSDF
{
    /// <summary>
    /// Set through SetSelectedProfile and empty until then; nothing here checks that a profile of
    /// that name exists.
    /// </summary>
    static string selectedProfile = "";

    /// <summary>
    /// Null until Open runs; every write and Read call Open first.
    /// </summary>
    XElement profiles;

    static string filePath => Path.Combine(Application.persistentDataPath, "Profiles.xml");

    /// <summary>
    /// The profile chosen on the profiles screen.
    /// </summary>
    public static string CurrentProfileName()
    {
        return selectedProfile;
    }

    public static void SetSelectedProfile(string _name)
    {
        selectedProfile = _name;
    }

    public void Open()
    {
        // A missing file gives an empty root, so the first write creates the file; a malformed
        // file throws.
        profiles = File.Exists(filePath) ? XElement.Load(filePath) : new XElement("profiles");
    }

    /// <summary>
    /// A profile for a fixed-look archetype: it names that archetype and its sex.
    /// </summary>
    public void SaveArchetype(string _archetype, bool _isMale)
    {
        // The profile is named after the archetype, so this replaces any profile of that name; the
        // other fields keep PlayerProfile's defaults, empty names and black colours.
        write(_archetype, new PlayerProfile { Archetype = _archetype, IsMale = _isMale });
    }

    public void SaveProfile(string _name, Color _hairColor, Color _skinColor, Color _eyeColor, Color _eyebrowColor, string _hairName, string _beardName, string _eyebrowName, UMADnaHumanoid _dna, bool _isMale, string _archetype)
    {
        // Only the values of _dna are written, at the time of the call.
        write(_name, new PlayerProfile
        {
            Archetype = _archetype,
            IsMale = _isMale,
            Dna = _dna,
            HairName = _hairName,
            BeardName = _beardName,
            EyebrowName = _eyebrowName,
            HairColor = _hairColor,
            SkinColor = _skinColor,
            EyeColor = _eyeColor,
            EyebrowColor = _eyebrowColor
        });
    }

    public void DeleteProfile(string _name)
    {
        Open();
        // Deleting an unknown name removes nothing but still rewrites the file.
        find(_name)?.Remove();
        save();
    }

    void write(string _name, PlayerProfile _profile)
    {
        Open();
        // Removing first keeps one entry per name when the file had no duplicates; the new entry
        // goes at the end.
        find(_name)?.Remove();
        // DNA is a comma-joined list in Dna.Values order, and Read sets it back by position, so
        // the order of the DNA names must match between writing and reading.
        profiles.Add(new XElement("profile",
            new XAttribute("name", _name),
            new XAttribute("archetype", _profile.Archetype),
            new XAttribute("male", _profile.IsMale),
            new XAttribute("hair", _profile.HairName),
            new XAttribute("beard", _profile.BeardName),
            new XAttribute("eyebrow", _profile.EyebrowName),
            new XAttribute("hair_color", ArchetypesFromXml.FormatColor(_profile.HairColor)),
            new XAttribute("skin_color", ArchetypesFromXml.FormatColor(_profile.SkinColor)),
            new XAttribute("eye_color", ArchetypesFromXml.FormatColor(_profile.EyeColor)),
            new XAttribute("eyebrow_color", ArchetypesFromXml.FormatColor(_profile.EyebrowColor)),
            new XAttribute("dna", string.Join(",", _profile.Dna.Values.Select(_v => XmlConvert.ToString(_v))))));
        save();
    }

    void save()
    {
        // The user folder may not exist yet; CreateDirectory does nothing when it does.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        profiles.Save(filePath);
    }

    XElement find(string _name)
    {
        // Exact, case-sensitive match; the first entry with that name wins.
        return profiles.Elements("profile").FirstOrDefault(_e => (string)_e.Attribute("name") == _name);
    }

    /// <summary>
    /// The saved profile of that name, or null.
    /// </summary>
    public static PlayerProfile Read(string _name)
    {
        // A fresh instance, so reading does not depend on an earlier Open.
        ProfileSDF sdf = new ProfileSDF();
        sdf.Open();
        XElement e = sdf.find(_name);
        if (e == null)
        {
            return null;
        }
        // archetype, hair, beard and eyebrow come back null when their attribute is missing; male
        // is required, as its bool cast throws.
        PlayerProfile profile = new PlayerProfile
        {
            Archetype = (string)e.Attribute("archetype"),
            IsMale = (bool)e.Attribute("male"),
            HairName = (string)e.Attribute("hair"),
            BeardName = (string)e.Attribute("beard"),
            EyebrowName = (string)e.Attribute("eyebrow"),
            HairColor = ArchetypesFromXml.ParseColor((string)e.Attribute("hair_color")),
            SkinColor = ArchetypesFromXml.ParseColor((string)e.Attribute("skin_color")),
            EyeColor = ArchetypesFromXml.ParseColor((string)e.Attribute("eye_color")),
            EyebrowColor = ArchetypesFromXml.ParseColor((string)e.Attribute("eyebrow_color"))
        };
        // dna is required, since Split on a missing one throws. Indexes past the stored count keep
        // the new profile's defaults: "0.5,0.7" sets only indexes 0 and 1.
        string[] dna = ((string)e.Attribute("dna")).Split(',');
        for (int i = 0; i < dna.Length; i++)
        {
            profile.Dna.SetValue(i, XmlConvert.ToSingle(dna[i]));
        }
        return profile;
    }
}
