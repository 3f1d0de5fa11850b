/*
 * Provides an editor popup for attaching, inspecting and editing a web-service color binding on
 * the object that ObjectManager currently targets. Awake looks up the managers and every UI widget
 * once, by child path. OnEnable fills the topic dropdowns and redraws the popup, and while the
 * popup is enabled ObjectManager.TargetChanged keeps the view in step with the target. Each
 * Refresh method reads the target's settings through WebserviceManager's static getters and writes
 * them into the widgets. Each callback reads one widget and passes the value to the matching
 * static setter. Numbers are formatted and parsed with the invariant culture, so the text reads
 * the same on any system locale.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
  public class WebServiceSetColorPopup : Popup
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

    private GameObject colorPanel;

    private Text targetName;
    private Text targetInfo;

    private InputField colorPointerValue;
    private Dropdown colorPointerTopics;
    private InputField colorScaleValue;
    private InputField colorOffsetValue;

    private InputField filterPointerValue;
    private Dropdown filterPointerTopics;
    private InputField filterIdValue;

    /// <summary>
    /// Holds one inner list per Color0/Color1 panel, each with the R, G, B and A input fields at
    /// indices 0 to 3. RefreshColorPanel and OnSetWSSetColorColorValue address it as
    /// [colorId][channel].
    /// </summary>
    private List<List<InputField>> colorsValues = new List<List<InputField>>();

    private GameObject closeButton;

    //statuses

    XdeWebServiceGet webserviceGetter;

    private void Awake()
    {
      // This lookup runs once. If no XdeWebServiceGet exists at Awake time, the field stays null
      // and OnAddWSSetColor does nothing until the popup is created again.
      webserviceGetter = FindObjectOfType<XdeWebServiceGet>();
      //init unity refs
      objectManager = FindObjectOfType<ObjectManager>();
      webserviceManager = FindObjectOfType<WebserviceManager>();

      //init system refs
      targetPanel = transform.Find("Target").gameObject;
      controllerPanel = transform.Find("Controller").gameObject;
      controllerNonePanel = controllerPanel.transform.Find("ControllerNone").gameObject;
      controllerValidPanel = controllerPanel.transform.Find("ControllerValid").gameObject;
      colorPanel = controllerValidPanel.transform.Find("Color").gameObject;

      targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
      targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

      GameObject colorControlPanel = controllerValidPanel.transform.Find("ColorControl").gameObject;
      colorPointerValue = colorControlPanel.transform.Find("Pointer").Find("Value").GetComponent<InputField>();
      colorPointerTopics = colorControlPanel.transform.Find("Pointer").Find("Registered").GetComponent<Dropdown>();
      colorScaleValue = colorControlPanel.transform.Find("Scale").Find("Value").GetComponent<InputField>();
      colorOffsetValue = colorControlPanel.transform.Find("Offset").Find("Value").GetComponent<InputField>();

      GameObject filterControlPanel = controllerValidPanel.transform.Find("Filter").gameObject;
      filterPointerValue = filterControlPanel.transform.Find("Pointer").Find("Value").GetComponent<InputField>();
      filterPointerTopics = filterControlPanel.transform.Find("Pointer").Find("Registered").GetComponent<Dropdown>();
      filterIdValue = filterControlPanel.transform.Find("Id").Find("Value").GetComponent<InputField>();

      // The count of 2 matches the Color0 and Color1 child panels. colorsValues is filled in this
      // order, so its index equals the number in the panel name.
      for (int ci = 0; ci < 2; ci++)
      {
        colorsValues.Add(new List<InputField>());
        GameObject colorIPanel = colorPanel.transform.Find("Color" + ci).gameObject;
        colorsValues[ci].Add(colorIPanel.transform.Find("ColorR").Find("Value").GetComponent<InputField>());
        colorsValues[ci].Add(colorIPanel.transform.Find("ColorG").Find("Value").GetComponent<InputField>());
        colorsValues[ci].Add(colorIPanel.transform.Find("ColorB").Find("Value").GetComponent<InputField>());
        colorsValues[ci].Add(colorIPanel.transform.Find("ColorA").Find("Value").GetComponent<InputField>());
      }

      closeButton = transform.Find("CloseButton").gameObject;
    }


    private void OnEnable()
    {
      // This subscription pairs with the unsubscribe in OnDisable, so a hidden popup no longer
      // redraws when the target changes.
      objectManager.TargetChanged += RefreshPanels;

      // Topic options are rebuilt only here, so topics added to WebserviceManager while the popup
      // is open appear after it is disabled and enabled again.
      RefreshTopicsPanel();

      RefreshPanels();
    }

    private void OnDisable()
    {
      objectManager.TargetChanged -= RefreshPanels;
    }

    private void RefreshPanels()
    {
      // The close button is shown only in MAIN selection mode.
      closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN);

      RefreshTargetPanel();
      RefreshControllerPanel();
      RefreshColorPanel();
    }

    void RefreshTopicsPanel()
    {
      // Option 0 is an empty entry that means nothing is picked. The FromList callbacks ignore it,
      // and typing a pointer by hand resets the dropdown back to it.
      colorPointerTopics.options = new List<Dropdown.OptionData>();
      colorPointerTopics.options.Add(new Dropdown.OptionData());
      if (webserviceManager?.topics != null)
      {
        foreach (string poi in webserviceManager?.topics)
        {
          colorPointerTopics.options.Add(new Dropdown.OptionData(poi));
        }
      }

      filterPointerTopics.options = new List<Dropdown.OptionData>();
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

      // This flag is true when there is no target. It hides the panel and blanks the name, and the
      // ternary keeps target.name from being read on null.
      bool validTarget = target == null;
      targetPanel.SetActive(!validTarget);

      targetName.text = validTarget ? "" : target.name;

      targetInfo.text = "";
    }

    void RefreshControllerPanel()
    {
      var target = objectManager.CurrentTarget;

      controllerPanel.SetActive(target != null);

      // The out value is discarded; only the yes/no result is used, to choose between the "none"
      // and "valid" subpanels.
      bool isValid = WebserviceManager.IsPartValid<XdeWSToSetColor>(target, out XdeWSToSetColor _);
      controllerNonePanel.SetActive(!isValid);
      controllerValidPanel.SetActive(isValid);

      // These fields are filled whether or not the target has the component, from whatever the
      // static getters return for it.
      colorPointerValue.text = WebserviceManager.GetPartWSSetColorPointer(target);
      colorScaleValue.text = WebserviceManager.GetPartWSSetColorScale(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
      colorOffsetValue.text = WebserviceManager.GetPartWSSetColorOffset(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
      filterPointerValue.text = WebserviceManager.GetPartWSCullerFilterPointer(target);
      filterIdValue.text = WebserviceManager.GetPartWSCullerFilterId(target).ToString(CultureInfo.InvariantCulture.NumberFormat);
    }

    void RefreshColorPanel()
    {
      var target = objectManager.CurrentTarget;

      List<Color> colors = WebserviceManager.GetPartWSSetColorColors(target);
      // The loop runs over the widget groups, not the colors. With one stored color, Color0 gets
      // its values and Color1's fields keep their previous text.
      for (int ci = 0; ci < colorsValues.Count; ci++)
      {
        if (ci < colors.Count)
        {
          colorsValues[ci][0].text = colors[ci].r.ToString(CultureInfo.InvariantCulture.NumberFormat);
          colorsValues[ci][1].text = colors[ci].g.ToString(CultureInfo.InvariantCulture.NumberFormat);
          colorsValues[ci][2].text = colors[ci].b.ToString(CultureInfo.InvariantCulture.NumberFormat);
          colorsValues[ci][3].text = colors[ci].a.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }
      }
    }

    #region Callbacks

    public void OnAddWSSetColor()
    {
      // This does nothing when Awake found no XdeWebServiceGet. RefreshPanels then shows the valid
      // subpanel if the add succeeded.
      if (webserviceGetter != null)
      {
        WebserviceManager.AddWSSetColorToTarget(objectManager.CurrentTarget, webserviceGetter?.GetComponent<XdeWebServiceGet>());
        RefreshPanels();
      }
    }

    public void OnRemoveWSSetColor()
    {
      WebserviceManager.RemoveWSSetColorFromTarget(objectManager.CurrentTarget);
      RefreshPanels();
    }


    public void OnSetWSSetColorWebserviceGetter()
    {
      WebserviceManager.SetTargetWSSetColorWebserviceGetter(objectManager.CurrentTarget, webserviceGetter?.GetComponent<XdeWebServiceGet>());
      RefreshPanels();
    }

    public void OnSetWSSetColorPointer()
    {
      WebserviceManager.SetTargetWSSetColorPointer(objectManager.CurrentTarget, colorPointerValue.text);
      // The dropdown is reset to the empty option so it doesn't still show a topic that no longer
      // matches the typed pointer.
      colorPointerTopics.value = 0;
      RefreshPanels();
    }

    public void OnSetWSSetColorPointerFromList()
    {
      // Picking the empty option 0 leaves the stored pointer unchanged.
      if (!string.IsNullOrEmpty(colorPointerTopics.options[colorPointerTopics.value].text))
      {
        WebserviceManager.SetTargetWSSetColorPointer(objectManager.CurrentTarget, colorPointerTopics.options[colorPointerTopics.value].text);
        RefreshPanels();
      }
    }

    public void OnSetWSSetColorScale()
    {
      // There is no refresh here. If parsing fails, the stored scale stays as it was and the field
      // keeps the text as typed.
      if (double.TryParse(colorScaleValue.text, numberStyle, cultureInfo, out double valueAsDouble))
      {
        WebserviceManager.SetTargetWSSetColorScale(objectManager.CurrentTarget, valueAsDouble);
      }
    }

    public void OnSetWSSetColorOffset()
    {
      if (double.TryParse(colorOffsetValue.text, numberStyle, cultureInfo, out double valueAsDouble))
      {
        WebserviceManager.SetTargetWSSetColorOffset(objectManager.CurrentTarget, valueAsDouble);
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
      // Under Number style, int parsing accepts a decimal point only with zero fractions: "2.0"
      // gives 2, while "2.5" fails and nothing is written.
      if (int.TryParse(filterIdValue.text, numberStyle, cultureInfo, out int valueAsInt))
      {
        WebserviceManager.SetTargetWSCullerFilterId(objectManager.CurrentTarget, valueAsInt);
      }
    }

    public void OnSetWSSetColorColorValue(int colorId)
    {
      // A color id past the last group is ignored.
      if (colorId >= colorsValues.Count)
        return;

      // All four channels must parse, or the color is not written. The && stops at the first
      // channel that fails.
      if (float.TryParse(colorsValues[colorId][0].text, numberStyle, cultureInfo, out float valueAsFloatR) &&
         float.TryParse(colorsValues[colorId][1].text, numberStyle, cultureInfo, out float valueAsFloatG) &&
         float.TryParse(colorsValues[colorId][2].text, numberStyle, cultureInfo, out float valueAsFloatB) &&
         float.TryParse(colorsValues[colorId][3].text, numberStyle, cultureInfo, out float valueAsFloatA))
      {
        WebserviceManager.SetTargetWSSetColorColor(objectManager.CurrentTarget, colorId, new Color(valueAsFloatR, valueAsFloatG, valueAsFloatB, valueAsFloatA));
      }
    }



    #endregion Callbacks
  }
}
