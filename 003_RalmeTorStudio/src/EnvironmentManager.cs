 /*
  * Keeps one environment under the ObjectManager's scene objects. The environment is built from a
  * template list and marked by an EnvironmentSingleton whose TemplateId records its template, or
  * -1 for an empty placeholder. SwitchEnvironmentType instantiates a template, tags it and adds
  * the two cullers throughout, gives every rigid body the shared collision group and contact
  * material, and shows or hides its mesh colliders for the current physics engine. The previous
  * environment is removed by EnvironmentSingleton.Awake, which runs when the new marker is added.
  * Imported settings, deletion of all targets and engine changes reach it through events
  * subscribed in Awake.
  */
 using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core.Collision;
using cysario.unity.util;
using System;
using xde_types.core;

namespace RalmeTor.Studio
{
    /// <summary>
    /// ONLY ONE component instance should be added into a scene
    /// </summary>
    public class EnvironmentManager : MonoBehaviour
    {

        /// <summary>
        /// Indexed by template id; a null slot or an id outside the list makes
        /// SwitchEnvironmentType build the empty placeholder instead.
        /// </summary>
        public List<GameObject> environmentTemplates = new List<GameObject>();

        private ObjectManager objectManager;
        private PhysicsEngineSettings physicsEngine;
        private ApplicationSettings applicationSettings;

        /// <summary>
        /// Replaces the collision groups of every rigid body in a newly loaded environment; the
        /// contact material below is assigned the same way.
        /// </summary>
        public XdeCollisionGroup collisionGroup;
        public XdeContactMaterial xdeContactMaterial;

        /// <summary>
        /// Overwritten from imported settings; when true, RefreshEnvironment switches to
        /// environmentStartId.
        /// </summary>
        public bool loadEnvironmentAtStart = true;
        public int environmentStartId = 0;

        public delegate void EnvironmentChangedHandler();

        public event EnvironmentChangedHandler EnvironmentChanged;


        #region Monobehaviour functions
        /// <summary>
        /// All three lookups must find an object, since the subscriptions below use them directly;
        /// OnDestroy removes the same handlers.
        /// </summary>
        void Awake()
        {
            // Get the object
            objectManager = FindObjectOfType<ObjectManager>();
            physicsEngine = FindObjectOfType<PhysicsEngineSettings>();
            applicationSettings = FindObjectOfType<ApplicationSettings>();
            physicsEngine.PhysicsEngineChanged += OnEngineChanged;
            applicationSettings.SettingsImported += OnSettingsImported;
            // After all targets are deleted, the start environment is loaded again if
            // loadEnvironmentAtStart allows it.
            objectManager.AllTargetDeleted += RefreshEnvironment;
        }

        void OnSettingsImported()
        {
            loadEnvironmentAtStart = ApplicationSettings.settings.envLoadAtStart;
            environmentStartId = ApplicationSettings.settings.envStartId;
            RefreshEnvironment();
        }

        void RefreshEnvironment()
        {
            if(loadEnvironmentAtStart)
                SwitchEnvironmentType(environmentStartId);
        }

        void OnDestroy()
        {
            physicsEngine.PhysicsEngineChanged -= OnEngineChanged;
            applicationSettings.SettingsImported -= OnSettingsImported;
            objectManager.AllTargetDeleted -= RefreshEnvironment;
        }
        #endregion

        #region Environment
        public int GetEnvironmentType()
        {
            // The first marker found under the scene objects decides the answer; -1 means either
            // no marker or the empty placeholder.
            EnvironmentSingleton envSingleton = objectManager.sceneObjects.GetComponentInChildren<EnvironmentSingleton>();
            if (envSingleton != null)
            {
                return envSingleton.TemplateId;
            }
            else
                return -1;
        }

        public void CallEnvironmentChanged()
        {
            if (EnvironmentChanged != null)
                EnvironmentChanged();
        }

        public void SwitchEnvironmentType(int templateId)
        {
            int currentId = GetEnvironmentType();

            // Requesting the current id does nothing, so a request for -1 with no marker at all
            // also returns here without creating a placeholder.
            if (templateId == currentId)
                return;

            if (templateId >= 0 && templateId < environmentTemplates.Count && environmentTemplates[templateId] != null) //Change to desired environment map
            {
                GameObject newEnvironment = Instantiate(environmentTemplates[templateId]);
                newEnvironment.transform.parent = objectManager.sceneObjects.transform;

                // Adding the marker runs its Awake at once, which destroys the first marker found
                // when two exist; the old environment sits before this newly parented one, so the
                // old one is removed.
                EnvironmentSingleton newSingleton = newEnvironment.AddComponent<EnvironmentSingleton>();
                newSingleton.TemplateId = templateId;

                UpdateTags(newEnvironment);
                ConfigureEnvironment(newEnvironment);
                // Applies the current engine's mesh collider visibility to the new colliders.
                OnEngineChanged();
            }
            else //Destroy current environment -> set environmentType to EMPTY (templateId = -1)
            {
                // Destroyed immediately so the placeholder marker's Awake counts only itself.
                EnvironmentSingleton oldSingleton = objectManager.sceneObjects.GetComponentInChildren<EnvironmentSingleton>();
                if (oldSingleton != null)
                {
                    DestroyImmediate(oldSingleton.gameObject);
                }

                GameObject newEnvironment = new GameObject("EmptyEnvironment");
                newEnvironment.transform.parent = objectManager.sceneObjects.transform;
                newEnvironment.AddComponent<EnvironmentSingleton>().TemplateId = -1;

                // The marker's Awake and TemplateId setter also raise EnvironmentChanged, so
                // listeners may be notified more than once per switch.
                CallEnvironmentChanged();
            }
        }

        /// <summary>
        /// Add the selectable tag to all childs of the provided gameobject
        /// </summary>
        /// <param name="go"></param>
        void UpdateTags(GameObject go)
        {
            go.tag = objectManager.selectionFilterTag;
            // Each object in the hierarchy also receives an AssemblyCuller and a KinematicsCuller
            // unless it already has one.
            if(go.GetComponent<AssemblyCuller>() == null)
            {
                AssemblyCuller ac = go.AddComponent<AssemblyCuller>();
            }
            if(go.GetComponent<KinematicsCuller>() == null)
            {
                KinematicsCuller kc = go.AddComponent<KinematicsCuller>();
            }
            foreach(Transform child in go.transform)
            {
                UpdateTags(child.gameObject);
            }
        }

        void ConfigureEnvironment(GameObject envGO)
        {
            RalmeTor.Core.XdeRigidBody[] rbs = envGO.GetComponentsInChildren<RalmeTor.Core.XdeRigidBody>();
            for (int i = 0; i < rbs.Length; i++)
            {
                // Clearing first leaves exactly one group on each body, the shared collisionGroup.
                rbs[i].collisionGroups.Clear();
                rbs[i].collisionGroups.Add(collisionGroup);
                rbs[i].contactMaterial = xdeContactMaterial;
            }
        }

        private void OnEngineChanged()
        {
            EnvironmentSingleton envSingleton = objectManager.sceneObjects.GetComponentInChildren<EnvironmentSingleton>();
            if (envSingleton != null)
            {
                RalmeTor.Core.XdeScene xdeScene = FindObjectOfType<RalmeTor.Core.XdeScene>();
                // The true argument includes inactive colliders, so colliders hidden earlier can
                // be shown again.
                RalmeTor.Core.XdeMeshCollider[] colliders = envSingleton.GetComponentsInChildren<RalmeTor.Core.XdeMeshCollider>(true);
                foreach (var collider in colliders)
                {
                    // Mesh colliders stay active for every engine except BULLET.
                    collider.gameObject.SetActive(xdeScene.engine != collision_solver.BULLET);
                }
            }
        }
        #endregion
    }
}
