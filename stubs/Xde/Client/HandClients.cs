// Stands in for the XDE engine's skeleton trackers (the client components that couple a hand or
// human skeleton to its tracking device) and for the Leap Motion runtime. Plain stand-in: the
// engine accepts every attach of a simulated tracker; no Leap Motion sensor is connected, so it
// sees no hand and reports no palm pose.
using System.Collections.Generic;
using System.Threading.Tasks;
using cysario.unity.math;
using xde_types;

namespace xde.client.core
{
    public class SkeletonTracker : ClientComponent
    {
        public bool attached;

        public Task<bool> call_attachAsync() { attached = true; return Task.FromResult(true); }
        public Task<bool> call_detachAsync() { bool was = attached; attached = false; return Task.FromResult(was); }
    }
}

namespace xde.client.devices
{
    /// <summary>The Leap Motion runtime: the hand sides each sensor (by device id) sees.</summary>
    public static class LeapMotion
    {
        public static void read_hands(Dictionary<int, List<leap_hands>> hands) { hands.Clear(); }
        public static bool read_palm_pose(int deviceId, leap_hands side, ref Displacement pose) => false;
    }
}
