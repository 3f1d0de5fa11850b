/*
 * Unity popup for browsing the scene's assembly placings one at a time and choosing which interest
 * points and keypoints belong to the selected placing. Awake caches the child UI references,
 * including a fixed set of slot rows for each of four point windows. OnEnable hooks the object
 * manager's duplicate and delete events. Every handler except the tilt ones calls a
 * ScenarioManager operation and then RefreshPlacingPanel, which re-reads the scene and redraws
 * every window at its own scroll offset. Row buttons pass a visible slot index, and the handler
 * adds that window's offset to reach the list element.
 */
using System;using System.Collections.Generic;
using UnityEngine;using UnityEngine.UI;
using RalmeTor.Assembly;
namespace RalmeTor.Studio.UI
{
    public class AssemblyPlacingPopup : Popup
    {
        // *************** Classes ****************
        private ObjectManager objectManager;
        private ScenarioManager scenarioManager;
        /// <summary>
        /// Selected placing, or null when placingId sits past the last scene placing. Only
        /// RefreshPlacing assigns it, and the placing handlers pass it straight to ScenarioManager.
        /// </summary>
        private XdeAsbPlacing placing;

        // ************** Variables ***************
        private List<XdeAsbInterestPoint> sceneIPs = new List<XdeAsbInterestPoint>();
        private List<XdeAsbKeypoint> sceneKPs = new List<XdeAsbKeypoint>();
        private List<XdeAsbInterestPoint> placingIPs = new List<XdeAsbInterestPoint>();
        private List<XdeAsbKeypoint> placingKPs = new List<XdeAsbKeypoint>();
        /// <summary>
        /// Scroll offsets: the list index shown in slot 0 of each window. Slot k displays element
        /// offset + k.
        /// </summary>
        private int placingIntPointInitStep = 0;
        private int placingKeypointInitStep = 0;
        private int allIntPointInitStep = 0;
        private int allKeypointInitStep = 0;
        /// <summary>
        /// Slot rows per window. Awake looks up children named Point1 to Point{numPoints} in each
        /// panel, so raising this needs matching children.
        /// </summary>
        private int numPoints = 4;

        // ************** Reference ***************
        private GameObject placingPanel;
        private GameObject placingNonePanel;
        private GameObject placingValidPanel;
        private GameObject allIntPointsPanel;
        private GameObject allKeypointsPanel;
        private GameObject placingIntPointsPanel;
        private GameObject placingKeypointsPanel;
        private List<GameObject> placingIntPoints = new List<GameObject>();
        private List<GameObject> placingKeypoints = new List<GameObject>();
        private List<GameObject> allIntPoints = new List<GameObject>();
        private List<GameObject> allKeypoints = new List<GameObject>();
        private List<Text> placingIntPointIds = new List<Text>();
        private List<Text> placingIntPointNames = new List<Text>();
        private List<Text> placingKeypointIds = new List<Text>();
        private List<Text> placingKeypointNames = new List<Text>();
        private List<Text> allIntPointIds = new List<Text>();
        private List<Text> allIntPointNames = new List<Text>();
        private List<Text> allKeypointIds = new List<Text>();
        private List<Text> allKeypointNames = new List<Text>();
        private Text placingIdTxt;
        /// <summary>
        /// Zero-based index into the scene placings. It may equal the placing count, which selects
        /// the empty "PlacingNone" state.
        /// </summary>
        private int placingId;
        private Text placingCountTxt;
        private InputField placingName;
        private Toggle placingEndlessToggle;

        // ************** Functions ***************
        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            scenarioManager = FindObjectOfType<ScenarioManager>();
            placingPanel = transform.Find("Placing").gameObject;
            placingNonePanel = placingPanel.transform.Find("PlacingNone").gameObject;
            placingValidPanel = placingPanel.transform.Find("PlacingValid").gameObject;
            allIntPointsPanel = transform.Find("InterestPoints").gameObject;
            allKeypointsPanel = transform.Find("Keypoints").gameObject;
            placingIdTxt = placingPanel.transform.Find("PlacingId").GetComponent<Text>();
            placingCountTxt = placingValidPanel.transform.Find("PlacingCount").GetComponent<Text>();
            placingName = placingValidPanel.transform.Find("PlacingName").GetComponent<InputField>();
            placingIntPointsPanel = placingValidPanel.transform.Find("InterestPoints").gameObject;
            placingKeypointsPanel = placingValidPanel.transform.Find("Keypoints").gameObject;
            placingEndlessToggle = placingValidPanel.transform.Find("PlacingEndlessToggle").GetComponent<Toggle>();
        
            // Add point game objects from panels into lists
            for (int pointId = 0; pointId < numPoints; pointId++)
            {
                placingIntPoints.Add(placingIntPointsPanel.transform.Find("Point" + (pointId + 1).ToString()).gameObject);
                placingIntPointIds.Add(placingIntPoints[pointId].transform.Find("Id").GetComponent<Text>());
                // GetComponentInChildren also searches below the Name object, so the Text may sit
                // on Name itself or on one of its descendants.
                placingIntPointNames.Add(placingIntPoints[pointId].transform.Find("Name").GetComponentInChildren<Text>());

                placingKeypoints.Add(placingKeypointsPanel.transform.Find("Point" + (pointId + 1).ToString()).gameObject);
                placingKeypointIds.Add(placingKeypoints[pointId].transform.Find("Id").GetComponent<Text>());
                placingKeypointNames.Add(placingKeypoints[pointId].transform.Find("Name").GetComponentInChildren<Text>());
                
                allIntPoints.Add(allIntPointsPanel.transform.Find("Point" + (pointId + 1).ToString()).gameObject);
                allIntPointIds.Add(allIntPoints[pointId].transform.Find("Id").GetComponent<Text>());
                allIntPointNames.Add(allIntPoints[pointId].transform.Find("Name").GetComponentInChildren<Text>());
                
                allKeypoints.Add(allKeypointsPanel.transform.Find("Point" + (pointId + 1).ToString()).gameObject);
                allKeypointIds.Add(allKeypoints[pointId].transform.Find("Id").GetComponent<Text>());
                allKeypointNames.Add(allKeypoints[pointId].transform.Find("Name").GetComponentInChildren<Text>());
            }
        }

        void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable means only a visible popup reacts to
            // target changes.
            objectManager.TargetDuplicated += RefreshPlacingPanel;
            objectManager.TargetDeleted += RefreshPlacingPanel;
            objectManager.AllTargetDeleted += RefreshPlacingPanel;
            // Refreshes on every enable, so changes made while the popup was hidden show up at
            // once.
            RefreshPlacingPanel();
        }

        /// <summary>
        /// Removes exactly the handlers OnEnable added. Without this, each re-enable would add
        /// another copy and trigger repeated refreshes.
        /// </summary>
        void OnDisable()
        {
            objectManager.TargetDuplicated -= RefreshPlacingPanel;
            objectManager.TargetDeleted -= RefreshPlacingPanel;
            objectManager.AllTargetDeleted -= RefreshPlacingPanel;
        }

        /// <summary>
        /// Fully refreshes placing panel
        /// </summary>
        void RefreshPlacingPanel()
        {
            // Order matters: RefreshPlacing assigns placing, which RefreshPlacingPoints reads
            // next.
            RefreshPlacing();
            RefreshPlacingPoints();
            RefreshAllIntPoints();
            RefreshAllKeypoints();
        }
        
        void RefreshPlacing()
        {
            var placings = scenarioManager.GetScenePlacings();
            var placingCount = placings.Count;
            // Clamps to the count, not count-1, so one position past the end stays reachable. With
            // 3 placings and placingId 5, it becomes 3, placing is null, the label reads "4"
            // against a count of "3", and the none panel shows. With no placings, the label reads
            // "1".
            placingId = Mathf.Min(placingId, placingCount);
            placing = placingId < placingCount ? placings[placingId] : null;
            placingIdTxt.text = (placingId+1).ToString();
            placingCountTxt.text = placingCount.ToString();
            placingName.text = ScenarioManager.GetPlacingName(placing);
            // The valid and none panels are mutually exclusive. The two point panels follow the
            // valid state.
            placingValidPanel.SetActive(placing != null);
            placingNonePanel.SetActive(placing == null);
            placingIntPointsPanel.SetActive(placing != null);
            placingKeypointsPanel.SetActive(placing != null);
        }
        
        void RefreshPlacingPoints()
        {
            // With no placing there is nothing to draw. placingIPs and placingKPs keep their
            // previous contents, and their panels are already hidden by RefreshPlacing.
            if (placing == null)
            {
                return;
            }
            placingEndlessToggle.isOn = ObjectManager.IsPartValid<XdeAsbEndlessPlacing>(placing.transform);
            placingIPs = ScenarioManager.GetPlacingInterestPoints(placing);
            // When the list has shrunk to the offset or below it, the offset moves to the last
            // element so at least one row stays visible. Offset 5 with 3 entries becomes 2, and
            // only slot 0 shows, labelled "3. ". An empty list gives offset 0 with every slot
            // hidden.
            if (placingIntPointInitStep >= placingIPs.Count)
            {
                placingIntPointInitStep = Math.Max(0, placingIPs.Count-1);
            }
            for (int pointId = 0; pointId < numPoints; pointId++)
            {
                // A slot is shown only if its list index exists. The Id label is one-based.
                if (placingIntPointInitStep + pointId < placingIPs.Count)
                {
                    placingIntPoints[pointId].SetActive(true);
                    placingIntPointIds[pointId].text = (placingIntPointInitStep + pointId + 1) + ". ";
                    placingIntPointNames[pointId].text = placingIPs[placingIntPointInitStep + pointId].name;
                }
                else
                {
                    placingIntPoints[pointId].SetActive(false);
                }
            }
            placingKPs = ScenarioManager.GetPlacingKeypoints(placing);
            // Same clamp as for interest points, applied to the keypoint offset.
            if (placingKeypointInitStep >= placingKPs.Count)
            {
                placingKeypointInitStep = Math.Max(0, placingKPs.Count-1);
            }
            for (int pointId = 0; pointId < numPoints; pointId++)
            {
                if (placingKeypointInitStep + pointId < placingKPs.Count)
                {
                    placingKeypoints[pointId].SetActive(true);
                    placingKeypointIds[pointId].text = (placingKeypointInitStep + pointId + 1) + ". ";
                    placingKeypointNames[pointId].text = placingKPs[placingKeypointInitStep + pointId].name;
                }
                else
                {
                    placingKeypoints[pointId].SetActive(false);
                }
            }
        }
        
        void RefreshAllIntPoints()
        {
            // Unlike the placing windows, the scene-wide offsets are not clamped here. If the list
            // shrinks below the offset, every slot hides until the user scrolls up.
            sceneIPs = scenarioManager.GetSceneIntpoints();
            for (int pointId = 0; pointId < numPoints; pointId++)
            {
                if (allIntPointInitStep + pointId < sceneIPs.Count)
                {
                    allIntPoints[pointId].SetActive(true);
                    allIntPointIds[pointId].text = (allIntPointInitStep + pointId + 1) + ". ";
                    allIntPointNames[pointId].text = sceneIPs[allIntPointInitStep + pointId].name;
                }
                else
                {
                    allIntPoints[pointId].SetActive(false);
                }
            }
        }
        
        void RefreshAllKeypoints()
        {
            // Same scheme as RefreshAllIntPoints, using the scene keypoints and their own offset.
            sceneKPs = scenarioManager.GetSceneKeypoints();
            for (int pointId = 0; pointId < numPoints; pointId++)
            {
                if (allKeypointInitStep + pointId < sceneKPs.Count)
                {
                    allKeypoints[pointId].SetActive(true);
                    allKeypointIds[pointId].text = (allKeypointInitStep + pointId + 1) + ". ";
                    allKeypointNames[pointId].text = sceneKPs[allKeypointInitStep + pointId].name;
                }
                else
                {
                    allKeypoints[pointId].SetActive(false);
                }
            }
        }

        /// <summary>
        /// Creates the point at objectManager.CurrentTarget, then refreshes so the new point
        /// appears in the scene-wide list.
        /// </summary>
        public void OnCreateInterestPoint()
        {
            ScenarioManager.CreateInterestPointAtTarget(objectManager.CurrentTarget);
            RefreshPlacingPanel();
        }
        
        public void OnCreateKeypoint()
        {
            ScenarioManager.CreateKeypointAtTarget(objectManager.CurrentTarget);
            RefreshPlacingPanel();
        }
        
        /// <summary>
        /// pointId is the slot index from the row button. With offset 2 and slot 1, this deletes
        /// sceneIPs[3], the row labelled "4. ".
        /// </summary>
        public void OnDeleteInterestPoint(int pointId)
        {
            ScenarioManager.DeleteInterestPoint(sceneIPs[allIntPointInitStep + pointId]);
            RefreshPlacingPanel();
        }
        
        public void OnDeleteKeypoint(int pointId)
        {
            ScenarioManager.DeleteKeypoint(sceneKPs[allKeypointInitStep + pointId]);
            RefreshPlacingPanel();
        }
        
        public void OnAddInterestPoint(int pointId)
        {
            // Takes the scene point shown in that slot of the all-interest-points window and adds
            // it to the selected placing.
            ScenarioManager.AddPlacingInterestPoint(placing, sceneIPs[allIntPointInitStep + pointId]);
            RefreshPlacingPanel();
        }
        
        public void OnAddAllInteractionPoints()
        {
            // Re-reads the scene list instead of using sceneIPs, so the whole list is passed, not
            // just the visible window.
            ScenarioManager.AddPlacingInterestPoints(placing, scenarioManager.GetSceneIntpoints());
            RefreshPlacingPanel();
        }
        
        public void OnRemovePlacingInterestPoint(int pointId)
        {
            // Removes the entry shown in that slot of the placing's own window, found by adding
            // placingIntPointInitStep.
            ScenarioManager.RemovePlacingInterestPoint(placing, placingIPs[placingIntPointInitStep + pointId]);
            RefreshPlacingPanel();
        }
        
        public void OnRemovePlacingInterestPoints()
        {
            // Clears the placing's interest points in one call. The refresh then clamps the
            // placing window offset to 0.
            ScenarioManager.RemovePlacingInterestPoints(placing);
            RefreshPlacingPanel();
        }
        
        public void OnAddKeypoint(int pointId)
        {
            ScenarioManager.AddPlacingKeypoint(placing, sceneKPs[allKeypointInitStep + pointId]);
            RefreshPlacingPanel();
        }
        
        public void OnAddAllKeypoints()
        {
            // Like OnAddAllInteractionPoints, it passes a freshly read scene keypoint list.
            ScenarioManager.AddPlacingKeypoints(placing, scenarioManager.GetSceneKeypoints());
            RefreshPlacingPanel();
        }
        
        public void OnRemovePlacingKeypoint(int pointId)
        {
            ScenarioManager.RemovePlacingKeypoint(placing, placingKPs[placingKeypointInitStep + pointId]);
            RefreshPlacingPanel();
        }
        
        public void OnRemovePlacingKeypoints()
        {
            ScenarioManager.RemovePlacingKeypoints(placing);
            RefreshPlacingPanel();
        }
        
        /// <summary>
        /// The tilt handlers only call into ObjectManager and do not refresh, so the scroll offsets
        /// and cached lists stay as they are.
        /// </summary>
        public void OnTiltInterestPoint(int pointId)
        {
            objectManager.TiltTarget(sceneIPs[allIntPointInitStep + pointId].transform);
        }
        
        public void OnTiltKeypoint(int pointId)
        {
            objectManager.TiltTarget(sceneKPs[allKeypointInitStep + pointId].transform);
        }
        
        public void OnTiltPlacingInterestPoint(int pointId)
        {
            objectManager.TiltTarget(placingIPs[placingIntPointInitStep + pointId].transform);
        }
        
        public void OnTiltPlacingKeypoint(int pointId)
        {
            objectManager.TiltTarget(placingKPs[placingKeypointInitStep + pointId].transform);
        }
        
        public void OnTiltPlacingInterestPoints()
        {
            objectManager.TiltPlacingInterestPoints(placing);
        }
        
        public void OnTiltPlacingKeypoints()
        {
            objectManager.TiltPlacingKeypoints(placing);
        }
        
        public void OnScrollDownPlacingIntPoints()
        {
            // Scrolls only while an element lies past the last visible slot. With 6 entries and 4
            // slots, offsets 0 to 2 are reachable. At 2, slots show entries 3 to 6, and 2+4<6
            // fails.
            if (placingIntPointInitStep + numPoints < placingIPs.Count)
            {
                placingIntPointInitStep++;
                RefreshPlacingPanel();
            }
        }
        
        public void OnScrollUpPlacingIntPoints()
        {
            // Stops at 0. There is no wrap-around to the end.
            if (placingIntPointInitStep > 0)
            {
                placingIntPointInitStep--;
                RefreshPlacingPanel();
            }
        }
        
        public void OnScrollDownPlacingKeypoints()
        {
            if (placingKeypointInitStep + numPoints < placingKPs.Count)
            {
                placingKeypointInitStep++;
                RefreshPlacingPanel();
            }
        }
        
        public void OnScrollUpPlacingKeypoints()
        {
            if (placingKeypointInitStep > 0)
            {
                placingKeypointInitStep--;
                RefreshPlacingPanel();
            }
        }
        
        public void OnScrollDownAllIntPoints()
        {
            // Uses sceneIPs from the last refresh, so the limit matches the list currently drawn.
            if (allIntPointInitStep + numPoints < sceneIPs.Count)
            {
                allIntPointInitStep++;
                RefreshPlacingPanel();
            }
        }
        
        public void OnScrollUpAllIntPoints()
        {
            if (allIntPointInitStep > 0)
            {
                allIntPointInitStep--;
                RefreshPlacingPanel();
            }
        }
        
        public void OnScrollDownAllKeypoints()
        {
            if (allKeypointInitStep + numPoints < sceneKPs.Count)
            {
                allKeypointInitStep++;
                RefreshPlacingPanel();
            }
        }
        
        public void OnScrollUpAllKeypoints()
        {
            if (allKeypointInitStep > 0)
            {
                allKeypointInitStep--;
                RefreshPlacingPanel();
            }
        }
        
        public void OnCreatePlacing()
        {
            // The null-conditional operator passes null when sceneObjects is null, rather than
            // throwing here.
            ScenarioManager.CreateAssemblyPlacing(objectManager.sceneObjects?.transform);
            RefreshPlacingPanel();
        }
        
        public void OnDeletePlacing()
        {
            // Deletes the selected placing. The refresh then clamps placingId to the new count,
            // which may land on the empty none state.
            ScenarioManager.DeleteAssemblyStep(placing);
            RefreshPlacingPanel();
        }

        public void OnSetPlacingEndless()
        {
            // Sends the toggle's new value. The refresh then re-reads the toggle from the placing
            // through IsPartValid, so it shows whatever state the placing ended up in.
            ScenarioManager.SetAssemblyPlacingEndless(placing, placingEndlessToggle.isOn);
            RefreshPlacingPanel();
        }
        
        public void OnSetPlacingName()
        {
            // Sends the typed text. The refresh rewrites the field from GetPlacingName.
            ScenarioManager.SetPlacingName(placing, placingName.text);
            RefreshPlacingPanel();
        }
        
        public void OnTiltPlacing()
        {
            objectManager.TiltAssemblyStep(placing);
        }
        
        public void OnScrollPlacingIdUp()
        {
            // The condition allows placingId to reach placings.Count, the empty position past the
            // end. With 2 placings, ids 0, 1 and 2 are reachable, and the labels read 1 to 3.
            List<XdeAsbPlacing> placings = scenarioManager.GetScenePlacings();
            if (placingId + 1 <= placings.Count)
            {
                placingId++;
                placingIdTxt.text = (placingId+1).ToString();
                RefreshPlacingPanel();
            }
        }
        
        public void OnScrollPlacingIdDown()
        {
            // Stops at the first placing. There is no wrap-around to the empty position.
            if (placingId > 0)
            {
                placingId--;
                placingIdTxt.text = (placingId+1).ToString();
                RefreshPlacingPanel();
            }
        }
    }
}
