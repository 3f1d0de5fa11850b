/*
 * Manages a swept-volume builder, which is an XdeSweptVolume component on the rigid body that owns
 * the selected part, and runs its computation. RefreshTargetPanel walks up from the selected part
 * to the nearest XdeRigidBody and caches that body's builder in sweptVolume. RefreshButtons and
 * the field refreshes all read that cache, so RefreshPanels has to run the target refresh first.
 * The handlers create or delete the builder and push the resolution and top-part settings through
 * SweptVolumeManager. OnComputeSweptVolume awaits the asynchronous computation, keeping the popup
 * in COMPUTING so the compute button stays disabled, while the progress callback updates the
 * button text.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Globalization;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    public class SweptVolumePopup : Popup
    {
        private enum STATUS { IDLE, COMPUTING}

        /// <summary>
        /// Starts as IDLE, the enum's default value. Only OnComputeSweptVolume changes it.
        /// </summary>
        STATUS computing;

        /// <summary>
        /// Accepts whitespace, a decimal point, a sign at either end and thousands separators, but
        /// no exponent, so "1e-3" is rejected.
        /// </summary>
        System.Globalization.NumberStyles numberStyle =
                System.Globalization.NumberStyles.AllowLeadingWhite |
                System.Globalization.NumberStyles.AllowTrailingWhite |
                System.Globalization.NumberStyles.AllowDecimalPoint |
                System.Globalization.NumberStyles.AllowLeadingSign |
                System.Globalization.NumberStyles.AllowTrailingSign |
                System.Globalization.NumberStyles.AllowThousands;
        private System.Globalization.CultureInfo cultureInfo =
            System.Globalization.CultureInfo.InvariantCulture;


        ObjectManager objectManager;

        XdeSweptVolume sweptVolume;

        GameObject targetPanel;
        GameObject validPanel;

        Text targetName;
        Text targetInfo;

        InputField sweptVolumeResolution;
        Button sweptVolumeGenerationButton;
        Text sweptVolumeGenerationText;
        Toggle sweptVolumeTargetOnly;

        GameObject createBuilderButton;
        GameObject deleteBuilderButton;

        GameObject trajectoryInfoPanel;
        Text trajectoryInfo;

        private System.Action<string, float> progressAction;

        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();

            targetPanel = transform.Find("Target").gameObject;
            validPanel = transform.Find("Valid").gameObject;

            targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
            targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

            sweptVolumeResolution = validPanel.transform.Find("Resolution").GetComponentInChildren<InputField>();

            sweptVolumeGenerationButton = validPanel.transform.Find("ComputeButton").GetComponent<Button>();
            sweptVolumeGenerationText = validPanel.transform.Find("ComputeButton").GetComponentInChildren<Text>();

            sweptVolumeTargetOnly = validPanel.transform.Find("OnlyTarget").GetComponentInChildren<Toggle>();

            createBuilderButton = validPanel.transform.Find("CreateBuilderButton").gameObject;
            deleteBuilderButton = validPanel.transform.Find("DeleteBuilderButton").gameObject;


            trajectoryInfoPanel = validPanel.transform.Find("TrajectoryInfo").gameObject;
            trajectoryInfo = trajectoryInfoPanel.GetComponentInChildren<Text>();

            // Progress callback for the computation. Only the "compute" operation is shown, and
            // any other operation name is ignored. p is a fraction, so 0.25 reads "COMPUTING
            // (25%)", and exactly 1 switches the label to "FINALIZING".
            progressAction = (op, p) =>
            {
                if (op == "compute")
                {
                    if (p == 1)
                    {
                        sweptVolumeGenerationText.text = "FINALIZING";
                    }
                    else
                    {
                        sweptVolumeGenerationText.text = string.Format("COMPUTING ({0}%)", p * 100);
                    }
                }
            };

        }


        void OnEnable()
        {
            objectManager.TargetChanged += new ObjectManager.TargetChangedHandler(RefreshPanels);
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= new ObjectManager.TargetChangedHandler(RefreshPanels);
        }


        private void RefreshButtons()
        {
            // With no target, the buttons keep whatever state they had.
            if(objectManager.CurrentTarget == null)
            {
                return;
            }

            XdeRigidBody xdeRigidBody = objectManager.CurrentTarget.GetComponentInParent<XdeRigidBody>();

            if (xdeRigidBody != null)
            {
                // The builder check is made on the rigid body's transform, so selecting any child
                // of the same body gives the same result.
                bool isValid = ObjectManager.IsPartValid<XdeSweptVolume>(xdeRigidBody.transform);

                // Compute is enabled only when a builder is cached and no computation is running.
                // The "COMPUTING" label set here is then overwritten by the progress callback
                // while the run continues.
                if (sweptVolume == null)
                {
                    sweptVolumeGenerationText.text = "COMPUTE";
                    sweptVolumeGenerationButton.interactable = false;
                }
                else if (computing == STATUS.IDLE)
                {
                    sweptVolumeGenerationText.text = "COMPUTE";
                    sweptVolumeGenerationButton.interactable = true;
                }
                else if (computing == STATUS.COMPUTING)
                {
                    sweptVolumeGenerationText.text = "COMPUTING";
                    sweptVolumeGenerationButton.interactable = false;
                }

                // Create and delete are never shown together; which one appears depends on whether
                // the body already has a builder.
                createBuilderButton.SetActive(!isValid);
                deleteBuilderButton.SetActive(isValid);

                float resolution = SweptVolumeManager.GetVoxelResolution(xdeRigidBody.transform);
                bool onlyTop = SweptVolumeManager.GetOnlyConsiderTopPart(xdeRigidBody.transform);

                trajectoryInfoPanel.SetActive(isValid);
                // Reads the settings back from SweptVolumeManager, giving for example
                // "(resolution: 0.01, only top:False)". The info panel is visible only when a
                // builder exists.
                trajectoryInfo.text = string.Format("(resolution: {0}, only top:{1})", resolution, onlyTop);
            }
        }


        private void RefreshPanels()
        {
            // RefreshTargetPanel must run first, because it sets the sweptVolume cache that the
            // other three refreshes read.
            RefreshTargetPanel(objectManager.CurrentTarget);
            RefreshButtons();
            RefreshSweptVolumeResolution();
            RefreshSweptVolumeTargetOnly();
        }


        private void RefreshTargetPanel(Transform target)
        {
            targetPanel.SetActive(target != null);
            targetName.text = target == null ? "" : target.name;

            // GetComponentInParent checks the part itself and then its ancestors. Unity's implicit
            // bool conversion treats a null or destroyed object as false, so no target, or no
            // body, leaves both values null.
            XdeRigidBody partRigidBody = target? target.gameObject.GetComponentInParent<XdeRigidBody>() : null;
            sweptVolume = partRigidBody? partRigidBody.GetComponent<XdeSweptVolume>() : null;

            targetInfo.text = partRigidBody ? "" : "Selected part must have a rigid body";
            // Without a rigid body the whole Valid panel is hidden, and the message above explains
            // why.
            validPanel.SetActive(partRigidBody != null);
        }


        private void RefreshSweptVolumeResolution()
        {
            if (sweptVolume == null)
            {
                // With no builder the field shows a default of 0.01, which OnCreateBuilder then
                // parses as the resolution for a new builder.
                sweptVolumeResolution.text = (0.01).ToString(cultureInfo.NumberFormat);
                return;
            }

            sweptVolumeResolution.text = sweptVolume.voxelRes.ToString(cultureInfo.NumberFormat);
        }


        private void RefreshSweptVolumeTargetOnly()
        {
            if (sweptVolume == null)
            {
                // With no builder the toggle resets to off, and OnCreateBuilder passes that value
                // on unless the user changes it.
                sweptVolumeTargetOnly.isOn = false;
                return;
            }

            sweptVolumeTargetOnly.isOn = sweptVolume.onlyConsiderTopPart;
        }


        public void OnCreateBuilder()
        {
            if(objectManager.CurrentTarget == null)
            {
                targetInfo.text = "Please select a valid top target";
                return;
            }

            XdeRigidBody partRigidBody = objectManager.CurrentTarget.GetComponentInParent<XdeRigidBody>();

            float resolution;
            // The else branch runs both when no rigid body is found and when the resolution text
            // does not parse. It shows the rigid-body message in either case.
            if (partRigidBody != null && float.TryParse(sweptVolumeResolution.text, numberStyle, cultureInfo, out resolution))
            {
                // Keeps the returned builder in the cache, so the following RefreshButtons enables
                // the compute button.
                sweptVolume = SweptVolumeManager.AddSweptVolumeToTarget(partRigidBody.transform);
                SweptVolumeManager.SetVoxelResolution(partRigidBody.transform, resolution);
                SweptVolumeManager.SetOnlyConsiderTopPart(partRigidBody.transform, sweptVolumeTargetOnly.isOn);
            }
            else
            {
                targetInfo.text = "Selected part must have a rigid body";
            }

            RefreshButtons();
        }


        public void OnDeleteBuilder()
        {
            if (objectManager.CurrentTarget == null)
            {
                targetInfo.text = "Please select a valid top target";
                return;
            }

            XdeRigidBody partRigidBody = objectManager.CurrentTarget.GetComponentInParent<XdeRigidBody>();

            if (partRigidBody != null)
            {
                SweptVolumeManager.RemoveSweptVolumeFromTarget(partRigidBody.transform);
                // Clearing the cache disables the compute button and makes the setting handlers
                // return early.
                sweptVolume = null;
            }
            else
            {
                targetInfo.text = "Selected part must have a rigid body";
            }

            RefreshButtons();
        }


        public void OnSetResolution()
        {
            if (sweptVolume == null)
            {
                return;
            }

            float resolution;
            // If the parse fails, TryParse sets resolution to 0. The clamp below raises that to
            // the 0.001 minimum, as it does for "0.0005" or "-1", and rewrites the field to show
            // "0.001".
            float.TryParse(sweptVolumeResolution.text, numberStyle, cultureInfo, out resolution);

            if (resolution < 0.001f)
            {
                resolution = 0.001f;
                sweptVolumeResolution.text = resolution.ToString(cultureInfo.NumberFormat);
            }

            SweptVolumeManager.SetVoxelResolution(sweptVolume.transform, resolution);
        }


        public void OnSetTargetOnly()
        {
            if (sweptVolume == null)
            {
                return;
            }

            // Writes the toggle state to the cached builder immediately. There is no confirm step.
            SweptVolumeManager.SetOnlyConsiderTopPart(sweptVolume.transform, sweptVolumeTargetOnly.isOn);
        }


        public async void OnComputeSweptVolume()
        {
            if (sweptVolume == null)
            {
                return;
            }

            // Needs both a cached builder and a current target. The rigid body is looked up again
            // from the current target.
            if (objectManager.CurrentTarget == null)
            {
                targetInfo.text = "Please select a valid top target";
                return;
            }

            XdeRigidBody partRigidBody = objectManager.CurrentTarget.GetComponentInParent<XdeRigidBody>();

            if (partRigidBody != null)
            {
                // Setting COMPUTING before the refresh disables the compute button, so a second
                // run cannot be started from it while this one is being awaited.
                computing = STATUS.COMPUTING;
                RefreshButtons();

                // Points the builder at the rigid body found from the current target before the
                // computation starts.
                SweptVolumeManager.SetTarget(sweptVolume.transform, partRigidBody.transform);
                await SweptVolumeManager.ComputeSweptVolumeAsync(sweptVolume.transform, progressAction);

                // Runs once the awaited computation completes. It returns the button to "COMPUTE"
                // and enables it again if a builder is still cached.
                computing = STATUS.IDLE;
                RefreshButtons();
            }
            else
            {
                targetInfo.text = "Selected part must have a rigid body";
            }
        }
        
    }

}
