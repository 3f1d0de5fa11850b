/*
 * Turns scene objects into simulated parts and back: physicalizing adds mesh colliders under the
 * object, a configured rigid body, a joint of the requested kind and an assembly-part marker, and
 * dephysicalizing strips these plus web service, monitor, keypoint and robot links. A part's type
 * is never stored here; GetPartType derives it each time from the first joint component on the
 * object, and every getter and setter dispatches on that result, returning a default or doing
 * nothing when the type does not carry the property. Structural changes raise TargetPhysicalized
 * and, when asked, CheckObjects, which runs checks in other managers and then raises
 * ObjectsChecked. The two inspector-hidden arrays map each PartType to a collision group and
 * contact material, and only the instance overload of PhysicalizeTarget and CheckRigidBodyLayers
 * read them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using cysario.unity.math;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Device;
using RalmeTor.Core.Monitoring;
using RalmeTor.Assembly;
using xde_types.core;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Physicalizes and dephysicalizes parts of the scene, and reads or edits the properties of their joints, monitors and controllers.
    /// </summary>
    public class KinematicsManager : MonoBehaviour
    {
        /// <summary>
        /// Collision group for each PartType, indexed by the enum's integer value. Lookups clamp
        /// the index to the last slot, so a short array still returns an entry. For example, HINGE
        /// (3) uses slot 3, but with only two slots it would use slot 1. Entries can be null; Awake
        /// only warns about them.
        /// </summary>
        [HideInInspector]
        public XdeCollisionGroup[] collisionGroups = new XdeCollisionGroup[8];
        /// <summary>
        /// Contact material for each PartType, sized to the number of enum names (eight). It is
        /// indexed the same clamped way as collisionGroups.
        /// </summary>
        [HideInInspector]
        public XdeContactMaterial[] xdeContactMaterials = new XdeContactMaterial[Enum.GetNames(typeof(PartType)).Length];

        /// <summary>
        /// Enum values double as indices into collisionGroups and xdeContactMaterials, so
        /// reordering or inserting members shifts which group and material each type receives. NONE
        /// is what GetPartType returns when no recognised joint is found.
        /// </summary>
        public enum PartType
        {
            NONE = 0,
            MOBILE = 1,
            FIXED = 2,
            HINGE = 3,
            PRISMATIC = 4,
            MAPPED = 5,
            BALL = 6,
            HELICAL = 7,
        }

        /// <summary>
        /// Static event raised as the last step of CheckObjects, after all of its checks have run.
        /// </summary>
        public delegate void ObjectsCheckedHandler();
        /// <summary>
        /// The event sent when some rigid body properties/links have been altered
        /// <summary>
        public static event ObjectsCheckedHandler ObjectsChecked;

        /// <summary>
        /// Static event raised with the target and its new type. It fires with NONE on
        /// dephysicalization, and it also fires when a non-NONE type is re-applied unchanged.
        /// </summary>
        public delegate void TargetPhysicalizedHandler(Transform target, PartType type);
        /// <summary>
        /// The event sent when an object got physicalized
        /// <summary>
        public static event TargetPhysicalizedHandler TargetPhysicalized;
        //===========================

        void Awake()
        {
            
            // Awake only logs warnings. It does not resize or fill the array, so later clamped
            // lookups still run and can hand out a null group.
            if (collisionGroups.Length != Enum.GetNames(typeof(PartType)).Length)
                Debug.LogWarning("Kinematics Manager collision groups don't have the correct size. This might be a problem.");
            for(int i = 0;i < collisionGroups.Length; i++)
            {
                if(collisionGroups[i] == null)
                    Debug.LogWarning("Kinematics Manager collision group id "+i+" is not defined.");
            }
        }

        /// <summary>
        /// Checks couplings, collision monitor targets, keypoints, interest points and the assembly scenario, then raises ObjectsChecked
        /// <summary>
        public static void CheckObjects()
        {
            // Couplings that have lost a body are destroyed first, and the other managers run
            // their checks afterwards. ObjectsChecked fires only after all five calls have
            // returned.
            CheckInternalPDCouplings();
            RigidBodyManager.CheckCollisionMonitorTargets();
            ScenarioManager.CheckKeypointParents();
            ScenarioManager.CheckInterestPoints();
            ScenarioManager.CheckAssemblyScenario();
            ObjectsChecked?.Invoke();
        }
        //---------

        /// <summary>
        /// Adds "XdeAsbPart" components on the parts , and on targets of couplings, within the given branch of the scenegraph.<br/>
        /// This does not physicalize anything, it only makes sure that the parts are registered as candidates for assembly motion.<br/>
        /// <seealso cref="PhysicalizeTarget(Transform, PartType, bool)"/><br/>
        /// <seealso cref="XdeAsbPart"/><br/>
        /// </summary>
        /// <param name="root">The root object of the assembly.</param>
        public static void CheckAsbParts(GameObject root)
        {
            // Every rigid body under root, including root itself, gets an XdeAsbPart if it lacks
            // one. No joint, collider or rigid body is added here.
            XdeRigidBody[] rbs = root.GetComponentsInChildren<XdeRigidBody>();
            foreach (var rb in rbs)
            {
                if (rb.GetComponent<XdeAsbPart>() == null)
                    rb.gameObject.AddComponent<XdeAsbPart>();
            }

            XdeCartesianPDcoupling[] couplings = root.GetComponentsInChildren<XdeCartesianPDcoupling>();
            foreach (var coupling in couplings)
            {
                // H_ref may point to an object outside root's branch. It still receives the
                // marker, and a null H_ref is skipped.
                if (coupling.H_ref != null && coupling.H_ref.GetComponent<XdeAsbPart>() == null)
                    coupling.H_ref.gameObject.AddComponent<XdeAsbPart>();
            }
        }

        /// <summary>
        /// Checks all rigid bodies within the given branch of the scenegraph, and assigns them the proper collision layers.<br/>
        /// This is meant to be run when we're unsure about what layer the rigid bodies have.<br/>
        /// This doesn't guarantee to be working because layers may have been altered by the user.<br/>
        /// <seealso cref="collisionGroups"/><br/>
        /// </summary>
        /// <param name="root">The root object of the assembly.</param>
        public void CheckRigidBodyLayers(GameObject root)
        {
            // For each rigid body, the part type is taken from its joint. Dead group entries are
            // dropped, groups used by any scene collision rule are stripped, and the type's group
            // and contact material are then applied.
            XdeRigidBody[] rigidBodies = root.GetComponentsInChildren<XdeRigidBody>();
            foreach (XdeRigidBody rigidBody in rigidBodies)
            {
                int type = (int)GetPartType(rigidBody.transform);
                // Iterating backwards keeps RemoveAt from shifting entries that have not been
                // visited yet. A forward loop would skip the element after each removal.
                for (int i = rigidBody.collisionGroups.Count - 1; i >= 0; i--)
                {
                    var group = rigidBody.collisionGroups[i];
                    if (group == null)
                        rigidBody.collisionGroups.RemoveAt(i);
                }

                // The first XdeCollisionRuleSet found in the scene is looked up again for every
                // rigid body. Its rules decide which groups count as type groups to strip.
                var rules = UnityEngine.Object.FindObjectOfType<XdeCollisionRuleSet>();
                // A group is removed as soon as any rule lists it. For example, groups [G1,
                // Custom], where only G1 appears in a rule, become [Custom], and the type's group
                // is then appended.
                for (int i = rigidBody.collisionGroups.Count - 1; i >= 0; i--)
                {
                    XdeCollisionGroup group = rigidBody.collisionGroups[i];
                    for(int j=0;j< rules.rules.Count; j++)
                    {
                        if(rules.rules[j].groups.Contains(group))
                        {
                            rigidBody.collisionGroups.RemoveAt(i);
                            break;
                        }
                    }
                }
                // The type index is clamped to the array ends. A BALL part (6) with the default
                // eight-slot arrays uses slot 6 for both the group and the material.
                rigidBody.collisionGroups.Add(collisionGroups[Mathf.Min(collisionGroups.Length - 1, type)]);
                rigidBody.contactMaterial = xdeContactMaterials[Mathf.Min(xdeContactMaterials.Length - 1, type)];
            }
        }

        /// <summary>
        /// Removes all additional rules within the given branch of the scenegraph.<br/>
        /// <seealso cref="XdeAdditionalRules"/><br/>
        /// </summary>
        /// <param name="root">The root object of the assembly.</param>
        public static void RemoveAdditionalRules(GameObject root)
        {
            // Each XdeAdditionalRules component under root, root included, takes itself out of the
            // rule set. The components themselves are not destroyed here.
            var rules = root.GetComponentsInChildren<XdeAdditionalRules>();
            foreach(var r in rules)
            {
                r.RemoveFromRuleSet();
            }
        }

        //========================
        //------------------------
        //Low level API functions-
        //------------------------
        //========================

        public void PhysicalizeTarget(Transform target, PartType type, bool checkObjects = true)
        {
            // The current and requested types are resolved to array slots before delegating. For
            // example, switching a HINGE part to FIXED passes group slot 2, previous group slot 3
            // and material slot 2. The previous group is what the joint-change branch removes from
            // the rigid body.
            PartType currentType = GetPartType(target);
            XdeCollisionGroup group = collisionGroups[Mathf.Min(collisionGroups.Length - 1, (int)type)];
            XdeCollisionGroup previousGroup = collisionGroups[Mathf.Min(collisionGroups.Length - 1, (int)currentType)];
            XdeContactMaterial material = xdeContactMaterials[Mathf.Min(xdeContactMaterials.Length - 1, (int)type)];

            PhysicalizeTarget(target, type, group, previousGroup, material, checkObjects);
        }

        /// <summary>
        ///     Physicalize or dephysicalize the given target with the given type (all other types are treated as mobile ones)<para/>
        ///     This includes:<br/>
        ///     - Creating/removing a Rigid-Body (pre-configured)<br/>
        ///     - Creating/removing a Joint(s) if the type is different than mobile(pre-configured)<br/>
        ///     - Creating/removing XdeAsbPart<br/>
        ///     - Creating/removing a (mesh) collider<br/>
        ///     - Checking objects (if checkObjects is true)<br/>
        /// <br/>
        /// <seealso cref="PhysicalizeTarget(Transform, PartType, bool)"/><br/>
        /// <seealso cref="XdeRigidBody"/><br/>
        /// <seealso cref="XdeJoint"/><br/>
        /// <seealso cref="XdeAsbPart"/><br/>
        /// </summary>
        /// <param name="target">A Transform that has or will have a XdeRigidBody component</param>
        /// <param name="type">The type of the joint to be created</param>
        /// <param name="checkObjects">Activate or desactivate checkObjects function</param>
        public static void PhysicalizeTarget(Transform target, PartType type, XdeCollisionGroup collisionGroup, XdeCollisionGroup formerCollisionGroup, XdeContactMaterial contactMaterial, bool checkObjects = true)
        {
            // GetPartType returns NONE for a null target, so calling it before the null check is
            // harmless.
            PartType currentType = GetPartType(target);

            if (target == null)
                return;

            // NO CHANGE
            if (type == currentType)
            {
                // Re-applying NONE to an unphysicalized object does nothing, and no event is
                // raised.
                if (type != PartType.NONE)
                {
                    // Same-type path: it deletes the hierarchy's mesh persistence files, adds
                    // colliders only where none exist yet, and raises TargetPhysicalized. It never
                    // swaps components and never calls CheckObjects.
                    PhysicsEngineSettings settings = UnityEngine.Object.FindObjectOfType<PhysicsEngineSettings>();
                    if (settings != null)
                            RigidBodyManager.RemoveMeshPersistenceFileOfHierarchy(target, settings.PersistenceFolder);
                    //reset the colliders
                    //the colliders might not be resetted because we have run a function that does not affect types, for instance setSlidingVelocity
                    //in that case, we must reinitialize them because we might have changed the mesh child of the part through the GUI
                    CreateXdeColliders(target.gameObject);
                    TargetPhysicalized?.Invoke(target, type);
                }
                return;
            }

            // These refusals come after the same-type branch, so a culled object, a tracker or a
            // robot part that keeps its type still goes through the collider refresh above.
            if (target.GetComponent<KinematicsCuller>() != null)
            {
                Debug.Log("Cannot physicalize forbidden objects (KinematicsCuller).");
                return;
            }

            if (target.GetComponent<OpenVRTransform>() != null)
            {
                Debug.Log("Cannot physicalize a tracker. Remove tracker first.");
                return;
            }

            // IsPartOfRobot needs a rigid body on the target, so an unphysicalized object under a
            // robot passes this check.
            if (IsPartOfRobot(target))
            {
                Debug.Log("Cannot physicalize or dephysicalize a robot. Remove XdeRobot first");
                return;
            }
            //-----------


            //DEPHYSICALIZING

            if (type == PartType.NONE)
            {
                // checkObjects is passed through, so the caller also controls whether
                // dephysicalization runs CheckObjects.
                DephysicalizeTarget(target, checkObjects);
                return;
            }
            //----------

            //CHANGING TYPE OF JOINT

            //CASE OF A BODY FIRST
            if (!IsPartPhysicalized(target))
            {
                // Body-first branch: the target has no rigid body yet. CreateComponent reuses a
                // component that is already present, so any leftover joint of the requested kind
                // is kept and reconfigured rather than duplicated.
                PhysicsEngineSettings settings = UnityEngine.Object.FindObjectOfType<PhysicsEngineSettings>();
                if (type != PartType.NONE && settings != null)
                {
                    RigidBodyManager.RemoveMeshPersistenceFileOfHierarchy(target, settings.PersistenceFolder);
                }
                // Every case follows the same order. Colliders are created for the whole subtree,
                // the rigid body is configured with the passed group and material, the joint gets
                // default settings, and XdeAsbPart is added last. FIXED joints receive no
                // configuration step.
                switch (type)
                {
                    // A new MOBILE part gets a weldable joint. GetPartType also reports MOBILE for
                    // a free joint, but this branch never creates one.
                    case PartType.MOBILE:
                        //CREATING COLLIDERS
                        CreateXdeColliders(target.gameObject);
                        ConfigureRigidBody(CreateComponent(target.gameObject, typeof(XdeRigidBody)) as XdeRigidBody, collisionGroup, contactMaterial);
                        ConfigureWeldableJoint(CreateComponent(target.gameObject, typeof(XdeWeldableJoint)) as XdeWeldableJoint);
                        CreateComponent(target.gameObject, typeof(XdeAsbPart));
                        break;
                    case PartType.FIXED:
                        //CREATING COLLIDERS
                        CreateXdeColliders(target.gameObject);
                        ConfigureRigidBody(CreateComponent(target.gameObject, typeof(XdeRigidBody)) as XdeRigidBody, collisionGroup, contactMaterial);
                        CreateComponent(target.gameObject, typeof(XdeFixedJoint));
                        CreateComponent(target.gameObject, typeof(XdeAsbPart));
                        break;
                    case PartType.HINGE:
                        //CREATING COLLIDERS
                        CreateXdeColliders(target.gameObject);
                        ConfigureRigidBody(CreateComponent(target.gameObject, typeof(XdeRigidBody)) as XdeRigidBody, collisionGroup, contactMaterial);
                        ConfigureHingeJoint(CreateComponent(target.gameObject, typeof(XdeHingeJoint)) as XdeHingeJoint);
                        CreateComponent(target.gameObject, typeof(XdeAsbPart));
                        break;
                    case PartType.PRISMATIC:
                        //CREATING COLLIDERS
                        CreateXdeColliders(target.gameObject);
                        ConfigureRigidBody(CreateComponent(target.gameObject, typeof(XdeRigidBody)) as XdeRigidBody, collisionGroup, contactMaterial);
                        ConfigurePrismaticJoint(CreateComponent(target.gameObject, typeof(XdePrismaticJoint)) as XdePrismaticJoint);
                        CreateComponent(target.gameObject, typeof(XdeAsbPart));
                        break;
                    case PartType.MAPPED:
                        //CREATING COLLIDERS
                        CreateXdeColliders(target.gameObject);
                        ConfigureRigidBody(CreateComponent(target.gameObject, typeof(XdeRigidBody)) as XdeRigidBody, collisionGroup, contactMaterial);
                        ConfigureMappedJoint(CreateComponent(target.gameObject, typeof(XdeMappedJoint)) as XdeMappedJoint);
                        CreateComponent(target.gameObject, typeof(XdeAsbPart));
                        break;
                    case PartType.HELICAL:
                        //CREATING COLLIDERS
                        CreateXdeColliders(target.gameObject);
                        ConfigureRigidBody(CreateComponent(target.gameObject, typeof(XdeRigidBody)) as XdeRigidBody, collisionGroup, contactMaterial);
                        ConfigureHelicalJoint(CreateComponent(target.gameObject, typeof(XdeHelicalJoint)) as XdeHelicalJoint);
                        CreateComponent(target.gameObject, typeof(XdeAsbPart));
                        break;
                    case PartType.BALL:
                        //CREATING COLLIDERS
                        CreateXdeColliders(target.gameObject);
                        ConfigureRigidBody(CreateComponent(target.gameObject, typeof(XdeRigidBody)) as XdeRigidBody, collisionGroup, contactMaterial);
                        ConfigureBallJoint(CreateComponent(target.gameObject, typeof(XdeBallJoint)) as XdeBallJoint);
                        CreateComponent(target.gameObject, typeof(XdeAsbPart));
                        break;
                    case PartType.NONE:
                        break;
                }

                // The event is raised before CheckObjects, so listeners see the new components
                // before the cross-manager checks run.
                TargetPhysicalized?.Invoke(target, type);
                if (checkObjects) 
                    CheckObjects();
            }
            else
            {
                //CHANGING FROM JOINT TO ANOTHER JOINT

                //We remove the components synchronously because there might be
                //some component dependencies on inspector

                Transform parent = GetPartParent(target);
                // The parent body read just above lives on the joint destroyed below, so it is
                // captured first and given back by SetTargetParent at the end. Web service
                // bindings tied to the old joint are dropped before any component goes.
                WebserviceManager.RemoveWSControllerFromTarget(target);
                WebserviceManager.RemoveWSJointPublisherFromTarget(target);
                WebserviceManager.RemoveWSAssemblyFromTarget(target);
                WebserviceManager.RemoveWSSPFromTarget(target);
                // Only joint-level components change here. Monitors and PD controllers go before
                // their joint, while the rigid body, colliders and XdeAsbPart stay.
                switch (GetPartType(target))
                {
                    // Either joint kind that GetPartType treats as MOBILE is removed, whichever
                    // one is present.
                    case PartType.MOBILE:
                        RemoveComponent(target.gameObject, typeof(XdeWeldableJoint));
                        RemoveComponent(target.gameObject, typeof(XdeFreeJoint));
                        break;
                    case PartType.FIXED:
                        RemoveComponent(target.gameObject, typeof(XdeFixedJoint));
                        break;
                    case PartType.HINGE:
                        RemoveComponent(target.gameObject, typeof(XdeUnitJointMonitor));
                        RemoveComponent(target.gameObject, typeof(XdeUnitJointPDController));
                        //Remove old joint
                        RemoveComponent(target.gameObject, typeof(XdeHingeJoint));
                        break;
                    case PartType.PRISMATIC:
                        RemoveComponent(target.gameObject, typeof(XdeUnitJointMonitor));
                        RemoveComponent(target.gameObject, typeof(XdeUnitJointPDController));
                        //Remove old prismatic joint
                        RemoveComponent(target.gameObject, typeof(XdePrismaticJoint));
                        break;
                    case PartType.MAPPED:
                        RemoveComponent(target.gameObject, typeof(XdeMappedJointMonitor));
                        //Remove old mapped joint
                        RemoveComponent(target.gameObject, typeof(XdeMappedJoint));
                        break;
                    case PartType.HELICAL:
                        RemoveComponent(target.gameObject, typeof(XdeUnitJointMonitor));
                        RemoveComponent(target.gameObject, typeof(XdeUnitJointPDController));
                        //Remove old helical joint
                        RemoveComponent(target.gameObject, typeof(XdeHelicalJoint));
                        break;
                    case PartType.BALL:
                        //Remove old ball joint
                        RemoveComponent(target.gameObject, typeof(XdeBallJoint));
                        break;
                    case PartType.NONE:
                        break;
                }

                // CheckObjects runs here, after the old joint is gone and before the new one
                // exists, so ObjectsChecked fires at that point.
                if (checkObjects) 
                    CheckObjects();
                // New joints get the same defaults as in the body-first branch. Monitors and
                // controllers removed above are not recreated.
                switch (type)
                {
                    case PartType.MOBILE:
                        ConfigureWeldableJoint(CreateComponent(target.gameObject, typeof(XdeWeldableJoint)) as XdeWeldableJoint);
                        break;
                    case PartType.FIXED:
                        CreateComponent(target.gameObject, typeof(XdeFixedJoint));
                        break;
                    case PartType.HINGE:
                        ConfigureHingeJoint(CreateComponent(target.gameObject, typeof(XdeHingeJoint)) as XdeHingeJoint);
                        break;
                    case PartType.PRISMATIC:
                        ConfigurePrismaticJoint(CreateComponent(target.gameObject, typeof(XdePrismaticJoint)) as XdePrismaticJoint);
                        break;
                    case PartType.MAPPED:
                        ConfigureMappedJoint(CreateComponent(target.gameObject, typeof(XdeMappedJoint)) as XdeMappedJoint);
                        break;
                    case PartType.HELICAL:
                        ConfigureHelicalJoint(CreateComponent(target.gameObject, typeof(XdeHelicalJoint)) as XdeHelicalJoint);
                        break;
                    case PartType.BALL:
                        ConfigureBallJoint(CreateComponent(target.gameObject, typeof(XdeBallJoint)) as XdeBallJoint);
                        break;
                    case PartType.NONE:
                        break;
                }

                // The rigid body is present because this branch is reached only when
                // IsPartPhysicalized is true. The group of the old type is swapped for the group
                // of the new one, and List.Remove drops only its first occurrence.
                XdeRigidBody rb = target.GetComponent<XdeRigidBody>();
                if (rb.collisionGroups.Contains(formerCollisionGroup))
                    rb.collisionGroups.Remove(formerCollisionGroup);
                rb.collisionGroups.Add(collisionGroup);
                rb.contactMaterial = contactMaterial;

                // The parent captured earlier is written onto the new joint. If that parent is no
                // longer a part, parentBody ends up null.
                SetTargetParent(target, parent);
                TargetPhysicalized?.Invoke(target, type);
            }
        }

        /// <summary>
        /// Unlike PhysicalizeTarget, this path returns silently for culled objects and does not
        /// check for trackers.
        /// </summary>
        public static void DephysicalizeTarget(Transform target, bool checkObjects = true)
        {
            //Is the transform valid ?
            if (target == null || target.GetComponent<KinematicsCuller>())
                return;
            if (IsPartOfRobot(target))
            {
                Debug.Log("Cannot physicalize or dephysicalize a robot. Remove XdeRobot first");
                return;
            }
            //-------
            WebserviceManager.RemoveWSControllerFromTarget(target);
            // External links (web services, velocity and contact monitors, sliding velocity,
            // keypoints and robot references) are cleared before the components they may point at
            // are destroyed.
            WebserviceManager.RemoveWSJointPublisherFromTarget(target);
            WebserviceManager.RemoveWSGripperFromTarget(target);
            WebserviceManager.RemoveWSAssemblyFromTarget(target);
            WebserviceManager.RemoveWSSPFromTarget(target);
            RigidBodyManager.RemoveVelocityMonitorFromTarget(target);
            RigidBodyManager.RemoveSlidingVelocity(target);
            RigidBodyManager.RemoveContactMonitors(target);
            ScenarioManager.RemoveAllKeypoints(target);
            ScenarioManager.RemoveAllRobotKeypoints(target);
            ScenarioManager.RemoveRobotFromTarget(target);

            {
                // The braces only scope settings. The mesh persistence files of the whole
                // hierarchy are deleted when a PhysicsEngineSettings exists.
                PhysicsEngineSettings settings = UnityEngine.Object.FindObjectOfType<PhysicsEngineSettings>();
                if (settings != null)
                    RigidBodyManager.RemoveMeshPersistenceFileOfHierarchy(target, settings.PersistenceFolder);
            }
                // Each type tears down in the same pattern. Colliders go first, stopping at child
                // rigid bodies; then XdeAsbPart, any monitor and controller, and the joint; the
                // rigid body goes last. A NONE target keeps its components but still gets the
                // cleanup above.
                switch (GetPartType(target))
            {
                case PartType.MOBILE:
                    RemoveXdeColliders(target.gameObject);
                    RemoveComponent(target.gameObject, typeof(XdeAsbPart));
                    RemoveComponent(target.gameObject, typeof(XdeFreeJoint));
                    RemoveComponent(target.gameObject, typeof(XdeWeldableJoint));
                    RemoveComponent(target.gameObject, typeof(XdeRigidBody));
                    break;
                case PartType.FIXED:
                    RemoveXdeColliders(target.gameObject);
                    RemoveComponent(target.gameObject, typeof(XdeAsbPart));
                    RemoveComponent(target.gameObject, typeof(XdeFixedJoint));
                    RemoveComponent(target.gameObject, typeof(XdeRigidBody));
                    break;
                case PartType.HINGE:
                    RemoveXdeColliders(target.gameObject);
                    RemoveComponent(target.gameObject, typeof(XdeAsbPart));
                    RemoveComponent(target.gameObject, typeof(XdeUnitJointMonitor));
                    RemoveComponent(target.gameObject, typeof(XdeUnitJointPDController));
                    RemoveComponent(target.gameObject, typeof(XdeHingeJoint));
                    RemoveComponent(target.gameObject, typeof(XdeRigidBody));
                    break;
                case PartType.PRISMATIC:
                    RemoveXdeColliders(target.gameObject);
                    RemoveComponent(target.gameObject, typeof(XdeAsbPart));
                    RemoveComponent(target.gameObject, typeof(XdeUnitJointMonitor));
                    RemoveComponent(target.gameObject, typeof(XdeUnitJointPDController));
                    RemoveComponent(target.gameObject, typeof(XdePrismaticJoint));
                    RemoveComponent(target.gameObject, typeof(XdeRigidBody));
                    break;
                case PartType.MAPPED:
                    RemoveXdeColliders(target.gameObject);
                    RemoveComponent(target.gameObject, typeof(XdeAsbPart));
                    RemoveComponent(target.gameObject, typeof(XdeMappedJointMonitor));
                    RemoveComponent(target.gameObject, typeof(XdeMappedJoint));
                    RemoveComponent(target.gameObject, typeof(XdeRigidBody));
                    break;
                case PartType.HELICAL:
                    RemoveXdeColliders(target.gameObject);
                    RemoveComponent(target.gameObject, typeof(XdeAsbPart));
                    RemoveComponent(target.gameObject, typeof(XdeUnitJointMonitor));
                    RemoveComponent(target.gameObject, typeof(XdeUnitJointPDController));
                    RemoveComponent(target.gameObject, typeof(XdeHelicalJoint));
                    RemoveComponent(target.gameObject, typeof(XdeRigidBody));
                    break;
                case PartType.BALL:
                    RemoveXdeColliders(target.gameObject);
                    RemoveComponent(target.gameObject, typeof(XdeAsbPart));
                    RemoveComponent(target.gameObject, typeof(XdeBallJoint));
                    RemoveComponent(target.gameObject, typeof(XdeRigidBody));
                    break;
                case PartType.NONE:
                    break;
            }

            // Raised even when the target had no type, so listeners may receive NONE for an object
            // that was never physicalized.
            TargetPhysicalized?.Invoke(target, PartType.NONE);

            if (checkObjects)
                CheckObjects();
        }

        /// <summary>
        /// True only when the target has a rigid body and some component on it or on an ancestor
        /// has the full type name tested below. GetComponentsInParent includes the target itself.
        /// </summary>
        public static bool IsPartOfRobot(Transform target)
        {
            if (IsPartValid(target, out XdeRigidBody rb))
            {
                Component[] components = target.GetComponentsInParent<Component>();
                foreach (Component component in components)
                {
                    // The robot type is matched by its full name string rather than by a type
                    // reference, so a renamed or moved class would no longer match.
                    if(component.GetType().FullName.Equals("RalmeTor.Robots.XdeRobot"))
                    return true;
                }
            }

            return false;
        }

        //------------------------
        // Collider creation/removal functions
        //------------------------
        private static void CreateXdeColliders(GameObject go)
        {
            // Recurses into every child, including children that are parts with their own rigid
            // bodies. An object that already has an XdeMeshCollider keeps it unchanged.
            MeshFilter mf = go.GetComponent<MeshFilter>();
            // Only triangle meshes with no existing XdeMeshCollider get one. Submesh 0 decides the
            // topology; a MeshFilter with no mesh gets none.
            if (go.GetComponent<XdeMeshCollider>() == null && mf != null && mf.sharedMesh != null && mf.sharedMesh.GetTopology(0) == MeshTopology.Triangles)
            {
                // An empty triangle mesh only logs a warning and gets no collider. Its children
                // are still visited.
                if (mf.sharedMesh.vertexCount == 0)
                {
                    Debug.LogWarning("Mesh " + mf.sharedMesh.name + " has no vertice. Consider removing its MeshFilter or MeshRenderer.");
                }
                else
                {
                    XdeMeshCollider collider = go.AddComponent<XdeMeshCollider>();
                    // Reset is called right after AddComponent, so the new collider starts from
                    // its own reset state.
                    collider.Reset();
                }
            }
            foreach (Transform child in go.transform)
            {
                CreateXdeColliders(child.gameObject);
            }
        }

        /// <summary>
        /// The root object is always cleaned. Recursive calls pass stopIfRigidBody true, so a child
        /// holding its own rigid body keeps its colliders, as do all objects beneath it. For
        /// example, with root A, child B and grandchild C, where B is a part, only A's colliders
        /// are removed.
        /// </summary>
        private static void RemoveXdeColliders(GameObject go, bool stopIfRigidBody = false)
        {
            if(stopIfRigidBody && go.GetComponent<XdeRigidBody>() != null)
                return;
            XdeMeshColliderUpdater updater = go.GetComponent<XdeMeshColliderUpdater>();
            if (updater != null)
            {
                // The updater is destroyed before the collider on the same object.
                // DestroyImmediate removes each one at once, so the next GetComponent no longer
                // sees it.
                DestroyImmediate(updater);
            }
            XdeMeshCollider collider = go.GetComponent<XdeMeshCollider>();
            if (collider != null)
            {
                DestroyImmediate(collider);
            }
            
            foreach (Transform child in go.transform)
            {
                RemoveXdeColliders(child.gameObject, true);
            }
        }

        /// <summary>
        /// Copies the six mesh-cleaning flags onto the XdeMeshCollider of the root and of every
        /// descendant down to, but not into, child rigid bodies. Objects without a collider are
        /// passed over but still recursed into.
        /// </summary>
        public static void SetTargetCollidersFlags(GameObject go, bool removeDuplicatedVertices, bool removeDuplicatedTriangles, bool removeFlatTriangles, bool removeZeroLengthEdges, bool removeIsolatedVertices, bool watertightOptimization, bool stopIfRigidBody = false)
        {
            if (stopIfRigidBody && go.GetComponent<XdeRigidBody>() != null)
                return;

            XdeMeshCollider collider = go.GetComponent<XdeMeshCollider>();
            if (collider != null)
            {
                collider.removeDuplicatedTriangles = removeDuplicatedTriangles;
                collider.removeDuplicatedVertices = removeDuplicatedVertices;
                collider.removeFlatTriangles = removeFlatTriangles;
                collider.removeIsolatedVertices = removeIsolatedVertices;
                collider.removeZeroLengthEdges = removeZeroLengthEdges;
                collider.watertightOptimization = watertightOptimization;
            }
            foreach (Transform child in go.transform)
            {
                SetTargetCollidersFlags(child.gameObject, removeDuplicatedVertices, removeDuplicatedTriangles, removeFlatTriangles, removeZeroLengthEdges, removeIsolatedVertices, watertightOptimization, true);
            }
        }

        /// <summary>
        /// Returns the existing component of that type when there is one. Otherwise it adds one, so
        /// repeated calls never stack duplicates.
        /// </summary>
        public static Component CreateComponent(GameObject go, Type type)
        {
            Component c = go.GetComponent(type);
            if (!c)
                c = go.AddComponent(type);
            return c;
        }

        public static void RemoveComponent(GameObject go, Type type)
        {
            Component c = go.GetComponent(type);
            // The double negation applies Unity's bool conversion, so only a live component is
            // destroyed. The destruction is immediate, so GetPartType sees the change on the very
            // next call.
            if (!!c)
                DestroyImmediate(c);
        }
        //--------------------------


        //------------------------
        // Component setup functions
        //------------------------
        private static void ConfigureRigidBody(XdeRigidBody rb, XdeCollisionGroup collisionGroup, XdeContactMaterial material)
        {
            // New rigid bodies start with weight disabled at start and mass 1, regardless of the
            // part type.
            rb.weightEnabledOnStart = false;
            rb.mass = 1;
            // Objects carrying an XdeAsbKeypoint keep their own material and groups. Neither the
            // passed material nor the passed group is applied to them.
            if (rb.GetComponent<XdeAsbKeypoint>() == null)
            {
                rb.contactMaterial = material;
                rb.collisionGroups.Add(collisionGroup);
            }
        }

        /// <summary>
        /// Makes `group` the only group of `rule` on the body. Null entries and other groups of the
        /// rule are removed, duplicates of `group` are reduced to one, and `group` is appended if
        /// it was absent. For example, [A, null, G, G], with A and G in the rule and group G, marks
        /// indices 0, 1 and 3 and leaves [G].
        /// </summary>
        public static void AddBodyGroup(XdeRigidBody rb, XdeCollisionRule rule, XdeCollisionGroup group)
        {
            bool foundone = false;
            List<int> todel = new List<int>();
            for (int i=0;i<rb.collisionGroups.Count; i++)
            {
                if (rb.collisionGroups[i] == null)
                    todel.Add(i);
                else if (rule.groups.Contains(rb.collisionGroups[i]))
                {
                    if(rb.collisionGroups[i] != group)
                        todel.Add(i);
                    else if(!foundone)
                        foundone = true;
                    else if(foundone)
                        todel.Add(i);

                }
            }

            // The marked indices are in ascending order, so removing from the end keeps the
            // earlier indices valid.
            for(int i = todel.Count-1; i >= 0;i--)
                rb.collisionGroups.RemoveAt(todel[i]);

            if(!foundone)
                rb.collisionGroups.Add(group);
        }

        /// <summary>
        /// Default mobile behaviour: no welding at start, no automatic welding, and damping on with
        /// translation 10 and rotation 0.2.
        /// </summary>
        private static void ConfigureWeldableJoint(XdeWeldableJoint wj)
        {
            wj.weldAtStart = false;
            wj.automaticWelding = false;

            wj.useDamping = true;
            wj.translationDamping = 10;
            wj.rotationDamping = 0.2;
        }

        /// <summary>
        /// Hinge defaults: a vertical axis through the local origin, and limits of -180 to 180 with
        /// both enabled. Damping and dry friction are both 1 and enabled. configurationTransform is
        /// the joint's own transform, so the axis and center getters take their referential branch
        /// for fresh joints.
        /// </summary>
        private static void ConfigureHingeJoint(XdeHingeJoint hj)
        {
            hj.axis = Vector3.up;
            hj.center = new Vector3(0, 0, 0);
            hj.configurationTransform = hj.transform;
            hj.damping = 1;
            hj.dryFriction = 1f;
            hj.initialAngle = 0;
            hj.referenceAngle = 0f;
            hj.maxValue = 180;
            hj.minValue = -180;
            hj.useDamping = true;
            hj.useDryFriction = true;
            hj.useMax = true;
            hj.useMin = true;
        }

        /// <summary>
        /// Prismatic defaults mirror the hinge, with limits of -10 to 10. The center is left at its
        /// existing value.
        /// </summary>
        private static void ConfigurePrismaticJoint(XdePrismaticJoint pj)
        {
            pj.axis = Vector3.up;
            pj.configurationTransform = pj.transform;
            pj.damping = 1;
            pj.dryFriction = 1f;
            pj.initialPosition = 0;
            pj.referencePosition = 0f;
            pj.maxValue = 10;
            pj.minValue = -10;
            pj.useDamping = true;
            pj.useDryFriction = true;
            pj.useMax = true;
            pj.useMin = true;
        }

        /// <summary>
        /// A new mapped joint has no controlling joint. CheckMappedJoints would dephysicalize it
        /// until SetTargetMappingControllingJoint assigns one. Scale 1 and offset 0 are set here.
        /// </summary>
        private static void ConfigureMappedJoint(XdeMappedJoint mj)
        {
            mj.mappedType = mapped_joint_type.TRANSLATION;
            mj.axis = Vector3.up;
            mj.center = new Vector3(0, 0, 0);
            mj.configurationTransform = mj.transform;
            mj.referencePosition = 0;
            mj.controllingJoint = null;
            mj.offset = 0;
            mj.scale = 1;
        }

        /// <summary>
        /// Helical defaults match the hinge. lead is left untouched, so it keeps the component's
        /// own initial value.
        /// </summary>
        private static void ConfigureHelicalJoint(XdeHelicalJoint hj)
        {
            hj.axis = Vector3.up;
            hj.center = Vector3.zero;
            hj.configurationTransform = hj.transform;
            hj.damping = 1;
            hj.dryFriction = 1;
            hj.initialAngle = 0;
            hj.referenceAngle = 0;
            hj.maxValue = 180;
            hj.minValue = -180;
            hj.useDamping = true;
            hj.useDryFriction = true;
            hj.useMax = true;
            hj.useMin = true;
        }

        /// <summary>
        /// A ball joint only gets a center, a referential and rotation damping 1. It has no axis or
        /// limits to set.
        /// </summary>
        private static void ConfigureBallJoint(XdeBallJoint bj)
        {
            bj.center = Vector3.zero;
            bj.configurationTransform = bj.transform;
            bj.rotationDamping = 1;
        }
        //---------------

        //-------------------------
        // Update API functions-
        //-------------------------

        /// <summary>
        /// Either returns a component already existing in the Hierarchy.<br/>
        /// Or returns null.<br/>
        /// Use this method instead of IsPartValid unless you absolutly need the component.<br/>
        /// </summary>
        /// <param name="target">The target of IsPartValid<T></param>
        /// <returns>Whether a component exists or not.</returns>
        public static bool IsPartValid<T>(Transform target, out T result) where T : Component
        {
            // A null target yields default(T) and false instead of throwing. Otherwise the result
            // is the target's own component of type T, and children are not searched.
            result = target == null ? default(T) : target.GetComponent<T>();
            return result != null;
        }

        public static bool IsPartValid<T>(Transform target) where T : Component
        {
            // Existence-only form: the found component is discarded.
            return IsPartValid(target, out T result);
        }

        public static bool IsPartUnitJointMonitorValid(Transform target)
        {
            return IsPartValid<XdeUnitJointMonitor>(target);
        }

        /// <summary>
        /// Returns the type of the target.
        /// <seealso cref="PartType"/>
        /// </summary>
        /// <param name="target">The target of IsPartValid<T></param>
        /// <returns>The type of the target.</returns>
        public static PartType GetPartType(Transform target)
        {
            // Only the first XdeJoint on the object is inspected, and its concrete type is tested
            // in a fixed order. An object with a joint of some other subtype reports NONE.
            if (target == null)
                return PartType.NONE;
            XdeJoint j = target.GetComponent<XdeJoint>();
            if ((j as XdeWeldableJoint) != null || (j as XdeFreeJoint) != null)
                return PartType.MOBILE;
            if ((j as XdeFixedJoint) != null)
                return PartType.FIXED;
            if ((j as XdeHingeJoint) != null)
                return PartType.HINGE;
            if ((j as XdePrismaticJoint) != null)
                return PartType.PRISMATIC;
            if ((j as XdeMappedJoint) != null)
                return PartType.MAPPED;
            if ((j as XdeBallJoint) != null)
                return PartType.BALL;
            if ((j as XdeHelicalJoint) != null)
                return PartType.HELICAL;
            return PartType.NONE;
        }

        /// <summary>
        /// True for weldable or free joints alike.
        /// </summary>
        public static bool IsPartMobile(Transform target)
        {
            return GetPartType(target) == PartType.MOBILE;
        }

        /// <summary>
        /// Hinge, prismatic and helical are the single-axis types. Monitors, PD controllers and
        /// mapped-joint controlling joints are limited to these.
        /// </summary>
        public static bool IsPartUnitJoint(Transform target)
        {
            return (GetPartType(target) == PartType.HINGE || GetPartType(target) == PartType.PRISMATIC || GetPartType(target) == PartType.HELICAL);
        }

        /// <summary>
        /// Physicalized means that a rigid body is present, whatever joint exists. A part can
        /// therefore be physicalized while GetPartType reports NONE.
        /// </summary>
        public static bool IsPartPhysicalized(Transform target)
        {
            return target != null && target.GetComponent<XdeRigidBody>() != null;
        }

        /*       FREE AND MOBILE       */

        /// <summary>
        /// Returns whether rotation or translation damping can be modified for this target.
        /// <seealso cref="GetPartRotationDampingValue(Transform)"/>
        /// <seealso cref="GetPartTranslationDampingValue(Transform)"/>
        /// </summary>
        /// <param name="target">The target of IsPartValid<T></param>
        /// <returns>Whether the monitor is valid or not.</returns>
        public static bool IsPartDampingModifiable(Transform target)
        {
            // True only for MOBILE parts whose joint is the weldable kind. A free joint is MOBILE
            // too but has no damping settings here.
            switch (GetPartType(target))
            {
                case PartType.MOBILE:
                    break;
                default:
                    return false;
            }
            return target.GetComponent<XdeWeldableJoint>() != null;
        }

        public static bool IsPartTranslationDampingModifiable(Transform target)
        {
            if (GetPartType(target) != PartType.MOBILE)
                return false;
            return target.GetComponent<XdeWeldableJoint>() != null;
        }

        /// <summary>
        /// Rotation damping also applies to BALL joints, which are not checked for a weldable
        /// joint.
        /// </summary>
        public static bool IsPartRotationDampingModifiable(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.MOBILE:
                    return target.GetComponent<XdeWeldableJoint>() != null;
                case PartType.BALL:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns 0 for anything that is not a weldable MOBILE part. 0 is also a real damping
        /// value, so it cannot tell the two cases apart.
        /// </summary>
        public static double GetPartTranslationDampingValue(Transform target)
        {
            if (!IsPartTranslationDampingModifiable(target))
                return 0;
            XdeWeldableJoint j = target.GetComponent<XdeWeldableJoint>();
            if (j != null)
                return j.translationDamping;
            return 0;
        }

        /// <summary>
        /// For BALL, the rotation damping lives on XdeBallJoint. For MOBILE it lives on the
        /// weldable joint, and a free joint returns 0.
        /// </summary>
        public static double GetPartRotationDampingValue(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.MOBILE:
                    XdeWeldableJoint j = target.GetComponent<XdeWeldableJoint>();
                    if (j != null)
                        return j.rotationDamping;
                    return 0;
                case PartType.BALL:
                    return target.GetComponent<XdeBallJoint>().rotationDamping;
            }
            return 0;
        }

        /// <summary>
        /// Only weldable MOBILE parts report a damping switch. Hinge-style joints use
        /// GetPartAxisDampingUse instead.
        /// </summary>
        public static bool GetPartDampingUse(Transform target)
        {
            if (!IsPartDampingModifiable(target))
                return false;
            XdeWeldableJoint j = target.GetComponent<XdeWeldableJoint>();
            if (j != null)
                return j.useDamping;
            return false;
        }

        /// <summary>
        /// The weldable joint's flag is weldAtStart, while the unit joints use weldedAtStart.
        /// FIXED, MAPPED and BALL parts always report false.
        /// </summary>
        public static bool GetPartWeldAtStart(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.MOBILE:
                    XdeWeldableJoint j = target.GetComponent<XdeWeldableJoint>();
                    if (j != null)
                        return j.weldAtStart;
                    return false;
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().weldedAtStart;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().weldedAtStart;
                case PartType.HELICAL:
                    return target.GetComponent<XdeHelicalJoint>().weldedAtStart;
            }
            return false;
        }

        /// <summary>
        /// Initial twist exists only for weldable MOBILE parts. Any other part gets a
        /// default-constructed Twistd.
        /// </summary>
        public static Twistd GetPartInitialVelocity(Transform target)
        {
            if (GetPartType(target) != PartType.MOBILE)
                return new Twistd();
            XdeWeldableJoint j = target.GetComponent<XdeWeldableJoint>();
            if (j != null)
                return j.initialVelocity;
            return new Twistd();
        }

        /*       ALL      */

        /// <summary>
        /// Returns whether the parent can be modified for this target.
        /// <seealso cref="GetPartParent(Transform)"/>
        /// </summary>
        /// <param name="target">The target</param>
        /// <returns>Whether the parent is modifiable or not.</returns>
        public static bool IsPartParentModifiable(Transform target)
        {
            // Every physicalized joint type can have its parent set. Only NONE is refused.
            switch (GetPartType(target))
            {
                case PartType.NONE:
                    return false;
                default:
                    break;
            }
            return true;
        }

        public static Transform GetPartParent(Transform target)
        {
            if (!IsPartParentModifiable(target))
                return null;
            // The parent is the parentBody field on the first joint. A missing parent body gives
            // null, which also means world-attached.
            XdeRigidBody rb = target.GetComponent<XdeJoint>().parentBody;
            if (rb) return rb.transform;
            return null;
        }

        /*       MONITORED       */
        /// <summary>
        /// Returns whether axis referential can be modified for this target.
        /// <seealso cref="GetPartAxisReferential(Transform)"/>
        /// </summary>
        /// <param name="target">The target of IsPartValid<T></param>
        /// <returns>Whether the axis referential is modifiable or not.</returns>
        public static bool IsPartAxisRefModifiable(Transform target)
        {
            // Includes BALL, since ball joints carry a configurationTransform even though they
            // have no axis.
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    break;
                case PartType.PRISMATIC:
                    break;
                case PartType.MAPPED:
                    break;
                case PartType.BALL:
                    break;
                case PartType.HELICAL:
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns whether axis can be modified for this target.
        /// <seealso cref="GetPartAxis(Transform)"/>
        /// </summary>
        /// <param name="target">The target of IsPartValid<T></param>
        /// <returns>Whether the axis is modifiable or not.</returns>
        public static bool IsPartAxisModifiable(Transform target)
        {
            // Excludes BALL because ball joints store no axis. MAPPED is included.
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    break;
                case PartType.PRISMATIC:
                    break;
                case PartType.MAPPED:
                    break;
                case PartType.HELICAL:
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the joint's configurationTransform, or null for unsupported types. A null result
        /// tells the axis and center accessors to convert frames themselves.
        /// </summary>
        public static Transform GetPartAxisReferential(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().configurationTransform;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().configurationTransform;
                case PartType.MAPPED:
                    return target.GetComponent<XdeMappedJoint>().configurationTransform;
                case PartType.BALL:
                    return target.GetComponent<XdeBallJoint>().configurationTransform;
                case PartType.HELICAL:
                    return target.GetComponent<XdeHelicalJoint>().configurationTransform;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Without a referential, the stored axis is read as a direction in the parent's frame (or
        /// the world frame when there is no parent) and returned in the target's own frame. With a
        /// referential, the stored value is returned unchanged.
        /// </summary>
        public static Vector3 GetPartAxis(Transform target)
        {
            PartType type = GetPartType(target);
            switch (type)
            {
                case PartType.HINGE:
                    break;
                case PartType.PRISMATIC:
                    break;
                case PartType.MAPPED:
                    break;
                case PartType.HELICAL:
                    break;
                default:
                    return Vector3.zero;
            }
            Vector3 axis = Vector3.zero;
            if (type == PartType.HINGE)
                axis = target.GetComponent<XdeHingeJoint>().axis;
            else if (type == PartType.PRISMATIC)
                axis = target.GetComponent<XdePrismaticJoint>().axis;
            else if (type == PartType.MAPPED)
                axis = target.GetComponent<XdeMappedJoint>().axis;
            else
                axis = target.GetComponent<XdeHelicalJoint>().axis;
            // The parent rotation carries the axis into world space, and the inverse target
            // rotation then brings it into target space. SetTargetAxis applies the reverse, so
            // setting then getting returns the same vector.
            if (GetPartAxisReferential(target) == null)
            {
                Transform parent = GetPartParent(target);
                if (parent != null)
                    axis = Displacement.FromTransformWorld(target).inverse.rotation * Displacement.FromTransformWorld(parent).rotation * axis;
                else
                    axis = Displacement.FromTransformWorld(target).inverse.rotation * axis;
            }
            return axis;

        }

        public static bool IsPartAxisCenterModifiable(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    break;
                case PartType.PRISMATIC:
                    break;
                case PartType.MAPPED:
                    break;
                case PartType.BALL:
                    break;
                case PartType.HELICAL:
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same supported types as IsPartAxisCenterModifiable. Any other type returns the zero
        /// vector.
        /// </summary>
        public static Vector3 GetPartAxisCenter(Transform target)
        {
            PartType type = GetPartType(target);
            switch (type)
            {
                case PartType.HINGE:
                    break;
                case PartType.PRISMATIC:
                    break;
                case PartType.MAPPED:
                    break;
                case PartType.BALL:
                    break;
                case PartType.HELICAL:
                    break;
                default:
                    return Vector3.zero;
            }
            Vector3 center;
            if (type == PartType.HINGE)
                center = target.GetComponent<XdeHingeJoint>().center;
            else if (type == PartType.PRISMATIC)
                center = target.GetComponent<XdePrismaticJoint>().center;
            else if (type == PartType.MAPPED)
                center = target.GetComponent<XdeMappedJoint>().center;
            else if (type == PartType.BALL)
                center = target.GetComponent<XdeBallJoint>().center;
            else
                center = target.GetComponent<XdeHelicalJoint>().center;
            // With a referential, the stored center is only scaled per axis by the referential's
            // lossy scale; no rotation or translation is applied. For example, a stored (0.5, 0,
            // 0) under lossyScale (2, 1, 1) returns (1, 0, 0).
            Transform refe = GetPartAxisReferential(target);
            if (refe != null)
            {
                center = new Vector3(refe.lossyScale.x * center.x,
                    refe.lossyScale.y * center.y,
                    refe.lossyScale.z * center.z);
            }
            else
            {
                Transform parent = GetPartParent(target);
                if (parent != null)
                {
                    // The stored center is a point in the parent's frame, so the full displacement
                    // is applied, not just the rotation. The parent's lossy scale is applied
                    // per axis first.
                    // For example, a stored x of 0.5 under a parent with lossyScale.x 2 becomes
                    // 1.0 before the frame change.
                    center = new Vector3(center.x * parent.lossyScale.x,
                        center.y * parent.lossyScale.y,
                        center.z * parent.lossyScale.z);
                    center = Displacement.FromTransformWorld(target).inverse * Displacement.FromTransformWorld(parent) * center;
                }
                else
                {
                    // With neither referential nor parent, the stored center is a world point, and
                    // it is brought into the target's frame through the full inverse displacement.
                    center = Displacement.FromTransformWorld(target).inverse * center;
                }
            }
            return center;

        }

        /// <summary>
        /// Limits exist only on the three single-axis types. Mapped and ball joints report false.
        /// </summary>
        public static bool IsPartAxisMinMaxModifiable(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    break;
                case PartType.PRISMATIC:
                    break;
                case PartType.HELICAL:
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns 0 for types without limits. 0 is also a possible limit, so callers should check
        /// IsPartAxisMinMaxModifiable first.
        /// </summary>
        public static float GetPartAxisMinValue(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().minValue;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().minValue;
                case PartType.HELICAL:
                    return target.GetComponent<XdeHelicalJoint>().minValue;
            }
            return 0;
        }

        public static bool GetPartAxisMinUse(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().useMin;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().useMin;
                case PartType.HELICAL:
                    return target.GetComponent<XdeHelicalJoint>().useMin;
            }
            return false;
        }

        public static float GetPartAxisMaxValue(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().maxValue;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().maxValue;
                case PartType.HELICAL:
                    return target.GetComponent<XdeHelicalJoint>().maxValue;
            }
            return 0;
        }

        public static bool GetPartAxisMaxUse(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().useMax;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().useMax;
                case PartType.HELICAL:
                    return target.GetComponent<XdeHelicalJoint>().useMax;
            }
            return false;
        }

        /// <summary>
        /// Axis damping for single-axis joints. It is separate from the weldable joint's
        /// translation and rotation damping.
        /// </summary>
        public static float GetPartAxisDampingValue(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().damping;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().damping;
                case PartType.HELICAL:
                    return target.GetComponent<XdeHelicalJoint>().damping;
            }
            return 0;
        }

        public static bool GetPartAxisDampingUse(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().useDamping;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().useDamping;
                case PartType.HELICAL:
                    return target.GetComponent<XdeHelicalJoint>().useDamping;
            }
            return false;
        }

        public static float GetPartAxisFrictionValue(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().dryFriction;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().dryFriction;
                case PartType.HELICAL:
                    return target.GetComponent<XdeHelicalJoint>().dryFriction;
            }
            return 0;
        }

        public static bool GetPartAxisFrictionUse(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().useDryFriction;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().useDryFriction;
                case PartType.HELICAL:
                    return target.GetComponent<XdeHelicalJoint>().useDryFriction;
            }
            return false;
        }

        /// <summary>
        /// Hinge and helical joints store an angle, while prismatic joints store a position. All
        /// three are returned through one double.
        /// </summary>
        public static double GetPartAxisInitialPosition(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().initialAngle;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().initialPosition;
                case PartType.HELICAL:
                    return target.GetComponent<XdeHelicalJoint>().initialAngle;
            }
            return 0;
        }

        public static double GetPartAxisInitialVelocity(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().initialVelocity;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().initialVelocity;
                case PartType.HELICAL:
                return target.GetComponent<XdeHelicalJoint>().initialVelocity;
            }
            return 0;
        }

        /// <summary>
        /// Same split as the initial position: referenceAngle for the rotating joints and
        /// referencePosition for prismatic.
        /// </summary>
        public static double GetPartAxisReferencePosition(Transform target)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    return target.GetComponent<XdeHingeJoint>().referenceAngle;
                case PartType.PRISMATIC:
                    return target.GetComponent<XdePrismaticJoint>().referencePosition;
                case PartType.HELICAL:
                    return target.GetComponent<XdeHelicalJoint>().referenceAngle;
            }
            return 0;
        }

        /// <summary>
        /// Lead exists only on helical joints. Any other type returns 0.
        /// </summary>
        public static double GetPartHelicalLead(Transform target)
        {
            if (GetPartType(target) != PartType.HELICAL) return 0;
            return target.GetComponent<XdeHelicalJoint>().lead;
        }

        public static Vector3 GetPartBallInitialPosition(Transform target)
        {
            switch (GetPartType(target))
            {
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Only BALL parts report an initial velocity. Any other type returns the zero vector.
        /// </summary>
        public static Vector3 GetPartBallInitialVelocity(Transform target)
        {
            if (GetPartType(target) != PartType.BALL)
                return Vector3.zero;
            return target.GetComponent<XdeBallJoint>().initialVelocity;
        }

        /*     MAPPED     */
        /// <summary>
        /// Returns whether mapping properties can be modified for this target.
        /// <seealso cref="mapped_joint_type"/><br/>
        /// <seealso cref="GetPartMappingType(Transform)"/><br/>
        /// <seealso cref="GetPartMappingControllingJoint(Transform)"/><br/>
        /// <seealso cref="GetPartMappingScale(Transform)"/><br/>
        /// <seealso cref="GetPartMappingOffset(Transform)"/><br/>
        /// </summary>
        /// <param name="target">The target of IsPartValid<T></param>
        /// <returns>Whether the target is modifiable or not.</returns>
        public static bool IsPartMappingModifiable(Transform target)
        {
            // True exactly when GetPartType reports MAPPED. No check is made on whether a
            // controlling joint is set.
            if (GetPartType(target) != PartType.MAPPED)
                return false;
            return true;
        }

        /// <summary>
        /// Non-mapped parts report TRANSLATION, which is also a real mapping type, so it does not
        /// signal an error.
        /// </summary>
        public static mapped_joint_type GetPartMappingType(Transform target)
        {
            if (GetPartType(target) != PartType.MAPPED)
                return mapped_joint_type.TRANSLATION;
            return target.GetComponent<XdeMappedJoint>().mappedType;
        }

        /// <summary>
        /// Returns the transform of the controlling joint, or null when the part is not mapped or
        /// has no controlling joint.
        /// </summary>
        public static Transform GetPartMappingControllingJoint(Transform target)
        {
            if (GetPartType(target) != PartType.MAPPED)
                return null;
            var j = target.GetComponent<XdeMappedJoint>().controllingJoint;
            if (j != null)
                return j.transform;
            return null;
        }

        public static float GetPartMappingScale(Transform target)
        {
            if (GetPartType(target) != PartType.MAPPED)
                return 0;
            return target.GetComponent<XdeMappedJoint>().scale;
        }

        public static float GetPartMappingOffset(Transform target)
        {
            if (GetPartType(target) != PartType.MAPPED)
                return 0;
            return target.GetComponent<XdeMappedJoint>().offset;
        }
        //----------------------------
        //------------

        /// <summary>
        /// Gets the transform that have a physic representation among the manipulated target instead of the visual representation.
        /// Used for targets manipulated by VR Gloves
        /// Doesn't work for parts with asb keypoints
        /// </summary>
        /// <param name="target">The visual target of VR Glove manipulation</param>
        /// <param name="applyModification">Allow interface modification of manipulated part of exoskeleton</param>
        /// <returns>The transform with physic representation that is manipulated</returns>
        public static Transform GetPartManipulationTarget(Transform target, bool applyModification = true)
        {
            // A null target gives a null manipulator and is returned as null. When a manipulator
            // is found in the target or its children, its target rigid body's transform is
            // returned instead of the visual object, or null if it has none.
            XdeManipulator m = target?.GetComponentInChildren<XdeManipulator>();
            if (m != null)
            {
                XdeRigidBody rb = m.TargetRigidBody;
                if (rb == null)
                    return null;
                return rb.transform;
            }
            return target;
        }

        /*     SETTERS     */

        /*       MOBILE      */

        public static void SetTargetTranslationDampingValue(Transform target, double damping)
        {
            // MOBILE setters silently ignore any other type, and a free joint leaves the value
            // unchanged.
            if (GetPartType(target) != PartType.MOBILE) 
                return;
            XdeWeldableJoint j = target.GetComponent<XdeWeldableJoint>();
            if (j != null)
                j.translationDamping = damping;
        }

        public static void SetTargetRotationDampingValue(Transform target, double damping)
        {
            // BALL parts are written directly on their ball joint. For MOBILE parts, only a
            // weldable joint is written.
            if (GetPartType(target) == PartType.MOBILE)
            {
                XdeWeldableJoint j = target.GetComponent<XdeWeldableJoint>();
                if (j != null)
                    j.rotationDamping = damping;
            }
            else if (GetPartType(target) == PartType.BALL)
            {
                target.GetComponent<XdeBallJoint>().rotationDamping = damping;
            }
        }

        public static void SetTargetDampingUse(Transform target, bool use)
        {
            if (GetPartType(target) != PartType.MOBILE) 
                return;
            XdeWeldableJoint j = target.GetComponent<XdeWeldableJoint>();
            if (j != null)
                j.useDamping = use;
        }

        public static void SetTargetWeldAtStart(Transform target, bool weldAtStart)
        {
            // Writes either weldAtStart or weldedAtStart, depending on the joint kind. FIXED,
            // MAPPED and BALL parts are left as they are.
            switch (GetPartType(target))
            {
                case PartType.MOBILE:
                    XdeWeldableJoint j = target.GetComponent<XdeWeldableJoint>();
                    if (j != null)
                        j.weldAtStart = weldAtStart;
                    break;
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().weldedAtStart = weldAtStart;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().weldedAtStart = weldAtStart;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().weldedAtStart = weldAtStart;
                    break;
                default:
                    break;
            }
        }

        public static void SetTargetInitialVelocity(Transform target, Twistd value)
        {
            if (GetPartType(target) != PartType.MOBILE)
                return;
            XdeWeldableJoint j = target.GetComponent<XdeWeldableJoint>();
            if (j != null)
                j.initialVelocity = value;
        }

        /*       ALL      */

        public static void SetTargetParent(Transform target, Transform parent)
        {
            // A non-part target is ignored. A parent that is null or not a part clears parentBody,
            // and a target given as its own parent is left unchanged. For example, passing a plain
            // scene object as parent detaches the joint from any body.
            if (GetPartType(target) == PartType.NONE)
                return;
            if (GetPartType(parent) == PartType.NONE)
                target.GetComponent<XdeJoint>().parentBody = null;
            else if (target != parent)
                target.GetComponent<XdeJoint>().parentBody = parent.GetComponent<XdeRigidBody>();
        }

        /*       MONITORED       */

        public static void SetTargetAxisReferential(Transform target, Transform referential)
        {
            // A null referential returns early, leaving the current one in place. Any unsupported
            // target type also leaves the joint unchanged.
            if (referential == null)
                return;
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().configurationTransform = referential;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().configurationTransform = referential;
                    break;
                case PartType.MAPPED:
                    target.GetComponent<XdeMappedJoint>().configurationTransform = referential;
                    break;
                case PartType.BALL:
                    target.GetComponent<XdeBallJoint>().configurationTransform = referential;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().configurationTransform = referential;
                    break;
                default:
                    return;
            }


        }

        /// <summary>
        /// Inverse of GetPartAxis. The incoming axis is in the target's frame and is stored in the
        /// parent's frame (or the world frame) when the joint has no referential.
        /// </summary>
        public static void SetTargetAxis(Transform target, Vector3 axis)
        {
            PartType type = GetPartType(target);
            switch (type)
            {
                case PartType.HINGE:
                    break;
                case PartType.PRISMATIC:
                    break;
                case PartType.MAPPED:
                    break;
                case PartType.HELICAL:
                    break;
                default:
                return;
            }
            Vector3 newAxis = axis;
            // The target rotation takes the axis into world space, and the inverse parent rotation
            // takes it into parent space. Both steps are skipped when a referential exists.
            if (GetPartAxisReferential(target) == null)
            {
                Transform parent = GetPartParent(target);
                if (parent != null)
                    newAxis = Displacement.FromTransformWorld(parent).inverse.rotation * Displacement.FromTransformWorld(target).rotation * newAxis;
                else
                    newAxis = Displacement.FromTransformWorld(target).rotation * newAxis;
            }
            if (type == PartType.HINGE)
                target.GetComponent<XdeHingeJoint>().axis = newAxis;
            else if (type == PartType.PRISMATIC)
                target.GetComponent<XdePrismaticJoint>().axis = newAxis;
            else if (type == PartType.MAPPED)
                target.GetComponent<XdeMappedJoint>().axis = newAxis;
            else
                target.GetComponent<XdeHelicalJoint>().axis = newAxis;
        }

        public static void SetTargetAxisCenter(Transform target, Vector3 center)
        {
            PartType type = GetPartType(target);
            switch (type)
            {
                case PartType.HINGE:
                    break;
                case PartType.PRISMATIC:
                    break;
                case PartType.MAPPED:
                    break;
                case PartType.BALL:
                    break;
                case PartType.HELICAL:
                    break;
                default:
                return;
            }
            Vector3 newCenter = center;
            Transform refe = GetPartAxisReferential(target);
            // With a referential, each component is divided by the referential's lossy scale,
            // undoing the getter's multiplication. For example, (1, 0, 0) under scale (2, 1, 1) is
            // stored as (0.5, 0, 0).
            if (refe != null)
            {
                newCenter = new Vector3(newCenter.x / refe.lossyScale.x,
                    newCenter.y / refe.lossyScale.y,
                    newCenter.z / refe.lossyScale.z);
            }
            else
            {
                Transform parent = GetPartParent(target);
                if (parent != null)
                {
                    // The steps run in the reverse order of GetPartAxisCenter. The point is first
                    // moved from the target frame through world space into the parent frame, and
                    // only then divided by the parent's lossy scale, so a getter call afterwards
                    // returns the value passed in.
                    newCenter = Displacement.FromTransformWorld(parent).inverse * Displacement.FromTransformWorld(target) * newCenter;
                    newCenter = new Vector3(newCenter.x / parent.lossyScale.x,
                        newCenter.y / parent.lossyScale.y,
                        newCenter.z / parent.lossyScale.z);
                }
                else
                {
                    newCenter = Displacement.FromTransformWorld(target) * newCenter;
                }
            }
            if (type == PartType.HINGE)
                target.GetComponent<XdeHingeJoint>().center = newCenter;
            else if (type == PartType.PRISMATIC)
                target.GetComponent<XdePrismaticJoint>().center = newCenter;
            else if (type == PartType.MAPPED)
                target.GetComponent<XdeMappedJoint>().center = newCenter;
            else if (type == PartType.HELICAL)
                target.GetComponent<XdeHelicalJoint>().center = newCenter;
            else
                target.GetComponent<XdeBallJoint>().center = newCenter;
        }

        /// <summary>
        /// Limit, damping, friction, initial and reference setters all share this pattern: they
        /// write to the matching single-axis joint and ignore every other type.
        /// </summary>
        public static void SetTargetAxisMinValue(Transform target, float min)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().minValue = min;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().minValue = min;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().minValue = min;
                    break;
            }

        }

        public static void SetTargetAxisMinUse(Transform target, bool use)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().useMin = use;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().useMin = use;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().useMin = use;
                    break;
            }

        }

        public static void SetTargetAxisMaxValue(Transform target, float max)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().maxValue = max;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().maxValue = max;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().maxValue = max;
                    break;
            }

        }

        public static void SetTargetAxisMaxUse(Transform target, bool use)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().useMax = use;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().useMax = use;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().useMax = use;
                    break;
            }

        }

        public static void SetTargetAxisDampingValue(Transform target, float damping)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().damping = damping;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().damping = damping;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().damping = damping;
                    break;
            }
        }

        public static void SetTargetAxisDampingUse(Transform target, bool use)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().useDamping = use;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().useDamping = use;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().useDamping = use;
                    break;
            }
        }

        public static void SetTargetAxisFrictionValue(Transform target, float friction)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().dryFriction = friction;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().dryFriction = friction;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().dryFriction = friction;
                    break;
            }

        }

        public static void SetTargetAxisFrictionUse(Transform target, bool use)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().useDryFriction = use;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().useDryFriction = use;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().useDryFriction = use;
                    break;
            }

        }

        /// <summary>
        /// The value is an angle for hinge and helical joints and a position for prismatic ones,
        /// matching GetPartAxisInitialPosition.
        /// </summary>
        public static void SetTargetAxisInitialPosition(Transform target, double value)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().initialAngle = value;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().initialPosition = value;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().initialAngle = value;
                    break;
            }

        }

        public static void SetTargetAxisInitialVelocity(Transform target, double value)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().initialVelocity = value;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().initialVelocity = value;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().initialVelocity = value;
                    break;
            }

        }

        public static void SetTargetAxisReferencePosition(Transform target, double value)
        {
            switch (GetPartType(target))
            {
                case PartType.HINGE:
                    target.GetComponent<XdeHingeJoint>().referenceAngle = value;
                    break;
                case PartType.PRISMATIC:
                    target.GetComponent<XdePrismaticJoint>().referencePosition = value;
                    break;
                case PartType.HELICAL:
                    target.GetComponent<XdeHelicalJoint>().referenceAngle = value;
                    break;
            }

        }

        /// <summary>
        /// Lead is written only on helical parts, and other types are ignored.
        /// </summary>
        public static void SetTargetHelicalLead(Transform target, double value)
        {
            if (GetPartType(target) != PartType.HELICAL)
                return;
            target.GetComponent<XdeHelicalJoint>().lead = value;
        }

        public static void SetTargetBallInitialPosition(Transform target, Vector3 value)
        {
            switch (GetPartType(target))
            {
            }
        }

        /// <summary>
        /// Only BALL parts take an initial velocity, and the vector is stored as given without any
        /// frame conversion.
        /// </summary>
        public static void SetTargetBallInitialVelocity(Transform target, Vector3 value)
        {
            if (GetPartType(target) != PartType.BALL)
                return;
            target.GetComponent<XdeBallJoint>().initialVelocity = value;
        }

        //MAPPED//
        public static void SetTargetMappingControllingJoint(Transform target, Transform joint)
        {
            // Only single-axis joints can drive a mapped joint. Passing null or any other kind of
            // part clears the link, which makes the part a candidate for removal by
            // CheckMappedJoints.
            if (GetPartType(target) != PartType.MAPPED)
                return;
            if (IsPartUnitJoint(joint))
                target.GetComponent<XdeMappedJoint>().controllingJoint = joint.GetComponent<XdeUnitJoint>();
            else
                target.GetComponent<XdeMappedJoint>().controllingJoint = null;
        }

        /// <summary>
        /// Mapping setters write to the XdeMappedJoint and silently ignore non-mapped targets.
        /// </summary>
        public static void SetTargetMappingType(Transform target, mapped_joint_type type)
        {
            if (GetPartType(target) != PartType.MAPPED)
                return;
            target.GetComponent<XdeMappedJoint>().mappedType = type;
        }

        public static void SetTargetMappingScale(Transform target, float scale)
        {
            if (GetPartType(target) != PartType.MAPPED)
                return;
            target.GetComponent<XdeMappedJoint>().scale = scale;
        }

        public static void SetTargetMappingOffset(Transform target, float offset)
        {
            if (GetPartType(target) != PartType.MAPPED)
                return;
            target.GetComponent<XdeMappedJoint>().offset = offset;
        }
        //----------



        public static void CheckInternalPDCouplings()
        {
            // Scans every XdeInternalPDcoupling in the loaded scenes and destroys each one that
            // lacks either rigid body. The array is a snapshot, so destroying entries does not
            // disturb the loop.
            XdeInternalPDcoupling[] xdeInternalPDs = UnityEngine.Object.FindObjectsOfType<XdeInternalPDcoupling>();
            for (int i = 0; i < xdeInternalPDs.Length; i++)
            {
                if (xdeInternalPDs[i].targetRigidBody1 == null || xdeInternalPDs[i].targetRigidBody2 == null)
                {
                    UnityEngine.Object.DestroyImmediate(xdeInternalPDs[i]);
                }
            }
        }

        /// <summary>
        /// Each mapped joint without a controlling joint is dephysicalized with the default
        /// checkObjects, so CheckObjects and its events run once per removed joint.
        /// </summary>
        public void CheckMappedJoints()
        {
            XdeMappedJoint[] mappedJoints = UnityEngine.Object.FindObjectsOfType<XdeMappedJoint>();
            for (int i = 0; i < mappedJoints.Length; i++)
            {
                if (mappedJoints[i] != null && mappedJoints[i].controllingJoint == null)
                {
                    Debug.LogWarning("Mapped Joint " + mappedJoints[i].name + " has no controlling joint: dephysicalising.");
                    DephysicalizeTarget(mappedJoints[i].transform);
                }
            }
        }

        //------------------------
        //Monitors
        //-----------------------

        /// <summary>
        /// Returns whether the part has a working controller.
        /// </summary>
        /// <param name="target">The target of IsPartValid<T></param>
        /// <param name="controller">The controller of the target (could be NULL).</param>
        /// <returns>Whether the controller is valid or not.</returns>
        public static bool IsPartControllerValid(Transform target, out XdeUnitJointPDController controller)
        {
            // A valid controller is just a PD controller component on the target itself. Its
            // configuration is not inspected.
            return IsPartValid(target, out controller);
        }

        /// <summary>
        /// Single-axis parts get a unit-joint monitor and mapped parts get a mapped-joint monitor.
        /// Existing monitors are reused and re-linked, and other types get nothing.
        /// </summary>
        public static void AddMonitorToTarget(Transform target)
        {
            if (IsPartUnitJoint(target))
            {
                ConfigureMonitor(CreateComponent(target.gameObject, typeof(XdeUnitJointMonitor)) as XdeUnitJointMonitor);
                return;
            }
            if (IsPartValid<XdeMappedJoint>(target))
            {
                ConfigureMonitor(CreateComponent(target.gameObject, typeof(XdeMappedJointMonitor)) as XdeMappedJointMonitor);
                return;
            }
        }

        /// <summary>
        /// Points the monitor at the joint found as XdeUnitJoint on the same object.
        /// </summary>
        private static void ConfigureMonitor(XdeUnitJointMonitor controller)
        {
            controller.targetJoint = controller.GetComponent<XdeUnitJoint>();
        }

        private static void ConfigureMonitor(XdeMappedJointMonitor controller)
        {
            controller.targetJoint = controller.GetComponent<XdeMappedJoint>();
        }

        /// <summary>
        /// Removes whichever monitor kind matches the part type. Other types are left unchanged.
        /// </summary>
        public static void RemoveMonitorFromTarget(Transform target)
        {
            if (IsPartUnitJoint(target))
            {
                RemoveComponent(target.gameObject, typeof(XdeUnitJointMonitor));
                return;
            }
            if (IsPartValid<XdeMappedJoint>(target))
            {
                RemoveComponent(target.gameObject, typeof(XdeMappedJointMonitor));
                return;
            }
        }

        /// <summary>
        /// Only single-axis parts accept a PD controller. Re-adding reuses the existing component
        /// but resets all of its settings to the defaults below.
        /// </summary>
        public static void AddControllerToTarget(Transform target)
        {
            if (!IsPartUnitJoint(target))
                return;
            ConfigureController(CreateComponent(target.gameObject, typeof(XdeUnitJointPDController)) as XdeUnitJointPDController);
        }

        /// <summary>
        /// Defaults: enabled on start, position control toward 0 with velocity 0, and both gains
        /// set to 100. initialDesiredPosition is not set here.
        /// </summary>
        private static void ConfigureController(XdeUnitJointPDController controller)
        {
            controller.targetJoint = controller.GetComponent<XdeUnitJoint>();
            controller.enableOnStart = true;
            controller.mode = coupling_mode.POSITION_CONTROL;
            controller.desiredPosition = 0;
            controller.proportionalGain = 100;
            controller.desiredVelocity = 0;
            controller.derivedGain = 100;
        }

        /// <summary>
        /// The web service controller binding is removed before the component, and a null target
        /// does nothing.
        /// </summary>
        public static void RemoveControllerFromTarget(Transform target)
        {
            if (target == null)
                return;
            WebserviceManager.RemoveWSControllerFromTarget(target);
            RemoveComponent(target.gameObject, typeof(XdeUnitJointPDController));
        }

        /// <summary>
        /// The unit-joint monitor is checked before the mapped one. NaN, rather than 0, marks a
        /// part without any monitor, since 0 is a valid position.
        /// </summary>
        public static double GetPartMonitorPosition(Transform target)
        {
            XdeUnitJointMonitor monitor;
            if (IsPartValid(target, out monitor))
                return monitor.currentPosition;
            XdeMappedJointMonitor monitor2;
            if (IsPartValid(target, out monitor2))
                return monitor2.currentPosition;
            return double.NaN;
        }

        /// <summary>
        /// Without a controller, POSITION_CONTROL is returned, the same as the default set by
        /// ConfigureController.
        /// </summary>
        public static coupling_mode GetPartControllerMode(Transform target)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                return controller.mode;
            return coupling_mode.POSITION_CONTROL;
        }

        /// <summary>
        /// Controller getters return 0 or false when there is no controller, and those values
        /// cannot be told apart from real settings.
        /// </summary>
        public static double GetPartControllerDesiredPosition(Transform target)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                return controller.desiredPosition;
            return 0;
        }

        public static double GetPartControllerInitialDesiredPosition(Transform target)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                return controller.initialDesiredPosition;
            return 0;
        }

        public static double GetPartControllerDesiredVelocity(Transform target)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                return controller.desiredVelocity;
            return 0;
        }

        public static double GetPartControllerProportionalGain(Transform target)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                return controller.proportionalGain;
            return 0;
        }

        public static double GetPartControllerDerivedGain(Transform target)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                return controller.derivedGain;
            return 0;
        }

        public static bool GetPartControllerActivateAtStart(Transform target)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                return controller.enableOnStart;
            return false;
        }

        /// <summary>
        /// Controller setters change only an existing controller. They never create one;
        /// AddControllerToTarget does that.
        /// </summary>
        public static void SetTargetControllerMode(Transform target, coupling_mode mode)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                controller.mode = mode;
        }

        public static void SetTargetControllerDesiredPosition(Transform target, double pos)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                controller.desiredPosition = pos;
        }

        public static void SetTargetControllerInitialDesiredPosition(Transform target, double pos)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                controller.initialDesiredPosition = pos;
        }

        public static void SetTargetControllerDesiredVelocity(Transform target, double vel)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                controller.desiredVelocity = vel;
        }

        public static void SetTargetControllerProportionalGain(Transform target, double gain)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                controller.proportionalGain = gain;
        }

        public static void SetTargetControllerDerivedGain(Transform target, double gain)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                controller.derivedGain = gain;
        }

        public static void SetTargetControllerActivateAtStart(Transform target, bool act)
        {
            if (IsPartControllerValid(target, out XdeUnitJointPDController controller))
                controller.enableOnStart = act;
        }
        //-----------------------
    }
}
