// Stand-in for Battlehub.UIControls.VirtualizingItemsControlInputProvider (Battlehub Runtime
// Editor): which modifier keys the item controls read for multi and range selection.
using UnityEngine;

namespace Battlehub.UIControls
{
    public class VirtualizingItemsControlInputProvider : MonoBehaviour
    {
        public virtual bool IsFunctionalButtonPressed => Input.GetKey(KeyCode.LeftControl);
        public virtual bool IsFunctional2ButtonPressed => Input.GetKey(KeyCode.LeftShift);
        public virtual bool IsCancelButtonDown => Input.GetKeyDown(KeyCode.Escape);
    }
}
