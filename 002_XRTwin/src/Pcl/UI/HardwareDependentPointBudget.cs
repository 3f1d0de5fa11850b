/*
 * Estimates how many points fit in video memory: the reported graphics memory is converted to
 * bytes and divided by 32 bytes per point.
 */
using UnityEngine;

namespace XRTwin.Pcl.UI
{
    public static class HardwareDependentPointBudget
    {
        public static uint Budget
        {
            get
            {
                uint l_pointBudget;
                long l_sizeMemory, l_sizePoint;
                l_sizeMemory = (long)SystemInfo.graphicsMemorySize * 1000000L;
                //byteSize of a point is 8 floats
                l_sizePoint = 8 * 4;
                // For 8192 MB this gives 8,192,000,000 / 32 = 256,000,000 points, clamped into the
                // uint range.
                l_pointBudget = (uint)Mathf.Clamp((l_sizeMemory / l_sizePoint), 0, uint.MaxValue);
                return l_pointBudget;
            }
        }
    }
}
