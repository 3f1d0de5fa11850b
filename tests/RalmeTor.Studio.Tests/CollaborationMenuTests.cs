using UnityEngine;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>The Collaboration menu's own button: the synchronisation with the primary.</summary>
    [Collection("Unity host")]
    public class CollaborationMenuTests : StudioStart
    {
        // With a second client in the session, the Collaboration menu shows its sync button while the simulation is
        // stopped; a click asks the primary (here this client) for the scene, whose synchronisation starts and then
        // waits for the client's report
        [Fact]
        public void TheSyncButtonShowsWhileStoppedAndStartsTheScenesSynchronisation()
        {
            Start(Mode.PREPARATION);
            Find<XdeNetwork.XdePeersMonitor>().peerList = new[] { "player_2" }; // the session's other client
            StudioScenes.Click("GUI/ApplicationMenu/CollaborationButton");
            UnityStandIn.Host.Step(2);
            var synchronizer = Find<SceneSynchronizer>();
            int started = 0;
            synchronizer.SynchronizationStarted += () => started++;

            Assert.True(GameObject.Find("GUI/CollaborationMenu/SyncButton").activeInHierarchy);
            StudioScenes.Click("GUI/CollaborationMenu/SyncButton");
            Assert.True(Until(() => started > 0 && synchronizer.IsWaitingForClients));
        }
    }
}
