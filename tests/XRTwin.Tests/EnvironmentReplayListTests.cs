/*
 * Drives the main scene's environment popup, replay cards and primitives list. An environment is
 * chosen by OK or by a double click, and the current environment's identifier and its scene part's
 * scene are checked, also after the old scene unloads and after a save and reopen. Replays are
 * recorded, one card is deleted through its confirmation, and only that file and card must be
 * gone. The primitives popup must list every primitive type with only the default marked.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityStandIn;
using Xunit;
using XRTwin.Data;
using XRTwin.Example;
using static XRTwin.Tests.LauncherAndUnsavedTests;
using static XRTwin.Tests.SceneJobTests;

namespace XRTwin.Tests
{
    /// <summary>
    /// Through the main scene: the environment's scene part (its library entry's scene) at a
    /// project's load, when an environment is chosen by OK or by a double click, and after a
    /// reopen; a replay card's delete button; the primitives list's marked item.
    /// </summary>
    public class EnvironmentReplayListTests : IDisposable
    {
        /// <summary>
        /// xUnit makes one instance per fact, so each fact gets a new GUID-named root and no
        /// project files are shared.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "xrtwin-environment-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => SynchronizationContext.SetSynchronizationContext(null);

        /// <summary>The environment popup opened by its command, its item titled "Environment p_identifier".</summary>
        private static (Dialog Dialog, GameObject Item) EnvironmentItem(MainScene p_scene, int p_identifier)
        {
            p_scene.Application.OnExecuteCommand("environment");
            // Two frames let the popup open and become the active window.
            Host.Step(2);
            Dialog l_dialog = p_scene.Application.WindowManager.ActiveWindowGameObject.GetComponent<Dialog>();
            // Single throws unless exactly one library item carries that title, e.g. "Environment
            // 1".
            return (l_dialog, l_dialog.GetComponentsInChildren<LibraryItem>().Single(p_item => p_item.Title.text == "Environment " + p_identifier).gameObject);
        }

        /// <summary>The current environment once its scene part is there: its identifier and its part's scene.</summary>
        private static (ushort Identifier, string Scene) Shown(MainScene p_scene)
        {
            EnvironmentEntityManager l_environments = p_scene.Application.DataModel.Managers.Environments;
            // The environment's scene part arrives later than the project load or the choice, so
            // this waits until it exists.
            RunUntil(() => l_environments.Current?.ScenePart != null);
            l_environments.Current.TryGetBehaviour(Feature.ENVIRONMENT, out EnvironmentBehaviour l_environment);
            // Exactly one environment entity may exist, and it must be the current one, so
            // choosing an environment replaces it rather than adding one.
            Assert.Same(l_environments.Current, Assert.Single(l_environments.Entities));
            return (l_environment.identifier, l_environments.Current.ScenePart.scene.name);
        }

        private static bool Loaded(string p_scene) => SceneManager.GetSceneByName(p_scene).isLoaded;

        [Fact]
        public void EachEnvironmentChosenByOkShowsItsOwnScenePartKeptAfterAReopen()
        {
            MainScene l_scene = Build(m_root);
            OpenNewProject(l_scene);
            // A new project starts on environment 0, whose part lives in the scene named
            // "Environment 0".
            Assert.Equal(((ushort)0, "Environment 0"), Shown(l_scene));

            (Dialog l_dialog, GameObject l_item) = EnvironmentItem(l_scene, 1);
            Click(l_item);
            // The item is clicked first, then the popup's OK button applies it.
            Click(l_dialog.transform.Find("m_okButton").gameObject);

            Assert.Equal(((ushort)1, "Environment 1"), Shown(l_scene));
            // The previous environment's scene must unload.
            RunUntil(() => !Loaded("Environment 0"));
            SaveAndReopen(l_scene);
            Assert.Equal(((ushort)1, "Environment 1"), Shown(l_scene));
            // After the reopen no scene objects exist, and loading leaves the project clean.
            Assert.Equal(0, l_scene.SceneObjects.transform.childCount);
            Assert.False(l_scene.Projects.IsDirty);
        }

        [Fact]
        public void AnEnvironmentDoubleClickedReplacesTheCurrentOne()
        {
            MainScene l_scene = Build(m_root);
            OpenNewProject(l_scene);
            Shown(l_scene);

            GameObject l_item = EnvironmentItem(l_scene, 1).Item;
            // A click with clickCount 2 is sent straight to the item's click handler.
            ExecuteEvents.Execute<IPointerClickHandler>(l_item, new PointerEventData(EventSystem.current) { clickCount = 2 }, (p_handler, p_event) => p_handler.OnPointerClick((PointerEventData)p_event));
            Host.Step();

            Assert.Equal(((ushort)1, "Environment 1"), Shown(l_scene));
            RunUntil(() => !Loaded("Environment 0"));
            // The double click also closes the popup, so no dialog is active; ?. covers the case
            // where no window is active at all.
            Assert.Null(l_scene.Application.WindowManager.ActiveWindowGameObject?.GetComponent<Dialog>());
        }

        /// <summary>A card's delete button, its confirmation accepted: that replay's file, card and count gone.</summary>
        [Fact]
        public void AReplayCardsDeleteButtonDeletesThatReplay()
        {
            MainScene l_scene = Build(m_root);
            XRTwinProject l_project = OpenNewProject(l_scene);
            string[] l_takes = LauncherStateTests.RecordTwoReplays(l_scene, l_project);
            Pick(l_project);
            Click(Panel.transform.Find("Replays").gameObject);
            Host.Step();

            // The card whose item path is the first take; its delete button opens a warning whose
            // dialog's OK confirms the deletion.
            Click(UnityEngine.Object.FindObjectsOfType<ReplayItem>().Single(p_card => p_card.Item.path == l_takes[0]).transform.Find("m_delete").gameObject);
            Host.Step();
            Click(UnityEngine.Object.FindObjectOfType<WarningDialog>().GetComponentInParent<Dialog>().transform.Find("m_okButton").gameObject);

            Assert.False(File.Exists(l_takes[0]));
            Assert.True(File.Exists(l_takes[1]));
            Assert.Equal(new[] { l_takes[1] }, UnityEngine.Object.FindObjectsOfType<ReplayItem>().Select(p_card => p_card.Item.path));
            // The panel's replay count drops from two to "1".
            Assert.Equal("1", Panel.transform.Find("m_nbReplayText").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void ThePrimitivesListOpensWithOnlyItsDefaultMarked()
        {
            MainScene l_scene = Build(m_root);
            OpenNewProject(l_scene);

            l_scene.Application.OnExecuteCommand("primitivescreation");
            Host.Step(2);

            LibraryItem[] l_items = l_scene.Application.WindowManager.ActiveWindowGameObject.GetComponentsInChildren<LibraryItem>();
            // One item per name in ModelManager.PrimitiveType.
            Assert.Equal(Enum.GetNames(typeof(ModelManager.PrimitiveType)).Length, l_items.Length);
            // Only CAPSULE's selection marker is active when the list opens.
            Assert.Equal(new[] { "CAPSULE" }, l_items.Where(p_item => p_item.transform.Find("m_selection").gameObject.activeSelf).Select(p_item => p_item.Title.text));
        }
    }
}
