/*
 * Saves a selected cube with its child as a library part and loads it back in place of another
 * selected object, through LibraryLoaderPopup's buttons. The cube is selected by a click in the
 * view and saved into Dir. The quad is then selected, and the load replaces it. SavingEnded and
 * PostLoadingEnded tell the test when the asynchronous save and load have ended, and Panel reports
 * which Loader panel the popup shows.
 */
using System.IO;
using System.Linq;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    [Collection("Unity host")]
    public class LibraryPartTests : StudioStart
    {
        // LibraryLoaderPopup's save and load buttons -> LibraryLoader.SaveLibraryPart / LoadLibraryPart, target = the selected object
        [Fact]
        public void SavedPartReplacesTheSelectedTargetAtItsPlace()
        {
            Start(Mode.PREPARATION);
            var objects = Find<ObjectManager>();
            var wheel = Primitive(PrimitiveType.Cube);
            Primitive(PrimitiveType.Capsule).localPosition = new Vector3(0, 1, 0);
            // The saved part must hold the capsule under the cube at (0, 1, 0), as the checks
            // after the load expect.
            objects.UnselectTarget();
            var slot = Primitive(PrimitiveType.Quad);
            slot.localPosition = new Vector3(5, 0, 0);
            var loader = Find<LibraryLoader>();
            var popup = Open<LibraryLoaderPopup>("MainMenu");
            // Returns the name of the one active child whose name starts with Loader; Single
            // throws if none or several are active.
            string Panel() => popup.transform.Cast<Transform>().Single(t => t.name.StartsWith("Loader") && t.gameObject.activeSelf).name;

            ClickInView(wheel.position);
            Assert.Equal("Cube", Text(popup, "LoaderIdle/TargetName").text);
            loader.scenePath = Path.Combine(Dir, "wheel.xbf"); // the save dialog's answer
            bool? saved = null;
            loader.SavingEnded += ok => saved = ok;
            Click(popup, "LoaderIdle/SaveButton");
            // saved stays null until SavingEnded fires, so HasValue guards the read of Value.
            Assert.True(Until(() => saved.HasValue) && saved.Value);
            Assert.Equal("LoaderFinished", Panel());

            objects.SelectTarget(slot);
            int postLoaded = 0;
            loader.PostLoadingEnded += () => postLoaded++;
            Click(popup, "CloseButton"); // opened again, it shows its idle panel
            Open<LibraryLoaderPopup>("MainMenu");
            Click(popup, "LoaderIdle/LoadButton");
            Assert.True(Until(() => postLoaded > 0));
            // One more step after PostLoadingEnded, before the popup's panel and message are read.
            Host.Step();

            Assert.Equal("LoaderFinished", Panel());
            Assert.StartsWith("Loading complete", Text(popup, "LoaderFinished/LoadingMessage").text);
            // The quad that was the target is gone from sceneObjects, and the loaded cube sits at
            // the quad's world position (5, 0, 0) while the capsule keeps its local offset.
            Assert.Null(objects.sceneObjects.transform.Find("Quad"));
            Transform loaded = objects.CurrentTarget;
            Assert.StartsWith("Cube", loaded.name);
            Assert.True(Vector3.Distance(new Vector3(5, 0, 0), loaded.position) < 1e-4f, "at " + loaded.position);
            Assert.Equal(new Vector3(0, 1, 0), loaded.Find("Capsule").localPosition);
            Click(popup, "CloseButton");
            popup = Open<LibraryLoaderPopup>("MainMenu");
            Assert.Equal("LoaderIdle", Panel());
        }
    }
}
