using System;
using RalmeTor.Core;
using UnityEngine;
using UnityStandIn;
using Zenject;

namespace RalmeTor.Core.Tests
{
    /// <summary>
    /// A test on a scene holding an XdeScene, the objects a test adds under it, and a SceneContext
    /// running XdeCoreInstaller, loaded through the Unity host as the program loads its scenes.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected GameObject m_root;
        protected XdeScene m_scene;
        protected DiContainer m_container;

        protected SceneTest() => Host.Reset();

        public virtual void Dispose() => Host.Reset();

        protected void Load(Action build)
        {
            Host.RegisterScene("Simulation", _ =>
            {
                var context = new GameObject("SceneContext").AddComponent<SceneContext>();
                context.Installers = new MonoInstaller[] { context.gameObject.AddComponent<XdeCoreInstaller>() };
                m_root = new GameObject("Scene");
                m_scene = m_root.AddComponent<XdeScene>();
                build();
            });
            Host.LoadScene("Simulation");
            m_container = UnityEngine.Object.FindObjectOfType<SceneContext>().Container;
            Host.Step();
        }

        protected T Add<T>(string name, Vector3 position = default) where T : UnityEngine.Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(m_root.transform);
            go.transform.position = position;
            return go.AddComponent<T>();
        }
    }
}
