/*
 * Popup that steps through the swept-volume components found under the scene objects and drives
 * recording and volume generation for the selected one. Awake caches the component list and the UI
 * references once, and OnEnable resets the selection to the first volume and redraws. The selected
 * position is kept as one-based text in the Id label, which the scroll handlers parse back, while
 * the selected component is held in a field. Each recording action passes that component's
 * transform to SweptVolumeManager and then refreshes which buttons can be pressed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;
using cysario.unity.math;
using xde;
using cysario.unity.kinematics;
using System.Globalization;
using UnityEngine.Assertions;

namespace RalmeTor.Studio.UI
{
    public class SweptVolumePopupSimulation : Popup
    {
        private ObjectManager objectManager;
        /// <summary>
        /// Collected once in Awake, so swept volumes added to the scene later are not listed by
        /// this popup.
        /// </summary>
        private XdeSweptVolume[] sweptVolumes;
        /// <summary>
        /// Stays null while the list is empty, because SetCurrentInternal rejects every index in
        /// that case.
        /// </summary>
        private XdeSweptVolume sweptVolume;
        private Text currentValue;
        private Text countValue;

        private Text targetName;
        private GameObject validPanel;
        private GameObject startRecordingButton;
        private GameObject completeRecordingButton;
        private GameObject stopRecordingButton;
        private GameObject generateRecordingButton;

        void Awake()
        {
            objectManager = FindObjectOfType<ObjectManager>();
            sweptVolumes = objectManager.sceneObjects.GetComponentsInChildren<XdeSweptVolume>();

            var containerPanel = transform.Find("Container").gameObject;
            currentValue = containerPanel.transform.Find("Id").GetComponent<Text>();
            countValue = containerPanel.transform.Find("Count").GetComponent<Text>();
            validPanel = containerPanel.transform.Find("Valid").gameObject;
            targetName = validPanel.transform.Find("Target").Find("TargetName").gameObject.GetComponentInChildren<Text>();
            startRecordingButton = validPanel.transform.Find("TrajectoryRecordButton").gameObject;
            completeRecordingButton = validPanel.transform.Find("TrajectoryCompleteButton").gameObject;
            stopRecordingButton = validPanel.transform.Find("TrajectoryStopRecordButton").gameObject;
            generateRecordingButton = validPanel.transform.Find("TrajectoryComputeButton").gameObject;
        }

        void OnEnable()
        {
            // Subscribed here and removed in OnDisable, so the hidden popup does not redraw on
            // target changes.
            objectManager.TargetChanged += RefreshPanels;
            // Each opening returns to the first volume. With no volumes this call does nothing,
            // and the Id label keeps its previous text.
            SetCurrent(1);
            RefreshPanels();
        }

        void OnDisable()
        {
            objectManager.TargetChanged -= RefreshPanels;
        }

        private void RefreshPanels()
        {
            validPanel.SetActive(sweptVolumes.Length > 0);

            targetName.text = sweptVolume != null ? sweptVolume.name : "";
            countValue.text = sweptVolumes.Length.ToString();

            RefreshButtons();
        }

        private void RefreshButtons()
        {
            // With no selection both flags read false, which leaves only the start button enabled.
            var isRecording = sweptVolume?.IsRecording ?? false;
            var hasRecord = sweptVolume?.HasRecord ?? false;

            // Example: while recording, only stop and generate are enabled. After a recording
            // exists, start, complete and generate are enabled.
            startRecordingButton.GetComponent<Button>().interactable = !isRecording;
            completeRecordingButton.GetComponent<Button>().interactable = !isRecording && hasRecord;
            stopRecordingButton.GetComponent<Button>().interactable = isRecording;
            generateRecordingButton.GetComponent<Button>().interactable = isRecording || hasRecord;
        }

        public void OnScrollDownTrajectorySweptVolume()
        {
            // The index lives only in the label text, and int.Parse throws if that text is not an
            // integer.
            var idx = int.Parse(currentValue.text, NumberFormatInfo.InvariantInfo);
            if (idx > 1)
            {
                SetCurrent(idx - 1);
            }
            RefreshPanels();
        }

        public void OnScrollUpTrajectorySweptVolume()
        {
            var idx = int.Parse(currentValue.text, NumberFormatInfo.InvariantInfo);
            // At the last of three volumes the label reads 3, so this check passes. SetCurrent(4)
            // then fails its range check, leaving the selection and label unchanged.
            if(idx > sweptVolumes.Length)
            {
                return;
            }
            SetCurrent(idx + 1);
            RefreshPanels();
        }
        
        protected void SetCurrent(int index)
        {
            if (SetCurrentInternal(index))
            {
                // The label changes only when the index was accepted, which keeps it in step with
                // sweptVolume.
                currentValue.text = index.ToString();
            }
        }

        private bool SetCurrentInternal(int index)
        {
            // Accepts one-based indices from 1 to Length; the index is converted to zero-based
            // below.
            var ret = index > 0 && index <= sweptVolumes.Length;
            if (ret)
            {
                sweptVolume = sweptVolumes[index-1];
            }
            return ret;
        }

        public async void OnStartRecord()
        {
            // A null transform is passed when nothing is selected. The buttons refresh only after
            // the awaited call finishes, so IsRecording and HasRecord reflect its outcome.
            await SweptVolumeManager.StartRecordingForSweptVolumeAsync(sweptVolume != null ? sweptVolume.transform : null);
            RefreshButtons();
        }

        public async void OnCompleteRecord()
        {
            await SweptVolumeManager.CompleteRecordingForSweptVolumeAsync(sweptVolume != null ? sweptVolume.transform : null);
            RefreshButtons();
        }

        public async void OnStopRecord()
        {
            await SweptVolumeManager.StopRecordingForSweptVolumeAsync(sweptVolume != null ? sweptVolume.transform : null);
            RefreshButtons();
        }

        public async void OnGenerateVolume()
        {
            await SweptVolumeManager.GenerateSweptVolumeAsync(sweptVolume != null ? sweptVolume.transform : null);
            RefreshButtons();
        }
    }
}
