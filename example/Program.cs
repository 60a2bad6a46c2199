// The host's part of the Unity Editor stand-in: opens the window from its menu item, ticks the
// editor loop and the window's OnGUI, and reads commands, one a line, from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;

public static class Host
{
    /// <summary>Makes a Unity project folder whose Assets/Editor/src/Valnevo/Editor is src/, and works in it.</summary>
    public static void OpenProject(string folder, [CallerFilePath] string here = "")
    {
        string src = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "src"));
        string editor = Path.Combine(folder, "Assets", "Editor", "src", "Valnevo", "Editor");
        Directory.CreateDirectory(Path.GetDirectoryName(editor));
        if (!Directory.Exists(editor)) Directory.CreateSymbolicLink(editor, src);
        Environment.CurrentDirectory = folder;
    }

    /// <summary>Invokes the method marked [MenuItem("Window/Valnevo &amp;d")], as the editor's menu does.</summary>
    public static Valnevo OpenWindow()
    {
        var menuItem = typeof(Valnevo).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Single(m => m.GetCustomAttribute<MenuItem>()?.menuItem == "Window/Valnevo &d");
        menuItem.Invoke(null, null);
        return EditorWindow.GetWindow<Valnevo>();
    }

    /// <summary>One editor tick: the update loop, the window's OnGUI, then every IMGUIContainer shown.</summary>
    public static void Tick(Valnevo window)
    {
        EditorApplication.update?.Invoke();
        typeof(Valnevo).GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, null);
        foreach (var imgui in Shown(window.rootVisualElement).OfType<IMGUIContainer>()) imgui.Draw();
    }

    /// <summary>The elements below root in tree order, without those hidden by an inline display: none.</summary>
    public static IEnumerable<VisualElement> Shown(VisualElement root) =>
        root.hierarchyChildren.Where(e => e.style.display != DisplayStyle.None).SelectMany(e => Shown(e).Prepend(e));

    static int Depth(VisualElement element, VisualElement root) => element.parent == root ? 0 : 1 + Depth(element.parent, root);

    public static string Describe(VisualElement element)
    {
        string text = element switch
        {
            TextElement t => t.text,
            BaseField<string> f => f.label,
            BaseField<int> f => f.label,
            BaseField<float> f => f.label,
            _ => null,
        };
        string value = element switch
        {
            TextField { isPasswordField: true } f => new string('*', f.value.Length),
            BaseField<string> f => f.value,
            BaseField<int> f => f.value.ToString(),
            BaseField<float> f => f.value.ToString("0.00"),
            UnityEngine.UIElements.Image i => i.image == null ? "(none)" : $"{i.image.width}x{i.image.height}",
            IMGUIContainer c => string.Join("; ", c.drawn),
            _ => null,
        };
        string classes = string.Join(" ", element.GetClasses());
        return element.GetType().Name + (text != null ? $" \"{text}\"" : "") + (value != null ? $" = {value}" : "") + (classes != "" ? $" [{classes}]" : "");
    }

    /// <summary>Runs one command; false for quit.</summary>
    public static bool Execute(Valnevo window, string line)
    {
        var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        var root = window.rootVisualElement;
        var shown = Shown(root).ToList();
        VisualElement Element() => shown[int.Parse(words[1]) - 1];
        switch (words[0])
        {
            case "show":
                for (int i = 0; i < shown.Count; i++)
                    Console.WriteLine($"{new string(' ', 2 * Depth(shown[i], root))}{i + 1} {Describe(shown[i])}");
                break;
            case "click":
                Element().SendEvent(new ClickEvent());
                break;
            case "set":
                string value = words.Length > 2 ? words[2] : "";
                switch (Element())
                {
                    case BaseField<string> f: f.value = value; break;
                    case BaseField<int> f: f.value = int.Parse(value); break;
                    case BaseField<float> f: f.value = float.Parse(value); break;
                    default: Console.WriteLine("not a field"); break;
                }
                break;
            case "drag":
                var by = (words.Length > 2 ? words[2] : "").Split(' ');
                if (by.Length != 2) throw new FormatException("drag takes N DX DY");
                var dragged = Element();
                var end = new Vector2(float.Parse(by[0]), float.Parse(by[1]));
                dragged.SendEvent(new MouseDownEvent { button = 0, mousePosition = Vector2.zero });
                dragged.SendEvent(new MouseMoveEvent { mousePosition = end });
                dragged.SendEvent(new MouseUpEvent { mousePosition = end });
                break;
            case "wheel":
                Element().SendEvent(new WheelEvent { delta = new Vector3(0, float.Parse(words.Length > 2 ? words[2] : ""), 0) });
                break;
            case "scroll":
                var scrollView = (ScrollView)Element();
                scrollView.verticalScroller.value = Math.Max(0, scrollView.contentContainer.layout.height - scrollView.layout.height);
                break;
            case "wait":
                var until = DateTime.UtcNow.AddSeconds(double.Parse(words[1]));
                while (DateTime.UtcNow < until) { Tick(window); Thread.Sleep(5); }
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine("commands: show, click N, set N VALUE, drag N DX DY, wheel N DY, scroll N, wait SECONDS, quit");
                break;
        }
        return true;
    }

    /// <summary>Standard input, read on its own thread so the loop keeps ticking; the file panel takes its next line.</summary>
    class InputLines : TextReader
    {
        public readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public override string ReadLine() => lines.TryTake(out var line, Timeout.Infinite) ? line : null;
    }

    public static void Main(string[] args)
    {
        Requests.baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
        var input = new InputLines();
        var stdin = Console.In;
        new Thread(() => { string line; while ((line = stdin.ReadLine()) != null) input.lines.Add(line); input.lines.CompleteAdding(); }) { IsBackground = true }.Start();
        Console.SetIn(input);
        OpenProject(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "UnityProject"));
        var window = OpenWindow();
        while (true)
        {
            Tick(window);
            if (input.lines.TryTake(out var line, 5))
            {
                Console.WriteLine("> " + line);
                try { if (!Execute(window, line)) break; }
                catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or IndexOutOfRangeException)
                {
                    Console.WriteLine("cannot do that: " + e.Message);
                }
            }
            else if (input.lines.IsCompleted) break;
        }
        window.Close();
    }
}
