/*
 * Covers the Model page by seeding mesh projects on the server, opening them from the showcase and
 * reading what the MeshPreview reports it drew. Preview joins the drawn lines of every preview
 * into one string. Most waits are text searches in it, such as triangle counts, mesh ids or the
 * texture material. CameraDistance parses the camera position out of that text. ModelPage seeds a
 * project, optionally finishes a texture job on it, opens it and waits until a mesh is drawn. The
 * last test calls the job, project and authorization APIs directly rather than through a page.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>Jobs 10 to 16: the Model page, its preview and export, and the calls no page makes.</summary>
public class ModelPageTests
{
    /// <summary>What the 3D preview drew, while it is shown.</summary>
    static string Preview(Session s) => string.Join("; ", s.All<MeshPreview>().SelectMany(p => p.drawn));

    static float CameraDistance(Session s)
    {
        // Takes the camera position from the preview text and returns its length rounded to one
        // decimal. For example, (3.00, 0.00, 5.20) gives the square root of 36.04, about 6.003,
        // which rounds to 6.
        var m = Regex.Match(Preview(s), @"camera at \((.+), (.+), (.+)\)");
        var v = new Vector3(float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value), float.Parse(m.Groups[3].Value));
        return MathF.Round(v.magnitude, 1);
    }

    /// <summary>
    /// MeshProject returns the project and mesh ids through the out parameter. The pump waits for
    /// any drawn mesh, and half a second more passes before the session is returned.
    /// </summary>
    static Session ModelPage(Session s, string name, out string mesh, string texture = null)
    {
        string project;
        (project, mesh) = s.MeshProject(name);
        // When a texture prompt is given, the first id in the response's job_ids is handed to
        // Finish before the window opens. The page therefore loads a model whose texture job is
        // done.
        if (texture != null)
            s.Finish((string)s.Api("POST", $"/api/mesh/{project}/texture", new RequestCreateTexture { project_id = project, mesh_id = mesh, prompt = texture, texture_quality = "normal" })["job_ids"][0]);
        s.Open();
        s.OpenProject(name);
        s.Pump(() => Preview(s).Contains("mesh '"));
        s.Wait(0.5);
        return s;
    }

    [Fact]
    public void GenerateMesh_KeepsTheCountWithin1To4_QuotesIt_ShowsProgressThenTheNewMesh()
    {
        using var s = ModelPage(new Session(), "a red chair", out _);
        // The count field clamps out-of-range values: 7 is stored as 4 and 0 as 1.
        var count = s.Field<IntegerField>("Number of Meshes");
        count.value = 7;
        Assert.Equal(4, count.value);
        count.value = 0;
        Assert.Equal(1, count.value);
        // Two meshes quote 8, and switching quality to High raises the quote to 16.
        Assert.Equal("Cost: 8", s.CostAfter(() => count.value = 2));
        Assert.Equal("Cost: 16", s.CostAfter(() => s.Field<DropdownField>("Mesh Quality").value = "High"));

        s.Click("Generate Mesh");
        s.Pump(() => s.Has("Generating mesh..."));
        // This wait passes 60 as Pump's second argument and ends once a mesh of 1280 triangles is
        // drawn. The server then lists 3 models: the seeded one plus the 2 requested.
        s.Pump(() => Preview(s).Contains("1280 triangles"), 60);
        Assert.Equal(3, s.Api("GET", $"/api/project/{s.window.currentPage.state.CachedProjectId}/models")["models"].AsArray().Count);
    }

    [Fact]
    public void UploadImageOnTheCreateTab_IsTheImageTheMeshesAreMadeFrom()
    {
        using var s = ModelPage(new Session(), "a red chair", out _);
        var state = s.window.currentPage.state;
        // The image id before the upload is kept, so the wait ends when the page switches to the
        // uploaded image. That image must belong to the current project, now named Uploaded image.
        string before = state.CachedImageId;
        Session.Pick(Session.Picture);
        s.Click("Upload Image");
        s.Pump(() => state.CachedImageId != before);
        Assert.Equal("Uploaded image", state.CachedProjectName);
        Assert.Equal(state.CachedProjectId, (string)s.Api("GET", $"/api/image/{state.CachedImageId}")["project_id"]);
    }

    [Fact]
    public void Carousel_PicksAnotherModelOfTheProject()
    {
        using var s = ModelPage(new Session(), "a red chair", out string first);
        var state = s.window.currentPage.state;
        // A second mesh is made on the server from the same image, and its job is finished, before
        // the page is refreshed.
        var second = s.Api("POST", $"/api/mesh/{state.CachedProjectId}/create", new RequestCreateMesh { project_id = state.CachedProjectId, image_id = state.CachedImageId, n_meshes = 1, quality = "medium" });
        s.Finish((string)second["job_ids"][0]);
        // After the first icon button is clicked, the carousel must show two preview buttons while
        // the first mesh stays drawn. Only then is the last button picked.
        s.Click(s.All<Button>().First(b => b.ClassListContains("icon-button")));
        s.Pump(() => s.All<Button>().Count(b => b.ClassListContains("mesh-preview-button")) == 2 && Preview(s).Contains(first));
        s.Wait(0.5);

        s.Click(s.All<Button>().Last(b => b.ClassListContains("mesh-preview-button")));
        s.Pump(() => Preview(s).Contains((string)second["mesh_ids"][0]));
        // The picked mesh is drawn with 320 triangles, and the first mesh id no longer appears in
        // the preview text.
        Assert.Contains("320 triangles", Preview(s));
        Assert.DoesNotContain(first, Preview(s));
    }

    [Fact]
    public void RegenerateMesh_StartsFromTheMeshsValues_CostsTwo_ShowsTheNewMesh()
    {
        using var s = ModelPage(new Session(), "a red chair", out string first);
        s.Click("Edit");
        // The Edit tab must start from resolution 1, thickness 0 and 80 faces, quoting 2. The
        // single float slider is taken as thickness and the last integer slider as the face count.
        var resolution = s.Field<SliderInt>("Mesh Resolution");
        var thickness = s.All<Slider>().Single();
        var faces = s.All<SliderInt>().Last();
        Assert.Equal((1, 0f, 80), (resolution.value, thickness.value, faces.value));
        Assert.Equal("Cost: 2", s.Cost());

        resolution.value = 3;
        thickness.value = 0.3f;
        s.Click("Regenerate Mesh");
        s.Pump(() => Preview(s).Contains("1280 triangles"));
        var mesh = s.Api("GET", "/api/mesh/" + s.window.currentPage.state.CachedMeshId);
        Assert.NotEqual(first, (string)mesh["id"]);
        // The server record shows how the slider values are stored: resolution 3 becomes
        // level_of_detail 4, and thickness 0.3 becomes mc_level -0.3.
        Assert.Equal((4, -0.3f), ((int)mesh["level_of_detail"], (float)mesh["mc_level"]));
    }

    [Fact]
    public void GenerateTexture_QuotesIt_ShowsTheTexturedModel_ToggleSwitchesOnlyWithAUrl()
    {
        using var s = ModelPage(new Session(), "a red chair", out _);
        // With no texture URL, the toggle only logs and keeps its No label.
        s.Click("Textured: No");
        Assert.Contains("No texture url found", s.log);
        Assert.True(s.Has("Textured: No"));

        s.Click("Texture");
        Assert.Equal("Cost: 10", s.CostAfter(() => s.Field<DropdownField>("Texture Quality").value = "Precise"));
        s.Field<TextField>("Prompt (optional)").value = "oak wood";
        s.Click("Generate Texture");
        // The result must be drawn with the texture material, and the toggle must read Yes.
        s.Pump(() => Preview(s).Contains("material 'texture'") && s.Has("Textured: Yes"));
        s.Wait(1);

        // Clicking Yes switches the preview to the mesh without the texture material, and No
        // brings it back.
        s.Click("Textured: Yes");
        s.Pump(() => Preview(s).Contains("mesh '") && !Preview(s).Contains("material 'texture'"));
        s.Click("Textured: No");
        s.Pump(() => Preview(s).Contains("material 'texture'"));
    }

    [Theory]
    [InlineData("Create", "Generate Mesh")]
    [InlineData("Edit", "Regenerate Mesh")]
    public void ANewMeshOfATexturedModel_IsShownWithoutTheOldTexture(string tab, string button)
    {
        // Both cases start from a textured model. The Create tab gets High quality and the Edit
        // tab resolution 3, and either must end with a 1280-triangle mesh.
        using var s = ModelPage(new Session(), "a red chair", out _, "oak wood");
        Assert.Contains("material 'texture'", Preview(s));
        s.Click(tab);
        if (tab == "Create") s.Field<DropdownField>("Mesh Quality").value = "High";
        else s.Field<SliderInt>("Mesh Resolution").value = 3;
        s.Click(button);
        s.Pump(() => Preview(s).Contains("1280 triangles"), 60);
        // The checks run again after two more seconds, so a texture drawn late over the new mesh
        // still fails the test.
        s.Wait(2);
        Assert.Contains("1280 triangles", Preview(s));
        Assert.DoesNotContain("material 'texture'", Preview(s));
    }

    [Fact]
    public void WithoutAModel_PreviewTakesTheMouse_EditTabWaits_GeneratingAndExportFailCleanly()
    {
        using var s = new Session();
        s.Open();
        s.Click("Model");
        // No project is seeded, so the page's download must fail and be logged. The wheel, press
        // and move events then go to a preview with no mesh.
        s.Pump(() => s.log.Any(l => l.StartsWith("Download failed")));
        var preview = s.root.Q<MeshPreview>();
        preview.SendEvent(new WheelEvent { delta = new Vector3(0, 3, 0) });
        preview.SendEvent(new MouseDownEvent { button = 0, mousePosition = new Vector2(0, 0) });
        preview.SendEvent(new MouseMoveEvent { mousePosition = new Vector2(30, 10) });
        // The Edit tab is only visited. Texture and mesh generation must each show their failure
        // text, and the export must close its menu and log a failed download.
        s.Click("Edit");

        s.Click("Texture");
        s.Click("Generate Texture");
        s.Pump(() => s.Has("Failed to generate texture"));
        s.Click("Create");
        s.Click("Generate Mesh");
        s.Pump(() => s.Has("Failed to generate mesh"));
        s.Click("Export");
        s.Click("Export GLB");
        s.Pump(() => !s.Has("Export GLB") && s.log.Contains("Download asset failed: Download asset failed"));
        // After two and a half more seconds no log line may mention an exception, which also
        // covers work still running after the failures.
        s.Wait(2.5);
        Assert.DoesNotContain(s.log, l => l.Contains("Exception"));
    }

    [Fact]
    public void Preview_DrawsTheDownloadedMesh_DragOrbits_WheelZoomsWithin1To20()
    {
        using var s = ModelPage(new Session(), "a red chair", out string mesh);
        // The seeded mesh is named mesh_ plus its id and is drawn with 42 vertices and 80
        // triangles, with the camera at (3.00, 0.00, 5.20).
        Assert.Contains($"mesh 'mesh_{mesh}' (42 vertices, 80 triangles", Preview(s));
        Assert.Contains("camera at (3.00, 0.00, 5.20)", Preview(s));
        var preview = s.All<MeshPreview>().Single();

        // A left-button drag of 30 by 10 must move the camera while keeping it 6 away, as
        // CameraDistance measures.
        preview.SendEvent(new MouseDownEvent { button = 0, mousePosition = new Vector2(0, 0) });
        preview.SendEvent(new MouseMoveEvent { mousePosition = new Vector2(30, 10) });
        preview.SendEvent(new MouseUpEvent());
        s.Pump(() => !Preview(s).Contains("camera at (3.00, 0.00, 5.20)"));
        Assert.Equal(6, CameraDistance(s));

        // A large wheel step each way is clamped: 100 takes the distance to 20, and -100 takes it
        // to 1.
        preview.SendEvent(new WheelEvent { delta = new Vector3(0, 100, 0) });
        s.Pump(() => CameraDistance(s) == 20);
        preview.SendEvent(new WheelEvent { delta = new Vector3(0, -100, 0) });
        s.Pump(() => CameraDistance(s) == 1);
    }

    [Fact]
    public void Export_EachFormatLandsInGeneratedAssetsUnderTheProjectsName_Imported_Instantiated()
    {
        // Generated Assets is removed first, so the folder holds only this test's four files.
        if (Directory.Exists("Assets/Generated Assets")) Directory.Delete("Assets/Generated Assets", true);
        using var s = ModelPage(new Session(), "a red wooden chair", out _);
        int exported = 0;
        foreach (var button in new[] { "Export GLB", "Export FBX", "Export OBJ", "Export Blender File" })
        {
            s.Click("Export");
            s.Click(button);
            // Each export must close its menu and add exactly one more log line ending in (Clone)
            // into the scene before the next format is tried.
            s.Pump(() => !s.Has(button) && s.log.Count(l => l.EndsWith("(Clone) into the scene")) == exported + 1);
            exported++;
        }
        // Sorting by extension gives .blend, .fbx, .glb, .obj, so files[2] must start with the
        // glTF magic and files[3] must hold an OBJ vertex line. The doubled braces leave {1,2} in
        // the pattern, so each name is a_red_wooden plus one or two digits.
        var files = Directory.GetFiles("Assets/Generated Assets").Select(Path.GetFileName).OrderBy(f => Path.GetExtension(f)).ToArray();
        Assert.Equal(4, files.Length);
        Assert.All(files.Zip(new[] { "blend", "fbx", "glb", "obj" }), f => Assert.Matches($@"^a_red_wooden\d{{1,2}}\.{f.Second}$", f.First));
        Assert.StartsWith("glTF", File.ReadAllText(Path.Combine("Assets/Generated Assets", files[2]))[..4]);
        Assert.StartsWith("v ", File.ReadAllLines(Path.Combine("Assets/Generated Assets", files[3])).First(l => l.StartsWith("v")));
    }

    [Fact]
    public void CallsNoPageMakes_GetJob_PendingTextureJobs_ProjectInfo_ClearStoredTokens()
    {
        // The session is made with jobSeconds 4. The test expects the texture job still pending at
        // the first query and finished only after Finish.
        using var s = new Session(jobSeconds: 4);
        var (project, mesh) = s.MeshProject("a red chair");
        var texture = s.Api("POST", $"/api/mesh/{project}/texture", new RequestCreateTexture { project_id = project, mesh_id = mesh, prompt = "oak", texture_quality = "normal" });
        string textureId = (string)texture["texture_ids"][0], jobId = (string)texture["job_ids"][0];

        GetJobUpdates pending = null;
        // Run drives each API coroutine, whose callback fills the local. The pending list must
        // hold exactly this job before Finish and be empty after it.
        s.Run(JobAPI.GetPendingJobsForTexture(textureId, r => pending = r, null, "pending"));
        Assert.Equal(jobId, pending.updates.Single().job_id);
        s.Finish(jobId);
        JobUpdate job = null;
        s.Run(JobAPI.GetJob(jobId, j => job = j, null));
        Assert.Equal("finished", job.status);
        s.Run(JobAPI.GetPendingJobsForTexture(textureId, r => pending = r, null, "pending"));
        Assert.Empty(pending.updates);

        GetProjectInfoResponse info = null;
        s.Run(ProjectAPI.GetProjectInfo(project, r => info = r, null));
        // The info must report the seeded name, editable as true, and a textured URL ending in
        // .glb.
        Assert.Equal(("a red chair", true), (info.name, info.editable));
        Assert.EndsWith(".glb", info.textured_url);

        var authorization = new Authorization();
        // After clearing, no access token is returned and the refresh-token preference reads as an
        // empty string.
        authorization.ClearStoredTokens();
        Assert.Null(authorization.GetStoredAccessToken());
        Assert.Equal("", PlayerPrefs.GetString("Valnevo_RefreshToken"));
    }
}
