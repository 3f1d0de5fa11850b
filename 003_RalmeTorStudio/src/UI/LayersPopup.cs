/*
 * Edits the interaction matrix between collision groups, either for the scene's main rule set or
 * for one of the additional rule sets found in the scene, chosen by a 1-based index. On enable it
 * gathers the rule sets and selects index 1; SetCurrent then resizes the popup and rebuilds a
 * lower-triangular grid of LayerPairForwarder cells, and RefreshPanels sets each cell from the
 * stored modes. Toggle clicks come back through OnCheckLayerInteraction, which writes the new mode
 * to the main set directly or to the selected additional rule, removing that rule from the rule
 * set and integrating it again around the change. The popup also edits contact display settings
 * and tilts every target in a group.
 */
using UnityEngine;
using UnityEngine.UI;
using xde.control.unity;
using System.Collections.Generic;
using System.Globalization;
using RalmeTor.Core;
using System.Linq;
using RalmeTor.Core.Collision;

namespace RalmeTor.Studio.UI
{
    public class LayersPopup : Popup
    {
        // Prefab Engines
        public GameObject layerCheckboxPrefab;
        public GameObject layerNamePrefab;

        /// <summary>
        /// The cell pairing this group with itself loses interactivity on both its toggles, but
        /// only while the main rule set is shown.
        /// </summary>
        public int playerLayerId;

        // Component Managers
        ObjectManager               objectManager;
        PhysicsEngineSettings       physicsSettings;
        XdeScene                    scene;
        XdeCollisionRuleSet         mainRules;
        XdeAdditionalRules[]        allAdditionalRules;
        /// <summary>
        /// The rule being shown: mainRules.rules[0] at index 1, otherwise
        /// allAdditionalRules[index-2].rules[0].
        /// </summary>
        XdeCollisionRule            rule;

        /// <summary>
        /// Stays 0 until OnEnable calls SetCurrent(1); 1 means the main rule set.
        /// </summary>
        int                         currentIndex = 0;

        // Panels
        GameObject  layerPanel;
        Text        interferenceText;

        // Layers
        GameObject[]    layerGameObjects;
        /// <summary>
        /// Holds every object spawned by ResizeLayerPanel; all of them are destroyed and the list
        /// cleared at the next rebuild.
        /// </summary>
        List<GameObject> instanciatedPrefab = new List<GameObject>();
        /// <summary>
        /// Pixel step between grid rows (hspan) and columns (wspan); RefreshPopupSize also uses
        /// both to size the popup.
        /// </summary>
        int             hspan = 50;
        int             wspan = 60;

        // Rule
        Text    ruleName;

        // Contacts
        Toggle      showContactsToggle;
        InputField  arrowSizeValue;

        // Colors
        ColorBlock  colorBlockCollision;
        ColorBlock  colorBlockInterference;
        ColorBlock  colorBlockNone;

        /// <summary>
        /// True while RefreshPanels sets toggle states; setting Toggle.isOn raises value-changed
        /// events, and the forwarded calls are ignored while this is set.
        /// </summary>
        bool        refreshing;
        /// <summary>
        /// Counts the main rule set plus each additional one; for example, two additional sets give
        /// 3, and before RefreshLayersList fills the array it is 1.
        /// </summary>
        int         RulesLength { get { if (allAdditionalRules == null) return 1; else return allAdditionalRules.Length + 1; } }

        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            if (objectManager == null)
                Debug.LogError("No object manager");
            physicsSettings = FindObjectOfType<PhysicsEngineSettings>();
            scene = FindObjectOfType<XdeScene>();

            ruleName = transform.Find("LayerName").GetComponent<Text>();
            showContactsToggle = transform.Find("ShowContactsToggle").GetComponent<Toggle>();
            arrowSizeValue = transform.Find("ArrowSize").Find("Value").GetComponent<InputField>();
            interferenceText = transform.Find("Interference").gameObject.GetComponent<Text>();
            layerPanel = transform.Find("layers").gameObject;
 
        }

        void RefreshPopupSize()
        {
            GameObject containerGO = transform.Find("Container").gameObject;
            RectTransform containerRect = containerGO.GetComponent<RectTransform>();
            // Width grows by wspan per group but never falls below 435; height grows by hspan per
            // group. For example, 6 groups give max(435, 110+360)=470 wide and 170+300=470 high.
            Vector2 containerSize = new Vector2(Mathf.Max(435, 110 + rule.groups.Count * wspan), 170 + rule.groups.Count * hspan);
            containerRect.sizeDelta = containerSize;

            GameObject spacer = transform.Find("Separator").gameObject;
            RectTransform spacerRect = spacer.GetComponent<RectTransform>();
            spacerRect.sizeDelta = new Vector2(containerSize.x + 10f, 1);

            RectTransform rectTransform = gameObject.GetComponent<RectTransform>();
            // The popup rect is the container size plus a fixed margin of 70 by 140.
            rectTransform.sizeDelta = containerSize + new Vector2(70, 140);
            
            BoxCollider2D col = rectTransform.GetComponent<BoxCollider2D>();

            if (rectTransform != null && col != null)
            {
                Vector2 size = rectTransform.sizeDelta;

                // Moves the collider half its size toward the inside of the anchored edge: anchor
                // x 0 gives +1 (right), 1 gives -1 (left), and any other value keeps it centered;
                // y works the same way.
                float x = (rectTransform.anchorMin.x == 0f ? 1 : (rectTransform.anchorMin.x == 1f ? -1 : 0));
                float y = (rectTransform.anchorMin.y == 0f ? 1 : (rectTransform.anchorMin.y == 1f ? -1 : 0));

                col.size = size;
                col.offset = new Vector2(size.x * 0.5f * x, size.y * 0.5f * y);
            }
        }

        void OnEnable()
        {
            // Update panels
            RefreshLayersList();
            // SetCurrent always forces a grid rebuild, so this call rebuilds for the main rule
            // even if RefreshLayersList already selected it.
            SetCurrent(1);
            RefreshPanels();
            RefreshContactsArrow();
        }

        void RefreshLayersList()
        {
            // Fetched again on every enable, so RulesLength and the index mapping use the rule
            // sets present now.
            mainRules = scene.GetComponent<XdeCollisionRuleSet>();
            allAdditionalRules = FindObjectsOfType<XdeAdditionalRules>();

            // Refresh collision group list if a group was deleted
            if (rule == null)
            {
                SetCurrent(1);
            }
        }

        public void OnScrollDown()
        {
            if (currentIndex <= 1)
                return;
            SetCurrent(currentIndex - 1);
            RefreshPanels();
        }

        public void OnScrollUp()
        {
            if (currentIndex >= RulesLength)
                return;
            SetCurrent(currentIndex + 1);
            RefreshPanels();
        }

        protected bool SetCurrent(int index)
        {
            // currentIndex takes the index even when it is rejected, and the grid is then rebuilt
            // from whatever rule is currently set.
            bool res = SetCurrentInternal(index);
            currentIndex = index;

            RefreshPopupSize();
            ResizeLayerPanel(true);

            return res;
        }

        bool SetCurrentInternal(int index)
        {
            // The accepted range is 1..RulesLength; for example, with two additional sets, index 3
            // maps to allAdditionalRules[1].
            bool res = (index > 0 && index <= RulesLength);

            if (res)
            {
                // index 1 is the main rule, and 2+ are additional rules
                rule = index == 1 ? mainRules.rules[0] : allAdditionalRules[index-2].rules[0];
            }
            return res;
        }

        int currentLayersCount = -1;

        void ResizeLayerPanel(bool forceResize)
        {
            int layersCount = rule.groups.Count;
            // Without forceResize, the rebuild is skipped when the group count matches the last
            // build.
            if (!forceResize && currentLayersCount == layersCount)
                return;

            bool mainRule = currentIndex == 1;
            currentLayersCount = layersCount;

            foreach (GameObject go in instanciatedPrefab)
                DestroyImmediate(go);
            instanciatedPrefab.Clear();

            // An n-by-n matrix stored flat at i*n+j; only cells with j <= i are created, so the
            // upper-triangle slots stay null.
            layerGameObjects = new GameObject[layersCount * layersCount];

            for(int i=0; i<layersCount; i++)
            {
                // instanciate [i] label (on the left)
                GameObject nameGO = Instantiate(layerNamePrefab);
                nameGO.transform.SetParent(layerPanel.transform, false);
                nameGO.transform.localPosition = new Vector3(-360, 165 - hspan * i, 0);
                nameGO.GetComponent<Text>().text = rule.groups[i].name;
                LayerPairForwarder lh1 = nameGO.GetComponent<LayerPairForwarder>();
                lh1.popup = this;
                lh1.layerI = i;
                instanciatedPrefab.Add(nameGO);

                // instanciate [i] label (on the top)
                GameObject nameGO2 = Instantiate(layerNamePrefab);
                nameGO2.transform.SetParent(layerPanel.transform, false);
                // Group i's top label sits at column n-1-i, which puts group 0 rightmost; the cell
                // x formula below uses the same column.
                nameGO2.transform.localPosition = new Vector3(-220 + (layersCount - 1 - i) * wspan, 255, 0);
                nameGO2.transform.localRotation = Quaternion.Euler(0, 0, 60);
                Text nameText = nameGO2.GetComponent<Text>();
                nameText.text = rule.groups[i].name;
                nameText.alignment = TextAnchor.MiddleLeft;
                // Top labels hide their button, so only the left-hand labels can forward
                // OnTiltTargetsFromLayer.
                nameGO2.GetComponentInChildren<Button>().gameObject.SetActive(false);
                instanciatedPrefab.Add(nameGO2);

                // j <= i visits each unordered pair once, including the diagonal, so n groups give
                // n(n+1)/2 cells; for example, 4 groups give 10.
                for (int j = 0; j <= i; j++)
                {
                    // instantiate layer UI for interaction mode
                    GameObject checkboxGO = Instantiate(layerCheckboxPrefab);
                    checkboxGO.transform.SetParent(layerPanel.transform, false);
                    checkboxGO.transform.localPosition = new Vector3(-210 + (layersCount - 1 - i) * wspan, 115 + j * -hspan, 0);
                    LayerPairForwarder lh2 = checkboxGO.GetComponent<LayerPairForwarder>();
                    lh2.popup = this;
                    lh2.layerI = i;
                    lh2.layerJ = j;

                    if (mainRule && i == playerLayerId && j == playerLayerId)
                    {
                        checkboxGO.transform.Find("TypeToggle").GetComponent<Toggle>().interactable = false;
                        checkboxGO.transform.Find("MonitoringToggle").GetComponent<Toggle>().interactable = false;
                    }

                    layerGameObjects[i * layersCount + j] = checkboxGO;
                    instanciatedPrefab.Add(checkboxGO);
                }
            }

            // only the first one
            if (layersCount > 0)
            {
                // layerGameObjects[0] is the i=0, j=0 cell and exists whenever there is at least
                // one group; these blocks also set the highlighted color, unlike the blocks in
                // LayerPairForwarder.
                Toggle typeToggle = layerGameObjects[0].transform.Find("TypeToggle").GetComponent<Toggle>();

                colorBlockCollision = typeToggle.colors;
                colorBlockCollision.normalColor = Color.red;
                colorBlockCollision.highlightedColor = Color.red;
                colorBlockInterference = typeToggle.colors;
                colorBlockInterference.normalColor = Color.yellow;
                colorBlockInterference.highlightedColor = Color.yellow;
                colorBlockNone = typeToggle.colors;
                colorBlockNone.normalColor = Color.white;
                colorBlockNone.highlightedColor = Color.white;
            }
        }

        void RefreshPanels()
        {
            // The header reads INTERFERENCE only when the scene's engine is the PQP solver.
            if (scene.engine != xde_types.core.collision_solver.collision_solver_PQP)
                interferenceText.text = "(interference disabled for this engine)";
            else
                interferenceText.text = "INTERFERENCE";

            ruleName.text = "Rules n°" + currentIndex.ToString() + " / " + RulesLength.ToString();
            refreshing = true;

            // Refresh layers

            for (int i = 0; i < currentLayersCount; i++)
                for (int j = 0; j <= i; j++)
                {
                    int index = i * currentLayersCount + j;
                    GameObject layerEntry = layerGameObjects[index];

                    xde_types.core.collision_mode interactionMode;
                    // The main set's modes are read through its own GetMode; additional sets are
                    // read per pair from the shown rule's info.
                    if (currentIndex == 1)
                        interactionMode = mainRules.GetMode(i, j);
                    else
                        interactionMode = rule.GetInfo(i, j).mode;

                    Toggle t = layerEntry.transform.Find("TypeToggle").GetComponent<Toggle>();
                    t.isOn = interactionMode != xde_types.core.collision_mode.interaction_mode_none;
                    if (t.isOn)
                        t.colors = (interactionMode == xde_types.core.collision_mode.interaction_mode_collide ? colorBlockCollision : colorBlockInterference);
                    else
                        t.colors = colorBlockNone;

                    // Every cell's monitoring toggle is hidden on each refresh.
                    layerEntry.transform.Find("MonitoringToggle").gameObject.SetActive(false);
                }
                // Runs once, after both loops have finished.
                refreshing = false;
        }

        void RefreshContactsArrow()
        {
            showContactsToggle.isOn = physicsSettings.ShowContacts;
            // Written with the invariant culture so that OnSetArrowScale, which parses with the
            // same culture, reads the value back.
            arrowSizeValue.text = physicsSettings.ContactArrowSize.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        public void OnCheckLayerInteraction(int layerI, int layerJ, xde_types.core.collision_mode mode)
        {
            if (refreshing)
                return;

            if (currentIndex == 1)
            {
                mainRules.SetInteractionMode(layerI, layerJ, mode);
            }
            else if (currentIndex > 1)
            {
                // The additional rule set is removed from the rule set before its pair mode
                // changes and integrated again afterwards; an index of 0 matches neither branch.
                allAdditionalRules[currentIndex - 2].RemoveFromRuleSet();
                rule.GetInfo(layerI, layerJ).mode = mode;
                allAdditionalRules[currentIndex - 2].IntegrateToRuleSet();
            }
 
        }

        public void OnCheckMonitoring(int layerI, int layerJ, bool check)
        {
            if (refreshing)
                return;
        }

        public void OnShowContacts()
        {
            physicsSettings.ShowContacts = showContactsToggle.isOn;
        }

        private NumberStyles numberStyle = NumberStyles.Number;
        private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        public void OnSetArrowScale()
        {
            float arrowsize;
            // NumberStyles.Number accepts a sign, thousands separators and a decimal point; text
            // that cannot be parsed leaves the size unchanged.
            if (float.TryParse(arrowSizeValue.text, numberStyle, cultureInfo, out arrowsize))
                physicsSettings.ContactArrowSize = arrowsize;
        }
		
        public void OnTiltTargetsFromLayer(int layerId)
        {
            TiltTargetsFromLayer(layerId);
        }

        public void TiltTargetsFromLayer(int layerId)
        {
            // Ids outside the shown rule's groups return without doing anything; for example, with
            // 3 groups only 0..2 are accepted.
            if (layerId < 0 || layerId >= rule.groups.Count)
            {
                return;
            }

            XdeRigidBody[] rigids = FindObjectsOfType<XdeRigidBody>();

            for (int i = 0; i < rigids.Length; i++)
            {
                // Every XdeRigidBody in the scene whose collision groups contain this group of the
                // shown rule is passed to TiltTarget.
                if (rigids[i].collisionGroups.Contains(rule.groups[layerId]))
                    objectManager.TiltTarget(rigids[i].transform);
            }
        }
    }
}
