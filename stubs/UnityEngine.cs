// Stand-in for the Unity engine (UnityEngine): a scene of named game objects with components, and the vectors, audio and bundles that the plug-in uses.
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Removes the object at once and leaves its children in the scene, whereas Unity destroys
        /// a game object together with its children at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                GameObject.Scene.Remove(gameObject);
            }
            if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
            }
        }

        public static T[] FindObjectsOfType<T>() => GameObject.Scene.SelectMany(gameObject => gameObject.Components).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component;

    public class MeshRenderer : Component;

    public class Transform : Component
    {
        internal readonly List<Transform> Children = [];

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        public Vector3 localScale { get; set; }

        /// <summary>
        /// Setting a parent only appends to the new parent's children and never leaves the old
        /// parent's list, as Unity does; position is stored apart from the parent, so children do
        /// not move with it.
        /// </summary>
        public Transform parent
        {
            get;
            set
            {
                field = value;
                value?.Children.Add(this);
            }
        }

        public Transform GetChild(int index) => Children[index];
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = [];
        internal readonly List<Component> Components = [];

        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        // Unity calls a component's Awake as it is added.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        // Finds an object by its path from a root object of the scene, such as "a/b/c".
        public static GameObject Find(string path)
        {
            IEnumerable<Transform> level = Scene.Select(gameObject => gameObject.transform).Where(transform => transform.parent == null);
            Transform found = null;
            foreach (string name in path.Split('/'))
            {
                found = level.FirstOrDefault(transform => transform.gameObject.name == name);
                if (found == null)
                {
                    return null;
                }
                level = found.Children;
            }
            return found.gameObject;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshRenderer>();
            return primitive;
        }
    }

    public enum PrimitiveType { Cube }

    /// <summary>
    /// Record equality compares floats exactly, whereas Unity's == for Vector3 treats nearly equal
    /// vectors as equal.
    /// </summary>
    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = ["Default", "TransparentFX", "Ignore Raycast", "Interactive"];

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
    }

    public static class Random
    {
        private static readonly System.Random Generator = new System.Random();

        public static int RandomRange(int min, int max) => Generator.Next(min, max);
    }

    /// <summary>
    /// Time.time can be set here and stands still until code sets it, unlike Unity, where it is
    /// read-only and advanced by the engine.
    /// </summary>
    public static class Time
    {
        // Moved on by the host's frame loop.
        public static float time { get; set; }
    }

    public enum AudioRolloffMode { Logarithmic }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public bool loop;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance;
        public float maxDistance;

        // Prints what a player would hear.
        public void Play()
        {
            Console.WriteLine($"Sound {clip.name} at {transform.position}{(loop ? ", looping" : "")}");
        }
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    // A bundle is a folder of WAV clips here.
    public class AssetBundle : Object
    {
        private string folder;

        public static AssetBundle LoadFromFile(string path) => Directory.Exists(path) ? new AssetBundle { folder = path } : null;

        public Object LoadAsset(string name)
        {
            string file = Path.Combine(folder, name + ".wav");
            if (!File.Exists(file))
            {
                return null;
            }
            byte[] wav = File.ReadAllBytes(file);
            // The data that follows the 44-byte header, over the byte rate at offset 28.
            return new AudioClip { name = name, length = (wav.Length - 44) / (float)BitConverter.ToInt32(wav, 28) };
        }
    }
}
