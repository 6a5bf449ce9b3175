// Stand-in for Unity's UI: UnityEngine.UI widgets raising their events as uGUI does, and the UI parts
// of UnityEngine (Canvas, Font, text enums). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] internal RenderMode m_RenderMode;
        [SerializeField] internal Camera m_Camera;
        [SerializeField] internal int m_SortingOrder;
        [SerializeField] internal bool m_OverrideSorting;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; FitScreen(); } }
        public Camera worldCamera { get => m_Camera; set => m_Camera = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }

        /// <summary>The topmost canvas among this one and its ancestors.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t; t = t.parent)
                {
                    var canvas = t.GetComponent<Canvas>();
                    if (canvas) root = canvas;
                }
                return root;
            }
        }

        /// <summary>Layout values are computed when read, so there is nothing to bring up to date.</summary>
        public static void ForceUpdateCanvases() { }

        // A top-level overlay canvas covers the screen: one unit a pixel, its centre at the screen's centre.
        void FitScreen()
        {
            if (m_RenderMode != RenderMode.ScreenSpaceOverlay || !(transform is RectTransform rect) || transform.parent) return;
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            rect.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
        void OnEnable() => FitScreen();
        void Update() => FitScreen();
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] internal Color m_Color = Color.white;
        [SerializeField] internal bool m_RaycastTarget = true;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        [SerializeField] internal Sprite m_Sprite;
        [SerializeField] internal Type m_Type;
        [SerializeField] internal bool m_PreserveAspect;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] internal string m_Text = "";
        [SerializeField] internal Font m_Font;
        [SerializeField] internal int m_FontSize = 14;
        [SerializeField] internal TextAnchor m_Alignment;
        [SerializeField] internal VerticalWrapMode m_VerticalOverflow;
        [SerializeField] internal bool m_RichText = true;
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get => m_Font; set => m_Font = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
        public TextAnchor alignment { get => m_Alignment; set => m_Alignment = value; }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set => m_VerticalOverflow = value; }
        public bool supportRichText { get => m_RichText; set => m_RichText = value; }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            highlightedColor = new Color(0.961f, 0.961f, 0.961f, 1f),
            pressedColor = new Color(0.784f, 0.784f, 0.784f, 1f),
        };
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] internal bool m_Interactable = true;
        [SerializeField] internal Graphic m_TargetGraphic;
        [SerializeField] internal ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public virtual bool IsInteractable() => m_Interactable;
        // What a pointer or the submit key can reach: an active, enabled, interactable widget.
        internal bool Usable => IsActive() && IsInteractable();
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        /// <summary>
        /// Only a left click presses the button in this stub. Unity's Button also implements
        /// ISubmitHandler, so the submit key presses it there, but nothing here can do that.
        /// </summary>
        void Press() { if (Usable) m_OnClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] internal bool m_IsOn;
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool send)
        {
            if (m_IsOn == value) return;
            // The graphic field is never touched here. Unity's Toggle fades that graphic in or out
            // to show whether it is on.
            m_IsOn = value;
            if (send) onValueChanged.Invoke(value);
        }
        void InternalToggle() { if (Usable) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        [SerializeField] internal RectTransform m_FillRect, m_HandleRect;
        [SerializeField] internal float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] internal bool m_WholeNumbers;
        SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        // Changing the range or rounding re-clamps the value, which notifies as Unity's does.
        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value, true); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value, true); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value, true); UpdateVisuals(); } }
        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool send)
        {
            float next = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) next = Mathf.Round(next);
            if (m_Value == next) return;
            m_Value = next;
            UpdateVisuals();
            if (send) m_OnValueChanged.Invoke(next);
        }

        // Fill and handle follow the value along x through their anchors, left to right.
        void UpdateVisuals()
        {
            float t = Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            if (m_FillRect) { m_FillRect.anchorMin = Vector2.zero; m_FillRect.anchorMax = new Vector2(t, 1f); }
            if (m_HandleRect) { m_HandleRect.anchorMin = new Vector2(t, 0f); m_HandleRect.anchorMax = new Vector2(t, 1f); }
        }
    }

    public class Dropdown : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] internal string m_Text;
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public string text { get => m_Text; set => m_Text = value; }
        }
        public class DropdownEvent : UnityEvent<int> { }
        [SerializeField] internal Text m_CaptionText;
        [SerializeField] internal List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] internal int m_Value;
        DropdownEvent m_OnValueChanged = new DropdownEvent();

        public Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool send)
        {
            if (input == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(input, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (send) m_OnValueChanged.Invoke(m_Value);
        }

        public void AddOptions(List<string> options)
        {
            foreach (var option in options) m_Options.Add(new OptionData(option));
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (m_CaptionText) m_CaptionText.text = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value].text ?? "" : "";
        }

        // The popup list is not built, so Show and Hide have nothing to open or close; choosing an
        // option is setting value, as the list's items do.
        public void Show() { }
        public void Hide() { }
        public virtual void OnPointerClick(PointerEventData eventData) => Show();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber }
        public class SubmitEvent : UnityEvent<string> { }
        [SerializeField] internal Text m_TextComponent;
        [SerializeField] internal Graphic m_Placeholder;
        [SerializeField] internal ContentType m_ContentType;
        [SerializeField] internal int m_CharacterLimit;
        [SerializeField] internal string m_Text = "";
        SubmitEvent m_OnEndEdit = new SubmitEvent();
        bool focused;

        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = Math.Max(0, value); }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public bool isFocused => focused;
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string input, bool send)
        {
            // A single-line field drops line breaks; number fields keep only what their type accepts.
            string next = Validate((input ?? "").Replace("\n", "").Replace("\t", ""));
            if (m_CharacterLimit > 0 && next.Length > m_CharacterLimit) next = next.Substring(0, m_CharacterLimit);
            // The send flag changes nothing in this stub, because no event is raised when the text
            // changes. Unity's InputField raises onValueChanged for a text set through the text
            // property, but not for one set through SetTextWithoutNotify.
            if (m_Text == next) return;
            m_Text = next;
            UpdateLabel();
        }

        string Validate(string input)
        {
            if (m_ContentType != ContentType.IntegerNumber && m_ContentType != ContentType.DecimalNumber) return input;
            var kept = new StringBuilder();
            foreach (char c in input)
            {
                bool point = c == '.' || c == ',';
                if (char.IsDigit(c) || c == '-' && kept.Length == 0
                    || point && m_ContentType == ContentType.DecimalNumber && kept.ToString().IndexOfAny(new[] { '.', ',' }) < 0)
                    kept.Append(c);
            }
            return kept.ToString();
        }

        void UpdateLabel()
        {
            if (m_TextComponent) m_TextComponent.text = m_Text;
            if (m_Placeholder) m_Placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>Starts editing: the field takes the focus (isFocused) and the event system's selection.</summary>
        public void ActivateInputField()
        {
            if (!Usable) return;
            focused = true;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>Ends editing, raising onEndEdit with the text, as leaving the field does.</summary>
        public void DeactivateInputField()
        {
            if (!focused) return;
            focused = false;
            if (EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
            m_OnEndEdit.Invoke(m_Text);
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [SerializeField] internal RectTransform m_Content, m_Viewport;
        [SerializeField] internal bool m_Horizontal = true, m_Vertical = true;
        [SerializeField] internal MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] internal float m_ScrollSensitivity = 1f;
        [SerializeField] internal Scrollbar m_VerticalScrollbar;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }

        RectTransform View => m_Viewport ? m_Viewport : transform as RectTransform;
        // Content taller than the view by this much can scroll; content.anchoredPosition.y is how far it has.
        float Hidden => m_Content && View ? m_Content.rect.height - View.rect.height : 0f;

        /// <summary>1 with the content's top at the view's top, 0 with its bottom at the view's bottom.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (!m_Content) return 0f;
                float below = Hidden - m_Content.anchoredPosition.y;
                return Hidden <= 0f ? (below > 0f ? 1f : 0f) : below / Hidden;
            }
            set
            {
                if (!m_Content) return;
                var position = m_Content.anchoredPosition;
                position.y = (1f - value) * Hidden;
                m_Content.anchoredPosition = position;
            }
        }

        /// <summary>Ends inertia; the stand-in has none, so nothing moves on its own.</summary>
        public void StopMovement() { }

        void LateUpdate()
        {
            if (!m_Content) return;
            // Elastic and Clamped both snap the content back into range at once in this stub, and
            // only along y. Unity's Elastic movement lets the content overshoot and springs it
            // back over time, and Unity clamps the horizontal axis as well.
            if (m_MovementType != MovementType.Unrestricted)
            {
                var position = m_Content.anchoredPosition;
                float clamped = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, Hidden));
                if (clamped != position.y) m_Content.anchoredPosition = new Vector2(position.x, clamped);
            }
            if (m_VerticalScrollbar)
            {
                float height = m_Content.rect.height;
                m_VerticalScrollbar.size = height > 0f ? Mathf.Clamp01(View.rect.height / height) : 1f;
                m_VerticalScrollbar.value = verticalNormalizedPosition;
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [SerializeField] internal RectTransform m_HandleRect;
        [SerializeField] internal Direction m_Direction;
        [SerializeField] internal float m_Value, m_Size = 0.2f;

        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        /// <summary>
        /// Setting value raises no event in this stub. Unity's Scrollbar raises onValueChanged when
        /// its value changes.
        /// </summary>
        public float value { get => m_Value; set { m_Value = Mathf.Clamp01(value); UpdateVisuals(); } }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }

        // The handle covers size of the track, placed along it by value, through its anchors.
        void UpdateVisuals()
        {
            if (!m_HandleRect) return;
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float start = (reverse ? 1f - m_Value : m_Value) * (1f - m_Size);
            Vector2 min = Vector2.zero, max = Vector2.one;
            min[axis] = start;
            max[axis] = start + m_Size;
            m_HandleRect.anchorMin = min;
            m_HandleRect.anchorMax = max;
        }
    }

    /// <summary>Clips its children to its rectangle (nothing is drawn here).</summary>
    public class RectMask2D : UIBehaviour { }
}
