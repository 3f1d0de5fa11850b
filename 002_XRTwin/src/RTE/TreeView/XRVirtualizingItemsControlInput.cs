using Battlehub.UIControls;
using Battlehub.Utils;
using System.Linq;
using UnityEngine;

namespace XRTwin.RTE.TreeView
{
    /// <summary>
    /// The input provider for a Virtualizing items control. 
    /// We need a specific one because the virtualizing items provider does not support
    /// Left/Right Shift buttons.
    /// </summary>
    public class XRVirtualizingItemsControlInput : VirtualizingItemsControlInputProvider
    {
        /// <summary>
        /// Any of the listed keys counts, so right-hand modifiers can be added in the inspector.
        /// </summary>
        public override bool IsFunctionalButtonPressed => MultiselectKeys.Any(p_key => Input.GetKey(p_key));
        public override bool IsFunctional2ButtonPressed => RangeselectKeys.Any(p_key => Input.GetKey(p_key));
        /// <summary>
        /// Cancel is never reported, so the control never cancels on that input.
        /// </summary>
        public override bool IsCancelButtonDown => false;

        [SerializeField] public KeyCode[] MultiselectKeys   = new[] { KeyCode.LeftControl };
        [SerializeField] public KeyCode[] RangeselectKeys   = new[] { KeyCode.LeftShift };
    }
}
