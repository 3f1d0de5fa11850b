/*
 * Drives an export panel with three views (idle, operating and finished) from a scene exporter
 * found in the scene. Awake caches the views in a list whose order must follow the State enum,
 * because SetState activates the entry at the state's index. The exporter's start and end events
 * switch views and freeze or release the menu, while Update polls progress every frame during an
 * export. User callbacks browse for the target file, take the tracking model from the object
 * manager's current target, pick a colour, and start or abort the export. With no exporter, setup,
 * event wiring and most callbacks are skipped.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Import;

namespace RalmeTor.Studio.UI
{

  public class DiotaExporterPopup : Popup
  {

    /// <summary>
    /// Indexed by State: 0 is idle, 1 is operating and 2 is finished, filled in that order by
    /// Awake.
    /// </summary>
    private List<GameObject> exporterStates = new List<GameObject>();
    private enum State
    {
      IDLE, OPERATING, FINISHED
    }
    private ObjectManager objectManager;
    private DiotaExporter exporter;

    private Text exportingMessage;
    private Text exportingMessageFinished;
    private RectTransform exportingProgressBar;

    private Text warningMessage;

    private Text trackingModelName;
    private Text fileName;

    private GameObject trackingModelPanel;
    private GameObject cardJobsColorPanel;
    private GameObject exportButton;

    private Image cardJobsColor;

    /// <summary>
    /// Widgets are resolved only when an exporter exists; otherwise these fields stay null. The
    /// tracking and colour panels start hidden until RefreshFileName sees a file with the
    /// exporter's extension.
    /// </summary>
    void Awake()
    {
      this.objectManager = FindObjectOfType<ObjectManager>();
      this.exporter = FindObjectOfType<DiotaExporter>();
      if (this.exporter)
      {
        this.exporterStates.Add(this.transform.Find("ExporterIdle").gameObject);
        this.exporterStates.Add(this.transform.Find("ExporterOperating").gameObject);
        this.exporterStates.Add(this.transform.Find("ExporterFinished").gameObject);

        var fileNamePanel = this.exporterStates[0].transform.Find("FileNamePanel").gameObject;
        this.fileName = fileNamePanel.transform.Find("FileName").GetComponentInChildren<Text>();

        this.trackingModelPanel = this.exporterStates[0].transform.Find("TrackingModelPanel").gameObject;
        this.trackingModelName = this.trackingModelPanel.transform.Find("TrackingModelName").GetComponentInChildren<Text>();

        this.exportButton = this.exporterStates[0].transform.Find("ExportButton").gameObject;

        this.cardJobsColorPanel = this.exporterStates[0].transform.Find("CardJobsColorPanel").gameObject;
        this.cardJobsColor = this.cardJobsColorPanel.transform.Find("CardJobsColor").GetComponent<Image>();

        this.exportingMessage = this.exporterStates[1].transform.Find("ExportingMessage").GetComponent<Text>();
        this.exportingProgressBar = this.exporterStates[1].transform.Find("ExportingProgressBar").GetComponent<RectTransform>();

        this.exportingMessageFinished = this.exporterStates[2].transform.Find("ExportingMessage").GetComponent<Text>();

        this.warningMessage = this.transform.Find("WarningMessage").GetComponent<Text>();

        this.trackingModelPanel.SetActive(false);
        this.cardJobsColorPanel.SetActive(false);
      }
    }

    /// <summary>
    /// Opens in the view that matches whether an export is already running, so reopening during an
    /// export shows progress instead of the idle form.
    /// </summary>
    void OnEnable()
    {
      if (this.exporter)
      {
        this.exporter.ExportationStarted += OperationStarted;
        this.exporter.ExportationEnded += ExportingEnded;
        if (!this.exporter.IsExporting)
        {
          SetState(State.IDLE);
        }
        else
        {
          SetState(State.OPERATING);
        }
        RefreshFileName();
      }

    }

    void OnDisable()
    {
      if (this.exporter)
      {
        this.exporter.ExportationStarted -= OperationStarted;
        this.exporter.ExportationEnded -= ExportingEnded;
      }

    }


    void Update()
    {

      RefreshLoader();

    }

    /// <summary>
    /// Shows exactly one view, the list entry whose index equals the enum value, and hides the
    /// rest.
    /// </summary>
    private void SetState(State state)
    {
      for (int i = 0; i < this.exporterStates.Count; i++)
      {
        if (i == (int)state)
        {
          this.exporterStates[i].SetActive(true);
        }
        else
        {
          this.exporterStates[i].SetActive(false);
        }
      }
    }


    private void OperationStarted()
    {
      SetState(State.OPERATING);
      FreezeMenu(true);
    }

    private void ExportingEnded()
    {
      SetState(State.FINISHED);
      // The int cast truncates ExportTiming, so 12.9 reads as 12 seconds; only the file name part
      // of the path is shown.
      SetLoadingMessageFinished("Exporting complete ! (in " + ((int)this.exporter.ExportTiming).ToString() + " seconds)\n" + Path.GetFileName(this.exporter.filePath));
      FreezeMenu(false);
    }

    /// <summary>
    /// Polled every frame from Update. Outside an export it leaves the last message and bar as they
    /// were.
    /// </summary>
    private void RefreshLoader()
    {
      if (this.exporter && this.exporter.IsExporting)
      {
        SetLoadingMessage("Exporting Scene . . .\n" + Path.GetFileName(this.exporter.filePath)+"\n\n");
        SetProgressBar(this.exporter.ExportingProgress);
      }
    }

    /// <summary>
    /// Chooses which parts of the idle form show based on the chosen path. An empty path hides the
    /// export button. A path whose extension exactly matches the exporter's extension
    /// (case-sensitive, with the dot) reveals the tracking-model and colour panels and allows
    /// export only once a tracking model is set. Any other extension hides those two panels.
    /// </summary>
    private void RefreshFileName()
    {
      if (this.exporter && !this.exporter.filePath.Equals(""))
      {
        SetFileName(Path.GetFileNameWithoutExtension(this.exporter.filePath));
        if (Path.GetExtension(this.exporter.filePath)== this.exporter.FileExtension)
        {
          trackingModelPanel.SetActive(true);
          cardJobsColorPanel.SetActive(true);
          cardJobsColor.color = this.exporter.color;

          exportButton.SetActive(false);
          var trackingModel = this.exporter.trackingModel;
          if(trackingModel != null)
          {
            this.trackingModelName.text = trackingModel.name;
            exportButton.SetActive(true);
          }
          else
          {
            exportButton.SetActive(false);
          }


        }
        else
        {
          trackingModelPanel.SetActive(false);
          cardJobsColorPanel.SetActive(false);

          if(File.Exists(this.exporter.filePath))
          {
            exportButton.SetActive(true);
          }
          else
          {
            exportButton.SetActive(false);
          }
          exportButton.SetActive(true);
        }
      }
      else
      {
        exportButton.SetActive(false);
      }
    }

    private void SetFileName(string name)
    {
      this.fileName.text = name;
    }

    private void SetLoadingMessage(string message)
    {
      this.exportingMessage.text = message;
    }

    private void SetLoadingMessageFinished(string message)
    {
      this.exportingMessageFinished.text = message;
    }

    /// <summary>
    /// Progress drives the bar's horizontal scale, so it is a fraction: 0.4 shrinks the bar to 40%
    /// of its width about its pivot.
    /// </summary>
    private void SetProgressBar(float progress)
    {
      var pbT=this.exportingProgressBar.localScale;
      pbT.x = progress;
      this.exportingProgressBar.localScale=pbT;
    }

    /// <summary>
    /// Shows the warning and blanks it after two seconds, using one timer per call.
    /// </summary>
    private void SetWarningMessage(string message)
    {
      this.warningMessage.text = message;
      StartCoroutine(SetWarningMessageInDt(2f, ""));
    }
    IEnumerator SetWarningMessageInDt(float dt, string message)
    {
      yield return new WaitForSeconds(dt);
      this.warningMessage.text = message;
    }

    //Event functions------------------------------------
    public void OnFileBrowse()
    {
      if (this.exporter)
      {
        this.exporter.BrowseSceneFile();
        RefreshFileName();
      }
    }
    /// <summary>
    /// An empty path shows a warning. A path with any other extension returns silently, because
    /// only the exporter's own extension starts ExportSceneObjects.
    /// </summary>
    public void OnFileExport()
    {
      if (this.exporter)
      {
        if (this.exporter.filePath.Length == 0)
        {
          SetWarningMessage("Please specify a valid scene file.");
          return;
        }
        if (Path.GetExtension(this.exporter.filePath).Equals(this.exporter.FileExtension))
        {
          this.exporter.ExportSceneObjects();
        }
      }
    }

    public void OnAbortCurrentOperation()
    {
      this.exporter.StopExportation();
    }

    /// <summary>
    /// Takes the current target as the tracking model. A null target shows "NA", and
    /// RefreshFileName then hides the export button for a matching file.
    /// </summary>
    public void OnChooseDiotaTrackingModel()
    {
      this.exporter.trackingModel = this.objectManager.CurrentTarget;
      RefreshTrackingModel();
      RefreshFileName();
    }

    /// <summary>
    /// Only the swatch is updated here; RefreshFileName later redraws it from the exporter's colour
    /// field.
    /// </summary>
    public void OnChooseJobCardsColor()
    {
      this.cardJobsColor.color = this.exporter.ChooseColor();
    }

    private void RefreshTrackingModel()
    {
      this.trackingModelName.text =this.exporter.trackingModel ? this.exporter.trackingModel.name : "NA";
    }

  }
}
