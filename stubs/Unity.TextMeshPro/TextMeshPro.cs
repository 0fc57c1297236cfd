// Stands in for TextMeshPro (assembly Unity.TextMeshPro): texts with their style values, fonts
// that know the characters the host gave them, and the dropdown's options and value.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, BottomLeft = 1025, Bottom = 1026, MidlineLeft = 4097 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : Object
    {
        /// <summary>The characters the host gave this font.</summary>
        public string characters = "";

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            // Only this font's own characters count, and both flags are ignored; TextMeshPro
            // searches fallback fonts and can add characters to dynamic fonts when asked.
            return characters.IndexOf(character) >= 0;
        }
    }

    public class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; } = new List<TMP_FontAsset>();
    }

    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        private int m_Value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public TMP_Text captionText { get; set; }
        public TMP_Text itemText { get; set; }
        public RectTransform template { get; set; }
        public bool MultiSelect { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        /// <summary>True only while the host holds the list open (Show, then Hide).</summary>
        public bool IsExpanded { get; private set; }
        public void Show() => IsExpanded = true;
        public void Hide() => IsExpanded = false;

        public int value
        {
            get => m_Value;
            set { if (Set(value)) onValueChanged.Invoke(m_Value); }
        }

        public void SetValueWithoutNotify(int input) => Set(input);

        private bool Set(int input)
        {
            input = Mathf.Clamp(input, 0, System.Math.Max(0, options.Count - 1));
            if (input == m_Value) return false;
            m_Value = input;
            RefreshShownValue();
            return true;
        }

        public void AddOptions(List<string> labels)
        {
            foreach (string label in labels) options.Add(new OptionData(label));
        }

        public void ClearOptions()
        {
            options.Clear();
            // The caption is not refreshed here and keeps its old text; TextMeshPro's ClearOptions
            // refreshes the shown value.
            m_Value = 0;
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = m_Value < options.Count ? options[m_Value].text : "";
        }
    }
}
