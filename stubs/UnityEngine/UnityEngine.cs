// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement and
// UnityEngine.Events), not the engine itself: plain objects in memory with only the members that
// the plugin and the game stand-in call. Nothing is drawn; textures keep only their size.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // The stand-in's scenes own no objects, so every object already outlives a scene change.
        public static void DontDestroyOnLoad(Object target) { }

        // Like the engine, only components of active GameObjects are found.
        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.All.Where(g => g.activeSelf).SelectMany(g => g.Components.OfType<T>()).ToArray();

        // Runs each MonoBehaviour's OnDestroy at once, where the engine waits for the frame's end.
        public static void Destroy(Object obj)
        {
            if (!(obj is GameObject go) || !GameObject.All.Remove(go)) return;
            foreach (MonoBehaviour m in go.Components.OfType<MonoBehaviour>())
                m.Call("OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(RectTransform));
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Runs the new component's Awake, as the engine does.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponentInChildren<T>() where T : Component =>
            gameObject.Components.OfType<T>().FirstOrDefault()
            ?? transform.Children.Select(c => c.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
    }

    public class MonoBehaviour : Component
    {
        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }
    }

    // Every stand-in GameObject carries a RectTransform, as a UI object does in the engine.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
    }

    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public TextureWrapMode wrapMode { get; set; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads the size from the PNG's IHDR chunk; the pixels are not decoded.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)
                || Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        private static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
    }

    // The stand-in's bundle is a UTF-8 text file with one TMP_FontAsset a line: its name, a tab,
    // then every character it can draw. A file with any other line is no bundle.
    public class AssetBundle : Object
    {
        private readonly List<Object> _assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Length > 0))
            {
                int tab = line.IndexOf('\t');
                if (tab <= 0) return null;
                bundle._assets.Add(new TMP_FontAsset(line.Substring(0, tab), line.Substring(tab + 1)));
            }
            return bundle;
        }

        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Component
    {
        public Texture texture { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
        public bool isLoaded => name != null && name == SceneManager.Loaded;
    }

    // One scene is loaded at a time, as LoadScene's single mode leaves it.
    public static class SceneManager
    {
        internal static string Loaded;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetSceneByName(string name) => new Scene(name);

        public static void LoadScene(string sceneName)
        {
            if (Loaded != null)
            {
                var old = new Scene(Loaded);
                Loaded = null;
                sceneUnloaded?.Invoke(old);
            }
            Loaded = sceneName;
            sceneLoaded?.Invoke(new Scene(sceneName), LoadSceneMode.Single);
        }
    }
}
