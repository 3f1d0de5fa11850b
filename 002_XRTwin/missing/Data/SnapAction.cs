// XRTwin's own data-model code, missing from the first commit: the action the object snapping tool
// runs its snap through (as the creation actions wrap their creators).
using System;
using UnityEngine;

namespace XRTwin.Data
{
    /// <summary>Puts an entity at a pose through the snapping tool's mover.</summary>
    public class SnapAction
    {
        private readonly Action<SceneEntity, Vector3, Quaternion> m_snap;

        public SnapAction(Action<SceneEntity, Vector3, Quaternion> p_snap)
        {
            m_snap = p_snap;
        }

        public void Do(SceneEntity p_entity, Vector3 p_position, Quaternion p_rotation) => m_snap(p_entity, p_position, p_rotation);
    }
}
