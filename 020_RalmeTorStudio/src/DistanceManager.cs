/*
 * Manages distance monitors between two sets of rigid bodies. It creates each monitor with a
 * DistanceDisplayer beside it, and edits the two target lists by replacing their arrays. Whenever
 * KinematicsManager raises ObjectsChecked, it drops destroyed bodies from those lists. When the
 * simulation reaches the initialised state, it zeroes every monitor's readings. Display settings
 * are written straight to the displayer when no XdeIdentity is attached. Otherwise they go out as
 * RPCs that name the displayer by its index in FindObjectsOfType, so every receiver must list its
 * displayers in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using XdeNetwork;

namespace RalmeTor.Studio
{
    public class DistanceManager : MonoBehaviour
    {
        private XdeScene xdeScene;
        private XdeIdentity xdeIdentity;

        #region API

        #region Initialisation and Simulation

        /// <summary>
        /// Needs an XdeScene in the scene; without one the subscription below throws.
        /// </summary>
        private void Awake()
        {
            xdeScene = FindObjectOfType<XdeScene>();
            // ObjectsChecked is subscribed through the type rather than an instance, so OnDestroy
            // removes this handler to stop calls into a destroyed manager.
            KinematicsManager.ObjectsChecked += CheckObjects;
            xdeScene.SimulationStateChangedEvent += SimulationStateChanged;
            // A null identity selects local mode in the display setters; a present one sends every
            // change as an RPC.
            xdeIdentity = GetComponent<XdeIdentity>();
        }

        private void OnDestroy()
        {
            KinematicsManager.ObjectsChecked -= CheckObjects;
        }

        private void SimulationStateChanged(SIMULATION_STATE state)
        {
            // Zeroing gap and both positions at initialisation keeps readings from an earlier run
            // from being shown before the first new measurement.
            if (state == SIMULATION_STATE.SIMULATION_STATE_INITIALSIED)
            {
                XdeDistanceMonitor[] monitors = FindObjectsOfType<XdeDistanceMonitor>();
                foreach (XdeDistanceMonitor monitor in monitors)
                {
                    monitor.gap = 0.0f;
                    monitor.pos1 = Vector3.zero;
                    monitor.pos2 = Vector3.zero;
                }
            }
        }

        #endregion

        #region Coordination

        /// <summary>
        /// The DistanceDisplayer added here is what the display setters and getters look up; a
        /// monitor made without one ignores them.
        /// </summary>
        public XdeDistanceMonitor CreateDistanceMonitor(Transform parent)
        {
            GameObject go = new GameObject();
            go.transform.parent = parent;
            MetadataManager.SetName(go.transform, "Distance Monitor");
            XdeDistanceMonitor monitor = go.AddComponent<XdeDistanceMonitor>();
            go.AddComponent<DistanceDisplayer>();

            // The new XdeDistanceMonitor fails if there're no target bodies
            // initialized.
            monitor.targetRigidBody1 = new XdeRigidBody[0];
            monitor.targetRigidBody2 = new XdeRigidBody[0];

            return monitor;
        }

        /// <summary>
        /// DestroyImmediate removes the object at once, so a FindObjectsOfType call later in the
        /// same frame no longer counts its displayer.
        /// </summary>
        public void RemoveDistanceMonitor(XdeDistanceMonitor monitor)
        {
            ClearTargets(monitor, targets1: true);
            ClearTargets(monitor, targets1: false);
            DestroyImmediate(monitor.gameObject);
        }

        /// <summary>
        /// Takes every XdeRigidBody at or under target and appends those that are new to both lists
        /// and have an XdeMeshCollider below them. A body therefore never sits in both lists.
        /// Example: of three child bodies, if one is already in the other list and one has no mesh
        /// collider, only the third is added.
        /// </summary>
        public void AddBodyTarget(XdeDistanceMonitor monitor, Transform target, bool addToTargets1)
        {
            if (target == null) return;
            List<XdeRigidBody> targetBodies = new List<XdeRigidBody>();
            targetBodies.AddRange(addToTargets1 ? monitor.targetRigidBody1 : monitor.targetRigidBody2);
            List<XdeRigidBody> otherBodies = new List<XdeRigidBody>();
            otherBodies.AddRange(addToTargets1 ? monitor.targetRigidBody2 : monitor.targetRigidBody1);
            
            // Add new targets.
            foreach (XdeRigidBody body in target.gameObject.GetComponentsInChildren<XdeRigidBody>())
            {
                // Do not add if already present in either target list, or if it
                // doesn't have meshes.
                if (!targetBodies.Contains(body) 
                    && !otherBodies.Contains(body) 
                    && body.GetComponentsInChildren<XdeMeshCollider>().Length > 0)
                    targetBodies.Add(body);
            }

            if (addToTargets1)
                monitor.targetRigidBody1 = targetBodies.ToArray();
            else
                monitor.targetRigidBody2 = targetBodies.ToArray();
        }

        /// <summary>
        /// Removes only from the chosen list. Bodies under target that are not in it are ignored,
        /// and the other list is left as it is.
        /// </summary>
        public void RemoveBodyTarget(XdeDistanceMonitor monitor, Transform target, bool removeFromTargets1)
        {
            if (target == null) return;
            List<XdeRigidBody> targetBodies = new List<XdeRigidBody>();
            targetBodies.AddRange(removeFromTargets1 ? monitor.targetRigidBody1 : monitor.targetRigidBody2);

            // Remove targets.
            foreach (XdeRigidBody body in target.gameObject.GetComponentsInChildren<XdeRigidBody>())
            {
                if (targetBodies.Contains(body))
                    targetBodies.Remove(body);
            }

            if (removeFromTargets1)
                monitor.targetRigidBody1 = targetBodies.ToArray();
            else
                monitor.targetRigidBody2 = targetBodies.ToArray();
        }

        /// <summary>
        /// Replaces the list with an empty array rather than null, the state CreateDistanceMonitor
        /// sets up.
        /// </summary>
        public void ClearTargets(XdeDistanceMonitor monitor, bool targets1)
        {
            if (targets1)
                monitor.targetRigidBody1 = new XdeRigidBody[0];
            else
                monitor.targetRigidBody2 = new XdeRigidBody[0];
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so this prunes bodies deleted since the
        /// last check.
        /// </summary>
        public void CheckObjects()
        {
            XdeDistanceMonitor[] monitors = FindObjectsOfType<XdeDistanceMonitor>();
            for (int i = 0; i < monitors.Length; i++)
            {
                List<XdeRigidBody> targetBodies = new List<XdeRigidBody>();
                targetBodies.AddRange(monitors[i].targetRigidBody1);
                // Walking backwards lets RemoveAt shift only entries already visited.
                for (int j = targetBodies.Count - 1; j >= 0; j--)
                {
                    if (targetBodies[j] == null)
                        targetBodies.RemoveAt(j);
                }
                monitors[i].targetRigidBody1 = targetBodies.ToArray();

                targetBodies.Clear();
                targetBodies.AddRange(monitors[i].targetRigidBody2);
                for (int j = targetBodies.Count - 1; j >= 0; j--)
                {
                    if (targetBodies[j] == null)
                        targetBodies.RemoveAt(j);
                }
                monitors[i].targetRigidBody2 = targetBodies.ToArray();

                RemoveLegacyAdditionalRules(monitors[i]);
            }
        }

        /// <summary>
        /// This one exists to clean XdeDistanceMonitora created in the earlier
        /// stages of soft-xde-studio.
        /// </summary>
        /// <param name="monitor"></param>
        public void RemoveLegacyAdditionalRules(XdeDistanceMonitor monitor)
        {
            // Expects rules[0] to hold at least two groups. Group 0 is removed from the first
            // list's bodies and group 1 from the second's, before the rule leaves the rule set and
            // the component is destroyed.
            XdeAdditionalRules additionalRules = monitor.GetComponent<XdeAdditionalRules>();
            if (additionalRules == null) return;

            // Removes all groups created by the component.
            var rule = additionalRules.rules[0];
            var bGroup = rule.groups[0];
            var tGroup = rule.groups[1];

            for (int i = 0; i < monitor.targetRigidBody1.Length; i ++)
            {
                monitor.targetRigidBody1[i].collisionGroups.Remove(bGroup);
            }
            for (int i = 0; i < monitor.targetRigidBody2.Length; i++)
            {
                monitor.targetRigidBody2[i].collisionGroups.Remove(tGroup);
            }

            additionalRules.RemoveFromRuleSet();
            DestroyImmediate(additionalRules);
        }

        /// <summary>
        /// In network mode the flag is not set here. It arrives through RPCShowDistance like on
        /// every other receiver, looked up by the displayer's index.
        /// </summary>
        public void ShowDistance(XdeDistanceMonitor monitor, bool show)
        {
            DistanceDisplayer displayer = monitor.GetComponent<DistanceDisplayer>();
            if (displayer == null) return;

            if (xdeIdentity == null)
            {
                displayer.showDistance = show;
            }
            else
            {
                xdeIdentity.CallRPC(nameof(RPCShowDistance), XdeRPCMode.XDERPCMODE_ALL, null,
                    GetMonitorId(displayer), show);
            }
        }

        [XdeRPC]
        private void RPCShowDistance(int monitorId, bool show)
        {
            DistanceDisplayer displayer = GetMonitor(monitorId);
            displayer.showDistance = show;
        }

        public void SetLineWidth(XdeDistanceMonitor monitor, float w)
        {
            DistanceDisplayer displayer = monitor.GetComponent<DistanceDisplayer>();
            if (displayer == null) return;

            if (xdeIdentity == null)
            {
                displayer.lineWidth = w;
            }
            else
            {
                xdeIdentity.CallRPC(nameof(RPCSetLineWidth), XdeRPCMode.XDERPCMODE_ALL, null,
                    GetMonitorId(displayer), w);
            }
        }

        [XdeRPC]
        private void RPCSetLineWidth(int monitorId, float w)
        {
            DistanceDisplayer displayer = GetMonitor(monitorId);
            displayer.lineWidth = w;
        }

        public void SetLineColor(XdeDistanceMonitor monitor, Color32 c)
        {
            DistanceDisplayer displayer = monitor.GetComponent<DistanceDisplayer>();
            if (displayer == null) return;

            if (xdeIdentity == null)
            {
                displayer.lineColor = c;
            }
            else
            {
                // The colour travels as four bytes in r, g, b, a order, and RPCSetLineColor
                // rebuilds it in that same order.
                xdeIdentity.CallRPC(nameof(RPCSetLineColor), XdeRPCMode.XDERPCMODE_ALL, null,
                    GetMonitorId(displayer), new byte[] { c.r, c.g, c.b, c.a });
            }
        }

        [XdeRPC]
        private void RPCSetLineColor(int monitorId, byte[] color)
        {
            DistanceDisplayer displayer = GetMonitor(monitorId);
            displayer.lineColor = new Color32(color[0], color[1], color[2], color[3]);
        }

        public void SetWarningDistance(XdeDistanceMonitor monitor, float dist)
        {
            DistanceDisplayer displayer = monitor.GetComponent<DistanceDisplayer>();
            if (displayer == null) return;

            if (xdeIdentity == null)
            {
                displayer.warningDistance = dist;
            }
            else
            {
                xdeIdentity.CallRPC(nameof(RPCSetWarningDistance), XdeRPCMode.XDERPCMODE_ALL, null,
                    GetMonitorId(displayer), dist);
            }
        }

        [XdeRPC]
        private void RPCSetWarningDistance(int monitorId, float dist)
        {
            DistanceDisplayer displayer = GetMonitor(monitorId);
            displayer.warningDistance = dist;
        }

        /// <summary>
        /// Without a displayer each getter returns a default: false, width 0, an all-zero colour,
        /// warning distance 0.
        /// </summary>
        public bool GetShowDistance(XdeDistanceMonitor monitor)
        {
            DistanceDisplayer displayer = monitor.GetComponent<DistanceDisplayer>();
            return displayer == null ? false : displayer.showDistance;
        }

        public float GetLineWidth(XdeDistanceMonitor monitor)
        {
            DistanceDisplayer displayer = monitor.GetComponent<DistanceDisplayer>();
            return displayer == null ? 0.0f : displayer.lineWidth;
        }

        public Color32 GetLineColor(XdeDistanceMonitor monitor)
        {
            DistanceDisplayer displayer = monitor.GetComponent<DistanceDisplayer>();
            return displayer == null ? new Color32() : displayer.lineColor;
        }

        public float GetWarningDistance(XdeDistanceMonitor monitor)
        {
            DistanceDisplayer displayer = monitor.GetComponent<DistanceDisplayer>();
            return displayer == null ? 0.0f : displayer.warningDistance;
        }

        #endregion

        #endregion

        #region Helper Methods

        /// <summary>
        /// The id is the displayer's position in the FindObjectsOfType array, or -1 when it is not
        /// found.
        /// </summary>
        private int GetMonitorId(DistanceDisplayer displayer)
        {
            DistanceDisplayer[] displayers = FindObjectsOfType<DistanceDisplayer>();
            return Array.IndexOf(displayers, displayer);
        }

        /// <summary>
        /// Indexes the same kind of array on the receiving side, so sender and receiver must hold
        /// the same displayers in the same order.
        /// </summary>
        private DistanceDisplayer GetMonitor(int displayerId)
        {
            DistanceDisplayer[] displayers = FindObjectsOfType<DistanceDisplayer>();
            return displayers[displayerId];
        }

        #endregion
    }

    /// <summary>
    /// Has no members, so adding it to an object changes nothing in this class.
    /// </summary>
    public class KinematicsCuller : MonoBehaviour
    {

    }
}
