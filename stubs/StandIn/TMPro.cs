// Stands in for TextMeshPro (TMPro): TMP_Text/TextMeshProUGUI with the style properties and a plain size
// estimate for preferred values, TMP_FontAsset, TMP_InputField (focus, text events) and the enums.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Left, Center, Right, MidlineLeft, Midline, MidlineRight, CenterGeoAligned }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum FontStyles { Normal, Bold }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        // The estimate: each character is half the font size wide, each line 1.2 font sizes high.
        const float CharWidth = 0.5f, LineHeight = 1.2f;
        /// <summary>
        /// Removes every angle-bracket span, whereas TextMeshPro strips only the rich-text tags it
        /// recognizes and draws the rest as text.
        /// </summary>
        static readonly Regex Tags = new Regex("<[^<>]*>");
        string _text = "";

        public string text { get => _text; set { _text = value ?? ""; SetVerticesDirty(); } }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public Material fontSharedMaterial { get; set; }

        /// <summary>
        /// With auto sizing on, the estimate uses fontSizeMax, whereas TextMeshPro shrinks the size
        /// toward fontSizeMin until the text fits its rect.
        /// </summary>
        float Size => enableAutoSizing ? fontSizeMax : fontSize;
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);
        // Width 0 (or wrapping off) means no limit; height is not a limit for the estimate.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float charW = Size * CharWidth;
            bool wrap = textWrappingMode != TextWrappingModes.NoWrap && width > 0f;
            int perLine = wrap ? Math.Max(1, (int)(width / charW)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (string paragraph in Tags.Replace(text ?? "", "").Split('\n'))
            {
                int at = 0;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    int need = at == 0 ? word.Length : at + 1 + word.Length;
                    if (need > perLine && at > 0) { lines++; at = word.Length; }
                    else at = need;
                    while (at > perLine) { lines++; at -= perLine; }
                    widest = Math.Max(widest, at);
                }
            }
            return new Vector2(widest * charW, lines * Size * LineHeight);
        }
        public float preferredHeight => GetPreferredValues(_text, rectTransform.rect.width, 0f).y;
    }

    public class TextMeshProUGUI : TMP_Text { }

    // A single-line field (the only kind the plug-in makes): a click focuses it, line breaks are dropped.
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum LineType { SingleLine }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        internal static TMP_InputField Focused;
        string _text = "";

        public string text
        {
            get => _text;
            set
            {
                value = (value ?? "").Replace("\n", "").Replace("\r", "");
                if (value == _text) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                if (placeholder != null) placeholder.enabled = value.Length == 0;
                onValueChanged.Invoke(value);
            }
        }
        public bool isFocused => ReferenceEquals(Focused, this) && isActiveAndEnabled;
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        /// <summary>
        /// Only clears the focus, whereas TextMeshPro's version also raises onEndEdit, which this
        /// stub does not have.
        /// </summary>
        internal void DeactivateInputField() { if (ReferenceEquals(Focused, this)) Focused = null; }
        /// <summary>
        /// Any button focuses the field here and eventData is unused, whereas TextMeshPro's field
        /// reacts only to the left button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) => Focused = this;
    }
}
