/*
 * Defines the eye-dropper contract and the colour dialog that uses it. ColorDialog keeps m_color
 * as its single source of truth: slider moves rebuild it, the eye dropper's ColorChanged sets it,
 * and the SelectedColor setter pushes it back into the sliders and the preview. The dialog
 * subscribes to an IEyeDropper only for one pick and unsubscribes when that pick ends or is
 * canceled.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Picks a colour from the screen for a colour dialog.</summary>
    public interface IEyeDropper
    {
        delegate void EyeDropperHandler(Color p_color);

        event Action PickStarted;
        event Action PickEnded;
        event Action PickCanceled;
        event EyeDropperHandler ColorChanged;

        void StartPicking();
        void StopPicking();
        void CancelPicking();
    }

    /// <summary>
    /// The "selectcolor" dialog: red, green, blue and alpha sliders (0..1) and a preview of the
    /// colour they make. Its eye-dropper button lets the scene's IEyeDropper pick the colour.
    /// </summary>
    public class ColorDialog : DialogContent, IColorDialog
    {
        [SerializeField] private Slider m_red = null;
        [SerializeField] private Slider m_green = null;
        [SerializeField] private Slider m_blue = null;
        [SerializeField] private Slider m_alpha = null;
        [SerializeField] private Graphic m_preview = null;
        [SerializeField] private Button m_eyeDropperButton = null;

        private IEyeDropper m_eyeDropper;

        private Color m_color = Color.white;

        public Color SelectedColor
        {
            get => m_color;
            set
            {
                m_color = value;
                Show(m_red, value.r);
                Show(m_green, value.g);
                Show(m_blue, value.b);
                Show(m_alpha, value.a);
                if (m_preview != null)
                    m_preview.color = value;
            }
        }

        private static void Show(Slider p_slider, float p_value)
        {
            // SetValueWithoutNotify keeps this write from firing onValueChanged, which would call
            // OnSliderChanged and set the colour again.
            if (p_slider != null)
                p_slider.SetValueWithoutNotify(p_value);
        }

        private void Awake()
        {
            foreach (Slider slider in new[] { m_red, m_green, m_blue, m_alpha })
                if (slider != null)
                    slider.onValueChanged.AddListener(_ => OnSliderChanged());
            if (m_eyeDropperButton != null)
                m_eyeDropperButton.onClick.AddListener(StartEyeDropper);
        }

        /// <summary>Lets the scene's eye dropper set the colour until its pick ends.</summary>
        public void StartEyeDropper()
        {
            // Takes the first active MonoBehaviour that implements IEyeDropper; if there is none,
            // the button does nothing.
            m_eyeDropper = FindObjectsOfType<MonoBehaviour>().OfType<IEyeDropper>().FirstOrDefault();
            if (m_eyeDropper == null)
                return;
            m_eyeDropper.ColorChanged += OnEyeDropperColor;
            // Both ending and canceling unsubscribe, so a later pick started by another dialog
            // does not still drive this one.
            m_eyeDropper.PickEnded += StopEyeDropper;
            m_eyeDropper.PickCanceled += StopEyeDropper;
            m_eyeDropper.StartPicking();
        }

        private void OnEyeDropperColor(Color p_color) => SelectedColor = p_color;

        private void StopEyeDropper()
        {
            m_eyeDropper.ColorChanged -= OnEyeDropperColor;
            m_eyeDropper.PickEnded -= StopEyeDropper;
            m_eyeDropper.PickCanceled -= StopEyeDropper;
            m_eyeDropper = null;
        }

        private void OnSliderChanged()
        {
            SelectedColor = new Color(
                m_red != null ? m_red.value : m_color.r,
                m_green != null ? m_green.value : m_color.g,
                m_blue != null ? m_blue.value : m_color.b,
                m_alpha != null ? m_alpha.value : m_color.a);
        }

        protected override void InitDialog()
        {
            m_parent.IsOkVisible = true;
            m_parent.IsCancelVisible = true;
        }
    }
}
