/*
 * Checks that PanelManager opens and closes panel GameObjects by context. Each SubWindow names a
 * panel and lists, as strings, the enum names of the modes it belongs to. OpenPanels with a mode
 * opens the matching panels and closes the others; without an argument it uses DefaultContext.
 * Panels exposes the protected m_openingPanels so a test can mimic a user toggling a panel while
 * panels are locked or unlocked.
 */
using UnityEngine;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class PanelTests
    {
        private enum Mode { DESIGN, SIMULATION }

        private class Panels : PanelManager
        {
            public Panels(SubWindow[] p_windows) : base(null, p_windows) { }
            /// <summary>
            /// The lookup key here is lowercase, "hierarchy", while the SubWindow's Name is
            /// "Hierarchy", so the dictionary is expected to be keyed case-insensitively or
            /// lowercased.
            /// </summary>
            public void UserToggles(string p_panel) => m_openingPanels[p_panel].Toggle();
        }

        [Fact]
        public void PanelsOpenForTheirModeAndLockedOnesIgnoreTheUser()
        {
            var hierarchy = new GameObject("Hierarchy");
            var inspector = new GameObject("Inspector");
            hierarchy.SetActive(false);
            inspector.SetActive(false);
            var panels = new Panels(new[]
            {
                new SubWindow { Name = "Hierarchy", Panel = hierarchy, Contexts = new[] { "DESIGN" } },
                new SubWindow { Name = "Inspector", Panel = inspector, Contexts = new[] { "DESIGN", "SIMULATION" } },
            });

            // The enum value SIMULATION is matched against the context strings: Hierarchy lists
            // only DESIGN and stays closed, while Inspector opens.
            panels.OpenPanels(Mode.SIMULATION);
            Assert.Equal(new[] { false, true }, new[] { hierarchy.activeSelf, inspector.activeSelf });

            panels.DefaultContext = Mode.DESIGN;
            panels.OpenPanels();
            panels.LockPanels();
            panels.UserToggles("hierarchy");
            // While panels are locked, a user toggle leaves the panel as it was.
            Assert.True(hierarchy.activeSelf);
            panels.UnlockPanels();
            panels.UserToggles("hierarchy");
            // Once unlocked, the same toggle closes it.
            Assert.False(hierarchy.activeSelf);

            // ClosePanels closes every panel, including ones open in the current context.
            panels.ClosePanels();
            Assert.False(inspector.activeSelf);
        }
    }
}
