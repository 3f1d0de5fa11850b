using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using QuickOutline;
using RalmeTor.Core;
using RalmeTor.Core.Collision.Monitoring;
using RalmeTor.Assembly;


namespace RalmeTor.Studio
{
    /// <summary>
    /// Selection system for XDE Assets : move show/hide translate rotate delete ...
    /// </summary>
    public class ObjectManager : MonoBehaviour
    {
        public enum SelectionMode { MAIN, SECONDARY, Default = MAIN }

        public enum ManipulationMode { TRANSLATION, ROTATION, SCALE, MEASURE, TELEPORT, NONE }

        // Exemple d'appel : objectManager.TargetChanged += Validation;
        public delegate void TargetChangedHandler();
        public delegate void TargetDuplicatedHandler();
        public delegate void TargetDeletedHandler();
        public delegate void AllTargetDeletedHandler();
        public delegate void SelectionModeChangedHandler();
        public delegate void ManipulationModeChangedHandler();

        // -------------------------- [ SCENE ]---------------------------

        public GameObject sceneObjects;
        private RalmeTor.Core.XdeScene xdeScene = null;
        TrackerManager trackerManager = null;
        KinematicsManager kinematicsManager = null;
        ScenarioManager scenarioManager = null;



        // -------------------------- [ SELECTION ]---------------------------

        private List<Transform> selectionTree = new List<Transform>();

        public string selectionFilterTag = "selection_filter";



        // -------------------------- [ MANIPULATION ]---------------------------

        private SelectionMode selectionMode = SelectionMode.MAIN;
        public SelectionMode SelectMode => selectionMode;

        private ManipulationMode manipulationMode = ManipulationMode.TRANSLATION;
        public ManipulationMode ManipMode => manipulationMode;

        private int selectionTreeLevel = 0;

        private Transform currentTarget = null;

        public Transform CurrentTarget => currentTarget;

        private Transform secondaryTarget = null;

        public Transform SecondaryTarget => secondaryTarget;

        private Color primaryTargetColor = Color.red;
        public Color PrimaryTargetColor => primaryTargetColor;

        private Color secondaryTargetColor = Color.green;
        public Color SecondaryTargetColor => secondaryTargetColor;

        public string manipulationFilterTag = "manipulation_filter";

        public float tiltDt = 1.0f; // in seconds

        GizmoManager gizmoManager = null;

        MeasureTool measureTool = null;

        float lodCullingThreshold = 0.02f;
        public float LodCullingThreshold { get => lodCullingThreshold; set => SetLODCullingThreshold(value); }

        // -------------------- [ PHYSICS ] ----------
        PhysicsEngineSettings physicsSettings = null;

        // -------------------------- [ EVENTS ] -------------------------

        public event TargetChangedHandler TargetChanged;

        public event TargetDuplicatedHandler TargetDuplicated;

        public event TargetDeletedHandler TargetDeleted;

        public event AllTargetDeletedHandler AllTargetDeleted;

        public event SelectionModeChangedHandler SelectionModeChanged;

        public event ManipulationModeChangedHandler ManipulationModeChanged;

        // -------------------------- [ INIT / RESET ] -------------------------

        void Awake()
        {
            ResetReferences();
        }


        public async Task ApplicationModeChanged(ApplicationManager.ApplicationMode previousMode, ApplicationManager.ApplicationMode newMode)
        {
            // on ne garde pas la selection
            UnselectTarget();

            // we clear all interferences displeayed by the collision scenario
            foreach (XdeInterferencesDisplay xdeInterferencesDisplay in FindObjectsOfType<XdeInterferencesDisplay>())
            {
                xdeInterferencesDisplay.ClearInterferences();
            }

            // if we come from the designer mode, we create all ws duplicated for the tasklists 
            if (previousMode == ApplicationManager.ApplicationMode.DESIGN)
            {
                WebserviceManager.CreateAllWsDuplicates();
            }

            if (newMode == ApplicationManager.ApplicationMode.SIMULATION)
            {
                ScenarioManager.SeparateAssemblyLayers();
            }

            // if we come from the placement phase, we save the keypoints visibility and replace it with that of the preview
            if (previousMode == ApplicationManager.ApplicationMode.DESIGN)
            {
                scenarioManager.SaveKeypointsVisibility();
                scenarioManager.ShowAllKeypoints(false);

                // we also save the current state of the assembly with the scenario
                await scenarioManager.SetCurrentStateAsInitStateAsync();
            }

            // if we switch back to placement mode, we set the keypoints back to their previous visibility state
            if (newMode == ApplicationManager.ApplicationMode.DESIGN)
            {
                scenarioManager.RestoreKeypointsVisibility();
            }

            // we remove the trackers that are usually used in simulation and assembly design phase
            if (trackerManager != null)
            {
                trackerManager.UnregisterTrackers(sceneObjects);
            }

            // we reset all the assembly scenarios that reset their assembly details regarding the mode
            if (newMode != ApplicationManager.ApplicationMode.REPORTING)
            {
                await scenarioManager.ResetAllAssemblyScenarios();
            }

            // if we come into simulation mode, we init the assemblies which will stack their action steps
            if (newMode == ApplicationManager.ApplicationMode.SIMULATION)
            {
                scenarioManager.InitAllAssemblyScenarios();
            }

            // we clear all layers from assembly keypoints if we are not in simulation mode
            if (newMode != ApplicationManager.ApplicationMode.SIMULATION)
            {
                ScenarioManager.ClearAllAssemblyScenarios();
            }

            // if we come into placement mode, we show the scenario task lists
            if (newMode == ApplicationManager.ApplicationMode.DESIGN)
            {
                scenarioManager.ShowScenarioTaskLists();
            }

            // if we leave the simulation mode, we ensure there is no temporary layer set on steps
            if (newMode != ApplicationManager.ApplicationMode.SIMULATION)
            {
                ScenarioManager.CleanAssemblyLayers();
            }

            // if we come back into placement mode, we delete all the ws duplicated tasklists
            if (newMode == ApplicationManager.ApplicationMode.DESIGN)
            {
                WebserviceManager.DeleteAllWsDuplicates();
            }

            // at the end of the transition to the simulation mode, we check the mapped joints
            if (newMode == ApplicationManager.ApplicationMode.SIMULATION)
            {
                kinematicsManager.CheckMappedJoints();
            }
        }


        public void ResetReferences()
        {
            // init references in the cope of the current scene
            xdeScene = FindObjectOfType<RalmeTor.Core.XdeScene>();
            gizmoManager = FindObjectOfType<GizmoManager>();
            measureTool = FindObjectOfType<MeasureTool>();
            trackerManager = FindObjectOfType<TrackerManager>();
            kinematicsManager = FindObjectOfType<KinematicsManager>();
            if (kinematicsManager == null)
            {
                Debug.LogWarning("You must add a Kinematics Manager in your scene.");
            }

            physicsSettings = FindObjectOfType<PhysicsEngineSettings>();
            scenarioManager = FindObjectOfType<ScenarioManager>();
            if (scenarioManager == null)
            {
                Debug.LogWarning("You must add a Scenario Manager in your scene.");
            }

            // if there is no assembly culler component on the scene object we add it
            if (sceneObjects.GetComponent<AssemblyCuller>() == null)
            {
                sceneObjects.AddComponent<AssemblyCuller>();
            }

            // if there is no kinematics culler component on the scene object we add it
            if (sceneObjects.GetComponent<KinematicsCuller>() == null)
            {
                sceneObjects.AddComponent<KinematicsCuller>();
            }

            // on check les objects avec le kinematics manager (regarde les parentes et les rigidbodies)
            KinematicsManager.CheckObjects();
        }


        public void CheckObjectsAfterLoad(GameObject root)
        {
            // on corrige les noms des pieces et des robots dans la IHM au propre
            CheckObjectsNames();

            // on ajoute les composants necessaires aux objets imports avec le package asb
            KinematicsManager.CheckAsbParts(root);

            // on check les layers des rigidbodies
            kinematicsManager.CheckRigidBodyLayers(root);

            // on masque tous les previews des keypoints au chargement du modele car ils ont pu etre enregistrés sauvegardés ainsi dans de l'xde
            CheckKeypointsPreview(root);

            // on check les objets avec le kinematics manager (regarde les parentes et les rigidbodies)
            KinematicsManager.CheckObjects();

            // on crée les lods pour l'affichage
            CreateLODs(root);
            RefreshLODCullingThreshold();
        }

        public void CheckObjectsNames()
        {
            MetadataManager.CheckObjectsNames(sceneObjects.transform);
        }


        private void CheckKeypointsPreview(GameObject root)
        {
            XdeAsbKeypoint[] keypoints = root.GetComponentsInChildren<XdeAsbKeypoint>();
            foreach (XdeAsbKeypoint keypoint in keypoints)
            {
                keypoint.showPreview = false;
            }
        }


        // -------------------------- [ RAYCAST / SELECTION ] ------------------------

        public void ProcessRaycast(bool isHit, RaycastHit hitInfo)
        {
            // In secondary mode every hit only selects and every miss unselects; the manipulation
            // mode is ignored.
            if (selectionMode != SelectionMode.MAIN)
            {
                if (isHit)
                {
                    SelectTarget(hitInfo.transform);
                }
                else
                {
                    UnselectTarget();
                }

                return;
            }

            if (isHit)
            {
                switch (manipulationMode)
                {
                    case ManipulationMode.MEASURE:
                        AddMeasurePoint(hitInfo.point);
                        break;
                    case ManipulationMode.TELEPORT:
                        // In teleport mode the first hit selects a target, and each later hit
                        // moves it to the hit point.
                        if (currentTarget != null)
                        {
                            TeleportCurrentTarget(hitInfo.point);
                        }
                        else
                        {
                            SelectTarget(hitInfo.transform);
                        }
                        break;
                    default:
                        SelectTarget(hitInfo.transform);
                        break;
                }
            }
            else // no hit
            {
                UnselectTarget();
            }
        }


        public void SwitchSelectionMode(SelectionMode newMode)
        {
            if (newMode == selectionMode)
            {
                return; // aucun changement
            }

            // cas 1 : vers le mode principal
            if (newMode == SelectionMode.MAIN)
            {
                // on deselectionne la cible secondaire
                UnselectTarget();
                // on repasse en mode principal
                selectionMode = newMode;
                // on re-selectionne la cible principale
                SelectTarget(currentTarget);
            }

            // cas 2 : vers le mode secondaire
            else if (newMode == SelectionMode.SECONDARY)
            {
                // Entering secondary mode keeps the primary target and outline; only later picks
                // go to secondaryTarget.
                selectionMode = newMode;
            }

            // on declenche les actions associées
            if (SelectionModeChanged != null)
            {
                SelectionModeChanged();
            }
        }


        private void SwitchTarget(Transform target)
        {
            // on recharge un arbre de selection correspondant à l'objet visé
            selectionTreeLevel = 0;
            CreateSelectionTree(target);

            // on applique la target courante stockée dans le selectiontree à la bonne target (primaire ou secondaire)
            UpdateTargetFromSelectionTreeLevel();
        }


        private void UpdateTargetFromSelectionTreeLevel()
        {
            if (selectionMode != SelectionMode.MAIN)
            {
                // on ecrase l'outline en cours
                ClearOutlines(secondaryTarget);
                // on rajoute l'outline d'autre part
                AddOutlines(currentTarget, primaryTargetColor);

                // The level may be past the end of the tree, for example when it is empty. A node
                // tagged with the selection filter also yields no target.
                if ((selectionTreeLevel < selectionTree.Count) && !selectionTree[selectionTreeLevel].CompareTag(selectionFilterTag))
                {
                    // on affecte la nouvelle target courante
                    secondaryTarget = selectionTree[selectionTreeLevel];
                }
                else
                {
                    // on de-affecte la nouvelle target courante
                    secondaryTarget = null;
                }

                // on ecrase l'outline en cours
                AddOutlines(secondaryTarget, secondaryTargetColor);
            }
            else
            {
                // on ecrase l'outline en cours
                ClearOutlines(currentTarget);

                if ((selectionTreeLevel < selectionTree.Count) && !selectionTree[selectionTreeLevel].CompareTag(selectionFilterTag))
                {
                    // on affecte la nouvelle target courante
                    currentTarget = selectionTree[selectionTreeLevel];
                }
                else
                {
                    // on de-affecte la nouvelle target courante
                    currentTarget = null;
                }

                // on rajoute l'outline d'autre part
                AddOutlines(currentTarget, primaryTargetColor);
            }

            // cas ou l'on ne peut pas faire d'echelle avec la cible actuelle en mode primaire
            if (selectionMode == SelectionMode.MAIN && manipulationMode == ManipulationMode.SCALE && currentTarget != null && currentTarget.CompareTag(manipulationFilterTag))
            {
                // on passe directement en mode translation par defaut
                SwitchManipulationMode(ManipulationMode.TRANSLATION);
            }

            // on declenche les actions associées
            if (TargetChanged != null)
            {
                TargetChanged();
            }
        }


        public void SelectTarget(Transform target)
        {
            SwitchTarget(target);
        }


        public void UnselectTarget()
        {
            SwitchTarget(null);
        }


        public void TiltTarget(Transform target)
        {
            TiltTarget(target, primaryTargetColor);
        }


        public void TiltTarget(Transform target, Color color)
        {
            // no need to tilt null target
            if (target == null)
            {
                return;
            }

            // no need to tilt current target if the mode is selection mode and if the target we want to highlight is the current target
            if (selectionMode == SelectionMode.MAIN && currentTarget != null && target == currentTarget)
            {
                return;
            }

            // no need to tilt secondary target if the mode is selection mode and if the target we want to highlight is the current target
            if (selectionMode != SelectionMode.MAIN && secondaryTarget != null && target == secondaryTarget)
            {
                return;
            }


            // on recupere tous les meshes de la target
            MeshRenderer[] targetRenderers = target.GetComponentsInChildren<MeshRenderer>();

            // on recupere les etats precedents de chaque mesh
            List<bool> targetRendererStates = new List<bool>();
            // The previous enabled flags are stored by index. The restore in UntiltTargetInDt
            // reads them in the same GetComponentsInChildren order.
            for (int i = 0; i < targetRenderers.Length; i++)
            {
                targetRendererStates.Add(targetRenderers[i].enabled);
            }

            // on montre la cible et on ajoute ses outlines
            ShowTarget(target, true);
            AddOutlines(target, color);

            // on VA devoir sequencer l'untilt de la cible....
            StartCoroutine(UntiltTargetInDt(target, tiltDt, targetRendererStates));
        }


        IEnumerator<WaitForSeconds> UntiltTargetInDt(Transform target, float dt, List<bool> meshStates)
        {
            yield return new WaitForSeconds(dt);

            // This removes every outline under target, including a selection outline applied
            // during the wait.
            ClearOutlines(target);

            // on recupere tous les meshes de la target
            MeshRenderer[] targetRenderers = target.GetComponentsInChildren<MeshRenderer>();

            // on et remets les etats precedents
            for (int i = 0; i < targetRenderers.Length; i++)
            {
                // This assumes the renderer count and order under target are the same as when the
                // states were taken.
                targetRenderers[i].enabled = meshStates[i];
            }
        }


        public void MoveUpInHierarchy()
        {
            // The top level is the last index, the scene root when it was added. Moving up beyond
            // it does nothing.
            if (selectionTreeLevel >= selectionTree.Count - 1)
            {
                // on est deja au sommet
                return;
            }

            selectionTreeLevel++;
            UpdateTargetFromSelectionTreeLevel();
        }


        public void MoveDownInHierarchy()
        {
            // At level 0 the tree has nothing lower, so the hierarchy below the current target is
            // used instead.
            if (selectionTreeLevel <= 0)
            {
                // on selectionne le premier fils qui donne une cible valide
                if (selectionMode == SelectionMode.MAIN && currentTarget != null && currentTarget.childCount > 0)
                {
                    Transform parent = currentTarget;
                    int childId = 0;
                    do
                    {
                        // Each child is tried in turn. SelectTarget rebuilds the tree, and the
                        // loop stops at the first child that yields a non-null target.
                        SelectTarget(parent.GetChild(childId));

                        childId++;
                    }
                    while (childId < parent.childCount && currentTarget == null);
                }

                if (selectionMode != SelectionMode.MAIN && secondaryTarget != null && secondaryTarget.childCount > 0)
                {
                    Transform parent = secondaryTarget;
                    int childId = 0;
                    do
                    {
                        SelectTarget(parent.GetChild(childId));

                        childId++;
                    }
                    while (childId < parent.childCount && secondaryTarget == null);
                }
            }

            else
            {
                // Going down inside the tree only moves the index; the tree itself is kept.
                selectionTreeLevel--;

                UpdateTargetFromSelectionTreeLevel();
            }
        }


        public void MoveLeftInHierarchy()
        {
            if (selectionMode == SelectionMode.MAIN && currentTarget != null && currentTarget.parent != null)
            {
                int siblingCount = currentTarget.parent.childCount;
                // A lone child has no sibling to move to.
                if (siblingCount == 1)
                {
                    return;
                }

                int index = currentTarget.GetSiblingIndex();
                // This wraps around. With 4 siblings, index 0 goes to 3 and any other index goes
                // to index - 1.
                SelectTarget(currentTarget.parent.GetChild((index == 0) ? (siblingCount - 1) : (index - 1)));
            }

            if (selectionMode != SelectionMode.MAIN && secondaryTarget != null && secondaryTarget.parent != null)
            {
                int siblingCount = secondaryTarget.parent.childCount;
                if (siblingCount == 1)
                {
                    return;
                }

                int index = secondaryTarget.GetSiblingIndex();
                SelectTarget(secondaryTarget.parent.GetChild((index == 0) ? (siblingCount - 1) : (index - 1)));
            }
        }


        public void MoveRightInHierarchy()
        {
            if (selectionMode == SelectionMode.MAIN && currentTarget != null && currentTarget.parent != null)
            {
                int siblingCount = currentTarget.parent.childCount;
                if (siblingCount == 1)
                {
                    return;
                }

                int index = currentTarget.GetSiblingIndex();
                // This wraps around. With 4 siblings, index 3 goes to 0 and any other index goes
                // to index + 1.
                SelectTarget(currentTarget.parent.GetChild((index == (siblingCount - 1)) ? 0 : (index + 1)));
            }

            if (selectionMode != SelectionMode.MAIN && secondaryTarget != null && secondaryTarget.parent != null)
            {
                int siblingCount = secondaryTarget.parent.childCount;
                if (siblingCount == 1)
                {
                    return;
                }

                int index = secondaryTarget.GetSiblingIndex();
                SelectTarget(secondaryTarget.parent.GetChild((index == (siblingCount - 1)) ? 0 : (index + 1)));
            }
        }


        private void CreateSelectionTree(Transform target)
        {
            // on efface l'arbre de selection precedent
            selectionTree.Clear();

            // on ecarte les lods de la visée
            Transform iter_trm = target;
            if (iter_trm != null) {
                while (iter_trm.name.Contains("_LOD")) iter_trm = iter_trm.parent;
            }


            // A null target leaves the tree empty, so the update that follows clears the
            // selection.
            while (iter_trm)
            {
                Transform topParent = iter_trm;

                // on remonte la hierarchie jusqu'a tomber sur un element du scene asset ou bien sur un element avec rigidbody (qui concerne l'objet sur lequel on peut utiliser le "gizmo mouvement")
                while (iter_trm.parent && iter_trm.GetComponentsInChildren<MeshFilter>().Length == iter_trm.parent.GetComponentsInChildren<MeshFilter>().Length && iter_trm.GetComponent<XdeRigidBody>() == null)
                {
                    topParent = iter_trm;
                    iter_trm = iter_trm.parent;
                }

                // on regarde si on check le parent direct du rootobject (donc c'est le transform du scene object)
                bool isDirectChildOfRoot = (iter_trm == sceneObjects.transform);

                // on recupere le top parent
                Transform intermediate = isDirectChildOfRoot ? topParent : iter_trm;

                // on descend si les enfants contiennent autant de mesh que l'element qui est en cours d'iteration
                while (intermediate.childCount > 0 && iter_trm.GetComponentsInChildren<MeshFilter>().Length == intermediate.GetChild(0).GetComponentsInChildren<MeshFilter>().Length
                && !KinematicsManager.IsPartPhysicalized(intermediate) && !TrackerManager.IsTrackerValid(intermediate))
                {
                    intermediate = intermediate.GetChild(0);
                }

                // Physicalized parts and trackers take priority, so the level points at the
                // movable node rather than its wrapper.
                if (KinematicsManager.IsPartPhysicalized(intermediate) || TrackerManager.IsTrackerValid(intermediate))
                {
                    selectionTree.Add(intermediate);
                }
                else
                {
                    selectionTree.Add(isDirectChildOfRoot ? topParent : iter_trm);
                }

                // The scene root is appended as the last, topmost level. Its parent is then
                // checked next, which normally ends the loop.
                if (isDirectChildOfRoot)
                {
                    selectionTree.Add(sceneObjects.transform);
                }

                // Each pass adds one level, so selectionTree[0] is the lowest pickable node and
                // higher indices are ancestors.
                iter_trm = iter_trm.parent;
            }
        }


        private void AddOutlines(Transform target, Color color)
        {
            if (target == null)
            {
                return;
            }

            Renderer[] renderers = target.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                // An existing Outline is reused, so repeated calls never stack components on one
                // renderer.
                Outline outline = renderers[i].GetComponent<Outline>();
                if (outline == null)
                {
                    outline = renderers[i].gameObject.AddComponent<Outline>();
                }

                outline.OutlineColor = color;
                // The width is fixed here for every outline; only the colour differs between
                // primary and secondary.
                outline.OutlineWidth = 6.0f;
            }
        }


        private void ClearOutlines(Transform target)
        {
            if (target == null)
            {
                return;
            }

            Outline[] currentOutlines = target.GetComponentsInChildren<Outline>();
            for (int i = 0; i < currentOutlines.Length; i++)
            {
                // The outlines are destroyed immediately rather than at frame end, so an
                // AddOutlines in the same frame creates fresh components instead of finding the
                // old ones.
                DestroyImmediate(currentOutlines[i]);
            }
        }


        public void SwitchManipulationMode(ManipulationMode newMode)
        {
            // in main selection mode, the scale mode is not allowed on a filtered target
            if (selectionMode == SelectionMode.MAIN && newMode == ManipulationMode.SCALE && currentTarget != null && currentTarget.CompareTag(manipulationFilterTag))
            {
                return;
            }

            // si on quitte le mode mesure on vire la mesure en cours
            if (manipulationMode == ManipulationMode.MEASURE)
            {
                AbortCurrentMeasure();
            }

            // on change de mode de manipulation
            manipulationMode = newMode;

            // si on vient de basculer en mode mesure, on se deselectionne
            if (manipulationMode == ManipulationMode.MEASURE)
            {
                UnselectTarget();
            }

            // on declenche la notif de changement de mode pour le Gizmo
            if (ManipulationModeChanged != null)
            {
                ManipulationModeChanged();
            }
        }


        // -------------------------- [ POSE ] ---------------------------

        public void TeleportCurrentTarget(Vector3 pos)
        {
            if (currentTarget)
            {
                currentTarget.position = pos;
            }
        }


        public void PositionCurrentTarget(Vector3 pos)
        {
            if (currentTarget)
            {
                // The gizmo frame decides whether pos is applied in world or in parent space.
                if (gizmoManager.IsGizmoGlobal)
                {
                    currentTarget.position = pos;
                }

                else
                {
                    currentTarget.localPosition = pos;
                }
            }
        }


        public void RotateCurrentTarget(Quaternion rot)
        {
            if (currentTarget)
            {
                if (gizmoManager.IsGizmoGlobal)
                {
                    currentTarget.rotation = rot;
                }

                else
                {
                    currentTarget.localRotation = rot;
                }
            }
        }


        public void ScaleCurrentTarget(Vector3 scale)
        {
            // Scaling only happens with the gizmo in local mode, since it writes localScale.
            if (currentTarget && !currentTarget.CompareTag(manipulationFilterTag) && !gizmoManager.IsGizmoGlobal)
            {
                // on affecte l'echelle locale à l'objet courant
                currentTarget.localScale = scale;

                // on signifie qu'il faut recalculer des datas de persistance (juste pour cet objet et les enfants)
                RigidBodyManager.MarkPersistenceAsDeprecatedForHierarchy(currentTarget);
            }
        }


        public void DeleteCurrentTarget()
        {
            // si on ne travaille pas sur une cible valide outrepasser cette fonction
            if (currentTarget == null || currentTarget.CompareTag(manipulationFilterTag))
            {
                return;
            }

            // on retire le robot associé à la target
            ScenarioManager.RemoveRobotFromTarget(currentTarget);

            // on supprime tous les pas d'assemblages associés à la target
            ScenarioManager.RemoveAllAssemblySteps(currentTarget);

            // on enleve les regles additionnelles concernant la target
            KinematicsManager.RemoveAdditionalRules(currentTarget.gameObject);

            // on efface les fichiers de persistance physique liés aux meshes de l'objet supprimé
            if (physicsSettings != null)
            {
                RigidBodyManager.RemoveMeshPersistenceFileOfHierarchy(currentTarget, physicsSettings.PersistenceFolder);
            }

            // on detruit l'objet
            DestroyImmediate(currentTarget.gameObject);

            // on rafraichit les objets de la scene
            KinematicsManager.CheckObjects();

            // on deseelctionne
            SelectTarget(null);

            if (TargetDeleted != null)
            {
                TargetDeleted();
            }
        }


        public void DeleteAllObjects()
        {
            // on prepare la liste des objets potentielles au destroy
            List<GameObject> deletedObjects = new List<GameObject>();

            // on efface tous les objets listés dans la scene
            for (int i = 0; i < sceneObjects.transform.childCount; i++)
            {
                GameObject current = sceneObjects.transform.GetChild(i).gameObject;
                // Filtered objects directly under the scene root survive a delete-all.
                if (current.CompareTag(manipulationFilterTag) || current.CompareTag(selectionFilterTag))
                {
                    continue; 
                }

                // on ajoute l'objet à la liste des objects potentielles au destroy
                deletedObjects.Add(current);
            }

            foreach (var element in deletedObjects)
            {
                // on supprime tous les pas d'assemblages associés à la target
                ScenarioManager.RemoveAllAssemblySteps(element.transform);

                // on enleve les regles additionnelles concernant la target
                KinematicsManager.RemoveAdditionalRules(element);

                // destroy l'element de la liste des objets destroy
                DestroyImmediate(element);
            }

            // on rafraichit les objets de la scene
            KinematicsManager.CheckObjects();

            // on reset la target à null
            SelectTarget(null);

            // on libere la memoire
            Resources.UnloadUnusedAssets();

            if(AllTargetDeleted != null){
                AllTargetDeleted();
            }
        }


        public void ShowCurrentTarget()
        {
            ShowTarget(currentTarget, true);

            // on declenche les actions associées
            if (TargetChanged != null)
            {
                TargetChanged();
            }
        }


        public void HideCurrentTarget()
        {
            ShowTarget(currentTarget, false);

            // on declenche les actions associées
            if (TargetChanged != null)
            {
                TargetChanged();
            }
        }


        public void ShowOrHideCurrentTarget()
        {
            if(currentTarget == null) return;

            MeshRenderer[] renderers = currentTarget.GetComponentsInChildren<MeshRenderer>();
            // A target without mesh renderers counts as invisible and would flip to shown every
            // time, so it is left alone.
            if(renderers.Length == 0) return;

            ShowTarget(currentTarget, !IsObjectVisible(currentTarget));

            // on declenche les actions associées
            if (TargetChanged != null)
            {
                TargetChanged();
            }
        }


        public static bool IsObjectVisible(Transform target)
        {
            if(target == null) return false;

            MeshRenderer[] renderers = target.GetComponentsInChildren<MeshRenderer>();
            // Visible means at least one mesh renderer is enabled; a target with none is reported
            // as hidden.
            if(renderers.Length == 0) return false;

            for (int i = 0; i < renderers.Length; i++) {
                if (renderers[i].enabled) {
                    return true;
                }
            }

            return false;
        }


        private void ShowTarget(Transform target, bool show, bool checkTag = true)
        {
            if (target == null || (checkTag && target.CompareTag(manipulationFilterTag)))
            {
                return;
            }

            MeshRenderer[] renderers = target.GetComponentsInChildren<MeshRenderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                // Renderers named "Assembly Ghost" keep their state. Colliders are still toggled
                // for the whole target.
                if(renderers[i].name == "Assembly Ghost") continue; // on ne masque pas le fantome d'assemblage

                renderers[i].enabled = show;
            }

            Collider[] colliders = target.GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; i++) {
                colliders[i].enabled = show;
            }
        }


        public void ShowAll()
        {
            // checkTag is false here, so filtered objects are shown too.
            ShowTarget(sceneObjects.transform, true, false);

            // on declenche les actions associées
            if (TargetChanged != null)
            {
                TargetChanged();
            }
        }


        public void EnableCurrentTarget(bool enable)
        {
            EnableTarget(currentTarget, enable);

            // on declenche les actions associées
            if (TargetChanged != null)
            {
                TargetChanged();
            }
        }


        private void EnableTarget(Transform target, bool enable)
        {
            if (target == null || target.CompareTag(manipulationFilterTag))
            {
                return;
            }

            target.gameObject.SetActive(enable);
        }


        public void EnableOrDisableCurrentTarget()
        {
            EnableOrDisableTarget(currentTarget);

            // on declenche les actions associées
            if (TargetChanged != null)
            {
                TargetChanged();
            }
        }


        private void EnableOrDisableTarget(Transform target)
        {
            if (target == null || target.CompareTag(manipulationFilterTag))
            {
                return;
            }

            // activeSelf is the object's own flag, so a child under an inactive parent can read as
            // enabled.
            target.gameObject.SetActive(!target.gameObject.activeSelf);
        }


        public bool IsObjectEnabled(Transform target)
        {
            return target != null && target.gameObject.activeSelf;
        }


        public void DuplicateCurrentTarget()
        {
            if (currentTarget == null || currentTarget.CompareTag(manipulationFilterTag))
            {
                return;
            }

            Transform target = currentTarget;

            // The original is unselected first so its outline components are removed before
            // Instantiate copies the object.
            UnselectTarget();

            GameObject go = Instantiate(target.gameObject, target.parent);
            // The copy gets the source's name through MetadataManager instead of keeping the
            // "(Clone)" name set by Instantiate.
            MetadataManager.SetName(go.transform, target.name);

            SelectTarget(go.transform);


            XdeCartesianPDcoupling coupling = go.GetComponent<XdeCartesianPDcoupling>();
            if (coupling != null)
            {
                // The copied coupling would still point at the original H_ref, so the reference
                // object is duplicated and reassigned.
                Transform hRef = target.GetComponent<XdeCartesianPDcoupling>().H_ref;
                GameObject hRefGo = Instantiate(hRef.gameObject, hRef.parent);

                // on affecte la nouvelle ref
                coupling.H_ref = hRefGo.transform;
            }

            // on declenche les actions associées
            if (TargetDuplicated != null)
            {
                TargetDuplicated();
            }
        }


        public void MultiplyScaleCurrentTarget(Vector3 scaleMultiplier)
        {
            if (currentTarget == null || currentTarget.CompareTag(manipulationFilterTag))
            {
                return;
            }

            // Scale multiplies per component. For example, (1,2,1) times (2,0.5,3) gives (2,1,3).
            currentTarget.localScale = new Vector3(currentTarget.localScale.x * scaleMultiplier.x, currentTarget.localScale.y * scaleMultiplier.y, currentTarget.localScale.z * scaleMultiplier.z);
            // Rescaling changes geometry, so the persisted physics data for this hierarchy is
            // flagged for recomputation.
            RigidBodyManager.MarkPersistenceAsDeprecatedForHierarchy(currentTarget);
        }


        public void RecenterTarget(Transform target)
        {
            if (target == null || target.CompareTag(manipulationFilterTag))
            {
                return;
            }

            // we check if there are meshes in the selected object, if there are we do not recenter because we are sure the hierarchy is wrong and we should first dissociate all the objects
            if (target.GetComponent<MeshRenderer>() != null)
            {
                Debug.Log("Cannot recenter an object whose root contains a mesh");
                return;
            }

            // on recalcule les bounds avec les colliders
            Collider[] allColliders = target.GetComponentsInChildren<Collider>();
            // With no colliders there is nothing to average, and dividing by zero would give NaN.
            if (allColliders.Length == 0)
            {
                return;
            }

            // we compute the mean of all collisions 
            Vector3 newPosition = Vector3.zero;
            for (int i = 0; i < allColliders.Length; i++)
            {
                newPosition += allColliders[i].bounds.center;
            }

            // on divise par le nombre d'objets pour avoir le centre moyen
            newPosition /= allColliders.Length;

            // on recupere les childs du target
            List<Transform> childs = new List<Transform>();
            int numChilds = target.childCount;
            for (int c = 0; c < numChilds; c++)
            {
                // Index 0 is always read because re-parenting the child removes it from target, so
                // the next child moves to index 0. numChilds is captured before the loop for the
                // same reason.
                Transform child = target.GetChild(0);
                childs.Add(child);
                // The children are detached before target moves so they keep their world pose.
                // Assigning Transform.parent keeps world position, so moving target afterwards
                // only shifts its local frame.
                child.parent = target.parent;
            }

            // on bouge puis on remet les childs
            target.position = newPosition;
            // Re-attaching in the stored order keeps the children's world poses, and their sibling
            // order follows the original order.
            for (int c = 0; c < numChilds; c++)
            {
                childs[c].parent = target;
            }
        }


        public void RefreshLODCullingThreshold()
        {
            SetLODCullingThreshold(lodCullingThreshold);
        }


        private void SetLODCullingThreshold(float lodTh)
        {
            lodCullingThreshold = lodTh;

            // on fait evoluer la valeur pour tous les lodgroups sous la racine scene object
            LODGroup[] lodGroups = sceneObjects.GetComponentsInChildren<LODGroup>();
            for (int i = 0; i < lodGroups.Length; i++)
            {
                // Unity objects compare equal to null once destroyed, so such entries are skipped.
                if (lodGroups[i] == null)
                {
                    continue;
                }

                // on recupere tous les datas
                LOD[] lodGroupDatas = lodGroups[i].GetLODs();

                // on applique le nouveau seuil vertical en pourcentage
                for (int j = 0; j < lodGroupDatas.Length; j++)
                {
                    // Every LOD level gets the same height, so only culling remains; there is no
                    // switch between detail levels.
                    lodGroupDatas[j].screenRelativeTransitionHeight = lodTh;
                }

                // on re-applique les updates
                lodGroups[i].SetLODs(lodGroupDatas);

                // on recalcule les bounds
                lodGroups[i].RecalculateBounds();
            }
        }


        public void CreateLODs()
        {
            CreateLODs(sceneObjects);
        }


        private void CreateLODs(GameObject rootObject)
        {
            // let's find all the mesh renderers under the root object
            MeshRenderer[] allRenderers = rootObject.GetComponentsInChildren<MeshRenderer>();

            // let's create for each of these meshes a lod group with the mesh attached with CULLED : 2%
            foreach (var renderer in allRenderers)
            {
                // on check si l'element (mesh) a deja un LODGroup associé
                if (renderer.GetComponentInParent<LODGroup>() != null)
                {
                    continue;
                }

                // on recupere la racine de la scene
                Transform sceneRootTrm = rootObject.transform.root;
                Transform target = renderer.transform;

                // on remonte la hierarchie tant que le parent ne contient pas d'autres meshes
                while (target.parent && target.GetComponentsInChildren<MeshFilter>().Length == target.parent.GetComponentsInChildren<MeshFilter>().Length && target != rootObject.transform && target.parent != sceneRootTrm)
                {
                    target = target.parent;
                }

                // on attache le LODGroup
                LODGroup lodGroup = target.gameObject.AddComponent<LODGroup>();

                // on donne les parametres
                LOD culledLOD = new LOD();
                // This value only lasts until SetLODCullingThreshold or RefreshLODCullingThreshold
                // rewrites all groups.
                culledLOD.screenRelativeTransitionHeight = 0.02f; // vertical : 2% de la hauteur totale
                // The single LOD lists only this renderer. It is culled below the threshold, which
                // is a fraction of screen height.
                culledLOD.renderers = new Renderer[] { renderer };

                LOD[] LODs = new LOD[1];
                LODs[0] = culledLOD;
                lodGroup.SetLODs(LODs);

                // on recalcule les bounds
                lodGroup.RecalculateBounds();
            }
        }


        public void CreatePrimitive(PrimitiveType type)
        {
            // on cree le type primitif
            GameObject go = GameObject.CreatePrimitive(type);
            // on le recale
            go.transform.localScale = new Vector3(0.1f, 0.1f, 0.1f);

            // on le chaine et on le source par rapport à l'objet selectionné
            if (currentTarget == null || currentTarget.CompareTag(manipulationFilterTag))
            {
                go.transform.parent = sceneObjects.transform;
            }
            else
            {
                go.transform.parent = currentTarget;
            }

            // on positionne
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            // on set le nom
            MetadataManager.SetName(go.transform, type.ToString());

            // on selectionne la nouvelle cible
            SelectTarget(go.transform);
        }


        // -------------------------- [ MEASURE ] -------------------------

        public bool IsMeasuring => (measureTool != null) && measureTool.IsMeasuring;


        private void AddMeasurePoint(Vector3 p)
        {
            if (measureTool)
            {
                measureTool.AddMeasurePoint(p);
            }
        }


        public void UpdateCurrentMeasure(Vector3 p)
        {
            if (measureTool)
            {
                measureTool.UpdateCurrentMeasure(p);
            }
        }


        private void AbortCurrentMeasure()
        {
            if (measureTool)
            {
                measureTool.AbortCurrentMeasure();
            }
        }


        public void DeleteAllMeasures()
        {
            if (measureTool)
            {
                measureTool.DeleteAllMeasures();
            }
        }


        // -------------------------- [ UTILS ] -------------------------

        public void StartSimulation()
        {
            xdeScene.ActivateGameObject(sceneObjects);
        }


        public void StopSimulation()
        {
            xdeScene.DeactivateGameObject(sceneObjects, false);
        }


        // return the existing component or a newly created one
        public static Component CreateComponent(GameObject go, Type type)
        {
            Component component = go.GetComponent(type);
            if (!component)
            {
                component = go.AddComponent(type);
            }

            return component;
        }


        // Spécifiquement conçu pour retirer des composants.
        public static void RemoveComponent(GameObject go, Type type)
        {
            Component component = go.GetComponent(type);
            if (component)
            {
                DestroyImmediate(component);
            }
        }


        // on regarde si la target est bien une piece du type recherché et on renvoi le composant correspondant
        public static bool IsPartValid<T>(Transform target, out T result) where T : Component
        {
            // default(T) is null for a component type, so a null target gives false.
            result = (target == null) ? default(T) : target.GetComponent<T>();
            return result != null;
        }


        // on regarde si la target est bien une piece du type recherché
        public static bool IsPartValid<T>(Transform target) where T : Component
        {
            T result;
            return IsPartValid(target, out result);
        }


        // -------------------------- [ ASSEMBLY / TILT ] -------------------------

        public void TiltAssemblyScenario(XdeAsbScenario scenario)
        {
            List<List<XdeAsbStep>> series = ScenarioManager.GetScenarioSeries(scenario);

            for (int i = 0; i < series.Count; i++)
            {
                for (int j = 0; j < series[i].Count; j++)
                {
                    // Action steps are skipped here. Only TiltAssemblyStep called directly on an
                    // action descends into its nested scenario.
                    if (series[i][j] as XdeAsbActionStep == null)
                    {
                        TiltAssemblyStep(series[i][j]);
                    }
                }
            }
        }


        public void TiltAssemblyStep(XdeAsbStep step)
        {
            XdeAsbPlacing placing = step as XdeAsbPlacing;
            XdeAsbRobotMove move = step as XdeAsbRobotMove;
            XdeAsbActionStep action = step as XdeAsbActionStep;
            XdeAsbTrajectoryReader trajectory = step as XdeAsbTrajectoryReader;

            // on sweep le placing
            if (placing != null)
            {
                // on sweep les points d'interet en premier avec la couleur primaire
                for (int i = 0; i < placing.interestPoints.Count; i++)
                {
                    // Interest points are highlighted in the primary colour and keypoints in the
                    // secondary colour. Each one is untilted after tiltDt seconds.
                    TiltTarget(placing.interestPoints[i].transform, primaryTargetColor);
                }

                // ensuite, on sweep les keypoints avec la couleur secondaire
                for (int j = 0; j < placing.keypoints.Count; j++)
                {
                    TiltTarget(placing.keypoints[j].transform, secondaryTargetColor);
                }

                return;
            }

            // on sweep le robot move
            if (move != null)
            {
                TiltTarget(move.robotCoupling.transform, primaryTargetColor);
                // Only the first keypoint is tilted, so a robot move needs at least one keypoint.
                TiltTarget(move.keypoints[0].transform, secondaryTargetColor);
                return;
            }

            // on sweep les action actions
            if (action != null)
            {
                // on sweep le scenario des actions
                TiltAssemblyScenario(action.scenario);
                return;
            }

            // on sweep le robot reader (trajectory)
            if (trajectory != null)
            {
                TiltTarget(RobotManager.GetRobotPDController(trajectory.transform), primaryTargetColor);
            }
        }


        public void TiltPlacingInterestPoints(XdeAsbPlacing placing)
        {
            if (placing == null)
            {
                return;
            }

            for (int i = 0; i < placing.interestPoints.Count; i++)
            {
                TiltTarget(placing.interestPoints[i].transform);
            }
        }


        public void TiltPlacingKeypoints(XdeAsbPlacing placing)
        {
            if (placing == null)
            {
                return;
            }

            for (int i = 0; i < placing.keypoints.Count; i++)
            {
                TiltTarget(placing.keypoints[i].transform);
            }
        }
    }
}
