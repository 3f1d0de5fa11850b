namespace Interact
{
    /// <summary>
    /// How a VR user moves by default: by teleporting, or by teleporting and moving continuously.
    /// XRTwin's project metadata stores it and the VR settings tab lists its values.
    /// </summary>
    public enum LocomotionMode
    {
        TELEPORTATION,
        HYBRID
    }
}
