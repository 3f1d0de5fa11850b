/*
 * Lets the user edit assembly scenarios: choose a scenario and one of its series, page through
 * that series' steps and through the scene steps no scenario uses, move steps between the two
 * lists, create special steps and set scenario options. Most edits call ScenarioManager and then
 * RefreshScenarioPanel, which rebuilds the widgets from the managers. The index fields scenarioId,
 * serieId, assemblyInitStep and unusedInitStep persist between refreshes and are clamped there
 * when lists shrink. Row callbacks receive a row index from 0 to 4 and add the window offset to
 * find the step in the lists cached by the last refresh.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Globalization;

using RalmeTor.Assembly;

#pragma warning disable IDE0090 // Demander un "new" simplifié

namespace RalmeTor.Studio.UI {
    /// <summary>
    /// The widgets are found by name in Awake, so the child hierarchy must keep the names used
    /// there.
    /// </summary>
    public class AssemblyPreparationPopup : Popup {

        private ObjectManager objectManager;
        private ScenarioManager scenarioManager;
        /// <summary>
        /// Set by RefreshScenario. It is null when scenarioId points one past the last relevant
        /// scenario. The callbacks pass it to the managers as it is.
        /// </summary>
        private XdeAsbScenario scenario = null;
        /// <summary>
        /// The series of the current scenario, as GetScenarioSeries returned them at the last
        /// refresh. serieId indexes this list.
        /// </summary>
        private List<List<XdeAsbStep>> scenarioSeries = new List<List<XdeAsbStep>>();
        /// <summary>
        /// The steps of the selected series, or a new empty list when serieId equals the series
        /// count. OnRemoveAssemblyStep and OnTiltAssemblyStep index it with assemblyInitStep plus
        /// the row.
        /// </summary>
        private List<XdeAsbStep> scenarioSerie = new List<XdeAsbStep>();
        /// <summary>
        /// Scene steps that no scenario uses, cached at the last refresh. The add, insert, delete
        /// and tilt callbacks index this list with unusedInitStep plus the row.
        /// </summary>
        private List<XdeAsbStep> unusedSceneSteps = new List<XdeAsbStep>();
        private int assemblyInitStep = 0;   // Step affiché en premier
        /// <summary>
        /// Index of the unused step shown in the first row of the available steps panel.
        /// </summary>
        private int unusedInitStep = 0;

        // Pour les paramètres de tempo
        private NumberStyles numberStyle = 
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands
            | NumberStyles.Number;
        /// <summary>
        /// Parsing uses the invariant culture, so '.' is the decimal separator and ',' the
        /// thousands separator whatever the system locale.
        /// </summary>
        private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        // Nb de steps affichés sur l'interface
        private int numSteps = 5;

        // Panel scenario
        private GameObject scenarioPanel;
        private GameObject scenarioNonePanel;
        private GameObject scenarioValidPanel;

        // Panel AvailableSteps
        private GameObject availableStepsPanel;

        // Panel SpecialSteps
        private GameObject specialStepsPanel;
        private GameObject specialStepsTempoPanel;
        private GameObject specialStepsScenarioPanel;

        // Panel Elements du scenario (assemblages)
        private List<GameObject> assemblySteps = new List<GameObject>();
        private List<GameObject> unusedSteps = new List<GameObject>();

        // Panel scenario
        //  Identifiant du scenario
        private Text scenarioIdTxt;
        /// <summary>
        /// Zero-based index into the relevant scenarios, shown one-based. It may equal their count,
        /// which selects no scenario and shows the ScenarioNone panel.
        /// </summary>
        private int scenarioId = 0;
        private Text scenarioCountTxt;
        private InputField scenarioName;
        //  Options
        private Toggle scenarioLoopToggle;
        private Toggle scenarioActivateAtStartToggle;
        private Toggle scenarioShowTaskListToggle;
        private Toggle scenarioShowAssistanceToggle;

        // Panel TitleSerie
        //      Tout le panel titre
        private GameObject serieTitlePanel;
        //      Identifiant de la série
        private GameObject serieTitleValidPanel;
        private GameObject serieTitleNewPanel;
        private Text serieIdTxt;
        /// <summary>
        /// Zero-based series index. It may equal the series count, which shows the SerieTitleNew
        /// panel and an empty step list.
        /// </summary>
        private int serieId = 0;
        private Text serieCountTxt;

        // Panel SpecialSteps
        private Dropdown specialStepsDropdown;
        private InputField specialStepsTempoValue;
        private InputField specialStepsScenarioIdValue;

        // Panel Elements du scenario (assemblages)
        private List<Text> assemblyStepsIds = new List<Text>();
        private List<Text> assemblyStepsNames = new List<Text>();
        private List<Text> unusedStepsIds = new List<Text>();
        private List<Text> unusedStepsNames = new List<Text>();

        //-----------------------------------------------------------
        // MonoBehaviour methods
        //-----------------------------------------------------------

        void Awake() {
            
            // Unity runs Awake before OnEnable, and OnEnable uses objectManager and these widgets
            // straight away.
            objectManager = GameObject.FindObjectOfType<ObjectManager>();
            scenarioManager = GameObject.FindObjectOfType<ScenarioManager>();

            scenarioPanel = transform.Find("Scenario").gameObject;
            scenarioNonePanel = scenarioPanel.transform.Find("ScenarioNone").gameObject;
            scenarioValidPanel = scenarioPanel.transform.Find("ScenarioValid").gameObject;
            availableStepsPanel = transform.Find("AvailableSteps").gameObject;
            specialStepsPanel = transform.Find("SpecialSteps").gameObject;
            specialStepsTempoPanel = specialStepsPanel.transform.Find("Tempo").gameObject;
            specialStepsScenarioPanel = specialStepsPanel.transform.Find("Scenario").gameObject;

            // Récup des widgets panel scenario
            scenarioIdTxt = scenarioPanel.transform.Find("ScenarioId").GetComponent<Text>();
            scenarioCountTxt = scenarioValidPanel.transform.Find("ScenarioCount").GetComponent<Text>();
            scenarioName = scenarioValidPanel.transform.Find("ScenarioName").GetComponentInChildren<InputField>();
            scenarioLoopToggle = scenarioValidPanel.transform.Find("ScenarioLoop").GetComponent<Toggle>();
            scenarioActivateAtStartToggle = scenarioValidPanel.transform.Find("ScenarioActivateAtStart").GetComponent<Toggle>();
            scenarioShowTaskListToggle = scenarioValidPanel.transform.Find("ScenarioTaskList").GetComponent<Toggle>();
            scenarioShowAssistanceToggle = scenarioValidPanel.transform.Find("ScenarioAssistance").GetComponent<Toggle>();

            // Récup des widgets de titre de série
            serieTitlePanel = scenarioValidPanel.transform.Find("SerieTitle").gameObject;
            serieTitleValidPanel = serieTitlePanel.transform.Find("SerieTitleValid").gameObject;
            serieTitleNewPanel = serieTitlePanel.transform.Find("SerieTitleNew").gameObject;
            serieIdTxt = serieTitlePanel.transform.Find("SerieId").GetComponent<Text>();
            serieCountTxt = serieTitleValidPanel.transform.Find("SerieCount").GetComponent<Text>();

            // Récup des widgets assemblage et non utilisés
            //  On récupère les objets dans la bonne dimension (5 de chaque = numSteps)
            for (int i = 0; i<numSteps; ++i) { 
                assemblySteps.Add(scenarioValidPanel.transform.Find("ScenarioStep" + (i+1).ToString()).gameObject);
                assemblyStepsIds.Add(assemblySteps[i].transform.Find("Id").GetComponent<Text>());
                assemblyStepsNames.Add(assemblySteps[i].transform.Find("Name").GetComponentInChildren<Text>());
                unusedSteps.Add(availableStepsPanel.transform.Find("UnusedStep" + (i+1).ToString()).gameObject);
                unusedStepsIds.Add(unusedSteps[i].transform.Find("Id").GetComponent<Text>());
                unusedStepsNames.Add(unusedSteps[i].transform.Find("Name").GetComponentInChildren<Text>());
            }
            
            // Récup des widgets steps spécialisés
            specialStepsDropdown = specialStepsPanel.transform.Find("SpecialStepsDropdown").GetComponent<Dropdown>();
            specialStepsTempoValue = specialStepsTempoPanel.transform.Find("InputField").GetComponent<InputField>();
            specialStepsScenarioIdValue = specialStepsScenarioPanel.transform.Find("InputField").GetComponent<InputField>();
        }

        /// <summary>
        /// The handlers are subscribed before the first refresh. Duplicating or deleting targets
        /// elsewhere then updates the unused list while the popup is open. OnDisable removes the
        /// same three handlers, so a hidden popup is not refreshed.
        /// </summary>
        private void OnEnable() {

            // Les callbacks pour les actions qui changent les steps unused (pas l'usage normal du panel)
            objectManager.TargetDuplicated += RefreshScenarioPanel;
            objectManager.TargetDeleted += RefreshScenarioPanel;
            objectManager.AllTargetDeleted += RefreshScenarioPanel;
            RefreshScenarioPanel();
        }

        private void OnDisable() {
            // Les callbacks pour les actions qui changent les steps unused (pas l'usage normal du panel)
            objectManager.TargetDuplicated -= RefreshScenarioPanel;
            objectManager.TargetDeleted -= RefreshScenarioPanel;
            objectManager.AllTargetDeleted -= RefreshScenarioPanel;
        }

        // ----------------------------------------------------------
        // UI Functions
        // ----------------------------------------------------------

        private void RefreshScenarioPanel() {
            // RefreshScenario must run before RefreshAssemblySteps, because RefreshAssemblySteps
            // reads the scenario field that RefreshScenario sets.
            RefreshScenario();
            RefreshAssemblySteps();
            RefreshAvailableSteps();
            RefreshSpecialStepsParameters();
        }

        private void RefreshScenario() {

            // Mise à jour des widget du scenario
            List<XdeAsbScenario> relevantScenarios = scenarioManager.GetRelevantScenarios();
            int count = relevantScenarios.Count;
            // The index is clamped to count, not count-1. With 3 scenarios and scenarioId 5 it
            // becomes 3: the scenario is null, the label reads 4 and the none panel shows. With no
            // scenarios it becomes 0 and the label reads 1.
            scenarioId = Mathf.Min(scenarioId, count);
            XdeAsbScenario scenario = scenarioId < count ? relevantScenarios[scenarioId] : null;
            this.scenario = scenario;
            scenarioIdTxt.text = (scenarioId + 1).ToString();
            scenarioCountTxt.text = count.ToString();
            scenarioName.text = ScenarioManager.GetAssemblyScenarioName(scenario);
            scenarioValidPanel.SetActive(scenario != null);
            scenarioNonePanel.SetActive(scenario == null);
            scenarioLoopToggle.isOn = ScenarioManager.GetAssemblyScenarioLoop(scenario);
            scenarioActivateAtStartToggle.isOn=ScenarioManager.GetAssemblyScenarioActivateAtStart(scenario);

            // Options générales
            scenarioShowAssistanceToggle.isOn = ScenarioManager.GetShowScenarioAssistance(scenario);

            // Liste des tache
            scenarioShowTaskListToggle.isOn = ScenarioManager.GetScenarioTaskListEnable(scenario);


        }

        private void RefreshAssemblySteps() {

            // Mise à jour des widget de série courante
            XdeAsbScenario scenario = this.scenario;
            scenarioSeries = ScenarioManager.GetScenarioSeries(scenario);
            int count = scenarioSeries.Count;
            // The index is clamped the same way. With 2 series and serieId 4 it becomes 2, which
            // is the empty slot with the new title panel.
            serieId = Mathf.Min(serieId, count);
            scenarioSerie = serieId<count ? scenarioSeries[serieId] : new List<XdeAsbStep>();
            serieTitleValidPanel.SetActive(serieId<count);
            serieTitleNewPanel.SetActive(serieId==count);
            serieIdTxt.text = (serieId + 1).ToString();
            serieCountTxt.text = count.ToString();

            // Raz de l'affichage sur la dernière série qui contient assez de step
            if (assemblyInitStep >= scenarioSerie.Count) {
                assemblyInitStep = System.Math.Max(0, scenarioSerie.Count - 1);
            }

            // Affichage des assemblage utilisés
            for (int i=0 ; i< numSteps ; i++) {
                if (assemblyInitStep+i < scenarioSerie.Count) {
                    assemblySteps[i].SetActive(true);
                    assemblyStepsIds[i].text = (assemblyInitStep+i+1).ToString() + ". ";
                    assemblyStepsNames[i].text = scenarioSerie[assemblyInitStep + i].name;
                }
                else {
                    assemblySteps[i].SetActive(false);
                }
            }
        }

        private void RefreshAvailableSteps() {

            // Liste des steps de la scène qui ne servent pas dans le scénario
            unusedSceneSteps = scenarioManager.GetSceneUnusedSteps();

            // Raz de l'affichage sur la dernière liste qui contient assez de step
            if (unusedInitStep >= unusedSceneSteps.Count) {
                unusedInitStep = System.Math.Max(0, unusedSceneSteps.Count - 1);
            }

            // Affichage des assemblage non utilisés
            for (int i = 0 ; i < numSteps ; i++) {
                if (unusedInitStep+i < unusedSceneSteps.Count) {
                    unusedSteps[i].SetActive(true);
                    unusedStepsIds[i].text = (unusedInitStep+i+1).ToString() + ". ";
                    unusedStepsNames[i].text = unusedSceneSteps[unusedInitStep+i].name;
                }
                else {
                    unusedSteps[i].SetActive(false);
                }
            }
        }

        /// <summary>
        /// Question, error and reset assembly steps show the scenario id input. Movie steps show
        /// neither input. Entry 0 and any other value show the tempo input. These numbers must
        /// follow the dropdown's option order and the switch in OnCreateSpecialStep.
        /// </summary>
        private void RefreshSpecialStepsParameters() {
            switch (specialStepsDropdown.value) {
            case 1: // STEP_QUESTION
            case 2: // STEP_ERROR
            case 4: // STEP_RESET_ASSEMBLY
                specialStepsTempoPanel.SetActive(false);
                specialStepsScenarioPanel.SetActive(true);
                break;
            case 3: // STEP_MOVIE
                specialStepsTempoPanel.SetActive(false);
                specialStepsScenarioPanel.SetActive(false);
                break;
            case 0:
            default:
                specialStepsTempoPanel.SetActive(true);
                specialStepsScenarioPanel.SetActive(false);
                break;
            }
        }


        //----------------------------------------------
        // Les callbacks scenario
        //----------------------------------------------

        // Déplacer un step non utilisé dans le scénario
        public void OnAddAssemblyStep(int stepId) {
            // The step comes from the cached unused list at the window offset plus the row. This
            // call passes false and OnInsertAssemblyStep passes true. Both use the current
            // serieId, which may equal the series count.
            ScenarioManager.AddAssemblyStep(scenario, serieId,
                unusedSceneSteps[unusedInitStep + stepId], false);
            RefreshScenarioPanel();
        }
        
        // Insérer un step non utilisé dans le scénario
        public void OnInsertAssemblyStep(int stepId) {
            ScenarioManager.AddAssemblyStep(scenario, serieId,
                unusedSceneSteps[unusedInitStep + stepId], true);
            RefreshScenarioPanel();
        }
        
        // Déplacer un step du scénario dans les non utilisés
        public void OnRemoveAssemblyStep(int stepId) {
            // The step is picked from the current series by the window offset plus the row.
            ScenarioManager.RemoveAssemblyStep(scenarioSerie[assemblyInitStep+stepId]);
            RefreshScenarioPanel();
        }

        // Supprimer un step non utilisé
        public void OnDeleteAssemblyStep(int stepId) {
            ScenarioManager.DeleteAssemblyStep(unusedSceneSteps[unusedInitStep + stepId]);
            RefreshScenarioPanel();
        }

        // Titrer un step assemblage
        public void OnTiltAssemblyStep(int stepId) {
            // The tilt callbacks leave the panel unrefreshed.
            objectManager.TiltAssemblyStep(scenarioSerie[assemblyInitStep + stepId]);
        }

        // Titrer un step des non utilisé
        public void OnTiltAssemblyUnusedStep(int stepId) {
            objectManager.TiltAssemblyStep(unusedSceneSteps[unusedInitStep+stepId]);        // Titrer un step non utilisé
        }

        // Descendre dans la liste des assemblages
        public void OnScrollDownAssemblySteps() {
            // Scrolls only while a step remains below the last row. With 7 steps the start can
            // reach 2, since 2 + 5 is not below 7.
            if (assemblyInitStep + numSteps < scenarioSerie.Count) {
                assemblyInitStep += 1;
                RefreshScenarioPanel();
            }
        }

        // Monter dans la liste des assemblages
        public void OnScrollUpAssemblySteps() {
            if (assemblyInitStep > 0) {
                assemblyInitStep -= 1;
                RefreshScenarioPanel();
            }
        }

        // Descendre dans la liste des non utilisés
        public void OnScrollDownUnusedSteps() {
            if (unusedInitStep + numSteps < unusedSceneSteps.Count) {
                unusedInitStep += 1;
                RefreshScenarioPanel();
            }
        }

        // Monter dans la liste des non utilisés
        public void OnScrollUpUnusedSteps() {
            if (unusedInitStep > 0) {
                unusedInitStep -= 1;
                RefreshScenarioPanel();
            }
        }

        // Scroll sur l'identifiant de la série courante 
        public void OnScrollSerieIdUp() {
            // serieId may reach the series count, which is the empty slot shown with the
            // new-series title.
            if (serieId + 1 <= scenarioSeries.Count) {
                serieId += 1;
                serieIdTxt.text = (serieId + 1).ToString();
                RefreshScenarioPanel();
            }
        }

        // Scroll sur l'identifiant de la série courante Id-1
        public void OnScrollSerieIdDown() {
            if (serieId > 0) {
                serieId -= 1;
                serieIdTxt.text = (serieId + 1).ToString();
                RefreshScenarioPanel();
            }
        }

        // Supprimer une série
        public void OnRemoveSerie() {
            ScenarioManager.RemoveAssemblySerie(scenario, serieId);
            RefreshScenarioPanel();
        }

        // Création d'un nouveau scénario
        public void OnAddScenario() {
            // When sceneObjects is null, the null-conditional passes a null transform.
            ScenarioManager.AddAssemblyScenario(objectManager.sceneObjects?.transform);
            RefreshScenarioPanel();
        }

        // Suppression d'un scénario
        public void OnRemoveScenario() {
            // scenarioId is left unchanged; the refresh clamps it if the list shrank.
            ScenarioManager.RemoveAssemblyScenario(scenario);
            RefreshScenarioPanel();
        }

        // Renommer un scénario
        public void OnRenameScenario() {
            // Saves the typed text as the name; the refresh then reloads the name shown from the
            // scenario.
            ScenarioManager.SetAssemblyScenarioName(scenario, scenarioName.text);
            RefreshScenarioPanel();
        }

        // Titrer un scénario
        public void OnTiltScenario() {
            objectManager.TiltAssemblyScenario(scenario);
        }

        // Scroll sur l'identifiant du scénario courant
        public void OnScrollScenarioIdUp() {
            List<XdeAsbScenario> relevantScenarios = scenarioManager.GetRelevantScenarios();
            // As with series, scenarioId may reach the count, which selects no scenario.
            if (scenarioId + 1 <= relevantScenarios.Count) {
                scenarioId += 1;
                scenarioIdTxt.text = (scenarioId + 1).ToString();
                RefreshScenarioPanel();
            }
        }

        // Scroll sur l'identifiant du scénario courant Id-1
        public void OnScrollScenarioIdDown() {
            if (scenarioId > 0) {
                scenarioId -= 1;
                scenarioIdTxt.text = (scenarioId + 1).ToString();
                RefreshScenarioPanel();
            }
        }

        public void OnTiltAssemblyScenario() {
            objectManager.TiltAssemblyScenario(scenario);
        }
        
        public void OnLoopAssemblyScenarioLoop() {
            // The toggle handlers write the toggle state without refreshing the panel.
            ScenarioManager.SetAssemblyScenarioLoop(scenario, scenarioLoopToggle.isOn);
        }
        
        public void OnAssemblyScenarioActivateAtStart() {
            ScenarioManager.SetAssemblyScenarioActivateAtStart(scenario,
                scenarioActivateAtStartToggle.isOn);
        }


        //----------------------------------------------
        // Les callbacks pour les steps spécialisés
        //----------------------------------------------

        public void OnRefreshSpecialStepsParameters() {
            RefreshSpecialStepsParameters();
        }

        // Créer un step composé
        public void OnCreateSpecialStep() {

            // On recherche si on rattache le scenario spécialisé à un scémario
            XdeAsbScenario targetScenario = null;
            // The scenario id field is parsed for every step kind, tempo included, and is read as
            // one-based: 2 selects relevantScenarios[1]. Zero, a value past the count or
            // unparsable text leaves the target null. The out variable shadows the scenarioId
            // field, which stays unchanged.
            if (int.TryParse(
                specialStepsScenarioIdValue.text,
                numberStyle, cultureInfo, out int scenarioId)) {
                List<XdeAsbScenario> relevantScenarios = scenarioManager.GetRelevantScenarios();
                targetScenario = (scenarioId - 1 >= 0 && scenarioId - 1 < relevantScenarios.Count) ?
                    relevantScenarios[scenarioId - 1] : null;
            }

            // On crée le step spécialisé
            switch (specialStepsDropdown.value) {
            case 1:
                scenarioManager.CreateManagementStep(XdeAsbActionStep.XdeAsbActionType.STEP_QUESTION, targetScenario);
                break;
            case 2:
                scenarioManager.CreateManagementStep(XdeAsbActionStep.XdeAsbActionType.STEP_ERROR, targetScenario);
                break;
            case 3:
                scenarioManager.CreateManagementStep(XdeAsbActionStep.XdeAsbActionType.STEP_MOVIE, targetScenario);
                break;
            case 4:
                scenarioManager.CreateManagementStep(XdeAsbActionStep.XdeAsbActionType.STEP_RESET_ASSEMBLY, targetScenario);
                break;
            case 0:
            default:
                // With the invariant culture, "2.5" parses as 2.5 whatever the locale. Unparsable
                // text creates no tempo, but the panel still refreshes.
                if (float.TryParse(
                    specialStepsTempoValue.text,
                    numberStyle, cultureInfo, out float value)) {
                    scenarioManager.CreateTempo(value);
                }
                break;
            }

            RefreshScenarioPanel();
        }

        //------------
        // OPTIONS

        public void OnAssemblyShowAssistance(bool show) {
            scenarioManager.ShowScenarioAssistance(scenario, show);
        }

        public void OnAssemblyShowTaskList(bool show) {
            // Acts when hiding, or when showing a task list that is not yet enabled. Ticking an
            // option that is already on therefore neither reselects nor recenters.
            if (show==false || !ScenarioManager.GetScenarioTaskListEnable(scenario)) {
                scenarioManager.ShowTaskList(scenario, show);
                if (show) {
                    // A null scenario, or one without XdeAsbTaskList, gives a null referential
                    // through the null-conditional operators. The camera recenter is skipped if no
                    // MouseManager is found.
                    XdeAsbTaskList taskList = scenario?.GetComponent<XdeAsbTaskList>();
                    Transform referential = taskList?.referential;
                    objectManager.SelectTarget(referential);
                    FindObjectOfType<MouseManager>()?.RecenterCamera();
                }
            }
        }
    }
}
#pragma warning restore IDE0090 // Demander un "new" simplifié
