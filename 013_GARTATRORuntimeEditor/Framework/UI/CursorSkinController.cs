using System;
using System.Collections.Generic;
using Battlehub.RTCommon;
using TMPro;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Picks the mouse cursor from what the user is doing: grabbing a body, panning, orbiting, or
    /// else the active tool's cursor (by tool name). ToolTipText, the active tool's hint, is shown
    /// beside the cursor; a tool change clears it (the new tool sets its own).
    /// </summary>
    public class CursorSkinController : MonoBehaviour
    {
        [Serializable]
        public class ToolCursor
        {
            public string Tool;
            public Texture2D Texture;
        }

        [SerializeField] private List<ToolCursor> m_toolCursors = new List<ToolCursor>();
        [SerializeField] private Texture2D m_orbitCursor = null;
        [SerializeField] private Texture2D m_panCursor = null;
        [SerializeField] private Texture2D m_grabCursor = null;
        [SerializeField] private TMP_Text m_toolTip = null;

        private static readonly Vector3 s_toolTipOffset = new Vector3(16f, -16f, 0f);

        private bool m_isOrbiting;
        private bool m_isPanning;
        private bool m_isGrabbing;
        private string m_tool;

        public CursorHelper CursorHelper { get; set; }

        /// <summary>The cursor shown now (null: the system cursor).</summary>
        public Texture2D Current { get; private set; }

        public string ToolTipText
        {
            get => m_toolTip != null ? m_toolTip.text : null;
            set
            {
                if (m_toolTip == null)
                    return;
                m_toolTip.text = value;
                m_toolTip.gameObject.SetActive(!string.IsNullOrEmpty(value));
            }
        }

        public void OnOrbitChange(bool p_isOrbiting) { m_isOrbiting = p_isOrbiting; Refresh(); }
        public void OnPanChange(bool p_isPanning) { m_isPanning = p_isPanning; Refresh(); }
        public void OnGrabRigidBodyChange(bool p_isGrabbing) { m_isGrabbing = p_isGrabbing; Refresh(); }

        /// <summary>The active tool changed; its cursor is looked up by the tool's name.</summary>
        public void OnSelectedToolChange<T>(T p_tool)
        {
            m_tool = p_tool?.ToString();
            ToolTipText = string.Empty;
            Refresh();
        }

        private void LateUpdate()
        {
            if (m_toolTip != null && m_toolTip.gameObject.activeSelf)
                m_toolTip.transform.position = Input.mousePosition + s_toolTipOffset;
        }

        private void Refresh()
        {
            if (m_isGrabbing) Current = m_grabCursor;
            else if (m_isPanning) Current = m_panCursor;
            else if (m_isOrbiting) Current = m_orbitCursor;
            else Current = m_toolCursors.Find(c => c.Tool == m_tool)?.Texture;
            if (CursorHelper == null)
                return;
            if (Current != null)
                CursorHelper.SetCursor(this, Current);
            else
                CursorHelper.ResetCursor(this);
        }
    }
}
