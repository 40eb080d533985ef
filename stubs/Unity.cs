// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro): the types the perk code touches.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // This is only a shallow copy; Unity's Instantiate on a component clones its whole
            // game object.
            var copy = (T)((Object)original).MemberwiseClone();
            parent.children.Add(copy);
            return copy;
        }
    }

    public class Component : Object
    {
        private Transform _transform;
        /// <summary>
        /// Each component gets its own Transform; in Unity all components of one game object share
        /// one.
        /// </summary>
        public Transform transform => _transform ??= new Transform();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public readonly List<Object> children = new List<Object>();
    }

    public class Texture2D : Object
    {
        public int width;
        public int height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;

        /// <summary>
        /// Rect and pivot are ignored; Unity uses them for the sprite's area and origin.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Reads the size from the PNG header; false for bytes that are not a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || !data.Take(8).SequenceEqual(Signature))
            {
                return false;
            }
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public record struct Rect(float x, float y, float width, float height);

    public record struct Vector2(float x, float y);

    public record struct Vector3Int(int x, int y, int z)
    {
        public static Vector3Int operator +(Vector3Int a, Vector3Int b) => new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3Int operator *(Vector3Int a, int k) => new Vector3Int(a.x * k, a.y * k, a.z * k);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text;
    }
}
