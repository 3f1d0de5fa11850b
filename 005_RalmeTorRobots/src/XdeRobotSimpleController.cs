/*
 * Implements XdeRobotController by forwarding to the injected UCRobotSimpleController. The gripper
 * and gripper-controller setters return true at once when the value is unchanged, store the value
 * locally without asking when there is no component, and otherwise store it only when the
 * component reports success. Start, stop, lock and unlock return the component's result; with no
 * component, start, lock and unlock return false while stop returns true.
 */
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using RalmeTor.Core;
using RalmeTor.Core.Component;
using RalmeTor.Robots.Component;

namespace RalmeTor.Robots
{
    [AddComponentMenu("XDE/Robots/Xde Robot Simple Controller")]
    public class XdeRobotSimpleController : XdeRobotController
    {
        /// <summary>
        /// Methods here test only for null, not for a ClientComponent as HasComponent does
        /// elsewhere.
        /// </summary>
        [Inject] UCRobotSimpleController component;
        public bool connectAtStartup = true;

        public XdeRobot core;
        public XdeRobot gripper;
        public XdeGripperController gripperController;

        public override IUnityComponent UnityComponent => component;

        [Inject]
        void Register()
        {
            if (EnabledInHierarchy(this))
            {
                component.RegisterBehaviour(this);
            }
        }

        public override XdeGripperController GripperController => gripperController;

        public async void SetGripperController(XdeGripperController value)
        {
            await SetGripperControllerAsync(value);
        }

        public override async Task<bool> SetGripperControllerAsync(XdeGripperController value)
        {
            // Equality short-circuits without a component call, including when both are null.
            if (gripperController == value)
            {
                return true;
            }

            // True when there is no component, so the value is stored locally only.
            var res = component == null;
            if (!res)
            {
                res = await component.SetGripperController(value);
            }

            if (res)
            {
                gripperController = value;
                return true;
            }

            return false;
        }

        public override XdeRobot Gripper => gripper;

        public async void SetGripper(XdeRobot value)
        {
            await SetGripperAsync(value);
        }

        public override async Task<bool> SetGripperAsync(XdeRobot value)
        {
            if (gripper == value)
            {
                return true;
            }

            var res = component == null;
            if (!res)
            {
                res = await component.SetGripper(value);
            }

            if (res)
            {
                gripper = value;
                return true;
            }

            // Only the gripper setter logs on failure; the gripper-controller setter just returns
            // false.
            Debug.LogError("Could not change gripper");
            return false;
        }

        public async void StartController()
        {
            await StartControllerAsync();
        }

        public override async Task<bool> StartControllerAsync()
        {
            // Starts false without a component, so no start is reported.
            var res = component != null;
            if (res)
            {
                res = await component.StartController();
            }

            return res;
        }

        public async void StopController()
        {
            await StopControllerAsync();
        }

        public override async Task<bool> StopControllerAsync()
        {
            // Starts true without a component, so stop reports success without any call.
            var res = component == null;
            if (!res)
            {
                res = await component.StopController();
            }

            return res;
        }

        public override async Task<bool> UnlockGripperAsync()
        {
            // Lock and unlock both report false when there is no component.
            var res = component != null;
            if (res)
            {
                res = await component.UnlockGripper();
            }
            return res;
        }

        public override async Task<bool> LockGripperAsync()
        {
            var res = component != null;
            if (res)
            {
                res = await component.LockGripper();
            }
            return res;
        }
    }
}
