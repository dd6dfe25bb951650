// Stand-in for the Unity engine's value types (Color, Color32, Vector3), not the engine itself.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float _r, float _g, float _b) : this(_r, _g, _b, 1f)
        {
        }

        public Color(float _r, float _g, float _b, float _a)
        {
            r = _r;
            g = _g;
            b = _b;
            a = _a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);

        /// <summary>
        /// This compares exactly, while the engine's Color == allows a tiny tolerance.
        /// </summary>
        public static bool operator ==(Color _x, Color _y)
        {
            return _x.r == _y.r && _x.g == _y.g && _x.b == _y.b && _x.a == _y.a;
        }

        public static bool operator !=(Color _x, Color _y)
        {
            return !(_x == _y);
        }

        public override bool Equals(object _other)
        {
            return _other is Color other && this == other;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(r, g, b, a);
        }

        public static implicit operator Color32(Color _c)
        {
            return new Color32(toByte(_c.r), toByte(_c.g), toByte(_c.b), toByte(_c.a));
        }

        public static implicit operator Color(Color32 _c)
        {
            return new Color(_c.r / 255f, _c.g / 255f, _c.b / 255f, _c.a / 255f);
        }

        static byte toByte(float _v)
        {
            return (byte)Math.Round(Math.Clamp(_v, 0f, 1f) * 255f);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte _r, byte _g, byte _b, byte _a)
        {
            r = _r;
            g = _g;
            b = _b;
            a = _a;
        }

        /// <summary>
        /// This gives "r,g,b,a", for example 255,0,0,255, while the engine writes RGBA(255, 0, 0,
        /// 255).
        /// </summary>
        public override string ToString()
        {
            return $"{r},{g},{b},{a}";
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public static Vector3 zero => new Vector3();
    }
}
