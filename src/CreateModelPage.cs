/*
 * Builds an editor page that previews one generated 3D model and lets the user create meshes from
 * an image, regenerate a mesh with new settings, texture it, switch among a project's models and
 * export the result into the project's assets. The shared state holds the current project, image,
 * mesh and texture IDs and URLs. ReloadModel reads those IDs, fetches details from the server and
 * points the MeshPreview at the texture or mesh URL. _BuildOptionsContainer rebuilds the options
 * area whenever the tab, the model list or the model info changes, and each control there asks
 * _UpdateCostLabel for a fresh credit cost. Generation, regeneration and texturing start server
 * jobs; checkForPendingJobs then fills pendingJobs, which a timer set up in BuildUI polls to
 * choose between the progress bar and the preview. BuildUI must run first, because it creates the
 * progress bar, the preview and the tab buttons that the other methods use.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

using Unity.EditorCoroutines.Editor;

public class CreateModelPage : IValnevoPage
{
    /// <summary>
    /// Selection shared with other pages; nearly every method here reads or writes its cached IDs
    /// and URLs, so the page shows whatever model this state points at.
    /// </summary>
    public ValnevoState state { get; set; }
    ProgressBar progressBar;
    MeshPreview preview;
    /// <summary>
    /// Holds one of "create", "edit" or "texture"; _BuildOptionsContainer and _UpdateCostLabel
    /// branch on it, and any other value leaves the options area empty and the cost unchanged.
    /// </summary>
    string currentMeshTab = "create";
    /// <summary>
    /// Created once with the page and only cleared on each rebuild, so the layout styles BuildUI
    /// sets on it stay in place across tab switches.
    /// </summary>
    VisualElement optionsContainer = new VisualElement();
    Button createTab;
    Button editTab;
    Button textureTab;
    /// <summary>
    /// Created with the page so BuildUI can wire its click handler and ToggleTextured can relabel
    /// it later.
    /// </summary>
    Button toggleTexturedButton = new Button();
    /// <summary>
    /// Replaced by a new indicator on every options rebuild; cost results are written into
    /// whichever indicator is current when they arrive.
    /// </summary>
    VisualElement creditsIndicator;
    IntegerField nMeshesField;
    DropdownField qualityInput;
    DropdownField textureQualityInput;
    SliderInt faceCountSlider;
    Slider thicknessSlider;
    SliderInt meshQualitySlider;
    /// <summary>
    /// Kept as a field instead of being recreated with the texture tab, so a typed prompt survives
    /// tab switches and options rebuilds.
    /// </summary>
    TextField texturePromptTextField = new TextField("Prompt (optional)");
    /// <summary>
    /// Details of the current mesh; the edit tab takes its slider start values and face-count range
    /// from it and is not built while it is null.
    /// </summary>
    GetMeshInfo meshInfo;
    /// <summary>
    /// Models of the current project, filled by _GetAllMeshes and shown in the create tab's
    /// carousel, whose selected index points into this list.
    /// </summary>
    List<BasicModelInfo> allMeshes = new List<BasicModelInfo>();


    PopupOverlay exportPopup;
    bool isTextured = true;

    /// <summary>
    /// Labels for the edit tab's resolution slider, indexed by slider values 0 to 4; the server's
    /// level of detail is that index plus one.
    /// </summary>
    string[] qualityLevels = new string[] { "128", "256", "384", "512", "768" };
    List<string> textureQualityLevels = new List<string> { "Normal", "Precise" };

    /// <summary>
    /// Read every 10 ms by the timer in BuildUI: while the list has entries, the progress bar stays
    /// visible and shows the first entry.
    /// </summary>
    List<JobUpdate> pendingJobs = new List<JobUpdate>();


    /// <summary>
    /// Asks the server for the current mesh's jobs using the "pending" filter, stores them in
    /// pendingJobs and reloads the model so the preview follows the latest result. While no mesh ID
    /// is cached it does nothing, which leaves pendingJobs unchanged.
    /// </summary>
    IEnumerator checkForPendingJobs(Valnevo valnevo,
    VisualElement root
    )
    {
        if (state.CachedMeshId != null)
        {
            yield return JobAPI.GetPendingJobsForMesh(
                state.CachedMeshId,
                (response) =>
                {
                    // The list is replaced, not merged, so an empty response clears the progress
                    // state and lets the timer reveal the preview.
                    pendingJobs = response.updates;

                    ReloadModel(valnevo, root);
                },
                (error) =>
                {
                    Debug.LogError("Error getting pending jobs for mesh: " + error);
                },
                "pending"
            );
        }

    }

    /// <summary>
    /// Moves the selected-tab style class to the chosen button and rebuilds the options for that
    /// tab. The tab buttons are created in BuildUI, so this works only after BuildUI has run; an
    /// unknown tab name leaves no button selected.
    /// </summary>
    void _SetTab(string tab,
    Valnevo valnevo, VisualElement root
    )
    {
        currentMeshTab = tab;
        createTab.RemoveFromClassList("nav-tab-selected");
        editTab.RemoveFromClassList("nav-tab-selected");
        textureTab.RemoveFromClassList("nav-tab-selected");
        if (tab == "create")
        {
            createTab.AddToClassList("nav-tab-selected");
        }
        else if (tab == "edit")
        {
            editTab.AddToClassList("nav-tab-selected");
        }
        else if (tab == "texture")
        {
            textureTab.AddToClassList("nav-tab-selected");
        }
        _BuildOptionsContainer(valnevo, root);
    }

    void _BuildOptionsContainer(
        Valnevo valnevo,
    VisualElement root
    )
    {
        // Each branch adds a fresh set of controls, so the old ones are removed first to avoid
        // piling up duplicates.
        optionsContainer.Clear();


        if (currentMeshTab == "create")
        {
            var horizontalContainer = new VisualElement();
            horizontalContainer.style.flexDirection = FlexDirection.Row;
            horizontalContainer.style.alignItems = Align.Center;
            horizontalContainer.style.justifyContent = Justify.SpaceBetween;
            horizontalContainer.style.width = Length.Percent(100);
            optionsContainer.Add(horizontalContainer);

            var inputImage = new Image();
            inputImage.AddToClassList("centered-image");
            inputImage.style.height = 100;

            // With no cached source image, a fixed fallback image URL is loaded instead.
            string url = state.CachedImageUrl ?? "https://upload.wikimedia.org/wikipedia/commons/thumb/a/ac/No_image_available.svg/2048px-No_image_available.svg.png";
            EditorCoroutineUtility.StartCoroutineOwnerless(Utils.LoadImage(url,
            (tex) => inputImage.image = tex,
            (error) => Debug.LogError("Error loading image: " + error)
            ));
            horizontalContainer.Add(inputImage);

            // Picking a model copies its mesh, texture and image IDs into the state and reloads.
            // Clearing the preview's URL and mesh first makes the timer hide the old model behind
            // the progress bar until the new one arrives. A model with no texture ID falls through
            // to the mesh-only branch of ReloadModel.
            var meshCarousel = Components.HorizontalMeshCarousel(allMeshes, (index) =>
            {
                preview.url = null;
                preview.mesh = null;
                state.CachedMeshId = allMeshes[index].mesh_id;
                state.CachedTextureId = allMeshes[index].texture_id;
                state.CachedImageId = allMeshes[index].image_id;
                ReloadModel(valnevo, root);
            });
            horizontalContainer.Add(meshCarousel);


            var uploadImageButton = new Button();
            uploadImageButton.AddToClassList("button");
            uploadImageButton.text = "Upload Image";
            uploadImageButton.clicked += () =>
            {
                var path = EditorUtility.OpenFilePanel("Select Image", "", "png,jpg,jpeg");
                if (!string.IsNullOrEmpty(path))
                {
                    // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                    // file's real dimensions.
                    var tex = new Texture2D(2, 2);
                    tex.LoadImage(File.ReadAllBytes(path));
                    inputImage.image = tex;
                    // As on the image page: the upload becomes a new project's image, which the
                    // meshes are then made from.
                    EditorCoroutineUtility.StartCoroutineOwnerless(ImageAPI.UploadImage(tex, "image/png", (response) =>
                    {
                        state.CachedProjectId = response.project_id;
                        state.CachedProjectName = response.project_name;
                        state.CachedImageId = response.id;
                        state.CachedImageUrl = response.url;
                    }, (error) => Debug.LogError("Error uploading image: " + error)));
                }
            };
            optionsContainer.Add(uploadImageButton);

            // The second constructor argument is the field's maximum text length, not its value;
            // the starting value is set on the next line.
            nMeshesField = new IntegerField("Number of Meshes", 1000);
            nMeshesField.value = 1;
            nMeshesField.style.width = Length.Percent(100);
            // With delays off, a change event fires on every keystroke, so the cost refreshes
            // while the user types.
            nMeshesField.isDelayed = false;
            nMeshesField.RegisterValueChangedCallback(evt =>
            {
                _UpdateCostLabel();
            });
            var nMeshesContainer = new VisualElement();
            nMeshesContainer.style.flexDirection = FlexDirection.Row;
            nMeshesContainer.style.alignItems = Align.Center;
            nMeshesContainer.style.marginTop = 8;
            nMeshesContainer.style.marginBottom = 8;
            // Keeps the count between 1 and 4: setting the value inside the callback raises
            // another change with the clamped number, so typing 0 gives 1 and typing 7 gives 4.
            nMeshesField.RegisterValueChangedCallback(evt =>
            {
                if (evt.newValue < 1)
                {
                    nMeshesField.value = 1;
                }
                else if (evt.newValue > 4)
                {
                    nMeshesField.value = 4;
                }
            });
            nMeshesContainer.Add(nMeshesField);


            optionsContainer.Add(nMeshesContainer);

            // Index 0 makes "Low" the default; the lowercased choice is what both the cost request
            // and the generate request send.
            qualityInput = new DropdownField("Mesh Quality", new List<string> { "Low", "Medium", "High" }, 0);
            qualityInput.style.width = Length.Percent(100);


            qualityInput.RegisterValueChangedCallback(evt =>
            {
                _UpdateCostLabel();
            });
            optionsContainer.Add(qualityInput);

            var generateButtonContainer = new VisualElement();
            generateButtonContainer.style.flexDirection = FlexDirection.Row;
            generateButtonContainer.style.alignItems = Align.Center;
            generateButtonContainer.style.justifyContent = Justify.SpaceBetween;
            generateButtonContainer.style.width = Length.Percent(100);
            optionsContainer.Add(generateButtonContainer);

            var generateButton = new Button();
            generateButton.AddToClassList("button");
            generateButton.style.flexGrow = 1;
            generateButton.text = "Generate Mesh";
            // Generation runs as an ownerless editor coroutine, so it is not tied to this page's
            // elements.
            generateButton.clicked += () =>
            {
                EditorCoroutineUtility.StartCoroutineOwnerless(_GenerateMesh(valnevo, root));
            };

            generateButtonContainer.Add(generateButton);


            creditsIndicator = Components.CreditsIndicator();
            generateButtonContainer.Add(creditsIndicator);

            // Requests a cost at once so the indicator shows a figure before any input changes.
            _UpdateCostLabel();
        }
        else if (currentMeshTab == "edit")
        {
            // Until the model info has arrived there is nothing to start from; ReloadModel
            // rebuilds the tab once it has.
            if (meshInfo == null) return;

            // The range 0 to 4 matches the five entries of qualityLevels. The start value is
            // level_of_detail minus one, so a level of 3 gives index 2 and the label "384".
            meshQualitySlider = new SliderInt(0, 4, SliderDirection.Horizontal);
            meshQualitySlider.value = meshInfo.level_of_detail - 1;
            meshQualitySlider.style.width = Length.Percent(100);
            meshQualitySlider.showInputField = false;
            meshQualitySlider.label = "Mesh Resolution";
            meshQualitySlider.style.flexGrow = 1;
            meshQualitySlider.style.flexShrink = 1;
            meshQualitySlider.style.flexBasis = 0;
            meshQualitySlider.RegisterValueChangedCallback(evt =>
            {
                _UpdateCostLabel();
            });

            var meshQualityValueLabel = new Label(qualityLevels[meshQualitySlider.value]);
            meshQualityValueLabel.style.unityFontStyleAndWeight = FontStyle.Bold;

            // Keeps the value label in step with the slider; this handler also asks for a new
            // cost.
            meshQualitySlider.RegisterValueChangedCallback(evt =>
            {
                meshQualityValueLabel.text = qualityLevels[meshQualitySlider.value];
                _UpdateCostLabel();
            });
            var resolutionRow = new VisualElement();
            resolutionRow.style.flexDirection = FlexDirection.Row;
            resolutionRow.Add(meshQualitySlider);
            resolutionRow.Add(meshQualityValueLabel);
            optionsContainer.Add(resolutionRow);

            Label thinLabel = new Label("Thinner");
            thinLabel.style.marginRight = 8;
            thinLabel.style.unityFontStyleAndWeight = FontStyle.Bold;

            // The slider spans -0.5 to 0.5 and starts at the negated mc_level, so an mc_level of
            // 0.2 starts the slider at -0.2, left of centre toward "Thinner".
            thicknessSlider = new Slider(-0.5f, 0.5f, SliderDirection.Horizontal);
            thicknessSlider.value = -meshInfo.mc_level;
            thicknessSlider.style.width = Length.Percent(100);
            thicknessSlider.showInputField = false;
            thicknessSlider.style.flexGrow = 1;
            thicknessSlider.style.flexShrink = 1;
            thicknessSlider.style.flexBasis = 0;
            thicknessSlider.RegisterValueChangedCallback(evt =>
            {
                _UpdateCostLabel();
            });

            Label thickLabel = new Label("Thicker");
            thickLabel.style.marginLeft = 8;
            thickLabel.style.unityFontStyleAndWeight = FontStyle.Bold;

            var thicknessRow = new VisualElement();
            thicknessRow.style.flexDirection = FlexDirection.Row;
            thicknessRow.Add(thinLabel);
            thicknessRow.Add(thicknessSlider);
            thicknessRow.Add(thickLabel);
            optionsContainer.Add(thicknessRow);

            Label faceCountLabel = new Label("Face Count");
            faceCountLabel.style.unityFontStyleAndWeight = FontStyle.Bold;

            // The range runs from 0 to the mesh's current face count and starts at that maximum,
            // so the count can only be kept or lowered; a 20000-face mesh gives 0 to 20000,
            // starting at 20000.
            faceCountSlider = new SliderInt(0, meshInfo.num_faces, SliderDirection.Horizontal);
            faceCountSlider.value = meshInfo.num_faces;
            faceCountSlider.style.width = Length.Percent(100);
            faceCountSlider.showInputField = true;
            faceCountSlider.style.flexGrow = 1;
            faceCountSlider.style.flexShrink = 1;
            faceCountSlider.style.flexBasis = 0;
            faceCountSlider.RegisterValueChangedCallback(evt =>
            {
                _UpdateCostLabel();
            });
            var faceCountRow = new VisualElement();
            faceCountRow.style.flexDirection = FlexDirection.Row;
            faceCountRow.Add(faceCountLabel);
            faceCountRow.Add(faceCountSlider);
            optionsContainer.Add(faceCountRow);

            var regenerateRow = new VisualElement();
            regenerateRow.style.flexDirection = FlexDirection.Row;
            regenerateRow.style.alignItems = Align.Center;
            regenerateRow.style.justifyContent = Justify.SpaceBetween;
            regenerateRow.style.width = Length.Percent(100);
            optionsContainer.Add(regenerateRow);
            // Clear removes children but not styles, so these margins stay on the shared container
            // after leaving the edit tab.
            optionsContainer.style.marginLeft = 8;
            optionsContainer.style.marginRight = 8;

            var regenerateButton = new Button();
            regenerateButton.AddToClassList("button");
            regenerateButton.style.flexGrow = 1;
            regenerateButton.text = "Regenerate Mesh";
            regenerateButton.clicked += () =>
            {
                EditorCoroutineUtility.StartCoroutineOwnerless(_RegenerateMesh(valnevo, root));
            };
            regenerateRow.Add(regenerateButton);

            creditsIndicator = Components.CreditsIndicator();
            regenerateRow.Add(creditsIndicator);

            // The edit tab's cost is a fixed value; see _UpdateCostLabel.
            _UpdateCostLabel();
        }
        else if (currentMeshTab == "texture")
        {
            var inputImage = new Image();
            inputImage.AddToClassList("centered-image");
            inputImage.style.width = 100;
            inputImage.style.height = 100;

            string url = state.CachedImageUrl ?? "https://upload.wikimedia.org/wikipedia/commons/thumb/a/ac/No_image_available.svg/2048px-No_image_available.svg.png";
            // The image is fetched here with a direct web request. The request is disposed in the
            // completion handler whether or not it succeeded, and a failed load just leaves the
            // image empty without logging.
            var request = UnityWebRequestTexture.GetTexture(url);
            request.SendWebRequest().completed += op =>
            {
                if (request.result == UnityWebRequest.Result.Success)
                {
                    Texture2D tex = DownloadHandlerTexture.GetContent(request);
                    inputImage.image = tex;
                }
                request.Dispose();
            };
            optionsContainer.Add(inputImage);

            // The default is looked up by name, so it stays "Normal" even if the order of
            // textureQualityLevels changes.
            textureQualityInput = new DropdownField("Texture Quality", textureQualityLevels, textureQualityLevels.IndexOf("Normal"));
            textureQualityInput.style.width = Length.Percent(100);
            textureQualityInput.RegisterValueChangedCallback(evt =>
            {
                _UpdateCostLabel();
            });
            optionsContainer.Add(textureQualityInput);


            texturePromptTextField.multiline = true;
            texturePromptTextField.style.width = Length.Percent(100);
            optionsContainer.Add(texturePromptTextField);

            var generateButtonContainer = new VisualElement();
            generateButtonContainer.style.flexDirection = FlexDirection.Row;
            generateButtonContainer.style.alignItems = Align.Center;
            generateButtonContainer.style.justifyContent = Justify.SpaceBetween;
            generateButtonContainer.style.width = Length.Percent(100);
            optionsContainer.Add(generateButtonContainer);

            var generateButton = new Button();
            generateButton.AddToClassList("button");
            generateButton.style.flexGrow = 1;
            generateButton.text = "Generate Texture";
            generateButton.clicked += () =>
            {
                EditorCoroutineUtility.StartCoroutineOwnerless(_GenerateTexture(valnevo, root));
            };
            generateButtonContainer.Add(generateButton);
            creditsIndicator = Components.CreditsIndicator();
            generateButtonContainer.Add(creditsIndicator);

            _UpdateCostLabel();
        }
    }

    /// <summary>
    /// Refreshes the credit indicator for the active tab. It returns early until the create tab has
    /// built nMeshesField and qualityInput; BuildUI builds that tab first because currentMeshTab
    /// starts as "create". The create and texture tabs ask the server, while the edit tab shows a
    /// fixed cost of 2.
    /// </summary>
    void _UpdateCostLabel()
    {
        if (nMeshesField == null || qualityInput == null) return;
        if (currentMeshTab == "create")
        {
            // Sends the same model name and lowercased quality that _GenerateMesh sends, so the
            // estimate matches the request the button would make; the three nulls pass no further
            // options.
            EditorCoroutineUtility.StartCoroutineOwnerless(
                MeshAPI.CalculateMeshCost(
                    state.CachedProjectId,
                    "step1x-3d",
                    qualityInput.value.ToLower(),
                    nMeshesField.value,
                    null,
                    null,
                    null,
                    (response) =>
                    {
                        Components.UpdateCreditsIndicator(creditsIndicator, response.cost);
                    }, (error) =>
                    {
                        Debug.LogError("Error calculating mesh cost: " + error);
                    }
                ));

        }
        else if (currentMeshTab == "texture")
        {
            // Only the selected texture quality changes between calls; the other arguments are
            // fixed. textureQualityInput exists here because the texture branch creates it before
            // asking for a cost.
            EditorCoroutineUtility.StartCoroutineOwnerless(
                MeshAPI.CalculateTextureCost(
                    state.CachedProjectId,
                    "",
                    textureQualityInput.value.ToLower(),
                    0,
                    (response) =>
                    {
                        Components.UpdateCreditsIndicator(creditsIndicator, response.cost);
                    }, (error) =>
                    {
                        Debug.LogError("Error calculating texture cost: " + error);
                    }
                ));
        }
        else if (currentMeshTab == "edit")
        {
            Components.UpdateCreditsIndicator(creditsIndicator, 2);
        }
    }

    /// <summary>
    /// Points the preview at either the textured model or the bare mesh, then calls the preview's
    /// OnEnable after the URL change. If the needed URL is missing, it logs an error and returns
    /// before isTextured or the button label change, so the old mode stays shown.
    /// </summary>
    void ToggleTextured(bool textured)
    {
        if (textured)
        {
            if (state.CachedTextureUrl != null && state.CachedTextureUrl.Length > 0)
            {
                preview.url = state.CachedTextureUrl;
            }
            else
            {
                Debug.LogError("No texture url found");
                return;
            }
        }
        else
        {
            if (state.CachedMeshUrl != null && state.CachedMeshUrl.Length > 0)
            {
                preview.url = state.CachedMeshUrl;
            }
            else
            {
                Debug.LogError("No mesh url found");
                return;
            }
        }
        isTextured = textured;
        toggleTexturedButton.text = "Textured: " + (isTextured ? "Yes" : "No");
        preview.OnEnable();
    }


    /// <summary>
    /// Loads the project's models into allMeshes and then rebuilds the options so the carousel
    /// lists them. The rebuild runs whatever tab is open, so that tab's controls are recreated with
    /// their default values; only the prompt field keeps its text.
    /// </summary>
    void _GetAllMeshes(Valnevo valnevo,
    VisualElement root
    )
    {
        EditorCoroutineUtility.StartCoroutineOwnerless(
            ProjectAPI.GetModelsFromProject(
                state.CachedProjectId,
                (response) =>
                {
                    allMeshes = response.models;
                    _BuildOptionsContainer(valnevo, root);
                }, (error) =>
                {
                    Debug.LogError("Error getting all meshes: " + error);
                }
            ));
    }

    /// <summary>
    /// Reloads the current model from the server, preferring the texture ID over the mesh ID. The
    /// texture response also carries the mesh, so either branch ends with the mesh info and URLs
    /// cached. With neither ID set, the progress bar shows a failure message. The results arrive
    /// later, in the callbacks.
    /// </summary>
    void ReloadModel(Valnevo valnevo,
    VisualElement root
    )
    {
        if (state.CachedTextureId != null && state.CachedTextureId.Length > 0)
        {
            EditorCoroutineUtility.StartCoroutineOwnerless(
            MeshAPI.GetTexture(
                state.CachedTextureId,
                (textureInfo) =>
                {
                    state.CachedTextureId = textureInfo.texture_id;
                    state.CachedTextureUrl = textureInfo.texture_url;
                    state.CachedMeshId = textureInfo.mesh_info.id;
                    state.CachedMeshUrl = textureInfo.mesh_info.mesh_url;
                    meshInfo = textureInfo.mesh_info;
                    // The image is taken from the mesh only when none is cached, so an image
                    // already chosen is kept. The options are rebuilt only in that case, so the
                    // create and texture tabs pick up the source image.
                    if (state.CachedImageId == null)
                    {
                        state.CachedImageId = textureInfo.mesh_info.image_id;
                        state.CachedImageUrl = textureInfo.mesh_info.source_image_url;
                        _BuildOptionsContainer(valnevo, root);
                    }


                    // Switches the preview to the textured model; this also updates the toggle
                    // label and isTextured.
                    ToggleTextured(true);
                }, (error) =>
                {
                    Debug.LogError("Get texture info failed: " + error);
                }
            ));
        }
        else if (state.CachedMeshId != null && state.CachedMeshId.Length > 0)
        {
            EditorCoroutineUtility.StartCoroutineOwnerless(
                MeshAPI.GetMesh(
                    state.CachedMeshId,
                    (meshResponse) =>
                    {
                        meshInfo = meshResponse;
                        // Unlike the texture branch, this branch always overwrites the cached
                        // image with the mesh's source image and always rebuilds the options.
                        state.CachedImageId = meshResponse.image_id;
                        state.CachedImageUrl = meshResponse.source_image_url;
                        state.CachedMeshUrl = meshResponse.mesh_url;

                        _BuildOptionsContainer(valnevo, root);
                        ToggleTextured(false);
                    }, (error) =>
                    {
                        Debug.LogError("Get mesh info failed: " + error);
                    }
                ));
        }
        else
        {
            progressBar.SwitchToFailed("No model available. Please generate a model first.");
        }

    }


    /// <summary>
    /// Clears the root and builds the header, the preview area, the options, the bottom tabs and
    /// the export popup; detaching the root from its panel calls OnDisable to release the preview.
    /// The progress bar and preview must exist before ReloadModel runs, and the tab buttons before
    /// any tab is clicked.
    /// </summary>
    public void BuildUI(
        Valnevo valnevo,
    VisualElement root
    )
    {
        root.Clear();
        root.AddToClassList("page-root");
        root.RegisterCallback<DetachFromPanelEvent>(evt =>
        {
            OnDisable();
        });

        Components.Header(valnevo, "Create Model");

        if (state.CachedProjectId != null && state.CachedProjectId.Length > 0)
        {
            // After a successful rename the new name is stored and a fresh page is opened so the
            // header shows it.
            Components.ProjectHeader(valnevo, state.CachedProjectName, state.CachedProjectId, (newName) =>
            {
                EditorCoroutineUtility.StartCoroutineOwnerless(
                    ProjectAPI.RenameProject(
                        state.CachedProjectId,
                        newName,
                        (response) =>
                        {
                            state.CachedProjectName = newName;
                            valnevo.NavigateTo(new CreateModelPage());
                        },
                        (error) =>
                        {
                            Debug.LogError("Error renaming project.");
                        }
                    ));
            });
        }

        var previewContainer = new VisualElement();
        previewContainer.style.display = DisplayStyle.Flex;
        previewContainer.style.flexGrow = 1;
        previewContainer.style.flexShrink = 1;
        previewContainer.style.flexBasis = 0;
        root.Add(previewContainer);

        // Created before ReloadModel, whose no-model branch writes to it immediately.
        progressBar = new ProgressBar();
        progressBar.style.width = Length.Percent(100);
        progressBar.style.height = Length.Percent(100);
        previewContainer.Add(progressBar);


        // Created before ReloadModel because its callbacks set this preview's URL through
        // ToggleTextured.
        preview = new MeshPreview();

        ReloadModel(
            valnevo, root
        );

        preview.onGUIHandler = preview.OnGUI;

        preview.style.display = DisplayStyle.Flex;
        preview.style.flexGrow = 1;
        preview.style.flexShrink = 1;
        preview.style.flexBasis = 0;
        preview.OnEnable();

        // Every 10 ms, decides which element is shown. The preview shows only when it has a
        // non-empty URL, a loaded mesh and no pending jobs; otherwise the progress bar shows the
        // first pending job. The preview can be null after OnDisable, so it is checked here.
        root.schedule.Execute(() =>
        {
            if (preview != null && preview.url != null && preview.url.Length > 0 && preview.mesh != null && pendingJobs.Count == 0)
            {
                progressBar.style.display = DisplayStyle.None;
                preview.style.display = DisplayStyle.Flex;
                preview.MarkDirtyRepaint();
                return;
            }
            progressBar.style.display = DisplayStyle.Flex;
            if (pendingJobs.Count > 0)
            {
                progressBar.SetJobUpdate(pendingJobs[0]);
            }
            if (preview != null)
            {
                preview.style.display = DisplayStyle.None;
            }
        }).Every(10);


        previewContainer.Add(preview);

        optionsContainer.style.flexDirection = FlexDirection.Column;
        optionsContainer.style.alignItems = Align.Stretch;
        optionsContainer.style.justifyContent = Justify.FlexEnd;
        optionsContainer.style.flexGrow = 1;
        optionsContainer.style.flexShrink = 1;
        optionsContainer.style.flexBasis = 0;
        root.Add(optionsContainer);
        // This runs before the tab buttons exist, which is fine because building the options does
        // not touch them.
        _BuildOptionsContainer(valnevo, root);

        var bottomNavTabs = new VisualElement();
        bottomNavTabs.AddToClassList("bottom-nav-tabs");
        root.Add(bottomNavTabs);

        createTab = new Button();
        createTab.AddToClassList("bottom-nav-tab");
        // Starts selected to match the initial value of currentMeshTab.
        createTab.AddToClassList("nav-tab-selected");
        createTab.text = "Create";
        createTab.clicked += () =>
        {
            _SetTab("create", valnevo, root);
        };
        bottomNavTabs.Add(createTab);

        editTab = new Button();
        editTab.AddToClassList("bottom-nav-tab");
        editTab.text = "Edit";
        editTab.clicked += () =>
        {
            _SetTab("edit", valnevo, root);
        };
        bottomNavTabs.Add(editTab);

        textureTab = new Button();
        textureTab.AddToClassList("bottom-nav-tab");
        textureTab.text = "Texture";
        textureTab.clicked += () =>
        {
            _SetTab("texture", valnevo, root);
        };
        bottomNavTabs.Add(textureTab);

        toggleTexturedButton.AddToClassList("button");
        toggleTexturedButton.style.marginLeft = Length.Auto();
        toggleTexturedButton.text = "Textured: " + (isTextured ? "Yes" : "No");
        toggleTexturedButton.clicked += () =>
        {

            ToggleTextured(!isTextured);

        };
        bottomNavTabs.Add(toggleTexturedButton);


        var popupContent = new VisualElement();
        popupContent.style.width = Length.Percent(70);
        popupContent.style.height = Length.Percent(70);
        popupContent.style.flexDirection = FlexDirection.Column;
        popupContent.style.alignItems = Align.Stretch;
        exportPopup = new PopupOverlay("Export", popupContent, () =>
        {

        });
        root.Add(exportPopup);

        var exportGLB = new Button();
        exportGLB.AddToClassList("button");
        exportGLB.text = "Export GLB";
        // Exports by texture ID when one is cached, otherwise by mesh ID, so a textured model
        // exports with its texture; the other export buttons follow the same rule.
        exportGLB.clicked += () =>
        {
            string id = state.CachedMeshId;
            if (state.CachedTextureId != null)
            {
                id = state.CachedTextureId;
            }
            EditorCoroutineUtility.StartCoroutineOwnerless(_ExportAsset(id, "glb"));
        };
        popupContent.Add(exportGLB);

        var exportFBX = new Button();
        exportFBX.AddToClassList("button");
        exportFBX.text = "Export FBX";
        exportFBX.clicked += () =>
        {
            string id = state.CachedMeshId;
            if (state.CachedTextureId != null)
            {
                id = state.CachedTextureId;
            }
            EditorCoroutineUtility.StartCoroutineOwnerless(_ExportAsset(id, "fbx"));
        };
        popupContent.Add(exportFBX);

        var exportOBJ = new Button();
        exportOBJ.AddToClassList("button");
        exportOBJ.text = "Export OBJ";
        exportOBJ.clicked += () =>
        {
            string id = state.CachedMeshId;
            if (state.CachedTextureId != null)
            {
                id = state.CachedTextureId;
            }
            EditorCoroutineUtility.StartCoroutineOwnerless(_ExportAsset(id, "obj"));
        };
        popupContent.Add(exportOBJ);

        var exportBlend = new Button();
        exportBlend.AddToClassList("button");
        exportBlend.text = "Export Blender File";
        exportBlend.clicked += () =>
        {
            string id = state.CachedMeshId;
            if (state.CachedTextureId != null)
            {
                id = state.CachedTextureId;
            }
            EditorCoroutineUtility.StartCoroutineOwnerless(_ExportAsset(id, "blend"));
        };
        popupContent.Add(exportBlend);

        var exportButton = new Button();
        exportButton.AddToClassList("button");
        exportButton.text = "Export";
        exportButton.clicked += () =>
        {
            // The popup is hidden again by _ExportAsset once the download has finished.
            exportPopup.Show();
        };
        bottomNavTabs.Add(exportButton);


        // Fetched last; its callback rebuilds the options so the carousel fills in.
        _GetAllMeshes(valnevo, root);
    }

    /// <summary>
    /// Downloads the asset in the given format, with a flag that says whether a texture is cached.
    /// It moves the file into Assets/Generated Assets under a new name, imports it and, if it loads
    /// as a GameObject, instantiates it in the open scene. The popup is hidden after the download
    /// coroutine ends, whether it succeeded or failed.
    /// </summary>
    IEnumerator _ExportAsset(string assetId, string fileFormat)
    {
        yield return MeshAPI.DownloadAsset(
            assetId,
            fileFormat,
            state.CachedTextureId != null,
            (tempPath) =>
            {
                var fileName = Path.GetFileName(tempPath);
                var projectName = state.CachedProjectName.Replace(" ", "_");
                // Spaces become underscores and the name is cut to 12 characters, then a random
                // number from 0 to 99 and the text after the temp file's first dot are added. For
                // example, "My Cool Project" with "x.glb" gives "My_Cool_Proj42.glb".
                var newFileName = projectName.Substring(0, Mathf.Min(12, projectName.Length)) + Random.Range(0, 100).ToString() + "." + fileName.Split('.')[1];
                var importPath = Path.Combine("Assets/Generated Assets", newFileName);
                // A clash with an existing name replaces that file.
                if (File.Exists(importPath))
                {
                    File.Delete(importPath);
                }
                File.Move(tempPath, importPath);
                AssetDatabase.ImportAsset(importPath);
                var asset = AssetDatabase.LoadAssetAtPath<GameObject>(importPath);
                if (asset != null)
                {
                    Object.Instantiate(asset);
                }
            },
            (error) =>
            {
                Debug.LogError("Download asset failed: " + error);
            }
        );
        exportPopup.Hide();
    }

    /// <summary>
    /// Releases the preview and drops the reference, which the timer in BuildUI checks before it
    /// touches the preview.
    /// </summary>
    public void OnDisable()
    {
        if (preview != null)
        {
            preview.OnDisable();
            preview = null;
        }
    }

    /// <summary>
    /// Clears the preview so the timer shows the progress bar, then asks the server for
    /// nMeshesField.value meshes from the cached image at the chosen quality. The first callback
    /// handles the queued mesh IDs, the second a finished mesh and the third a failure.
    /// </summary>
    IEnumerator _GenerateMesh(Valnevo valnevo,
    VisualElement root
    )
    {
        if (preview != null)
        {
            preview.mesh = null;
            preview.url = null;
        }

        yield return MeshAPI.GenerateMesh(
            state.CachedProjectId,
            state.CachedImageId,
            "step1x-3d",
            nMeshesField.value,
            qualityInput.value.ToLower(),
            (meshResponse) =>
            {
                // Only the first mesh ID is tracked, even when several meshes were requested. The
                // new mesh has no texture yet, so the old one is no longer the model's.
                state.CachedMeshId = meshResponse.mesh_ids[0];
                state.CachedTextureId = null;
                state.CachedTextureUrl = null;
                EditorCoroutineUtility.StartCoroutineOwnerless(checkForPendingJobs(valnevo, root));
                // Removes any old job from the bar and puts it into loading mode until pending
                // jobs come back.
                progressBar.SetJobUpdate(null);
                progressBar.SwitchToLoading();
            },
            (meshResponse) =>
            {
                meshInfo = meshResponse;
                state.CachedMeshId = meshResponse.id;
                state.CachedMeshUrl = meshResponse.mesh_url;
                // Reloads the model, refreshes the model list and checks the jobs again, so
                // pendingJobs shrinks and the timer can show the preview once no jobs remain.
                ReloadModel(valnevo, root);
                _GetAllMeshes(valnevo, root);
                EditorCoroutineUtility.StartCoroutineOwnerless(checkForPendingJobs(valnevo, root));
            },
            (error) =>
            {
                Debug.LogError("Error: " + error);
                progressBar.SwitchToFailed("Failed to generate mesh");
            }
        );
    }

    /// <summary>
    /// Asks the server to rebuild the cached mesh with the edit tab's settings. The resolution
    /// slider index is turned back into a level by adding one, so index 2 becomes level 3.
    /// </summary>
    IEnumerator _RegenerateMesh(Valnevo valnevo,
    VisualElement root
    )
    {
        if (preview != null)
        {
            preview.mesh = null;
            preview.url = null;
        }
        yield return MeshAPI.RegenerateMesh(
            state.CachedProjectId,
            state.CachedMeshId,
            faceCountSlider.value,
            meshQualitySlider.value + 1,
            thicknessSlider.value,
            (meshResponse) =>
            {
                // The new mesh replaces the cached one, so later edits work on the regenerated
                // mesh. It has no texture yet.
                state.CachedMeshId = meshResponse.mesh_ids[0];
                state.CachedTextureId = null;
                state.CachedTextureUrl = null;
                EditorCoroutineUtility.StartCoroutineOwnerless(checkForPendingJobs(valnevo, root));
            },
            (meshResponse) =>
            {
                meshInfo = meshResponse;
                state.CachedMeshId = meshResponse.id;
                state.CachedMeshUrl = meshResponse.mesh_url;
                // ToggleTextured(false) then reads the same URL from the state, switches the
                // toggle to untextured and calls the preview's OnEnable; the rebuild before it
                // gives the edit tab the new mesh's ranges.
                preview.url = meshResponse.mesh_url;
                _BuildOptionsContainer(valnevo, root);
                ToggleTextured(false);
                EditorCoroutineUtility.StartCoroutineOwnerless(checkForPendingJobs(valnevo, root));
            },
            (error) =>
            {
                Debug.LogError("Error: " + error);
                progressBar.SwitchToFailed("Failed to regenerate mesh");
            }
        );
    }

    /// <summary>
    /// Textures the cached mesh using the cached image, the optional prompt and the lowercased
    /// quality. The first callback stores the first queued texture ID. The second stores the
    /// finished texture's ID and URL, so ReloadModel takes its texture branch and shows the
    /// textured preview.
    /// </summary>
    IEnumerator _GenerateTexture(Valnevo valnevo,
    VisualElement root
    )
    {
        if (preview != null)
        {
            preview.mesh = null;
            preview.url = null;
        }
        yield return MeshAPI.CreateTexture(
            state.CachedProjectId,
            state.CachedImageId,
            state.CachedMeshId,
            texturePromptTextField.value,
            textureQualityInput.value.ToLower(),
            0,
            (texture) =>
            {
                // Only the first texture ID is kept, so the model that ReloadModel loads comes
                // from that texture.
                state.CachedTextureId = texture.texture_ids[0];
                EditorCoroutineUtility.StartCoroutineOwnerless(checkForPendingJobs(valnevo, root));
            },
            (texture) =>
            {
                state.CachedTextureId = texture.texture_id;
                state.CachedTextureUrl = texture.texture_url;
                ReloadModel(valnevo, root);
                _GetAllMeshes(valnevo, root);
                EditorCoroutineUtility.StartCoroutineOwnerless(checkForPendingJobs(valnevo, root));
            },
            (error) =>
            {
                Debug.LogError("Error: " + error);
                progressBar.SwitchToFailed("Failed to generate texture");
            }
        );
    }
}
