// Stands in for TextMesh Pro (TMPro): text components, TMP_InputField and TMP_Dropdown with real text,
// value and event state; nothing is laid out or drawn. An input field is focused only as the event
// system's selected object (its click selects it); deselected or disabled it ends its edit. A focused
// field types the host's keys as UnityEngine.UI's InputField does (FieldKeys: printable keys, the
// keypad's, Backspace; the first replacing the whole text as focusing selects it all); Enter submits it.
// A TMP_Dropdown's click shows its list as UnityEngine.UI's Dropdown does (DropdownList: an item Toggle per
// option, an item's click picks it); with a placeholder its value may be -1, nothing picked, no item on.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public partial struct TMP_CharacterInfo { public char character; public int index; public bool isVisible; }
    public partial struct TMP_MeshInfo
    {
        public Mesh mesh;
        public int vertexCount;
        public Vector3[] vertices;
        public Vector4[] uvs0;
        public Vector2[] uvs2;
        public Color32[] colors32;
        public int[] triangles;
    }
    public partial class TMP_TextInfo
    {
        public int characterCount, wordCount, lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float lineSpacing { get; set; }
        public TMP_TextInfo textInfo
        {
            get
            {
                string t = GetParsedText();
                // Rebuilt from the text on every read and never wrapped: lineCount counts only
                // '\n' breaks, whereas TextMesh Pro also counts the lines its layout wraps.
                return new TMP_TextInfo
                {
                    characterCount = t.Length, lineCount = t.Length == 0 ? 0 : t.Split('\n').Length,
                    wordCount = t.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length,
                    characterInfo = t.Select((c, i) => new TMP_CharacterInfo { character = c, index = i, isVisible = !char.IsWhiteSpace(c) }).ToArray(),
                    meshInfo = new[] { BuildMesh(t) }
                };
            }
        }
        // Glyph size in the text's own units: the world-space TextMeshPro draws 10 times smaller
        // than the UI one, whose units are canvas pixels.
        protected virtual float GlyphScale => 1f;
        // One quad per visible character on a fixed-width grid, lines going down from the origin.
        TMP_MeshInfo BuildMesh(string t)
        {
            float h = fontSize * GlyphScale, w = h * 0.5f, lh = h * 1.2f;
            var v = new List<Vector3>(); var uv = new List<Vector4>(); var tri = new List<int>(); var col = new List<Color32>();
            int line = 0, column = 0;
            foreach (char c in t)
            {
                if (c == '\n') { line++; column = 0; continue; }
                if (!char.IsWhiteSpace(c))
                {
                    int k = v.Count; float x = column * w, y = -line * lh;
                    v.Add(new Vector3(x, y - h, 0)); v.Add(new Vector3(x, y, 0)); v.Add(new Vector3(x + w, y, 0)); v.Add(new Vector3(x + w, y - h, 0));
                    uv.Add(new Vector4(0, 0)); uv.Add(new Vector4(0, 1)); uv.Add(new Vector4(1, 1)); uv.Add(new Vector4(1, 0));
                    tri.AddRange(new[] { k, k + 1, k + 2, k + 2, k + 3, k });
                    for (int i = 0; i < 4; i++) col.Add(color);
                }
                column++;
            }
            return new TMP_MeshInfo { vertices = v.ToArray(), uvs0 = uv.ToArray(), uvs2 = new Vector2[v.Count], colors32 = col.ToArray(), triangles = tri.ToArray(), vertexCount = v.Count };
        }
        public Vector2 GetRenderedValues() => GetRenderedValues(true);
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) { Bounds b = textBounds; return new Vector2(b.size.x, b.size.y); }
        public Bounds textBounds
        {
            get
            {
                var m = BuildMesh(GetParsedText());
                if (m.vertices.Length == 0) return new Bounds();
                var b = new Bounds(m.vertices[0], Vector3.zero);
                foreach (var p in m.vertices) b.Encapsulate(p);
                return b;
            }
        }
        public Material fontSharedMaterial { get => material; set => material = value; }
        /// <summary>
        /// When richText is on, every &lt;...&gt; span is removed, whether or not it is a known
        /// tag; TextMesh Pro removes only the tags it recognizes and shows other angle-bracket text
        /// as typed.
        /// </summary>
        public string GetParsedText() => richText ? System.Text.RegularExpressions.Regex.Replace(m_text, "<[^>]*>", "") : m_text;
        /// <summary>
        /// The body is empty because textInfo and textBounds rebuild the mesh on each read;
        /// TextMesh Pro regenerates its mesh and textInfo in this call.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }
    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TextMeshPro : TMP_Text { protected override float GlyphScale => 0.1f; }

    public partial class TMP_InputField : Selectable, ISubmitHandler, IPointerClickHandler
    {
        [Serializable] public partial class SubmitEvent : UnityEvent<string> { }
        [Serializable] public partial class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public partial class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public TMP_Text textComponent { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public Graphic placeholder { get; set; }
        public int caretPosition { get; set; }
        public int stringPosition { get => caretPosition; set => caretPosition = value; }
        public bool isFocused { get; private set; }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); text = m_Text; } }
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        void SetText(string value, bool sendCallback)
        {
            value = value ?? "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            caretPosition = Math.Min(caretPosition, value.Length);
            if (sendCallback) onValueChanged.Invoke(value);
        }
        bool m_AllSelected;
        public void ActivateInputField()
        {
            var es = EventSystem.current;
            if (!IsActive() || !IsInteractable() || es == null) return;
            if (es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
            if (!isFocused) m_AllSelected = isFocused = true;
        }
        public void DeactivateInputField(bool clearSelection = false) { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(m_Text); }
        public void ForceLabelUpdate() { if (textComponent != null) textComponent.text = m_Text; }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); onSelect.Invoke(m_Text); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); onDeselect.Invoke(m_Text); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
        protected override void OnDisable() { DeactivateInputField(); base.OnDisable(); }
        // Enter (the host's Return or keypad Enter) in the focused field ends the edit, then submits
        // it (a submit handler may focus the field again).
        void Update()
        {
            if (!isFocused) return;
            if (FieldKeys.Typed(m_Text, ref m_AllSelected) is string t) { text = t; caretPosition = m_Text.Length; }
            if (!FieldKeys.Entered) return;
            DeactivateInputField();
            onSubmit.Invoke(m_Text);
        }
    }

    public partial class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public partial class OptionData
        {
            [SerializeField] string m_Text; [SerializeField] Sprite m_Image; [SerializeField] Color m_Color = Color.white;
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(string text, Sprite image, Color color) { m_Text = text; m_Image = image; m_Color = color; }
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
        }
        [Serializable] public partial class OptionDataList { [SerializeField] List<OptionData> m_Options = new List<OptionData>(); public List<OptionData> options { get => m_Options; set => m_Options = value; } }
        [Serializable] public partial class DropdownEvent : UnityEvent<int> { }

        [SerializeField] OptionDataList m_Options = new OptionDataList();
        [SerializeField] int m_Value;
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        [SerializeField] Graphic m_Placeholder;
        public TMP_Text captionText { get; set; }
        public Image captionImage { get; set; }
        public List<OptionData> options { get => m_Options.options; set { m_Options.options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int v, bool sendCallback)
        {
            if (Application.isPlaying && (v == m_Value || options.Count == 0)) return;
            m_Value = Mathf.Clamp(v, m_Placeholder != null ? -1 : 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }
        public void RefreshShownValue()
        {
            OptionData d = options.Count > 0 && m_Value >= 0 && m_Value < options.Count ? options[m_Value] : new OptionData();
            if (captionText != null) captionText.text = d.text ?? "";
            if (captionImage != null) { captionImage.sprite = d.image; captionImage.enabled = d.image != null; }
        }
        public void AddOptions(List<OptionData> options) { this.options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { this.options.AddRange(options.Select(o => new OptionData(o))); RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); m_Value = 0; RefreshShownValue(); }
        public void Show() => DropdownList.Show(this, options.Select(o => o.text), m_Value, v => value = v);
        public virtual void OnPointerClick(PointerEventData eventData) => Show();
    }
}
