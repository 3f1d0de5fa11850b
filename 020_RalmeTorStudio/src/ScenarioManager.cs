using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using cysario.unity.math;
using RalmeTor.Core;
using RalmeTor.Assembly;
using RalmeTor.Unity;
using QuickOutline;
using XdeNetwork;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Manages the scenario of the XDE scene.
    /// </summary>
    public partial class ScenarioManager : MonoBehaviour
    {
        public enum Alignment
        {
            PositionAndRotation,
            Position,
            PositionAndAxis1,
            PositionAndAxis2,
            Rotation,
            Axis1,
            Axis2,
            None,
            NoWelding,
            Converted
        }

        public GameObject sceneObjects;

        private XdeScene xdeScene;

        private KinematicsManager kinematicsManager;

        private bool[] keypointsVisibility;

        public bool restoreInteractionsAtInit = false;

        void Awake()
        {
            xdeScene = FindObjectOfType<XdeScene>();
            kinematicsManager = FindObjectOfType<KinematicsManager>();
        }

        /// <summary>
        /// Create a component of the target and add it if missing.
        /// </summary>
        /// <param name="go">The target on which the component is created.</param>
        /// <param name="type">The type of component to create.</param>
        /// <returns>the component.</returns>
        public static Component CreateComponent(GameObject go, System.Type type)
        {
            Component comp = go.GetComponent(type);
            if (!comp)
            {
                comp = go.AddComponent(type);
            }
            return comp;
        }

        /// <summary>
        /// Removes a component of the target.
        /// </summary>
        /// <param name="go">The target on which the component is removed.</param>
        /// <param name="type">The type of component to remove.</param>
        public static void RemoveComponent(GameObject go, System.Type type)
        {
            Component comp = go.GetComponent(type);
            if (comp)
            {
                DestroyImmediate(comp);
            }
        }

        /// <summary>
        /// Tells if the target contains a specific component type.
        /// </summary>
        /// <typeparam name="T">The type of component to look for.</typeparam>
        /// <param name="target">The target to analyse.</param>
        /// <param name="result">The component if it has been found. Null if not found.</param>
        /// <returns>True if the target contains a component of the specified type.</returns>
        public static bool IsPartValid<T>(Transform target, out T result) where T: Component
        {
            // Unity's overloaded null test also treats a destroyed target as null.
            result = target == null ? default : target.GetComponent<T>();
            return result != null;
        }

        public static bool IsPartValid<T>(Transform target) where T: Component
        {
            return IsPartValid<T>(target, out _);
        }

        /// <summary>
        /// Sets the visibility of the selected target.
        /// </summary>
        /// <param name="target">The target to set the visibility of.</param>
        /// <param name="show">If true, the target is set visible. If false, it is set invisible.</param>
        private static void ShowTarget(Transform target, bool show)
        {
            // Objects carrying an AssemblyCuller are never shown or hidden here.
            if (target == null || target.GetComponent<AssemblyCuller>() != null)
            {
                return;
            }

            // render visibility
            MeshRenderer[] renderers = target.GetComponentsInChildren<MeshRenderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                // ghost must keep its visibility
                if (renderers[i].name == "Assembly Ghost")
                {
                    continue;
                }
                renderers[i].enabled = show;
            }

            // collider visibility
            Collider[] colliders = target.GetComponentsInChildren<Collider>();
            foreach (Collider m in colliders)
            {
                m.enabled = show;
            }
        }

        /// <summary>
        /// Check if the target is visible
        /// </summary>
        /// <param name="target">The target to set the visibility of.</param>
        /// <returns>The visiblity of the target</returns>
        private static bool IsObjectVisible(Transform target)
        {
            if (target == null)
            {
                return false;
            }

            MeshRenderer[] renderers = target.GetComponentsInChildren<MeshRenderer>();
            // An object with no mesh renderer counts as invisible.
            if (renderers.Length == 0)
            {
                return false;
            }

            // the object is visible if one renderer is visible
            foreach (MeshRenderer i in renderers)
            {
                if (i.enabled)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Converts the alignment parameter for continued use in the XDE format.
        /// </summary>
        /// <param name="kp">The keypoint to change the alignment of.</param>
        /// <param name="alignment">The alignment to change.</param>
        public static void ConvertAlignment(XdeAsbKeypoint kp, int alignment)
        {
            // A keypoint already converted is left as is.
            if (alignment == (int)Alignment.Converted)
            {
                return;
            }

            // NoWelding maps to the None alignment with packed welding.
            if (alignment == (int)Alignment.NoWelding)
            {
                alignment = (int)Alignment.None;
                kp.welding = XdeAsbKeypoint.Welding.Packed;
            }

            // Any value not listed, such as Converted, leaves the alignment fields unchanged, but
            // the keypoint is still marked as converted.
            switch (alignment)
            {
                case (int)Alignment.PositionAndRotation:
                    kp.positionAlignment = XdeAsbKeypoint.PositionAlignment.Position;
                    kp.orientationAlignment = XdeAsbKeypoint.OrientationAlignment.Orientation;
                    break;
                case (int)Alignment.PositionAndAxis1:
                    kp.positionAlignment = XdeAsbKeypoint.PositionAlignment.Position;
                    kp.orientationAlignment = XdeAsbKeypoint.OrientationAlignment.Axis1;
                    break;
                case (int)Alignment.PositionAndAxis2:
                    kp.positionAlignment = XdeAsbKeypoint.PositionAlignment.Position;
                    kp.orientationAlignment = XdeAsbKeypoint.OrientationAlignment.Axis2;
                    break;
                case (int)Alignment.Position:
                    kp.positionAlignment = XdeAsbKeypoint.PositionAlignment.Position;
                    kp.orientationAlignment = XdeAsbKeypoint.OrientationAlignment.None;
                    break;
                case (int)Alignment.Rotation:
                    kp.positionAlignment = XdeAsbKeypoint.PositionAlignment.None;
                    kp.orientationAlignment = XdeAsbKeypoint.OrientationAlignment.Orientation;
                    break;
                case (int)Alignment.Axis1:
                    kp.positionAlignment = XdeAsbKeypoint.PositionAlignment.None;
                    kp.orientationAlignment = XdeAsbKeypoint.OrientationAlignment.Axis1;
                    break;
                case (int)Alignment.Axis2:
                    kp.positionAlignment = XdeAsbKeypoint.PositionAlignment.None;
                    kp.orientationAlignment = XdeAsbKeypoint.OrientationAlignment.Axis2;
                    break;
                case (int)Alignment.None:
                    kp.positionAlignment = XdeAsbKeypoint.PositionAlignment.None;
                    kp.orientationAlignment = XdeAsbKeypoint.OrientationAlignment.None;
                    break;
            }
            kp.alignment = XdeAsbKeypoint.Alignment.Converted;
        }

        #region Keypoint visibility
        public void ShowAllKeypoints(bool show)
        {
            XdeIdentity xdeIdentity = GetComponent<XdeIdentity>();
            if (xdeIdentity)
            {
                xdeIdentity.CallRPC(nameof(RPCShowAllKeypoints), XdeRPCMode.All, null, show);
                return;
            }
            RPCShowAllKeypoints(show);
        }
        [XdeRPC]
        private void RPCShowAllKeypoints(bool show)
        {
            XdeAsbKeypoint[] keypoints = sceneObjects.GetComponentsInChildren<XdeAsbKeypoint>();
            foreach (XdeAsbKeypoint kp in keypoints)
            {
                ShowTarget(kp.transform, show);
            }
            // The helpers are refreshed after the visibility change, so scenarios that show
            // assistance re-activate their helpers.
            RPCRefreshAllScenarioAssistance();
        }

        public void SaveKeypointsVisibility()
        {
            XdeIdentity xdeIdentity = GetComponent<XdeIdentity>();
            if (xdeIdentity)
            {
                xdeIdentity.CallRPC(nameof(RPCSaveKeypointsVisibility), XdeRPCMode.All);
                return;
            }
            RPCSaveKeypointsVisibility();
        }
        [XdeRPC]
        private void RPCSaveKeypointsVisibility()
        {
            XdeAsbKeypoint[] keypoints = sceneObjects.GetComponentsInChildren<XdeAsbKeypoint>();
            // Visibility is saved by index in hierarchy order. Restoring is skipped if the
            // keypoint count changes, though a reorder with the same count is not detected.
            keypointsVisibility = new bool[keypoints.Length];
            for (int i = 0; i < keypoints.Length; i++)
            {
                keypointsVisibility[i] = IsObjectVisible(keypoints[i].transform);
            }
        }

        public void RestoreKeypointsVisibility()
        {
            XdeIdentity xdeIdentity = GetComponent<XdeIdentity>();
            if (xdeIdentity)
            {
                xdeIdentity.CallRPC(nameof(RPCRestoreKeypointsVisibility), XdeRPCMode.All);
                return;
            }
            RPCRestoreKeypointsVisibility();
        }
        [XdeRPC]
        private void RPCRestoreKeypointsVisibility()
        {
            if (keypointsVisibility != null)
            {
                XdeAsbKeypoint[] keypoints = sceneObjects.GetComponentsInChildren<XdeAsbKeypoint>();
                if (keypoints.Length == keypointsVisibility.Length)
                {
                    for (int i = 0; i < keypoints.Length; i++)
                    {
                        ShowTarget(keypoints[i].transform, keypointsVisibility[i]);
                    }
                }
            }
        }
        #endregion


        #region Keypoint parent and axis
        public static Transform GetKeypointParent(Transform target)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return null;
            }
            return kp.parent;
        }

        public static XdeAsbKeypoint.MainAxis GetKeypointAxis(Transform target)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                // Missing keypoints return default values: Z axis, no alignment, packed welding,
                // zero tolerances and no symmetry.
                return XdeAsbKeypoint.MainAxis.Z;
            }
            return kp.mainAxis;
        }

        public static XdeAsbKeypoint.PositionAlignment GetKeypointPositionAlignment(Transform target)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return XdeAsbKeypoint.PositionAlignment.None;
            }
            return kp.positionAlignment;
        }

        public static XdeAsbKeypoint.OrientationAlignment GetKeypointOrientationAlignment(Transform target)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return XdeAsbKeypoint.OrientationAlignment.None;
            }
            return kp.orientationAlignment;
        }

        public static XdeAsbKeypoint.Welding GetKeypointWelding(Transform target)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return XdeAsbKeypoint.Welding.Packed;
            }
            return kp.welding;
        }

        public static float GetKeypointDistanceTolerance(Transform target)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return 0.0f;
            }
            return kp.distanceTolerance;
        }

        public static float GetKeypointAngle1Tolerance(Transform target)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return 0.0f;
            }
            return kp.angleToleranceAxis1;
        }

        public static float GetKeypointAngle2Tolerance(Transform target)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return 0.0f;
            }
            return kp.angleToleranceAxis2;
        }

        public static bool GetKeypointAngle1Symmetry(Transform target)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return false;
            }
            return kp.symmetryToleranceAxis1;
        }

        public static bool GetKeypointAngle2Symmetry(Transform target)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return false;
            }
            return kp.symmetryToleranceAxis2;
        }
        #endregion


        #region Keypoint and placing operations
        public void DuplicateTargetAsNewKeypoint(Transform target, bool isRobotKeypoint)
        {
            // Only physicalized targets can be cloned as keypoints.
            if (!KinematicsManager.IsPartPhysicalized(target))
            {
                return;
            }

            // create a clone object
            GameObject cloneObj = Instantiate(target.gameObject, target.parent);
            MetadataManager.SetName(cloneObj.transform, target.name + "_Keypoint");

            // copy the physical properties, delete outlines
            Outline[] outlines = cloneObj.GetComponentsInChildren<Outline>();
            // The clone copies the source's outlines and its robot coupling. They are removed so
            // the ghost is neither highlighted nor driven.
            for (int i = 0; i < outlines.Length; i++)
            {
                DestroyImmediate(outlines[i]);
            }
            RemoveComponent(cloneObj, typeof(XdeCartesianPDcoupling));
            KinematicsManager.DephysicalizeTarget(cloneObj.transform, true);

            // look for the ghost material
            Material ghostMaterial = Resources.Load<Material>("Ghost");

            // make the clone look like a ghost
            MeshRenderer[] renderers = cloneObj.GetComponentsInChildren<MeshRenderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                // The sharedMaterials getter returns a copied array, so the copy is filled and
                // assigned back to the renderer.
                renderers[i].sharedMaterial = ghostMaterial;
                Material[] ghostMaterials = renderers[i].sharedMaterials;
                for (int j = 0; j < ghostMaterials.Length; j++)
                {
                    ghostMaterials[j] = ghostMaterial;
                }
                renderers[i].sharedMaterials = ghostMaterials;
            }

            // add the keypoint
            if (isRobotKeypoint)
            {
                AddTargetRobotKeypoint(target, cloneObj.transform);
                return;
            }
            AddTargetKeypoint(target, cloneObj.transform);
        }

        // keypoint managing functions
        public static void AddTargetKeypoint(Transform target, Transform keypoint)
        {
            if (!KinematicsManager.IsPartPhysicalized(target))
            {
                return;
            }
            if (keypoint == null)
            {
                return;
            }

            // create an assembly placing
            GameObject assemblyPlacingGO = new GameObject();
            assemblyPlacingGO.transform.SetParent(target);
            MetadataManager.SetName(assemblyPlacingGO.transform, "Placing " + target.name + " on " + keypoint.name);
            // The interest point list is reset to exactly the target part, so the placing manages
            // one part.
            XdeAsbPlacing placing = CreateComponent(assemblyPlacingGO, typeof(XdeAsbPlacing)) as XdeAsbPlacing;
            placing.interestPoints.Clear();
            placing.interestPoints.Add(target.GetComponent<XdeAsbPart>());

            SetPlacingKeypoint(placing, keypoint);
        }

        public static void SetPlacingKeypoint(XdeAsbPlacing placing, Transform keypoint)
        {
            // no placing or no keypoint
            if (placing == null)
            {
                return;
            }
            if (keypoint != null && keypoint.GetComponent<AssemblyCuller>() == null)
            {
                // A robot keypoint is an XdeAsbKeypoint subtype. Removing it first lets
                // CreateComponent add a plain keypoint instead of returning the robot one.
                if (keypoint.GetComponent<XdeAsbRobotKeypoint>() != null)
                {
                    RemoveComponent(keypoint.gameObject, typeof(XdeAsbKeypoint));
                }

                XdeAsbKeypoint assemblyKeypoint = CreateComponent(keypoint.gameObject, typeof(XdeAsbKeypoint)) as XdeAsbKeypoint;
                assemblyKeypoint.setParentFromHierarchy = false;
                assemblyKeypoint.showPreview = false;

                ConfigureAssemblyStep(placing, assemblyKeypoint);

                CheckAssemblyScenario();
            }

            // no keypoint = no step
            else
            {
                RemoveTargetKeypoint(placing);
            }
        }

        private static void ConfigureAssemblyStep(XdeAsbPlacing asbPlacing, XdeAsbKeypoint keypoint)
        {
            asbPlacing.keypoints.Clear();
            asbPlacing.keypoints.Add(keypoint);

            asbPlacing.heldParts = false;
            asbPlacing.unweldParts = true;
            asbPlacing.repeatable = false;
            if (keypoint != null)
            {
                // Contact and collision groups are cleared so the keypoint ghost does not collide.
                XdeRigidBody rigidBody = keypoint.GetComponent<XdeRigidBody>();
                if (rigidBody != null)
                {
                    rigidBody.contactMaterial = null;
                    rigidBody.collisionGroups.Clear();
                }
            }
        }

        public static void SetPlacingInterestPoint(XdeAsbPlacing placing, Transform intpoint)
        {
            // no placing or no intpoint
            if (placing == null || intpoint == null)
            {
                return;
            }
            if (placing.interestPoints.Count == 0)
            {
                return;
            }
            // intpoint is not part of the target manipulated by the placing
            if (intpoint.GetComponentInParent<XdeAsbPart>() != placing.interestPoints[0].Part)
            {
                return;
            }

            XdeAsbInterestPoint assemblyIntpoint = CreateComponent(intpoint.gameObject, typeof(XdeAsbInterestPoint)) as XdeAsbInterestPoint;
            placing.interestPoints[0] = assemblyIntpoint;
        }

        public static void RemoveTargetKeypoint(XdeAsbPlacing placing)
        {
            if (placing != null)
            {
                DeleteAssemblyStep(placing);
            }
        }

        public static void RemoveAllKeypoints(Transform target)
        {
            List<XdeAsbPlacing> placings = GetTargetUnorderedPlacings(target);
            for (int i = 0; i < placings.Count; i++)
            {
                if (placings[i] != null)
                {
                    DeleteAssemblyStep(placings[i]);
                }
            }
        }

        // parent and axis setting functions
        public static void SetKeypointParent(Transform target, Transform keypointParent)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return;
            }
            // Parent parts of type Other are not accepted and clear the parent.
            if (KinematicsManager.GetPartType(keypointParent) != KinematicsManager.PartType.NONE)
            {
                kp.parent = keypointParent;
            }
            else
            {
                kp.parent = null;
            }
        }

        public static void SetKeypointAxis(Transform target, XdeAsbKeypoint.MainAxis axis)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return;
            }
            kp.mainAxis = axis;
        }


        // alignment settings
        public static void SetKeypointPositionAlignment(Transform target, XdeAsbKeypoint.PositionAlignment alignment)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return;
            }

            kp.positionAlignment = alignment;
        }

        public static void SetKeypointOrientationAlignment(Transform target, XdeAsbKeypoint.OrientationAlignment alignment)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return;
            }

            kp.orientationAlignment = alignment;
        }

        public static void SetKeypointWelding(Transform target, XdeAsbKeypoint.Welding welding)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return;
            }

            kp.welding = welding;
        }

        // tolerance settings functions
        public static void SetKeypointDistanceTolerance(Transform target, float tol)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return;
            }

            kp.distanceTolerance = tol;
        }

        public static void SetKeypointAngle1Tolerance(Transform target, float tol)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return;
            }

            kp.angleToleranceAxis1 = tol;
        }

        public static void SetKeypointAngle2Tolerance(Transform target, float tol)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return;
            }

            kp.angleToleranceAxis2 = tol;
        }

        public static void SetKeypointAngle1Symmetry(Transform target, bool sym)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return;
            }

            kp.symmetryToleranceAxis1 = sym;
        }

        public static void SetKeypointAngle2Symmetry(Transform target, bool sym)
        {
            if (!IsPartValid(target, out XdeAsbKeypoint kp))
            {
                return;
            }

            kp.symmetryToleranceAxis2 = sym;
        }

        public static void SetKeypointName(Transform target, string n)
        {
            if (!IsPartValid<XdeAsbKeypoint>(target))
            {
                return;
            }

            MetadataManager.SetName(target, n);
        }

        /// <summary>
        /// Loops through all the XdeAsbKeypoint Script in a scene
        /// and if their parent is not physicalized sets their parent to null
        /// </summary>
        public static void CheckKeypointParents()
        {
            XdeAsbKeypoint[] keypoints = FindObjectsOfType<XdeAsbKeypoint>();

            for (int i = 0; i < keypoints.Length; i++)
            {
                // Keypoint parents that are no longer physicalized are cleared.
                if (keypoints[i].parent != null && !KinematicsManager.IsPartPhysicalized(keypoints[i].parent))
                {
                    keypoints[i].parent = null;
                }
            }
        }
        #endregion

        #region Scenario and steps controls
        public async Task SetCurrentStateAsInitStateAsync()
        {
            CheckRobotTargets();
            XdeAsbPart[] parts = FindObjectsOfType<XdeAsbPart>();
            // Joint types and parents are set on all parts before any initial state is stored,
            // since storing state may depend on the joints.
            foreach (XdeAsbPart j2 in parts)
            {
                j2.SetJointTypeAndParent();
            }
            foreach (XdeAsbPart p in parts)
            {
                await p.SetCurrentStateAsInitStateAsync();
            }
            if (restoreInteractionsAtInit)
            {
                await RestoreInitialInteractionsAsync();
            }
        }

        // state changing functions
        public static async Task RestoreInitialInteractionsAsync(GameObject root = null)
        {
            XdeAsbPart[] parts = root == null ? FindObjectsOfType<XdeAsbPart>() : root.GetComponentsInChildren<XdeAsbPart>();
            List<Task> tasks = new List<Task>();
            foreach (XdeAsbPart part in parts)
            {
                if (part != null)
                {
                    tasks.Add(part.RestoreInitialInteractionsAsync(false));
                }
            }
            await Task.WhenAll(tasks);
        }
        public static void AddAssemblyScenario(Transform parent)
        {
            XdeAsbScenario[] prevScenarios = FindObjectsOfType<XdeAsbScenario>();

            // The name index counts existing scenarios, so it can repeat after a scenario is
            // deleted.
            GameObject scenario = new GameObject("Scenario_" + prevScenarios.Length);
            scenario.transform.SetParent(parent);
            AddAssemblyScenario(scenario);
        }

        public static XdeAsbScenario AddAssemblyScenario(GameObject go)
        {
            (CreateComponent(go, typeof(XdeAsbGuidingLine)) as XdeAsbGuidingLine).color = new Color(0.0f, 0.5019608f, 0.9019608f, 1.0f);
            XdeAsbTarget replayTarget = CreateComponent(go, typeof(XdeAsbTarget)) as XdeAsbTarget;
            replayTarget.durationMin = 0.0f;
            replayTarget.color = new Color(0.0f, 0.5019608f, 0.9019608f, 0.4f);
            (CreateComponent(go, typeof(XdeAsbOutline)) as XdeAsbOutline).LineColor = new Color(1, 0, 0, 1);
            CreateComponent(go, typeof(XdeAsbOutlineGrab));

            XdeAsbScenario scenario = CreateComponent(go, typeof(XdeAsbScenario)) as XdeAsbScenario;
            // Steps are managed through the step list, not taken from the child objects.
            scenario.setStepsFromHierarchy = false;

            return scenario;
        }

        public static void RemoveAssemblyScenario(XdeAsbScenario scenario)
        {
            if (scenario == null || scenario.GetComponent<AssemblyCuller>() != null)
            {
                return;
            }

            // remove the task list referential
            XdeAsbTaskList tasklist = scenario.GetComponent<XdeAsbTaskList>();
            if (tasklist != null && tasklist.referential != null)
            {
                DestroyImmediate(tasklist.referential.gameObject);
            }

            // destroy scenario
            if (scenario.transform.childCount > 0)
            {
                // destroy components to avoid mesh destruction interpreted as steps
                XdeAsbVisualGuide[] disposables = scenario.GetComponents<XdeAsbVisualGuide>();
                foreach (XdeAsbVisualGuide disposable in disposables)
                {
                    DestroyImmediate(disposable);
                }
                DestroyImmediate(scenario);
            }
            else
            {
                DestroyImmediate(scenario.gameObject);
            }
        }

        public static void SetAssemblyScenarioName(XdeAsbScenario scenario, string newName)
        {
            if (scenario != null)
            {
                MetadataManager.SetName(scenario.transform, newName);
            }
        }

        public static string GetAssemblyScenarioName(XdeAsbScenario scenario)
        {
            if (scenario == null)
            {
                return ""; 
            }

            return scenario.name;
        }
        public static bool GetAssemblyScenarioLoop(XdeAsbScenario scenario)
        {
            if (scenario == null)
            {
                return false;
            }

            return scenario.loop;
        }

        public static void SetAssemblyScenarioLoop(XdeAsbScenario scenario, bool loop)
        {
            if (scenario == null)
            {
                return;
            }

            scenario.loop = loop;
        }

        public static bool GetAssemblyScenarioActivateAtStart(XdeAsbScenario scenario)
        {
            if (scenario == null)
            {
                return false;
            }

            return scenario.enabled;
        }

        public static void SetAssemblyScenarioActivateAtStart(XdeAsbScenario scenario, bool activate)
        {
            if (scenario == null)
            {
                return;
            }

            // Both flags are set together so the getter, which reads only enabled, matches
            // activate after reset.
            scenario.activateAfterReset = activate;
            scenario.enabled = activate;
        }

        /// <summary>
        /// Removes a serie of a specified scenario.
        /// </summary>
        /// <param name="scenario">The scenario that contains the serie.</param>
        /// <param name="serieId">The reference id of the serie to remove.</param>
        public static void RemoveAssemblySerie(XdeAsbScenario scenario, int serieId)
        {
            if (scenario == null)
            {
                return;
            }

            // Series indices come from dependency depth, so removing series n leaves n+1 pointing
            // at removed steps until the dependencies are rewired below.
            List<List<XdeAsbStep>> visualSeries = GetScenarioSeries(scenario);

            // series are 1 step minimum
            if (serieId < 0 || serieId >= visualSeries.Count)
            {
                return;
            }

            // remove the series data
            for (int i = 0; i < visualSeries[serieId].Count; i++)
            {
                // Dependencies are cleared before each step leaves the list, so no removed step
                // keeps a link into the scenario.
                XdeAsbStep step = visualSeries[serieId][i];
                step.dependencies.Clear();
                scenario.steps.Remove(step);
            }

            // if there's an upper serie, update dependency
            if (serieId + 1 < visualSeries.Count)
            {
                List<XdeAsbStep> upperSerie = visualSeries[serieId + 1];
                for (int i = 0; i < upperSerie.Count; i++)
                {
                    upperSerie[i].dependencies.Clear();
                    if (serieId - 1 >= 0)
                    {
                        List<XdeAsbStep> bottomSerie = visualSeries[serieId - 1];
                        for (int j = 0; j < bottomSerie.Count; j++)
                        {
                            upperSerie[i].dependencies.Add(bottomSerie[j]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a step in the designated serie and updates the dependencies.
        /// </summary>
        /// <param name="scenario">The scenario that contains the series (serieId).</param>
        /// <param name="serieId">The index of the serie in which to add the step.</param>
        /// <param name="step">The step to add.</param>
        /// <param name="insertNewSerie">If true, a new serie which contains only this step is created.</param>
        public static void AddAssemblyStep(XdeAsbScenario scenario, int serieId, XdeAsbStep step, bool insertNewSerie)
        {
            if (scenario == null)
            {
                return;
            }

            List<List<XdeAsbStep>> visualSeries = GetScenarioSeries(scenario);

            // Existing dependencies are dropped so the step's series is set only by where it is
            // inserted here.
            step.dependencies.Clear();

            // we don't insert into a valid serie 
            if (serieId < 0 || serieId >= visualSeries.Count)
            {
                // we add the step after the last serie step
                if (visualSeries.Count > 0)
                {
                    List<XdeAsbStep> bottomSerie = visualSeries[visualSeries.Count - 1];
                    for (int i = 0; i < bottomSerie.Count; i++)
                    {
                        step.dependencies.Add(bottomSerie[i]);
                    }
                }
            }
            // we insert the dependencies in the data
            else
            {
                // The new step depends on all of series serieId-1, which puts it at depth serieId.
                // Inserting at series 0 leaves it with no dependency.
                if (serieId - 1 >= 0)
                {
                    List<XdeAsbStep> bottomSerie = visualSeries[serieId - 1];
                    for (int i = 0; i < bottomSerie.Count; i++)
                    {
                        step.dependencies.Add(bottomSerie[i]);
                    }
                }

                // the step is inserted as a new serie
                if (insertNewSerie && serieId < visualSeries.Count)
                {
                    List<XdeAsbStep> upperSerie = visualSeries[serieId];
                    for (int i = 0; i < upperSerie.Count; i++)
                    {
                        upperSerie[i].dependencies.Clear();
                        upperSerie[i].dependencies.Add(step);
                    }
                }
                // the step is added to an existing serie
                else if (serieId + 1 < visualSeries.Count)
                {
                    List<XdeAsbStep> upperSerie = visualSeries[serieId + 1];
                    for (int i = 0; i < upperSerie.Count; i++)
                    {
                        upperSerie[i].dependencies.Add(step);
                    }
                }
            }

            // add the step
            scenario.steps.Add(step);
        }

        /// <summary>
        /// Removes a step and updates the rest of the scenario accordingly.
        /// </summary>
        /// <param name="step">The step to remove.</param>
        public static void RemoveAssemblyStep(XdeAsbStep step)
        {
            // no step selected
            if (step == null)
            {
                return;
            }

            // Scenario and series are read before the step is removed, because once it leaves
            // scenario.steps GetScenarioSerie returns -1.
            XdeAsbScenario scenario = GetScenario(step);
            int serieId = GetScenarioSerie(step);
            List<List<XdeAsbStep>> visualSeries = GetScenarioSeries(scenario);

            // remove the step data
            if (scenario != null && serieId != -1)
            {
                // remove step in data
                step.dependencies.Clear();
                scenario.steps.Remove(step);

                // remove link to steps in upper serie if any
                if (serieId + 1 < visualSeries.Count)
                {
                    List<XdeAsbStep> upperSerie = visualSeries[serieId + 1];
                    for (int i = 0; i < upperSerie.Count; i++)
                    {
                        // Only the link to the removed step is dropped. Upper steps that depended
                        // on other steps of the same series keep those links.
                        upperSerie[i].dependencies.Remove(step);

                        // if the upper serie has no dependency anymore, take the lower serie
                        if (upperSerie[i].dependencies.Count == 0 && serieId - 1 >= 0)
                        {
                            List<XdeAsbStep> bottomSerie = visualSeries[serieId - 1];
                            for (int j = 0; j < bottomSerie.Count; j++)
                            {
                                upperSerie[i].dependencies.Add(bottomSerie[j]);
                            }
                        }
                    }
                }
            }
        }

        public static void RemoveAllAssemblySteps(Transform target)
        {
            if (target == null)
            {
                return;
            }
            XdeAsbStep[] steps = target.GetComponentsInChildren<XdeAsbStep>();
            foreach (XdeAsbStep step in steps)
            {
                RemoveAssemblyStep(step);
            }
        }

        public static void DeleteAssemblyStep(XdeAsbStep step)
        {
            if (step == null)
            {
                return;
            }
            if (step.GetComponent<AssemblyCuller>() != null)
            {
                return;
            }

            XdeAsbScenario scenario = GetScenario(step);
            int serieId = GetScenarioSerie(step);

            // The step is unlinked from its scenario first, so no scenario keeps a reference to a
            // destroyed component.
            if (scenario != null && serieId != -1)
            {
                // remove the step data
                RemoveAssemblyStep(step);
            }

            // Finally destroy all step
            if (step.transform.childCount > 0)
            {
                DestroyImmediate(step);
            }
            else
            {
                DestroyImmediate(step.gameObject);
            }
        }
        #endregion

        #region Keypoint parent and axis
        public List<XdeAsbPlacing> GetTargetPlacings(Transform target)
        {
            return GetTargetPlacings(target, sceneObjects.GetComponentsInChildren<XdeAsbPlacing>());
        }
        private static List<XdeAsbPlacing> GetTargetUnorderedPlacings(Transform target)
        {
            return GetTargetPlacings(target, FindObjectsOfType<XdeAsbPlacing>());
        }
        private static List<XdeAsbPlacing> GetTargetPlacings(Transform target, XdeAsbPlacing[] scenePlacings)
        {
            List<XdeAsbPlacing> placings = new List<XdeAsbPlacing>();
            if (target == null)
            {
                return placings;
            }

            for (int i = 0; i < scenePlacings.Length; i++)
            {
                // we don't want placings which have multiple interest points
                if (scenePlacings[i].interestPoints.Count == 1 && scenePlacings[i].interestPoints[0].Part.transform == target && !placings.Contains(scenePlacings[i]))
                {
                    placings.Add(scenePlacings[i]);
                }
            }

            return placings;
        }

        public List<XdeAsbRobotMove> GetTargetRobotMoves(Transform target)
        {
            return GetTargetRobotMoves(target, sceneObjects.GetComponentsInChildren<XdeAsbRobotMove>());
        }
        private static List<XdeAsbRobotMove> GetTargetUnorderedRobotMoves(Transform target)
        {
            return GetTargetRobotMoves(target, FindObjectsOfType<XdeAsbRobotMove>());
        }
        private static List<XdeAsbRobotMove> GetTargetRobotMoves(Transform target, XdeAsbRobotMove[] sceneRobotMoves)
        {
            List<XdeAsbRobotMove> robotMoves = new List<XdeAsbRobotMove>();
            if (target == null)
            {
                return robotMoves;
            }

            for (int i = 0; i < sceneRobotMoves.Length; i++)
            {
                // A robot move with no coupling throws here.
                if (sceneRobotMoves[i].robotCoupling.targetRigidBody.transform == target && !robotMoves.Contains(sceneRobotMoves[i]))
                {
                    robotMoves.Add(sceneRobotMoves[i]);
                }
            }

            return robotMoves;
        }

        /// <summary>
        /// Finds all XdeAsbKeypoints in the scene
        /// </summary>
        /// <returns> The list of all keypoints in the scene </returns>
        public List<XdeAsbKeypoint> GetSceneKeypoints()
        {
            List<XdeAsbKeypoint> kps = new List<XdeAsbKeypoint>();

            XdeAsbKeypoint[] keypoints = sceneObjects.GetComponentsInChildren<XdeAsbKeypoint>();

            for (int i = 0; i < keypoints.Length; i++)
            {
                // keypoint specifically
                if(keypoints[i].GetType() == typeof(XdeAsbKeypoint))
                    kps.Add(keypoints[i]);
            }

            return kps;
        }

        public List<XdeAsbInterestPoint> GetSceneIntpoints()
        {
            List<XdeAsbInterestPoint> intpoints = new List<XdeAsbInterestPoint>();
            XdeAsbInterestPoint[] allIntpoints = sceneObjects.GetComponentsInChildren<XdeAsbInterestPoint>();

            for (int i = 0; i < allIntpoints.Length; i++)
            {
                // interest point specifically
                if (allIntpoints[i].GetComponent<AssemblyCuller>() == null &&
                    (allIntpoints[i].GetComponent<XdeAsbPart>() == null ||
                    allIntpoints[i].GetComponent<XdeRigidBody>() != null))
                {
                    intpoints.Add(allIntpoints[i]);
                }
            }

            return intpoints;
        }

        public List<XdeAsbPlacing> GetScenePlacings()
        {
            List<XdeAsbPlacing> placings = new List<XdeAsbPlacing>();

            XdeAsbPlacing[] allPlacings = sceneObjects.GetComponentsInChildren<XdeAsbPlacing>();
            placings.AddRange(allPlacings);

            return placings;
        }

        /// <summary>
        /// Returns all assembly steps placed in the scene (regardless of hierarchy) that are not in a scenario.
        /// </summary>
        /// <returns>All steps in the scene that are not part of a scenario.</returns>
        public List<XdeAsbStep> GetSceneUnusedSteps()
        {
            List<XdeAsbStep> UnusedSteps = new List<XdeAsbStep>();
            List<XdeAsbStep> usedSteps = new List<XdeAsbStep>();
            List<XdeAsbScenario> scenarios = GetRelevantScenarios();

            // find all used steps
            for (int i = 0; i < scenarios.Count; i++)
            {
                if (scenarios[i] != null)
                {
                    for (int j = 0; j < scenarios[i].steps.Count; j++)
                    {
                        if (scenarios[i].steps[j] != null)
                        {
                            usedSteps.Add(scenarios[i].steps[j]);
                        }
                    }
                }
            }

            // look in the scene for all steps
            XdeAsbStep[] sceneSteps = sceneObjects.GetComponentsInChildren<XdeAsbStep>();
            for (int i = 0; i < sceneSteps.Length; i++)
            {
                // unused step exclude scenarios
                if (!usedSteps.Contains(sceneSteps[i]) && sceneSteps[i] as XdeAsbScenario == null)
                {
                    UnusedSteps.Add(sceneSteps[i]);
                }
            }
            return UnusedSteps;
        }

        /// <summary>
        /// Organizes the steps of a scenario in series of steps
        /// </summary>
        /// <param name="scenario">The scenario of the steps to organize</param>
        /// <returns>The steps grouped by dependency depth</returns>
        public static List<List<XdeAsbStep>> GetScenarioSeries(XdeAsbScenario scenario)
        {
            List<List<XdeAsbStep>> steps = new List<List<XdeAsbStep>>();

            // null scenario exit
            if (scenario == null)
                return steps;

            // Steps are bucketed by their dependency depth, and the outer list grows on demand so
            // each depth has a list. Example: a step with no dependency goes to series 0. A step
            // depending on it goes to series 1, and a step depending on that one goes to series 2.
            for (int i = 0; i < scenario.steps.Count; i++)
            {
                int dependencyDepth = GetStepDependenciesDepth(scenario.steps[i]);
                while (steps.Count <= dependencyDepth)
                {
                    steps.Add(new List<XdeAsbStep>());
                }
                steps[dependencyDepth].Add(scenario.steps[i]);
            }
            return steps;
        }

        /// <summary>
        /// Determines the recursive depth of an assembly step.
        /// It is the nuber of non-null parents the step has.
        /// </summary>
        /// <param name="step">The step to analyse.</param>
        /// <returns>The depth of the step.</returns>
        public static int GetStepDependenciesDepth(XdeAsbStep step)
        {
            // Depth follows only the first dependency. A step whose dependencies sit at different
            // depths is placed by dependencies[0] alone. A cycle in the dependencies would recurse
            // without end.
            if (step == null || step.dependencies.Count == 0 || step.dependencies[0] == null)
            {
                return 0;
            }

            // Example: C depends on B and B depends on A. Depth of A is 0, of B is 1, and of C is
            // 1 + 1 = 2.
            return 1 + GetStepDependenciesDepth(step.dependencies[0]);
        }

        /// <summary>
        /// Gets the scenario that contains a specified step.
        /// </summary>
        /// <param name="step">The step to get the scenario from.</param>
        /// <returns>The scenario that contains the step.</returns>
        public static XdeAsbScenario GetScenario(XdeAsbStep step)
        {
            XdeAsbScenario[] sceneScenarios = FindObjectsOfType<XdeAsbScenario>();

            for (int i = 0; i < sceneScenarios.Length; i++)
            {
                if (sceneScenarios[i].steps.Contains(step))
                {
                    return sceneScenarios[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the serie that contains the specified step.
        /// </summary>
        /// <param name="step">The step to get the serie from.</param>
        /// <returns>The serie that contains the step.</returns>
        public static int GetScenarioSerie(XdeAsbStep step)
        {
            List<List<XdeAsbStep>> series = GetScenarioSeries(GetScenario(step));

            for (int i = 0; i < series.Count; i++)
            {
                if (series[i].Contains(step))
                {
                    return i;
                }
            }

            return -1; 
        }

        /// <summary>
        /// Loops through all the assembly steps in a scene and removes invalid ones
        /// </summary>
        public static void CheckAssemblyScenario()
        {
            XdeAsbStep[] steps = FindObjectsOfType<XdeAsbStep>();

            // remove step with invalid assembly parts
            for (int i = 0; i < steps.Length; ++i)
            {
                // remove placings without valid target or keypoint and intpoints without targets
                XdeAsbPlacing placing = steps[i] as XdeAsbPlacing;
                XdeAsbRobotMove robotMove = steps[i] as XdeAsbRobotMove;
                if (placing != null)
                {
                    if (placing.keypoints.Count == 1 && placing.interestPoints.Count == 1)
                    {
                        if (placing.keypoints[0] == null || placing.interestPoints[0] == null)
                        {
                            DeleteAssemblyStep(placing);
                        }
                    }
                    else
                    {
                        // remove null keypoint
                        List<int> indexToBeRemoved = new List<int>();
                        for (int j = 0; j < placing.keypoints.Count; j++)
                        {
                            if (placing.keypoints[j] == null)
                            {
                                indexToBeRemoved.Add(j);
                            }
                        }
                        // Indices are removed from highest to lowest so earlier removals do not
                        // shift the indices still to remove. Example: for nulls at 1 and 3, index
                        // 3 is removed first, then 1.
                        for (int j = 0; j < indexToBeRemoved.Count; j++)
                        {
                            placing.keypoints.RemoveAt(indexToBeRemoved[indexToBeRemoved.Count - 1 - j]);
                        }

                        // remove null interest point
                        indexToBeRemoved = new List<int>();
                        for (int j = 0; j < placing.interestPoints.Count; j++)
                        {
                            if (placing.interestPoints[j] == null)
                            {
                                indexToBeRemoved.Add(j);
                            }
                        }
                        for (int j = 0; j < indexToBeRemoved.Count; j++)
                        {
                            placing.interestPoints.RemoveAt(indexToBeRemoved[indexToBeRemoved.Count - 1 - j]);
                        }
                    }
                }
                // remove robot move without valid target or keypoint
                else if (robotMove != null)
                {
                    if (robotMove.keypoints.Count == 0 || robotMove.keypoints[0] == null)
                    {
                        DeleteAssemblyStep(robotMove);
                    }
                    // This check still runs when the previous check has already deleted the step.
                    // DeleteAssemblyStep returns early on a destroyed step, because Unity's null
                    // comparison treats a destroyed object as null.
                    if (robotMove.robotCoupling == null)
                    {
                        DeleteAssemblyStep(robotMove);
                    }
                }
            }

            // Do not forget to clean all steps after removing them.
            XdeAsbScenario[] scenarios = FindObjectsOfType<XdeAsbScenario>();

            // clean all steps list to remove null steps
            for (int i = 0; i < scenarios.Length; i++)
            {
                // The loop runs backwards so RemoveAt does not skip the entry after each removed
                // one.
                for (int j = scenarios[i].steps.Count - 1; j >= 0; j--)
                {
                    if (scenarios[i].steps[j] == null)
                    {
                        scenarios[i].steps.RemoveAt(j);
                    }
                }
            }

            // clean all dependencies list to remove null dependencies
            for (int i = 0; i < scenarios.Length; i++)
            {
                for (int j = 0; j < scenarios[i].steps.Count; j++)
                {
                    XdeAsbStep step = scenarios[i].steps[j];
                    for (int k = step.dependencies.Count - 1; k >= 0; k--)
                    {
                        if (step.dependencies[k] == null)
                        {
                            step.dependencies.RemoveAt(k);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a list of the relevant scenarios in the scene
        /// </summary>
        /// <returns>A list of relevant scenarios in the scene</returns>
        public List<XdeAsbScenario> GetRelevantScenarios()
        {
            XdeAsbScenario[] allScenarios = sceneObjects.GetComponentsInChildren<XdeAsbScenario>();

            List<XdeAsbScenario> toBeAdded = new List<XdeAsbScenario>();
            toBeAdded.AddRange(allScenarios);

            return toBeAdded;
        }

        /// <summary>
        /// Resets all the assembly scenarios in the scene
        /// </summary>
        public async Task ResetAllAssemblyScenarios()
        {
            // reinitialise all scenarios
            await ResetAllAssemblyScenariosAsync();
            XdeIdentity xdeIdentity = GetComponent<XdeIdentity>();
            // notify other users
            if (xdeIdentity)
            {
                // This peer has already reset its scenarios, so only the other users are told,
                // using Others rather than All.
                xdeIdentity.CallRPC(nameof(RPCResetAllAssemblyScenarios), XdeRPCMode.Others);
            }

            // Parts are found in the whole scene, not only under sceneObjects.
            XdeAsbPart[] parts = FindObjectsOfType<XdeAsbPart>();

            // The parts are moved back to their initial positions while the scene lock is held.
            // The lock is released after all moves finish.
            await xdeScene.AcquireLock();
            List<Task> tasks = new List<Task>();
            foreach (XdeAsbPart part in parts)
            {
                tasks.Add(part.SetAtInitialPositionAsync());
            }
            await Task.WhenAll(tasks);
            await xdeScene.ReleaseLock();

            // restore initial inetractions
            if (restoreInteractionsAtInit)
            {
                await RestoreInitialInteractionsAsync();
            }

            XdeCircularBeam[] circularBeams = FindObjectsOfType<XdeCircularBeam>();
            foreach (XdeCircularBeam t in circularBeams)
            {
                t.UpdateRendering(true);
            }
        }

        /// <summary>
        /// Initialises assembly scenarios.
        /// </summary>
        public void InitAllAssemblyScenarios()
        {
            List<XdeAsbScenario> scenarios = GetRelevantScenarios();
            for (int i = 0; i < scenarios.Count; i++)
            {
                InitAssemblyScenario(scenarios[i]);
            }
        }

        public static void ClearAllAssemblyScenarios()
        {
            // remove visual guides that live outside of scenarios
            foreach (XdeAsbInterestPoint intpoint in FindObjectsOfType<XdeAsbInterestPoint>())
            {
                // Guide objects are found by their child names.
                Transform visualGuide = intpoint.transform.Find("GuidingLineOrigin");
                if (visualGuide != null)
                {
                    DestroyImmediate(visualGuide.gameObject);
                }
            }

            // remove visual guides that live outside of scenarios
            foreach (XdeAsbKeypoint keypoint in FindObjectsOfType<XdeAsbKeypoint>())
            {
                Transform visualGuide = keypoint.transform.Find("GuidingLineDestination");
                if (visualGuide != null)
                {
                    DestroyImmediate(visualGuide.gameObject);
                }
            }

            // deactivate and remove visual guides from scenarios
            XdeAsbScenario[] scenarios = FindObjectsOfType<XdeAsbScenario>();
            foreach (XdeAsbScenario scenario in scenarios)
            {
                scenario.Deactivate();
            }
        }
        #endregion

        #region Scenario RPCs
        /// <summary>
        /// Resets the designated assembly scenario.
        /// </summary>
        /// <param name="scenario">The scenario to reset.</param>
        public void ResetAssemblyScenario(XdeAsbScenario scenario)
        {
            if (scenario == null)
            {
                return;
            }

            XdeIdentity xdeIdentity = this.GetComponent<XdeIdentity>();
            if (xdeIdentity)
            {
                // Scenarios are sent over the network by their index in GetRelevantScenarios. This
                // only works while every client has the same scenario hierarchy order under
                // sceneObjects.
                xdeIdentity.CallRPC(nameof(RPCResetAssemblyScenario), XdeRPCMode.All, null, GetScenarioId(scenario));
                return;
            }
            RPCResetAssemblyScenario(GetScenarioId(scenario));
        }

        [XdeRPC]
        private void RPCResetAssemblyScenario(int scenarioId)
        {
            List<XdeAsbScenario> scenarios = GetRelevantScenarios();
            // An index of -1, from a scenario not under sceneObjects, or an out-of-range index is
            // ignored.
            if (scenarioId < 0 || scenarioId >= scenarios.Count || scenarios[scenarioId] == null)
            {
                return;
            }

            scenarios[scenarioId].Reinitialise();
        }

        /// <summary>
        /// The method is async void because the RPC system calls it without awaiting. Exceptions
        /// after the first await are not returned to the caller.
        /// </summary>
        [XdeRPC]
        private async void RPCResetAllAssemblyScenarios()
        {
            await ResetAllAssemblyScenariosAsync();
        }

        private async Task ResetAllAssemblyScenariosAsync()
        {
            List<XdeAsbScenario> scenarios = GetRelevantScenarios();
            List<Task> tasks = new List<Task>();
            for (int i = 0; i < scenarios.Count; i++)
            {
                tasks.Add((scenarios[i] as XdeAsbStep).ReinitialiseAsync());
            }
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Initialises the designated assembly scenario.
        /// </summary>
        /// <param name="scenario">The scenario to initialise.</param>
        public void InitAssemblyScenario(XdeAsbScenario scenario)
        {
            XdeIdentity xdeIdentity = this.GetComponent<XdeIdentity>();
            if (xdeIdentity)
            {
                xdeIdentity.CallRPC(nameof(RPCInitAssemblyScenario), XdeRPCMode.All, null, GetScenarioId(scenario));
                return;
            }
            RPCInitAssemblyScenario(GetScenarioId(scenario));
        }

        [XdeRPC]
        private void RPCInitAssemblyScenario(int scenarioId)
        {
            List<XdeAsbScenario> scenarios = GetRelevantScenarios();
            if (scenarioId < 0 || scenarioId >= scenarios.Count || scenarios[scenarioId] == null)
            {
                return;
            }

            scenarios[scenarioId].Initialise();
        }

        /// <summary>
        /// Shows or selects all scenario targets in the scene
        /// </summary>
        /// <param name="enable">The parameter to define if the targets and keypoints should be active or not</param>
        public void ShowTargets(bool enable)
        {
            XdeIdentity xdeIdentity = this.GetComponent<XdeIdentity>();
            if (xdeIdentity)
            {
                xdeIdentity.CallRPC(nameof(RPCShowTargets), XdeRPCMode.All, null, enable);
                return;
            }
            RPCShowTargets(enable);
        }

        [XdeRPC]
        private void RPCShowTargets(bool enable)
        {
            // search all outlines
            XdeAsbOutline[] steps = sceneObjects.GetComponentsInChildren<XdeAsbOutline>();

            // outline is not preview
            for (int i = 0; i < steps.Length; i++)
            {
                steps[i].enabled = enable;
            }
        }

        /// <summary>
        /// Moves the designated assembly scenario to the next step.
        /// </summary>
        /// <param name="scenario">The scenario to update.</param>
        public void GoToNextAssemblyStep(XdeAsbScenario scenario)
        {
            XdeIdentity xdeIdentity = this.GetComponent<XdeIdentity>();
            if (xdeIdentity)
            {
                xdeIdentity.CallRPC(nameof(RPCGoToNextAssemblyStep), XdeRPCMode.All, null, GetScenarioId(scenario));
                return;
            }
            RPCGoToNextAssemblyStep(GetScenarioId(scenario));
        }

        [XdeRPC]
        private void RPCGoToNextAssemblyStep(int scenarioId)
        {
            List<XdeAsbScenario> scenarios = GetRelevantScenarios();
            if (scenarioId < 0 || scenarioId >= scenarios.Count || scenarios[scenarioId] == null)
            {
                return;
            }

            scenarios[scenarioId].GoToNextStep();
        }

        /// <summary>
        /// Moves the designated assembly scenario to the previous step.
        /// </summary>
        /// <param name="scenario">The scenario to update.</param>
        public void GoToPreviousAssemblyStep(XdeAsbScenario scenario, int nbStepBack)
        {
            XdeIdentity xdeIdentity = this.GetComponent<XdeIdentity>();
            if (xdeIdentity)
            {
                xdeIdentity.CallRPC(nameof(RPCGoToPreviousAssemblyStep), XdeRPCMode.All, null, GetScenarioId(scenario), nbStepBack);
                return;
            }
            RPCGoToPreviousAssemblyStep(GetScenarioId(scenario), nbStepBack);
        }

        [XdeRPC]
        private void RPCGoToPreviousAssemblyStep(int scenarioId, int nbStepBack)
        {
            List<XdeAsbScenario> scenarios = GetRelevantScenarios();
            if (scenarioId < 0 || scenarioId >= scenarios.Count || scenarios[scenarioId] == null)
            {
                return;
            }

            scenarios[scenarioId].GoToPreviousStep(nbStepBack);
        }

        public void ShowScenarioAssistance(XdeAsbScenario scenario, bool show)
        {
            XdeIdentity xdeIdentity = this.GetComponent<XdeIdentity>();
            if (xdeIdentity)
            {
                xdeIdentity.CallRPC(nameof(RPCShowScenarioAssistance), XdeRPCMode.All, null, GetScenarioId(scenario), show);
                return;
            }
            RPCShowScenarioAssistance(GetScenarioId(scenario), show);
        }

        [XdeRPC]
        private void RPCShowScenarioAssistance(int scenarioId, bool show)
        {
            List<XdeAsbScenario> scenarios = GetRelevantScenarios();
            if (scenarioId < 0 || scenarioId >= scenarios.Count || scenarios[scenarioId] == null)
            {
                return;
            }

            if (show)
            {
                scenarios[scenarioId].ActivateVisualHelpers();
            }
            else
            {
                scenarios[scenarioId].DeactivateVisualHelpers();
            }
        }

        [XdeRPC]
        private void RPCRefreshAllScenarioAssistance()
        {
            List<XdeAsbScenario> scenarios = GetRelevantScenarios();
            for (int i = 0; i < scenarios.Count; i++)
            {
                XdeAsbVisualGuide[] vgArray = scenarios[i].GetComponents<XdeAsbVisualGuide>();
                // Only the first visual guide's enabled state decides whether helpers are on.
                // Scenarios with helpers off are left untouched.
                if (vgArray.Length > 0 && vgArray[0].enabled)
                {
                    scenarios[i].ActivateVisualHelpers();
                }
            }
        }

        public void ShowTaskList(XdeAsbScenario scenario, bool show)
        {
            XdeIdentity xdeIdentity = this.GetComponent<XdeIdentity>();
            if (xdeIdentity)
            {
                xdeIdentity.CallRPC(nameof(RPCShowTaskList), XdeRPCMode.All, null, GetScenarioId(scenario), show);
                return;
            }
            RPCShowTaskList(GetScenarioId(scenario), show);
        }

        [XdeRPC]
        private void RPCShowTaskList(int scenarioId, bool show)
        {
            List<XdeAsbScenario> scenarios = GetRelevantScenarios();
            if (scenarioId < 0 || scenarioId >= scenarios.Count || scenarios[scenarioId] == null)
            {
                return;
            }

            // if show, add a checkbox tasklist to visualise assembly steps if not existing
            if (show)
            {
                if (scenarios[scenarioId].GetComponent<XdeAsbTaskList>() == null)
                {
                    XdeAsbTaskList tasklist = scenarios[scenarioId].gameObject.AddComponent<XdeAsbTaskList>();

                    // add task list to scene
                    GameObject tlOrigin = new GameObject("Task List Origin");
                    // The origin is placed in world space, then parented, so it keeps its world
                    // position.
                    tlOrigin.transform.position = new Vector3(0,2,0);
                    tlOrigin.transform.SetParent(scenarios[scenarioId].transform.parent);

                    // resize origin
                    BoxCollider tlCollider = tlOrigin.AddComponent<BoxCollider>();
                    tlCollider.size = new Vector3(0.8f, 0.1f, 0.01f);
                    tlCollider.center = new Vector3(0, -0.05f, 0.03f);

                    // add it to the scenario
                    tasklist.referential = tlOrigin.transform;
                    // The generated task list is marked to be excluded from serialization.
                    tasklist.InstantiateTaskListGenerator().gameObject.AddComponent<SerializerCuller>();
                    scenarios[scenarioId].InitialiseVisualHelpers();
                }
            }
            // if hide, destroy checkbox tasklist
            else
            {
                XdeAsbTaskList tasklist = scenarios[scenarioId].GetComponent<XdeAsbTaskList>();
                if (tasklist != null)
                {
                    if (tasklist.referential != null)
                    {
                        DestroyImmediate(tasklist.referential.gameObject);
                    }

                    DestroyImmediate(tasklist);
                    scenarios[scenarioId].InitialiseVisualHelpers();
                }
            }
        }

        /// <summary>
        /// Tells if a tasklist exists for the given scenario.
        /// </summary>
        /// <param name="scenario">The scenario to analyse.</param>
        /// <returns>True if the scenario has a tasklist that exists.</returns>
        public static bool GetScenarioTaskListEnable(XdeAsbScenario scenario)
        {
            if (scenario == null)
            {
                return false; // No scenario given.
            }

            // check for existing XdeAsbTaskList script
            return scenario.GetComponent<XdeAsbTaskList>() != null;
        }

        /// <summary>
        /// Shows the list box of all the tasklists of the scenarios in the scene and allows to check the tasks of the scenarios
        /// </summary>
        public void ShowScenarioTaskLists()
        {
            List<XdeAsbScenario> scenarios = GetRelevantScenarios();
            for (int i = 0; i < scenarios.Count; i++)
            {
                XdeAsbVisualGuide[] vgArray = scenarios[i].GetComponents<XdeAsbVisualGuide>();

                // search for the task lists in visual guide components
                foreach (XdeAsbVisualGuide visualGuide in vgArray)
                {
                    if (visualGuide as XdeAsbTaskList != null)
                    {
                        XdeAsbTaskListGenerator taskListGen = (visualGuide as XdeAsbTaskList).taskListGenerator;
                        if (taskListGen != null)
                        {
                            taskListGen.frame.gameObject.SetActive(true); // show the task list
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the id of a scenario in the list of relevant scenarios.
        /// </summary>
        /// <param name="scenario">The scenario to get the id from.</param>
        /// <returns>the index of a scenario.</returns>
        public int GetScenarioId(XdeAsbScenario scenario)
        {
            return GetRelevantScenarios().IndexOf(scenario);
        }

        /// <summary>
        /// Gets the state of visible or invisible of the scenario assistances.
        /// </summary>
        /// <param name="scenario">The assembly scenario.</param>
        /// <returns>True if the scenario is visible.</returns>
        public static bool GetShowScenarioAssistance(XdeAsbScenario scenario)
        {
            if (scenario == null)
            {
                return false;
            }

            XdeAsbVisualGuide[] vgArray = scenario.GetComponents<XdeAsbVisualGuide>();
            return vgArray.Length > 0 && vgArray[0].enabled;
        }
        #endregion

        #region Layers
        /// <summary>
        /// Separates all the overlaying assembly layers
        /// </summary>
        public static void SeparateAssemblyLayers()
        {
            // Find all XdeAsbGroupSeparator in the scene
            XdeAsbGroupSeparator[] groupS = FindObjectsOfType<XdeAsbGroupSeparator>();

            foreach (XdeAsbGroupSeparator i in groupS)
            {
                i.SeparateGroups();
            }
        }

        /// <summary>
        /// Cleans all the assembly layers
        /// </summary>
        public static void CleanAssemblyLayers()
        {
            // Find all XdeAsbGroupSeparator in the scene
            XdeAsbGroupSeparator[] groupS = FindObjectsOfType<XdeAsbGroupSeparator>();

            foreach (XdeAsbGroupSeparator i in groupS)
            {
                i.CleanGroups();
            }
        }
        #endregion

        #region Placing functions
        /// <summary>
        /// Adds an XdeAsbPlacing under the given parent
        /// </summary>
        public static void CreateAssemblyPlacing(Transform parent)
        {
            GameObject assemblyPlacingGO = new GameObject();
            assemblyPlacingGO.transform.SetParent(parent);
            MetadataManager.SetName(assemblyPlacingGO.transform, "Multi Keypoint Step");
            CreateComponent(assemblyPlacingGO, typeof(XdeAsbPlacing));
        }

        /// <summary>
        /// Sets the validity of a placing.
        /// It can contains several sets of interestPoints and keypoints.
        /// It causes a false step if it is not endless.
        /// </summary>
        /// <param name="placing">The placing to change the state of.</param>
        /// <param name="isEndless">True if the target can contain several interest points.</param>
        public static void SetAssemblyPlacingEndless(XdeAsbPlacing placing, bool isEndless)
        {
            if (placing == null)
            {
                return;
            }
            if (placing.GetComponent<AssemblyCuller>() != null)
            {
                return;
            }

            // These are references to the old component's lists. They are reassigned to the new
            // component after the old one is destroyed.
            List<XdeAsbInterestPoint> prevIntpoints = placing.interestPoints;
            List<XdeAsbKeypoint> prevKeypoints = placing.keypoints;
            XdeAsbEndlessPlacing eplacing = placing as XdeAsbEndlessPlacing;
            GameObject stepGo = placing.gameObject;

            // An endless placing becomes a plain placing when isEndless is false. Any placing
            // becomes endless when isEndless is true. A plain placing with isEndless false keeps
            // its component.
            if (eplacing != null && !isEndless)
            {
                DestroyImmediate(eplacing);
                placing = CreateComponent(stepGo, typeof(XdeAsbPlacing)) as XdeAsbPlacing;
            }
            else if (placing != null & isEndless)
            {
                // The old component is destroyed before the new one is created, because
                // CreateComponent would otherwise return the existing XdeAsbPlacing. An endless
                // placing is itself an XdeAsbPlacing, since the cast above succeeds only then.
                DestroyImmediate(placing);
                placing = CreateComponent(stepGo, typeof(XdeAsbEndlessPlacing)) as XdeAsbEndlessPlacing;
            }

            placing.interestPoints = prevIntpoints;
            placing.keypoints = prevKeypoints;

            // The new component is not in any scenario's steps list, so the cleanup removes the
            // old destroyed step from the scenarios.
            CheckAssemblyScenario();
        }

        /// <summary>
        /// Adds an XdeAsbInterestPoint to an XdeAsbPlacing if valid
        /// </summary>
        /// <param name="placing">The target placing</param>
        /// <param name="intpoint">The interest point to add</param>
        public static void AddPlacingInterestPoint(XdeAsbPlacing placing, XdeAsbInterestPoint intpoint)
        {
            if (placing == null)
            {
                return;
            }
            if (intpoint == null)
            {
                return;
            }
            if (!placing.interestPoints.Contains(intpoint))
            {
                placing.interestPoints.Add(intpoint);
            }
        }

        /// <summary>
        /// Adds an XdeAsbKeypoint to an XdeAsbPlacing if valid
        /// </summary>
        /// <param name="placing">The target placing</param>
        /// <param name="keypoint">The keypoint to add</param>
        public static void AddPlacingKeypoint(XdeAsbPlacing placing, XdeAsbKeypoint keypoint)
        {
            if (placing == null)
            {
                return;
            }
            if (keypoint == null)
            {
                return;
            }
            if (!placing.keypoints.Contains(keypoint))
            {
                placing.keypoints.Add(keypoint);
            }
        }

        /// <summary>
        /// Adds XdeAsbInterestPoint to an XdeAsbPlacing if valid
        /// </summary>
        /// <param name="placing">The target placing</param>
        /// <param name="asbInterestPoints">The list of the concerned object intended for the interest point</param>
        public static void AddPlacingInterestPoints(XdeAsbPlacing placing, List<XdeAsbInterestPoint> asbInterestPoints)
        {
            if (placing == null)
            {
                return;
            }
            for (int i = 0; i < asbInterestPoints.Count; i++)
            {
                if (!placing.interestPoints.Contains(asbInterestPoints[i]))
                {
                    placing.interestPoints.Add(asbInterestPoints[i]);
                }
            }
        }

        /// <summary>
        /// Adds XdeAsbKeypoints to an XdeAsbPlacing if valid
        /// </summary>
        /// <param name="placing">The target placing</param>
        /// <param name="asbKeypoints">The list of the concerned object intended for the keypoint</param>
        public static void AddPlacingKeypoints(XdeAsbPlacing placing, List<XdeAsbKeypoint> asbKeypoints)
        {
            if (placing == null)
            {
                return;
            }
            for (int i = 0; i < asbKeypoints.Count; i++)
            {
                if (!placing.keypoints.Contains(asbKeypoints[i]))
                {
                    placing.keypoints.Add(asbKeypoints[i]);
                }
            }
        }

        /// <summary>
        /// Removes an XdeAsbInterestPoint from an XdeAsbPlacing if valid
        /// </summary>
        /// <param name="placing">The target placing</param>
        /// <param name="intpoint">The interest point to remove</param>
        public static void RemovePlacingInterestPoint(XdeAsbPlacing placing, XdeAsbInterestPoint intpoint)
        {
            if (placing == null)
            {
                return;
            }
            if (intpoint == null)
            {
                return;
            }
            if (placing.interestPoints.Contains(intpoint))
            {
                placing.interestPoints.Remove(intpoint);
            }
        }

        /// <summary>
        /// Removes an XdeAsbKeypoint from an XdeAsbPlacing if valid
        /// </summary>
        /// <param name="placing">The target placing</param>
        /// <param name="keypoint">The keypoint to remove</param>
        public static void RemovePlacingKeypoint(XdeAsbPlacing placing, XdeAsbKeypoint keypoint)
        {
            if (placing == null)
            {
                return;
            }
            if (keypoint == null)
            {
                return;
            }
            if (placing.keypoints.Contains(keypoint))
            {
                placing.keypoints.Remove(keypoint);
            }
        }

        /// <summary>
        /// Removes XdeAsbInterestPoints from an XdeAsbPlacing if valid
        /// </summary>
        /// <param name="placing">The target placing</param>
        public static void RemovePlacingInterestPoints(XdeAsbPlacing placing)
        {
            if (placing == null)
            {
                return;
            }
            placing.interestPoints.Clear();
        }

        /// <summary>
        /// Removes XdeAsbKeypoints from an XdeAsbPlacing if valid
        /// </summary>
        /// <param name="placing">The target placing</param>
        public static void RemovePlacingKeypoints(XdeAsbPlacing placing)
        {
            if (placing == null)
            {
                return;
            }
            placing.keypoints.Clear();
        }

        /// <summary>
        /// Create a new interest point on the target xde object
        /// </summary>
        /// <param name="target">The xde object to create the interestpoint on</param>
        public static void CreateInterestPointAtTarget(Transform target)
        {
            if (target == null || target.GetComponent<AssemblyCuller>() != null)
            {
                return;
            }

            XdeAsbInterestPoint interestPoint = CreateComponent(target.gameObject, typeof(XdeAsbInterestPoint)) as XdeAsbInterestPoint;
            interestPoint.SetPart(target);
            // An interest point that cannot resolve a part is removed again.
            if (interestPoint.part == null)
            {
                DestroyImmediate(interestPoint);
            }
        }

        /// <summary>
        /// Create a new keypoint on the target xde object
        /// </summary>
        /// <param name="target">The xde object to create the keypoint on</param>
        public static void CreateKeypointAtTarget(Transform target)
        {
            if (target == null || target.GetComponent<AssemblyCuller>() != null)
            {
                return;
            }

            XdeAsbKeypoint keypoint = CreateComponent(target.gameObject, typeof(XdeAsbKeypoint)) as XdeAsbKeypoint;
            keypoint.setParentFromHierarchy = false;
            keypoint.showPreview = false;
            XdeRigidBody rigidBody = keypoint.GetComponent<XdeRigidBody>();
            if (rigidBody != null)
            {
                rigidBody.contactMaterial = null;
                rigidBody.collisionGroups.Clear();
            }
        }

        /// <summary>
        /// Deletes a given part as an assembly interest point
        /// </summary>
        /// <param name="intpoint">The interest point to be removed</param>
        public static void DeleteInterestPoint(XdeAsbInterestPoint intpoint)
        {
            if (intpoint == null)
            {
                return;
            }
            // Interest points on parts are never deleted here.
            if (intpoint.GetComponent<XdeAsbPart>() != null)
            {
                return;
            }

            DestroyImmediate(intpoint);

            CheckAssemblyScenario();
        }

        /// <summary>
        /// Deletes a given part as a keypoint
        /// </summary>
        /// <param name="keypoint">The keypoint to be removed</param>
        public static void DeleteKeypoint(XdeAsbKeypoint keypoint)
        {
            if (keypoint == null)
            {
                return;
            }

            DestroyImmediate(keypoint);

            CheckAssemblyScenario();
        }

        /// <summary>
        /// Returns the name of the XdeAsbPlacing
        /// </summary>
        /// <param name="placing">The target placing</param>
        public static string GetPlacingName(XdeAsbPlacing placing)
        {
            return placing != null ? placing.name : "";
        }

        /// <summary>
        /// Returns the unweld status of an XdeAsbPlacing
        /// </summary>
        /// <param name="placing">The target placing</param>
        public static bool GetPlacingUnweldParts(XdeAsbPlacing placing)
        {
            return placing != null ? placing.unweldParts : false;
        }

        /// <summary>
        /// Returns the first keypoint of the XdeAsbPlacing
        /// </summary>
        /// <param name="placing">The target placing</param>
        public static Transform GetPlacingKeypoint(XdeAsbPlacing placing)
        {
            return placing != null && placing.keypoints.Count > 0 ? placing.keypoints[0]?.transform : null;
        }

        /// <summary>
        /// Returns the first intpoint of the XdeAsbPlacing
        /// </summary>
        /// <param name="placing">The target placing</param>
        public static Transform GetPlacingInterestPoint(XdeAsbPlacing placing)
        {
            return placing != null && placing.interestPoints.Count > 0 ? placing.interestPoints[0]?.transform : null;
        }

        /// <summary>
        /// Returns all the interest points of the XdeAsbPlacing
        /// </summary>
        /// <param name="placing">The target placing</param>
        public static List<XdeAsbInterestPoint> GetPlacingInterestPoints(XdeAsbPlacing placing)
        {
            List<XdeAsbInterestPoint> intpoints = new List<XdeAsbInterestPoint>();
            if (placing != null)
            {
                intpoints = placing.interestPoints;
            }
            return intpoints;
        }

        /// <summary>
        /// Returns all the keypoints of the XdeAsbPlacing
        /// </summary>
        /// <param name="placing">The target placing</param>
        public static List<XdeAsbKeypoint> GetPlacingKeypoints(XdeAsbPlacing placing)
        {
            List<XdeAsbKeypoint> keypoints = new List<XdeAsbKeypoint>();
            if (placing != null)
            {
                keypoints = placing.keypoints;
            }
            return keypoints;
        }

        /// <summary>
        /// Sets the name of an XdeAsbPlacing
        /// </summary>
        /// <param name="placing">The target placing</param>
        /// <param name="newName">The string to set the name</param>
        public static void SetPlacingName(XdeAsbPlacing placing, string newName)
        {
            if (placing != null)
            {
                MetadataManager.SetName(placing.transform, newName);
            }
        }

        /// <summary>
        /// Sets the unweld status of an XdeAsbPlacing
        /// </summary>
        /// <param name="placing">The target placing</param>
        /// <param name="unweld">The unweld status to set</param>
        public static void SetPlacingUnweldParts(XdeAsbPlacing placing, bool unweld)
        {
            if (placing != null)
            {
                placing.unweldParts = unweld;
            }
        }

        /// <summary>
        /// Loops through all the XdeAsbInterestPoint Script in a scene
        /// and deletes the script if it has no part
        /// </summary>
        public static void CheckInterestPoints()
        {
            XdeAsbInterestPoint[] intpoints = FindObjectsOfType<XdeAsbInterestPoint>();

            for (int i = 0; i < intpoints.Length; i++)
            {
                if (intpoints[i].part == null)
                    DestroyImmediate(intpoints[i]);
            }
        }
        #endregion

        #region Robot target
        public static void AddRobotToTarget(Transform target)
        {
            if (!KinematicsManager.IsPartPhysicalized(target))
            {
                return;
            }
            // A target that already has a robot coupling is skipped.
            if (IsPartValid<XdeCartesianPDcoupling>(target))
            {
                return;
            }

            GameObject robotTargetGO = new GameObject();
            robotTargetGO.name = target.name + "_RobotTarget";
            // The robot target copies the target's parent and world pose, so it starts at the
            // tool's position.
            robotTargetGO.transform.parent = target.parent;
            robotTargetGO.transform.position = target.position;
            robotTargetGO.transform.rotation = target.rotation;
            CreateComponent(robotTargetGO, typeof(XdeAsbPart));

            ConfigureRobot(CreateComponent(target.gameObject, typeof(XdeCartesianPDcoupling)) as XdeCartesianPDcoupling, target.GetComponent<XdeRigidBody>(), robotTargetGO.transform);
        }

        /// <summary>
        /// Creates a robot controlling the target.
        /// </summary>
        /// <param name="controller">The robot coupling to setup.</param>
        /// <param name="rb">The target to control.</param>
        /// <param name="target">The tool of the target.</param>
        private static void ConfigureRobot(XdeCartesianPDcoupling controller, XdeRigidBody rb, Transform target)
        {
            controller.targetRigidBody = rb;
            controller.H_ref = target;
            controller.enableOnStart = true;
            controller.kr = 1e4;
            controller.kt = 1e5;
            controller.br = 1e3;
            controller.bt = 1e3;
            controller.maxLinearVelocity = 1;
            controller.maxAngularVelocity = 1;
            XdeIdentity identity = CreateComponent(controller.gameObject, typeof(XdeIdentity)) as XdeIdentity;
            // The coupling is assigned a fixed client id.
            identity.clientId = "player_1";
        }

        public static void RemoveRobotFromTarget(Transform target)
        {
            if (target == null)
            {
                return;
            }

            XdeCartesianPDcoupling controller = target.GetComponent<XdeCartesianPDcoupling>();
            if (controller == null)
            {
                return;
            }

            // The robot target object is destroyed first, then the moves, then the coupling, so
            // the moves no longer find the coupling.
            if (controller.H_ref)
            {
                DestroyImmediate(controller.H_ref.gameObject);
            }
            RemoveAllRobotKeypoints(target);
            RemoveComponent(target.gameObject, typeof(XdeCartesianPDcoupling));

            CheckAssemblyScenario();
        }

        public void CheckRobotTargets()
        {
            XdeCartesianPDcoupling[] cps = sceneObjects.GetComponentsInChildren<XdeCartesianPDcoupling>();
            for (int i = 0; i < cps.Length; i++)
            {
                if (cps[i].targetRigidBody == null || cps[i].H_ref == null)
                {
                    continue;
                }
                Displacement M = Displacement.FromTransformWorld(cps[i].targetRigidBody.transform);
                Displacement P = Displacement.FromTransformWorld(cps[i].H_ref);
                // A missing initial frame falls back to the current world pose of the matching
                // body.
                Displacement M0_s = cps[i].H_ic_0_t0 != null ? Displacement.FromTransformWorld(cps[i].H_ic_0_t0) : M;
                Displacement P0_p = cps[i].H_jc_0_t0 != null ? Displacement.FromTransformWorld(cps[i].H_jc_0_t0) : P;

                // H_ref should be updated
                Displacement H_ref = M0_s * P0_p.inverse * P;
                H_ref.ToTransformWorld(cps[i].H_ref);
            }
        }

        public static void EnableRobot(Transform target, bool enable)
        {
            if (target == null)
            {
                return;
            }

            XdeCartesianPDcoupling controller = target.GetComponent<XdeCartesianPDcoupling>();
            if (controller == null)
            {
                return;
            }

            controller.enableOnStart = enable;
        }

        public static bool GetRobotEnableOnStart(Transform target)
        {
            if (target == null)
            {
                return false;
            }

            XdeCartesianPDcoupling controller = target.GetComponent<XdeCartesianPDcoupling>();
            if (controller == null)
            {
                return false;
            }

            return controller.enableOnStart;
        }

        public static Transform GetRobotMoveKeypoint(XdeAsbRobotMove move)
        {
            return move != null && move.keypoints.Count > 0 ? move.keypoints[0]?.transform : null;
        }

        public static string GetRobotMoveName(XdeAsbRobotMove move)
        {
            if (move == null)
            {
                return "";
            }
            return move.name;
        }

        public static float GetRobotKeypointLinearSpeed(Transform target)
        {
            if (!IsPartValid(target, out XdeAsbRobotKeypoint rkp))
            {
                return 0.0f;
            }

            return rkp.linearSpeed;
        }

        public static float GetRobotKeypointAngularSpeed(Transform target)
        {
            if (!IsPartValid(target, out XdeAsbRobotKeypoint rkp))
            {
                return 0.0f;
            }

            return rkp.angularSpeed;
        }

        public static void SetRobotMoveName(XdeAsbRobotMove move, string newName)
        {
            if (move == null)
            {
                return;
            }

            MetadataManager.SetName(move.transform, newName);
        }

        /// <summary>
        /// Add a robot keypoint step
        /// </summary>
        /// <param name="target">The transform of the tool</param>
        /// <param name="keypoint">The new tool transform target</param>
        public static void AddTargetRobotKeypoint(Transform target, Transform keypoint)
        {
            if (!IsPartValid<XdeCartesianPDcoupling>(target))
            {
                return;
            }
            
            // create a robot move step
            GameObject assemblyPlacingGO = new GameObject();
            assemblyPlacingGO.transform.SetParent(target);
            // A null keypoint throws here before SetRobotKeypoint can treat it as a removal.
            MetadataManager.SetName(assemblyPlacingGO.transform, "Robot " + target.name + " move to " + keypoint.name);
            XdeAsbRobotMove robotMove = CreateComponent(assemblyPlacingGO, typeof(XdeAsbRobotMove)) as XdeAsbRobotMove;
            robotMove.robotCoupling = target.GetComponent<XdeCartesianPDcoupling>();

            SetRobotKeypoint(robotMove, keypoint);
        }

        public static void SetRobotKeypoint(XdeAsbRobotMove robotMove, Transform keypoint)
        {
            // no robot step or no keypoint
            if (robotMove == null)
            {
                return;
            }
            if (keypoint != null && keypoint.GetComponent<AssemblyCuller>() == null)
            {
                // A plain keypoint is removed so CreateComponent can add a robot keypoint. An
                // existing robot keypoint is reused.
                if (keypoint.GetComponent<XdeAsbRobotKeypoint>() == null)
                {
                    RemoveComponent(keypoint.gameObject, typeof(XdeAsbKeypoint));
                }

                XdeAsbRobotKeypoint assemblyKeypoint = CreateComponent(keypoint.gameObject, typeof(XdeAsbRobotKeypoint)) as XdeAsbRobotKeypoint;
                assemblyKeypoint.setParentFromHierarchy = false;
                assemblyKeypoint.showPreview = false;

                ConfigureRobotStep(robotMove, assemblyKeypoint);

                CheckAssemblyScenario();
            }

            // no keypoint = no step
            else
            {
                RemoveRobotKeypoint(robotMove);
            }
        }

        private static void ConfigureRobotStep(XdeAsbRobotMove robotMove, XdeAsbRobotKeypoint keypoint)
        {
            robotMove.keypoints.Clear();
            robotMove.keypoints.Add(keypoint);
            // The default linear speed is 1. The angular speed is left as it is.
            keypoint.linearSpeed = 1;
        }

        public static void RemoveRobotKeypoint(XdeAsbRobotMove robotMove)
        {
            if (robotMove == null)
            {
                return;
            }
            DeleteAssemblyStep(robotMove);
        }

        public static void RemoveAllRobotKeypoints(Transform target)
        {
            List<XdeAsbRobotMove> robotMoves = GetTargetUnorderedRobotMoves(target);
            for (int i = 0; i < robotMoves.Count; i++)
            {
                if (robotMoves[i] != null)
                {
                    DeleteAssemblyStep(robotMoves[i]);
                }
            }
        }

        public static void SetRobotKeypointLinearSpeed(Transform target, float val)
        {
            if (!IsPartValid(target, out XdeAsbRobotKeypoint rkp))
            {
                return;
            }

            rkp.linearSpeed = val;
        }

        public static void SetRobotKeypointAngularSpeed(Transform target, float val)
        {
            if (!IsPartValid(target, out XdeAsbRobotKeypoint rkp))
            {
                return;
            }

            rkp.angularSpeed = val;
        }
        #endregion

        #region Assembly steps
        public void CreateTempo(float tempo = 1)
        {
            GameObject assemblyTempoGO = new GameObject();
            assemblyTempoGO.transform.SetParent(sceneObjects.transform);
            MetadataManager.SetName(assemblyTempoGO.transform, "Tempo " + tempo + " s");
            XdeAsbTempo assemblyTempo = CreateComponent(assemblyTempoGO, typeof(XdeAsbTempo)) as XdeAsbTempo;
            assemblyTempo.tempo = tempo;
        }

        public void CreateManagementStep(XdeAsbActionStep.XdeAsbActionType mode = XdeAsbActionStep.XdeAsbActionType.Activate, XdeAsbScenario scenario = null)
        {
            // test valid mode and scenario
            if (scenario == null && mode != XdeAsbActionStep.XdeAsbActionType.ResetAll)
            {
                return;
            }

            GameObject action = new GameObject();
            action.transform.SetParent(sceneObjects.transform);

            // change the name of the step
            switch(mode)
            {
                case XdeAsbActionStep.XdeAsbActionType.Activate:
                    MetadataManager.SetName(action.transform, "Activate Scenario " + scenario.name);
                    break;
                case XdeAsbActionStep.XdeAsbActionType.Deactivate:
                    MetadataManager.SetName(action.transform, "Deactivate Scenario " + scenario.name);
                    break;
                case XdeAsbActionStep.XdeAsbActionType.ResetAll:
                    MetadataManager.SetName(action.transform, "Reset All Scenarios");
                    break;
                case XdeAsbActionStep.XdeAsbActionType.Reset:
                    MetadataManager.SetName(action.transform, "Reset Scenario " + scenario.name);
                    break;
            }
            
            // add action step attributes as a component
            XdeAsbActionStep managementStep = CreateComponent(action, typeof(XdeAsbActionStep)) as XdeAsbActionStep;
            managementStep.type = mode;
            managementStep.scenario = scenario;
        }
        #endregion
    }
}
