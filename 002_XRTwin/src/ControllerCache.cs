/*
 * Gathers references to the application's main controllers in one serializable struct, so Unity
 * can store them as fields and code can reach them through a single value. Because it is a struct,
 * copying it copies the references, and setting a field on a copy leaves the original unchanged.
 */
using GARTATRO.RuntimeEditor;
using UnityEngine;
using RalmeTorStudio = RalmeTor.Studio;

namespace XRTwin {
/// <summary>
/// Serializable lets Unity show and save these fields inside the component that holds the struct.
/// </summary>
[System.Serializable]
public struct ControllerCache {
    public XRTopBar                                 topBar;
    public ApplicationStartServers                  applicationStartServers;
    public SceneObjectController                    sceneController;
    public PlayerController                         playerController;
    public SimulationController                     simulationController;
    public Physics.UI.PhysicsController             physicsController;
    public EnvironmentController                    environmentController;
    public Physics.UI.ScenarioController            scenarioController;
    public ToolsController                          toolsController;
    public Settings.SettingsController              settingsController;
    public DialogManager                            dialogManager;
    public MainWindowController                     mainWindowController;
    public ReplayController                         replayController;
    /// <summary>
    /// The global:: prefix skips the enclosing XRTwin namespace, so this names the top-level
    /// Network namespace rather than XRTwin.Network.
    /// </summary>
    public global::Network.CommsController          commsController;
    public Data.ResourceController                  resourceController;
    /// <summary>
    /// Uses the alias from the using directive, so this is RalmeTor.Studio.CheckerManager.
    /// </summary>
    public RalmeTorStudio.CheckerManager           checkerManager;
    public CursorSkinController                     cursorSkinController;
    public DesktopNavigation                        desktopNavigation;
    public Network.NetworkEntitiesSynchronizer      networkEntitySynchronizer;
    public AppLogic.Scene.SceneSerializationController       sceneSerializationController;

}
}
