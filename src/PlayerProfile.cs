using UMA;
using UnityEngine;

/// <summary>
/// A player's look: the archetype it builds on, sex, DNA, hair, beard and eyebrow names and the
/// body colours. Black stands for a colour not chosen.
/// </summary>
public class PlayerProfile
{
    public string Archetype = "";
    public bool IsMale = true;
    public UMADnaHumanoid Dna = new UMADnaHumanoid();
    public string HairName = "";
    public string BeardName = "";
    public string EyebrowName = "";
    public Color HairColor = Color.black;
    public Color SkinColor = Color.black;
    public Color EyeColor = Color.black;
    public Color EyebrowColor = Color.black;

    /// <summary>
    /// The saved profile of that name, or a default one when the profiles file has none.
    /// </summary>
    public static PlayerProfile LoadProfile(string _name)
    {
        return ProfileSDF.Read(_name) ?? new PlayerProfile();
    }

    public PlayerProfile Clone()
    {
        PlayerProfile profile = (PlayerProfile)MemberwiseClone();
        profile.Dna = new UMADnaHumanoid();
        float[] values = Dna.Values;
        for (int i = 0; i < values.Length; i++)
        {
            profile.Dna.SetValue(i, values[i]);
        }
        return profile;
    }
}
