/*
 * A toggle for one primitive type. When switched on, it raises PrimitiveItemSelected with its
 * serialized type and sets its normal color to white. When switched off, it sets the normal color
 * to clear.
 */
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;

namespace XRTwin.UI
{
    public class PrimitiveItem : Toggle
    {
        public event System.Action<ModelManager.PrimitiveType> PrimitiveItemSelected;

        [SerializeField] private ModelManager.PrimitiveType m_primitiveType;

        protected override void Start()
        {
            base.Start();
            onValueChanged.AddListener((p_isActive) =>
            {
                // ColorBlock is a struct, so this copy is edited and then assigned back to colors
                // for the change to take effect.
                ColorBlock currentColorProfile = colors;
                if (p_isActive)
                {
                    OnPrimitiveSelected(m_primitiveType);
                    currentColorProfile.normalColor = Color.white;
                }
                else
                {
                    currentColorProfile.normalColor = Color.clear;
                }
                colors = currentColorProfile;
            });
        }

        private void OnPrimitiveSelected(ModelManager.PrimitiveType p_primitiveType)
        {
            PrimitiveItemSelected?.Invoke(p_primitiveType);
        }
    }
}
