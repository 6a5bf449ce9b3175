using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DynamicPlatforms
{
    /// <summary>
    /// Builds the uGUI widgets of the lift panel and the Lift Editor. Every widget is centred on its
    /// parent: position is its anchoredPosition and width and height are its sizeDelta.
    /// </summary>
    internal static class UiFactory
    {
        private static readonly Color Field = new Color(0.08f, 0.085f, 0.095f, 0.96f);
        private static readonly Color Edge = new Color(0.54f, 0.43f, 0.28f, 1f);
        private static readonly Color Track = new Color(0.16f, 0.17f, 0.18f, 1f);
        private static readonly Color Hint = new Color(0.55f, 0.56f, 0.58f, 1f);

        internal static GameObject Empty(string name, Transform parent, Vector2 position, float width, float height)
        {
            GameObject node = new GameObject(name, typeof(RectTransform));
            node.layer = parent.gameObject.layer;
            node.transform.SetParent(parent, false);
            RectTransform rect = node.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return node;
        }

        internal static GameObject Block(string name, Transform parent, Vector2 position, float width, float height,
            Color colour)
        {
            GameObject block = Empty(name, parent, position, width, height);
            block.AddComponent<Image>().color = colour;
            return block;
        }

        internal static GameObject OutlineBox(string name, Transform parent, Vector2 position, float width, float height,
            Color colour, float thickness = 2f)
        {
            GameObject box = Empty(name, parent, position, width, height);
            Borders(box.transform, width, height, colour, thickness);
            return box;
        }

        // Four strips along the inside of the edges. SetTabState finds a tab's strips by these names.
        private static void Borders(Transform parent, float width, float height, Color colour, float thickness)
        {
            float x = (width - thickness) * 0.5f, y = (height - thickness) * 0.5f;
            Block("BorderTop", parent, new Vector2(0f, y), width, thickness, colour);
            Block("BorderBottom", parent, new Vector2(0f, -y), width, thickness, colour);
            Block("BorderLeft", parent, new Vector2(-x, 0f), thickness, height, colour);
            Block("BorderRight", parent, new Vector2(x, 0f), thickness, height, colour);
        }

        internal static Text Label(string text, Transform parent, Vector2 position, float width, float height,
            int fontSize, TextAnchor alignment, Color? colour, bool bold = true)
        {
            Text label = Empty("Label", parent, position, width, height).AddComponent<Text>();
            label.font = bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif;
            label.fontSize = fontSize;
            label.alignment = alignment;
            label.color = colour ?? Color.white;
            // Long help text runs past its box rather than being cut off.
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.text = text;
            return label;
        }

        internal static Button CleanButton(string caption, Transform parent, Vector2 position, float width, float height,
            UnityAction action, bool bold)
        {
            GameObject node = Block("Button", parent, position, width, height, Field);
            Button button = node.AddComponent<Button>();
            button.targetGraphic = node.GetComponent<Image>();
            // The caption is the button's first Text, which TuningButton and SetChoiceState look up.
            // Its size follows the button height: 12 on a 28-unit button, 15 on a 36-unit one.
            Text text = Label(caption, node.transform, Vector2.zero, width - 8f, height,
                Mathf.Clamp(Mathf.RoundToInt(height * 0.42f), 12, 16), TextAnchor.MiddleCenter, Color.white, bold);
            text.name = "Text";
            text.raycastTarget = false;
            if (action != null) button.onClick.AddListener(action);
            return button;
        }

        // The window's own close button, in the wood panel's colours.
        internal static Button Button(string caption, Transform parent, Vector2 position, float width, float height,
            UnityAction action)
        {
            Button button = CleanButton(caption, parent, position, width, height, action, true);
            button.GetComponent<Image>().color = new Color(0.23f, 0.16f, 0.085f, 0.98f);
            Text text = button.GetComponentInChildren<Text>();
            text.color = GUIManager.Instance.ValheimOrange;
            text.fontSize = Mathf.RoundToInt(height * 0.6f);
            return button;
        }

        internal static Button CleanTab(string caption, Transform parent, Vector2 position, float width, float height,
            UnityAction action)
        {
            GameObject node = Block("Tab", parent, position, width, height, Field);
            Button tab = node.AddComponent<Button>();
            tab.targetGraphic = node.GetComponent<Image>();
            Borders(node.transform, width, height, Edge, 1f);
            // The accent is a bar along the bottom edge; SetTabState shows it on the selected tab.
            Block("Accent", node.transform, new Vector2(0f, -height * 0.5f + 3f), width - 8f, 3f,
                GUIManager.Instance.ValheimOrange).GetComponent<Image>().raycastTarget = false;
            Text title = Label(caption, node.transform, Vector2.zero, width - 8f, height, 14, TextAnchor.MiddleCenter,
                Color.white, true);
            title.name = "Title";
            title.raycastTarget = false;
            if (action != null) tab.onClick.AddListener(action);
            return tab;
        }

        internal static Toggle CleanToggle(string label, Transform parent, Vector2 position, float width, bool isOn,
            Action<bool> changed)
        {
            const float height = 34f, box = 24f;
            GameObject node = Empty("Toggle", parent, position, width, height);
            // A clear image across the row takes the pointer, so clicking the label toggles too.
            node.AddComponent<Image>().color = Color.clear;
            Toggle toggle = node.AddComponent<Toggle>();
            GameObject frame = Block("Box", node.transform, new Vector2((box - width) * 0.5f, 0f), box, box, Field);
            Borders(frame.transform, box, box, Edge, 1f);
            toggle.targetGraphic = frame.GetComponent<Image>();
            toggle.graphic = Block("Checkmark", frame.transform, Vector2.zero, box - 10f, box - 10f,
                GUIManager.Instance.ValheimOrange).GetComponent<Image>();
            // The label fills the row right of the box, 10 units from it.
            Label(label, node.transform, new Vector2((box + 10f) * 0.5f, 0f), width - box - 10f, height, 15,
                TextAnchor.MiddleLeft, Color.white, false).raycastTarget = false;
            // The starting state is set before the listener so building the page sends nothing.
            toggle.SetIsOnWithoutNotify(isOn);
            if (changed != null) toggle.onValueChanged.AddListener(value => changed(value));
            return toggle;
        }

        internal static Slider CleanSlider(Transform parent, Vector2 position, float width, float min, float max,
            float value, bool wholeNumbers, Action<float> changed)
        {
            const float height = 20f;
            GameObject node = Empty("Slider", parent, position, width, height);
            Block("Background", node.transform, Vector2.zero, width, 6f, Track);
            // Fill and handle are sized by the slider through their anchors; the areas keep them
            // 10 units inside each end so the handle never overhangs the track.
            GameObject fillArea = Empty("Fill Area", node.transform, Vector2.zero, width - 20f, 6f);
            GameObject fill = Block("Fill", fillArea.transform, Vector2.zero, 0f, 0f, GUIManager.Instance.ValheimOrange);
            GameObject handleArea = Empty("Handle Slide Area", node.transform, Vector2.zero, width - 20f, height);
            GameObject handle = Block("Handle", handleArea.transform, Vector2.zero, 14f, 0f, GUIManager.Instance.ValheimBeige);
            Slider slider = node.AddComponent<Slider>();
            slider.fillRect = fill.GetComponent<RectTransform>();
            slider.handleRect = handle.GetComponent<RectTransform>();
            slider.targetGraphic = handle.GetComponent<Image>();
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = wholeNumbers;
            slider.SetValueWithoutNotify(value);
            if (changed != null) slider.onValueChanged.AddListener(v => changed(v));
            return slider;
        }

        internal static Dropdown Dropdown(Transform parent, Vector2 position, float width, string[] options, int value,
            Action<int> changed)
        {
            const float height = 34f;
            GameObject node = Block("Dropdown", parent, position, width, height, Field);
            Borders(node.transform, width, height, Edge, 1f);
            Dropdown dropdown = node.AddComponent<Dropdown>();
            dropdown.targetGraphic = node.GetComponent<Image>();
            Text caption = Label("", node.transform, new Vector2(-12f, 0f), width - 44f, height, 15,
                TextAnchor.MiddleLeft, Color.white, false);
            caption.name = "Label";
            caption.raycastTarget = false;
            Block("Arrow", node.transform, new Vector2(width * 0.5f - 16f, 0f), 10f, 6f,
                GUIManager.Instance.ValheimOrange).GetComponent<Image>().raycastTarget = false;
            dropdown.captionText = caption;
            dropdown.AddOptions(new List<string>(options));
            dropdown.SetValueWithoutNotify(value);
            // A choice is applied one frame after the popup closes, never while the list that made
            // it is still handling the pointer.
            StorageDropdownCommit commit = node.AddComponent<StorageDropdownCommit>();
            commit.Initialize(dropdown, index => changed?.Invoke(index));
            dropdown.onValueChanged.AddListener(commit.Queue);
            return dropdown;
        }

        internal static InputField InputField(Transform parent, Vector2 position, float width, string placeholder,
            InputField.ContentType contentType = UnityEngine.UI.InputField.ContentType.Standard)
        {
            const float height = 34f;
            GameObject node = Block("InputField", parent, position, width, height, Field);
            Borders(node.transform, width, height, Edge, 1f);
            InputField field = node.AddComponent<InputField>();
            field.targetGraphic = node.GetComponent<Image>();
            // The placeholder shows only while the field is empty; the field keeps that in step.
            Text hint = Label(placeholder, node.transform, Vector2.zero, width - 16f, height, 15,
                TextAnchor.MiddleLeft, Hint, false);
            hint.name = "Placeholder";
            hint.raycastTarget = false;
            Text text = Label("", node.transform, Vector2.zero, width - 16f, height, 15, TextAnchor.MiddleLeft,
                Color.white, false);
            text.name = "Text";
            text.raycastTarget = false;
            // Typed names are shown as typed, so a tag in a floor name is not read as markup.
            text.supportRichText = false;
            field.textComponent = text;
            field.placeholder = hint;
            field.contentType = contentType;
            return field;
        }

        internal static GameObject CleanScrollView(Transform parent, Vector2 position, float width, float height,
            float contentHeight)
        {
            const float bar = 10f;
            GameObject node = Empty("ScrollView", parent, position, width, height);
            // A clear image over the view takes the pointer for wheel and drag scrolling.
            node.AddComponent<Image>().color = Color.clear;
            ScrollRect scroll = node.AddComponent<ScrollRect>();
            GameObject viewport = Empty("Viewport", node.transform, new Vector2(-bar * 0.5f, 0f), width - bar, height);
            viewport.AddComponent<RectMask2D>();
            // Content spans the viewport's width and hangs from its top edge, so rows anchored at the
            // content's top are laid down from y = 0; scrolling raises anchoredPosition.y.
            RectTransform content = Empty("Content", viewport.transform, Vector2.zero, 0f, contentHeight)
                .GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            GameObject track = Block("Scrollbar", node.transform, new Vector2((width - bar) * 0.5f, 0f), bar, height, Track);
            GameObject handle = Block("Handle", track.transform, Vector2.zero, 0f, 0f, Edge);
            Scrollbar scrollbar = track.AddComponent<Scrollbar>();
            scrollbar.targetGraphic = handle.GetComponent<Image>();
            scrollbar.handleRect = handle.GetComponent<RectTransform>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scroll.content = content;
            scroll.viewport = viewport.GetComponent<RectTransform>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            scroll.verticalScrollbar = scrollbar;
            return node;
        }

        internal static void SetLayerRecursive(GameObject root, int layer)
        {
            root.layer = layer;
            foreach (Transform child in root.transform) SetLayerRecursive(child.gameObject, layer);
        }
    }
}
