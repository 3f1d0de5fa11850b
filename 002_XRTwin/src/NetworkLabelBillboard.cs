/*
 * Shows a label over a networked user: TMP text, an icon that switches between the host and client
 * sprites, and two UITint names swapped to highlight it. Culling from the base billboard is copied
 * to every CanvasRenderer found in the children at Awake. After the base update each frame, the
 * size is applied from the stored distance.
 */
using Interact;
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin
{
    public class NetworkLabelBillboard : LabelBillboard
    {
        [SerializeField] private TMP_Text m_tmpLabelField;
        [SerializeField] private Image m_userType;
        [SerializeField] private Sprite m_hostType;
        [SerializeField] private Sprite m_clientType;

        [SerializeField] private UITint m_iconBgUiTint;
        [SerializeField] private UITint m_iconUiTint;
        
        [SerializeField] private string m_normalIconBgColor;
        [SerializeField] private string m_normalIconColor;
        [SerializeField] private string m_highligthIconBgColor;
        [SerializeField] private string m_highligthIconColor;

        protected CanvasRenderer[] m_canvasRenderers;

        public override string Text
        {
            get => m_tmpLabelField.text;
            set
            {   
                // A null or empty value leaves the current text in place.
                if(string.IsNullOrEmpty(value))
                    return;
                m_tmpLabelField.text = value;
            }
        }
        
        public bool IsHost{set => m_userType.sprite = value ? m_hostType : m_clientType;}
        
        protected override void Awake()
        {
            // Gathered once, so CanvasRenderers added to the children later do not follow culling.
            m_canvasRenderers = GetComponentsInChildren<CanvasRenderer>();
            base.Awake();
        }

        protected override void Update()
        {
            base.Update();
            //the billboard does not give us the classic distance parameter we can use to scale.
            ApplySize(m_distance);
        }

        public void HighLight(bool p_value)
        {
            // Assigns the serialized strings as UITint names; nothing here treats them as colour
            // values.
            m_iconUiTint.Name = p_value ? m_highligthIconColor : m_normalIconColor;
            m_iconBgUiTint.Name = p_value ? m_highligthIconBgColor : m_normalIconBgColor;
        }

        protected override void ApplyCulling(float p_distance)
        {
            base.ApplyCulling(p_distance);
            // Copies the m_isCulled result from the base class to each gathered renderer, so the
            // UI parts hide and show together.
            foreach (var canvasRenderer in m_canvasRenderers)
            {
                canvasRenderer.cull = m_isCulled;
            }
        }
    }
}
