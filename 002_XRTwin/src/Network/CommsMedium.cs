/*
 * Two device descriptors for comms input and output, each valid only when its name is neither null
 * nor empty.
 */
namespace XRTwin.Network
{
    public struct CommsInputDevice
    {
        public string name;

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(name);
        }
    }

    public struct CommsOutputDevice
    {
        public string name;

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(name);
        }
    }
}
