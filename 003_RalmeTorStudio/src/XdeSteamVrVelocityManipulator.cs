using System;
using System.Collections.Generic;
using UnityEngine;
using cysario.unity.math;
using cysario.unity.tools;
using RalmeTor.Core;
using RalmeTor.Robots;

namespace RalmeTor.Studio
{
    [RequireComponent(typeof(XdeVelocityProvider))]
    public class XdeSteamVrVelocityManipulator : MonoBehaviour
    {
        /// <summary>
        /// Object that provide the output velocity with the API writeJointVelocities
        /// </summary>
        public XdeVelocityProvider velocityProvider;

        private XdeScene xdeScene;

        /// <summary>
        /// Take in count only 2 gamepads per client (all local devices)
        /// </summary>
        private const int AxisCount = 4;//2 gamepads per client in this case (all devices are local)

        public enum VelocityDoF : int
        {
            LinearVelocityX = 0,
            LinearVelocityY = 1,
            LinearVelocityZ = 2,
            AngularVelocityX = 3,
            AngularVelocityY = 4,
            AngularVelocityZ = 5,
        }

        public VelocityDoF[] VelocityDoFs = new VelocityDoF[AxisCount];

        private Twist velocity = new Twist(0, 0, 0, 0, 0, 0);

        public float linearScale = 1;
        public float angularScale = 1;

        [Obsolete][HideInInspector] public string clientId = "";

        private IXdePermissionFilter permissionFilter;

        private bool CheckPermission()
        {
            bool permission = true;
            if(permissionFilter != null)
            {
                permission = permissionFilter.HasPermission();
            }
            return permission;
        }


        private void Reset()
        {
            velocityProvider = GetComponent<XdeVelocityProvider>();
        }

        private void Awake()
        {
            xdeScene = FindObjectOfType<XdeScene>();
            permissionFilter = GetComponent<IXdePermissionFilter>();
        }


        private void Start()
        {
#if !STEAM_VR_OLD && !STEAM_VR
            Debug.LogWarning("Warning ! You must add STEAM_VR_OLD or STEAM_VR scripting define symbol (Player Settings -> Other Settings) to use the SteamVRManipulator.");
#endif
        }


        // Update is called once per frame
        private void Update()
        {
            if (!CheckPermission()) return;
            if (xdeScene == null || xdeScene.SimulationState != SIMULATION_STATE.SIMULATION) return;

            if (velocityProvider != null)
            {

                // Axes 2*2 List
                Vector2 leftVec = Vector2.zero;
                Vector2 rightVec = Vector2.zero;

                for (int i = 0; i < VelocityDoFs.Length; i++)
                {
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

                velocityProvider.WriteVelocity(velocity);
            }
        }
    }
}
