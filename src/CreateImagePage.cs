/*
 * Drives an editor page for uploading, generating and editing images through remote calls, and
 * keeps the current image and project in the shared state object. BuildUI lays out a progress bar,
 * the main image, an upload button, an edit history and a collapsible options panel. It then
 * starts coroutines that look up pending jobs, fetch the project's image history and price the
 * chosen settings. Each server reply writes ids and URLs into state and then redraws the views
 * that depend on them by calling _LoadImage, _LoadImageOptions or _LoadImageEdits again, so those
 * methods are written to be rerun. The page is in edit mode only once both an image id and a
 * project id are cached.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.EditorCoroutines.Editor;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

/// <summary>
/// Every method reads state without a null check, so it must be assigned before BuildUI runs.
/// </summary>
public class CreateImagePage : IValnevoPage
{
    private Image currentImage = new Image();
    private Button uploadImageButton = new Button();
    /// <summary>
    /// Holds the handler now attached to uploadImageButton, so _LoadImage can detach it before
    /// attaching a new one.
    /// </summary>
    private System.Action uploadImageClicked;
    /// <summary>
    /// Raw bytes of the last file chosen for the main image; the upload itself sends the decoded
    /// texture shown in currentImage instead.
    /// </summary>
    private byte[] _uploadedBytes;
    private string _uploadedMime = "image/png";
    private Button imageOptionsHeader = new Button();
    private VisualElement imageOptionsContainer = new VisualElement();
    private ScrollView imageEditsContainer = new ScrollView();
    private VisualElement creditsIndicator;
    private bool imageOptionsExpanded = false;
    private ProgressBar progressBar = new ProgressBar();
    /// <summary>
    /// Stays null until the project's image history arrives; _LoadImageEdits treats null as still
    /// loading, and the local chat appends skip it.
    /// </summary>
    private WSImageEditsResponse imageEditsResponse = null;
    /// <summary>
    /// Maps each dropdown label to the key sent to the API, for example "Imagen 4" to "imagen4";
    /// _UpdateCostLabel, GenerateImage and EditImage index it with the selected label, so every
    /// model choice needs an entry here.
    /// </summary>
    private Dictionary<string, string> imageModelMapping = new Dictionary<string, string> { { "GPT 4o", "gpt4o" }, { "Imagen 4", "imagen4" }, { "Flux Kontext", "fluxkontext" } };
    /// <summary>
    /// Choices for the model dropdown; _LoadImageOptions removes "Imagen 4" from this list in edit
    /// mode.
    /// </summary>
    private List<string> imageModels = new List<string> { "GPT 4o", "Imagen 4", "Flux Kontext" };
    private List<string> imageQualities = new List<string> { "Low", "Medium", "High" };
    /// <summary>
    /// Its image also acts as a flag: a non-null image means a style image is chosen, which
    /// GenerateImage uploads first and _UpdateCostLabel includes in the price.
    /// </summary>
    private Image styleImagePreview = new Image();
    /// <summary>
    /// MIME type sent with the style image upload; nothing in this class changes it.
    /// </summary>
    private string _styleImageMime = "image/png";
    // Image options
    private DropdownField imageModelInput;
    private DropdownField imageQualityInput;
    private TextField promptTextField;
    /// <summary>
    /// Job updates for the current image; only the first entry drives the progress bar, and a
    /// non-empty list hides the main image.
    /// </summary>
    private List<JobUpdate> pendingJobs = new List<JobUpdate>();
    public ValnevoState state { get; set; }

    /// <summary>
    /// Replaces pendingJobs with the server's pending updates for the cached image, or with an
    /// empty list when there is no image or the lookup fails. Every path then redraws through
    /// _LoadImage, so the progress bar and image visibility match the new list.
    /// </summary>
    private IEnumerator checkForPendingJobs(Valnevo valnevo, VisualElement root)
    {
        if (state.CachedImageId != null)
        {
            // check if the image is being generated
            yield return JobAPI.GetPendingJobsForImage(state.CachedImageId, (response) =>
            {
                pendingJobs = response.updates;
                progressBar.SetJobUpdate(pendingJobs.Count > 0 ? pendingJobs[0] : null);
                _LoadImage(valnevo, root);
            },
            (error) =>
            {
                // unable to find job updates. 
                Debug.LogError("Error getting pending jobs for image: " + error);
                // Clearing the list on failure hides the progress bar instead of leaving an
                // earlier job's progress on screen.
                pendingJobs = new List<JobUpdate>();
                progressBar.SetJobUpdate(null);
                _LoadImage(valnevo, root);
            }, "pending");
        }
        else
        {
            pendingJobs = new List<JobUpdate>();
            progressBar.SetJobUpdate(null);
            _LoadImage(valnevo, root);
        }
    }

    /// <summary>
    /// Resolves which image to show and rewires the upload button to match. A cached URL is used
    /// directly. With only a cached id, it requests the URL, stores it and calls itself again; this
    /// call carries on with no URL, so it shows the upload state and the placeholder image until
    /// the second call arrives.
    /// </summary>
    private void _LoadImage(Valnevo valnevo, VisualElement root)
    {
        string imgUrl = null;
        if (state.CachedImageUrl != null)
        {
            imgUrl = state.CachedImageUrl;
        }
        else if (state.CachedImageId != null)
        {
            EditorCoroutineUtility.StartCoroutineOwnerless(ImageAPI.GetImage(state.CachedImageId, (response) =>
            {
                state.CachedImageUrl = response.url;
                imgUrl = response.url;
                _LoadImage(valnevo, root);
            },
            (error) =>
            {
                Debug.LogError("Error loading image.");
            }));
        }

        // _LoadImage runs many times, so the previous handler is detached first; otherwise each
        // call would add one more handler and a single click would fire them all.
        if (uploadImageClicked != null)
        {
            uploadImageButton.clicked -= uploadImageClicked;
        }

        if (imgUrl == null) // no image uploaded
        {
            uploadImageButton.text = "Upload Image";
            uploadImageClicked = () =>
            {
                // An empty path means the file panel was cancelled, so nothing happens.
                string path = EditorUtility.OpenFilePanel("Select Image", "", "png,jpg,jpeg");
                if (!string.IsNullOrEmpty(path))
                {
                    // check if over limit of 7.5 MB
                    FileInfo fileInfo = new FileInfo(path);
                    long fileSize = fileInfo.Length;
                    // Sizes of 7,500,000 bytes or more are refused, so a 7,499,999-byte file
                    // passes and a 7,500,000-byte one is rejected.
                    if (fileSize >= 7500000)
                    {
                        Debug.LogError("File is larger than 7.5MB. Please select a smaller image.");
                        return;
                    }
                    string ext = Path.GetExtension(path).ToLowerInvariant();
                    _uploadedBytes = File.ReadAllBytes(path);
                    // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                    // decoded image.
                    Texture2D tex = new Texture2D(2, 2);
                    tex.LoadImage(_uploadedBytes);
                    currentImage.image = tex;
                    // The upload reads the texture now shown in currentImage, so this must come
                    // after the assignment above.
                    EditorCoroutineUtility.StartCoroutineOwnerless(UploadImage(valnevo, root));
                }
            };
        }
        else // existing image being edited
        {
            // With an image present, the button starts over instead: it drops the edit history,
            // clears the cached state and navigates to a fresh page.
            uploadImageButton.text = "New Project";
            uploadImageClicked = () =>
            {
                imageEditsResponse = null;
                state.ClearCache();
                valnevo.NavigateTo(new CreateImagePage());
            };
        }
        uploadImageButton.clicked += uploadImageClicked;

        // The placeholder is used only for display; imgUrl is not written back to state, so the
        // upload branch chosen above still holds.
        if (imgUrl == null)
        {
            imgUrl = "https://upload.wikimedia.org/wikipedia/commons/thumb/a/ac/No_image_available.svg/2048px-No_image_available.svg.png";
        }

        // While a job is pending, the bar is shown and the image hidden at once, before the
        // texture finishes loading.
        if (pendingJobs.Count > 0)
        {
            progressBar.SetJobUpdate(pendingJobs[0]);
            progressBar.style.display = DisplayStyle.Flex;
            currentImage.style.display = DisplayStyle.None;
        }
        else
        {
            progressBar.SetJobUpdate(null);
        }
        EditorCoroutineUtility.StartCoroutineOwnerless(Utils.LoadImage(imgUrl, (tex) =>
        {
            currentImage.image = tex;
            // Visibility is worked out again from pendingJobs when the texture arrives, since the
            // list may have changed during the download.
            progressBar.style.display = pendingJobs.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            currentImage.style.display = pendingJobs.Count > 0 ? DisplayStyle.None : DisplayStyle.Flex;
        },
        (error) =>
        {
            Debug.LogError("Error loading image.");
        }));
    }

    /// <summary>
    /// Rebuilds the chat-style edit history from imageEditsResponse. The container is cleared
    /// first, so calling it again after each reply replaces the rows rather than duplicating them.
    /// </summary>
    private void _LoadImageEdits(Valnevo valnevo, VisualElement root)
    {
        imageEditsContainer.Clear();
        imageEditsContainer.style.flexDirection = FlexDirection.Column;
        imageEditsContainer.style.flexGrow = 1;
        imageEditsContainer.style.flexShrink = 1;
        imageEditsContainer.style.flexBasis = 0;
        if (imageEditsResponse == null)
        {
            // Ignore because page is still loading
            return;
        }
        // Add chat history for image editing
        foreach (var chat in imageEditsResponse.chats)
        {
            Button parentChatImageButton = new Button();
            parentChatImageButton.AddToClassList("chat-image-button");
            // Clicking a thumbnail makes that image current by caching its id and URL and
            // redrawing; a later edit then starts from that image.
            parentChatImageButton.clicked += () =>
            {
                state.CachedImageId = chat.parent_image_id;
                state.CachedImageUrl = chat.parent_image_url;
                _LoadImage(valnevo, root);
            };
            parentChatImageButton.style.width = 64;
            parentChatImageButton.style.height = 64;
            // The absolute position and negative offsets place the 64-pixel thumbnail outside the
            // top-left corner of the prompt bubble, out of its normal flow.
            parentChatImageButton.style.position = Position.Absolute;
            parentChatImageButton.style.top = -32;
            parentChatImageButton.style.left = -46;
            parentChatImageButton.AddToClassList("chat-image");
            parentChatImageButton.AddToClassList("chat-image--user");
            Image parentChatImage = new Image();
            EditorCoroutineUtility.StartCoroutineOwnerless(Utils.LoadImage(chat.parent_image_url, (tex) =>
            {
                parentChatImage.image = tex;
            },
            (error) =>
            {
                Debug.LogError("Error loading image.");
                parentChatImage.image = null;
            }));
            parentChatImageButton.Add(parentChatImage);

            VisualElement userRow = new VisualElement();
            userRow.AddToClassList("chat-row");
            userRow.AddToClassList("user-chat");

            VisualElement userChatContainer = new VisualElement();
            userChatContainer.AddToClassList("chat-element");
            userRow.Add(userChatContainer);

            Label userPrompt = new Label(chat.prompt);
            userPrompt.AddToClassList("chat-prompt");
            userPrompt.AddToClassList("chat-prompt--user");
            userPrompt.style.whiteSpace = WhiteSpace.Normal;
            userPrompt.style.fontSize = 12;
            userPrompt.style.marginLeft = 8;
            userPrompt.style.marginRight = 8;
            userPrompt.style.marginTop = 8;
            userPrompt.style.marginBottom = 8;
            userChatContainer.Add(userPrompt);

            // Without a parent image, the thumbnail is left out and the top margin kept for it is
            // removed.
            if (!string.IsNullOrEmpty(chat.parent_image_url))
            {
                userChatContainer.Add(parentChatImageButton);
            }
            else
            {
                userChatContainer.style.marginTop = 0;
            }

            imageEditsContainer.Add(userRow);

            // Generated Image
            Button systemChatImageButton = new Button();
            systemChatImageButton.AddToClassList("chat-image-button");
            systemChatImageButton.clicked += () =>
            {
                state.CachedImageId = chat.image_id;
                state.CachedImageUrl = chat.image_url;
                _LoadImage(valnevo, root);
            };

            // The result image gets a 128-pixel thumbnail, twice the parent's size, in its own
            // row.
            systemChatImageButton.style.width = 128;
            systemChatImageButton.style.height = 128;
            systemChatImageButton.AddToClassList("chat-image");
            systemChatImageButton.AddToClassList("chat-image--system");
            Image generatedImage = new Image();
            EditorCoroutineUtility.StartCoroutineOwnerless(Utils.LoadImage(chat.image_url, (tex) =>
            {
                generatedImage.image = tex;
            },
            (error) =>
            {
                Debug.LogError("Error loading image.");
            }));
            systemChatImageButton.Add(generatedImage);
            VisualElement systemRow = new VisualElement();
            systemRow.AddToClassList("chat-element");
            systemRow.AddToClassList("system-chat");
            systemRow.Add(systemChatImageButton);
            imageEditsContainer.Add(systemRow);
        }
    }

    /// <summary>
    /// Rebuilds the options panel from scratch: the prompt, a style image picker when creating, the
    /// model and quality dropdowns, and a Create or Edit button with a credits indicator. It runs
    /// again after uploads, generations and edits so the parts that depend on the mode follow the
    /// state. imageModelInput and imageQualityInput must already exist, which BuildUI ensures by
    /// creating them first.
    /// </summary>
    private void _LoadImageOptions(Valnevo valnevo, VisualElement root)
    {
        imageOptionsContainer.Clear();
        // A new prompt field is made on each rebuild, so any text typed before is dropped.
        promptTextField = new TextField("Prompt");
        promptTextField.multiline = true;
        promptTextField.style.width = Length.Percent(100);
        imageOptionsContainer.Add(promptTextField);

        // Style image preview
        if (!isEditingImage())
        {
            VisualElement styleImagePreviewContainer = new VisualElement();
            styleImagePreviewContainer.style.flexDirection = FlexDirection.Row;
            styleImagePreviewContainer.style.alignItems = Align.Center;

            Label styleImagePreviewLabel = new Label("Style Image:");
            styleImagePreviewLabel.style.marginRight = 8;
            styleImagePreviewContainer.Add(styleImagePreviewLabel);

            styleImagePreview.style.width = 64;
            styleImagePreview.style.height = 64;
            styleImagePreview.style.marginRight = 8;
            styleImagePreviewContainer.Add(styleImagePreview);

            Button styleImagePreviewUploadButton = new Button();
            styleImagePreviewUploadButton.text = "Upload";
            styleImagePreviewUploadButton.clicked += () =>
            {
                string path = EditorUtility.OpenFilePanel("Select Style Image", "", "png,jpg,jpeg");
                if (!string.IsNullOrEmpty(path))
                {
                    // check if over limit of 7.5 MB
                    FileInfo fileInfo = new FileInfo(path);
                    long fileSize = fileInfo.Length;
                    if (fileSize >= 7500000)
                    {
                        Debug.LogError("File is larger than 7.5MB. Please select a smaller image.");
                        return;
                    }
                    byte[] uploadedBytes = File.ReadAllBytes(path);
                    Texture2D texture = new Texture2D(2, 2);
                    // The preview changes only when decoding succeeds, but the cost is
                    // recalculated either way.
                    if (texture.LoadImage(uploadedBytes))
                    {
                        styleImagePreview.image = texture;
                    }
                    _UpdateCostLabel();
                }
            };
            styleImagePreviewContainer.Add(styleImagePreviewUploadButton);
            imageOptionsContainer.Add(styleImagePreviewContainer);
        }
        // Image Model settings
        if (isEditingImage())
        {
            // In edit mode this narrows the list the dropdown was built from; if the selected
            // model was removed, the first remaining one is selected.
            imageModels.Remove("Imagen 4"); // Imagen 4 doesn't support editing yet
            if (!imageModels.Contains(imageModelInput.value)) imageModelInput.value = imageModels[0];
        }
        imageModelInput.style.width = Length.Percent(100);
        imageModelInput.RegisterValueChangedCallback((evt) =>
        {
            _UpdateCostLabel();
        });
        imageOptionsContainer.Add(imageModelInput);
        // Quality
        imageQualityInput.style.width = Length.Percent(100);
        imageQualityInput.RegisterValueChangedCallback((evt) =>
        {
            _UpdateCostLabel();
        });
        imageOptionsContainer.Add(imageQualityInput);
        // Save location
        string basePath = "Assets/Generated Assets";
        // Creates the output folder, relative to the editor's working directory, if it is missing.
        if (!Directory.Exists(basePath))
        {
            Directory.CreateDirectory(basePath);
        }

        VisualElement accordionBottom = new VisualElement();
        accordionBottom.style.flexDirection = FlexDirection.Row;
        accordionBottom.style.alignItems = Align.Center;
        imageOptionsContainer.Add(accordionBottom);

        Button createButton = new Button();
        createButton.AddToClassList("create-button");
        createButton.text = isEditingImage() ? "Edit" : "Create";
        createButton.style.flexGrow = 1;
        createButton.style.flexBasis = 0;
        // The mode is checked at click time, so the button follows the state even if it changed
        // after this panel was built.
        createButton.clicked += () =>
        {
            if (isEditingImage())
            {
                EditorCoroutineUtility.StartCoroutineOwnerless(EditImage(valnevo, root));
                return;
            }
            EditorCoroutineUtility.StartCoroutineOwnerless(GenerateImage(valnevo, root));
        };
        accordionBottom.Add(createButton);
        // Credits indicator
        creditsIndicator = Components.CreditsIndicator();
        accordionBottom.Add(creditsIndicator);
        _UpdateCostLabel();
    }

    /// <summary>
    /// Opens or closes the panel, keeping its display style and the header arrow in step; the panel
    /// starts closed.
    /// </summary>
    private void _ToggleImageOptions()
    {
        imageOptionsExpanded = !imageOptionsExpanded;
        imageOptionsContainer.style.display = imageOptionsExpanded ? DisplayStyle.Flex : DisplayStyle.None;
        imageOptionsHeader.text = imageOptionsExpanded ? "▼ Image Options" : "▶ Image Options";
    }

    /// <summary>
    /// Asks the server to price the chosen model key, the quality and whether a style image is set,
    /// then shows the result in the credits indicator. It returns early until both dropdowns exist,
    /// and because the request is asynchronous the label changes only when the reply arrives.
    /// </summary>
    private void _UpdateCostLabel()
    {
        if (imageModelInput == null || imageQualityInput == null)
        {
            return;
        }

        EditorCoroutineUtility.StartCoroutineOwnerless(ImageAPI.CalculateImageCost(
            imageModelMapping[imageModelInput.value],
            imageQualityInput.value,
            styleImagePreview.image != null,
            (cost) =>
            {
                Components.UpdateCreditsIndicator(creditsIndicator, cost);
            },
            (error) =>
            {
                Debug.LogError("Error calculating image cost.");
            }));
    }

    /// <summary>
    /// Edit mode needs both a cached image id and a cached project id; if either is null, the page
    /// is in create mode.
    /// </summary>
    private bool isEditingImage()
    {
        return !(state.CachedImageId == null || state.CachedProjectId == null);
    }

    /// <summary>
    /// Lays out the page from top to bottom and starts the background loads. The dropdowns are
    /// created before _LoadImageOptions reads them, and _LoadImage runs here once and again when
    /// the pending-job lookup finishes.
    /// </summary>
    public void BuildUI(Valnevo valnevo, VisualElement root)
    {
        EditorCoroutineUtility.StartCoroutineOwnerless(checkForPendingJobs(valnevo, root));
        // Initialize image model settings
        imageQualityInput = new DropdownField("Image Quality", imageQualities, 0);
        imageModelInput = new DropdownField("Image Model", imageModels, 0);

        root.AddToClassList("page-root");
        Components.Header(valnevo, "Create Image");
        // The project header with renaming appears only when a non-empty project id is cached.
        if (state.CachedProjectId != null && state.CachedProjectId.Length > 0)
        {
            Components.ProjectHeader(valnevo, state.CachedProjectName, state.CachedProjectId, (newName) =>
            {
                // Rename project
                EditorCoroutineUtility.StartCoroutineOwnerless(ProjectAPI.RenameProject(state.CachedProjectId, newName, (response) =>
                {
                    state.CachedProjectName = newName;
                    // After a successful rename, the page is rebuilt by navigating to a new
                    // instance, which reads the new name from state.
                    valnevo.NavigateTo(new CreateImagePage());

                }, (error) =>
                {
                    Debug.LogError("Error renaming project.");
                }));
            });
        }

        progressBar.style.width = Length.Percent(100);
        progressBar.style.marginBottom = 8;
        progressBar.style.marginLeft = 8;
        progressBar.style.marginRight = 8;
        root.Add(progressBar);
        // Image display
        currentImage.AddToClassList("centered-image");
        currentImage.style.height = Length.Percent(35);
        currentImage.style.width = Length.Percent(100);
        root.Add(currentImage);
        _LoadImage(valnevo, root);
        // Upload button

        uploadImageButton.AddToClassList("button");
        root.Add(uploadImageButton);

        imageEditsContainer.style.width = Length.Percent(100);
        imageEditsContainer.style.flexGrow = 1;
        imageEditsContainer.style.flexShrink = 1;
        imageEditsContainer.style.flexBasis = 0;
        root.Add(imageEditsContainer);
        // Until this reply arrives, imageEditsResponse stays null and the history area stays
        // empty.
        EditorCoroutineUtility.StartCoroutineOwnerless(ImageAPI.GetImagesFromProject(state.CachedProjectId, (response) =>
        {
            imageEditsResponse = response;
            _LoadImageEdits(valnevo, root);
        },
        (error) =>
        {
            Debug.LogError("Error getting images from project.");
        }));

        // Image options header
        VisualElement accordionBottomNest = new VisualElement();
        accordionBottomNest.AddToClassList("bottom-accordion");
        root.Add(accordionBottomNest);
        imageOptionsHeader.AddToClassList("button");
        imageOptionsHeader.text = "▶ Image Options";
        imageOptionsHeader.clicked += () => _ToggleImageOptions();
        accordionBottomNest.Add(imageOptionsHeader);

        imageOptionsContainer.style.display = DisplayStyle.None;
        accordionBottomNest.Add(imageOptionsContainer);
        _LoadImageOptions(valnevo, root);

        // With no cached image, the options panel starts open so a first image can be created at
        // once.
        if (state.CachedImageId == null)
        {
            _ToggleImageOptions();
        }
        _UpdateCostLabel();
    }

    /// <summary>
    /// Sends the texture shown in currentImage, cast to Texture2D, with the stored MIME type. On
    /// success the new image becomes current, its project is cached, and the image, options and
    /// history are all redrawn. Redrawing the options turns the Create button into Edit because
    /// both ids are now set.
    /// </summary>
    private IEnumerator UploadImage(Valnevo valnevo, VisualElement root)
    {
        yield return ImageAPI.UploadImage(currentImage.image as Texture2D, _uploadedMime, (response) =>
            {
                state.CachedImageId = response.id;
                state.CachedImageUrl = response.url;
                state.CachedProjectId = response.project_id;
                state.CachedProjectName = response.project_name;
                _LoadImage(valnevo, root);
                _LoadImageOptions(valnevo, root);
                EditorCoroutineUtility.StartCoroutineOwnerless(ImageAPI.GetImagesFromProject(state.CachedProjectId, (e) =>
                {
                    imageEditsResponse = e;
                    _LoadImageEdits(valnevo, root);
                },
                (error) =>
                {
                    Debug.LogError("Error getting images from project.");
                }));
            },
            (error) =>
            {
                Debug.LogError("Error uploading image.");
            });
    }

    /// <summary>
    /// Creates an image from the prompt. A chosen style image is uploaded first and its presigned
    /// URL passed along; if that upload gives no URL, the progress bar shows the failure and
    /// nothing is generated.
    /// </summary>
    private IEnumerator GenerateImage(Valnevo valnevo, VisualElement root)
    {
        string styleImageStorageUrl = null;
        if (styleImagePreview.image != null)
        {
            yield return ImageAPI.UploadToS3(styleImagePreview.image as Texture2D, _styleImageMime, (response) =>
                {
                    styleImageStorageUrl = response.presigned_url;
                },
                (error) =>
                {
                    Debug.LogError("Error uploading style image.");
                });
            if (styleImageStorageUrl == null)
            {
                progressBar.SwitchToFailed("Failed to upload style image");
                yield break;
            }    
        }

        // A local placeholder job makes the progress bar appear at once. Its expected time is
        // 10,000,000,000 ticks of 100 ns ahead, which is 1,000 seconds, about 16.7 minutes. The
        // next pending-job lookup replaces the whole list.
        pendingJobs.Add(new JobUpdate
        {
            job_id = null,
            status = "pending",
            message = "Generating image...",
            expected_at = new System.DateTime(System.DateTime.Now.Ticks + 10000000000L)
        });
        progressBar.SetJobUpdate(pendingJobs[0]);
        // Redrawing now hides the main image behind the progress bar, because pendingJobs is no
        // longer empty.
        _LoadImage(valnevo, root);
        // The request takes two success callbacks. The first reply carries only an image id and a
        // project id, so a chat entry with no URL is appended locally. The second carries a full
        // image record, so state is filled in and the history is fetched again from the server.
        yield return ImageAPI.GenerateImage(promptTextField.value, imageModelMapping[imageModelInput.value], imageQualityInput.value, currentImage.image, (imageResponse) =>
            {
                // The null-conditional skips the local entry when the history has not loaded yet.
                imageEditsResponse?.chats.Add(new ItemImagePromptChat
                {
                    prompt = promptTextField.value,
                    image_id = imageResponse.image_id,
                    image_url = null,
                    parent_image_id = null,
                    parent_image_url = null,
                    created_at = System.DateTime.Now.ToString(),
                    thumbnail_url = null,
                    error = null
                });
                _LoadImageEdits(valnevo, root);
                promptTextField.value = "";
                state.CachedProjectId = imageResponse.project_id;
                state.CachedImageId = imageResponse.image_id;
                // A new pending-job lookup for the new image id updates the bar and redraws the
                // main image.
                EditorCoroutineUtility.StartCoroutineOwnerless(checkForPendingJobs(valnevo, root));
            },
            (imageResponse) =>
            {
                state.CachedProjectId = imageResponse.project_id;
                state.CachedProjectName = imageResponse.project_name;
                state.CachedImageId = imageResponse.id;
                state.CachedImageUrl = imageResponse.url;
                _LoadImageOptions(valnevo, root);
                EditorCoroutineUtility.StartCoroutineOwnerless(ImageAPI.GetImagesFromProject(state.CachedProjectId, (response) =>
                {
                    imageEditsResponse = response;
                    _LoadImageEdits(valnevo, root);
                },
                (error) =>
                {
                    Debug.LogError("Error getting images from project.");
                }));
                EditorCoroutineUtility.StartCoroutineOwnerless(checkForPendingJobs(valnevo, root));
            },
            (error) =>
            {
                Debug.LogError("Error generating image.");
                // The failure shows on the progress bar, and state and history are left as they
                // were.
                progressBar.SwitchToFailed("Failed to generate image");
            },
            styleImageStorageUrl);
    }

    /// <summary>
    /// Edits the cached image in its project with the current prompt, model and quality, and logs
    /// and stops if either id is missing. Its callbacks follow the same two-reply pattern as
    /// GenerateImage.
    /// </summary>
    private IEnumerator EditImage(Valnevo valnevo, VisualElement root)
    {
        if (state.CachedImageId != null && state.CachedProjectId != null)
        {
            yield return ImageAPI.EditImage(state.CachedProjectId, imageModelMapping[imageModelInput.value], imageQualityInput.value, state.CachedImageId, promptTextField.value, (imageResponse) =>
                {
                    // The object initializer reads the still-current image id and URL as the
                    // parent before the lines below overwrite state with the new image.
                    imageEditsResponse?.chats.Add(new ItemImagePromptChat
                    {
                        prompt = promptTextField.value,
                        image_id = imageResponse.image_id,
                        image_url = null,
                        parent_image_id = state.CachedImageId,
                        parent_image_url = state.CachedImageUrl,
                        created_at = System.DateTime.Now.ToString(),
                        thumbnail_url = null,
                        error = null
                    });
                    promptTextField.value = "";
                    state.CachedProjectId = imageResponse.project_id;
                    state.CachedImageId = imageResponse.image_id;
                    // The old image's URL would stand for the new one; _LoadImage fetches its own.
                    state.CachedImageUrl = null;
                    // The options and history are redrawn for the new image, and then a
                    // pending-job lookup updates the bar and the main image.
                    _LoadImageOptions(valnevo, root);
                    _LoadImageEdits(valnevo, root);
                    EditorCoroutineUtility.StartCoroutineOwnerless(checkForPendingJobs(valnevo, root));
                },
                (imageResponse) =>
                {
                    state.CachedProjectId = imageResponse.project_id;
                    state.CachedProjectName = imageResponse.project_name;
                    state.CachedImageId = imageResponse.id;
                    state.CachedImageUrl = imageResponse.url;
                    _LoadImageOptions(valnevo, root);
                    EditorCoroutineUtility.StartCoroutineOwnerless(ImageAPI.GetImagesFromProject(state.CachedProjectId, (response) =>
                    {
                        imageEditsResponse = response;
                        _LoadImageEdits(valnevo, root);
                    },
                    (error) =>
                    {
                        Debug.LogError("Error getting images from project.");
                    }));
                    EditorCoroutineUtility.StartCoroutineOwnerless(checkForPendingJobs(valnevo, root));
                },
                (error) =>
                {
                    Debug.LogError("Error editing image.");
                    // The failure shows on the progress bar, and the cached image stays current.
                    progressBar.SwitchToFailed("Failed to edit image");
                });
        }
        else
        {
            Debug.LogError("No image id or project id");
        }
    }

    public void OnDisable()
    {
    }
}
