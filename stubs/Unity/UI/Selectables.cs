// Stands in for UnityEngine.UI's controls (Selectable, Button, Toggle, ToggleGroup, Slider, Scrollbar,
// InputField, Dropdown, ScrollRect): real value state and events; pointer events come through
// ExecuteEvents (the host clicks with it); nothing is drawn. An InputField is focused only as the event
// system's selected object (its click selects it); deselected or disabled it ends its edit; focused, it
// types the host's keys (FieldKeys, which TMP_InputField reads too) unless read-only, and Enter ends its
// edit. A Dropdown's click shows its list (DropdownList, which TMP_Dropdown shows too). A Slider pressed or
// dragged takes the value at the host's pointer (the pointer events carry no position) along its rect,
// minValue at its left edge, maxValue at its right.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public partial struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }
    [Serializable]
    public partial struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        [SerializeField] bool m_Interactable = true;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] Graphic m_TargetGraphic;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        [NonSerialized] bool m_Pressed;

        // Interactable, and no CanvasGroup above it forbids interaction.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            foreach (var g in GetComponentsInParent<CanvasGroup>())
            {
                if (g.enabled && !g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }
        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es != null && !es.alreadySelecting) es.SetSelectedGameObject(gameObject);
        }
        /// <summary>
        /// Any button presses and selects here; Unity's Selectable reacts only to the left button
        /// and does not select when its navigation mode is None.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { if (IsInteractable()) { m_Pressed = true; Select(); } }
        public virtual void OnPointerUp(PointerEventData eventData) => m_Pressed = false;
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public partial class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        void Press() { if (IsActive() && IsInteractable()) m_OnClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
    }

    public partial class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ToggleTransition { None, Fade }
        [Serializable] public partial class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] bool m_IsOn;
        [SerializeField] ToggleGroup m_Group;
        public ToggleTransition toggleTransition = ToggleTransition.Fade;
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        protected override void OnEnable() { base.OnEnable(); if (m_Group != null) { m_Group.RegisterToggle(this); if (m_IsOn) m_Group.NotifyToggleOn(this); } }
        protected override void OnDisable() { m_Group?.UnregisterToggle(this); base.OnDisable(); }

        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
            {
                if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff))
                {
                    m_IsOn = true;
                    m_Group.NotifyToggleOn(this, sendCallback);
                }
            }
            // The alpha is set at once, whatever toggleTransition says; Unity's Toggle cross-fades
            // the graphic over a short time when the transition is Fade.
            graphic?.canvasRenderer.SetAlpha(m_IsOn ? 1f : 0f);
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }
        void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
    }

    public partial class ToggleGroup : UIBehaviour
    {
        [SerializeField] bool m_AllowSwitchOff;
        [NonSerialized] readonly List<Toggle> m_Toggles = new List<Toggle>();
        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }
        public void RegisterToggle(Toggle toggle) { if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle); }
        public void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            // A toggle that was never registered is handled without complaint here; Unity's
            // ToggleGroup throws an ArgumentException for it.
            foreach (var t in m_Toggles.ToArray())
                if (t != toggle) { if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
        }
        public bool AnyTogglesOn() => m_Toggles.Any(t => t.isOn);
    }

    public partial class Slider : Selectable, IDragHandler
    {
        [Serializable] public partial class SliderEvent : UnityEvent<float> { }
        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            if (sendCallback) m_OnValueChanged.Invoke(v);
        }
        public override void OnPointerDown(PointerEventData eventData) { base.OnPointerDown(eventData); OnDrag(eventData); }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            var r = (RectTransform)transform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(r, Input.mousePosition, null, out Vector2 p);
            value = Mathf.Lerp(m_MinValue, m_MaxValue, (p.x - r.rect.xMin) / r.rect.width);
        }
    }

    public partial class Scrollbar : Selectable
    {
        [Serializable] public partial class ScrollEvent : UnityEvent<float> { }
        [SerializeField] float m_Value;
        [SerializeField] int m_NumberOfSteps;
        [SerializeField] ScrollEvent m_OnValueChanged = new ScrollEvent();
        public float value
        {
            get { float v = m_Value; if (m_NumberOfSteps > 1) v = Mathf.Round(v * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1); return v; }
            set => Set(value, true);
        }
        void Set(float input, bool sendCallback)
        {
            float old = m_Value;
            m_Value = Mathf.Clamp01(input);
            if (old != m_Value && sendCallback) m_OnValueChanged.Invoke(value);
        }
    }

    public partial class InputField : Selectable, ISubmitHandler, IPointerClickHandler
    {
        [Serializable] public partial class SubmitEvent : UnityEvent<string> { }
        [Serializable] public partial class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public Text textComponent { get; set; }
        public bool readOnly { get; set; }
        public int caretPosition { get; set; }
        public bool isFocused { get; private set; }
        public string text { get => m_Text; set => SetText(value, true); }
        void SetText(string value, bool sendCallback)
        {
            value = value ?? "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            caretPosition = Math.Min(caretPosition, value.Length);
            if (sendCallback) m_OnValueChanged.Invoke(value);
        }
        bool m_AllSelected;
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || EventSystem.current == null) return;
            Select();
            if (!isFocused) m_AllSelected = isFocused = true;
        }
        public void DeactivateInputField() { if (!isFocused) return; isFocused = false; m_OnEndEdit.Invoke(m_Text); }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
        protected override void OnDisable() { DeactivateInputField(); base.OnDisable(); }
        void Update()
        {
            if (!isFocused) return;
            if (!readOnly && FieldKeys.Typed(m_Text, ref m_AllSelected) is string t) { text = t; caretPosition = m_Text.Length; }
            if (FieldKeys.Entered) DeactivateInputField();
        }
    }

    // The host's keys a focused text field types in a frame, none while Ctrl or Alt is held: a printable
    // key's character (with Shift, a letter's capital or what a US keyboard gives on a digit or punctuation
    // key), the keypad's digits and . / * - +; Backspace erases the last. The first key typed into a text
    // all selected (as focusing selects it) replaces it.
    internal static class FieldKeys
    {
        // A key's character with Shift on a US keyboard.
        static char Shifted(char c) => "`1234567890-=[]\\;',./".IndexOf(c) is int i && i >= 0 ? "~!@#$%^&*()_+{}|:\"<>?"[i] : char.ToUpperInvariant(c);
        // p_text after the frame's keys; null when no key typed.
        internal static string Typed(string p_text, ref bool p_allSelected)
        {
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) return null;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            string typed = null;
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                if (!Input.GetKeyDown(k)) continue;
                string t = p_allSelected ? "" : typed ?? p_text;
                if (k >= KeyCode.Space && k < KeyCode.Delete) t += shift ? Shifted((char)k) : (char)k;
                else if (k >= KeyCode.Keypad0 && k <= KeyCode.KeypadPlus) t += "0123456789./*-+"[k - KeyCode.Keypad0];
                else if (k == KeyCode.Backspace) t = t.Substring(0, Math.Max(0, t.Length - 1));
                else continue;
                p_allSelected = false;
                typed = t;
            }
            return typed;
        }
        internal static bool Entered => Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
    }

    // The list a dropdown (Dropdown, TMPro's TMP_Dropdown) shows on its click: "Dropdown List" under it, an
    // "Item i: text" Toggle per option, the shown value's item on and selected (the first item selected when
    // none is picked). An item's click picks its option and hides the list, which also hides once the event
    // system's selected object is none of its items (a click elsewhere).
    internal class DropdownList : MonoBehaviour
    {
        internal static void Show(Selectable dropdown, IEnumerable<string> texts, int value, Action<int> pick)
        {
            if (!dropdown.IsActive() || !dropdown.IsInteractable() || dropdown.GetComponentInChildren<DropdownList>() != null) return;
            var list = new GameObject("Dropdown List", typeof(RectTransform)).AddComponent<DropdownList>();
            list.transform.SetParent(dropdown.transform, false);
            int i = 0;
            foreach (string text in texts)
            {
                int option = i;
                var item = new GameObject("Item " + i + ": " + text, typeof(RectTransform)).AddComponent<Toggle>();
                item.transform.SetParent(list.transform, false);
                item.isOn = i == value;
                item.onValueChanged.AddListener(on => { pick(option); Destroy(list.gameObject); });
                if (i++ == Math.Max(value, 0)) item.Select();
            }
        }
        void Update()
        {
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            if (selected == null || !selected.transform.IsChildOf(transform)) Destroy(gameObject);
        }
    }

    public partial class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public partial class OptionData
        {
            [SerializeField] string m_Text; [SerializeField] Sprite m_Image;
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
        }
        [Serializable] public partial class OptionDataList { [SerializeField] List<OptionData> m_Options = new List<OptionData>(); public List<OptionData> options { get => m_Options; set => m_Options = value; } }
        [Serializable] public partial class DropdownEvent : UnityEvent<int> { }

        [SerializeField] OptionDataList m_Options = new OptionDataList();
        [SerializeField] int m_Value;
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        public Text captionText { get; set; }
        public Image captionImage { get; set; }
        public List<OptionData> options { get => m_Options.options; set { m_Options.options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public int value { get => m_Value; set => Set(value, true); }
        void Set(int v, bool sendCallback)
        {
            if (Application.isPlaying && (v == m_Value || options.Count == 0)) return;
            m_Value = Mathf.Clamp(v, 0, options.Count - 1);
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
        public void Show() => DropdownList.Show(this, options.Select(o => o.text), m_Value, v => value = v);
        public virtual void OnPointerClick(PointerEventData eventData) => Show();
    }

    public partial class ScrollRect : UIBehaviour
    {
        /// <summary>
        /// Only the content reference is kept; there is no dragging, scroll-wheel or inertia
        /// movement of the content as Unity's ScrollRect has.
        /// </summary>
        public RectTransform content { get; set; }
    }
}
