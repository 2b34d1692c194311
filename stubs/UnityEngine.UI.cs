// Stand-in for the engine's UI modules (UnityEngine.UI, UnityEngine.EventSystems,
// UnityEngine.Events): texts, images, buttons, dropdowns, input fields and scroll views that hold
// their state and fire their events, with no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg) { foreach (UnityAction<T0> call in calls.ToArray()) call(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Behaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void Awake() => current = this;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Text : Graphic
    {
        string value = "";
        public string text { get => value; set => this.value = value ?? ""; }
        public int fontSize = 14;
        public TextAnchor alignment;
        public bool supportRichText = true, resizeTextForBestFit;
        public int resizeTextMinSize, resizeTextMaxSize;
        public HorizontalWrapMode horizontalOverflow;
        /// <summary>Line count times line height, wrapping at about half the font size per character.</summary>
        public float preferredHeight
        {
            get
            {
                float perLine = Math.Max(1f, rectTransform.sizeDelta.x / (fontSize * .5f));
                return value.Split('\n').Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length / perLine))) * fontSize * 1.2f;
            }
        }
    }

    public class Image : Graphic { public Sprite sprite; public bool preserveAspect; }
    public class Mask : Behaviour { public bool showMaskGraphic; }
    /// <summary>
    /// Both layout components are empty here: children are not stacked and the content is not
    /// resized, so a scroll content keeps the sizeDelta it was given, unlike Unity, which sizes it
    /// from its children.
    /// </summary>
    public class VerticalLayoutGroup : Behaviour { }
    public class ContentSizeFitter : Behaviour { }
    public class GraphicRaycaster : Behaviour { }
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode; public Vector2 referenceResolution; public float matchWidthOrHeight;
    }

    public struct Navigation { public Mode mode; public enum Mode { None } }
    public struct ColorBlock { }

    public class Selectable : Behaviour
    {
        public Navigation navigation;
        public Graphic targetGraphic;
        public void Select() { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable { public UnityEvent onClick { get; } = new UnityEvent(); }

    public class Dropdown : Selectable
    {
        public class OptionData { public string text; }
        public List<OptionData> options = new List<OptionData>();
        public Text captionText;
        public UnityEvent<int> onValueChanged { get; } = new UnityEvent<int>();
        int selected;
        /// <summary>Clamped to the options; a change shows the new caption and fires onValueChanged.</summary>
        public int value
        {
            get => selected;
            set
            {
                int clamped = Math.Max(0, Math.Min(value, options.Count - 1));
                if (clamped == selected) return;
                selected = clamped; ShowCaption(); onValueChanged.Invoke(selected);
            }
        }
        public void ClearOptions() { options.Clear(); selected = 0; ShowCaption(); }
        public void AddOptions(List<string> labels) { options.AddRange(labels.Select(l => new OptionData { text = l })); ShowCaption(); }
        void ShowCaption() { if (captionText) captionText.text = options.Count == 0 ? "" : options[selected].text; }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard }
        public Text textComponent;
        public Text placeholder;
        public int characterLimit;
        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        string value = "";
        public string text
        {
            get => value;
            set
            {
                string limited = value ?? "";
                if (characterLimit > 0 && limited.Length > characterLimit) limited = limited.Substring(0, characterLimit);
                if (limited == this.value) return;
                this.value = limited;
                if (textComponent) textComponent.text = limited;
                if (placeholder) placeholder.enabled = limited.Length == 0;
                onValueChanged.Invoke(limited);
            }
        }
        /// <summary>
        /// Being the selected object is enough here; Unity's InputField counts as focused only once
        /// it has been activated for editing.
        /// </summary>
        public bool isFocused => EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject;
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop }
        public Direction direction;
        public RectTransform handleRect;
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Clamped }
        public enum ScrollbarVisibility { Permanent }
        public RectTransform viewport, content;
        public bool horizontal, vertical, inertia;
        public MovementType movementType;
        public float scrollSensitivity;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        /// <summary>
        /// Nothing in this stub fires this event, whereas Unity fires it when the content moves.
        /// </summary>
        public UnityEvent<Vector2> onValueChanged { get; } = new UnityEvent<Vector2>();
        /// <summary>
        /// Empty here, since nothing in this stub keeps a scroll velocity; Unity zeroes the inertia
        /// velocity.
        /// </summary>
        public void StopMovement() { }
        /// <summary>1 is the top of the content and 0 its bottom.</summary>
        public float verticalNormalizedPosition
        {
            get { float range = Range(); return range <= 0 ? 1 : 1 - content.anchoredPosition.y / range; }
            set => content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1 - value) * Range());
        }
        float Range() => Math.Max(0, content.rect.height - viewport.rect.height);
    }
}
