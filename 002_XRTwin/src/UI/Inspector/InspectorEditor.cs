/*
 * Base class for inspector editors. ActivateEditor sets IsActivated before calling OnActivation,
 * and DeactivateEditor calls OnDeactivation before clearing it, so both hooks run while the editor
 * counts as active.
 */
using System.Collections.Generic;
using XRTwin.Data;

namespace XRTwin.UI.Inspector
{
    using UnityEngine;

    public abstract class InspectorEditor : MonoBehaviour
    {
        public void ActivateEditor(IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            IsActivated = true;
            OnActivation(p_entities, p_index);
        }

        public void DeactivateEditor()
        {
            OnDeactivation();
            IsActivated = false;
        }
        
        public virtual void SetRestrictedMode(bool p_isRestricted)
        {
            // Before activation, restriction changes are dropped, so OnRestrictionChanged only
            // runs after OnActivation has supplied targets.
            if (!IsActivated) return;
            OnRestrictionChanged(p_isRestricted);
        }

        public virtual void ApplyMode(XRApplicationMode p_mode)
        {
        }

        protected bool IsActivated { get; set; }

        public int Index { get; set; }

        protected abstract void OnActivation(IEnumerable<SceneEntity> p_entities, int p_index = 0);

        protected abstract void OnDeactivation();

        protected virtual void OnRestrictionChanged(bool p_isRestricted)
        {
        }
    }
}
