using System;
using System.Linq;
using Battlehub.RTCommon;
using Battlehub.RTHandles;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// The viewport's transform handles. They act on the editor's selected objects, or on forced
    /// targets (e.g. the cutting plane) while some are set; DragStarted and DragEnded report a
    /// drag of any handle.
    /// </summary>
    public class ObjectHandlesController : MonoBehaviour
    {
        [SerializeField] private BaseHandle m_positionHandle = null;
        [SerializeField] private BaseHandle m_rotationHandle = null;
        [SerializeField] private BaseHandle m_scaleHandle = null;
        [SerializeField] private GameObject m_grid = null;

        private Transform[] m_forcedTargets;
        private bool m_initialized;

        public event Action DragStarted;
        public event Action DragEnded;

        public BaseHandle PositionHandle => m_positionHandle;
        public BaseHandle RotationHandle => m_rotationHandle;
        public BaseHandle ScaleHandle => m_scaleHandle;

        public bool IsPositionHandleEnabled { get => IsShown(m_positionHandle); set => Show(m_positionHandle, value); }
        public bool IsRotationHandleEnabled { get => IsShown(m_rotationHandle); set => Show(m_rotationHandle, value); }
        public bool IsScaleHandleEnabled { get => IsShown(m_scaleHandle); set => Show(m_scaleHandle, value); }

        public bool IsGridEnabled
        {
            get => m_grid != null && m_grid.activeSelf;
            set { if (m_grid != null) m_grid.SetActive(value); }
        }

        /// <summary>Hooks the handles' drag events (once) and aims them at the current targets.</summary>
        public void InitTransformHandles()
        {
            if (!m_initialized)
            {
                m_initialized = true;
                foreach (BaseHandle handle in Handles())
                {
                    handle.BeginDrag.AddListener(_ => DragStarted?.Invoke());
                    handle.Drop.AddListener(_ => DragEnded?.Invoke());
                }
            }
            UpdateTargets();
        }

        /// <summary>Handles act on p_targets instead of the selection; null or empty gives it back.</summary>
        public void SetForcedTargets(Transform[] p_targets)
        {
            m_forcedTargets = p_targets != null && p_targets.Length > 0 ? p_targets : null;
            UpdateTargets();
        }

        /// <summary>Gives the handles back to the selection.</summary>
        public void ClearForcedTargets() => SetForcedTargets(null);

        private void Update() => UpdateTargets();

        private void UpdateTargets()
        {
            Transform[] targets = m_forcedTargets;
            if (targets == null)
            {
                IRTE editor = IOC.Resolve<IRTE>();
                targets = editor == null ? new Transform[0] : editor.Selection.gameObjects.Where(g => g != null).Select(g => g.transform).ToArray();
            }
            foreach (BaseHandle handle in Handles())
                if (!handle.IsDragging)
                    handle.Targets = targets;
        }

        private BaseHandle[] Handles() => new[] { m_positionHandle, m_rotationHandle, m_scaleHandle }.Where(h => h != null).ToArray();

        private static bool IsShown(BaseHandle p_handle) => p_handle != null && p_handle.gameObject.activeSelf;

        private static void Show(BaseHandle p_handle, bool p_shown)
        {
            if (p_handle != null)
                p_handle.gameObject.SetActive(p_shown);
        }
    }
}
