// XRTwin's own data-model code, missing from the first commit: the handler that keeps an
// entity's transform behaviour and its scene object's transform in step.
using UnityEngine;

namespace XRTwin.Data
{
    /// <summary>
    /// Reads and writes the entity's pose. With a bound transform, values go to the transform
    /// (local, or world when IsGlobal) and are mirrored into the behaviour; unbound, only the
    /// behaviour holds them.
    /// </summary>
    public class TransformHandler : ITransformHandler
    {
        protected readonly TransformBehaviour m_behaviour;
        protected readonly Transform m_transform;

        public event ITransformHandler.TransformUpdatedHandler Updated;

        public Transform Transform => m_transform;

        public bool IsGlobal { get; set; }

        public TransformHandler(TransformBehaviour p_behaviour, Transform p_transform, HierarchyConfiguration p_configuration)
        {
            m_behaviour = p_behaviour;
            m_transform = p_transform;
            IsGlobal = p_configuration.isGlobal;
        }

        public Vector3 Position
        {
            get => m_transform == null ? m_behaviour.position : IsGlobal ? m_transform.position : m_transform.localPosition;
            set
            {
                if (m_transform != null)
                {
                    if (IsGlobal) m_transform.position = value; else m_transform.localPosition = value;
                }
                else m_behaviour.position = value;
                Refresh();
            }
        }

        public Vector3 Rotation
        {
            get => m_transform == null ? m_behaviour.rotation : IsGlobal ? m_transform.eulerAngles : m_transform.localEulerAngles;
            set
            {
                if (m_transform != null)
                {
                    if (IsGlobal) m_transform.eulerAngles = value; else m_transform.localEulerAngles = value;
                }
                else m_behaviour.rotation = value;
                Refresh();
            }
        }

        public Vector3 Scale
        {
            get => m_transform == null ? m_behaviour.scale : m_transform.localScale;
            set
            {
                if (m_transform != null)
                    m_transform.localScale = value;
                else m_behaviour.scale = value;
                Refresh();
            }
        }

        /// <summary>World bounds of the entity's renderers; a zero-size box at its position without any.</summary>
        public virtual Bounds GetBounds(SceneEntity p_entity)
        {
            GameObject l_part = p_entity.ScenePart;
            if (l_part == null)
                return new Bounds(m_behaviour.position, Vector3.zero);
            Renderer[] l_renderers = l_part.GetComponentsInChildren<Renderer>();
            if (l_renderers.Length == 0)
                return new Bounds(l_part.transform.position, Vector3.zero);
            Bounds l_bounds = l_renderers[0].bounds;
            for (int l_i = 1; l_i < l_renderers.Length; l_i++)
                l_bounds.Encapsulate(l_renderers[l_i].bounds);
            return l_bounds;
        }

        /// <summary>Copies the transform's local pose into the behaviour and raises Updated.</summary>
        public virtual void Refresh()
        {
            if (m_transform != null)
            {
                m_behaviour.position = m_transform.localPosition;
                m_behaviour.rotation = m_transform.localEulerAngles;
                m_behaviour.scale = m_transform.localScale;
            }
            Updated?.Invoke();
        }
    }
}
