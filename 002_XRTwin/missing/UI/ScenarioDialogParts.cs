// XRTwin's own code, missing from the first commit: the pieces of the scenario builder dialog
// (ScenarioDialog, MediaDialog): the series navigator, the row of one step, and the values a media
// step is edited through.
using System;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;

namespace XRTwin.UI
{
    /// <summary>
    /// The series the dialog pages through. A series is filled when the scenario holds steps at its
    /// depth, or empty when it was added in the dialog and has no step yet (so it has no depth in
    /// the scenario): a filled series' depth is the number of filled series before it.
    /// </summary>
    public class StepController
    {
        private readonly List<bool> m_filled = new List<bool>();

        public int CurrentId { get; private set; }
        public int Count => m_filled.Count;
        public bool IsCurrentEmpty => IsStepEmpty(CurrentId);
        public int CurrentDepth => GetDepthForStep(CurrentId);

        /// <summary>p_seriesCount filled series, the first one current.</summary>
        public void Init(int p_seriesCount)
        {
            m_filled.Clear();
            m_filled.AddRange(Enumerable.Repeat(true, p_seriesCount));
            CurrentId = 0;
        }

        /// <summary>A new empty series right after the current one.</summary>
        public void Add() => m_filled.Insert(Math.Min(CurrentId + 1, Count), false);

        /// <summary>Removes the current series; the one after it (or the new last one) becomes current.</summary>
        public void Delete()
        {
            if (CurrentId < Count)
                m_filled.RemoveAt(CurrentId);
            CurrentId = Math.Max(0, Math.Min(CurrentId, Count - 1));
        }

        public bool TryMoveNext()
        {
            if (CurrentId + 1 >= Count)
                return false;
            CurrentId++;
            return true;
        }

        public bool TryMovePrev()
        {
            if (CurrentId == 0)
                return false;
            CurrentId--;
            return true;
        }

        /// <summary>A series the dialog has not filled yet (including one past the last) is empty.</summary>
        public bool IsStepEmpty(int p_id) => p_id < 0 || p_id >= Count || !m_filled[p_id];

        public void Fill(int p_id)
        {
            while (Count <= p_id)
                m_filled.Add(false);
            m_filled[p_id] = true;
        }

        public void Clear(int p_id)
        {
            if (p_id >= 0 && p_id < Count)
                m_filled[p_id] = false;
        }

        public int GetDepthForStep(int p_id) => m_filled.Take(p_id).Count(p_filled => p_filled);

        /// <summary>The series holding the scenario's steps of depth p_depth; -1 when none does.</summary>
        public int GetStepForDepth(int p_depth)
        {
            for (int i = 0, l_depth = 0; i < Count; i++)
            {
                if (!m_filled[i])
                    continue;
                if (l_depth++ == p_depth)
                    return i;
            }
            return -1;
        }

        public string GetDefaultStepName(int p_id) => "Series " + (p_id + 1);
    }

    /// <summary>One step's row in the scenario dialog.</summary>
    public class ScenarioItem : MonoBehaviour
    {
        [SerializeField] private Toggle m_toggle;
        [SerializeField] private FloatEditor m_inputDuration;
        [SerializeField] private StringEditor m_actionName;
        [SerializeField] private Button m_settings;
        [SerializeField] private Button m_highlightObject;
        [SerializeField] private Button m_highlightTarget;
        [SerializeField] private Image m_image;
        [SerializeField] private Image m_warning;
        [SerializeField] private TMPro.TextMeshProUGUI m_index;
        [SerializeField] private CanvasGroup m_content;

        public Toggle Toggle => m_toggle;
        public FloatEditor InputDuration => m_inputDuration;
        public StringEditor ActionName => m_actionName;
        public Button Settings => m_settings;
        public Button HighlightObject => m_highlightObject;
        public Button HighlightTarget => m_highlightTarget;
        public MenuItem[] ContextMenu { get; set; }

        public Sprite SetImage { set => m_image.sprite = value; }

        /// <summary>A warning icon (missing data) or null to hide it.</summary>
        public Sprite SetWarning
        {
            set
            {
                m_warning.sprite = value;
                m_warning.enabled = value != null;
            }
        }

        public string Index { set => m_index.text = value; }

        /// <summary>
        /// The duration editor is used by wait steps only; the row starts with it off. The settings
        /// button is shown for the steps the dialog opens a settings dialog for (not a wait step), the
        /// highlight buttons for those with a part and a target (placing, robot move).
        /// </summary>
        public void Init(ActionType p_actionType)
        {
            m_inputDuration.enabled = false;
            m_inputDuration.SetState(false);
            m_settings.gameObject.SetActive(p_actionType != ActionType.WAIT);
            bool l_highlights = p_actionType == ActionType.PLACING || p_actionType == ActionType.ROBOTMOVE;
            m_highlightObject.gameObject.SetActive(l_highlights);
            m_highlightTarget.gameObject.SetActive(l_highlights);
        }

        /// <summary>A disabled step's row is dimmed.</summary>
        public void Enable(bool p_enabled)
        {
            if (m_content != null)
                m_content.alpha = p_enabled ? 1f : 0.5f;
        }
    }
}

namespace XRTwin
{
    /// <summary>
    /// The values of a media step being edited: the media object (SceneEntity) and its display
    /// options. MediaChanged is raised when the media object is chosen or cleared.
    /// </summary>
    public class MediaStepHandler
    {
        private GameObject m_sceneEntity;
        private float m_displayDuration = 5f;
        private bool m_hideWhenCompete;

        public event Action<GameObject, float, bool> MediaChanged;

        public MediaStepHandler()
        {
        }

        public MediaStepHandler(IAsbMedia p_media)
        {
            m_sceneEntity = p_media.SceneEntity?.ScenePart;
            m_displayDuration = p_media.DisplayDuration;
            m_hideWhenCompete = p_media.HideWhenCompete;
        }

        public GameObject SceneEntity
        {
            get => m_sceneEntity;
            set
            {
                m_sceneEntity = value;
                MediaChanged?.Invoke(value, m_displayDuration, m_hideWhenCompete);
            }
        }

        public float DisplayDuration
        {
            get => m_displayDuration;
            set => m_displayDuration = value;
        }

        public bool HideWhenCompete
        {
            get => m_hideWhenCompete;
            set => m_hideWhenCompete = value;
        }
    }
}
