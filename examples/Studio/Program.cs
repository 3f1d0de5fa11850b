// Runs RalmeTor.Studio's start as the Unity host would: splash -> start screen -> the mode given as
// argument (PREPARATION by default) -> switch mode -> home -> quit, printing what the program logs.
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

        string button = "StartScreen/ModeButtons/" + char.ToUpper(mode.ToString()[0]) + mode.ToString().Substring(1).ToLower() + "Button";
        if (GameObject.Find(button) == null)
            return Fail("the start screen shows no " + mode + " button for player " + ApplicationSettings.settings.playerId + " (Settings.xml)");
        Console.WriteLine("[host] click " + mode);
        StudioScenes.Click(button);
        Host.Step(5);
        Console.WriteLine("[host] Settings.xml written: " + File.Exists(ApplicationSettings.SettingsFile) + " (" + ApplicationSettings.SettingsFile + ")");
        Console.WriteLine("[host] managers: ApplicationManager " + Found<ApplicationManager>() + ", ObjectManager " + Found<ObjectManager>()
            + ", ApplicationSettings " + Found<ApplicationSettings>() + ", PlayerManager " + Found<PlayerManager>());
        Console.WriteLine("[host] current mode: " + ApplicationManager.CurrentMode);

        Console.WriteLine("[host] open the home popup from the application menu");
        StudioScenes.Click("GUI/ApplicationMenu/HomeButton");
        Console.WriteLine("[host] home popup open: " + UnityEngine.Object.FindObjectOfType<RalmeTor.Studio.UI.HomePopup>()?.IsOpen);

        var other = mode == ApplicationManager.ApplicationMode.SIMULATION ? ApplicationManager.ApplicationMode.PREPARATION : ApplicationManager.ApplicationMode.SIMULATION;
        Console.WriteLine("[host] switch mode to " + other);
        StudioScenes.Click("GUI/ApplicationMenu/" + other + "Button");
        Host.Step(2);
        Console.WriteLine("[host] current mode: " + ApplicationManager.CurrentMode);

        Console.WriteLine("[host] go home (home popup)");
        if (UnityEngine.Object.FindObjectOfType<RalmeTor.Studio.UI.HomePopup>() == null)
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
