/*
 * Opens a LibraryDialog through MainWindow and checks that it lists the library's items and
 * reports selection and double clicks. The library asset gets its private item list by reflection.
 * The inactive item template has its title text wired into LibraryItem, and the dialog content
 * receives the library and the template before being registered under a type name. Events are
 * subscribed right after opening, and one host step then lets the dialog build its items.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class LibraryDialogTests
    {
        [Fact]
        public void DialogListsTheLibrarySelectsAndReportsDoubleClick()
        {
            var library = ScriptableObject.CreateInstance<LS.XRSuite.UI.Library>();
            TestUtil.Set(library, "m_libraryItem", new List<LS.XRSuite.UI.Library.ItemInfo>
            {
                new LS.XRSuite.UI.Library.ItemInfo { m_title = "Space mouse" },
                new LS.XRSuite.UI.Library.ItemInfo { m_title = "Vive tracker" },
            });
            var itemPrefab = new GameObject("Item");
            // The template stays inactive so only the copies the dialog makes come alive.
            itemPrefab.SetActive(false);
            var title = TestUtil.Child(itemPrefab, "Title").AddComponent<TMPro.TextMeshProUGUI>();
            TestUtil.Set(itemPrefab.AddComponent<LibraryItem>(), "m_title", title);

            var content = new GameObject("Devices");
            content.SetActive(false);
            var dialogContent = content.AddComponent<LibraryDialog>();
            TestUtil.Set(dialogContent, "m_library", library);
            TestUtil.Set(dialogContent, "m_itemPrefab", itemPrefab.GetComponent<LibraryItem>());
            var frame = new GameObject("Frame").AddComponent<Dialog>();
            var window = new GameObject("Window").AddComponent<MainWindow>();
            TestUtil.Set(window, "m_dialogPrefab", frame);
            window.RegisterWindow(new WindowDescriptor { TypeName = "adddevice", ContentPrefab = content });

            Dialog dialog = window.CreateDialogWindow("adddevice");
            LibraryDialog devices = dialog.GetDialogContent<LibraryDialog>().Single();
            var titles = new List<string>();
            var selections = new List<int>();
            int doubleClicks = 0;
            devices.ItemCreated += (i, item) => titles.Add(item.Title.text);
            devices.SelectionChanged += selections.Add;
            devices.DoubleClicked += () => doubleClicks++;
            // Items appear during this frame step rather than inside CreateDialogWindow, which is
            // why the subscriptions above still see every ItemCreated.
            UnityStandIn.Host.Step();

            Assert.Equal(new[] { "Space mouse", "Vive tracker" }, titles);
            // includeInactive is true so items are found whatever their active state; index 1 is
            // the second library entry.
            LibraryItem second = dialog.Content.GetComponentsInChildren<LibraryItem>(true)[1];
            // A click with clickCount 2 both selects index 1 and counts as one double click.
            second.OnPointerClick(new PointerEventData(null) { clickCount = 2 });
            // Setting ID 7 from code adds nothing to selections, which still holds only the
            // click's index 1.
            devices.SetSelectedItemID(7);

            Assert.Equal(new[] { 1 }, selections);
            Assert.Equal(1, doubleClicks);
        }
    }
}
