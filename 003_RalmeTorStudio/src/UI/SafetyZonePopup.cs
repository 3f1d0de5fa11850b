/*
 * Drives a popup that edits and inspects safety zones. In preparation mode it works on the zone on
 * the object manager's current target. There it creates or deletes the zone, adds or clears its
 * target bodies, and adds up to three levels whose area objects are picked in the scene. In
 * simulation and reporting it steps through every SafetyZone under sceneObjects by sensorId, and
 * lists each level's colliding bodies every frame. Picking is a two-step exchange: an OnBegin...
 * handler records the choice in safetyZoneSelectionMode and switches the object manager to
 * SECONDARY, then an OnAdd, OnSet or OnCancel handler returns both to MAIN.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;
using RalmeTor.Studio.Interaction;

namespace RalmeTor.Studio.UI
{
    public class SafetyZonePopup : Popup
    {
        /// <summary>
        /// Rebuilt from the scene hierarchy on every RefreshSensorPanel call, so its order decides
        /// which zone each sensorId points to.
        /// </summary>
        List<SafetyZone> sensors = new List<SafetyZone>();

        ObjectManager objectManager;
        SafetyZoneManager sensorManager;

        /// <summary>
        /// Records which pick is in progress and starts as MAIN, the first value. While the object
        /// manager is in SECONDARY mode, it decides which level rows and whether the safety-target
        /// row stay visible.
        /// </summary>
        SafetyZonePopup.SafetyZoneSelectionMode safetyZoneSelectionMode;

        /// <summary>
        /// AREA1 to AREA3 are consecutive, so AREA1 + levelId maps a 0-based level index to its
        /// value; for example, level 2 gives AREA3.
        /// </summary>
        enum SafetyZoneSelectionMode
        {
            MAIN,
            TARGET,
            AREA1,
            AREA2,
            AREA3,
        };

        /// <summary>
        /// Zone being shown, set only by RefreshSensorPanel. The handlers that edit a zone return
        /// early when it is null.
        /// </summary>
        SafetyZone currentSensor;

        GameObject nonePanel;
        GameObject validPanel;

        GameObject titlePanel;
        GameObject prepaPanel;
        GameObject simuPanel;

        GameObject targetPanel;
        Text targetName;

        GameObject safetyTargetPanel;
        GameObject safetyTargetIdlePanel;
        GameObject safetyTargetChoosePanel;
        Text safetyTargetName;

        List<Text> levelsAreaName = new List<Text>();
        /// <summary>
        /// Number of level rows. Awake looks up children with suffixes 1 to maxLevels, and every
        /// per-level list is indexed 0 to maxLevels - 1.
        /// </summary>
        int maxLevels = 3;

        List<GameObject> levelsAddButton = new List<GameObject>();
        List<GameObject> levelsRemoveButton = new List<GameObject>();

        List<GameObject> levelsAreaPanel = new List<GameObject>();
        List<GameObject> levelsAreaIdlePanel = new List<GameObject>();
        List<GameObject> levelsAreaChoosePanel = new List<GameObject>();

        Text collidersText;
        List<Text> levelsText = new List<Text>();

        Text sensorIdTxt;
        /// <summary>
        /// 0-based index into sensors, used outside preparation and displayed as sensorId + 1.
        /// </summary>
        int sensorId;
        Text sensorCountTxt;

        GameObject closeButton;

        #region Unity Callback

        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            sensorManager = FindObjectOfType<SafetyZoneManager>();

            nonePanel = transform.Find("None").gameObject;
            validPanel = transform.Find("Valid").gameObject;

            titlePanel = transform.Find("TitlePanel").gameObject;
            prepaPanel = validPanel.transform.Find("Prepa").gameObject;
            simuPanel = validPanel.transform.Find("Simu").gameObject;

            targetPanel = transform.Find("Target").gameObject;
            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();

            safetyTargetPanel = validPanel.transform.Find("SafetyTarget").gameObject;
            safetyTargetName = safetyTargetPanel.transform.Find("SafetyTargetName").gameObject.GetComponentInChildren<Text>();
            safetyTargetIdlePanel = safetyTargetPanel.transform.Find("SafetyTargetIdle").gameObject;
            safetyTargetChoosePanel = safetyTargetPanel.transform.Find("SafetyTargetChoose").gameObject;

            collidersText = prepaPanel.transform.Find("CollidersText").GetComponentInChildren<Text>();

            // Init component arrays
            for (int i = 0; i < maxLevels; i++)
            {
                // Level index i uses suffix i + 1 in the hierarchy, so index 0 finds AddLevel1,
                // RemoveLevel1 and LevelArea1.
                levelsAddButton.Add(prepaPanel.transform.Find("AddLevel" + (i + 1)).gameObject);
                levelsRemoveButton.Add(prepaPanel.transform.Find("RemoveLevel" + (i + 1)).gameObject);

                levelsText.Add(simuPanel.transform.Find("LevelText" + (i + 1)).GetComponentInChildren<Text>());

                levelsAreaPanel.Add(validPanel.transform.Find("LevelArea" + (i + 1)).gameObject);
                levelsAreaName.Add(levelsAreaPanel[i].transform.Find("LevelAreaName").gameObject.GetComponentInChildren<Text>());
                levelsAreaIdlePanel.Add(levelsAreaPanel[i].transform.Find("LevelAreaIdle").gameObject);
                levelsAreaChoosePanel.Add(levelsAreaPanel[i].transform.Find("LevelAreaChoose").gameObject);
            }

            sensorIdTxt = titlePanel.transform.Find("SensorId").GetComponent<Text>();
            sensorCountTxt = titlePanel.transform.Find("SensorCount").GetComponent<Text>();
            closeButton = transform.Find("CloseButton").gameObject;
        }

        void OnEnable()
        {
            // Both handlers are removed in OnDisable, so a hidden popup does not redraw on these
            // events.
            objectManager.TargetChanged += RefreshPanels;
            objectManager.SelectionModeChanged += RefreshSelectionMode;
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
            objectManager.SelectionModeChanged -= RefreshSelectionMode;
        }

        void Update()
        {
            // Collisions change while the simulation runs, so they are redrawn every frame and not
            // only on events.
            RefreshCollisions();
        }

        #endregion

        #region UI

        void RefreshSelectionMode()
        {
            RefreshPanels();
            // The menu is frozen whenever the selection mode is not MAIN, that is, while a pick is
            // in progress.
            FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
        }

        void RefreshPanels()
        {
            // The close button is hidden during a pick, so it is offered only in MAIN selection
            // mode.
            closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);

            // Order matters: RefreshSensorPanel sets currentSensor, which the later refreshes
            // read.
            RefreshSensorPanel();
            RefreshTargetPanel();
            RefreshSafetyTargetPanel();
            RefreshBodiesPanel();
            RefreshLevelsPanel();
        }

        void RefreshSensorPanel()
        {
            sensors.Clear();
            foreach (SafetyZone s in objectManager.sceneObjects.GetComponentsInChildren<SafetyZone>())
                sensors.Add(s);

            // Preparation
            if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION)
            {
                var target = objectManager.CurrentTarget;
                var validTarget = SafetyZoneManager.IsPartSafetyZoneValid(target);

                nonePanel.SetActive(target != null && !validTarget);
                validPanel.SetActive(validTarget);

                // For a target that IsPartSafetyZoneValid accepts, the zone is read from the
                // target itself. nonePanel shows only when a target is selected but not accepted.
                currentSensor = validTarget ? target.GetComponent<SafetyZone>() : null;
            }
            // Simulation
            else
            {
                var nbSensor = sensors.Count;
                // Clamps the index after zones are removed; with 3 zones and sensorId 5 it becomes
                // 2 and the title reads 3 and 3. With no zones it becomes -1: the title shows 0,
                // currentSensor is null and both panels are hidden. Min never raises the value, so
                // it stays -1 until OnNextSensor moves it.
                sensorId = Mathf.Min(sensorId, nbSensor - 1);
                sensorIdTxt.text = "" + (sensorId + 1);
                sensorCountTxt.text = "" + nbSensor;

                if (sensorId >= 0 && sensorId < sensors.Count)
                    currentSensor = sensors[sensorId];
                else
                    currentSensor = null;

                nonePanel.SetActive(sensorId == sensors.Count);
                validPanel.SetActive(sensorId >= 0 && sensorId < sensors.Count);
            }
            // The title and Simu panels show in simulation and reporting. The Prepa panel shows
            // only in preparation with MAIN selection.
            titlePanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION
                || ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.REPORTING);
            prepaPanel.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN
                && ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
            simuPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION
                || ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.REPORTING);
        }

        void RefreshTargetPanel()
        {
            // Preparation
            if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION)
            {
                targetPanel.SetActive(objectManager.CurrentTarget != null);
                targetName.text = objectManager.CurrentTarget == null ? "" : objectManager.CurrentTarget.name;
            }
            // Simulation or reporting
            else if (
                ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION
                || ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.REPORTING)
            {
                targetPanel.SetActive(currentSensor != null);
                targetName.text = currentSensor == null ? "" : currentSensor.name;
            }
        }

        private void RefreshSafetyTargetPanel()
        {
            var target = objectManager.CurrentTarget;

            // The safety-target row is visible in preparation unless a level area is being picked.
            safetyTargetPanel.SetActive(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION
                && (safetyZoneSelectionMode == SafetyZoneSelectionMode.MAIN
                    || safetyZoneSelectionMode == SafetyZoneSelectionMode.TARGET));
            // During a pick the row shows the candidate's name, or NA when nothing is chosen. The
            // test uses Unity's object-to-bool conversion, which is also false for a destroyed
            // object.
            safetyTargetName.text = objectManager.SelectMode == ObjectManager.SelectionMode.MAIN ? "" :
                objectManager.SecondaryTarget ? objectManager.SecondaryTarget.name : "NA";
            safetyTargetIdlePanel.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
            safetyTargetChoosePanel.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.SECONDARY);
        }

        void RefreshBodiesPanel()
        {
            collidersText.text = "";
            if (currentSensor == null)
                return;

            StringBuilder sb = new StringBuilder();
            foreach (var body in currentSensor.targets)
            {
                // Null entries in the zone's target list are skipped.
                if (body == null)
                    continue;
                sb.AppendLine(body.name);
            }
            collidersText.text = sb + "";
        }

        void RefreshLevelsPanel()
        {
            if (currentSensor)
            {
                // Each level
                for (int i = 0; i < maxLevels; i++)
                {
                    // levels is keyed by 0-based level index: a missing key offers Add, and a
                    // present one offers Remove.
                    levelsAddButton[i].SetActive(!currentSensor.levels.ContainsKey(i));
                    levelsRemoveButton[i].SetActive(currentSensor.levels.ContainsKey(i));
                    // An area row shows only in preparation, only for an existing level, and only
                    // when nothing is being picked or this row's own area is. For example, during
                    // AREA2 only row index 1 can stay visible.
                    levelsAreaPanel[i].SetActive(
                        ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION
                        && (safetyZoneSelectionMode == SafetyZoneSelectionMode.MAIN
                            || safetyZoneSelectionMode == SafetyZoneSelectionMode.AREA1 + i)
                        && currentSensor.levels.ContainsKey(i));

                    // Outside MAIN mode the row shows the candidate being picked, or NA when there
                    // is none.
                    levelsAreaName[i].text = objectManager.SelectMode == ObjectManager.SelectionMode.MAIN ?
                        currentSensor.GetLevelAreaName(i) :
                        objectManager.SecondaryTarget ? objectManager.SecondaryTarget.name : "NA";
                    levelsAreaIdlePanel[i].SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
                    levelsAreaChoosePanel[i].SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.SECONDARY);
                }
            }
            // Runs even with no current sensor, so the texts are blanked instead of keeping the
            // previous zone's names.
            RefreshCollisions();
        }

        void RefreshCollisions()
        {
            // Each level
            for (int i = 0; i < maxLevels; i++)
            {
                // Each text is rebuilt from scratch on every call, one body name per line.
                levelsText[i].text = "";
                if (currentSensor && currentSensor.levels.ContainsKey(i))
                {
                    foreach (var body in currentSensor.levels[i].collisions)
                    {
                        if (body == null)
                            continue;
                        levelsText[i].text += body.name + "\n";
                    }
                }
            }
        }

        #endregion

        #region Event

        public void OnBeginChooseTarget()
        {
            if (currentSensor == null)
                return;

            // Only marks that a target is being picked. OnAddTarget, OnRemoveTarget or
            // OnCancelChooseTarget must follow to return to MAIN.
            safetyZoneSelectionMode = SafetyZoneSelectionMode.TARGET;
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
        }

        public void OnAddTarget()
        {
            if (currentSensor == null)
                return;

            // The secondary target is passed without a null check, and both modes then return to
            // MAIN.
            sensorManager.AddSensorTarget(currentSensor, objectManager.SecondaryTarget);
            safetyZoneSelectionMode = SafetyZoneSelectionMode.MAIN;
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnRemoveTarget()
        {
            if (currentSensor == null)
                return;

            sensorManager.RemoveSensorTarget(currentSensor, objectManager.SecondaryTarget);
            safetyZoneSelectionMode = SafetyZoneSelectionMode.MAIN;
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnCancelChooseTarget()
        {
            if (currentSensor == null)
                return;

            safetyZoneSelectionMode = SafetyZoneSelectionMode.MAIN;
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnCreateSensor()
        {
            sensorManager.CreateSafetyZone(objectManager.CurrentTarget);
            // The refresh re-reads the target so the panels follow whatever CreateSafetyZone did.
            RefreshPanels();
        }

        public void OnDeleteSensor()
        {
            if (currentSensor == null)
                return;

            sensorManager.RemoveSafetyZone(currentSensor.transform);
            RefreshPanels();
        }

        public void OnAddSensorLevel(int levelId)
        {
            if (currentSensor == null)
                return;

            sensorManager.AddSafetyLevel(currentSensor, levelId);
            // Only the levels panel, plus collisions, is redrawn, since adding a level touches no
            // other row.
            RefreshLevelsPanel();
        }

        public void OnRemoveSensorLevel(int levelId)
        {
            if (currentSensor == null)
                return;

            sensorManager.RemoveSafetyLevel(currentSensor, levelId);
            RefreshLevelsPanel();
        }

        public void OnClearSensorTargets()
        {
            if (currentSensor == null)
                return;

             sensorManager.ClearTargets(currentSensor);
             // Only the body list is redrawn after the targets are cleared.
             RefreshBodiesPanel();
        }

        public void OnNextSensor()
        {
            // In preparation the index may advance to sensors.Count, one past the last zone. In
            // simulation and reporting it stops at the last zone, Count - 1.
            if (
                (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION && sensorId < sensors.Count)
                || (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION && sensorId < sensors.Count - 1)
                || (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.REPORTING && sensorId < sensors.Count - 1)
            )
            {
                sensorId++;
                RefreshPanels();
            }
        }

        public void OnPreviousSensor()
        {
            // Stops at 0, so an index of -1 cannot move down.
            if (sensorId > 0)
            {
                sensorId--;
                RefreshPanels();
            }
        }

        public void OnBeginChooseArea(int levelId)
        {
            if (currentSensor == null)
                return;

            // levelId is 0-based, so level 0 maps to AREA1. The level's current area is selected
            // so the pick starts from it; when the level has none, null is passed.
            safetyZoneSelectionMode = SafetyZoneSelectionMode.AREA1 + levelId;
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
            objectManager.SelectTarget(currentSensor.GetLevelArea(levelId)?.transform);
        }

        public void OnSetArea(int levelId)
        {
            if (currentSensor == null)
                return;

            // With no secondary target the area is left unchanged, but the pick still ends and
            // both modes return to MAIN.
            if (objectManager.SecondaryTarget != null)
                sensorManager.SetSafetyLevelArea(currentSensor, levelId, objectManager.SecondaryTarget.gameObject);
            safetyZoneSelectionMode = SafetyZoneSelectionMode.MAIN;
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnCancelChooseArea()
        {
            if (currentSensor == null)
                return;

            safetyZoneSelectionMode = SafetyZoneSelectionMode.MAIN;
            objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
        }

        public void OnTiltArea(int levelId)
        {
            if (currentSensor == null)
                return;

            // Passes the level's area, or null when it has none, to TiltTarget with the
            // secondary-target color.
            objectManager.TiltTarget(currentSensor.GetLevelArea(levelId)?.transform, objectManager.SecondaryTargetColor);
        }

        #endregion
    }
}
