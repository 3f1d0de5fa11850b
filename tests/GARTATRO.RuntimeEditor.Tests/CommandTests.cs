/*
 * Tests how menu commands reach handlers: MainWindow sends a command to a registered
 * ICommandHandler only when its Validate allows it, MenuCreator builds items from visible entries,
 * and items run their action only when validation passes. They also check that a context-menu item
 * follows its validator and that an item without one passes itself to its listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// Validate always allows stoprecording and allows startrecording only while Enabled is
        /// set. Execute records each command it receives, in order.
        /// </summary>
        private class Handler : ICommandHandler
        {
            public bool Enabled;
            public readonly List<string> Executed = new List<string>();
            public string[] Commands => new[] { "startrecording", "stoprecording" };
            public bool Validate(MenuItemValidationArgs p_args) => Enabled || p_args.Command == "stoprecording";
            public void Execute(string p_cmd) => Executed.Add(p_cmd);
        }

        [Fact]
        public void RegisteredHandlerReceivesItsValidatedMenuCommandsOnly()
        {
            var window = new UnityEngine.GameObject("MainWindow").AddComponent<MainWindow>();
            var handler = new Handler();
            window.RegisterHandler(handler);
            var menu = new UnityEngine.GameObject("Menu").AddComponent<MenuCreator>();
            var button = new UnityEngine.GameObject("MenuButton").AddComponent<UnityEngine.UI.Button>(); // the menu bar's button template, with its label
            TestUtil.Child(button.gameObject, "Label").AddComponent<TMPro.TextMeshProUGUI>();
            TestUtil.Set(menu, "m_menuButtonPrefab", button);
            menu.Entries.Add(new MenuItemInfo { m_path = "Record/Start", m_command = "startrecording" });
            // This entry is hidden, so the built menu holds only the Start item.
            menu.Entries.Add(new MenuItemInfo { m_path = "Record/Hidden", m_command = "stoprecording", m_isVisible = false });
            menu.InitMenu(window);
            IMenuItem start = menu.Menu.Single();

            // Enabled is false, so startrecording fails validation and Execute below does nothing.
            Assert.False(start.Validate());
            start.Execute();
            Assert.Empty(handler.Executed);

            // stoprecording always validates, so it runs and becomes the first entry in Executed.
            Assert.True(window.ExecuteCommand("stoprecording"));
            handler.Enabled = true;
            Assert.True(start.Validate());
            start.Execute();
            window.UnregisterHandler(handler);
            // With the handler gone, nothing takes the command and ExecuteCommand returns false.
            Assert.False(window.ExecuteCommand("startrecording"));

            Assert.Equal(new[] { "stoprecording", "startrecording" }, handler.Executed);
        }

        [Fact]
        public void ContextMenuItemRunsOnlyWhileItsValidatorAllows()
        {
            bool allowed = false;
            int runs = 0;
            // The item runs its action only while the validator returns true, so of the two
            // Execute calls only the second counts.
            IMenuItem item = MenuCreator.CreateContextMenuItem("Merge", () => runs++, () => allowed, "You can merge only 3D models");

            Assert.False(item.Validate());
            item.Execute();
            allowed = true;
            item.Execute();

            Assert.Equal(1, runs);
            Assert.Equal("Merge", item.Info.Text);
            Assert.Equal("You can merge only 3D models", item.Info.m_disabledMessage);
        }

        [Fact]
        public void MenuItemWithoutValidatorIsEnabledAndPassesItself()
        {
            // No validator is set, so the item stays enabled. Text is the last segment of the
            // path.
            var info = new MenuItemInfo { m_path = "Move to.../Series 2", m_action = new MenuItemEvent() };
            IMenuItem received = null;
            info.m_action.AddListener(p_item => received = p_item);
            var item = new MenuItem { Info = info };

            item.Execute();

            Assert.Same(item, received);
            Assert.Equal("Series 2", info.Text);
        }
    }
}
