// Stand-in for the Unity engine's assets and components (textures, materials, meshes, renderers,
// animators, physics parts), not the engine itself: they hold data and draw nothing.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
    }

    public class TextAsset : Object
    {
        public string text;
    }

    public class Texture : Object
    {
        public int width;
        public int height;
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;

        public Texture2D(int _width, int _height)
        {
            width = _width;
            height = _height;
        }

        // Row 0 is the bottom row, as in the engine.
        public Color GetPixel(int _x, int _y)
        {
            return pixels == null ? Color.clear : (Color)pixels[(height - 1 - _y) * width + _x];
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material()
        {
        }

        public Material(Material _source)
        {
            name = _source.name;
            textures = new Dictionary<string, Texture>(_source.textures);
        }

        public Texture GetTexture(string _name)
        {
            return textures.GetValueOrDefault(_name);
        }

        public void SetTexture(string _name, Texture _texture)
        {
            textures[_name] = _texture;
        }
    }

    public class Mesh : Object
    {
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value)
                {
                    subMeshes.Add(new int[0]);
                }
                subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public bool normalsCalculated { get; private set; }

        public int[] GetTriangles(int _subMesh)
        {
            return subMeshes[_subMesh].ToArray();
        }

        public void SetTriangles(int[] _triangles, int _subMesh)
        {
            subMeshes[_subMesh] = _triangles.ToArray();
        }

        /// <summary>
        /// This only records the call, while the engine recomputes the normals from the mesh's
        /// triangles.
        /// </summary>
        public void RecalculateNormals()
        {
            normalsCalculated = true;
        }
    }

    public class SkinnedMeshRenderer : Behaviour
    {
        Material[] sharedMaterials = new Material[0];

        public Mesh sharedMesh;

        // Reading hands back copies for this renderer, as in the engine.
        public Material[] materials
        {
            get
            {
                // Every read copies the materials again, so the instances from an earlier read
                // stop being the renderer's. In the engine only the first read instantiates them,
                // and later reads return those same instances.
                sharedMaterials = sharedMaterials.Select(_m => new Material(_m)).ToArray();
                return sharedMaterials.ToArray();
            }
            set => sharedMaterials = value.ToArray();
        }
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;

        public int rebinds { get; private set; }

        /// <summary>
        /// This only counts calls, while the engine rebinds the animated properties.
        /// </summary>
        public void Rebind()
        {
            rebinds++;
        }
    }

    public class Collider : Component
    {
    }

    public class Rigidbody : Component
    {
    }

    public class CharacterJoint : Component
    {
    }
}

namespace UnityEngine.Scripting
{
    public class PreserveAttribute : System.Attribute
    {
    }
}

// The image-effects package of the engine's standard assets: the game's code imports the
// namespace and uses none of it.
namespace UnityStandardAssets.ImageEffects
{
    static class ImageEffectsNamespace
    {
    }
}
