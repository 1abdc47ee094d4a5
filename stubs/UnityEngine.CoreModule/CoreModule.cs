// Stand-in for Unity's UnityEngine.CoreModule: plain values for the members that the mod reaches by
// reflection, and a list of the live objects for FindObjectsOfType. Objects derive from the
// Il2CppObjectBase stand-in, so TryCast reaches them.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    /// <summary>
    /// Stub objects get a new positive id from an incrementing counter and stay in a static list
    /// until DestroyImmediate removes them.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> Live = new();
        private static int lastId;
        private readonly int id;

        public Object()
        {
            lock (Live)
            {
                id = ++lastId;
                Live.Add(this);
            }
        }

        public string name { get; set; } = "";

        public int GetInstanceID() => id;

        /// <summary>
        /// This returns every stub object created and not yet passed to DestroyImmediate, whether
        /// or not it is active. Unity's FindObjectsOfType skips inactive objects.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            lock (Live) return Live.Where(type.IsInstanceOfType).ToArray();
        }

        public static void DestroyImmediate(Object obj)
        {
            lock (Live) Live.Remove(obj);
        }
    }

    public class GameObject : Object
    {
        public SceneManagement.Scene scene { get; set; }
    }

    public class Component : Object
    {
        /// <summary>
        /// Each stub component creates its own new GameObject, and that GameObject also joins the
        /// live list.
        /// </summary>
        public GameObject gameObject { get; } = new();

        // Stand-in components have no parents, so only the component itself is looked at.
        public Component? GetComponentInParent(Type type) => type.IsInstanceOfType(this) ? this : null;
    }

    public class Behaviour : Component
    {
        public bool isActiveAndEnabled { get; set; } = true;
    }

    public class RectTransform : Component
    {
        public Vector3 position { get; set; }
        public Rect rect { get; set; }

        public Vector3 TransformPoint(float x, float y, float z) => new(position.x + x, position.y + y, position.z + z);
    }

    public class Camera : Behaviour
    {
        // World and screen coordinates are the same here.
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
    }

    public class Sprite : Object { }

    public class Texture : Object { }

    public static class Screen
    {
        /// <summary>
        /// This is a fixed, settable value. In Unity, Screen.height reports the real screen height
        /// and cannot be set.
        /// </summary>
        public static int height { get; set; } = 1080;
    }

    public struct Color
    {
        public float a;
    }

    public struct Vector2
    {
        public float x, y;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator *(Vector3 vector, float factor) => new(vector.x * factor, vector.y * factor, vector.z * factor);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Vector2 center => new() { x = x + width / 2, y = y + height / 2 };
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; set; }
    }
}
