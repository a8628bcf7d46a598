/*
 * Stand-in for the Unity engine: the objects, components, transforms, textures, sprites and
 * resources that the plug-in calls, kept in memory with no rendering. Objects keep Unity's rule
 * that a destroyed object compares equal to null; MonoBehaviour messages (Awake, OnDestroy) are
 * called the way the engine calls them. Textures hold RGBA32 pixels, bottom row first, and
 * PNG decoding hands on to StbImageSharp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Object
    {
        public string name = "";
        internal bool destroyed;

        static bool Dead(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Destruction happens at once here: children go first, then each component with its
        /// OnDestroy, then the object leaves its parent. Unity's Destroy waits until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            // A RectTransform given at creation takes the place of the plain Transform.
            transform = (Transform)AddComponent(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.name = name;
            c.gameObject = this;
            components.Add(c);
            // Awake is sent even when the object is inactive, and nothing follows it. In Unity,
            // Awake waits until the object is active, and OnEnable and then Start come after it.
            if (c is MonoBehaviour) Message(c, "Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        internal IEnumerable<Component> Components => components;

        /// <summary>
        /// Only the flag changes here. Unity's SetActive also sends OnEnable or OnDisable to the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour) Message(c, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyAll()
        {
            foreach (var child in transform.children.ToList()) Destroy(child.gameObject);
            foreach (var c in components.ToList()) RemoveComponent(c);
            transform.SetParent(null, false);
            destroyed = true;
        }

        // Unity calls these messages whether they are public or private.
        static void Message(Component c, string message) =>
            c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        Vector3 local;

        public virtual Vector3 localPosition { get => local; set => local = value; }
        public Vector3 position
        {
            // Positions only add up along the parents, so the parents' rotation and scale are
            // ignored. Unity applies both when it turns a local position into a world one.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Max(0, Math.Min(index, parent.children.Count)), this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;
        float z;

        // The size grows with the parent's rect where the anchors are apart.
        public Rect rect
        {
            get
            {
                var p = parent is RectTransform pr ? pr.rect.size : Vector2.zero;
                var size = new Vector2(sizeDelta.x + p.x * (anchorMax.x - anchorMin.x), sizeDelta.y + p.y * (anchorMax.y - anchorMin.y));
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The point in the parent's rect that anchoredPosition is measured from.
        Vector2 Reference()
        {
            if (!(parent is RectTransform pr)) return Vector2.zero;
            var r = pr.rect;
            return new Vector2(r.x + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                               r.y + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
        }

        public override Vector3 localPosition
        {
            get { var r = Reference(); return new Vector3(r.x + anchoredPosition.x, r.y + anchoredPosition.y, z); }
            set { var r = Reference(); anchoredPosition = new Vector2(value.x - r.x, value.y - r.y); z = value.z; }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1 };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public abstract class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        // Pixels row by row from the bottom, as Unity stores them.
        internal Color32[] data;

        internal Color32 Sample(float u, float v)
        {
            int x = Math.Min(width - 1, Math.Max(0, (int)(u * width))), y = Math.Min(height - 1, Math.Max(0, (int)(v * height)));
            return data[y * width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        bool readable = true;

        /// <summary>
        /// The format and mipChain are ignored, so every texture holds plain Color32 pixels with no
        /// mipmaps. In Unity, the format decides how the pixels are stored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            data = new Color32[width * height];
        }

        // Decodes a PNG (or any format StbImageSharp reads) and takes its size; false when the bytes are no image.
        public bool LoadImage(byte[] bytes)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            width = image.Width; height = image.Height;
            data = new Color32[width * height];
            // The file's rows run top down; Unity's run bottom up.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int at = ((height - 1 - y) * width + x) * 4;
                    data[y * width + x] = new Color32(image.Data[at], image.Data[at + 1], image.Data[at + 2], image.Data[at + 3]);
                }
            return true;
        }

        public Color32[] GetPixels32()
        {
            if (!readable) throw new UnityException("Texture '" + name + "' is not readable");
            return (Color32[])data.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!readable) throw new UnityException("Texture '" + name + "' is not readable");
            if (colors.Length != data.Length) throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, data, data.Length);
        }

        // Copies from the active render texture into this one at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active ?? throw new UnityException("ReadPixels called with no active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height) data[dy * width + dx] = rt.data[sy * rt.width + sx];
                }
        }

        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored. Only makeNoLongerReadable has an
        /// effect: after it, GetPixels32 and SetPixels32 throw, as they do in Unity.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;

        RenderTexture(int width, int height) { this.width = width; this.height = height; data = new Color32[width * height]; }

        /// <summary>
        /// Every call makes a new texture, and the depth, format and readWrite are ignored. Unity
        /// may hand back a pooled texture that a ReleaseTemporary call freed earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height);
        // A released texture gives its pixels back and can no longer be drawn into or read.
        public static void ReleaseTemporary(RenderTexture temp) { temp.data = null; temp.width = temp.height = 0; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, new Vector2(1f, 1f), Vector2.zero);

        // Each destination pixel reads the source at its own coordinates times scale plus offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Each destination pixel takes the nearest source texel, and no colour conversion is
            // done. In Unity, Blit samples through the GPU with the texture's filter mode, which
            // is bilinear by default.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.data[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width * scale.x + offset.x, (y + 0.5f) / dest.height * scale.y + offset.y);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture?.name ?? "" };
    }

    /// <summary>
    /// Stands in for the game's art: every non-empty path gives a blank 80×80 placeholder sprite,
    /// the same one each time for the same path; an empty path gives null.
    /// </summary>
    public static class Resources
    {
        static readonly Dictionary<string, Sprite> art = new Dictionary<string, Sprite>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path) || !systemTypeInstance.IsAssignableFrom(typeof(Sprite))) return null;
            if (!art.TryGetValue(path, out var sprite))
            {
                var tex = new Texture2D(80, 80, TextureFormat.RGBA32, false) { name = path };
                var grey = Enumerable.Repeat(new Color32(128, 128, 128, 255), 80 * 80).ToArray();
                tex.SetPixels32(grey);
                art[path] = sprite = Sprite.Create(tex, new Rect(0, 0, 80, 80), new Vector2(0.5f, 0.5f));
            }
            return sprite;
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { public Sprite sprite; }
}
