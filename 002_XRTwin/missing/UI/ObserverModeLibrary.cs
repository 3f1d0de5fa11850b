// XRTwin's own UI code, missing from the first commit: the asset listing the observation frames
// offered by the observer frame dialog, in list order.
using System;
using System.Collections.Generic;
using LS.XRSuite.UI;
using UnityEngine;

namespace XRTwin.UI
{
    [CreateAssetMenu(fileName = "ObserverModeLibrary", menuName = "XRTwin/Library/ObserverModes", order = 1)]
    public class ObserverModeLibrary : Library
    {
        [Serializable]
        public struct CameraFrameItem
        {
            public ManipulatorComplement.CameraFrame m_cameraFrame;
        }

        [SerializeField] private List<CameraFrameItem> m_cameraFrames = new List<CameraFrameItem>();

        public IEnumerable<CameraFrameItem> CameraFrames => m_cameraFrames;
    }
}
