/*
 * Shows CAD import progress as one of three panels: idle, operating or finished. The panel is
 * chosen from the CADLoader's importing flag on enable, then switched by its ImportStarted and
 * PostImportEnded events. The menu is frozen from import start until post-import end. The finished
 * panel then reports the whole seconds taken and the file name. The idle panel shows the loader's
 * current file name without its extension.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.IO;
using System.Collections;

using RalmeTor.Core;
using RalmeTor.Assembly;

namespace RalmeTor.Studio.UI {

  public class CADLoaderPopup : Popup {

    CADLoader cadLoader;
    
    /// <summary>
    /// SetState indexes these panels by State value, so they are added in enum order: IDLE,
    /// OPERATING, FINISHED.
    /// </summary>
    List<GameObject> loaderStates = new List<GameObject>();

    // Panel LoaderIdle
    InputField fileName;
    Dropdown qualityDropdown;
    InputField scaleFactorInput;
    Toggle leftHandedToggle;
    Toggle zUpToggle;

    // Panel LoaderOperating
    Text loadingMessage;
    RectTransform loadingProgressBar;

    // Panel LoaderFinished
    Text loadingMessageFinished;

    // Panel Footer
    Text warningMessage;

    void Awake() {
      cadLoader = FindObjectOfType<CADLoader>();
      loaderStates.Add(transform.Find("LoaderIdle").gameObject);
      loaderStates.Add(transform.Find("LoaderOperating").gameObject);
      loaderStates.Add(transform.Find("LoaderFinished").gameObject);
      fileName = loaderStates[(int)State.IDLE].transform.Find("FileName").GetComponent<InputField>();
      qualityDropdown = 
        loaderStates[(int)State.IDLE].transform.Find("QualityDropdown").GetComponent<Dropdown>();
      scaleFactorInput = 
        loaderStates[(int)State.IDLE].transform.Find("ScaleFactorInput").GetComponent<InputField>();
      leftHandedToggle = 
        loaderStates[(int)State.IDLE].transform.Find("LeftHandedToggle").GetComponent<Toggle>();
      zUpToggle = 
        loaderStates[(int)State.IDLE].transform.Find("ZUpToggle").GetComponent<Toggle>();
      loadingMessage = 
        loaderStates[(int)State.OPERATING].transform.Find("LoadingMessage").GetComponent<Text>();
      loadingProgressBar =
        loaderStates[(int)State.OPERATING].transform.Find("LoadingProgressBar")
        .GetComponent<RectTransform>();
      loadingMessageFinished = 
        loaderStates[(int)State.FINISHED].transform.Find("LoadingMessage").GetComponent<Text>();
      warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
    }

    /// <summary>
    /// Enabling the popup mid-import shows the operating panel instead of the idle form. The
    /// handlers are removed again in OnDisable.
    /// </summary>
    void OnEnable() {
      cadLoader.ImportStarted += ImportStarted;
      cadLoader.PostImportEnded += ImportEnded;
      if (!cadLoader.IsImporting) {
        SetState(State.IDLE);
      }
      else {
        SetState(State.OPERATING);
      }
      RefreshFileName();
      RefreshQuality();
      RefreshScaleFactor();
      RefreshLeftHanded();
      RefreshZUp();
    }

    void OnDisable() {
      cadLoader.ImportStarted -= ImportStarted;
      cadLoader.PostImportEnded -= ImportEnded;
    }

    void Update() {
      RefreshProgress();
    }

    /// <summary>
    /// Activates only the panel at the state's index and hides every other one.
    /// </summary>
    void SetState(State state) {
      for (int i = 0; i<loaderStates.Count; ++i) {
        if (i == (int)state) {
          loaderStates[i].SetActive(true);
        }
        else {
          loaderStates[i].SetActive(false);
        }
      }
    }

    void RefreshProgress() {
      bool isImporting = cadLoader.IsImporting;
      bool isPostImporting = cadLoader.IsPostImporting;
    }

    void ImportStarted() {
      SetState(State.OPERATING);
      FreezeMenu(true);
    }

    void ImportEnded() {
      SetState(State.FINISHED);
      // The cast truncates the timing, so 12.8 shows as 12 seconds.
      SetLoadingMessageFinished(
        "Loading complete ! (in " + 
        ((int)cadLoader.CadTotalImportTiming).ToString() + 
        " seconds)\n" +
        Path.GetFileName(cadLoader.cadFileName));
      FreezeMenu(false);
    }

    void RefreshFileName() {
      SetFileName(Path.GetFileNameWithoutExtension(cadLoader.cadFileName));
    }

    void SetFileName(string name) {
      fileName.text = name;
    }

    void RefreshQuality() {
    }

    void RefreshScaleFactor() {
    }

    void RefreshLeftHanded() {
    }

    void RefreshZUp() {
    }

    void SetLoadingMessage(string message) {
      loadingMessage.text = message;
    }

    void SetLoadingMessageFinished(string message) {
      loadingMessageFinished.text = message;
    }

    /// <summary>
    /// Sets only the x scale: 0.5 halves the bar's width, and y and z are kept.
    /// </summary>
    void SetProgressBar(float progress) {
      Vector3 localScale = loadingProgressBar.localScale;
      localScale.x = progress;
      loadingProgressBar.localScale = localScale;
    }

    /// <summary>
    /// The coroutine writes an empty string two seconds later, which clears the message.
    /// </summary>
    void SetWarningMessage(string message) {
      warningMessage.text = message;
      StartCoroutine(SetWarningMessageInDt(2.0f, ""));
    }

    IEnumerator SetWarningMessageInDt(float dt, string message) {
      yield return new WaitForSeconds(dt);
      warningMessage.text = message;
    }

    //-------------------------------------------------------

    public void OnFileBrowse() {
    }

    public void OnFileImport() {
    }

    public void OnSetQuality() {
    }

    public void OnSetScaleFactor() {
    }

    public void OnSetLeftHand() {
    }

    public void OnSetZUp() {
    }

    /// <summary>
    /// The values double as indexes into loaderStates, so their order must match the panels added
    /// in Awake.
    /// </summary>
    enum State {
      IDLE,
      OPERATING,
      FINISHED,
    }
  }
}
