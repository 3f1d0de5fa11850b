/*
 * Unity button whose interactable flag is set via an overridable method.
 */
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    public class UIButton : Button
    {
        public virtual void SetInteractable(bool p_interactable)
        {
            interactable = p_interactable;
        }
    }
}
