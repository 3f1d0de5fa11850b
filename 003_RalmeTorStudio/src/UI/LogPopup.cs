/*
 * Logs the public field values of chosen components as CSV text, once per frame while recording,
 * and builds a checkbox list for picking those components. On the first Update after Awake or
 * after OnStartRecordingLog, Initialize gathers every XdeRigidBodyVelocityMonitor in the scene,
 * clears the list content and adds one generated toggle per component. Each toggle adds or removes
 * its component in toMonitor. While isRecording is set, Update appends one row per public field of
 * each monitored component to the log string, which starts with a header row. WriteLogInFile saves
 * that string to a .csv file.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text;
using UnityEngine.UI;
using RalmeTor.Core.Monitoring;
using UnityEngine.EventSystems;

namespace RalmeTor.Studio.UI
{
    public class LogPopup : Popup
    {
        string sep = ",";
        string endl = "\n";
        /// <summary>
        /// toMonitor holds the components whose fields get logged and is changed only by the
        /// toggles. toDisplay holds the candidates shown as toggles and is refilled on each
        /// Initialize.
        /// </summary>
        List<Component> toMonitor;
        List<Component> toDisplay;
        InputField logFileNameInputField;
        /// <summary>
        /// The whole CSV text is kept in memory. Awake sets the header row, and afterwards the
        /// string is only appended to.
        /// </summary>
        string log;
        bool isRecording;
        bool hasInitialized;

        GameObject validPanel;
        GameObject componentList;

        /// <summary>
        /// Clearing hasInitialized makes the next Update rebuild the toggle list before recording,
        /// so components created since the last build are offered. toMonitor is left as it is, so
        /// earlier selections keep being logged.
        /// </summary>
        public void OnStartRecordingLog()
        {
            isRecording = true;
            hasInitialized = false;
        }

        public void OnStopRecordingLog()
        {
            isRecording = false;
        }

        public void OnToggleClicked(Toggle toggleComponent, Component element)
        {
            // This reads isOn instead of the listener's argument. The Contains check keeps each
            // component in the list at most once.
            if (toggleComponent.isOn)
            {
                if (!toMonitor.Contains(element))
                    toMonitor.Add(element);
            }
            else
                toMonitor.Remove(element);
        }
        void FlushList(GameObject list)
        {
            foreach(Transform child in list.transform)
            {
                // Destroy is deferred to the end of the frame, so destroying children while
                // iterating the transform does not disturb the loop.
                GameObject.Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Builds a Toggle hierarchy by hand: a root with label and background children, and a
        /// checkmark under the background. The background image is the targetGraphic, and the
        /// checkmark is the graphic the Toggle shows when it is on.
        /// </summary>
        void AddElementInList(Component element, GameObject list)
        {
            // Create toggle
            GameObject component = new GameObject("toggle", typeof(RectTransform));
            component.transform.SetParent(list.transform, false);
            RectTransform componentTransform = component.GetComponent<RectTransform>();
            componentTransform.sizeDelta = new Vector2(383,20);
            componentTransform.anchorMin = new Vector2(0,1);
            componentTransform.anchorMax = new Vector2(0,1);

            Toggle toggleComponent = component.AddComponent<Toggle>();
            // The lambda captures this toggle and its component, so each checkbox updates only its
            // own entry.
            toggleComponent.onValueChanged.AddListener(a => OnToggleClicked(toggleComponent, element));

            // Create label
            GameObject labelObject = new GameObject("label", typeof(RectTransform));
            labelObject.AddComponent<CanvasRenderer>();
            RectTransform labelTransform = labelObject.GetComponent<RectTransform>();
            labelTransform.anchorMin = new Vector2(0,0);
            labelTransform.anchorMax = new Vector2(1,1);
            // The background sits at x 10 with width 20 and covers 0 to 20. A left offset of 23
            // therefore starts the label 3 units to the right of the box.
            labelTransform.offsetMin = new Vector2(23,1);
            labelTransform.offsetMax = new Vector2(-5,-2);

            Text textComponent = labelObject.AddComponent<Text>();
            textComponent.text = element.name;
            textComponent.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            textComponent.color = Color.black;
            
            // Create toggle background
            GameObject backgroundTickObject = new GameObject("background", typeof(RectTransform));
            backgroundTickObject.AddComponent<CanvasRenderer>();
            RectTransform backgroundTransform = backgroundTickObject.GetComponent<RectTransform>();
            backgroundTransform.anchoredPosition = new Vector2(10,-10);
            backgroundTransform.sizeDelta = new Vector2(20,20);
            backgroundTransform.anchorMin = new Vector2(0,1);
            backgroundTransform.anchorMax = new Vector2(0,1);

            Image imageComponent = backgroundTickObject.AddComponent<Image>();
            imageComponent.color = Color.white;
            imageComponent.sprite = Resources.Load<Sprite>("Checkbox");

            // Create check sign
            GameObject checkMark = new GameObject("checkmark", typeof(RectTransform));
            RectTransform checkMarkTransform = checkMark.GetComponent<RectTransform>();
            checkMarkTransform.anchoredPosition = new Vector2(0,0);
            checkMarkTransform.sizeDelta = new Vector2(20,20);
            checkMarkTransform.anchorMin = new Vector2(0.5f,0.5f);
            checkMarkTransform.anchorMax = new Vector2(0.5f,0.5f);

            Image imageMarkComponent = checkMark.AddComponent<Image>();
            imageMarkComponent.color = Color.white;
            imageMarkComponent.sprite = Resources.Load<Sprite>("Checkmark");

            // worldPositionStays false keeps the anchors and sizes set above relative to the new
            // parent.
            labelObject.transform.SetParent(component.transform,false);
            backgroundTickObject.transform.SetParent(component.transform,false);
            checkMark.transform.SetParent(backgroundTickObject.transform,false);

            toggleComponent.targetGraphic = imageComponent;
            toggleComponent.graphic = imageMarkComponent;
        }

        /// <summary>
        /// The name comes from the input field, or from a timestamp when the field is empty. An
        /// existing file is left untouched and the method returns.
        /// </summary>
        void WriteLogInFile()
        {
            StringBuilder path = new StringBuilder(logFileNameInputField.text);
            if (path.Length == 0)
            {
                // A fixed date format without slashes or colons keeps the name valid as a file
                // name.
                path = new StringBuilder("logAt" + System.DateTime.UtcNow.ToString("yyyyMMdd_HHmmss"));
            }
            // ".csv" is appended to the name, so typing "run1" gives "run1.csv", a path relative
            // to the working directory.
            if (File.Exists(path + ".csv"))
            {
                Debug.Log(path + " already exists.");
                return;
            }
            StreamWriter outStream = System.IO.File.CreateText(path + ".csv");
            outStream.WriteLine(log);
            outStream.Close();
        }

        void AddLogEntry(string type, string name, string property, string value)
        {          
            // Time.time is seconds since startup. For example, 12.5 gives the row
            // "12.5,type,name,property,value".
            log += Time.time + sep + type + sep + name + sep + property + sep + value + endl;
        }

        void Awake()
        {
            toMonitor = new List<Component>();
            toDisplay = new List<Component>();
            isRecording = false;
            hasInitialized = false;

            // The header order matches the column order written by AddLogEntry.
            log = "timestamp" + sep + "type" + sep + "name" + sep + "property" + sep + "value" + endl;

            // The lookups depend on exact child names. If a name is missing, Find returns null and
            // the next access throws.
            validPanel = transform.Find("Valid").gameObject;
            componentList = validPanel.transform.Find("ComponentList").Find("Scroll View").Find("Viewport").Find("Content").gameObject;
            GameObject logFileNameObject = validPanel.transform.Find("FileName").gameObject;
            logFileNameInputField = logFileNameObject.transform.Find("Value").GetComponentInChildren<InputField>();
        }

        void UpdateRecording()
        {
            foreach (Component component in toMonitor) //Monitors all member variables of the selected component
            {
                Type type = component.GetType();
                FieldInfo[] fieldInfos;

                // GetFields with no flags returns only public fields, so properties and private
                // fields are not logged.
                fieldInfos = type.GetFields();

                foreach (FieldInfo info in fieldInfos)
				{
                    try
                    {
                        // The type name fills the "type" column and the component name fills
                        // the "name" column. Null field
                        // values throw on ToString and, like reflection failures, are skipped, so
                        // a row can lack some fields.
                        AddLogEntry(type.ToString(), component.name, info.Name, info.GetValue(component).ToString());
					}
					catch (Exception)
                    {
                        Console.WriteLine("error during log access");
                    }
				}
            }
        }

        void AddComponents<T>() where T : Component
        {
            // Clearing first stops repeated Initialize calls from listing a component twice.
            toDisplay.Clear();
            foreach (var component in GameObject.FindObjectsOfType<T>())
            {
                toDisplay.Add(component);
            }
        }

        /// <summary>
        /// Only XdeRigidBodyVelocityMonitor components are offered for monitoring.
        /// </summary>
        void Initialize()
        {
            AddComponents<XdeRigidBodyVelocityMonitor>();
            FlushList(componentList);
            foreach (Component element in toDisplay)
            {
                AddElementInList(element, componentList);
            }
        }

        void Update()
        {
            // The list is built before the recording pass in the same frame, so a restart records
            // with the rebuilt list in place.
            if (!hasInitialized)
            {
                Initialize();
                hasInitialized = true;
            }
            if (isRecording)
            {
                UpdateRecording();
                 
            }
        }
    }
}
