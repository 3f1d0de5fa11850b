// Runs RalmeTor.Studio's start as the Unity host would: splash -> start screen -> the mode given as
// argument (PREPARATION by default) -> the main menu's scene loader popup saves the scene -> switch
// mode -> home -> quit, printing what the program logs.
using System;
using System.IO;
using RalmeTor.Studio;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandIn;

static class Program
{
    static int Main(string[] args)
    {
        var mode = args.Length > 0
            ? (ApplicationManager.ApplicationMode)Enum.Parse(typeof(ApplicationManager.ApplicationMode), args[0], true)
            : ApplicationManager.ApplicationMode.PREPARATION;
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        StudioScenes.Register(Path.Combine(bin, "Data"), Path.Combine(bin, "Resources"));
        SceneManager.sceneLoaded += (s, m) => Console.WriteLine("[host] scene loaded: " + s.name + " (" + m + ")");
        SceneManager.sceneUnloaded += s => Console.WriteLine("[host] scene unloaded: " + s.name);

        Console.WriteLine("[host] start");
        Host.Start(StudioScenes.Splash);
        if (!Host.RunUntil(() => UnityEngine.Object.FindObjectOfType<ApplicationStartScreen>() != null, 10))
            return Fail("the splash did not reach the start screen");

        string button = "StartScreen/ModeButtons/" + StudioScenes.ModeName(mode) + "Button";
        if (GameObject.Find(button) == null)
            return Fail("the start screen shows no " + StudioScenes.ModeName(mode) + " button for player " + ApplicationSettings.settings.playerId + " (Settings.xml)");
        File.Delete(ApplicationSettings.SettingsFile); // read by the start screen; the mode writes it again
        Console.WriteLine("[host] click " + StudioScenes.ModeName(mode));
        StudioScenes.Click(button);
        Host.Step(5);
        Console.WriteLine("[host] Settings.xml written: " + File.Exists(ApplicationSettings.SettingsFile) + " (" + ApplicationSettings.SettingsFile + ")");
        Console.WriteLine("[host] managers: ApplicationManager " + Found<ApplicationManager>() + ", ObjectManager " + Found<ObjectManager>()
            + ", ApplicationSettings " + Found<ApplicationSettings>() + ", PlayerManager " + Found<PlayerManager>()
            + ", SceneLoader " + Found<SceneLoader>() + ", ApplicationEvents " + Found<ApplicationEvents>());
        Console.WriteLine("[host] current mode: " + StudioScenes.ModeName(ApplicationManager.CurrentMode));

        Console.WriteLine("[host] open the scene loader popup from the main menu");
        StudioScenes.Click("GUI/MainMenu/PopupButtons/SceneButton");
        Console.WriteLine("[host] scene loader popup open: " + UnityEngine.Object.FindObjectOfType<RalmeTor.Studio.UI.SceneLoaderPopup>()?.IsOpen);
        var loader = UnityEngine.Object.FindObjectOfType<SceneLoader>();
        // the path the save file dialog would return
        string folder = Path.Combine(Path.GetTempPath(), "studio-example");
        Directory.CreateDirectory(folder);
        loader.scenePath = Path.Combine(folder, "scene.xbf");
        File.Delete(loader.scenePath);
        bool? saved = null;
        loader.SavingEnded += ok => saved = ok;
        Console.WriteLine("[host] press Save (scene path " + loader.scenePath + ")");
        StudioScenes.Click("GUI/Popups/SceneLoaderPopup/LoaderIdle/SaveButton");
        if (!Host.RunUntil(() => saved.HasValue, 300))
            return Fail("the scene was not saved");
        Console.WriteLine("[host] saved: " + saved + ", file exists: " + File.Exists(loader.scenePath) + ", popup says: "
            + GameObject.Find("GUI/Popups/SceneLoaderPopup/LoaderFinished/LoadingMessage").GetComponent<UnityEngine.UI.Text>().text.Replace("\n", " "));

        var other = mode == ApplicationManager.ApplicationMode.SIMULATION ? ApplicationManager.ApplicationMode.PREPARATION : ApplicationManager.ApplicationMode.SIMULATION;
        Console.WriteLine("[host] switch mode to " + StudioScenes.ModeName(other));
        StudioScenes.Click("GUI/ApplicationMenu/" + StudioScenes.ModeName(other) + "Button");
        Host.Step(2);
        Console.WriteLine("[host] current mode: " + StudioScenes.ModeName(ApplicationManager.CurrentMode));

        Console.WriteLine("[host] go home: the application menu opens the home popup, press Home");
        StudioScenes.Click("GUI/ApplicationMenu/HomeButton");
        StudioScenes.Click("GUI/Popups/HomePopup/HomeButton");
        Host.Step(2);
        Console.WriteLine("[host] back on the start screen: " + Found<ApplicationStartScreen>());

        Console.WriteLine("[host] quit");
        StudioScenes.Click("StartScreen/QuitButton");
        Host.Step();
        Console.WriteLine("[host] quit requested: " + Host.QuitRequested);
        return Host.QuitRequested ? 0 : Fail("no quit");
    }

    static bool Found<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>() != null;

    static int Fail(string why)
    {
        Console.WriteLine("[host] FAILED: " + why);
        return 1;
    }
}
