// Stand-in for the Unity engine: the UI components (graphics, controls and the horizontal layout group).
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        internal override bool NeedsRect => true;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        public TextAnchor alignment { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public bool IsInteractable() => interactable;

        void Awake()
        {
            if (targetGraphic == null) targetGraphic = GetComponent<Graphic>();
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string value = "";

        public string text { get => value; set => SetText(value, true); }
        public bool isFocused { get; private set; }
        public int characterLimit { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        public void ActivateInputField()
        {
            if (isActiveAndEnabled && IsInteractable()) isFocused = true;
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(value);
        }

        void OnDisable() => DeactivateInputField();

        void SetText(string input, bool notify)
        {
            input ??= "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (input == value) return;
            value = input;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            if (notify) onValueChanged.Invoke(value);
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        float min, max = 1f, current;
        bool whole;

        public float minValue { get => min; set { min = value; Set(current, true); } }
        public float maxValue { get => max; set { max = value; Set(current, true); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(current, true); } }
        public float value { get => current; set => Set(value, true); }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        void Set(float input, bool notify)
        {
            var v = Mathf.Clamp(input, min, max);
            if (whole) v = Mathf.Round(v);
            if (v == current) return;
            current = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        internal override bool NeedsRect => true;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        void LateUpdate() => Layout();

        // Left to right in sibling order, each child pinned by its top-left corner.
        internal void Layout()
        {
            var self = (RectTransform)transform;
            var kids = new List<RectTransform>();
            foreach (var child in self.children)
                if (child is RectTransform rt && rt.gameObject.activeSelf) kids.Add(rt);
            if (kids.Count == 0) return;
            var area = self.rect;
            var shared = (area.width - spacing * (kids.Count - 1)) / kids.Count;
            var x = 0f;
            foreach (var kid in kids)
            {
                var size = kid.rect.size;
                var w = childControlWidth && childForceExpandWidth ? shared : size.x;
                var h = childControlHeight && childForceExpandHeight ? area.height : size.y;
                kid.anchorMin = kid.anchorMax = new Vector2(0f, 1f);
                kid.pivot = new Vector2(0f, 1f);
                kid.sizeDelta = new Vector2(w, h);
                kid.anchoredPosition = new Vector2(x, 0f);
                x += w + spacing;
            }
        }
    }
}
