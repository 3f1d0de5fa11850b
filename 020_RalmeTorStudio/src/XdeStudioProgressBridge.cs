/*
 * Converts operation start and end notifications from the injected XsmClient into ProgressReport
 * events that carry a stage and a fraction from 0 to 1. The field current holds the stage of the
 * most recently started operation. The end handler and the server progress stream both report
 * against current, so their values are attributed to whichever operation started last.
 */
using RalmeTor.Core;
using xde;
using UnityEngine;
using Zenject;

namespace RalmeTor.Studio
{
    public class XdeStudioProgressBridge : MonoBehaviour
    {
        [Inject]
        private XdeNetwork.XsmClient xsmClient;

        public enum STARTING_OPERATION
        {
            NONE, CREATE_COMPONENTS, SENDING, CREATING, CONFIGURING, REGISTERING, STOPPING, UNREGISTERING, CLEARING,
            /// <summary>
            /// The second row are aliases holding the same values as the first, so each alias
            /// compares equal to its partner.
            /// </summary>
            RESET = NONE, URDF_PREPARATION = CREATE_COMPONENTS, URDF_SENDING = SENDING, XDE_CREATION = CREATING, XDE_CONFIGURATION = CONFIGURING, XDE_REGISTER = REGISTERING, XDE_STOP = STOPPING, XDE_UNREGISTER = UNREGISTERING, MULTIPLAYER_CLEANING = CLEARING
        }

        public delegate void ProgressPublisher(STARTING_OPERATION type, float value) ;

        public event ProgressPublisher ProgressReport;

        private STARTING_OPERATION current;
        private int indexMesh;
        private int numMeshTotal = -1;

        /// <summary>
        /// Zenject runs this [Inject] method after field injection, so xsmClient is already set
        /// when the handlers subscribe.
        /// </summary>
        [Inject]
        private void RegisterEvents()
        {
            numMeshTotal = -1;
            xsmClient.OnOperationStarted += (string op) => {
                float value = 0f;
                // Trimesh progress counts two steps per mesh collider, create then update. With 4
                // colliders, mesh 0 reports 0 and 0.125, mesh 1 reports 0.25 and 0.375, and so on.
                // The collider count is taken on the first CREATE_TRIMESH after numMeshTotal is
                // reset to -1.
                if (op == "CREATE_TRIMESH")
                {
                    if(numMeshTotal == -1)
                    {
                        indexMesh = 0;
                        numMeshTotal = FindObjectsOfType<XdeMeshCollider>().Length;
                    }
                    value = (indexMesh * 2) / (numMeshTotal * 2.0f);
                    current = STARTING_OPERATION.CREATE_COMPONENTS;
                }
                else if (op == "UPDATE_TRIMESH")
                {
                    value = (indexMesh * 2 + 1) / (numMeshTotal * 2.0f);
                    current = STARTING_OPERATION.CREATE_COMPONENTS;
                    indexMesh++;
                }
                else if (op == "SEND_SCENE")
                {
                    current = STARTING_OPERATION.SENDING;
                }
                else if (op == "CREATE_COMPONENTS")
                {
                    current = STARTING_OPERATION.CREATING;
                }
                else if (op == "CONFIGURE_COMPONENTS")
                {
                    current = STARTING_OPERATION.CONFIGURING;
                }
                else if (op == "REGISTER_COMPONENTS")
                {
                    current = STARTING_OPERATION.REGISTERING;
                }
                else if (op == "STOP_SIMULATION")
                {
                    current = STARTING_OPERATION.STOPPING;
                }
                else if (op == "UNREGISTER_COMPONENTS")
                {
                    current = STARTING_OPERATION.UNREGISTERING;
                }
                else if (op == "CLEAR_SCENE")
                {
                    // Resetting the total makes the next first CREATE_TRIMESH recount the
                    // colliders and restart indexMesh at 0.
                    numMeshTotal = -1;
                    current = STARTING_OPERATION.CLEARING;
                }
                else
                {
                    current = STARTING_OPERATION.NONE;
                }
                ProgressReport?.Invoke(current, value);
            };

            xsmClient.OnOperationEnded += (string op) => {
                // Trimesh operations are excluded so the per-mesh fractions aren't interrupted by
                // 1.0 after every step; every other operation reports 1.0 under current.
                if (op != "CREATE_TRIMESH" && op != "UPDATE_TRIMESH")
                {
                    if (ProgressReport != null)
                    {
                        ProgressReport?.Invoke(current, 1.0f);
                    }
                }
            };

            // On each server connection, ratios published on xsm.operation.progress are forwarded
            // under the current stage.
            xsmClient.OnServerConnection += async () => {
                await xsmClient.xsmClient.bind_publish<float>("xsm.operation.progress", (ratio) => {
                    ProgressReport?.Invoke(current, ratio);
                });
            };
        }
    }
}
