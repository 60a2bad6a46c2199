// Drives the window as the host does, against the service stand-in started in this process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using UnityEngine.UIElements;
using Unity.EditorCoroutines.Editor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Session : IDisposable
{
    static readonly string project = Path.Combine(Path.GetTempPath(), "valnevo-tests-" + Guid.NewGuid().ToString("N"));
    readonly WebApplication service;
    readonly HttpClient http = new HttpClient();
    public readonly List<string> log = new List<string>();
    public Valnevo window;

    /// <summary>A fresh service with users demo and other, and no stored tokens; signed in as demo unless told otherwise.</summary>
    public Session(bool signIn = true, double jobSeconds = 1)
    {
        Host.OpenProject(project);
        service = ModelStudio.Server.Create(new[] { "--urls", "http://127.0.0.1:0", "--user", "demo:secret", "--user", "other:secret", "--job-seconds", jobSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        service.StartAsync().Wait();
        Requests.baseUrl = service.Urls.First();
        PlayerPrefs.DeleteAll();
        Application.logMessageReceived += OnLog;
        if (signIn) Run(AuthAPI.Login("demo", "secret", _ => { }, e => throw new Exception(e)));
    }

    void OnLog(string text, string stackTrace, LogType type) => log.Add(text);

    /// <summary>A small PNG of the project's own, and the answer to the next file panel.</summary>
    public static string Picture => Path.GetFullPath("Assets/Editor/src/Valnevo/Editor/Images/credits_icon.png");
    public static void Pick(string path) => Console.SetIn(new StringReader(path + "\n"));

    public VisualElement root => window.rootVisualElement;
    public IPage Page<IPage>() => (IPage)window.currentPage;

    public Valnevo Open() => window = Host.OpenWindow();

    /// <summary>Ticks the editor loop (and the window, once open) until the condition holds.</summary>
    public void Pump(Func<bool> condition, double seconds = 40)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("gave up waiting; the window shows:\n" + Show());
            if (window != null) Host.Tick(window); else UnityEditor.EditorApplication.update();
            Thread.Sleep(5);
        }
    }

    public void Wait(double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        Pump(() => DateTime.UtcNow > until, seconds + 5);
    }

    /// <summary>Runs a coroutine to its end through the editor loop.</summary>
    public void Run(IEnumerator routine)
    {
        bool done = false;
        EditorCoroutineUtility.StartCoroutineOwnerless(Then(routine, () => done = true));
        Pump(() => done);
    }

    static IEnumerator Then(IEnumerator routine, Action after)
    {
        yield return routine;
        after();
    }

    public string Show() => window == null ? "(no window)" : string.Join("\n", Host.Shown(root).Select(Host.Describe));
    public IEnumerable<T> All<T>() where T : VisualElement => Host.Shown(root).OfType<T>();
    public bool Has<T>(Func<T, bool> test) where T : VisualElement => All<T>().Any(test);
    public bool Has(string text) => All<TextElement>().Any(t => t.text == text);
    public Button Button(string text) { Button found = null; Pump(() => (found = All<Button>().FirstOrDefault(b => b.text == text)) != null, 20); return found; }
    public T Field<T>(string label) where T : VisualElement { T found = null; Pump(() => (found = All<T>().FirstOrDefault(f => Host.Describe(f).Contains($"\"{label}\""))) != null, 20); return found; }
    /// <summary>The showcase's tiles, and the one of the named project.</summary>
    public IEnumerable<Button> Tiles() => All<Button>().Where(b => b.ClassListContains("project-element"));
    public Button Tile(string name) { Button found = null; Pump(() => (found = Tiles().FirstOrDefault(t => t.Q<Label>().text == name)) != null); return found; }
    /// <summary>Opens the named project from the showcase's Projects tab.</summary>
    public void OpenProject(string name)
    {
        Click("Projects");
        Click(Tile(name));
        Pump(() => window.currentPage is not ShowcasePage);
    }

    public void Click(VisualElement element) => element.SendEvent(new ClickEvent());
    public void Click(string text) => Click(Button(text));
    public string Cost() { string text = null; Pump(() => (text = All<Label>().FirstOrDefault(l => l.name == "cost-label")?.text) != null); return text; }

    /// <summary>Makes the change, lets the cost quotes it starts come back, and returns the cost shown.</summary>
    public string CostAfter(Action change)
    {
        change();
        Wait(1);
        return Cost();
    }

    /// <summary>Calls the service directly, signed in as the given user; returns the JSON answer.</summary>
    public JsonNode Api(string method, string path, object body = null, string user = "demo")
    {
        var login = http.PostAsync(Requests.baseUrl + "/login", Json(new { username = user, password = "secret" })).Result.Content.ReadAsStringAsync().Result;
        var request = new HttpRequestMessage(new HttpMethod(method), Requests.baseUrl + path) { Content = body == null ? null : Json(body) };
        request.Headers.Add("Authorization", "Bearer " + JsonNode.Parse(login)["access_token"]);
        var response = http.Send(request);
        string text = response.Content.ReadAsStringAsync().Result;
        return response.IsSuccessStatusCode ? JsonNode.Parse(text) : throw new HttpRequestException($"{(int)response.StatusCode} {text}");
    }

    static StringContent Json(object body) => new StringContent(UnityEngine.JsonUtility.ToJson(body), Encoding.UTF8, "application/json");

    /// <summary>Waits until the service says the job has finished.</summary>
    public void Finish(string jobId) => Pump(() => (string)Api("GET", "/api/job/" + jobId)["status"] == "finished");

    /// <summary>Makes a project of demo's with a finished image; returns (project id, image id).</summary>
    public (string project, string image) ImageProject(string prompt = "a red chair", string user = "demo")
    {
        var created = Api("POST", "/api/image/create", new CreateImageRequest { prompt = prompt, n = 1, size = "1024x1024", quality = "low", image_model = "gpt4o" }, user);
        Finish((string)created["job_id"]);
        return ((string)created["project_id"], (string)created["image_id"]);
    }

    /// <summary>Makes a project with a finished image and mesh; returns (project id, mesh id).</summary>
    public (string project, string mesh) MeshProject(string prompt = "a red chair", string user = "demo")
    {
        var (projectId, imageId) = ImageProject(prompt, user);
        var created = Api("POST", $"/api/mesh/{projectId}/create", new RequestCreateMesh { project_id = projectId, image_id = imageId, mesh_model = "step1x-3d", n_meshes = 1, quality = "low" }, user);
        Finish((string)created["job_ids"][0]);
        return (projectId, (string)created["mesh_ids"][0]);
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        window?.Close();
        service.StopAsync().Wait();
        service.DisposeAsync().AsTask().Wait();
    }
}
