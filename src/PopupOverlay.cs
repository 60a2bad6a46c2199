/*
 * Builds a modal overlay whose window holds a title row with a Close button above the supplied
 * content. Close runs onClose first, then hides the overlay; Show and Hide just toggle its display
 * style.
 */
using System;
using UnityEngine.UIElements;

public class PopupOverlay : VisualElement
{
    public PopupOverlay(string title, VisualElement content, Action onClose)
    {
        AddToClassList("modal-overlay");

        var window = new VisualElement();
        window.AddToClassList("modal-window");

        Add(window);

        var titleRow = new VisualElement();
        titleRow.AddToClassList("title-row");

        window.Add(titleRow);

        var titleLabel = new Label();
        titleLabel.AddToClassList("title");
        titleLabel.text = title;
        titleRow.Add(titleLabel);

        var closeBtn = new Button();
        closeBtn.AddToClassList("icon-button");
        closeBtn.text = "Close";
        closeBtn.clicked += () =>
        {
            onClose();
            Hide();
        };
        titleRow.Add(closeBtn);

        window.Add(content);
    }

    public void Show()
    {
        this.style.display = DisplayStyle.Flex;
    }

    public void Hide()
    {
        this.style.display = DisplayStyle.None;
    }
}
