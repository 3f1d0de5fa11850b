/*
 * Reads and writes the physical parameters of the XdeRigidBody on a given Transform, and falls
 * back to a neutral default or does nothing when the transform is null or has no body. It also
 * runs the body's async dynamic-parameter computation and composite persistence-file generation,
 * which share one static flag so a call made while either is running is dropped. It manages
 * persistence files on disk and the deprecated mark, either for one body or for every body that
 * owns mesh colliders under a hierarchy, and it adds or removes sliding-velocity and
 * velocity-monitor components. A collision monitor is a GameObject holding one rule with two
 * collision groups, and a body becomes a target by carrying one of those groups. First-group
 * bodies are also listed in monitor.bodies, while second-group bodies are never stored and are
 * found again each time by scanning the scene for the second group.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Collision.Monitoring;
using RalmeTor.Core.Monitoring;
using cysario.unity.utils;
using xde_types.core;


namespace RalmeTor.Studio
{

    public static class RigidBodyManager
    {
        /// <summary>
        /// Static and process-wide, shared by ComputeDynamicParametersAsync and
        /// GenerateMeshPersistenceFileAsync across all targets, so while one body is computing, a
        /// request for any other body is also dropped.
        /// </summary>
        static bool computing = false;

        /// <summary>
        /// This is the validity check used by most methods below: it returns false when target is
        /// null or has no component of type T, and otherwise hands back the component found on the
        /// target's own GameObject.
        /// </summary>
        public static bool IsPartValid<T>(Transform target, out T result) where T : Component
        {
            result = (target != null) ? target.GetComponent<T>() : default;
            return result != null;
        }

        /// <summary>
        /// Get-or-add: an existing component of the type is returned as is, so repeated calls never
        /// stack duplicates; the implicit bool test treats a destroyed component as missing.
        /// </summary>
        public static Component CreateComponent(GameObject go, System.Type type)
        {
            Component result = go.GetComponent(type);
            if (!result)
                result = go.AddComponent(type);

            return result;
        }

        /// <summary>
        /// Destruction is immediate rather than deferred to the end of the frame, so the component
        /// is already gone when the caller continues; nothing happens if it is absent.
        /// </summary>
        public static void RemoveComponent(GameObject go, System.Type type)
        {
            Component component = go.GetComponent(type);
            if (component)
                GameObject.DestroyImmediate(component);
        }


        // Parameters

        // Mass
        public static double GetMassValue(Transform target)
        {
            // Every getter follows this shape: with no body it returns a neutral value (0, false,
            // a zero vector, a default matrix), and otherwise it returns the body's field
            // unchanged.
            if (!IsPartValid(target, out XdeRigidBody body))
                return 0.0;

            return body.mass;
        }

        // Weight
        public static bool GetWeightEnabled(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return false;

            return body.weightEnabledOnStart;
        }

        // Overwrite COG 
        public static bool GetOverwriteCog(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return false;

            return body.overwriteCOG;
        }

        //CoG
        public static Vector3 GetCog(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return Vector3.zero;

            return body.centerOfGravity;
        }

        // Custom MOI
        public static bool GetCustomMomentsOfInertia(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return false;

            return body.customMomentsOfInertia;
        }


        // Define Full MOI
        public static bool GetDefineFullInertia(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return false;

            return body.defineFullInertiaMatrix;
        }


        // MOI - Diagonal
        public static Vector3 GetInertiaMoments(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return Vector3.zero;

            return body.momentsOfInertia;
        }

        // MOI - Axes
        public static Matrix3 GetInertiaAxes(Transform target)
        {
            // Unlike the other getters, the fallback for the axes is the identity matrix rather
            // than zeros.
            if (!IsPartValid(target, out XdeRigidBody body))
                return Matrix3.identity();

            return body.inertiaAxes;
        }

        // MOI - Matrix
        public static Matrix3s GetInertiaMatrix(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return new Matrix3s();

            // A null inertiaMatrix on an existing body is replaced by a new Matrix3s, so this
            // getter never returns null.
            Matrix3s m = target.GetComponent<XdeRigidBody>().inertiaMatrix;
            return (m != null) ? m : new Matrix3s();
        }


        // Composite Offset
        public static double GetCompositeOffset(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return 0.0;

            return body.compositeOffset;
        }

        // Persistence File
        public static bool GetPersistenceUse(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return false;

            return body.useMeshColliderPersistence;
        }


        // Parameters SET

        // Mass
        public static void SetMassValue(Transform target, double value)
        {
            // Every setter is a silent no-op when the target has no body, and none of them report
            // that to the caller.
            if (!IsPartValid(target, out XdeRigidBody body))
                return;

            // Negative input is clamped to zero: -2.5 stores 0.0, and 3.0 stores 3.0; NaN also
            // fails the comparison and stores 0.0.
            body.mass = value >= 0.0 ? value : 0.0;
        }

        // Weight
        public static void SetWeightEnabled(Transform target, bool value)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;

            body.weightEnabledOnStart = value;
        }

        // Overwrite COG 
        public static void SetOverwriteCog(Transform target, bool value)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;

            body.overwriteCOG = value;
        }

        //CoG
        public static void SetCog(Transform target, Vector3 value)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;

            body.centerOfGravity = value;
        }

        // Custom MOI
        public static void SetCustomMomentsOfInertia(Transform target, bool value)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;

            body.customMomentsOfInertia = value;
        }


        // Define Full MOI
        public static void SetDefineFullInertia(Transform target, bool value)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;

            body.defineFullInertiaMatrix = value;
        }


        // MOI - Diagonal
        public static void SetInertiaMoments(Transform target, Vector3 value)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;

            body.momentsOfInertia = value;
        }

        // MOI - Axes
        public static void SetInertiaAxes(Transform target, Matrix3 value)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;

            body.inertiaAxes = value;
        }

        // MOI - Matrix
        public static void SetInertiaMatrix(Transform target, Matrix3s value)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;

            body.inertiaMatrix = value;
        }


        // Composite Offset
        public static void SetCompositeOffset(Transform target, double value)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;

            // Same clamp as the mass setter: any value that is not at least zero, NaN included, is
            // stored as 0.0.
            body.compositeOffset = value >= 0.0 ? value : 0.0;
        }


        // Persistence File
        public static void SetPersistenceUse(Transform target, bool use)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;

            body.useMeshColliderPersistence = use;
        }


        // Computing

        // Computers

        public static async Task ComputeDynamicParametersAsync(Transform target)
        {
            // A concurrent call is dropped rather than awaited. The flag is reset when the
            // computation ends, whether it completes normally or throws.
            if (!IsPartValid(target, out XdeRigidBody body) || computing)
                return;

            // The flag is raised before the first await, so a second call that arrives while this
            // one is suspended sees it and returns at once.
            computing = true;
            try
            {
                await body.ComputeDynamicParametersAsync();
            }
            finally
            {
                computing = false;
            }
        }

        public static async Task GenerateMeshPersistenceFileAsync(Transform target, string folder)
        {
            // Generation needs the body to have mesh-collider persistence turned on, and it is
            // skipped while any other computation holds the shared flag.
            if (!IsPartValid(target, out XdeRigidBody body) || !body.useMeshColliderPersistence || computing)
                return;

            computing = true;
            try
            {
                await body.GenerateCompositePersistenceFileAsync();
            }
            finally
            {
                computing = false;
            }
        }

        public static void RemoveMeshPersistenceFile(Transform target, string folder)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;
            if (!body.useMeshColliderPersistence)
                return;

            // The path is joined with a forward slash, so folder "out" and PersistenceFilename "p"
            // give "out/p"; the existence check makes a missing file a no-op rather than an
            // exception.
            string fullPath = folder + "/" + body.PersistenceFilename;
            if (File.Exists(fullPath))
                File.Delete(fullPath);
        }

        // Full hierarchy, for use at exports
        public static void RemoveMeshPersistenceFileOfHierarchy(Transform target, string folder)
        {
            // If the folder does not exist, the whole hierarchy is skipped before any body is
            // collected.
            if (target == null || !Directory.Exists(folder))
                return;

            // Each mesh collider maps to the nearest XdeRigidBody on itself or an ancestor, which
            // may sit above target; the set keeps a body that owns several colliders from being
            // handled more than once.
            HashSet<XdeRigidBody> bodies = new HashSet<XdeRigidBody>();
            XdeMeshCollider[] cols = target.GetComponentsInChildren<XdeMeshCollider>();
            foreach (XdeMeshCollider c in cols)
            {
                var b = c.GetComponentInParent<XdeRigidBody>();
                if (b != null)
                    bodies.Add(b);
            }

            foreach (XdeRigidBody b in bodies)
            {
                // Bodies without persistence are skipped here, and RemoveMeshPersistenceFile
                // applies the same test again for each body.
                if (!b.useMeshColliderPersistence)
                    continue;

                RemoveMeshPersistenceFile(b.transform, folder);
            }
        }


        /// <summary>
        /// Unlike removal, this does not check useMeshColliderPersistence, so it reports a file on
        /// disk even when persistence is off for the body.
        /// </summary>
        public static bool ExistsMeshPersistenceFile(Transform target, string folder)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return false;

            string fullPath = folder + "/" + body.PersistenceFilename;
            return File.Exists(fullPath);
        }

        public static void MarkPersistenceAsDeprecated(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;
            if (!body.useMeshColliderPersistence)
                return;

            // The body is only marked when persistence is in use; the call always passes true, and
            // nothing in this class clears the mark.
            body.MarkPersistenceAsDeprecated(true);
        }

        public static void MarkPersistenceAsDeprecatedForHierarchy(Transform target)
        {
            if (target == null)
                return;

            // Bodies are collected the same way as for file removal: the nearest body above each
            // mesh collider, deduplicated by the set.
            HashSet<XdeRigidBody> bodies = new HashSet<XdeRigidBody>();
            XdeMeshCollider[] cols = target.GetComponentsInChildren<XdeMeshCollider>();
            foreach (XdeMeshCollider c in cols)
            {
                var b = c.GetComponentInParent<XdeRigidBody>();
                if (b != null)
                    bodies.Add(b);
            }

            foreach (XdeRigidBody b in bodies)
            {
                if (!b.useMeshColliderPersistence)
                    continue;

                MarkPersistenceAsDeprecated(b.transform);
            }
        }

        /// <summary>
        /// Reads the flag that MarkPersistenceAsDeprecated sets, and returns false when there is no
        /// body.
        /// </summary>
        public static bool IsPersistenceDeprecated(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return false;

            return body.deprecatedPersistence;
        }


        // Sliding Velocity support

        public static void AddSlidingVelocity(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBody body))
                return;

            // An object that already has a sliding-velocity component keeps it untouched, so there
            // is at most one per GameObject, and this method only creates one.
            if (IsPartValid(target, out XdeRigidBodySlidingVelocity vel))
                return;

            XdeRigidBodySlidingVelocity slidingVel = target.gameObject.AddComponent<XdeRigidBodySlidingVelocity>();
            slidingVel.targetBody = body;
            // A new component starts at velocity 0.1 along Vector3.forward (0, 0, 1), and it is
            // bound to this target's own body.
            slidingVel.velocity = 0.1f;
            slidingVel.direction = Vector3.forward;
        }


        public static void RemoveSlidingVelocity(Transform target)
        {
            if (!IsPartValid(target, out XdeRigidBodySlidingVelocity component))
                return;

            // The web-service sliding controller for the target is detached before the component
            // is destroyed.
            WebserviceManager.RemoveWSSlidingControllerFromTarget(target);
            GameObject.DestroyImmediate(component);
        }

        /// <summary>
        /// The sliding setters and getters act only when the component exists; otherwise setters do
        /// nothing, and getters return 0 or a zero vector.
        /// </summary>
        public static void SetSlidingVelocity(Transform target, float vel)
        {
            if (IsPartValid(target, out XdeRigidBodySlidingVelocity component))
                component.velocity = vel;
        }

        public static void SetSlidingDirection(Transform target, Vector3 dir)
        {
            if (IsPartValid(target, out XdeRigidBodySlidingVelocity component))
                component.direction = dir;
        }

        public static float GetSlidingVelocity(Transform target)
        {
            if (IsPartValid(target, out XdeRigidBodySlidingVelocity component))
                return component.velocity;

            return 0.0f;
        }

        public static Vector3 GetSlidingDirection(Transform target)
        {
            if (IsPartValid(target, out XdeRigidBodySlidingVelocity component))
                return component.direction;

            return Vector3.zero;
        }



        // Velocity Monitor support

        public static XdeRigidBodyVelocityMonitor AddVelocityMonitorToTarget(Transform target)
        {
            // Returns null when the target has no body; because CreateComponent reuses existing
            // components, a repeated call keeps the same monitor and displayer and only rebinds
            // targetBody.
            if (!IsPartValid(target, out XdeRigidBody body))
                return null;

            XdeRigidBodyVelocityMonitor monitor = CreateComponent(target.gameObject, typeof(XdeRigidBodyVelocityMonitor)) as XdeRigidBodyVelocityMonitor;
            monitor.targetBody = body;

            // display
            CreateComponent(target.gameObject, typeof(VelocityDisplayer));

            return monitor;
        }


        public static void RemoveVelocityMonitorFromTarget(Transform target)
        {
            if (target == null)
                return;

            // The displayer is removed before the monitor it displays; a target without either is
            // simply left unchanged.
            RemoveComponent(target.gameObject, typeof(VelocityDisplayer));
            RemoveComponent(target.gameObject, typeof(XdeRigidBodyVelocityMonitor));
        }




        // Collision support
        // A Collision monitor includes bodies from two separate targets.

        // The monitor creates a rule set with one rule which contains two collision groups. 
        // A group is set true/false when a collision is triggered. The link between
        // a rule and a collision is made via the targets (bodies). They hold a reference
        // to collision groups (not rules).
        // When creating a collision monitor, the groups are created in monitor's rule set
        // and assigned to the targets.
        // When deleting a collision monitor, the groups are removed from all targets, as 
        // this assures that their information is removed from solver level (via core sdk).


        public static XdeColliderMonitor CreateCollisionMonitor(Transform parent)
        {
            // The monitor gets its own GameObject under parent; a null parent leaves it at the
            // scene root.
            GameObject g = new GameObject();
            g.transform.parent = parent;
            MetadataManager.SetName(g.transform, "Collision Monitor");

            XdeColliderMonitor monitor = g.AddComponent<XdeColliderMonitor>();

            CollisionMonitorDisplayer displayer = g.AddComponent<CollisionMonitorDisplayer>();
            displayer.monitor = monitor;

            XdeAdditionalRules rules_holder = g.AddComponent<XdeAdditionalRules>();

            // The rule and both groups are in-memory ScriptableObject instances whose names are
            // built from g.name at this point.
            XdeCollisionRule rule = ScriptableObject.CreateInstance<XdeCollisionRule>();
            XdeCollisionGroup group1 = ScriptableObject.CreateInstance<XdeCollisionGroup>();
            XdeCollisionGroup group2 = ScriptableObject.CreateInstance<XdeCollisionGroup>();

            rule.name = g.name + " rule";
            group1.name = g.name + " group1";
            group2.name = g.name + " group2";

            rule.groups.Add(group1);
            rule.groups.Add(group2);
            // Groups are added in this order, so group1 is index 0 and group2 is index 1; the rest
            // of the class relies on this through rules[0].groups[0], rules[0].groups[1] and
            // GetInfo(0, 1).
            rule.UpdateMatrix();

            CGInfo info = new CGInfo();
            info.groupA = group1;
            info.groupB = group2;
            // Starting interaction mode between the two groups; SetMonitorMode replaces it later
            // through GetInfo(0, 1).
            info.mode = collision_mode.COLLISION_MODE_MASTER_GROUP_B;

            rule.AddInfo(info, rule.GetGroupIndex(group1), rule.GetGroupIndex(group2));

            rules_holder.rules.Add(rule);
            // The rule is added to the holder before IntegrateToRuleSet, so the rule set receives
            // the rule together with its group pair.
            rules_holder.IntegrateToRuleSet();

            // A group-pair monitor is created that watches interferences between exactly the two
            // new groups, using the ALL filter.
            XdeCollisionGroupsMonitor mon = g.AddComponent<XdeCollisionGroupsMonitor>();
            mon.enableMonitoring = true;
            mon.filter = monitoring_filter.MONITORING_FILTER_ALL;
            mon.type = monitoring_type.MONITORING_TYPE_INTERFERENCES;
            XdeCollisionGroupsMonitor.GroupPair group_pair;
            group_pair.groupA = group1;
            group_pair.groupB = group2;
            mon.groupPairs = new XdeCollisionGroupsMonitor.GroupPair[1] { group_pair };

            monitor.groupMonitor = mon;


            return monitor;
        }


        public static void RemoveCollisionMonitor(XdeColliderMonitor monitor)
        {
            // remove bodies from targets
            ClearTargets(monitor, true);
            // Both sides are cleared before the groups are removed from the rule set, so no body
            // still points at a group that is being torn down.
            ClearTargets(monitor, false);

            // remove rule from rules pack in studio
            XdeAdditionalRules holder = monitor.GetComponent<XdeAdditionalRules>();
            // FindObjectOfType returns the first XdeCollisionRuleSet found, and only the groups of
            // the monitor's first rule are removed from it.
            GameObject.FindObjectOfType<XdeCollisionRuleSet>().RemoveGroups(holder.rules[0].groups);

            // delete gameObject and components
            GameObject.DestroyImmediate(monitor.gameObject);
        }


        // Must be called after onload (RegStudioMonitors)
        public static void EnableCollisionMonitorsDisplay()
        {
            // Each active displayer is switched to its own displayAtStart setting.
            CollisionMonitorDisplayer[] displayers = GameObject.FindObjectsOfType<CollisionMonitorDisplayer>();
            foreach (CollisionMonitorDisplayer disp in displayers)
                disp.EnableDisplay(disp.displayAtStart);
        }


        /// <summary>
        /// A target contributes every XdeRigidBody under it. A body is skipped if it has no
        /// XdeMeshCollider in its subtree or is already a target on either side, so a body never
        /// carries both groups of one monitor.
        /// </summary>
        public static void AddBodyTarget(XdeColliderMonitor monitor, Transform target, bool addToTargets1)
        {
            if (target == null)
                return;

            // The second side is computed once, before the loop, by scanning the scene for the
            // second group.
            List<XdeRigidBody> otherBodies = GetOtherTargets(monitor);

            // add group to bodies
            XdeRigidBody[] targetBodies = target.GetComponentsInChildren<XdeRigidBody>();
            foreach (XdeRigidBody body in targetBodies)
            {
                // The child search also counts mesh colliders that belong to nested child bodies,
                // so a body with no collider of its own can still pass.
                if (body.GetComponentsInChildren<XdeMeshCollider>().Length == 0)
                    continue;

                if (monitor.bodies.Contains(body) || otherBodies.Contains(body))
                    continue;

                XdeCollisionRule rule = monitor.GetComponent<XdeAdditionalRules>().rules[0];

                XdeCollisionGroup group = addToTargets1 ? rule.groups[0] : rule.groups[1];
                // The group goes onto the body through KinematicsManager; only first-side bodies
                // are also listed in monitor.bodies.
                KinematicsManager.AddBodyGroup(body, rule, group);

                if (addToTargets1)
                    monitor.bodies.Add(body);
            }

            if (addToTargets1)
            {
                // After first-side additions, the contact and interference monitors are rebuilt
                // and then initialised, in that order.
                monitor.CreateContactMonitors();
                monitor.CreateInterferenceMonitors();
                monitor.InitBodyMonitors();
            }
        }

        public static void RemoveBodyTarget(XdeColliderMonitor monitor, Transform target, bool removeFromTargets1)
        {
            // In this version, an entity can be deleted entirely (ExportManager), thus
            // invoking RemoveBodyTarget for all remaining targets of the collision monitor.
            // So the target removal will lead many to be already removed. Ignore those ones.
            if (target == null)
                return;

            // Removal mirrors addition: a first-side body must be listed in monitor.bodies, and a
            // second-side body must currently carry the second group.
            XdeCollisionRule rule = monitor.GetComponent<XdeAdditionalRules>().rules[0];
            XdeCollisionGroup group = removeFromTargets1 ? rule.groups[0] : rule.groups[1];

            List<XdeRigidBody> otherBodies = GetOtherTargets(monitor);

            XdeRigidBody[] targetBodies = target.GetComponentsInChildren<XdeRigidBody>();
            foreach (XdeRigidBody body in targetBodies)
            {
                if (removeFromTargets1 && !monitor.bodies.Contains(body))
                    continue;

                if (!removeFromTargets1 && !otherBodies.Contains(body))
                    continue;

                body.collisionGroups.Remove(group);

                if (removeFromTargets1)
                {
                    monitor.bodies.Remove(body);

                    // Leaving the first side also destroys that body's contact and interference
                    // monitors, and the monitor is initialised again after the loop.
                    GameObject.DestroyImmediate(body.GetComponent<XdeContactsMonitor>());
                    GameObject.DestroyImmediate(body.GetComponent<XdeInterferencesMonitor>());
                }
            }

            if (removeFromTargets1)
                monitor.InitBodyMonitors();
        }

        public static void ClearTargets(XdeColliderMonitor monitor, bool targets1)
        {
            // The first side is cleared from the monitor.bodies list, which is then emptied and
            // re-initialised; the second side is found by scanning the scene because it is not
            // stored anywhere.
            XdeCollisionRule rule = monitor.GetComponent<XdeAdditionalRules>().rules[0];
            XdeCollisionGroup group = targets1 ? rule.groups[0] : rule.groups[1];

            if (targets1)
            {
                for (int i = 0; i < monitor.bodies.Count; i++)
                {
                    monitor.bodies[i].collisionGroups.Remove(group);

                    GameObject.DestroyImmediate(monitor.bodies[i].GetComponent<XdeContactsMonitor>());
                    GameObject.DestroyImmediate(monitor.bodies[i].GetComponent<XdeInterferencesMonitor>());
                }

                monitor.bodies.Clear();
                monitor.InitBodyMonitors();
            }
            else
            {
                List<XdeRigidBody> otherBodies = GetOtherTargets(monitor);
                for (int i = 0; i < otherBodies.Count; i++)
                {
                    otherBodies[i].collisionGroups.Remove(group);
                }
            }
        }

        public static void RemoveContactMonitors(Transform body)
        {
            // Each per-body monitor is destroyed only if present; body itself must not be null.
            XdeContactsMonitor mon1 = body.GetComponent<XdeContactsMonitor>();
            if (mon1 != null)
                GameObject.DestroyImmediate(mon1);

            XdeInterferencesMonitor mon2 = body.GetComponent<XdeInterferencesMonitor>();
            if (mon2 != null)
                GameObject.DestroyImmediate(mon2);
        }

        public static void CheckTargets(XdeColliderMonitor monitor)
        {
            // Iterating backwards keeps RemoveAt from skipping elements: for [A, destroyed, B],
            // i=2 keeps B, i=1 removes the destroyed entry, and i=0 keeps A.
            for (int i = monitor.bodies.Count - 1; i >= 0; i--)
            {
                if (monitor.bodies[i] == null)
                    monitor.bodies.RemoveAt(i);
            }

            monitor.InitBodyMonitors();
        }


        public static void CheckCollisionMonitorTargets()
        {
            XdeColliderMonitor[] monitors = GameObject.FindObjectsOfType<XdeColliderMonitor>();
            // Clears stale entries from every collision monitor in the scene, one monitor at a
            // time.
            for (int i = 0; monitors != null && i < monitors.Length; i++)
                CheckTargets(monitors[i]);
        }


        /// <summary>
        /// Returns the bodies that carry the monitor's second group, found by scanning every
        /// XdeRigidBody in the scene, so each call costs bodies times groups; a null monitor gives
        /// an empty list.
        /// </summary>
        public static List<XdeRigidBody> GetOtherTargets(XdeColliderMonitor monitor)
        {
            List<XdeRigidBody> otherBodies = new List<XdeRigidBody>();
            if (monitor == null)
                return otherBodies;

            XdeCollisionRule rule = monitor.GetComponent<XdeAdditionalRules>().rules[0];
            XdeCollisionGroup group = rule.groups[1];

            XdeRigidBody[] all_bodies = GameObject.FindObjectsOfType<XdeRigidBody>();
            foreach (XdeRigidBody body in all_bodies)
            {
                for (int j = 0; j < body.collisionGroups.Count; j++)
                {
                    // The Contains check keeps a body listed once even if the group appears more
                    // than once in its list.
                    if (body.collisionGroups[j] == group && !otherBodies.Contains(body))
                        otherBodies.Add(body);
                }
            }

            return otherBodies;
        }


        public static void EnableDisplay(XdeColliderMonitor monitor, bool enable)
        {
            // Does nothing when the monitor is null or has no displayer; the getters below return
            // false in the same cases.
            var displayer = monitor?.GetComponent<CollisionMonitorDisplayer>();
            if(displayer != null)
                displayer.EnableDisplay(enable);
        }

        public static bool GetDisplay(XdeColliderMonitor monitor)
        {
            var displayer = monitor?.GetComponent<CollisionMonitorDisplayer>();
            if (displayer != null)
                return displayer.Display;

            return false;
        }

        public static void EnableDisplayAtStart(XdeColliderMonitor monitor, bool enable)
        {
            var displayer = monitor?.GetComponent<CollisionMonitorDisplayer>();
            if (displayer != null)
                displayer.displayAtStart = enable;
        }

        public static bool GetDisplayAtStart(XdeColliderMonitor monitor)
        {
            var displayer = monitor?.GetComponent<CollisionMonitorDisplayer>();
            if (displayer != null)
                return displayer.displayAtStart;

            return false;
        }


        // Interaction Configuration

        public static void SetMonitorMode(XdeColliderMonitor monitor, collision_mode interaction)
        {
            // The rule is taken out of the rule set, its mode is changed, and then it is
            // integrated again, so the rule set receives the new mode; a null monitor is ignored.
            if (monitor == null)
                return;

            XdeAdditionalRules group_holder = monitor.GetComponent<XdeAdditionalRules>();

            group_holder.RemoveFromRuleSet();
            XdeCollisionRule rule = group_holder.rules[0];
            // GetInfo(0, 1) is the pair formed by the two groups created in
            // CreateCollisionMonitor, the only pair that rule holds.
            rule.GetInfo(0, 1).mode = interaction;
            group_holder.IntegrateToRuleSet();
        }

        public static collision_mode GetMonitorMode(XdeColliderMonitor monitor)
        {
            // A null monitor reports COLLISION_MODE_NONE instead of reading a rule.
            if (monitor == null)
                return collision_mode.COLLISION_MODE_NONE;

            XdeAdditionalRules group_holder = monitor.GetComponent<XdeAdditionalRules>();
            XdeCollisionRule rule = group_holder.rules[0];
            return rule.GetInfo(0, 1).mode;
        }
    }
}
