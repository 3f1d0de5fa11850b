/*
 * Abstract base for robot controller behaviours: exposes a gripper and a gripper controller, with
 * async setters and start, stop, lock and unlock operations that each return Task<bool>;
 * XdeRobotSimpleController implements it.
 */
using System.Threading.Tasks;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Robots
{
    public abstract class XdeRobotController : XdeBehaviour
    {
        public abstract XdeGripperController GripperController { get; }
        public abstract Task<bool> SetGripperControllerAsync(XdeGripperController value);
        public abstract XdeRobot Gripper { get; }
        public abstract Task<bool> SetGripperAsync(XdeRobot value);

        public abstract Task<bool> StartControllerAsync();
        public abstract Task<bool> StopControllerAsync();
        public abstract Task<bool> LockGripperAsync();
        public abstract Task<bool> UnlockGripperAsync();
    }
}
