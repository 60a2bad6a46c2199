/*
 * Drives the Image page end to end through a Session. Each test clicks and fills fields by their
 * labels, then pumps until the UI reaches an expected state. It then checks both the page state
 * and the server through Session.Api. ImagePage is the shared start for tests that begin on an
 * empty Image page. The edit and rename tests instead seed an image project and open it from the
 * showcase.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine.UIElements;
using Xunit;

/// <summary>Jobs 6 to 9: the Image page.</summary>
public class ImagePageTests
{
    /// <summary>
    /// Opens the window, switches to the Image tab and waits half a second. It returns the same
    /// session so callers can hold it in a using declaration.
    /// </summary>
    static Session ImagePage(Session s)
    {
        s.Open();
        s.Click("Image");
        s.Wait(0.5);
        return s;
    }

    [Fact]
    public void Create_QuotesTheCost_ShowsProgress_ThenTheImageAndItsHistory()
    {
        using var s = ImagePage(new Session());
        s.Field<TextField>("Prompt").value = "a yellow teapot";
        // Each CostAfter call makes one change and compares the quote that follows. With Flux
        // Kontext chosen the quote is 2, Medium quality raises it to 4, and the uploaded picture
        // brings it to 5.
        Assert.Equal("Cost: 2", s.CostAfter(() => s.Field<DropdownField>("Image Model").value = "Flux Kontext"));
        Assert.Equal("Cost: 4", s.CostAfter(() => s.Field<DropdownField>("Image Quality").value = "Medium"));
        // Pick is static, so the file chosen here is the one the following Upload click is
        // expected to use.
        Session.Pick(Session.Picture);
        Assert.Equal("Cost: 5", s.CostAfter(() => s.Click("Upload")));

        s.Click("Create");
        // The progress text must appear first. The next wait needs both a centered image whose
        // texture is 128 wide and no progress bar left, so a progress bar that is never removed
        // fails the test.
        s.Pump(() => s.Has("Generating image..."));
        s.Pump(() => s.All<Image>().Any(i => i.ClassListContains("centered-image") && i.image?.width == 128) && !s.All<ProgressBar>().Any());
        Assert.True(s.Has("a yellow teapot"));
        // The project id cached by the page after creation is used to confirm on the server that
        // the project took its name from the prompt.
        var project = s.window.currentPage.state.CachedProjectId;
        Assert.Equal("a yellow teapot", (string)s.Api("GET", $"/api/project/{project}/info")["name"]);
    }

    [Fact]
    public void Create_WithAnEmptyPrompt_EndsInTheFailureState()
    {
        using var s = ImagePage(new Session());
        // Create is clicked without filling Prompt. Besides the failure text, the server must list
        // no projects, so a failed create leaves nothing behind.
        s.Click("Create");
        s.Pump(() => s.Has("Failed to generate image"));
        Assert.Empty(s.Api("GET", "/api/user/projects")["projects"].AsArray());
    }

    [Fact]
    public void ModelNames_AreSentAsTheServiceKnowsThem()
    {
        using var s = ImagePage(new Session());
        var model = s.Field<DropdownField>("Image Model");
        // Each model name has its own expected quote: Imagen 4 gives 3, Flux Kontext 2 and GPT 4o
        // 4.
        foreach (var (name, cost) in new[] { ("Imagen 4", "Cost: 3"), ("Flux Kontext", "Cost: 2"), ("GPT 4o", "Cost: 4") })
            Assert.Equal(cost, s.CostAfter(() => model.value = name));
    }

    [Fact]
    public void Edit_MakesAChildOfTheCurrentImage_HistorySelectsImageOrParent()
    {
        using var s = new Session();
        // ImageProject seeds a project with one image on the server and returns the project id and
        // that image's id, so the page opens over existing data.
        var (project, first) = s.ImageProject("a wooden boat");
        s.Open();
        s.OpenProject("a wooden boat");
        // Image Options is collapsed until its toggle is clicked. With an image open for editing,
        // the model list must not offer Imagen 4.
        s.Click("▶ Image Options");
        Assert.DoesNotContain("Imagen 4", s.Field<DropdownField>("Image Model").choices);
        s.Field<TextField>("Prompt").value = "with a red sail";

        var state = s.window.currentPage.state;
        // The URL is kept before Edit to show it changed together with the image id.
        string firstUrl = state.CachedImageUrl;
        s.Click("Edit");
        s.Pump(() => state.CachedImageId != first);
        // Right after the id switches, the old URL must already be gone. The new one may still be
        // empty, which the next wait covers.
        Assert.NotEqual(firstUrl, state.CachedImageUrl);
        s.Pump(() => state.CachedImageUrl?.Length > 0);
        var images = s.Api("GET", $"/api/project/{project}/images");
        // The newest chat on the server must name the first image as its parent.
        Assert.Equal(first, (string)images["chats"].AsArray().Last()["parent_image_id"]);

        s.Pump(() => s.Has("with a red sail"));
        // History buttons carry chat-image--user or chat-image--system. The first user entry must
        // select the original image and the last system entry the edited one.
        var parentButton = s.All<Button>().First(b => b.ClassListContains("chat-image--user"));
        s.Click(parentButton);
        Assert.Equal(first, state.CachedImageId);
        s.Click(s.All<Button>().Last(b => b.ClassListContains("chat-image--system")));
        Assert.NotEqual(first, state.CachedImageId);
    }

    [Fact]
    public void Upload_MakesANewProjectOfThePicture_RefusesFilesOf7500000BytesOrMore()
    {
        using var s = ImagePage(new Session());
        // A zero-filled temporary file of exactly 7500000 bytes sits on the limit and must be
        // refused with the logged message.
        string large = Path.GetTempFileName();
        File.WriteAllBytes(large, new byte[7500000]);
        Session.Pick(large);
        s.Click("Upload Image");
        Assert.Contains("File is larger than 7.5MB. Please select a smaller image.", s.log);
        File.Delete(large);

        Session.Pick(Session.Picture);
        s.Click("Upload Image");
        // A good picture makes a new project whose id the page caches. The server then holds
        // exactly one project, named Uploaded image, and the picture is shown 16 wide.
        s.Pump(() => s.window.currentPage.state.CachedProjectId != null);
        var projects = s.Api("GET", "/api/user/projects")["projects"].AsArray();
        Assert.Equal("Uploaded image", (string)projects.Single()["project_name"]);
        Assert.Contains(s.All<Image>(), i => i.image?.width == 16);
    }

    [Fact]
    public void NewProject_Rename_Delete()
    {
        using var s = new Session();
        var (project, _) = s.ImageProject("a wooden boat");
        s.Open();
        s.OpenProject("a wooden boat");

        // The project title is an editable TextField, found by its current value rather than by a
        // label.
        var title = s.All<TextField>().First(f => f.value == "a wooden boat");
        title.value = "Harbour boat";
        s.Click("Rename");
        // Both the field and the cached project name must show the new name before the server is
        // asked.
        s.Pump(() => s.All<TextField>().Any(f => f.value == "Harbour boat") && s.window.currentPage.state.CachedProjectName == "Harbour boat");
        Assert.Equal("Harbour boat", (string)s.Api("GET", $"/api/project/{project}/info")["name"]);

        // New Project must drop the cached project id and hide the Rename control.
        s.Click("New Project");
        Assert.Null(s.window.currentPage.state.CachedProjectId);
        Assert.False(s.Has("Rename"));

        s.Click("Showcase");
        s.OpenProject("Harbour boat");
        // The icon button sharing a parent with Rename deletes the open project. Afterwards the
        // page returns to the showcase and the user has no projects.
        s.Click(s.All<Button>().First(b => b.ClassListContains("icon-button") && b.parent.Children().Any(c => c is Button { text: "Rename" })));
        s.Pump(() => s.window.currentPage is ShowcasePage);
        Assert.Empty(s.Api("GET", "/api/user/projects")["projects"].AsArray());
        s.Click("Image");
        // Going back to the Image tab after the delete must not bring back the removed project id.
        Assert.Null(s.window.currentPage.state.CachedProjectId);
    }
}
