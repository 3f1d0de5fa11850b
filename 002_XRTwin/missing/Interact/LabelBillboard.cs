// Interact's own code, missing from the first commit: a name label that faces the camera,
// scales with its distance and hides beyond m_cullDistance (NetworkLabelBillboard extends it), and
// the player's colour and label on an avatar.
using UnityEngine;

namespace Interact
{
    public class LabelBillboard : MonoBehaviour
    {
        [SerializeField] protected float m_cullDistance = 30f;
        [SerializeField] protected float m_sizePerMeter = 0.1f;
        [SerializeField] private string m_text;

        protected float m_distance;
        protected bool m_isCulled;

        public virtual string Text
        {
            get => m_text;
            set => m_text = value;
        }

        protected virtual void Awake()
        {
        }

        /// <summary>Turns to the main camera and culls by the distance to it.</summary>
        protected virtual void Update()
        {
            Camera l_camera = Camera.main;
            if (l_camera == null)
                return;
            m_distance = Vector3.Distance(transform.position, l_camera.transform.position);
            transform.rotation = l_camera.transform.rotation;
            ApplyCulling(m_distance);
        }

        protected void ApplySize(float p_distance)
        {
            transform.localScale = Vector3.one * (p_distance * m_sizePerMeter);
        }

        protected virtual void ApplyCulling(float p_distance)
        {
            m_isCulled = p_distance > m_cullDistance;
        }
    }

    /// <summary>The colour and name label of a user's avatar.</summary>
    public class PlayerInfo : MonoBehaviour
    {
        [SerializeField] private LabelBillboard m_playerLabel;

        public Color PlayerColor { get; set; } = Color.white;

        public LabelBillboard PlayerLabel => m_playerLabel;
    }
}
