// Stand-in for the Unity Editor (UnityEditor and the Editor Coroutines package): not Unity. The host
// invokes EditorApplication.update every tick; coroutines, web-request completions, awaits and
// scheduled items run from it, on the thread that invokes it.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;
using Unity.EditorCoroutines.Editor;

namespace UnityEditor
{
    public static class EditorApplication
    {
        public delegate void CallbackFunction();
        /// <summary>What the host invokes every tick.</summary>
        public static CallbackFunction update = EditorLoop.Tick;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MenuItem : Attribute
    {
        public string menuItem;
        public MenuItem(string itemName) { menuItem = itemName; }
    }

    public class EditorWindow
    {
        static readonly Dictionary<Type, EditorWindow> open = new Dictionary<Type, EditorWindow>();
        public GUIContent titleContent { get; set; }
        public VisualElement rootVisualElement { get; } = new VisualElement { isPanelRoot = true };

        /// <summary>The open window of that type, or a new one whose CreateGUI has run.</summary>
        public static T GetWindow<T>() where T : EditorWindow, new()
        {
            if (open.TryGetValue(typeof(T), out var window)) return (T)window;
            var created = new T();
            open[typeof(T)] = created;
            EditorLoop.Run(() => created.Invoke("CreateGUI"));
            return created;
        }

        /// <summary>Calls the window's OnDisable, as Unity does, and forgets it.</summary>
        public void Close()
        {
            open.Remove(GetType());
            EditorLoop.Run(() => Invoke("OnDisable"));
        }

        void Invoke(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    /// <summary>Reads files under the working directory, the Unity project's root.</summary>
    public static class AssetDatabase
    {
        public static T LoadAssetAtPath<T>(string assetPath) where T : class
        {
            if (!File.Exists(assetPath)) return null;
            if (typeof(T) == typeof(StyleSheet)) return new StyleSheet { name = assetPath, text = File.ReadAllText(assetPath) } as T;
            if (typeof(T) == typeof(Texture2D))
            {
                var texture = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(assetPath) };
                return texture.LoadImage(File.ReadAllBytes(assetPath)) ? texture as T : null;
            }
            if (typeof(T) == typeof(GameObject)) return new GameObject(Path.GetFileNameWithoutExtension(assetPath)) as T;
            return null;
        }

        public static void Refresh() { }
        public static void ImportAsset(string path) => Debug.Log($"Imported {path}");
    }

    public static class EditorUtility
    {
        /// <summary>Prints the title and reads the path from the next line of standard input; an empty line cancels.</summary>
        public static string OpenFilePanel(string title, string directory, string extension)
        {
            Console.WriteLine($"{title} ({extension}): ");
            return Console.In.ReadLine()?.Trim() ?? "";
        }
    }

    public static class EditorGUILayout
    {
        public static void LabelField(string label) => IMGUIContainer.Record($"label \"{label}\"");
    }

    /// <summary>A plain renderer stand-in: EndPreview's texture names what was drawn.</summary>
    public class PreviewRenderUtility
    {
        public Camera camera { get; } = new Camera();
        public Light[] lights { get; } = { new Light(), new Light() };
        string drawn = "nothing";

        public void BeginPreview(Rect rect, GUIStyle background) => drawn = "nothing";

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int subMeshIndex) =>
            drawn = $"mesh '{mesh.name}' ({mesh.vertices.Length} vertices, {mesh.triangles.Length / 3} triangles, material '{material?.name}')";

        public void Render(bool allowScriptableRenderPipeline, bool updatefov) { }

        public Texture EndPreview() => new Texture2D(1, 1) { name = $"preview of {drawn}, camera at {camera.transform.position}" };

        public void Cleanup() { }
    }
}

namespace UnityEditor.VersionControl
{
    /// <summary>Placeholder: src/ imports this namespace but calls nothing from it.</summary>
    public class Asset { }
}

namespace Unity.EditorCoroutines.Editor
{
    public class EditorWaitForSeconds
    {
        public float WaitTime { get; }
        public EditorWaitForSeconds(float time) { WaitTime = time; }
    }

    public class EditorCoroutine
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitingOn;
        DateTime waitUntil;

        internal EditorCoroutine(IEnumerator routine) { stack.Push(routine); }

        bool Ready() => waitingOn switch
        {
            AsyncOperation operation => operation.isDone,
            EditorWaitForSeconds => DateTime.UtcNow >= waitUntil,
            _ => true,
        };

        /// <summary>One step; false once the coroutine has ended or thrown.</summary>
        internal bool Step()
        {
            if (!Ready()) return true;
            try
            {
                var top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    waitingOn = null;
                    return stack.Count > 0;
                }
                waitingOn = top.Current;
                if (waitingOn is IEnumerator nested)
                {
                    stack.Push(nested);
                    waitingOn = null;
                }
                else if (waitingOn is EditorWaitForSeconds wait)
                {
                    waitUntil = DateTime.UtcNow.AddSeconds(wait.WaitTime);
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"Coroutine ended by an exception: {e}");
                return false;
            }
        }
    }

    public static class EditorCoroutineUtility
    {
        /// <summary>Runs the first step now, then one step per editor tick.</summary>
        public static EditorCoroutine StartCoroutineOwnerless(IEnumerator routine)
        {
            var coroutine = new EditorCoroutine(routine);
            EditorLoop.Run(() => { if (coroutine.Step()) EditorLoop.coroutines.Add(coroutine); });
            return coroutine;
        }
    }

    /// <summary>The editor loop behind EditorApplication.update, and the synchronization context of its thread.</summary>
    public sealed class EditorLoop : SynchronizationContext
    {
        static readonly EditorLoop context = new EditorLoop();
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        internal static readonly List<EditorCoroutine> coroutines = new List<EditorCoroutine>();
        internal static readonly List<ScheduledItem> scheduled = new List<ScheduledItem>();

        public static void Post(Action action) => posted.Enqueue(action);
        public override void Post(SendOrPostCallback callback, object state) => posted.Enqueue(() => callback(state));

        /// <summary>Runs the action with this loop as the synchronization context, so awaits come back to a tick.</summary>
        public static void Run(Action action)
        {
            var previous = Current;
            SetSynchronizationContext(context);
            try { action(); }
            finally { SetSynchronizationContext(previous); }
        }

        public static void Tick() => Run(() =>
        {
            for (int n = posted.Count; n > 0 && posted.TryDequeue(out var action); n--)
            {
                try { action(); }
                catch (Exception e) { Debug.LogError($"Exception in the editor loop: {e}"); }
            }
            foreach (var coroutine in coroutines.ToArray())
            {
                if (!coroutine.Step()) coroutines.Remove(coroutine);
            }
            foreach (var item in scheduled.ToArray())
            {
                try { item.Tick(); }
                catch (Exception e) { Debug.LogError($"Exception in a scheduled item: {e}"); }
            }
        });
    }
}
