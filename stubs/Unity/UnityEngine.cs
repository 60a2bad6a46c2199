// Stand-in for UnityEngine (not Unity): logging, JSON, player prefs, textures, meshes, the scene
// and the camera types that src/ touches. Plain data, no renderer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has Assert and Exception entries, which this stub lacks.
    /// </summary>
    public enum LogType { Error, Warning, Log }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Every Debug.Log* line, as in Unity.</summary>
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// The stackTrace argument is always empty here, whereas Unity passes the call's stack
        /// trace.
        /// </summary>
        internal static void Raise(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
    }

    public static class Debug
    {
        static void Write(string prefix, object message, LogType type)
        {
            string text = message?.ToString();
            Console.WriteLine(prefix + text);
            Application.Raise(text, type);
        }
        public static void Log(object message) => Write("", message, LogType.Log);
        public static void LogWarning(object message) => Write("Warning: ", message, LogType.Warning);
        public static void LogError(object message) => Write("Error: ", message, LogType.Error);
    }

    /// <summary>Public fields by name, compact; unknown keys ignored, missing ones keep their defaults.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// Public properties are written and read too, but Unity's JsonUtility handles fields only.
        /// </summary>
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, options);
    }

    /// <summary>Kept in PlayerPrefs.json under the working directory, so values survive a restart.</summary>
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.json";
        static JsonObject values;
        static JsonObject Values => values ??= File.Exists(FileName) ? JsonNode.Parse(File.ReadAllText(FileName)).AsObject() : new JsonObject();

        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetPropertyValue(key, out var node) && node != null ? node.GetValue<string>() : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();
        /// <summary>
        /// Values reach the file only through Save, whereas Unity also writes them when the
        /// application quits.
        /// </summary>
        public static void Save() => File.WriteAllText(FileName, Values.ToJsonString());
    }

    public class Object
    {
        public string name { get; set; }

        /// <summary>Puts a copy named "NAME(Clone)" into the open scene and logs it.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // This makes only a shallow member copy and adds it to no scene. Unity clones the
            // object into the scene.
            var copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            Debug.Log($"Instantiated {copy.name} into the scene");
            return copy;
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    /// <summary>RGBA pixels; PNG and JPEG decoding through StbImageSharp, PNG encoding through StbImageWriteSharp.</summary>
    public class Texture2D : Texture
    {
        byte[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        public bool LoadImage(byte[] data)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                (width, height, pixels) = (image.Width, image.Height, image.Data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public byte[] EncodeToPNG()
        {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(pixels, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public int[] triangles = Array.Empty<int>();
    }

    public class Shader : Object
    {
        /// <summary>
        /// This always returns a new shader, whereas Unity returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Color color = Color.white;
        readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public Material(Shader shader) { name = shader?.name; }
        public void SetInt(string name, int value) => ints[name] = value;
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, Depth = 3, Nothing = 4 }

    public class Camera : Object
    {
        public Transform transform = new Transform();
        public float nearClipPlane, farClipPlane;
        public CameraClearFlags clearFlags;
    }

    public class Light : Object
    {
        public Transform transform = new Transform();
        public float intensity;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>
        /// Nothing is drawn and the rect and scale mode are ignored; only the texture's name is
        /// recorded.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) =>
            UIElements.IMGUIContainer.Record(image?.name);
    }

    /// <summary>Done once the work behind it has finished; completed fires in the editor tick after that.</summary>
    public class AsyncOperation
    {
        Action<AsyncOperation> handlers;
        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else handlers += value; }
            remove { handlers -= value; }
        }

        internal void Finish()
        {
            isDone = true;
            handlers?.Invoke(this);
            handlers = null;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CullMode { Off, Front, Back }
}
