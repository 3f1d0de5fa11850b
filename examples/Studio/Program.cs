// Runs RalmeTor.Studio's start as the Unity host would: splash -> start screen (the player the mode
// is for picked in its network panel: 2 for COLLABORATION, else 1) -> the mode given as argument
// (PREPARATION by default) -> the main menu's scene loader popup saves the scene -> switch mode ->
// home -> quit, then XRTwin's start (splash -> main scene in LAUNCHER behind the licence
// check -> a new project (the launcher's create button), its empty scene saved, picked and opened in
// DESIGN -> SIMULATION (the top bar's Play) on the physics server the scene starts (-xdePort, 5555 by
// default) -> DESIGN -> quit), printing what the program logs.
using System;
using System.IO;
using System.Linq;
using RalmeTor.Studio;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;

/// <summary>
/// Runs both start sequences in one process and turns them into one exit code. Fail prints the
/// reason and gives 1 at the first check that does not hold. Main otherwise returns whatever
/// XRTwinStart returns, so 0 means every checked step of both sequences held. Values that are only
/// printed, such as the managers found or the popup's message, never change the exit code.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        // The optional first argument is parsed without regard to case, so "simulation" and
        // "SIMULATION" both pick SIMULATION. A name that is not a member of ApplicationMode makes
        // Enum.Parse throw before the host starts.
        var mode = args.Length > 0
            ? (ApplicationManager.ApplicationMode)Enum.Parse(typeof(ApplicationManager.ApplicationMode), args[0], true)
            : ApplicationManager.ApplicationMode.PREPARATION;
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        // Scenes and resources are registered before Host.Start, because the splash and every
        // scene after it are built by the builders Register maps to their names.
        StudioScenes.Register(Path.Combine(bin, "Data"), Path.Combine(bin, "Resources"));
        // The log handlers are attached before the start, so the splash's own load already appears
        // in the output.
        SceneManager.sceneLoaded += (s, m) => Console.WriteLine("[host] scene loaded: " + s.name + " (" + m + ")");
        SceneManager.sceneUnloaded += s => Console.WriteLine("[host] scene unloaded: " + s.name);

        Console.WriteLine("[host] start");
        Host.Start(StudioScenes.Splash);
        // RunUntil's second argument bounds the wait. A false result means no
        // ApplicationStartScreen appeared within that bound, and the run stops with 1.
        if (!Host.RunUntil(() => UnityEngine.Object.FindObjectOfType<ApplicationStartScreen>() != null, 10))
            return Fail("the splash did not reach the start screen");

        // the player the mode is for, picked in the network panel: Collaboration is another player's than the first's
        int player = mode == ApplicationManager.ApplicationMode.COLLABORATION ? 2 : 1;
        Console.WriteLine("[host] pick player " + player + " (Settings.xml had player " + ApplicationSettings.settings.playerId + ")");
        // BuildStartScreen lists the options "1" to "4" in that order, so the option index is
        // player - 1. For example, COLLABORATION gives player 2, which picks option index 1, which
        // shows "2".
        StudioScenes.Pick("StartScreen/NetworkPanel/PlayerIdValue", player - 1);
        // ModeName drops the scene prefix, so PREPARATION gives
        // StartScreen/ModeButtons/PreparationButton. That is the name BuildStartScreen gives the
        // button for that mode.
        string button = "StartScreen/ModeButtons/" + StudioScenes.ModeName(mode) + "Button";
        if (GameObject.Find(button) == null)
            return Fail("the start screen shows no " + StudioScenes.ModeName(mode) + " button for player " + ApplicationSettings.settings.playerId);
        // The file is deleted after the pick and before the click. That ordering makes the
        // File.Exists line below report only a file written once the mode was chosen.
        File.Delete(ApplicationSettings.SettingsFile); // read by the start screen; the mode writes it again
        Console.WriteLine("[host] click " + StudioScenes.ModeName(mode));
        StudioScenes.Click(button);
        // Click posts the event and steps once. The five further steps give the mode scene's load
        // time to run before its managers are looked up.
        Host.Step(5);
        Console.WriteLine("[host] Settings.xml written: " + File.Exists(ApplicationSettings.SettingsFile) + " (" + ApplicationSettings.SettingsFile + ")");
        Console.WriteLine("[host] managers: ApplicationManager " + Found<ApplicationManager>() + ", ObjectManager " + Found<ObjectManager>()
            + ", ApplicationSettings " + Found<ApplicationSettings>() + ", PlayerManager " + Found<PlayerManager>()
            + ", SceneLoader " + Found<SceneLoader>() + ", ApplicationEvents " + Found<ApplicationEvents>());
        Console.WriteLine("[host] current mode: " + StudioScenes.ModeName(ApplicationManager.CurrentMode));

        Console.WriteLine("[host] open the scene loader popup from the main menu");
        // BuildMode names the scene loader popup's button SceneButton instead of following the
        // <Type>Button pattern. The button toggles popup 0 of the main menu, the scene loader
        // popup.
        StudioScenes.Click("GUI/MainMenu/PopupButtons/SceneButton");
        // When no SceneLoaderPopup exists, the null-conditional yields null, and the string
        // concatenation prints it as nothing.
        Console.WriteLine("[host] scene loader popup open: " + UnityEngine.Object.FindObjectOfType<RalmeTor.Studio.UI.SceneLoaderPopup>()?.IsOpen);
        var loader = UnityEngine.Object.FindObjectOfType<SceneLoader>();
        // the path the save file dialog would return
        string folder = Path.Combine(Path.GetTempPath(), "studio-example");
        Directory.CreateDirectory(folder);
        // Setting scenePath directly takes the place of the file dialog. The old file is deleted
        // next, so File.Exists afterwards can only see what this save wrote.
        loader.scenePath = Path.Combine(folder, "scene.xbf");
        File.Delete(loader.scenePath);
        // saved stays null until SavingEnded fires. The wait therefore ends on either outcome, and
        // the printed value tells success from failure.
        bool? saved = null;
        loader.SavingEnded += ok => saved = ok;
        Console.WriteLine("[host] press Save (scene path " + loader.scenePath + ")");
        StudioScenes.Click("GUI/Popups/SceneLoaderPopup/LoaderIdle/SaveButton");
        if (!Host.RunUntil(() => saved.HasValue, 300))
            return Fail("the scene was not saved");
        Console.WriteLine("[host] saved: " + saved + ", file exists: " + File.Exists(loader.scenePath) + ", popup says: "
            + GameObject.Find("GUI/Popups/SceneLoaderPopup/LoaderFinished/LoadingMessage").GetComponent<UnityEngine.UI.Text>().text.Replace("\n", " "));

        // The mode switched to always differs from the current one: SIMULATION goes back to
        // PREPARATION, and every other mode goes to SIMULATION. With no argument, the run goes
        // from Preparation to Simulation.
        var other = mode == ApplicationManager.ApplicationMode.SIMULATION ? ApplicationManager.ApplicationMode.PREPARATION : ApplicationManager.ApplicationMode.SIMULATION;
        Console.WriteLine("[host] switch mode to " + StudioScenes.ModeName(other));
        StudioScenes.Click("GUI/ApplicationMenu/" + StudioScenes.ModeName(other) + "Button");
        Host.Step(2);
        Console.WriteLine("[host] current mode: " + StudioScenes.ModeName(ApplicationManager.CurrentMode));

        Console.WriteLine("[host] go home: the application menu opens the home popup, press Home");
        StudioScenes.Click("GUI/ApplicationMenu/HomeButton");
        // Each click runs in its own step. The home popup opened by the first click is therefore
        // active when the second click reaches its HomeButton, which the popup's spec wires to
        // OnGoBackHome.
        StudioScenes.Click("GUI/Popups/HomePopup/HomeButton");
        Host.Step(2);
        Console.WriteLine("[host] back on the start screen: " + Found<ApplicationStartScreen>());

        Console.WriteLine("[host] quit");
        StudioScenes.Click("StartScreen/QuitButton");
        Host.Step();
        Console.WriteLine("[host] quit requested: " + Host.QuitRequested);
        // The second sequence runs only when the first one's quit request reached the host.
        if (!Host.QuitRequested)
            return Fail("no quit");
        return XRTwinStart(bin);
    }

    // XRTwin's build: its splash opens the start scene, XRTwin's main scene, whose ApplicationController
    // starts the application in LAUNCHER while the licence check runs (the refusing licence server).
    static int XRTwinStart(string bin)
    {
        Console.WriteLine("[host] XRTwin: start");
        // Host.Reset runs before the new paths, log handlers and scene registrations, which are
        // all made afresh for the second application. The handlers are added again here rather
        // than reused from Main.
        Host.Reset();
        Host.SetPaths(Path.Combine(bin, "Data"), Path.Combine(bin, "Persistent"));
        SceneManager.sceneLoaded += (s, m) => Console.WriteLine("[host] scene loaded: " + s.name + " (" + m + ")");
        SceneManager.sceneUnloaded += s => Console.WriteLine("[host] scene unloaded: " + s.name);
        XRTwin.Example.XRTwinScenes.Register();
        Host.Start(XRTwin.Example.XRTwinScenes.Splash);
        // The start scene is recognised by the name in ApplicationManager.StartScene, the same
        // constant the Studio's own scene registration uses.
        if (!Host.RunUntil(() => SceneManager.GetSceneByName(ApplicationManager.StartScene).isLoaded, 10))
            return Fail("XRTwin's splash did not reach the start scene");
        var main = XRTwin.Example.XRTwinScenes.Started(Path.Combine(Path.GetTempPath(), "xrtwin-example", "Projects"));
        var app = main.Application;
        // The licence wait's result is not checked. A status still UNKNOWN after it is simply
        // printed below.
        Host.RunUntil(() => app.License.Status.state != LicenseManager.LicenseState.UNKNOWN, 100);
        Console.WriteLine("[host] XRTwin mode: " + app.CurrentMode + ", network: " + app.CurrentNetworkMode);
        Console.WriteLine("[host] XRTwin licence: " + app.License.Status.state + " (" + app.License.Status.reason + "); group session available: "
            + app.FeatureRegistry.IsFeatureAvailable(XRTwin.AppLogic.FeatureRegistry.Feature.CREATE_GROUP_SESSION));
        Console.WriteLine("[host] XRTwin: the launcher's create button");
        bool saved = false;
        // Each event flag is subscribed before the click that leads to it. An event raised during
        // that click's own step is therefore not missed.
        main.Serialization.SceneSaved += () => saved = true;
        var launcher = UnityEngine.Object.FindObjectOfType<XRTwin.XRLauncherController>();
        StudioScenes.Click(UnityEngine.Object.FindObjectOfType<GARTATRO.XRSuite.UI.LauncherController>().transform.Find("CreateProject").gameObject);
        // Each check sleeps 5 ms of wall-clock time before reading the flag. This wait's result is
        // ignored; the project path printed next shows whether a project was created and saved.
        Host.RunUntil(() => { System.Threading.Thread.Sleep(5); return saved; }, 2000);
        Console.WriteLine("[host] XRTwin project: " + main.Projects.CurrentProject?.Path);
        Console.WriteLine("[host] XRTwin: the project picked in the launcher's list, then Open (DESIGN)");
        bool loaded = false;
        main.Serialization.SceneLoaded += () => loaded = true;
        // The launcher item is matched by the current project's Guid. Single throws when no item
        // carries it, or when more than one does.
        StudioScenes.Click(launcher.Items.Single(item => item.Item.Guid == main.Projects.CurrentProject.Guid).gameObject);
        StudioScenes.Click(UnityEngine.Object.FindObjectOfType<XRTwin.UI.XRTwinLauncherItemInfo>().transform.Find("m_openProjectButton").gameObject);
        if (!Host.RunUntil(() => { System.Threading.Thread.Sleep(5); return loaded && app.CurrentMode == XRTwin.XRApplicationMode.DESIGN; }, 2000))
            return Fail("the project did not open in DESIGN");
        Console.WriteLine("[host] XRTwin: the top bar's Play (gotosimulation)");
        StudioScenes.Click(main.TopBar.PlayButton.gameObject);
        // Play toggles: the same top bar button enters SIMULATION here and leaves it below. Both
        // waits also require the mode machine to stop Processing, so the mode has settled and is
        // not just being entered.
        if (!Host.RunUntil(() => { System.Threading.Thread.Sleep(5); return app.CurrentMode == XRTwin.XRApplicationMode.SIMULATION && !app.ApplicationModeMachine.Processing; }, 2000))
            return Fail("SIMULATION was not entered");
        var server = main.XdeServer.ClientDescription;
        Console.WriteLine("[host] XRTwin mode: " + app.CurrentMode + ", physics server: " + (server.useEmbeddedServer ? "embedded" : "executable")
            + " on " + server.connection.serverAddress + ":" + server.connection.serverPort);
        Console.WriteLine("[host] XRTwin: the top bar's Play again (stopsimulation)");
        StudioScenes.Click(main.TopBar.PlayButton.gameObject);
        if (!Host.RunUntil(() => { System.Threading.Thread.Sleep(5); return app.CurrentMode == XRTwin.XRApplicationMode.DESIGN && !app.ApplicationModeMachine.Processing; }, 2000))
            return Fail("SIMULATION was not left");
        Console.WriteLine("[host] XRTwin mode: " + app.CurrentMode);
        Console.WriteLine("[host] XRTwin: quit");
        UnityEngine.Application.Quit();
        Host.Step();
        Console.WriteLine("[host] quit requested: " + Host.QuitRequested);
        // The exit code is 0 only when the quit request reached the host after the final step.
        return Host.QuitRequested ? 0 : Fail("no quit");
    }

    /// <summary>
    /// True when at least one loaded object of type T exists.
    /// </summary>
    static bool Found<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>() != null;

    static int Fail(string why)
    {
        Console.WriteLine("[host] FAILED: " + why);
        return 1;
    }
}
