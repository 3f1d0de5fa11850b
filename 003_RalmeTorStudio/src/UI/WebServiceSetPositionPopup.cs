/*
 * Provides an editor popup for binding a movable target to a web service that sets its position,
 * including its list of position objects. Its setup, topic dropdowns and field callbacks follow
 * the same pattern as the color popup. It adds a second selection phase: OnBeginChooseTarget
 * switches ObjectManager to SECONDARY mode, the user picks a secondary object, and OnAddTarget or
 * OnRemoveTarget applies that pick to the position list and returns to MAIN. The popup listens to
 * both TargetChanged and SelectionModeChanged while enabled. Outside MAIN mode, the menu is frozen
 * and the close button is hidden.
 */
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
  public class WebServiceSetPositionPopup : Popup
  {
    //prep input parsing
    NumberStyles numberStyle = NumberStyles.Number;
    CultureInfo cultureInfo = CultureInfo.InvariantCulture;

    //unity refs
    private ObjectManager objectManager;
    private WebserviceManager webserviceManager;

    //system refs
    private GameObject targetPanel;

    private GameObject controllerPanel;
    private GameObject controllerNonePanel;
    private GameObject controllerValidPanel;

    private GameObject posPanel;
    private GameObject posIdlePanel;
    private GameObject posChoosePanel;

    private Text targetName;
    private Text targetInfo;

    private Text posName;
    private Text posText;

    private InputField posPointerValue;
    private Dropdown posPointerTopics;
    private InputField posScaleValue;
    private InputField posOffsetValue;

    private InputField filterPointerValue;
    private Dropdown filterPointerTopics;
    private InputField filterIdValue;

    private GameObject closeButton;


    //statuses

    XdeWebServiceGet webserviceGetter;

    private void Awake()
    {
      // This lookup runs once. If it finds nothing, OnAddWSSP does nothing.
      webserviceGetter = FindObjectOfType<XdeWebServiceGet>();
      //init unity refs
      objectManager = FindObjectOfType<ObjectManager>();
      webserviceManager = FindObjectOfType<WebserviceManager>();

      //init system refs
      targetPanel = transform.Find("Target").gameObject;
      controllerPanel = transform.Find("Controller").gameObject;
      controllerNonePanel = controllerPanel.transform.Find("ControllerNone").gameObject;
      controllerValidPanel = controllerPanel.transform.Find("ControllerValid").gameObject;
      // PosIdle and PosChoose are siblings under Pos, and RefreshPosPanel shows one or the other
      // depending on selection mode.
      posPanel = controllerValidPanel.transform.Find("Pos").gameObject;
      posIdlePanel = posPanel.transform.Find("PosIdle").gameObject;
      posChoosePanel = posPanel.transform.Find("PosChoose").gameObject;

      targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
      targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();
      posName = posPanel.transform.Find("PosName").gameObject.GetComponentInChildren<Text>();
      posText = posPanel.transform.Find("PosText").GetComponentInChildren<Text>();

      GameObject posControlPanel = controllerValidPanel.transform.Find("PosControl").gameObject;
      posPointerValue = posControlPanel.transform.Find("Pointer").Find("Value").GetComponent<InputField>();
      posPointerTopics = posControlPanel.transform.Find("Pointer").Find("Registered").GetComponent<Dropdown>();
      posScaleValue = posControlPanel.transform.Find("Scale").Find("Value").GetComponent<InputField>();
      posOffsetValue = posControlPanel.transform.Find("Offset").Find("Value").GetComponent<InputField>();

      GameObject filterControlPanel = controllerValidPanel.transform.Find("Filter").gameObject;
      filterPointerValue = filterControlPanel.transform.Find("Pointer").Find("Value").GetComponent<InputField>();
      filterPointerTopics = filterControlPanel.transform.Find("Pointer").Find("Registered").GetComponent<Dropdown>();
      filterIdValue = filterControlPanel.transform.Find("Id").Find("Value").GetComponent<InputField>();

      closeButton = transform.Find("CloseButton").gameObject;
    }


    private void OnEnable()
    {
      objectManager.TargetChanged += RefreshPanels;
      // The second subscription is paired in OnDisable with the first. Mode switches made by the
      // choose/add/remove callbacks reach the view through it.
      objectManager.SelectionModeChanged += RefreshSelectionMode;

      RefreshTopicsPanel();

      RefreshPanels();
    }

    private void OnDisable()
    {
      objectManager.TargetChanged -= RefreshPanels;
      objectManager.SelectionModeChanged -= RefreshSelectionMode;
    }

    private void RefreshSelectionMode()
    {
      RefreshPanels();
      // FreezeMenu gets true in any mode other than MAIN, that is, while a secondary pick is in
      // progress.
      FreezeMenu(objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
    }

    private void RefreshPanels()
    {
      closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);

      RefreshTargetPanel();
      RefreshControllerPanel();
      RefreshPosPanel();
    }

    void RefreshTopicsPanel()
    {
      // Option 0 is the empty "nothing picked" entry; see the FromList callbacks.
      posPointerTopics.options = new System.Collections.Generic.List<Dropdown.OptionData>();
      posPointerTopics.options.Add(new Dropdown.OptionData());
      if (webserviceManager?.topics != null)
      {
        foreach (string poi in webserviceManager?.topics)
        {
          posPointerTopics.options.Add(new Dropdown.OptionData(poi));
        }
      }

      filterPointerTopics.options = new System.Collections.Generic.List<Dropdown.OptionData>();
      filterPointerTopics.options.Add(new Dropdown.OptionData());
      if (webserviceManager?.topics != null)
      {
        foreach (string poi in webserviceManager?.topics)
        {
          filterPointerTopics.options.Add(new Dropdown.OptionData(poi));
        }
      }
    }

    private void RefreshTargetPanel()
    {
      var target = objectManager.CurrentTarget;

      // This flag is true when there is no target, and it hides the target panel. The info line
      // stays empty then, and also when the target has an XdeWeldableJoint part; otherwise it
      // explains why the controls are hidden.
      bool validTarget = target == null;
      targetPanel.SetActive(!validTarget);

      targetName.text = validTarget ? "" : target.name;

      targetInfo.text = validTarget || ObjectManager.IsPartValid<XdeWeldableJoint>(target) ? "" : "Target must be MOBILE to enable this functionality";
    }

    void RefreshControllerPanel()
    {
      var target = objectManager.CurrentTarget;

      // Unlike the color popup, the controller shows only when the target has an XdeWeldableJoint
      // part, not for any non-null target.
      controllerPanel.SetActive(ObjectManager.IsPartValid<XdeWeldableJoint>(target));

      bool isValid = WebserviceManager.IsPartValid<XdeWSToSetPosition>(target, out XdeWSToSetPosition _);
      controllerNonePanel.SetActive(!isValid);
      controllerValidPanel.SetActive(isValid);

      // These fields are filled from the getters even when the target lacks the component.
      posPointerValue.text = WebserviceManager.GetPartWSSPPointer(target);
      posScaleValue.text = WebserviceManager.GetPartWSSPScale(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
      posOffsetValue.text = WebserviceManager.GetPartWSSPOffset(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
      filterPointerValue.text = WebserviceManager.GetPartWSCullerFilterPointer(target);
      filterIdValue.text = WebserviceManager.GetPartWSCullerFilterId(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
    }

    void RefreshPosPanel()
    {
      var target = objectManager.CurrentTarget;
      var secondary = objectManager.SecondaryTarget;

      bool validTarget = secondary != null;

      // In MAIN mode no pick is pending, so the name is blanked. In the other modes it shows the
      // secondary's name, or "NA" when none is picked yet.
      if (objectManager.SelectMode == ObjectManager.SelectionMode.MAIN)
      {
        posName.text = "";
      }
      else
      {
        if (validTarget)
          posName.text = secondary.name;
        else if (secondary == null)
          posName.text = "NA";
        else
          posName.text = "NOT A VALID PART";
      }

      // The two subpanels are driven by separate checks, so a mode that is neither MAIN nor
      // SECONDARY would hide both.
      posIdlePanel.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);
      posChoosePanel.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.SECONDARY);

      posText.text = "";

      StringBuilder sb = new StringBuilder();
      // Null entries in the position list are skipped, so the text lists only live objects, one
      // name per line. For example, [A, null, B] prints "A" and "B".
      foreach (var poi in WebserviceManager.GetPartWSSPPositions(target))
      {
        if (poi != null)
          sb.AppendLine(poi.name);
      }
      posText.text = sb.ToString();
    }

    #region Callbacks

    public void OnAddWSSP()
    {
      if (webserviceGetter != null)
      {
        // The bound component counts as valid only after the add, and RefreshPanels then swaps in
        // the valid subpanel.
        WebserviceManager.AddWSSPToTarget(objectManager.CurrentTarget, webserviceGetter?.GetComponent<XdeWebServiceGet>());
        RefreshPanels();
      }
    }


    public void OnRemoveWSSP()
    {
      WebserviceManager.RemoveWSSPFromTarget(objectManager.CurrentTarget);
      RefreshPanels();
    }


    public void OnSetWSSPWebserviceGetter()
    {
      WebserviceManager.SetTargetWSSPWebserviceGetter(objectManager.CurrentTarget, webserviceGetter?.GetComponent<XdeWebServiceGet>());
      RefreshPanels();
    }

    public void OnSetWSSPPointer()
    {
      WebserviceManager.SetTargetWSSPPointer(objectManager.CurrentTarget, posPointerValue.text);
      // The dropdown is reset to the empty option so it doesn't still show a topic that differs
      // from the typed pointer.
      posPointerTopics.value = 0;
      RefreshPanels();
    }

    public void OnSetWSSPPointerFromList()
    {
      // Choosing the empty option 0 changes nothing.
      if (!string.IsNullOrEmpty(posPointerTopics.options[posPointerTopics.value].text))
      {
        WebserviceManager.SetTargetWSSPPointer(objectManager.CurrentTarget, posPointerTopics.options[posPointerTopics.value].text);
        RefreshPanels();
      }
    }

    public void OnSetWSSPScale()
    {
      // A failed parse leaves the stored scale as it was. There is no refresh, so the field keeps
      // the typed text.
      if (double.TryParse(posScaleValue.text, numberStyle, cultureInfo, out double d))
      {
        WebserviceManager.SetTargetWSSPScale(objectManager.CurrentTarget, d);
      }
    }

    public void OnSetWSSPOffset()
    {
      if (double.TryParse(posOffsetValue.text, numberStyle, cultureInfo, out double d))
      {
        WebserviceManager.SetTargetWSSPOffset(objectManager.CurrentTarget, d);
      }
    }

    public void OnSetWSFilterPointer()
    {
      WebserviceManager.SetTargetWSCullerFilterPointer(objectManager.CurrentTarget, filterPointerValue.text);
      filterPointerTopics.value = 0;
      RefreshPanels();
    }

    public void OnSetWSFilterPointerFromList()
    {
      if (!string.IsNullOrEmpty(filterPointerTopics.options[filterPointerTopics.value].text))
      {
        WebserviceManager.SetTargetWSCullerFilterPointer(objectManager.CurrentTarget, filterPointerTopics.options[filterPointerTopics.value].text);
        RefreshPanels();
      }
    }

    public void OnSetWSFilterId()
    {
      // Under Number style, "3.0" parses to 3; "3.5" fails and leaves the id unchanged.
      if (int.TryParse(filterIdValue.text, numberStyle, cultureInfo, out int i))
      {
        WebserviceManager.SetTargetWSCullerFilterId(objectManager.CurrentTarget, i);
      }
    }


    public void OnBeginChooseTarget()
    {
      // This starts the secondary pick. The view changes through RefreshSelectionMode, not through
      // a direct refresh here.
      objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
    }

    public void OnAddTarget()
    {
      // The secondary chosen during SECONDARY mode is added, then the mode returns to MAIN, which
      // unfreezes the menu and redraws.
      WebserviceManager.AddTargetWSSPPosition(objectManager.CurrentTarget, objectManager.SecondaryTarget);
      objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
    }

    public void OnRemoveTarget()
    {
      // This is the reverse of OnAddTarget: it removes the chosen secondary from the list and
      // returns to MAIN.
      WebserviceManager.RemoveTargetWSSPPosition(objectManager.CurrentTarget, objectManager.SecondaryTarget);
      objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
    }

    public void OnCancelChooseTarget()
    {
      objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
    }

    public void OnClearTargets()
    {
      // Selection mode is not changed here, so the list is redrawn explicitly.
      WebserviceManager.ClearTargetWSSPPositions(objectManager.CurrentTarget);
      RefreshPanels();
    }

    public void OnTiltTargets()
    {
      // This acts only when the target has the position component. It calls TiltTarget on each
      // stored position's transform with the secondary-target color, and changes no settings or
      // mode.
      if (WebserviceManager.IsPartValid(objectManager.CurrentTarget, out XdeWSToSetPosition ws))
      {
        foreach (var poi in ws.partPositions)
          objectManager.TiltTarget(poi.transform, objectManager.SecondaryTargetColor);
      }
    }

    #endregion Callbacks
  }
}
