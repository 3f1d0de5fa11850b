using System;
using System.IO;
using RalmeTor.Studio.UI;
using RuntimeInspectorNamespace;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityStandIn;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>
    /// The program started as examples/Studio starts it (StudioScenes, the installed data folder
    /// bin/Data holding the report templates): splash -> start screen (player 1) -> a mode. Jobs
    /// then go through the popups' controls: buttons and toggles clicked, fields typed in and left,
    /// dropdowns' options picked, sliders moved; a file dialog's answer is set in the path it would
    /// set. Dir holds the files the user picks.
    /// </summary>
    public abstract class StudioStart : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "studio-job-" + Guid.NewGuid().ToString("N"));

        protected StudioStart()
        {
            Host.Reset();
            Debug.WriteToConsole = false;
            Directory.CreateDirectory(Dir);
        }

        public virtual void Dispose()
        {
            Host.Reset();
            Debug.WriteToConsole = true;
            Directory.Delete(Dir, true);
        }

        protected static void Start(Mode mode)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            StudioScenes.Register(Path.Combine(bin, "Data"), Path.Combine(bin, "Resources"));
            ApplicationSettings.settings.playerId = 1; // no Settings.xml left by another start: player 1's start screen
            ApplicationSettings.settings.players.Clear(); // nor its saved players
            XdeNetwork.ClientSettings.getClientSettings().desc = new XdeNetwork.ClientDescription(); // a new process's engine client
            File.Delete(ApplicationSettings.SettingsFile);
            Host.Start(StudioScenes.Splash);
            Host.RunUntil(() => UnityEngine.Object.FindObjectOfType<ApplicationStartScreen>() != null, 10);
            StudioScenes.Click("StartScreen/ModeButtons/" + StudioScenes.ModeName(mode) + "Button");
            Host.Step(5);
        }

        protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

        /// <summary>Opens the popup from its button in the menu (MainMenu or the mode's menu).</summary>
        protected static T Open<T>(string menu) where T : Popup
        {
            StudioScenes.Click("GUI/" + menu + "/PopupButtons/" + (typeof(T) == typeof(SceneLoaderPopup) ? "SceneButton" : typeof(T).Name + "Button"));
            Host.Step();
            var popup = GameObject.Find("GUI/Popups/" + typeof(T).Name).GetComponent<T>();
            Xunit.Assert.True(popup.IsOpen);
            return popup;
        }

        /// <summary>Steps frames, the program's awaited continuations running between them, until done holds.</summary>
        protected static bool Until(Func<bool> done, int frames = 2000) =>
            Host.RunUntil(() => { System.Threading.Thread.Sleep(1); return done(); }, frames);

        /// <summary>The Simulation mode, from the application menu, starts the simulation (ApplicationEvents).</summary>
        protected static void StartSimulation()
        {
            StudioScenes.Click("GUI/ApplicationMenu/SimulationButton");
            var scene = Find<RalmeTor.Core.XdeScene>();
            Xunit.Assert.True(Host.RunUntil(() => scene.SimulationState == RalmeTor.Core.SIMULATION_STATE.RUNNING, 300), "state: " + scene.SimulationState);
            Host.Step(2); // a step of the simulation; the mode switch's handler ends
        }

        /// <summary>The part dragged along x to i * step over n frames (the engine stand-in moves nothing).</summary>
        protected static void Drag(Transform part, int n, float step)
        {
            for (int i = 1; i <= n; i++) { part.position = new Vector3(i * step, 0, 0); Host.Step(); }
        }

        /// <summary>The left button pressed at the screen point p_from, the pointer moved by p_by in p_frames frames, released (p_frames = 0: a click).</summary>
        protected static void PointerDrag(Vector3 p_from, Vector3 p_by, int p_frames)
        {
            Host.MousePosition(p_from);
            Host.Step();
            Host.KeyDown(KeyCode.Mouse0);
            Host.Step();
            for (int i = 1; i <= p_frames; i++)
            {
                Host.MousePosition(p_from + p_by * i / p_frames);
                Host.Step();
            }
            Host.KeyUp(KeyCode.Mouse0);
            Host.Step();
        }

        /// <summary>A left click in the 3D view on the world point p.</summary>
        protected static void ClickInView(Vector3 p) => PointerDrag(Camera.main.WorldToScreenPoint(p), Vector3.zero, 0);

        /// <summary>A primitive made with PrimitivesPopup (under the selected object), selected.</summary>
        protected static Transform Primitive(PrimitiveType type)
        {
            var popup = Open<PrimitivesPopup>("PreparationMenu");
            Pick(popup, "PrimitiveDropdown", (int)type);
            Click(popup, "CreateButton");
            Click(popup, "CloseButton");
            return Find<ObjectManager>().CurrentTarget;
        }

        /// <summary>The selected object made physical with KinematicsPopup's button of the type.</summary>
        protected static void Physicalize(KinematicsManager.PartType type)
        {
            var popup = Open<KinematicsPopup>("PreparationMenu");
            Click(popup, "Physicalize/Physicalize" + type.ToString()[0] + type.ToString().Substring(1).ToLower() + "Button");
            Click(popup, "CloseButton");
        }

        /// <summary>Base (a Cube) fixed, and under it Arm (a Cylinder at y = 0.5) hinged on Base (KinematicsPopup, its parent picked), Arm selected.</summary>
        protected static (Transform, Transform) HingedParts()
        {
            var part = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.FIXED);
            var arm = Primitive(PrimitiveType.Cylinder);
            arm.localPosition = new Vector3(0, 0.5f, 0);
            Physicalize(KinematicsManager.PartType.HINGE);
            var kinematics = Open<KinematicsPopup>("PreparationMenu");
            Click(kinematics, "Parent/ParentIdle/ChooseButton"); // the parent is picked
            Find<ObjectManager>().SelectTarget(part);
            Click(kinematics, "Parent/ParentChoose/ConfirmButton");
            Click(kinematics, "CloseButton");
            return (part, arm);
        }

        /// <summary>Where HingedParts' arm shows in the 3D view: above the base, off the base's y handle.</summary>
        protected static Vector3 OnArm(Transform arm) => arm.position + new Vector3(0.03f, 0.05f, 0);

        /// <summary>A click on a hierarchy row as the event system sends it (pressed, released, clicked; clicks = 2 for a double-click's second).</summary>
        protected static void ClickRow(HierarchyRow row, int clicks = 1)
        {
            var data = new PointerEventData(EventSystem.current) { clickCount = clicks };
            ExecuteEvents.Execute<IPointerDownHandler>(row.gameObject, data, (h, d) => h.OnPointerDown((PointerEventData)d));
            ExecuteEvents.Execute<IPointerUpHandler>(row.gameObject, data, (h, d) => h.OnPointerUp((PointerEventData)d));
            ExecuteEvents.Execute<IPointerClickHandler>(row.gameObject, data, (h, d) => h.OnPointerClick((PointerEventData)d));
            Host.Step();
        }

        /// <summary>The scene saved with the main menu's SceneLoaderPopup (its save button), to the path the save dialog returns; the popup opened again.</summary>
        protected static SceneLoaderPopup Save(string file)
        {
            var loader = Find<SceneLoader>();
            var popup = Open<SceneLoaderPopup>("MainMenu");
            loader.scenePath = file; // the save dialog's answer
            bool? saved = null;
            loader.SavingEnded += ok => saved = ok;
            StudioScenes.Click("GUI/Popups/SceneLoaderPopup/LoaderIdle/SaveButton");
            Xunit.Assert.True(Until(() => saved.HasValue) && saved.Value);
            Xunit.Assert.StartsWith("Saving complete", Text(popup, "LoaderFinished/LoadingMessage").text);
            Click(popup, "CloseButton"); // opened again, it shows its idle panel
            return Open<SceneLoaderPopup>("MainMenu");
        }

        /// <summary>A scene file loaded with SceneLoaderPopup's load button, the open dialog returning file.</summary>
        protected static void Load(SceneLoaderPopup popup, string file)
        {
            var loader = Find<SceneLoader>();
            loader.scenePath = file; // the open dialog's answer
            int postLoaded = 0;
            loader.PostLoadingEnded += () => postLoaded++;
            Click(popup, "LoaderIdle/LoadButton");
            Xunit.Assert.True(Until(() => postLoaded > 0));
            Host.Step();
        }

        /// <summary>The engine client of a behaviour, once the simulation has registered it.</summary>
        protected static TClient Client<TClient, TBehaviour>(TBehaviour behaviour) where TClient : class, new() where TBehaviour : RalmeTor.Core.XdeBehaviour =>
            ((RalmeTor.Core.Component.UnityComponent<TClient, TBehaviour>)behaviour.UnityComponent)?.ClientComponent;

        /// <summary>A click on the control at path under the popup or row (a button, a toggle).</summary>
        protected static void Click(Component popup, string path) => StudioScenes.Click(Control(popup, path));

        /// <summary>Text typed in the field at path under the popup or row, the field then left.</summary>
        protected static void Type(Component popup, string path, string text) => StudioScenes.Type(Control(popup, path), text);

        /// <summary>The option picked in the dropdown at path under the popup.</summary>
        protected static void Pick(Component popup, string path, int option) => StudioScenes.Pick(Control(popup, path), option);

        /// <summary>The slider at path under the popup or row moved to value.</summary>
        protected static void Slide(Component popup, string path, float value) => StudioScenes.Slide(Control(popup, path), value);

        static GameObject Control(Component popup, string path)
        {
            var control = popup.transform.Find(path)?.gameObject ?? throw new InvalidOperationException("no control " + path);
            return control.activeInHierarchy ? control : throw new InvalidOperationException(path + " is not shown");
        }

        protected static Text Text(Component popup, string path) => popup.transform.Find(path).GetComponent<Text>();

        protected static InputField Field(Component popup, string path) => popup.transform.Find(path).GetComponent<InputField>();
    }
}
