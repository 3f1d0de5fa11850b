/*
 * Draws red outlines on monitored rigid bodies that touch something, and on the other bodies they
 * touch, each frame while display is on. Simulation stop turns display off and clears the
 * outlines. Simulation start sets display from displayAtStart. EnableDisplay refreshes the target
 * list before changing the flag, and Update reads the monitor's body and collider lists side by
 * side. Objects whose mesh renderers are all off are shown while outlined and hidden again when
 * cleared; hiddenState records which ones.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Collision.Monitoring;
using QuickOutline;

using System.Collections.Generic;
namespace RalmeTor.Studio
{
    /// <summary>
    /// This class helps to visualize if body is collision in real-time.
    /// 
    /// It observes a XdeColliderMonitor instance and highlights collided rigidbodies with a red outline.
    /// </summary>
    public
    class CollisionMonitorDisplayer : MonoBehaviour
    {
        /// <summary>
        /// Monitor to observe.
        /// </summary>
        public XdeColliderMonitor monitor;
        /// <summary>
        /// Only EnableDisplay writes this, and Update does nothing while it is false.
        /// </summary>
        bool display;
        public bool Display { get { return display; } }

        /// <summary>
        /// Whether to display outlines when the simulation starts
        /// </summary>
        public bool displayAtStart = true;

        /// <summary>
        /// Replaced on every EnableDisplay call, so changes to the monitor's other targets are
        /// picked up only then.
        /// </summary>
        private List<XdeRigidBody> targets = new List<XdeRigidBody>();

        private XdeScene xdeScene;
        void Awake()
        {
            //Collect XdeScene instance.
            xdeScene = FindObjectOfType<XdeScene>();
            // An XdeScene must exist in the scene or this line throws; OnDestroy removes the
            // handler again.
            xdeScene.SimulationStateChangedEvent += SimulationStateChangedEvent;
        }

        void OnDestroy()
        {
            xdeScene.SimulationStateChangedEvent -= SimulationStateChangedEvent;
        }

        private void SimulationStateChangedEvent(SIMULATION_STATE state)
        {
            if (state == SIMULATION_STATE.STOPPED)
            {
                EnableDisplay(false);
            }
            else if (state == SIMULATION_STATE.STARTED)
            {
                EnableDisplay(displayAtStart);
            }
        }

        /// <summary>
        /// Objects with no enabled MeshRenderer that were forced visible when outlined. An object
        /// with no MeshRenderer at all also ends up here, though showing or hiding it changes
        /// nothing.
        /// </summary>
        List<GameObject> hiddenState = new List<GameObject>();
        private void Update()
        {
            if (!display)
                return;

            //Visualize monitor.
            //source
            for (int i = 0; i < monitor.BodyColliders.Count; i++)
            {
                // Index i of BodyColliders is read together with index i of bodies, so bodies
                // needs at least as many entries as BodyColliders.
                if (monitor.BodyColliders[i].colliders.Count > 0)
                {
                    AddOutlines(monitor.bodies[i].gameObject, Color.red);
                }
                else
                {
                    ClearOutlines(monitor.bodies[i].gameObject);
                }
            }
            //targets
            for (int i = 0; i < targets.Count; i++)
            {
                // A target turns red if it appears in any monitored body's collider list. For
                // example, if body 0 touches nothing and body 1 touches this target, the search
                // stops at j = 1.
                bool isFound = false;

                for (int j = 0; j < monitor.BodyColliders.Count; j++)
                {
                    if (monitor.BodyColliders[j].colliders.Contains(targets[i]))
                    {
                        isFound = true;
                        break;
                    }
                }

                if (isFound)
                {
                    AddOutlines(targets[i].gameObject, Color.red);
                }
                else
                {
                    ClearOutlines(targets[i].gameObject);
                }
            }
        }

        public void EnableDisplay(bool enable)
        {
            // Targets are refreshed first, so the clear below walks the new list.
            targets = RigidBodyManager.GetOtherTargets(monitor);

            display = enable;

            if (!display)
                ClearOutlines();
        }

        private void AddOutlines(GameObject target, Color color)
        {

            if (target == null)
            {
                return;
            }

            foreach (var renderer in target.transform.GetComponentsInChildren<Renderer>())
            {
                // An existing Outline is reused, so calling this every frame does not stack
                // components; the width is fixed at 6.
                Outline outlineComponent = renderer.GetComponent<Outline>();
                if (outlineComponent == null)
                    outlineComponent = renderer.gameObject.AddComponent<Outline>();

                outlineComponent.OutlineColor = color;
                outlineComponent.OutlineWidth = 6;
            }
            //Mechanism to visualize possibly hidden mesh renderer.


            if (!IsObjectVisible(target.transform))
            {
                // The mesh renderers are turned on so the outlined object can be seen, and the
                // object is added to hiddenState only once.
                ShowTarget(target.transform, true);
                if (!hiddenState.Contains(target))
                    hiddenState.Add(target);
            }
        }


        private void ClearOutlines(GameObject target)
        {

            if (target == null)
            {
                return;
            }

            foreach (var outline in target.transform.GetComponentsInChildren<Outline>())
            {
                // Removes every Outline under the target, including ones this class did not add.
                DestroyImmediate(outline);
            }


            // Only objects this class forced visible are hidden again; objects that were already
            // visible keep their state.
            if (hiddenState.Contains(target))
            {
                ShowTarget(target.transform, false);
                hiddenState.Remove(target);
            }
        }


        private void ClearOutlines()
        {
            for (int i = 0; i < monitor.bodies.Count; i++)
                ClearOutlines(monitor.bodies[i].gameObject);
            for (int i = 0; i < targets.Count; i++)
                ClearOutlines(targets[i].gameObject);
        }


        private void ShowTarget(Transform target, bool show)
        {
            if (target == null)
            {
                return;
            }


            foreach (var meshRenderer in target.GetComponentsInChildren<MeshRenderer>())
            {
                meshRenderer.enabled = show;
            }
        }


        private static bool IsObjectVisible(Transform target)
        {
            if (target == null)
            {
                return false;
            }

            MeshRenderer[] rendererComponents = target.GetComponentsInChildren<MeshRenderer>();
            // A target with no MeshRenderer counts as not visible.
            if (rendererComponents.Length == 0)
            {
                return false;
            }

            foreach (var meshRenderer in rendererComponents)
            {
                if (meshRenderer.enabled)
                    return true;
            }
            return false;
        }
    }


}
