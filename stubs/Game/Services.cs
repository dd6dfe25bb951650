// Stand-in for the game's services that the character scripts call: preferences, log, parsers,
// localisation, the asset loader, the static data loader and two extension methods. It is not
// the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public enum EnumGamePrefs
{
    OptionsGfxUMATexQuality
}

public static class GamePrefs
{
    static readonly Dictionary<EnumGamePrefs, int> ints = new Dictionary<EnumGamePrefs, int>();

    public static int GetInt(EnumGamePrefs _pref)
    {
        return ints.GetValueOrDefault(_pref);
    }

    public static void Set(EnumGamePrefs _pref, int _value)
    {
        ints[_pref] = _value;
    }
}

public static class Log
{
    public static void Out(string _text)
    {
        Console.Error.WriteLine("INF " + _text);
    }

    public static void Warning(string _text)
    {
        Console.Error.WriteLine("WRN " + _text);
    }
}

public static class StringParsers
{
    /// <summary>"r,g,b" or "r,g,b,a" in bytes; alpha is 255 when not given.</summary>
    public static Color32 ParseColor32(string _input)
    {
        byte[] parts = _input.Split(',').Select(_p => byte.Parse(_p.Trim(), CultureInfo.InvariantCulture)).ToArray();
        return new Color32(parts[0], parts[1], parts[2], parts.Length > 3 ? parts[3] : (byte)255);
    }

    public static bool ParseBool(string _input)
    {
        return bool.Parse(_input.Trim());
    }
}

public static class Localization
{
    /// <summary>The stand-in holds no texts, so every key stands for itself.</summary>
    public static string Get(string _key)
    {
        return _key;
    }
}

public static class DataLoader
{
    public static T LoadAsset<T>(string _path) where T : UnityEngine.Object
    {
        return Resources.Load<T>(_path);
    }

    public static void UnloadAsset(string _path, UnityEngine.Object _asset)
    {
        Resources.UnloadAsset(_asset);
    }
}

public static class WorldStaticData
{
    /// <summary>The game's static data load at start; this stand-in holds the archetypes alone.</summary>
    public static void LoadAllXmls()
    {
        ArchetypesFromXml.Load();
    }

    /// <summary>Drops the named data and loads it from file again.</summary>
    public static void Reset(string _name)
    {
        if (_name == "archetypes")
        {
            Archetypes.Cleanup();
            ArchetypesFromXml.Load();
        }
    }
}

public static class GameExtensions
{
    /// <summary>The first transform below this one, depth first, with that name.</summary>
    public static Transform FindInChilds(this Transform _t, string _name, bool _onlyActive = false)
    {
        foreach (Transform child in _t.GetComponentsInChildren<Transform>(!_onlyActive))
        {
            if (child != _t && child.name == _name)
            {
                return child;
            }
        }
        return null;
    }

    public static bool ContainsCaseInsensitive(this string _s, string _value)
    {
        return _s.Contains(_value, StringComparison.OrdinalIgnoreCase);
    }
}
