// Stand-in for Battlehub.RTHandles.BaseHandle (Battlehub Runtime Editor): the base of the
// transform gizmos (position, rotation, scale). A drag moves its targets; BeginDrag, Drag and
// Drop report the drag to listeners.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Battlehub.RTHandles
{
    [Serializable]
    public class BaseHandleUnityEvent : UnityEvent<BaseHandle> { }

    public class BaseHandle : MonoBehaviour
    {
        public BaseHandleUnityEvent BeginDrag = new BaseHandleUnityEvent();
        public BaseHandleUnityEvent Drag = new BaseHandleUnityEvent();
        public BaseHandleUnityEvent Drop = new BaseHandleUnityEvent();

        public Transform[] Targets { get; set; } = new Transform[0];
        public bool IsDragging { get; private set; }

        public void BeginDragging()
        {
            IsDragging = true;
            BeginDrag.Invoke(this);
        }

        /// <summary>Moves every target by p_offset (world space) and reports the drag.</summary>
        public void DragBy(Vector3 p_offset)
        {
            foreach (Transform target in Targets)
                target.position += p_offset;
            Drag.Invoke(this);
        }

        public void EndDragging()
        {
            IsDragging = false;
            Drop.Invoke(this);
        }
    }
}
