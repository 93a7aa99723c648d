// Stand-in for TMPro (TextMesh Pro): text components, input field and dropdown. Nothing is rendered; the text
// info (characters, pages) is worked out from the text as TextMesh Pro would lay it out: rich-text tags are not
// characters, <br> is a line break, <sprite> is one character and <page> starts a new page.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        CenterGeoAligned = 544,
    }

    public struct TMP_CharacterInfo
    {
        public char character;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int pageCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex s_Tag = new Regex(@"<(/?)(#[0-9a-fA-F]{3,8}|(?:b|i|u|s|color|size|sprite|br|alpha|align|cspace|font|font-weight|indent|line-height|line-indent|link|lowercase|uppercase|allcaps|mark|mspace|nobr|noparse|page|pos|rotate|smallcaps|space|style|sub|sup|voffset|width|gradient|material|margin)\b[^<>]*)>", RegexOptions.IgnoreCase);
        [SerializeField] protected string m_text = "";
        private TMP_TextInfo m_TextInfo;
        private string m_LaidOut;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public int maxVisibleCharacters { get; set; } = 99999;
        public int pageToDisplay { get; set; } = 1;
        public virtual TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        /// <summary>
        /// Here textInfo is laid out again whenever it is read after the text has changed. In
        /// TextMesh Pro it holds the result of the last mesh generation, so code there calls
        /// ForceMeshUpdate before reading it right after setting text.
        /// </summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_TextInfo == null || m_TextInfo.textComponent != this) { m_TextInfo = new TMP_TextInfo { textComponent = this }; m_LaidOut = null; }
                if (m_LaidOut != m_text) Layout();
                return m_TextInfo;
            }
        }

        public void SetText(string sourceText) => text = sourceText;

        // Fills textInfo from the text: every character that is not part of a rich-text tag counts.
        private void Layout()
        {
            var chars = new List<char>();
            int pages = 1, at = 0;
            // Tags are stripped even between <noparse> tags, which TextMesh Pro shows as written.
            foreach (Match m in s_Tag.Matches(m_text))
            {
                for (; at < m.Index; at++) chars.Add(m_text[at]);
                at = m.Index + m.Length;
                string name = m.Groups[2].Value.ToLowerInvariant();
                if (m.Groups[1].Value.Length > 0) continue;
                if (name == "br") chars.Add('\n');
                else if (name.StartsWith("sprite")) chars.Add('\uFFFC');
                else if (name == "page") pages++;
            }
            for (; at < m_text.Length; at++) chars.Add(m_text[at]);
            var info = m_TextInfo;
            m_LaidOut = m_text;
            info.characterCount = chars.Count;
            // Pages here come only from <page> tags. TextMesh Pro also starts new pages when text
            // overflows its rect in Page overflow mode.
            info.pageCount = chars.Count > 0 ? pages : 0;
            if (info.characterInfo.Length < chars.Count) Array.Resize(ref info.characterInfo, chars.Count + 8);
            for (int i = 0; i < chars.Count; i++) info.characterInfo[i].character = chars[i];
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [SerializeField] private string m_Text = "";
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        private void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (m_Text == value) return;
            m_Text = value;
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public string text { get => m_Text; set => m_Text = value; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        public void AddOptions(List<string> options)
        {
            foreach (var s in options) m_Options.Add(new OptionData(s));
            RefreshShownValue();
        }
        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }
        /// <summary>
        /// Empty here. TextMesh Pro's copies the selected option's text and image to the caption.
        /// </summary>
        public void RefreshShownValue() { }
        private void Set(int input, bool sendCallback)
        {
            if (input == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(input, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }
    }
}
