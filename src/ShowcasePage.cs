/*
 * Shows the user's assets or projects as clickable thumbnails, with two bottom tabs and loading on
 * scroll. BuildUI and each tab click load a first batch at offset 0 through ProjectAPI.
 * _DisplayAssets renders that list and hooks the scroller, so nearing the bottom starts
 * GetMoreAssets, which fetches the next batch at assetsOffset and appends it. The fields
 * currentTab, assetsOffset, hasMoreAssets and isLoadingMore coordinate these coroutines. Clicking
 * a thumbnail caches the project in state and opens an image or model page.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Unity.EditorCoroutines.Editor;

public class ShowcasePage : IValnevoPage
{
    public ValnevoState state { get; set; }
    /// <summary>
    /// Created once per page and placed inside the scroll view; reloads clear it and AddAsset
    /// appends buttons to it.
    /// </summary>
    private VisualElement showcaseContainer = new VisualElement();
    private ScrollView scrollView;
    private List<AssetDisplay> assets = new List<AssetDisplay>();
    private bool isLoadingMore = false;
    /// <summary>
    /// Count of items already received for the current tab, sent as the next request's offset;
    /// after a first batch of 16 the next request asks from 16.
    /// </summary>
    private int assetsOffset = 0;
    /// <summary>
    /// Cleared when a batch comes back empty, which stops scroll loading until a tab click sets it
    /// again.
    /// </summary>
    private bool hasMoreAssets = true;
    /// <summary>
    /// Either "assets" or "projects"; GetMoreAssets uses it to pick the endpoint and to detect a
    /// tab switch.
    /// </summary>
    private string currentTab = "assets";

    public void BuildUI(Valnevo valnevo, VisualElement root)
    {
        root.AddToClassList("page-root");

        Components.Header(valnevo, "Your Assets");

        scrollView = new ScrollView();
        scrollView.style.height = Length.Percent(100);
        scrollView.style.width = Length.Percent(100);
        root.Add(scrollView);

        showcaseContainer.AddToClassList("showcase-container");
        scrollView.Add(showcaseContainer);

        VisualElement bottomNavBar = new VisualElement();
        bottomNavBar.AddToClassList("bottom-nav-tabs");
        root.Add(bottomNavBar);

        Button assetsTab = new Button();
        Button projectsTab = new Button();
        assetsTab.AddToClassList("bottom-nav-tab");
        assetsTab.text = "Assets";
        assetsTab.clicked += () => 
        {
            // Paging restarts from zero for the newly chosen list before its first batch is
            // requested.
            assetsOffset = 0;
            hasMoreAssets = true;
            currentTab = "assets";
            projectsTab.RemoveFromClassList("nav-tab-selected");
            assetsTab.AddToClassList("nav-tab-selected");
            EditorCoroutineUtility.StartCoroutineOwnerless(
                ProjectAPI.GetAssets(
                    (response) => 
                    {
                        showcaseContainer.Clear();
                        // Replaces whatever list the other tab had loaded with a fresh copy of the
                        // returned array.
                        assets = new List<AssetDisplay>(response.assets);
                        _DisplayAssets(valnevo);
                        // The click reset the offset to 0, so this leaves it equal to the count
                        // received, e.g. 16.
                        assetsOffset += response.assets.Length;
                    },
                    16,
                    0
                )
            );
        };
        bottomNavBar.Add(assetsTab);
        
        projectsTab.AddToClassList("bottom-nav-tab");
        projectsTab.text = "Projects";
        projectsTab.clicked += () => 
        {
            assetsOffset = 0;
            hasMoreAssets = true;
            currentTab= "projects";
            projectsTab.AddToClassList("nav-tab-selected");
            assetsTab.RemoveFromClassList("nav-tab-selected");
            EditorCoroutineUtility.StartCoroutineOwnerless(
                ProjectAPI.GetProjects(
                    (response) => 
                    {
                        showcaseContainer.Clear();
                        assets = new List<AssetDisplay>(response.projects);
                        _DisplayAssets(valnevo);
                        assetsOffset += response.projects.Length;
                    },
                    16,
                    0
                )
            );
        };
        bottomNavBar.Add(projectsTab);

        // Initial load; the Assets tab is styled as selected only once the response arrives.
        EditorCoroutineUtility.StartCoroutineOwnerless(
            ProjectAPI.GetAssets(
                (response) => 
                {
                    assetsOffset = 0;
                    projectsTab.RemoveFromClassList("nav-tab-selected");
                    assetsTab.AddToClassList("nav-tab-selected");
                    showcaseContainer.Clear();
                    assets = new List<AssetDisplay>(response.assets);
                    _DisplayAssets(valnevo);
                    assetsOffset += response.assets.Length;
                },
                16,
                0
            )
        );
    }

    private void _DisplayAssets(Valnevo valnevo){
        // Hooks value changes of the vertical scroller to start loading the next batch.
        scrollView.verticalScroller.RegisterCallback<ChangeEvent<float>>(e =>
        {
            // Content height minus viewport height is the furthest scroll position, so a remainder
            // under 10 means the bottom is near. With content 1000, viewport 400 and scroll 595
            // the remainder is 5, so a load starts if more items exist and none is already
            // loading.
            if ((scrollView.contentContainer.layout.height - scrollView.layout.height - e.newValue < 10) && hasMoreAssets && !isLoadingMore)
            {
                // Set before the coroutine starts, so scroll events in the meantime are ignored.
                isLoadingMore = true;
                EditorCoroutineUtility.StartCoroutineOwnerless(GetMoreAssets(valnevo));
            }
        });
        foreach(AssetDisplay asset in assets)
        {
            AddAsset(asset, valnevo);
        }
    }

    private IEnumerator GetMoreAssets(Valnevo valnevo)
    {
        // Results are gathered locally and shown only after the tab check below passes.
        List<AssetDisplay> newAssets = new List<AssetDisplay>();
        string tab = currentTab;

        if (currentTab == "assets")
        {
            // Waits for the request to finish, using the offset as it stands now.
            yield return ProjectAPI.GetAssets(
                (AssetDisplayResponse response) =>
                {
                    // An empty batch marks the end of the list; the load then finishes with zero
                    // new items.
                    if (response.assets.Length == 0)
                    {
                        hasMoreAssets = false;
                        return;
                    }
                    newAssets.AddRange(response.assets);
                },
                16,
                assetsOffset
            );
        }
        else
        {
            yield return ProjectAPI.GetProjects(
                (UserProjectResponse response) =>
                {
                    if (response.projects.Length == 0)
                    {
                        hasMoreAssets = false;
                        return;
                    }
                    newAssets.AddRange(response.projects);
                },
                16,
                assetsOffset
            );
        }

        // A tab switched meanwhile has started its own list, which these items do not belong to.
        if (tab != currentTab)
        {
            isLoadingMore = false;
            yield break;
        }

        assets.AddRange(newAssets);

        foreach(AssetDisplay asset in newAssets){
            AddAsset(asset, valnevo);
        }

        // Advances by the count actually received: 16 plus a short final batch of 7 gives 23.
        assetsOffset += newAssets.Count;
        // Released last, so the next scroll near the bottom can start another load.
        isLoadingMore = false;
    }


    /// <summary>
    /// Builds one thumbnail button for the item and appends it to showcaseContainer; a click caches
    /// the project and opens the matching page.
    /// </summary>
    public void AddAsset(AssetDisplay asset, Valnevo valnevo)
    {
        Button assetButton = new Button();
        assetButton.clicked += () => 
        {
            // Cached values from a previously opened project are cleared before the new id and
            // name are stored.
            state.ClearCache();
            state.CachedProjectId = asset.project_id;
            state.CachedProjectName = asset.project_name;
            
            // Projects in the "image" state open CreateImagePage; every other item opens
            // CreateModelPage.
            if(asset is UserProject project && project.current_state == "image")
            {
                EditorCoroutineUtility.StartCoroutineOwnerless(
                    ImageAPI.GetImagesFromProject(
                        asset.project_id,
                        (WSImageEditsResponse imageResponse) => 
                        {
                            // The last image in the returned list is the one opened for editing.
                            state.CachedImageId = imageResponse.images[imageResponse.images.Count-1].id;
                            state.CachedImageUrl = imageResponse.images[imageResponse.images.Count-1].url;
                            valnevo.NavigateTo(new CreateImagePage());
                        },
                        (error) =>
                        {
                            Debug.LogError("Get image info failed.");
                        }
                    )
                );
            } else {
                EditorCoroutineUtility.StartCoroutineOwnerless(
                    ProjectAPI.GetModelsFromProject(
                        asset.project_id,
                        (ProjectModelsResponse projectModelsResponse) => 
                        {
                            // Uses the first model's mesh and texture ids.
                            state.CachedMeshId = projectModelsResponse.models[0].mesh_id;
                            state.CachedTextureId = projectModelsResponse.models[0].texture_id;
                            valnevo.NavigateTo(new CreateModelPage());
                        },
                        (error) =>
                        {
                            Debug.LogError("Get mesh info failed.");
                        }
                    )
                );
            }
        };
        assetButton.AddToClassList("project-element");
        assetButton.style.width = Length.Percent(50);

        Label assetNameLabel = new Label(asset.project_name);
        assetNameLabel.AddToClassList("project-name-label");
        
        // Added here and then moved into overlayContainer below, since adding an element to a new
        // parent takes it from the old one.
        assetButton.Add(assetNameLabel);

        VisualElement overlayContainer = new VisualElement();
        overlayContainer.AddToClassList("overlay-container");


        // The name label is visible only while the pointer is over the button.
        assetButton.RegisterCallback<MouseEnterEvent>(evt =>
        {
            assetNameLabel.style.opacity = 1;
        }); 
        assetButton.RegisterCallback<MouseLeaveEvent>(evt =>
        {
            assetNameLabel.style.opacity = 0;
        });

        assetButton.Add(overlayContainer);


        Image texturedImage = new Image();
        texturedImage.style.width = 100;
        texturedImage.style.height = 100;
        texturedImage.image = null;
        UnityWebRequest request = null;
        // Thumbnail source order: textured preview, then mesh preview, then the image url of an
        // image-state project; with none of these the image stays empty.
        if(asset.textured_image_url != "")
        {
            request = UnityWebRequestTexture.GetTexture(asset.textured_image_url);

        } else if(asset.mesh_image_url != "")
        {
            request = UnityWebRequestTexture.GetTexture(asset.mesh_image_url);
        } else if(asset is UserProject project && project.current_state == "image")
        {
            EditorCoroutineUtility.StartCoroutineOwnerless(
                Utils.LoadImage(
                    asset.url,
                    (Texture2D tex) => {texturedImage.image = tex;},
                    (error) => {Debug.LogError("Error loading image.");}
                )
            );
        }
        
        if(request != null)
        {
            // A failed download leaves the image blank; the request is disposed in both cases.
            request.SendWebRequest().completed += (op) =>
            {
                if (request.result == UnityWebRequest.Result.Success)
                {
                    Texture2D textureResult = DownloadHandlerTexture.GetContent(request);
                    texturedImage.image = textureResult;
                }
                request.Dispose();
            };
        }
        overlayContainer.Add(texturedImage);

        overlayContainer.Add(assetNameLabel);

        showcaseContainer.Add(assetButton);
    }
    public void OnDisable() {}
 
}

public static class Utils
{
    /// <summary>
    /// Downloads a texture from url in a coroutine; on success it calls onComplete with the
    /// texture, otherwise it logs and calls onError with the request's error text.
    /// </summary>
    public static IEnumerator LoadImage
    (
        string url,
        System.Action<Texture2D> onComplete,
        System.Action<string> onError
    )
    {
        using UnityWebRequest request = UnityWebRequestTexture.GetTexture(url);
        // Suspends the coroutine until the download finishes; the using declaration disposes the
        // request when the coroutine ends.
        yield return request.SendWebRequest();
        if (request.result == UnityWebRequest.Result.Success)
        {
            Texture2D textureResult = DownloadHandlerTexture.GetContent(request);
            onComplete(textureResult);
        }
        else
        {
            Debug.LogError("Error loading image.");
            onError(request.error);
        }
    }
}
