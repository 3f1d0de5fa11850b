using System.IO;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>Scenes saved and loaded again through the main menu's SceneLoaderPopup, then used in the 3D view.</summary>
    [Collection("Unity host")]
    public class SceneLoadTests : StudioStart
    {
        static ObjectManager Objects => Find<ObjectManager>();

        // Two cubes saved, deleted and loaded again: the loader's post-load pass gives them their colliders, so a click
        // in the 3D view on a loaded cube selects it
        [Fact]
        public void ALoadedPartHasItsColliderAndAClickInTheViewSelectsIt()
        {
            Start(Mode.PREPARATION);
            foreach (float x in new[] { -1f, 1f })
            {
                StudioScenes.Click("GUI/PreparationMenu/PrimitiveButtons/CubeButton");
                Objects.CurrentTarget.position = new Vector3(x, 0, 0);
                StudioScenes.Click("GUI/PreparationMenu/SelectionButtons/UnselectButton");
            }
            var popup = Save(Path.Combine(Dir, "cubes.xbf"));
            StudioScenes.Click("GUI/MainMenu/DeleteAllButton");
            Load(popup, Path.Combine(Dir, "cubes.xbf"));

            var right = Objects.sceneObjects.transform.GetChild(1);
            ClickInView(right.position - new Vector3(0, 0, 0.05f));
            Assert.Same(right, Objects.CurrentTarget);
        }
    }
}
