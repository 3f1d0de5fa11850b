/*
 * Shows the name of the object manager's current target and creates Unity primitives of the type
 * picked in a dropdown. The target label is refreshed on enable and on every TargetChanged event
 * while the popup is active.
 */
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    public class PrimitivesPopup : Popup
    {
        #region VARIABLE

        ObjectManager objectManager;
        Text targetName; Dropdown primitiveDropdown;

        #endregion VARIABLE

        #region MONO

        void Awake()
        {
            #region COMPONENTS

            objectManager = FindObjectOfType<ObjectManager>();

            #endregion COMPONENTS

            #region TARGET PANEL

            targetName = transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();

            #endregion TARGET PANEL

            #region PRIMITIVE PANEL

            primitiveDropdown = transform.Find("PrimitiveDropdown").GetComponent<Dropdown>();

            #endregion PRIMITIVE PANEL
        }

        void OnEnable()
        {
            // The handler is subscribed while enabled and removed in OnDisable. A hidden popup
            // therefore does not update, and reopening adds no duplicate handler.
            objectManager.TargetChanged += RefreshTargetPanel;

            RefreshTargetPanel();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshTargetPanel;
        }

        #endregion MONO

        #region REFRESH TARGET PANEL

        void RefreshTargetPanel()
        {
            // Object name
            Transform target = objectManager.CurrentTarget;
            // With no target, or a target carrying the manipulation filter tag, the label shows NA
            // instead of a name.
            targetName.text = target != null && !target.CompareTag(objectManager.manipulationFilterTag) ? target.name : "NA";
        }

        #endregion REFRESH TARGET PANEL

        #region TARGET PANEL

        #endregion TARGET PANEL

        #region PRIMITIVE PANEL

        public void OnCreatePrimitive()
        {
            // The dropdown index is cast straight to PrimitiveType, so the option order must
            // follow the enum: 0 Sphere, 1 Capsule, 2 Cylinder, 3 Cube, 4 Plane, 5 Quad.
            objectManager.CreatePrimitive((PrimitiveType)primitiveDropdown.value);
        }

        #endregion PRIMITIVE PANEL
    }
}
