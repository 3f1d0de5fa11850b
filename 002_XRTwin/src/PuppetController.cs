using GARTATRO.RuntimeEditor;
using LS.XRSuite.DesignSystem.Runtime;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using RalmeTor.Core;
using XRTwin.AppLogic.Menu;
using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Common;

namespace XRTwin
{
    /// <summary>
    /// Implements commands for the puppet.
    /// </summary>
    public class PuppetController : MonoBehaviour, ICommandHandler
    {
        /// <summary>
        /// The command to toggle the puppet instantiation.
        /// </summary>
        private const string TOGGLE_PUPPET_INSTANTIATION_CMD = "toggle_puppet_instantiation";

        /// <summary>
        /// The XRApplication
        /// </summary>
        [SerializeField]
        private XRApplication m_application;

        /// <summary>
        /// The XdeScene
        /// </summary>
        [SerializeField]
        private XdeScene m_xdeScene;

        /// <summary>
        /// The human prefab
        /// </summary>
        [SerializeField]
        private GameObject m_puppetPrefab;

        /// <summary>
        /// The viewport controller used to retrieve the viewport anchor
        /// </summary>
        [SerializeField]
        private ViewportController m_viewportController;

        /// <summary>
        /// The viewport
        /// </summary>
        private IViewport m_viewport;

        /// <summary>
        /// The human shape
        /// </summary>
        private GameObject m_puppet;

        /// <summary>
        /// The initial position of the puppet.
        /// </summary>
        private Vector3 m_puppetInitialPosition;

        /// <summary>
        /// The initial rotation of the puppet.
        /// </summary>
        private Quaternion m_puppetInitialRotation;

        /// <summary>
        /// Gets the commands that this handler supports.
        /// </summary>
        /// <value>The commands.</value>
        public string[] Commands => new[] { TOGGLE_PUPPET_INSTANTIATION_CMD };

        /// <summary>
        /// Called when the component is enabled.
        /// </summary>
        private void OnEnable()
        {
            // Every subscription made here is undone in OnDisable, so enabling and disabling again
            // does not stack handlers.
            m_application.RegisterHandler(this);
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered += OnLauncherEnter;
            m_application.DataModel.Managers.Players.PlayerScenePartReplaced += OnPlayerScenePartReplaced;

            m_viewportController.ViewportSpawned += OnViewportSpawned;
            m_viewportController.ViewportDestroyed += OnViewportDestroyed;
        }

        /// <summary>
        /// Called when the component is disabled.
        /// </summary>
        private void OnDisable()
        {
            m_viewportController.ViewportSpawned -= OnViewportSpawned;
            m_viewportController.ViewportDestroyed -= OnViewportDestroyed;
            // Whatever viewport was stored is dropped, because ViewportDestroyed can no longer
            // reach this component once unsubscribed.
            m_viewport = null;

            m_application.UnregisterHandler(this);
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered -= OnLauncherEnter;
            m_application.DataModel.Managers.Players.PlayerScenePartReplaced -= OnPlayerScenePartReplaced;
        }

        /// <summary>
        /// Called when the player scene part is replaced.
        /// </summary>
        /// <param name="p_entity">The player entity.</param>
        private void OnPlayerScenePartReplaced(Data.PlayerEntity p_entity)
        {
            // If the puppet is currently active, revert opening it
            if (m_puppet != null)
            {
                // If a desktop player -> Show notificaton + revert to close puppet
                if (p_entity?.PlayerInfo?.playerRule != null && p_entity.PlayerInfo.playerRule.DisplayDevice == PlayerDevice.DisplayDevice.DESKTOP)
                {
                    // This goes through the notifying setter, so the toggle is expected to send
                    // the command again, and TogglePuppetInstantiation then removes the puppet.
                    // Without a viewport there is no toggle, so the puppet is removed directly.
                    if (m_viewport != null)
                        m_viewport.AddObject.SetToggleIsOn(TOGGLE_PUPPET_INSTANTIATION_CMD, false);
                    else
                        RemoveErgoPuppet();

                    ShowVrOnlyWarning();
                }
                else
                {
                    // A VR player replacing the scene part keeps the puppet but brings it back to
                    // its first pose.
                    ResetPuppet();
                }
            }
        }

        /// <summary>
        /// Called when a viewport is spawned.
        /// </summary>
        /// <param name="p_viewport">The viewport.</param>
        private void OnViewportSpawned(IViewport p_viewport)
        {
            m_viewport = p_viewport;
        }

        /// <summary>
        /// Called when the viewport is destroyed.
        /// </summary>
        private void OnViewportDestroyed()
        {
            m_viewport = null;
        }

        /// <summary>
        /// Validates the sender of the provided command if it can be executed.
        /// </summary>
        /// <param name="p_args">The arguments required for the validation.</param>
        /// <returns><c>true</c> if the sender can be safely executed, <c>false</c> otherwise.</returns>
        public bool Validate(MenuItemValidationArgs p_args)
        {
            // Allow all commands that can be executed for now
            return true;
        }

        /// <summary>
        /// Executes the command
        /// </summary>
        /// <param name="p_cmd">The command identifier</param>
        public void Execute(string p_cmd)
        {
            // Toggle puppet instantiation
            if (p_cmd == TOGGLE_PUPPET_INSTANTIATION_CMD)
            {
                TogglePuppetInstantiation();
            }
            else
            {
                // The log uses the PlayerController name even though this is PuppetController.
                Debug.LogWarning($"{nameof(PlayerController)}::{nameof(Execute)} : Unknown command {p_cmd}");
            }
        }

        /// <summary>
        /// Starts the simulation.
        /// </summary>
        public void StartSimulation()
        {
            // Instantiate the body parts (needs to be before simulation starts XDE scene context)
            if (m_puppet != null)
            {
                // Activation has to happen before the simulation starts the XDE scene context,
                // otherwise the body parts are not simulated. A puppet added while the simulation
                // is already running is therefore not simulated until the next start.
                m_xdeScene.ActivateGameObject(m_puppet.gameObject);
            }
            else
            {
                Debug.LogWarning($"{nameof(PlayerController)}::{nameof(StartSimulation)} : No puppet");
            }
        }

        /// <summary>
        /// Stops the simulation.
        /// </summary>
        public async Task StopSimulation()
        {
            // Delete the simulated body parts (needs to be after simulation ends to XDE scene context)
            if (m_puppet != null)
            {
                // The puppet has to leave the XDE scene context before it is destroyed and
                // recreated; resetting first would leave the XDE scene holding the old instance.
                await m_xdeScene.DeactivateGameObjectAsync(m_puppet, false);

                // Reset the puppet
                ResetPuppet();
            }
            else
            {
                // Returns a finished task when there is no puppet, so callers can always await
                // this method.
                await Task.CompletedTask;
            }
        }        

        /// <summary>
        /// Toggle puppet instantiation.
        /// </summary>
        private void TogglePuppetInstantiation()
        {            
            // Do not instantiate if puppet already there
            if (m_puppet == null)
            {
                // If a desktop player -> Show notificaton + revert to close puppet
                Data.PlayerEntity currentPlayer = m_application.DataModel.Managers.Players.CurrentPlayer;
                if (currentPlayer?.PlayerInfo?.playerRule != null && currentPlayer.PlayerInfo.playerRule.DisplayDevice == PlayerDevice.DisplayDevice.DESKTOP)
                {
                    ShowVrOnlyWarning();

                    // Deactivate the toggle
                    m_viewport?.AddObject.SetToggleIsOnWithoutNotify(TOGGLE_PUPPET_INSTANTIATION_CMD, false);
                }
                else // Show alpha warning + instantiate puppet + focus camera
                {
                    // Calculate puppet transform
                    CalculatePuppetTransformInFrontOfPlayer(out Vector3 puppetPosition, out Quaternion puppetRotation);
                    // These values are kept so that ResetPuppet and StopSimulation can bring the
                    // puppet back to where it first appeared.
                    m_puppetInitialPosition = puppetPosition;
                    m_puppetInitialRotation = puppetRotation;

                    // Instantiate the puppet
                    AddErgoPuppet(m_puppetInitialPosition, m_puppetInitialRotation);

                    // Focus the puppet
                    Bounds bounds = Interact.Immersion.DesktopNavigation.Focus.CalculateBounds(m_puppet.transform);
                    // The bounds come from m_puppet, so this must run after AddErgoPuppet has
                    // assigned it.
                    m_application.NavigationController.Focus(bounds, 0.1f);

                    // Show warning
                    ShowAlphaWarning();
                }               
            }
            else // Delete puppet
            {
                // A second toggle while a puppet exists always removes it; no desktop check
                // applies to removal.
                RemoveErgoPuppet();
            }
        }

        /// <summary>
        /// Shows the warning stating that the puppet only works for a VR player.
        /// </summary>
        private void ShowVrOnlyWarning()
        {
            ShowWarning("Puppet", "The Puppet is designed to work with a VR player.\n\nPlease switch to a VR player to instantiate it.");
        }

        /// <summary>
        /// Shows the alpha version warning.
        /// </summary>
        private void ShowAlphaWarning()
        {
            ShowWarning("Puppet - Alpha Version", "This is the first implementation of the Puppet feature, designed for VR player manipulation.\n\n" +
                " - Puppet changes are not saved to the project\n" +
                "- Puppet is editable only during simulation\n" +
                "- Puppet pose will reset at simulation end\n" +
                "- Puppet will not be recorded in the replay");
        }

        /// <summary>
        /// Shows a warning with the specified header and message.
        /// </summary>
        /// <param name="p_header">The header of the warning</param>
        /// <param name="p_message">The message of the warning</param>
        private void ShowWarning(string p_header, string p_message)
        {
            // Show a warning dialog
            Dialog dialog = m_application.WindowManager.CreateDialogWindow("warning");
            dialog.HeaderText = p_header;
            // Cancelling only closes the dialog; nothing else reacts to it.
            dialog.CancelAction = (Dialog p_sender, DialogCancelArgs _) => p_sender.Close(cancel: true);

            // FirstOrDefault returns null if the window holds no WarningDialog, and the next line
            // would then throw.
            WarningDialog dialogContent = dialog.GetDialogContent<WarningDialog>().FirstOrDefault();
            dialogContent.Init(m_application.IconLibrary.FetchDialog("warning").icon, "OK", null, p_message, "");
        }

        /// <summary>
        /// Called when the launcher is entered.
        /// </summary>
        private void OnLauncherEnter()
        {
            // Remove the ergo puppet
            RemoveErgoPuppet();
        }

        /// <summary>
        /// Adds the ergo puppet.
        /// </summary>
        /// <param name="p_position">The position.</param>
        /// <param name="p_rotation">The rotation.</param>
        private void AddErgoPuppet(Vector3 p_position, Quaternion p_rotation)
        {
            // Instantiate the puppet
            m_puppet = Instantiate(m_puppetPrefab, p_position, p_rotation);

            // Move it inside the simulation scene
            Scene simulationScene = SceneManager.GetSceneByName("MainScene");
            // The prefab is instantiated into the active scene; moving it into the scene named
            // "MainScene" ties its lifetime to that scene rather than to whichever scene happens
            // to be active. If no scene of that name is loaded, the returned Scene is invalid and
            // the move fails.
            SceneManager.MoveGameObjectToScene(m_puppet, simulationScene);
        }

        /// <summary>
        /// Calculates the puppet's position and rotation to make it face the player and be in front the player no matter the player display device.
        /// </summary>
        private void CalculatePuppetTransformInFrontOfPlayer(out Vector3 p_position, out Quaternion p_rotation)
        {
            Data.PlayerEntity currentPlayer = m_application.DataModel.Managers.Players.CurrentPlayer;
            if (currentPlayer == null || currentPlayer.ScenePart == null)
            {
                // With no current player or scene part, a fixed spot 2 m out on X and Z is used,
                // turned 180 degrees about Y.
                p_position = new Vector3(2f, 0f, 2f);
                p_rotation =  Quaternion.Euler(0f, 180f, 0f);
                return;
            }

            // Player
            Transform playerTransform = currentPlayer.ScenePart.transform;

            // Compute puppet transform
            float distance = 2.0f; // Distance from the player [m]
            // A desktop player's scene part sits at camera height, so 1.7 m is subtracted to put
            // the puppet on the ground; VR scene parts are used as they are. Example: a desktop
            // camera at (0, 1.7, 0) facing +Z gives a puppet at (0, 0, 2).
            Vector3 playerCameraAboveGround = playerTransform.position - (currentPlayer.PlayerInfo.playerRule.DisplayDevice == PlayerDevice.DisplayDevice.DESKTOP ? new Vector3(0, 1.7f, 0) : Vector3.zero);
            p_position = playerCameraAboveGround + playerTransform.forward * distance;
            // The player's rotation turned a further 180 degrees about Y makes the puppet face
            // back toward the player.
            p_rotation = playerTransform.rotation * Quaternion.Euler(0f, 180f, 0f);
        }

        /// <summary>
        /// Removes the instantiated ergo puppet.
        /// </summary>
        private void RemoveErgoPuppet()
        {
            // While the simulation runs, the puppet StartSimulation activated leaves the XDE scene
            // first, so the scene holds no destroyed object.
            if (m_xdeScene.SimulationState != SIMULATION_STATE.STOPPED)
                m_xdeScene.DeactivateGameObject(m_puppet);
            // Destroy immediately to not trigger OnHumanTrackeSelected that would update undesired parameters (e.g. reset default pose change)
            DestroyImmediate(m_puppet);
            // DestroyImmediate does not clear the field, and every other check relies on m_puppet
            // being null once the puppet is gone.
            m_puppet = null;
        }

        /// <summary>
        /// Resets the puppet to its initial transform.
        /// </summary>
        private void ResetPuppet()
        {
            if(m_puppet != null)
            {
                RemoveErgoPuppet();
                // Recreating from the prefab at the stored first transform is how every pose
                // change is discarded; the new instance is not activated in the XDE scene, so it
                // stays out of the simulation until StartSimulation runs again.
                AddErgoPuppet(m_puppetInitialPosition, m_puppetInitialRotation);
            }
        }
    }
}
