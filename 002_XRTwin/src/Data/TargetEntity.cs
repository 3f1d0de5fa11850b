/*
 * A scene entity of type KEYPOINT that makes sure it carries the TARGET feature and owns its own
 * TargetPointHandler. That handler is built on the entity's own transform, with no point Transform
 * and no XdeAsbStep. Values from another handler are copied field by field into the owned one
 * rather than replacing it, so the handler stays bound to this entity's transform.
 */
using UnityEngine;
using RalmeTor.Assembly;

namespace XRTwin.Data
{
    public class TargetEntity : SceneEntity
    {
        private TargetPointHandler m_targetPointHandler;

        public override EntityType EntityType => EntityType.KEYPOINT;

        /// <summary>
        /// Access to target point behavior
        /// </summary>
        public TargetPointHandler TargetPointHandler
        {
            get { return m_targetPointHandler;  }
            // Writes into the handler created by ConfigureHandlers, so it needs that step to have
            // run first; the incoming handler is only read and never kept.
            private set
            {
                // Copy everything but not the reference since this is an outside reference
                m_targetPointHandler.Distance = value.Distance;
                m_targetPointHandler.MainAxis = value.MainAxis;
                m_targetPointHandler.Angle1 = value.Angle1;
                m_targetPointHandler.Angle1Symmetry = value.Angle1Symmetry;
                m_targetPointHandler.Angle2 = value.Angle2;
                m_targetPointHandler.Angle2Symmetry = value.Angle2Symmetry;
                m_targetPointHandler.Alignment = value.Alignment;
                m_targetPointHandler.Welding = value.Welding;
                m_targetPointHandler.PreUnfix = value.PreUnfix;
            }
        }

        internal TargetEntity(IEntityManagerInternal p_manager) : base(p_manager)
        {
        }

        internal TargetEntity(IEntityManagerInternal p_manager, int p_id) : base(p_manager, p_id)
        {
        }

        protected override void ConfigureFeatures()
        {
            base.ConfigureFeatures();

            // The check keeps TARGET from being added a second time when base.ConfigureFeatures
            // has already added it.
            if (!HasFeature(Feature.TARGET))
            {
                AddFeature(Feature.TARGET);
            }
        }

        protected override void ConfigureHandlers()
        {
            // Runs before the handler is built, so the base handler setup is in place when
            // m_transformHandler.Transform is read below.
            base.ConfigureHandlers();

            // No reference to initial point data
            m_targetPointHandler = new TargetPointHandler((Transform)null, m_transformHandler.Transform, (XdeAsbStep)null);
        }
    }
}
