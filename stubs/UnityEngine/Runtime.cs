// Stand-in for the Unity engine's runtime services (Application, Resources, Screen, Time, Random),
// not the engine itself.
using System;
using System.IO;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>The game's data folder (Config/, Resources/); the host sets it.</summary>
        public static string dataPath = "Data";

        /// <summary>The user's folder for profiles, caches and saved files; the host sets it.</summary>
        public static string persistentDataPath = Path.Combine(Path.GetTempPath(), "archetypes-user");
    }

    /// <summary>
    /// Loads assets by path without extension from the data folder's Resources/: PNG files as
    /// textures, .txt files as text, any other file as a blank asset of the asked type.
    /// </summary>
    public static class Resources
    {
        public static Object Load(string _path)
        {
            return Load<Object>(_path);
        }

        public static T Load<T>(string _path) where T : Object
        {
            string file = Path.Combine(Application.dataPath, "Resources", _path);
            string folder = Path.GetDirectoryName(file);
            string found = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(file) + ".*").FirstOrDefault() : null;
            if (found == null)
            {
                return null;
            }
            Object asset;
            if (found.EndsWith(".png"))
            {
                ImageResult image = ImageResult.FromMemory(File.ReadAllBytes(found), ColorComponents.RedGreenBlueAlpha);
                Texture2D texture = new Texture2D(image.Width, image.Height);
                texture.pixels = new Color32[image.Width * image.Height];
                for (int i = 0; i < texture.pixels.Length; i++)
                {
                    texture.pixels[i] = new Color32(image.Data[i * 4], image.Data[i * 4 + 1], image.Data[i * 4 + 2], image.Data[i * 4 + 3]);
                }
                asset = texture;
            }
            else if (found.EndsWith(".txt"))
            {
                asset = new TextAsset { text = File.ReadAllText(found) };
            }
            else
            {
                asset = (Object)Activator.CreateInstance(typeof(T) == typeof(Object) ? typeof(ScriptableObject) : typeof(T), true);
            }
            asset.name = Path.GetFileName(_path);
            return asset as T;
        }

        public static void UnloadAsset(Object _asset)
        {
            Object.DestroyImmediate(_asset);
        }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static bool fullScreen = true;
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        public static float value => (float)random.NextDouble();

        // The maximum is excluded, as in the engine's int overload.
        public static int Range(int _min, int _max)
        {
            return _max <= _min ? _min : random.Next(_min, _max);
        }
    }
}
