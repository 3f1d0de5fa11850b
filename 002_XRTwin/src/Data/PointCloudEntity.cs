/*
 * Scene entity of type POINTCLOUD that adds POINTCLOUD and APPEARANCE features and wraps their
 * behaviours and its scene object in handlers. These are a point cloud transform handler, a
 * PointCloudHandler and a PCAppearanceHandler bound to the OctopclAppearance component.
 * ConfigureScenePart reads the tree server from m_pointcloudHandler, so ConfigureHandlers must
 * have run first. It then loads the file named by the behaviour's path.
 */
using System.IO;
using UnityEngine;
using cysario.unity;

namespace XRTwin.Data
{
    [RequireComponent(typeof(OctopclTree))]
    public class PointCloudEntity : SceneEntity
    {
        private PointCloudHandler m_pointcloudHandler;
        private PCAppearanceHandler m_pcAppearanceHandler;

        public override EntityType EntityType => EntityType.POINTCLOUD;

        public PointCloudHandler PointCloudHandler
        {
            get => m_pointcloudHandler;
            // Assignments are ignored; the handler is created only in ConfigureHandlers.
            set { }
        }

        /// <summary>
        /// Hides Entity.Path: here it is the file path held by the PointCloudBehaviour, while an
        /// Entity reference still gives the hierarchy path.
        /// </summary>
        public string Path
        {
            get
            {
                TryGetBehaviour(Feature.POINTCLOUD, out PointCloudBehaviour l_behaviour);
                return l_behaviour.path;
            }
            set
            {
                TryGetBehaviour(Feature.POINTCLOUD, out PointCloudBehaviour l_behaviour);
                l_behaviour.path = value;
            }
        }

        internal PointCloudEntity(IEntityManagerInternal p_manager)
            : base(p_manager)
        { }

        internal PointCloudEntity(IEntityManagerInternal p_manager, int p_id)
            : base(p_manager, p_id)
        { }

        /// <summary>
        /// Get the Pointcloud appearance handler.
        /// </summary>
        public PCAppearanceHandler PCAppearanceHandler
        {
            get => m_pcAppearanceHandler;
            set
            {
                // Copies five settings into the existing handler instead of replacing it, so the
                // handler keeps its OctopclAppearance link. The handler must already have been
                // created by ConfigureHandlers.
                m_pcAppearanceHandler.Shape = value.Shape;
                m_pcAppearanceHandler.IsAutomaticSize = value.IsAutomaticSize;
                m_pcAppearanceHandler.SplatSize = value.SplatSize;
                m_pcAppearanceHandler.Colors = value.Colors;
                m_pcAppearanceHandler.Gradient = value.Gradient;
            }
        }

        protected override void ConfigureFeatures()
        {
            base.ConfigureFeatures();

            if (!HasFeature(Feature.POINTCLOUD))
            {
                AddFeature(Feature.POINTCLOUD);
            }

            if (!HasFeature(Feature.APPEARANCE))
            {
                AddFeature(Feature.APPEARANCE);
            }
        }

        protected override void ConfigureHandlers()
        {
            base.ConfigureHandlers();

            TryGetBehaviour(Feature.TRANSFORM, out TransformBehaviour l_transformBehaviour);
            // Overwrites m_transformHandler with a PointCloudTransformHandler over the TRANSFORM
            // behaviour and the scene part's transform.
            m_transformHandler = new PointCloudTransformHandler(l_transformBehaviour, ScenePart.transform, HierarchyConfiguration);

            TryGetBehaviour(Feature.POINTCLOUD, out PointCloudBehaviour l_pointcloudBehaviour);
            m_pointcloudHandler = new PointCloudHandler(l_pointcloudBehaviour, ScenePart.transform);

            TryGetBehaviour(Feature.APPEARANCE, out PCAppearanceBehaviour l_pcAppearanceBehaviour);
            var l_octopcl = ScenePart.GetComponent<OctopclAppearance>();
            m_pcAppearanceHandler = new PCAppearanceHandler( l_octopcl , l_pcAppearanceBehaviour);
        }

        protected override void ConfigureScenePart(GameObject p_scenePart)
        {
            // Loads only when the server's current file path does not exist on disk, after
            // pointing it at the behaviour's path.
            if(!File.Exists(m_pointcloudHandler.OctopclTreeServer.filePath))
            {
                m_pointcloudHandler.OctopclTreeServer.filePath = Path;
                m_pointcloudHandler.OctopclTreeServer.LoadFile();
            }
        }
    }
}
