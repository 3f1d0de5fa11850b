/*
 * Records assembly steps as they happen. While listening, each keypoint reached by a non-endless
 * XdeAsbPlacing adds a placing step to dynamicScenario and, if enabled, a screenshot path. Each
 * step depends on the one before it, and imagePaths gets one entry per step, so both lists share
 * indices. The recorded scenario can be turned into text through MetadataManager and written to
 * xmlFile.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Collections;
using System;
using RalmeTor.Assembly;
using UnityEngine.SceneManagement;

namespace RalmeTor.Studio
{
    public
    class ScenarioListener : MonoBehaviour
    {

        public delegate void ScenarioChangedHandler();
        public event ScenarioChangedHandler ScenarioChanged;
        /// <summary>
        /// Does the same null check as KeypointReached, and lets subclasses raise the event.
        /// </summary>
        protected void CallScenarioChanged()
        {
            if (ScenarioChanged != null)
                ScenarioChanged();
        }

        public delegate void ScreenshotTakenHandler();
        public event ScreenshotTakenHandler ScreenshotTaken;


        [HideInInspector]
        public List<string> imagePaths = new List<string>();
        [HideInInspector]
        public string xmlFile = "";
        [Tooltip("An empty scenario to dynamically enter ongoing assembly steps")]
        public XdeAsbScenario dynamicScenario;
        [Tooltip("Take a picture each time an assembly step is detected")]
        public bool takePictures;
        public string screenshotPath = "";

        public Canvas screenshotGUI;

        protected MetadataManager metadataManager;
        /// <summary>
        /// dynamicScenario must be assigned in the inspector. Before any step is recorded, it is
        /// disabled and its flags are cleared, and an AssemblyCuller is added only if it has none.
        /// </summary>
        protected virtual void Awake()
        {
            metadataManager = FindObjectOfType<MetadataManager>();
            dynamicScenario.enabled = false;
            dynamicScenario.activateAfterReset = false;
            dynamicScenario.setStepsFromHierarchy = false;
            if (dynamicScenario.GetComponent<AssemblyCuller>() == null)
                dynamicScenario.gameObject.AddComponent<AssemblyCuller>();
        }

        public void RefreshScreenshotGUI(Scene scene)
        {
            GameObject[] roots = scene.GetRootGameObjects();
            foreach (var root in roots)
            {
                // The first root named GUI that has a Canvas is used. A GUI root without a Canvas
                // sets the field to null and the search continues. If no root is named GUI, the
                // previous value stays.
                if (root.name == "GUI")
                {
                    screenshotGUI = root.GetComponent<Canvas>();
                    if (screenshotGUI != null)
                        break;
                }
            }
        }

        /// <summary>
        /// Calling this twice subscribes twice, so each keypoint is recorded twice; each
        /// StopListening call removes one subscription.
        /// </summary>
        public void StartListening()
        {
            XdeAsbPlacing[] placings = FindObjectsOfType<XdeAsbPlacing>();
            for (int i = 0; i < placings.Length; ++i)
            {
                if (placings[i] as XdeAsbEndlessPlacing != null)
                    continue;
                placings[i].KeypointReached += KeypointReached;
            }
        }
        public void StopListening()
        {
            XdeAsbPlacing[] placings = FindObjectsOfType<XdeAsbPlacing>();
            for (int i = 0; i < placings.Length; ++i)
            {
                if (placings[i] as XdeAsbEndlessPlacing != null)
                    continue;
                placings[i].KeypointReached -= KeypointReached;
            }
        }

        protected virtual void KeypointReached(XdeAsbPlacing placing, XdeAsbInterestPoint intpoint, XdeAsbKeypoint keypoint)
        {
            AddPlacing(dynamicScenario, intpoint, keypoint, placing);
            // An empty entry is added when no picture is taken, so imagePaths stays aligned with
            // steps.
            if (takePictures)
                imagePaths.Add(TakeScreenshot(placing.name));
            else
                imagePaths.Add("");

            if (ScenarioChanged != null)
                ScenarioChanged();
        }

        protected XdeAsbPlacing AddPlacing(XdeAsbScenario scenario, XdeAsbInterestPoint intPoint, XdeAsbKeypoint keypoint, XdeAsbPlacing placing)
        {
            var go = new GameObject();
            go.transform.SetParent(scenario.transform);
            // For example, placing "Insert", part "Bolt" and keypoint "Hole" give "Insert (Bolt on
            // Hole)".
            if (placing.name != "")
                go.name = placing.name + " (" + intPoint.part.name + " on " + keypoint.name + ")";
            else
                go.name = "Placing (" + intPoint.part.name + " on " + keypoint.name + ")";


            XdeAsbPlacing p = go.AddComponent<XdeAsbPlacing>();
            if (keypoint != null)
            {
                p.keypoints.Add(keypoint);
            }
            if (intPoint != null)
            {
                p.interestPoints.Add(intPoint);
            }
            p.heldParts = false;
            p.unweldParts = true;
            p.repeatable = false;

            // The coroutine saves the part state one frame later, after this method has returned.
            StartCoroutine(SaveCurrentState(intPoint.Part, p));

            // Linking to the last step so far makes the recorded steps one ordered chain.
            if (scenario.steps.Count > 0)
            {
                p.dependencies.Add(scenario.steps[scenario.steps.Count - 1]);
            }

            scenario.steps.Add(p);
            return p;
        }

        private IEnumerator SaveCurrentState(XdeAsbPart part, XdeAsbPlacing placing)
        {
            yield return null;
            part.SaveCurrentStateAsync(placing, false);
        }

        public void ClearScenario()
        {
            XdeAsbPlacing[] placings = dynamicScenario.GetComponentsInChildren<XdeAsbPlacing>();
            foreach (var placing in placings)
            {
                // Destroys every placing under the scenario, not only recorded ones, then empties
                // steps and imagePaths together.
                DestroyImmediate(placing.gameObject);
            }
            dynamicScenario.steps.Clear();
            imagePaths.Clear();
        }

        public virtual void ExportScenario()
        {
            // An empty path means no export; otherwise StreamWriter overwrites any existing file.
            if (xmlFile.Length == 0)
                return;

            using (StreamWriter sw = new StreamWriter(xmlFile))
            {
                sw.Write(ScenarioToString());
            }
        }

        public string ScenarioToString()
        {
            var metadata = metadataManager.ExtractBasicSceneMetadata(dynamicScenario.gameObject);
            return metadata.ToString();
        }

        public string TakeScreenshot(string screenshotName = "")
        {
            string screenshotPathFile = "";
            if (screenshotPath.Length == 0)
            {
                screenshotPathFile = Application.dataPath;
            }
            else
            {
                if (!Directory.Exists(screenshotPath))
                    Directory.CreateDirectory(screenshotPath);

                screenshotPathFile = screenshotPath;
            }

            if (screenshotName != "")
            {
                // Spaces and slashes become underscores: "Arm Placing/1" becomes "Arm_Placing_1_",
                // followed by "screenshot_", a timestamp to the second, and ".png".
                screenshotName = screenshotName.Replace(' ', '_');
                screenshotName = screenshotName.Replace('\\', '_');
                screenshotName = screenshotName.Replace('/', '_');
                screenshotName += "_";
            }


            screenshotPathFile += "/" + screenshotName + "screenshot_" + System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png";

            StartCoroutine(CaptureScreen(screenshotPathFile));
            // The path is returned before the file exists; the coroutine writes it later.
            return screenshotPathFile;
        }

        IEnumerator CaptureScreen(string screenshotFile)
        {
            yield return null;
            if (screenshotGUI != null)
            {
                screenshotGUI.enabled = false;
                // The canvas is hidden and the end of the frame is awaited, so the GUI is left out
                // of the image.
                yield return new WaitForEndOfFrame();
            }

            ScreenCapture.CaptureScreenshot(screenshotFile);

            if (screenshotGUI != null)
            {
                screenshotGUI.enabled = true;
            }


            // Polls for the file for at most 40 frames; ScreenshotTaken fires afterwards whether
            // or not the file appeared.
            for (int i = 0; i < 40; ++i)
            {

                if (File.Exists(screenshotFile))
                    break;

                yield return null;
            }

            ScreenshotTaken?.Invoke();
        }
    }
}
