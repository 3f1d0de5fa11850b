// GARTATRO.RuntimeEditor's gradient dialog, missing from the first commit (used by XRTwin's
// point-cloud appearance inspector): it edits a copy of a gradient, one colour key at a time
// through its ColorEditor, reports each change (CurrentGradientChanged) and the gradient kept
// when the dialog is accepted (GradientChanged), each with the gradient drawn in a texture.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    public class GradientPicker : DialogContent
    {
        [SerializeField] private ColorEditor m_colorEditor = null;
        [SerializeField] private RawImage m_preview = null;

        private Gradient m_gradient = new Gradient();
        private bool m_hdr;
        private int m_selectedKey;

        /// <summary>Edits the colour of the selected key; its Dialog opens the colour dialog.</summary>
        public ColorEditor ColorEditor => m_colorEditor;

        /// <summary>The gradient being edited.</summary>
        public Gradient Gradient => m_gradient;

        /// <summary>Raised on every edit, with the gradient's texture.</summary>
        public event Action<Texture2D, Gradient> CurrentGradientChanged;

        /// <summary>Raised when the dialog is accepted, with the gradient's texture.</summary>
        public event Action<Texture2D, Gradient> GradientChanged;

        /// <summary>Starts from a copy of p_gradient; without p_hdr, colours are kept within 0-1.</summary>
        public void Init(Gradient p_gradient, bool p_hdr)
        {
            m_gradient = new Gradient { mode = p_gradient.mode };
            m_gradient.SetKeys(p_gradient.colorKeys, p_gradient.alphaKeys);
            m_hdr = p_hdr;
            if (m_colorEditor != null)
                m_colorEditor.ColorChanged += SetSelectedKeyColor;
            Accepted += p_content => GradientChanged?.Invoke(CalculateTexture(m_gradient), m_gradient);
            SelectKey(0);
            Refresh();
        }

        /// <summary>Makes colour key p_index the one the colour editor changes.</summary>
        public void SelectKey(int p_index)
        {
            GradientColorKey[] l_keys = m_gradient.colorKeys;
            if (l_keys.Length == 0)
                return;
            m_selectedKey = Mathf.Clamp(p_index, 0, l_keys.Length - 1);
            m_colorEditor?.SetColorWithoutNotify(l_keys[m_selectedKey].color);
        }

        private void SetSelectedKeyColor(Color p_color)
        {
            GradientColorKey[] l_keys = m_gradient.colorKeys;
            if (l_keys.Length == 0)
                return;
            if (!m_hdr)
                p_color = new Color(Mathf.Clamp01(p_color.r), Mathf.Clamp01(p_color.g), Mathf.Clamp01(p_color.b), Mathf.Clamp01(p_color.a));
            l_keys[m_selectedKey].color = p_color;
            m_gradient.colorKeys = l_keys;
            Texture2D l_texture = Refresh();
            CurrentGradientChanged?.Invoke(l_texture, m_gradient);
        }

        private Texture2D Refresh()
        {
            Texture2D l_texture = CalculateTexture(m_gradient);
            if (m_preview != null)
                m_preview.texture = l_texture;
            return l_texture;
        }

        /// <summary>The gradient drawn left to right in a 256 x 1 texture.</summary>
        public static Texture2D CalculateTexture(Gradient p_gradient)
        {
            var l_texture = new Texture2D(256, 1);
            for (int l_x = 0; l_x < 256; l_x++)
                l_texture.SetPixel(l_x, 0, p_gradient.Evaluate(l_x / 255f));
            l_texture.Apply();
            return l_texture;
        }
    }
}
