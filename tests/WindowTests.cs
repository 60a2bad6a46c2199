/*
 * Covers the window shell: the page shown when signed out or signed in, the login form, the
 * showcase lists and their paging, opening a project from a tile, and the header tabs. Tests seed
 * data through Session.Api or the project helpers before calling Open.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>Jobs 1 to 5: opening the window, signing in, the showcase, opening an item, the header.</summary>
public class WindowTests
{
    [Fact]
    public void OpenFromMenu_LoginWithoutToken_ShowcaseWithToken_RenewsAnExpiredToken()
    {
        // Three sessions run one after another: signed out, the window must show the login page,
        // and signed in, the showcase.
        using (var s = new Session(signIn: false))
        {
            s.Open();
            Assert.IsType<LoginPage>(s.window.currentPage);
            Assert.True(s.Has("Login to Valnevo"));
        }
        using (var s = new Session())
        {
            s.Open();
            Assert.IsType<ShowcasePage>(s.window.currentPage);
        }
        using (var s = new Session())
        {
            // The stored access token is kept and its expiry set to a past time. Opening the
            // window must then store a different access token and still reach the showcase.
            string expired = PlayerPrefs.GetString("Valnevo_AccessToken");
            new Authorization().StoreTokenExpiry("2001-01-01T00:00:00Z");
            s.Open();
            s.Pump(() => s.window.currentPage is ShowcasePage);
            Assert.NotEqual(expired, PlayerPrefs.GetString("Valnevo_AccessToken"));
            Assert.NotNull(new Authorization().GetStoredAccessToken());
        }
    }

    [Fact]
    public void Login_RightCredentialsStoreTokensAndOpenShowcase_WrongOrEmptyShowTheMessage()
    {
        using var s = new Session(signIn: false);
        s.Open();
        // Login with empty fields must show the invalid-credentials message. The wrong password
        // must then log Login failed. a second time and stay on the login page.
        s.Click("Login");
        s.Pump(() => s.Has("Invalid username or password"));

        s.Field<TextField>("Username").value = "demo";
        s.Field<TextField>("Password").value = "wrong";
        s.Click("Login");
        s.Pump(() => s.log.Count(l => l == "Login failed.") == 2);
        Assert.IsType<LoginPage>(s.window.currentPage);

        s.Field<TextField>("Password").value = "secret";
        s.Click("Login");
        s.Pump(() => s.window.currentPage is ShowcasePage);
        string token = new Authorization().GetStoredAccessToken();
        Assert.NotNull(token);
        // The token read back through Authorization must not appear as is inside the stored
        // preference.
        Assert.DoesNotContain(token, PlayerPrefs.GetString("Valnevo_AccessToken"));
        Assert.NotEmpty(s.Api("GET", "/api/user/projects").ToJsonString());
    }

    [Fact]
    public void Showcase_ListsEveryonesModelsAndOwnProjects_ScrollingLoadsTheNextPage()
    {
        using var s = new Session();
        s.MeshProject("a green lamp", user: "other");
        s.MeshProject("a blue vase");
        // Another user's lamp, the user's own vase and 17 image requests are seeded, and a short
        // wait precedes opening the window.
        for (int i = 0; i < 17; i++) s.Api("POST", "/api/image/create", new CreateImageRequest { prompt = $"sketch number {i}", n = 1, quality = "low", image_model = "gpt4o" });
        s.Wait(1.5);
        s.Open();

        // The default showcase must show exactly the two models, one per user, each with a loaded
        // picture. The names are sorted for the comparison.
        s.Pump(() => s.Tiles().Count() == 2 && s.Tiles().All(t => t.Q<Image>().image != null));
        Assert.Equal(new[] { "a blue vase", "a green lamp" }, s.Tiles().Select(t => t.Q<Label>().text).OrderBy(n => n));

        s.Click("Projects");
        // Projects must omit the other user's lamp and show 16 tiles first. Moving the scroller to
        // 0 must bring 18 in all, which matches the 17 image requests plus the vase.
        s.Pump(() => s.Tiles().Count() == 16);
        Assert.DoesNotContain(s.Tiles(), t => t.Q<Label>().text == "a green lamp");
        var scrollView = s.All<ScrollView>().First();
        scrollView.verticalScroller.value = 0;
        s.Pump(() => s.Tiles().Count() == 18);
        s.Pump(() => s.Tiles().All(t => t.Q<Image>().image != null));
    }

    [Fact]
    public void OpenItem_ImageProjectOpensItsLatestImage_OtherProjectsTheirFirstModel()
    {
        using var s = new Session();
        var (imageProject, firstImage) = s.ImageProject("a wooden boat");
        // The edit gives the boat project a newer image, and the second request gives the bridge
        // project a second mesh. Opening each must then pick the edited image but the first mesh.
        var edit = s.Api("POST", $"/api/image/{imageProject}/edit", new RequestEditImage { project_id = imageProject, parent_image_id = firstImage, prompt = "with a sail", n = 1, quality = "low", image_model = "gpt4o" });
        var (meshProject, firstMesh) = s.MeshProject("a stone bridge");
        s.Api("POST", $"/api/mesh/{meshProject}/create", new RequestCreateMesh { project_id = meshProject, image_id = (string)s.Api("GET", $"/api/mesh/{firstMesh}")["image_id"], n_meshes = 1, quality = "low" });
        s.Open();

        s.OpenProject("a wooden boat");
        Assert.IsType<CreateImagePage>(s.window.currentPage);
        Assert.Equal((string)edit["image_id"], s.window.currentPage.state.CachedImageId);

        s.Click("Showcase");
        s.Click(s.Tile("a stone bridge"));
        s.Pump(() => s.window.currentPage is CreateModelPage);
        Assert.Equal(firstMesh, s.window.currentPage.state.CachedMeshId);
    }

    [Fact]
    public void Header_TabsOpenTheirPages_RefreshRebuildsTheCurrentOne()
    {
        using var s = new Session();
        s.Open();
        s.Click("Image");
        Assert.IsType<CreateImagePage>(s.window.currentPage);
        // The selected tab must carry the nav-tab-selected class.
        Assert.Contains("nav-tab-selected", s.Button("Image").GetClasses());
        s.Click("Model");
        Assert.IsType<CreateModelPage>(s.window.currentPage);
        s.Click("Showcase");
        var page = s.window.currentPage;
        Assert.IsType<ShowcasePage>(page);

        // The Assets tab is kept before the single icon button is clicked. Afterwards the page
        // object is the same, but that button is gone from the tree while an Assets text is shown
        // again.
        var assetsTab = s.Button("Assets");
        s.Click(s.All<Button>().Single(b => b.ClassListContains("icon-button")));
        Assert.Same(page, s.window.currentPage);
        Assert.DoesNotContain(assetsTab, s.All<Button>());
        Assert.True(s.Has("Assets"));
    }
}
