/*
 * Creates point-cloud entities from imported files or from saved behaviour data. Saved POINTCLOUD
 * behaviours have their path rebased onto AssetPath using only the file name, the same way
 * CreateEntityFromPath stores new paths. For a new file, a scene object is built under Source with
 * a tree server and collider and loaded from the path with RGB appearance. It is then wrapped in
 * an entity whose point budget is set to POINT_BUDGET and added to the creation selection. Pastes
 * of appearance or point-cloud settings onto a point-cloud entity are handled here; other features
 * fall through to the base paste.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using cysario.unity;

namespace XRTwin.Data
{
    public class PointCloudEntityManager : EntityManager<PointCloudEntity>
    {
        /// <summary>
        /// Four million points, set on each entity created by CreateEntityFromPath; a pasted budget
        /// replaces it.
        /// </summary>
        private const int POINT_BUDGET = 4000000;
        private PointCloudHandler m_pointCloudHandlerCopy;
        private PCAppearanceHandler m_pcAppearanceHandlerCopy;

        public PointCloudEntityManager(string p_iconName, XRModelConfiguration p_xrModelConfiguration)
            : base(p_iconName, p_xrModelConfiguration, props: 50)
        {
        }

        /// <summary>
        /// Opens its own multi-creation operation; OnPointCloudImported opens another around this
        /// call.
        /// </summary>
        public void CreateEntityFromPath(string p_name, string p_path)
        {
            BeginOperation(EntityOperation.MULTI_CREATION);
            // Example: "imports/site.laz" becomes Path.Combine(AssetPath, "site.laz").
            string path = Path.Combine(AssetPath, Path.GetFileName(p_path));
            GameObject pcl = CreatePCLGameObject(p_name, path);
            PointCloudEntity entity = CreateEntity(pcl, null) as PointCloudEntity;
            entity.PointCloudHandler.PointBudget = POINT_BUDGET;
            entity.Path = path;
            m_creation.Selected.Add(entity);
            EndOperation();
        }

        protected override PointCloudEntity CreateEntityFromData(List<Behaviour> p_data)
        {
            PointCloudBehaviour pointCloudBehaviour =
                p_data.FirstOrDefault(p_behaviour => p_behaviour.Feature == Feature.POINTCLOUD) as
                    PointCloudBehaviour;
            pointCloudBehaviour.path = Path.Combine(AssetPath, Path.GetFileName(pointCloudBehaviour.path));

            PointCloudEntity entity = new PointCloudEntity(this);
            entity.CopyFeature(p_data);
            return entity;
        }

        protected override void PasteValue(ContextMenuItem<CopyDataHolder> p_item, Behaviour p_storedBehaviour)
        {
            // For entities that are not point clouds, nothing is pasted, not even through the base
            // method.
            if (p_item.Context.Entity is PointCloudEntity entity)
            {
                switch (p_item.Context.Feature)
                {
                    case Feature.APPEARANCE:
                        if (p_storedBehaviour is PCAppearanceBehaviour pcAppearanceBehaviour)
                        {
                            entity.PCAppearanceHandler.CopyBehaviour(pcAppearanceBehaviour);
                            // Listeners are notified only when the stored behaviour matched the
                            // expected type.
                            OnEntitiesDataUpdated(p_item.Context.Entity);
                        }

                        return;
                    case Feature.POINTCLOUD:
                        if (p_storedBehaviour is PointCloudBehaviour pointCloudBehaviour)
                        {
                            // The stored pointBudjet value is converted to float for the handler.
                            entity.PointCloudHandler.PointBudget = (float)pointCloudBehaviour.pointBudjet;
                            OnEntitiesDataUpdated(p_item.Context.Entity);
                        }

                        return;
                }

                base.PasteValue(p_item, p_storedBehaviour);
            }
        }


        protected override PointCloudEntity CreateEntityFromScenePart(GameObject p_scenePart)
        {
            PointCloudEntity entity = new PointCloudEntity(this);
            entity.BindScenePart(p_scenePart);
            return entity;
        }

        protected override PointCloudEntity CreateEntityForceId(List<Behaviour> p_data, int p_id)
        {
            PointCloudBehaviour pointCloudBehaviour =
                p_data.FirstOrDefault(p_behaviour => p_behaviour.Feature == Feature.POINTCLOUD) as
                    PointCloudBehaviour;
            pointCloudBehaviour.path = Path.Combine(AssetPath, Path.GetFileName(pointCloudBehaviour.path));

            PointCloudEntity entity = new PointCloudEntity(this, p_id);
            entity.CopyFeature(p_data);
            return entity;
        }

        private void OnPointCloudImported(IResourceLoader p_resourceLoader)
        {
            if (p_resourceLoader is not PointCloudLoader pointCloudLoader)
            {
                return;
            }

            BeginOperation(EntityOperation.MULTI_CREATION);
            // The display name comes from the source file without its extension; the path comes
            // from the imported copy.
            CreateEntityFromPath(Path.GetFileNameWithoutExtension(pointCloudLoader.SourceFilePath),
                pointCloudLoader.ImportedFilePath);
            EndOperation();
            // The loader is cleaned up only after the entity has been created from its imported
            // file.
            pointCloudLoader.CleanUp();
        }


        private GameObject CreatePCLGameObject(string p_name, string p_path)
        {
            GameObject pcl = new GameObject(p_name);
            pcl.transform.SetParent(Source);
            OctopclTreeServer treeServer = pcl.AddComponent<OctopclTreeServer>();
            pcl.AddComponent<OctopclTreeCollider>();
            // OctopclAppearance is fetched with GetComponent rather than added, so it must be
            // present on the object after the two AddComponent calls.
            OctopclAbstractAppearance pclShader = pcl.GetComponent<OctopclAppearance>();
            // The file path and appearance are set before Initialize and LoadFile, and the
            // material is updated only after loading.
            treeServer.filePath = p_path;
            pclShader.appearance = Appearance.RGB;
            treeServer.Initialize();
            treeServer.LoadFile();
            pclShader.UpdateMaterial();
            return pcl;
        }
    }
}
