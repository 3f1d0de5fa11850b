/*
 * Shows scene-loading progress as the fill and colour of an Image, with a label in a Text.
 * Progress reports come from the bridge into DisplayReport, which maps four startup stages onto
 * successive quarters of the bar. The stop, unregister and cleaning stages pass their ratio
 * through unchanged. Scene manager events clear the failure state when loading starts. When
 * loading ends with the scene still UNINITIALIZED, the bar is marked as failed and further reports
 * are ignored. Configuration and application mode changes restore the default label and a full
 * bar.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Assertions.Must;
using UnityEngine.UI;
using Zenject;
using RalmeTor.Core;
using static RalmeTor.Core.XsmSceneManager;

namespace RalmeTor.Studio
{
    public class XdeStudioProgressDisplayer : MonoBehaviour
    {
        [Inject]
        private XsmSceneManager manager;

        private XdeScene scene;

        public XdeStudioProgressBridge bridge;
        public Image image;
        public Text text;

        /// <summary>
        /// Components are written on a 0 to 255 scale and divided by 255f, e.g. 192 becomes about
        /// 0.753.
        /// </summary>
        public Color failureColor = new Color(192, 049, 063, 255) / 255f;
        public Color processingColor = new Color(78, 192, 180, 255) / 255f;
        public Color successColor = new Color(25, 109, 155, 255) / 255f;

        private string defaultText;
        private ApplicationManager applicationManager;

        /// <summary>
        /// Stage of the most recent accepted report; EndSimulation copies it into failureStep when
        /// loading fails.
        /// </summary>
        private XdeStudioProgressBridge.STARTING_OPERATION lastStep;
        private XdeStudioProgressBridge.STARTING_OPERATION failureStep;
        /// <summary>
        /// Set by EndSimulation and cleared by StartSimulation. While it is set, DisplayReport
        /// drops every report and SetRatio leaves the colour unchanged.
        /// </summary>
        private bool failed = false;

        /// <summary>
        /// Editor reset: fills missing references from this object and its children.
        /// </summary>
        private void Reset()
        {
            if(image == null)
            {
                image = GetComponent<Image>();
            }
            if (text == null)
            {
                text = GetComponentInChildren<Text>();
            }
        }

        private void Awake()
        {
            bridge = FindObjectOfType<XdeStudioProgressBridge>();
            if (image == null)
            {
                image = GetComponent<Image>();
            }
            if (text == null)
            {
                text = GetComponentInChildren<Text>();
            }
            // Without injection, the manager is taken from the scene; scene is set on this path,
            // and EndSimulation looks it up when it was not set here.
            if (manager == null)
            {
                scene = FindObjectOfType<XdeScene>();
                manager = scene?.Manager;
            }
            if (manager != null)
            {
                manager.OnPostConfiguration += ResetMessageAsync;
                manager.SimulationLoadingStart += StartSimulation;
                manager.SimulationLoadingEnd += EndSimulation;
            }
            if (applicationManager == null)
            {
                applicationManager = FindObjectOfType<ApplicationManager>();
            }
            if (applicationManager != null)
            {
                applicationManager.ApplicationModeChanged += OnApplicationModeChanged;
            }
            // Captured before any report rewrites the label, so ResetMessage can put it back.
            defaultText = text != null ? text.text : "A Mysterious Mode";
            bridge.ProgressReport += DisplayReport;
        }

        private async Task OnApplicationModeChanged(ApplicationManager.ApplicationMode previousMode, ApplicationManager.ApplicationMode newMode)
        {
            ResetMessage();
            await Task.FromResult(0);
        }

        private void DisplayReport(XdeStudioProgressBridge.STARTING_OPERATION type, float ratio)
        {
            if (failed == true) return;
            // While failureStep holds a stage other than RESET, only reports of that stage get
            // through.
            if (failureStep != XdeStudioProgressBridge.STARTING_OPERATION.RESET && type != failureStep) return;

            lastStep = type;
            switch(type)
            {
                case XdeStudioProgressBridge.STARTING_OPERATION.RESET:
                    ResetMessage();
                    break;
                case XdeStudioProgressBridge.STARTING_OPERATION.URDF_PREPARATION:
                    if(text != null)
                    {
                        text.text = "Preparing " + (100 * Mathf.Abs(ratio)).ToString("F1")+"%";
                    }
                    // Preparation fills the first quarter, e.g. ratio 0.4 gives fill 0.1 while the
                    // label reads 40.0%.
                    SetRatio(ratio / 4);
                    break;
                case XdeStudioProgressBridge.STARTING_OPERATION.URDF_SENDING:
                    if (text != null)
                    {
                        text.text = "Sending";
                    }
                    // The offset takes the sign of the ratio, so a negative ratio stays in the
                    // same quarter once SetRatio takes Abs. For example, -0.4 gives -0.25 - 0.1 =
                    // -0.35, which is a fill of 0.35.
                    SetRatio(((ratio<0)?-0.25f:0.25f) + ratio / 4);
                    break;
                case XdeStudioProgressBridge.STARTING_OPERATION.XDE_CREATION:
                    if (text != null)
                    {
                        text.text = "Creating "+ (100 * Mathf.Abs(ratio)).ToString("F1") + "%";
                    }
                    SetRatio(((ratio < 0) ? -0.5f : 0.5f) + ratio / 4);
                    break;
                case XdeStudioProgressBridge.STARTING_OPERATION.XDE_CONFIGURATION:
                    if (text != null)
                    {
                        text.text = "Configuring " + (100 * Mathf.Abs(ratio)).ToString("F1") + "%";
                    }
                    SetRatio(((ratio < 0) ? -0.75f : 0.75f) + ratio / 4);
                    break;
                case XdeStudioProgressBridge.STARTING_OPERATION.XDE_REGISTER:
                    if (text != null)
                    {
                        text.text = "Registering";
                    }
                    // A full bar is coloured successColor by SetRatio unless loading has failed.
                    SetRatio(1);
                    break;
                case XdeStudioProgressBridge.STARTING_OPERATION.XDE_STOP:
                    if (text != null)
                    {
                        text.text = "Stopping";
                    }
                    SetRatio(ratio);
                    break;
                case XdeStudioProgressBridge.STARTING_OPERATION.XDE_UNREGISTER:
                    if (text != null)
                    {
                        text.text = "Unregistering";
                    }
                    SetRatio(ratio);
                    break;
                case XdeStudioProgressBridge.STARTING_OPERATION.MULTIPLAYER_CLEANING:
                    if (text != null)
                    {
                        text.text = "Cleaning " + (100 * Mathf.Abs(ratio)).ToString("F1") + "%";
                    }
                    SetRatio(ratio);
                    // Only an exact 1 restores the default label; 0.999 leaves the cleaning text
                    // shown.
                    if(ratio==1)
                    {
                        ResetMessage();
                    }
                    break;

            }
        }

        private void StartSimulation()
        {
            failed = false;
            failureStep = XdeStudioProgressBridge.STARTING_OPERATION.RESET;
            if (image != null) image.color = successColor;
        }

        /// <summary>
        /// Uses the scene set in Awake, or looks it up on the first call when the manager was
        /// injected.
        /// </summary>
        private void EndSimulation()
        {
            if (scene == null)
            {
                scene = FindObjectOfType<XdeScene>();
            }
            if (scene.SimulationState == SIMULATION_STATE.UNINITIALIZED)
            {
                failed = true;
                failureStep = lastStep;
                // Set after failed is true, so later SetRatio calls keep this colour until
                // StartSimulation.
                image.color = failureColor;
            }
        }

        private void ResetMessage()
        {
            if (text != null)
            {
                text.text = defaultText;
            }
            SetRatio(1);
        }

        /// <summary>
        /// Wraps ResetMessage in a Task so it can be subscribed to OnPostConfiguration; it
        /// completes without waiting.
        /// </summary>
        private async Task ResetMessageAsync()
        {
            ResetMessage();
            await Task.FromResult(0);
        }

        /// <summary>
        /// Fill is the absolute ratio. Only exactly 1 counts as success, so -1 fills the bar but is
        /// coloured processingColor.
        /// </summary>
        private void SetRatio(float ratio)
        {
            if (image == null) return;

            image.fillAmount = Mathf.Abs(ratio);
            if(failed == false)
            {
                if (ratio == 1)
                {
                    image.color = successColor;
                }
                else
                {
                    image.color = processingColor;
                }
            }
        }

        /// <summary>
        /// Removes each handler Awake added, checking each source for null first.
        /// </summary>
        private void OnDestroy()
        {
            if (applicationManager != null)
            {
                applicationManager.ApplicationModeChanged -= OnApplicationModeChanged;
            }
            if (manager !=null)
            {
                manager.OnPostConfiguration -= ResetMessageAsync;
                manager.SimulationLoadingStart -= StartSimulation;
                manager.SimulationLoadingEnd -= EndSimulation;
            }
            if(bridge != null)
            {
                bridge.ProgressReport -= DisplayReport;
            }
        }
    }
}
