/*
 * Serializable set of inspector permissions for an entity type. CanTransform is true when at least
 * one of move, rotate or scale is allowed. Default() allows everything except removing components.
 * A plain new InspectorConfiguration() has all flags false, including CanTransform.
 */
using System;

namespace XRTwin.Data
{
    [Serializable]
    public struct InspectorConfiguration
    {
        public bool canRename;
        public bool canHide;
        public bool canCopyValues;
        public bool canPastValues;
        public bool canRemoveComponent;
        public bool canMove;
        public bool canRotate;
        public bool canScale;

        public bool CanTransform
        {
            get
            {
                return canMove || canRotate || canScale;
            }
        }

        public static InspectorConfiguration Default()
        {
            return new InspectorConfiguration()
            {
                canCopyValues = true,
                canPastValues = true,
                canRemoveComponent = false,
                canMove = true,
                canRotate = true,
                canScale = true,
                canRename = true,
                canHide = true,
            };
        }
    }
}
