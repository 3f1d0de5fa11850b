// XRTwin's own data-model code, missing from the first commit: the creation actions the node and
// model managers run their creation through.
using System;

namespace XRTwin.Data
{
    /// <summary>Creates an empty node through the manager's creator (at the root: no parent entity).</summary>
    public class CreateNodeAction
    {
        private readonly Func<bool, bool, SceneEntity, SceneEntity> m_create;

        public CreateNodeAction(Func<bool, bool, SceneEntity, SceneEntity> p_create)
        {
            m_create = p_create;
        }

        public SceneEntity Do(bool p_shouldBeSelected, bool p_shouldBeAttached)
        {
            return m_create(p_shouldBeSelected, p_shouldBeAttached, null);
        }
    }

    /// <summary>Creates a primitive model through the manager's creator (at the root: no parent entity).</summary>
    public class CreatePrimitiveAction
    {
        private readonly Func<ModelManager.PrimitiveType, bool, bool, SceneEntity, SceneEntity> m_create;

        public CreatePrimitiveAction(Func<ModelManager.PrimitiveType, bool, bool, SceneEntity, SceneEntity> p_create)
        {
            m_create = p_create;
        }

        public SceneEntity Do(ModelManager.PrimitiveType p_primitiveType, bool p_shouldBeSelected, bool p_shouldBeAttached)
        {
            return m_create(p_primitiveType, p_shouldBeSelected, p_shouldBeAttached, null);
        }
    }
}
