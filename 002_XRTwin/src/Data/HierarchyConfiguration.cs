/*
 * Serializable set of hierarchy-view permissions for an entity type. Default() allows every action
 * and leaves isGlobal off, whereas a plain new HierarchyConfiguration() has all flags false.
 */
using System;

namespace XRTwin.Data
{
    [Serializable]
    public struct HierarchyConfiguration
    {
        public bool canOpenContextMenu;
        public bool canDuplicate;
        public bool canDelete;
        public bool canDrag;
        public bool canInspect;
        public bool canSelect;
        public bool isGlobal;
        public bool canReparentScenePart;

        public static HierarchyConfiguration Default()
        {
            return new HierarchyConfiguration()
            {
                canOpenContextMenu = true,
                canDuplicate = true,
                canDelete = true,
                canDrag = true,
                canInspect = true,
                canSelect = true,
                isGlobal = false,
                canReparentScenePart = true,
            };
        }
    }
}
