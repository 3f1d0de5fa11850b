/*
 * Reports whether a process is still alive by looking it up again by its id; an id that is no
 * longer found counts as not running.
 */
using System.Diagnostics;
using UnityEngine;

namespace XRTwin
{
    public static  class ProcessExtention
    {
        public static bool IsRunning(this Process p_process)
        {
            try
            {
                if (Process.GetProcessById(p_process.Id).HasExited)
                {
                    return false;
                }
            }
            catch (System.ArgumentException)
            {
                return false;
            }
            return true;
        }
    }
}
