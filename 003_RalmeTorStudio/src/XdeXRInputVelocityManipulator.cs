/*
 * Turns two XR hand controllers into a velocity command each frame while the permission filter
 * allows it. Each frame, a controller that is not yet valid is searched for again, and the first
 * device that matches its hand is taken. When both controllers are valid, each controller's 2D
 * axis is read only while its primary2DAxisClick is pressed. Otherwise that axis counts as zero.
 * The four axis values go to the Twist components chosen in VelocityDoFs and are scaled by
 * linearScale or angularScale, and the whole Twist is handed to the velocity provider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;
using cysario.unity.math;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    [RequireComponent(typeof(XdeVelocityProvider))]
    public class XdeXRInputVelocityManipulator : MonoBehaviour, IXdePermissionUser
    {
        /// <summary>
        /// Object that provide the output velocity with the API writeJointVelocities
        /// </summary>
        public XdeVelocityProvider velocityProvider;

        /// <summary>
        /// Kept across frames and replaced only while isValid is false, e.g. after a controller
        /// disconnects.
        /// </summary>
        private InputDevice leftDevice;
        private InputDevice rightDevice;

        private const int AxisCount = 4;

        public enum VelocityDoF : int
        {
            LinearVelocityX = 0,
            LinearVelocityY = 1,
            LinearVelocityZ = 2,
            AngularVelocityX = 3,
            AngularVelocityY = 4,
            AngularVelocityZ = 5,
        }

        /// <summary>
        /// Entry i picks the Twist component driven by axis i: 0 left x, 1 left y, 2 right x, 3
        /// right y. Entries default to LinearVelocityX, so unset entries all write linear x, and
        /// the last of them wins.
        /// </summary>
        public VelocityDoF[] VelocityDoFs = new VelocityDoF[AxisCount];

        private IXdePermissionFilter permissionFilter;

        /// <summary>
        /// Reused every frame; a component that no entry selects keeps its last value, initially
        /// zero.
        /// </summary>
        private Twist velocity = new Twist(0, 0, 0, 0, 0, 0);

        public float linearScale = 1;
        public float angularScale = 1;

        private void Reset()
        {
            velocityProvider = GetComponent<XdeVelocityProvider>();
        }

        private void Awake()
        {
            UpdatePermission();
        }

        /// <summary>
        /// With no filter component, permission is granted.
        /// </summary>
        public bool CheckPermission()
        {
            bool permission = true;
            if (permissionFilter != null)
            {
                permission = permissionFilter.HasPermission();
            }
            return permission;
        }
        /// <summary>
        /// Looks the filter up again, so a filter added after Awake is picked up when this is
        /// called.
        /// </summary>
        public void UpdatePermission()
        {
            permissionFilter = GetComponent<IXdePermissionFilter>();
        }

        // Update is called once per frame
        private void Update()
        {
            if (!CheckPermission()) return;

            if (!leftDevice.isValid)
            {
                // Requires all three flags, so only hand-held controllers for the left hand match.
                InputDeviceCharacteristics desiredCharacteristics = InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.Left;
                List<InputDevice> foundDevices = new List<InputDevice>();
                InputDevices.GetDevicesWithCharacteristics(desiredCharacteristics, foundDevices);

                if (foundDevices.Count > 0)
                {
                    // Takes the first match only; other matching devices are ignored.
                    leftDevice = foundDevices[0];
                }
            }

            if (!rightDevice.isValid)
            {
                InputDeviceCharacteristics desiredCharacteristics = InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Right;
                List<InputDevice> foundDevices = new List<InputDevice>();
                InputDevices.GetDevicesWithCharacteristics(desiredCharacteristics, foundDevices);
                if (foundDevices.Count > 0)
                {
                    rightDevice = foundDevices[0];
                }
            }

            if (velocityProvider != null)
            {
                // Nothing is written until both hands are found, so a single controller sends no
                // velocity.
                if (leftDevice.isValid && rightDevice.isValid)
                {
                    leftDevice.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out bool leftClick);
                    rightDevice.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out bool rightClick);

                    // Axes 2*2 List
                    Vector2 leftVec = Vector2.zero;
                    // A released click leaves the vector at zero, which writes zero velocity for
                    // that stick's axes.
                    if(leftClick) leftDevice.TryGetFeatureValue(CommonUsages.primary2DAxis, out leftVec);
                    Vector2 rightVec = Vector2.zero;
                    if(rightClick) rightDevice.TryGetFeatureValue(CommonUsages.primary2DAxis, out rightVec);

                    for (int i = 0; i < VelocityDoFs.Length; i++)
                    {
                        // Indices of 4 or more keep 0, so extra entries in VelocityDoFs set their
                        // component to zero.
                        float axisValue = 0;

                        switch (i)
                        {
                            case 0:
                                axisValue = leftVec.x;
                                break;
                            case 1:
                                axisValue = leftVec.y;
                                break;
                            case 2:
                                axisValue = rightVec.x;
                                break;
                            case 3:
                                axisValue = rightVec.y;
                                break;
                        }

                        // For example, entry AngularVelocityZ at index 2 with angularScale 2 and
                        // right x = 0.3 sets angular z to 0.6. If two entries name the same
                        // component, the later index overwrites the earlier.
                        switch (VelocityDoFs[i])
                        {
                            case VelocityDoF.LinearVelocityX:
                                velocity.linearVelocity.x = (linearScale * axisValue);
                                break;
                            case VelocityDoF.LinearVelocityY:
                                velocity.linearVelocity.y = (linearScale * axisValue);
                                break;
                            case VelocityDoF.LinearVelocityZ:
                                velocity.linearVelocity.z = (linearScale * axisValue);
                                break;
                            case VelocityDoF.AngularVelocityX:
                                velocity.angularVelocity.x = (angularScale * axisValue);
                                break;
                            case VelocityDoF.AngularVelocityY:
                                velocity.angularVelocity.y = (angularScale * axisValue);
                                break;
                            case VelocityDoF.AngularVelocityZ:
                                velocity.angularVelocity.z = (angularScale * axisValue);
                                break;
                        }
                    }

                    // Sent every frame, including frames where all axes are zero.
                    velocityProvider.WriteVelocity(velocity);
                }
            }
        }
    }
}
