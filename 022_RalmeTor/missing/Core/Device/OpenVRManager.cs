using UnityEngine;

namespace RalmeTor.Core.Device
{
    /// <summary>The OpenVR devices the scene reads (injected into the Studio's TrackerManager):
    /// an unregistered tracker transform stops following its device.</summary>
    public class OpenVRManager
    {
        public void Unregister(OpenVRTransform trackerDevice)
        {
            if (trackerDevice != null)
                trackerDevice.enabled = false;
        }
    }
}
