using System;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Content of a colour-picking dialog.</summary>
    public interface IColorDialog
    {
        Color SelectedColor { get; set; }
    }

    /// <summary>Opens a colour dialog; the caller sets its content through p_content.</summary>
    public delegate Dialog ColorDialogFactory(out IColorDialog p_content);

    /// <summary>
    /// A colour swatch. Clicking it opens the dialog built by Dialog, starting from the current
    /// colour; OK there sets the colour and raises ColorChanged.
    /// </summary>
    public class ColorEditor : MonoBehaviour
    {
        [SerializeField] private Graphic m_swatch = null;
        [SerializeField] private Button m_button = null;

        private Color m_color = Color.white;

        public ColorDialogFactory Dialog;
        public event Action<Color> ColorChanged;

        public Color Color => m_color;

        private void Awake()
        {
            if (m_button != null)
                m_button.onClick.AddListener(OpenDialog);
        }

        public void SetColor(Color p_color)
        {
            SetColorWithoutNotify(p_color);
            ColorChanged?.Invoke(p_color);
        }

        public void SetColorWithoutNotify(Color p_color)
        {
            m_color = p_color;
            if (m_swatch != null)
                m_swatch.color = p_color;
        }

        public void OpenDialog()
        {
            if (Dialog == null)
                return;
            Dialog dialog = Dialog(out IColorDialog content);
            if (dialog == null || content == null)
                return;
            content.SelectedColor = m_color;
            dialog.OkAction += (p_sender, p_args) => SetColor(content.SelectedColor);
        }
    }
}
