/*
 * Three connection outcomes: still waiting, succeeded or failed.
 */
namespace XRTwin
{
    public enum ConnectionState
    {
        WAITING = 0,
        SUCCESS = 1,
        FAIL = 2,
    }
}
