/*
 * Sits on each label and matrix cell that LayersPopup builds; LayersPopup fills in popup and the
 * layer indices, and this component forwards the element's UI events to the popup with those
 * indices. The interaction toggle's normal color holds its state, so successive clicks move white
 * (none) to red (collide) to yellow (interfere) and back to white, and each step reports the new
 * mode.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class LayerPairForwarder : MonoBehaviour
    {
        public LayersPopup popup;
        public int layerI;
        public int layerJ;

        private Toggle toggle;
        private ColorBlock cbNone;
        private ColorBlock cbInterference;
        private ColorBlock cbCollision;

        public void OnCheckLayerInteraction(bool mode)
        {
            // On the first call, looks up the toggle and copies its colors into three blocks that
            // differ only in normal color; ColorBlock is a struct, so each copy is edited
            // independently.
            if (toggle == null)
            {
                toggle = gameObject.transform.Find("TypeToggle").GetComponent<Toggle>();
                cbInterference = toggle.colors;
                cbInterference.normalColor = Color.yellow;
                cbCollision = toggle.colors;
                cbCollision.normalColor = Color.red;
                cbNone = toggle.colors;
                cbNone.normalColor = Color.white;
            }

            ColorBlock coblo = toggle.colors;
            // The colors are compared exactly with Color.yellow and Color.red, so the current
            // state is read correctly only if earlier code set these exact colors.
            if (mode==false && coblo.normalColor == Color.yellow)
            {
                toggle.isOn = false;
                toggle.colors = cbNone;
                popup.OnCheckLayerInteraction(layerI, layerJ, xde_types.core.collision_mode.interaction_mode_none);
                return;
            }

            if (mode==false && coblo.normalColor == Color.red)
            {
                toggle.isOn = true;
                toggle.colors = cbInterference;
                popup.OnCheckLayerInteraction(layerI, layerJ, xde_types.core.collision_mode.interaction_mode_interfere);
                return;
            }
            // Reached when mode is true or the color is neither yellow nor red, for example a
            // white toggle that is being switched on.
            toggle.isOn = true;
            toggle.colors = cbCollision;
            popup.OnCheckLayerInteraction(layerI, layerJ, xde_types.core.collision_mode.interaction_mode_collide);

        }

        public void OnCheckMonitoring(bool check)
        {
            popup.OnCheckMonitoring(layerI, layerJ, check);
        }

        public void OnTiltTargetsFromLayer()
        {
            popup.OnTiltTargetsFromLayer(layerI);
        }
    }
}
