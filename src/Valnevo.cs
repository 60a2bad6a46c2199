/*
 * Hosts an editor window that shows one page at a time, choosing the login or showcase page from a
 * stored access token. NavigateTo carries the shared state from the outgoing page to the incoming
 * one, disables the old page and builds the new one in the cleared root.
 */
using UnityEditor;
using UnityEngine;
using UnityEngine.UIElements;

public class Valnevo : EditorWindow
{


    private Authorization authorization;

    private ValnevoState state;
    public IValnevoPage currentPage;

    [MenuItem("Window/Valnevo &d")]
    public static void ShowWindow()
    {
        var window = GetWindow<Valnevo>();
        // set window title
        window.titleContent = new GUIContent("Valnevo");
    }

    public void CreateGUI()
    {
        var stylesheet = AssetDatabase.LoadAssetAtPath<StyleSheet>("Assets/Editor/src/Valnevo/Editor/Valnevo.uss");
        rootVisualElement.styleSheets.Add(stylesheet);

        authorization = new Authorization();
        state = new ValnevoState();


        // A null return sends the user to login; the callback separately moves to the showcase
        // when it receives a non-null token.
        if (authorization.GetStoredAccessToken((token) =>
        {
            if (token != null)
            {
                NavigateTo(new ShowcasePage());
            }

        }) == null)
        {
            NavigateTo(new LoginPage());
            return;
        }
        NavigateTo(new ShowcasePage());
    }

    private void OnGUI()
    {
        currentPage?.OnGUI();
    }

    public void NavigateTo(IValnevoPage page)
    {
        rootVisualElement.Clear();
        if (currentPage != null)
        {
            // Takes the outgoing page's state first so changes made on that page carry over to the
            // next one.
            state = currentPage.state;
        }
        currentPage?.OnDisable();
        currentPage = page;
        currentPage.state = state;
        currentPage.BuildUI(this, rootVisualElement);
    }

    public void ClearState()
    {
        state = new ValnevoState();
        // NavigateTo copies the current page's state back, so that page is given the cleared one.
        if (currentPage != null) currentPage.state = state;
    }

    /// <summary>
    /// Refreshes the current page, without changing the state.
    /// </summary>
    public void Refresh()
    {
        rootVisualElement.Clear();
        currentPage?.OnDisable();
        // Requires a current page; the window's own state is handed to it before the rebuild.
        currentPage.state = state;
        currentPage.BuildUI(this, rootVisualElement);
    }

    private void OnDisable()
    {
        currentPage?.OnDisable();
    }
}
