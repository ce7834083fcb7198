// Stand-in for Unity's engine (UnityEngine, UnityEngine.Audio, UnityEngine.Rendering): a plain stand-in that
// holds objects, components and asset data so RidingCrop's code runs. It renders, plays and simulates nothing;
// the host sets Time and calls what Unity would call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    /// <summary>
    /// There is no == overload here, so a destroyed object still compares unequal to null; Unity's
    /// Object reports it as null.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static GameObject Instantiate(GameObject original, Transform parent = null) => Wake(original.Copy(parent));

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.Copy(null);
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            return Wake(copy);
        }

        // The copy owns its plain serializable data; references to other objects and assets are kept.
        // It wakes as AddComponent does, when it is active in the hierarchy.
        private static GameObject Wake(GameObject copy)
        {
            copy.name += "(Clone)";
            foreach (Component component in copy.GetComponentsInChildren<Component>())
                GameObject.Wake(component);
            return copy;
        }

        /// <summary>
        /// Destruction happens at once here; Unity defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go) go.Remove();
            else if (obj is Component component) component.gameObject?.Detach(component);
        }

        internal static void CopyFields(object from, object to, Type stop)
        {
            for (Type t = from.GetType(); t != stop; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, CopyData(f.GetValue(from)));
        }

        // Arrays, lists and [Serializable] classes are copied deep; objects, strings and values as they are.
        private static object CopyData(object value)
        {
            Type type = value?.GetType();
            if (value == null || value is Object || value is string || value is Delegate || type.IsValueType)
                return value;
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyData(array.GetValue(i)), i);
                return copy;
            }
            if (value is IList list)
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(CopyData(item));
                return copy;
            }
            if (!type.IsDefined(typeof(SerializableAttribute), false)) return value;
            object data = Activator.CreateInstance(type, true);
            CopyFields(value, data, typeof(object));
            return data;
        }
    }

    public sealed class GameObject : Object
    {
        // Every live GameObject, prefabs and inactive ones included.
        internal static readonly List<GameObject> Live = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();

        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            Live.Add(this);
        }

        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes. Unity would send OnEnable or OnDisable here, and Awake to
        /// components that have not yet woken.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = Attach((Component)Activator.CreateInstance(componentType, true));
            Wake(component);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g._components.OfType<T>()).ToArray();

        private IEnumerable<GameObject> Hierarchy() =>
            new[] { this }.Concat(transform.Cast<Transform>().SelectMany(child => child.gameObject.Hierarchy()));

        private Component Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        internal void Detach(Component component) => _components.Remove(component);

        // Sends Awake, then OnEnable, to a component whose GameObject is active in the hierarchy.
        internal static void Wake(Component component)
        {
            if (!component.gameObject.activeInHierarchy) return;
            foreach (string message in new[] { "Awake", "OnEnable" })
            {
                for (Type t = component.GetType(); t != null; t = t.BaseType)
                {
                    MethodInfo method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (method == null) continue;
                    method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
                    break;
                }
            }
        }

        internal GameObject Copy(Transform parent)
        {
            GameObject copy = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component component in _components.Where(c => !(c is Transform)))
                CopyFields(component, copy.Attach((Component)Activator.CreateInstance(component.GetType(), true)), typeof(Component));
            foreach (Transform child in transform) child.gameObject.Copy(copy.transform);
            return copy;
        }

        internal void Remove()
        {
            foreach (Transform child in transform) child.gameObject.Remove();
            transform.SetParent(null);
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component
    {
        // There is no frame loop, so a coroutine runs through at once.
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext()) { }
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        // World position, ignoring the parents' rotation and scale.
        public Vector3 position => parent == null ? localPosition : parent.position + localPosition;

        /// <summary>
        /// worldPositionStays is ignored, so the local values are always kept; with true, Unity
        /// changes them so that the world position stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent here; Unity sends both to a new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        /// <summary>
        /// Only GameObjects are searched, so asking for components or assets such as materials
        /// gives an empty array; Unity searches every loaded object.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => GameObject.Live.OfType<T>().ToArray();
    }

    // Set by the host.
    public static class Time
    {
        public static float time { get; set; }
        public static int frameCount { get; set; }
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Unity's order: about z, then x, then y (degrees).
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        /// <summary>
        /// Math.Clamp throws when min is above max; Unity's Mathf.Clamp does not throw.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public class Mesh : Object { }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture2D> _textures;
        private readonly HashSet<string> _keywords;

        // The material holds the texture properties it is made with, as its shader would.
        public Material(Shader shader, params string[] textureProperties)
        {
            this.shader = shader;
            _textures = textureProperties.ToDictionary(p => p, p => (Texture2D)null);
            _keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            _textures = new Dictionary<string, Texture2D>(source._textures);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; }

        public Texture2D mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => _textures.ContainsKey(name);
        public Texture2D GetTexture(string name) => _textures.TryGetValue(name, out Texture2D texture) ? texture : null;

        public void SetTexture(string name, Texture2D value)
        {
            if (HasProperty(name)) _textures[name] = value;
        }

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool LoadAudioData() => true;

        // Interleaved samples, from the frame offsetSamples on.
        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(_data, start, data, 0, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool mute;
        public int priority = 128;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool loop;
        public bool isPlaying => false;
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    // The stand-in's bundle is plain text, one asset a line: "Mesh NAME", "Texture2D NAME" or
    // "AudioClip NAME FREQUENCY CHANNELS SAMPLE SAMPLE ..." (interleaved floats); "#" starts a comment line.
    public class AssetBundle : Object
    {
        private readonly List<Object> _assets = new List<Object>();

        // Null when the file is missing or unreadable.
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length == 0 || f[0].StartsWith("#")) continue;
                    bundle._assets.Add(f[0] switch
                    {
                        "Mesh" => new Mesh { name = f[1] },
                        "Texture2D" => new Texture2D(1, 1) { name = f[1] },
                        "AudioClip" => Clip(f),
                        _ => throw new InvalidDataException("Unknown asset type " + f[0]),
                    });
                }
                return bundle;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static AudioClip Clip(string[] f)
        {
            int channels = int.Parse(f[3], CultureInfo.InvariantCulture);
            float[] data = f.Skip(4).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            AudioClip clip = AudioClip.Create(f[1], data.Length / channels, channels, int.Parse(f[2], CultureInfo.InvariantCulture), false);
            clip.SetData(data, 0);
            return clip;
        }

        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();

        /// <summary>
        /// This does nothing here; Unity frees the bundle and, with true, also destroys the assets
        /// loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
