/*
 * Holds the visual parts of one entity row: a state icon that, when shown, takes the place of an
 * optional change button, and a group background whose color and left edge follow the row's
 * grouping, enabled and selection state. InitChangeButton has to run before EnableStateIcon or
 * DisableStateIcon, because those two toggle the button only when it was given a callback.
 * UseIndentation raises UseIndentChanged only on a real change, and EntityItem uses that event to
 * recompute its depth.
 */
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin.UI
{
    [Serializable]
    public class EntityItemDelegate : TreeViewItemDelegate
    {
        /// <summary>
        /// Raised by UseIndentation with the new value, and only when it differs from the old one.
        /// </summary>
        public Action<bool> UseIndentChanged;

        private bool m_isParentGrouped;
        private bool m_isGrouped;
        private bool m_isEnabled;
        /// <summary>
        /// True only when the change button was shown with a callback; it decides whether the state
        /// icon swaps places with the button.
        /// </summary>
        private bool m_canUseChange;
        private bool m_useIndentation;

        [SerializeField]
        protected Image m_stateIcon;

        [SerializeField]
        protected XRButton m_change;

        [SerializeField]
        protected Image m_grpBackground;

        [SerializeField]
        protected UIStateColor m_grpSelectionColor;

        [SerializeField]
        protected Color m_grpParentNormalColor = Color.cyan;

        [SerializeField]
        protected Color m_grpChildrenNormalColor = Color.cyan;

        /// <summary>
        /// Width kept free on the left of the group background; RefreshGrpBackgroundSize subtracts
        /// it from the indent.
        /// </summary>
        private const int LEFT_MARRGIN_GRP = 12;

        public bool IsGrouped { get => m_isGrouped; set => m_isGrouped = value; }

        public bool IsParentGroup { get => m_isParentGrouped; set => m_isParentGrouped = value; }

        public bool IsEnabled
        {
            get => m_isEnabled;
            set
            {
                m_isEnabled = value;
                // Repaints right away using the base class's current selection flag, so changing
                // the enabled state updates the color without any selection change.
                RefreshGrpBackgroundColor(m_isSelected);
            }

        }

        public bool UseIndentation
        {
            get => m_useIndentation;
            set
            {
                if (m_useIndentation == value)
                    return;

                m_useIndentation = value;
                UseIndentChanged?.Invoke(m_useIndentation);
            }

        }

        public Sprite GetStateIcon()
        {
            return m_stateIcon.sprite;
        }

        public void InitChangeButton(System.Action p_callback, bool p_show, string p_tooltip = null)
        {
            // Listeners from an earlier call are removed first, so a row reused for another entity
            // never fires an old callback.
            m_change.onClick.RemoveAllListeners();
            if (p_show)
            {
                m_change.gameObject.SetActive(true);
                // A button shown without a callback stays visible but not interactable, and
                // m_canUseChange stays false.
                m_canUseChange = p_callback != null;
                m_change.SetInteractable(p_callback != null);

                if (p_callback != null)
                {
                    m_change.onClick.AddListener(() => { p_callback?.Invoke(); });
                }

                Tooltip tooltip = m_change.GetComponent<Tooltip>();
                // A null or empty tooltip text disables the Tooltip component instead of showing a
                // blank tip.
                tooltip.enabled = !string.IsNullOrEmpty(p_tooltip);
                
                if(tooltip.enabled)
                {
                    tooltip.Text = p_tooltip;
                }
            }
            else
            {
                m_canUseChange = false;
                m_change.gameObject.SetActive(false);
            }
        }

        public void SetStateIcon(Sprite p_value)
        {
            m_stateIcon.sprite = p_value;
        }
        public void EnableStateIcon()
        {
            m_stateIcon.gameObject.SetActive(true);

            // The state icon and the change button share one spot: showing the icon hides the
            // button, but only when the button has a callback.
            if (m_canUseChange)
            {
                m_change.gameObject.SetActive(false);
            }
        }

        public void DisableStateIcon()
        {
            m_stateIcon.gameObject.SetActive(false);

            if (m_canUseChange)
            {
                m_change.gameObject.SetActive(true);
            }
        }

        public override void ShowSelection()
        {
            base.ShowSelection();

            RefreshGrpBackgroundColor(true);
        }

        public override void HideSelection()
        {
            base.HideSelection();

            RefreshGrpBackgroundColor(false);
        }

        public void RefreshGrpBackgroundColor(bool p_isSelected)
        {

            Color color = Color.white;

            // Rows outside any group always get white. Grouped rows take a color from
            // m_grpSelectionColor when selected, Normal if enabled and NormalSelected if not.
            // Otherwise they take the parent or child normal color.
            if (IsGrouped || IsParentGroup)
            {
                if (p_isSelected)
                {
                    color = IsEnabled ? m_grpSelectionColor.GetColor(State.Normal): m_grpSelectionColor.GetColor(State.NormalSelected);
                }
                else
                {
                    color = IsParentGroup ? m_grpParentNormalColor : m_grpChildrenNormalColor;
                }
            }

            m_grpBackground.color  = color;
        }

        public void ShowGrpBackground()
        {
            m_grpBackground.gameObject.SetActive(true);
        }

        public void HideGrpBackground()
        {
            m_grpBackground.gameObject.SetActive(false);
        }

        public void RefreshGrpBackgroundSize(float p_indent)
        {
            // The right edge stays on the parent's right edge, and the left edge reaches left by
            // the indent less the margin. For example, an indent of 40 gives offsetMin.x = -40 +
            // 12 = -28.
            m_grpBackground.rectTransform.offsetMax = new Vector2(0, 0);
            m_grpBackground.rectTransform.offsetMin = new Vector2(-p_indent + LEFT_MARRGIN_GRP, 0);
        }
    }
}
