// XRTwin's own code, missing from the first commit: the scene controller that owns the file
// loaders (image, video, audio, point cloud) while a project is open and joins each to the
// entity manager that turns its loaded file into an entity.
using System.Collections.Generic;
using UnityEngine;

namespace XRTwin.Data
{
    public class ResourceController : MonoBehaviour
    {
        [SerializeField] private XRApplication m_application;

        private readonly List<KeyValuePair<IResourceLoader, IEntityManager>> m_bindings = new List<KeyValuePair<IResourceLoader, IEntityManager>>();

        /// <summary>Entering design (launcher to design): one loader per media manager, registered on it.</summary>
        public void InitializeLoaders()
        {
            UnsubscribeEvent();
            DataModelManagers l_managers = m_application.DataModel.Managers;
            Bind(new ImageLoader(), l_managers.Images);
            Bind(new VideoLoader(), l_managers.Videos);
            Bind(new AudioLoader(), l_managers.Audios);
            Bind(new PointCloudLoader(), l_managers.PointClouds);
        }

        /// <summary>Leaving design for the launcher: the managers stop listening to the loaders.</summary>
        public void UnsubscribeEvent()
        {
            foreach (KeyValuePair<IResourceLoader, IEntityManager> l_binding in m_bindings)
                l_binding.Value.UnregisterLoader(l_binding.Key);
            m_bindings.Clear();
        }

        private void Bind(IResourceLoader p_loader, IEntityManager p_manager)
        {
            p_manager.RegisterLoader(p_loader);
            m_bindings.Add(new KeyValuePair<IResourceLoader, IEntityManager>(p_loader, p_manager));
        }
    }
}
