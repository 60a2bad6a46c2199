/*
 * Builds the reusable UI Toolkit pieces of the Valnevo editor window: a navigation header, a
 * project header with rename and delete, icon buttons, a cost indicator and a horizontal carousel
 * of model previews. Header and ProjectHeader append straight to the window's root, so the order
 * of calls sets their order on screen, while the other builders return elements for the caller to
 * place. UpdateCreditsIndicator finds its label by the name CreditsIndicator gives it, so it needs
 * an element built there.
 */
using System;
using System.Collections.Generic;
using Unity.EditorCoroutines.Editor;
using UnityEditor;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

public class Components
{
	
 	/// <summary>
 	/// Each tab click builds a fresh page instance and hands it to window.NavigateTo, so page
 	/// objects are not reused between visits.
 	/// </summary>
 	public static void Header(Valnevo window, string title)
	{
		// Container for the header
		VisualElement header = new VisualElement();
		header.AddToClassList("header");
		window.rootVisualElement.Add(header);

		VisualElement nav = new VisualElement();
		nav.AddToClassList("nav-buttons");
		header.Add(nav);

		Button showcaseButton = new Button() { };
		Button imageButton = new Button() { };
		Button modelButton = new Button() { };

		showcaseButton.AddToClassList("nav-button");
		// The selected tab is chosen by the runtime type of window.currentPage; if it matches none
		// of the three page types, no tab gets "nav-tab-selected".
		if (window.currentPage is ShowcasePage)
		{
			showcaseButton.AddToClassList("nav-tab-selected");
			imageButton.RemoveFromClassList("nav-tab-selected");
			modelButton.RemoveFromClassList("nav-tab-selected");
		}
		showcaseButton.text = "Showcase";
		showcaseButton.clicked += () => window.NavigateTo(new ShowcasePage());

		imageButton.AddToClassList("nav-button");
		if (window.currentPage is CreateImagePage)
		{
			imageButton.AddToClassList("nav-tab-selected");
			modelButton.RemoveFromClassList("nav-tab-selected");
			showcaseButton.RemoveFromClassList("nav-tab-selected");
		}
		imageButton.text = "Image";
		imageButton.clicked += () => window.NavigateTo(new CreateImagePage());

		modelButton.AddToClassList("nav-button");
		if (window.currentPage is CreateModelPage)
		{
			modelButton.AddToClassList("nav-tab-selected");
			imageButton.RemoveFromClassList("nav-tab-selected");
			showcaseButton.RemoveFromClassList("nav-tab-selected");
		}
		modelButton.text = "Model";
		modelButton.clicked += () => window.NavigateTo(new CreateModelPage());

		// Reuses the shared icon-button builder, so the refresh control looks like the delete
		// button in ProjectHeader.
		Button refreshButton = BuildRefreshButton(() => window.Refresh());

		nav.Add(showcaseButton);
		nav.Add(imageButton);
		nav.Add(modelButton);
		nav.Add(refreshButton);
	}

	/// <summary>
	/// The rename button reads the text field when clicked, so whatever the user typed since the
	/// header was built is what onProjectNameChange receives.
	/// </summary>
	public static void ProjectHeader(
		Valnevo window, 
		string projectName, 
		string projectId, 
		Action<string> onProjectNameChange
	){

		VisualElement header = new VisualElement();
		window.rootVisualElement.Add(header);

		// Turn on horizontal layout & vertical-centering
		header.style.flexDirection = FlexDirection.Row;
		header.style.alignItems     = Align.Center;
		header.style.justifyContent = Justify.SpaceBetween;

		// project name
		TextField titleTextField = new TextField();
		titleTextField.value = projectName;
		titleTextField.label = ""; // remove label
		titleTextField.style.flexGrow = 1;

		header.Add(titleTextField);

		// name rename button
		Button renameButton = new Button();
		renameButton.text = "Rename";
		renameButton.clicked += () => onProjectNameChange(titleTextField.value);

		renameButton.style.marginLeft = 4;
		header.Add(renameButton);

		// On success the window state is cleared before navigating to the showcase; on failure the
		// error is only logged and the current page stays.
		Button deleteButton = BuildDeleteButton(() => {
			var deleteProject =
				ProjectAPI.DeleteProject(projectId, (response) =>
				{
					//Unity.coroutines just stop when errors are thrown, so using a callback function gets around that.
					window.ClearState();
					window.NavigateTo(new ShowcasePage());
				}, 
				(error)=> Debug.LogError("Error deleting project: " + error)
				);

				// Runs without an owner object, so the request carries on independently of any
				// particular window instance.
				EditorCoroutineUtility.StartCoroutineOwnerless(deleteProject);
		});

		header.Add(deleteButton);
	}

	/// <summary>
	/// The icon comes from a fixed asset path; LoadAssetAtPath returns null when nothing is there,
	/// leaving an empty 16x16 image inside the button.
	/// </summary>
	public static Button BuildRefreshButton(Action onClick)
	{
		Button refreshButton = new Button() { };
		refreshButton.AddToClassList("icon-button");

		Image icon = new Image()
		{
			image = AssetDatabase.LoadAssetAtPath<Texture2D>("Assets/Editor/src/Valnevo/Editor/Images/refresh_white.png")
		};
		icon.style.width = 16;
		icon.style.height = 16;
		refreshButton.Add(icon);

		refreshButton.clicked += onClick;

		return refreshButton;
	}

	public static Button BuildDeleteButton(Action onClick)
	{
		Button deleteButton = new Button() { };
		deleteButton.AddToClassList("icon-button");

		Image icon = new Image()
		{
			image = AssetDatabase.LoadAssetAtPath<Texture2D>("Assets/Editor/src/Valnevo/Editor/Images/trash_white.png")
		};
		icon.style.width = 16;
		icon.style.height = 16;
		deleteButton.Add(icon);

		deleteButton.clicked += onClick;

		return deleteButton;
	}

	public static VisualElement CreditsIndicator()
	{
		VisualElement container = new VisualElement()
		{
			style = {
				flexDirection = FlexDirection.Row,
				alignItems = Align.Center,
				marginRight = 8
			}
		};

		Image icon = new Image()
		{
			image = AssetDatabase.LoadAssetAtPath<Texture2D>("Assets/Editor/src/Valnevo/Editor/Images/credits_icon.png")
		};
		icon.style.width = 24;
		icon.style.height = 24;
		icon.style.marginRight = 8;
		container.Add(icon);

		// The element name "cost-label" is the key UpdateCreditsIndicator queries by; renaming it
		// here means that lookup finds nothing.
		Label label = new Label()
		{
			name = "cost-label",
		};
		label.text = "Cost: 0";
		container.Add(label);
		
		return container;
	}

	/// <summary>
	/// Q returns the first descendant Label named "cost-label", or null when the element was not
	/// built by CreditsIndicator. Example: cost 25 shows "Cost: 25".
	/// </summary>
	public static void UpdateCreditsIndicator(VisualElement creditsIndicator, int cost)
	{
		Label costLabel = creditsIndicator.Q<Label>("cost-label");
		costLabel.text = "Cost: " + cost.ToString();
	}

	public static VisualElement HorizontalMeshCarousel(List<BasicModelInfo> items, Action<int> onSelect)
	{
		VisualElement container = new VisualElement();
		container.style.flexDirection = FlexDirection.Row;
		container.style.alignItems   = Align.Center;
		container.style.flexGrow     = 1;
		container.style.flexShrink   = 1;
		container.style.flexBasis    = 0;

		ScrollView carousel = new ScrollView(ScrollViewMode.Horizontal);

		// previous button
		Button previousButton = new Button();
		previousButton.text = "<";
		// Each arrow click moves the scroll offset by 100 pixels, the width of one item button,
		// which also has an 8-pixel right margin.
		previousButton.clicked += () => carousel.scrollOffset = new Vector2(carousel.scrollOffset.x - 100, carousel.scrollOffset.y);
		container.Add(previousButton);

		carousel.style.flexDirection      = FlexDirection.Row;
		carousel.style.alignItems        = Align.Center;
		carousel.style.flexGrow          = 1;
		carousel.style.flexShrink        = 1;
		carousel.style.flexBasis         = 0;

		// With the scrollbar hidden, the two arrow buttons are the visible way to move through the
		// items.
		carousel.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
		carousel.contentContainer.AddToClassList("carousel-content-container");

		container.Add(carousel);

		// next button
		Button nextButton = new Button();
		nextButton.text = ">";
		nextButton.clicked += () => carousel.scrollOffset = new Vector2(carousel.scrollOffset.x + 100, carousel.scrollOffset.y);
		container.Add(nextButton);

		foreach (var item in items)
		{
            var itemElement = new Button();
            itemElement.style.width = 100;
            itemElement.style.height = 100;
            itemElement.style.marginRight = 8;

			itemElement.AddToClassList("mesh-preview-button");
			carousel.contentContainer.Add(itemElement);

			// generate image preview inside the button
			Image meshPreviewImage = new Image();
			meshPreviewImage.AddToClassList("contain-fit");
			UnityWebRequest request = null;
			// Items without a preview URL get no request, so their button shows an empty image.
			if (item.model_preview_url != null)
			{
				request = UnityWebRequestTexture.GetTexture(item.model_preview_url);
			}
			if (request != null)
			{
				// The callback runs after the download finishes, sets the texture only on success,
				// and disposes the request in either case.
				request.SendWebRequest().completed += (op) => {
					if (request.result == UnityWebRequest.Result.Success) {
						var tex = DownloadHandlerTexture.GetContent(request);
						meshPreviewImage.image = tex;
					}
					request.Dispose();
				};
			}

			itemElement.Add(meshPreviewImage);

			// The index is looked up at click time; if the same item appears twice in the list,
			// IndexOf reports its first position.
			itemElement.clicked += () => onSelect(items.IndexOf(item));
		}

		return container;

	}
}
