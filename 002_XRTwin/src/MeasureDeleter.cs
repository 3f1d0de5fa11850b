/*
 * Shows a delete button for one measure line. The button fades in while it is pointed at and
 * raises an event when clicked. MeasureLine drives it: its hover handler calls UpdateFadeIn while
 * the label is hovered, and its LateUpdate calls UpdateFadeOut each frame once neither the label
 * nor the button is hovered. Hover and click are both ignored while the owning line is being
 * edited.
 */
using GARTATRO.RuntimeEditor;
using System;
using System.Linq;
using UnityEngine;

namespace XRTwin
{
    public class MeasureDeleter : MonoBehaviour
    {
        [SerializeField] SpriteRenderer m_background;
        [SerializeField] SpriteRenderer m_base;
        [SerializeField] SpriteRenderer m_bin;
        [SerializeField] Color m_normalColor;
        [SerializeField] Color m_hoverColor;
        [SerializeField] BoxCollider m_binCollider;

        [SerializeField] MeasureLine m_measureLine;

        [Header("Animation")]
        [SerializeField] float m_fadeInTime;
        [SerializeField] float m_fadeOutTime;

        bool m_isHovered;
        public bool IsHovered => m_isHovered;

        public event Action<MeasureLine> DeleteMeasure;

        public void OnHover(UniversalRaycastHit[] p_hits)
        {
            if (m_measureLine.IsEditing) return;

            // True only when some hit in the array belongs to the bin collider, so other hits in
            // the array do not block it.
            if (p_hits.FirstOrDefault((p_hit) => p_hit.collider == m_binCollider).collider == m_binCollider)
            {
                m_isHovered = true;

                UpdateFadeIn();
                // This is set after the fade step, so the base shows the hover colour with that
                // colour's own alpha rather than the faded alpha.
                m_base.color = m_hoverColor;
            }
            else
            {
                m_isHovered = false;
                m_base.color = m_normalColor;
            }
        }
        public void OnClick(UniversalRaycastHit[] p_hits)
        {
            if (m_measureLine.IsEditing) return;

            if (p_hits.FirstOrDefault((p_hit) => p_hit.collider == m_binCollider).collider == m_binCollider)
            {
                // The listener receives the owning line and decides what deletion means. Nothing
                // is removed here.
                DeleteMeasure?.Invoke(m_measureLine);
            }
        }

        public void UpdateFadeIn()
        {
            // Only the background alpha is checked, so the base and bin are expected to fade in
            // step with it.
            if (m_background.color.a >= 1f) return;

            Color imageAlpha = m_background.color;
            Color baseAlpha = m_base.color;
            Color binAlpha = m_bin.color;

            // Alpha rises by deltaTime / m_fadeInTime per call. With m_fadeInTime 0.5 and 0.02 s
            // frames, that is +0.04 per call, so about 25 calls go from 0 to opaque.
            imageAlpha.a += (1f / m_fadeInTime) * Time.deltaTime;
            imageAlpha.a = Mathf.Clamp(imageAlpha.a, 0f, 1f);
            baseAlpha.a += (1f / m_fadeInTime) * Time.deltaTime;
            baseAlpha.a = Mathf.Clamp(baseAlpha.a, 0f, 1f);
            binAlpha.a += (1f / m_fadeInTime) * Time.deltaTime;
            binAlpha.a = Mathf.Clamp(binAlpha.a, 0f, 1f);

            m_background.color = imageAlpha;
            m_base.color = baseAlpha;
            m_bin.color = binAlpha;

            // This re-enables an object that a finished fade-out switched off, since any positive
            // alpha counts as visible.
            gameObject.SetActive(imageAlpha.a > 0f);
        }
        public void UpdateFadeOut()
        {
            if (m_background.color.a <= 0f) return;

            Color imageAlpha = m_background.color;
            Color baseAlpha = m_base.color;
            Color binAlpha = m_bin.color;

            imageAlpha.a -= (1f / m_fadeOutTime) * Time.deltaTime;
            imageAlpha.a = Mathf.Clamp(imageAlpha.a, 0f, 1f);
            baseAlpha.a -= (1f / m_fadeOutTime) * Time.deltaTime;
            baseAlpha.a = Mathf.Clamp(baseAlpha.a, 0f, 1f);
            binAlpha.a -= (1f / m_fadeOutTime) * Time.deltaTime;
            binAlpha.a = Mathf.Clamp(binAlpha.a, 0f, 1f);

            m_background.color = imageAlpha;
            m_base.color = baseAlpha;
            m_bin.color = binAlpha;

            // Once the background reaches zero, the whole button is deactivated until UpdateFadeIn
            // runs again.
            gameObject.SetActive(imageAlpha.a > 0f);
        }
    }
}
