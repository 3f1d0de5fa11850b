/*
 * Checks the dialog lifecycle of MainWindow using objects built at run time. Window() makes an
 * inactive dialog frame and an inactive content object carrying WarningDialog. It sets the frame
 * into the window's private prefab field and registers the content under a type name. Each test
 * opens a dialog by that name, subscribes to the content's events, then calls Ok, Cancel and Close
 * and checks the order of the events. The colour test sends a ColorEditor's OpenDialog through the
 * same window by giving the editor a factory delegate.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class DialogTests
    {
        private static MainWindow Window()
        {
            // The templates are kept inactive, as prefab assets are, so Unity runs none of their
            // Awake or OnEnable; only the instances the window creates are meant to come alive.
            var dialogPrefab = new GameObject("DialogFrame").AddComponent<Dialog>();
            dialogPrefab.gameObject.SetActive(false);
            var content = new GameObject("WarningContent");
            content.AddComponent<WarningDialog>();
            content.SetActive(false);

            var window = new GameObject("MainWindow").AddComponent<MainWindow>();
            // m_dialogPrefab is a private serialized field, so it is set by reflection in the same
            // way scene loading would fill it.
            TestUtil.Set(window, "m_dialogPrefab", dialogPrefab);
            window.RegisterWindow(new WindowDescriptor { TypeName = "warning", ContentPrefab = content });
            return window;
        }

        [Fact]
        public void OpenedWarningAcceptsOnOkAndClosesOnce()
        {
            MainWindow window = Window();
            var opened = new List<Dialog>();
            window.OnOpenPopup += opened.Add;

            // The name is registered as "warning" but opened here as "Warning", so the descriptor
            // lookup is expected to ignore case.
            Dialog dialog = window.CreateDialogWindow("Warning");
            WarningDialog warning = dialog.GetDialogContent<WarningDialog>().Single();
            // Init gets a non-null cancel text "Quit", which is what makes IsCancelVisible true
            // below; the second test passes null and gets a hidden cancel button.
            warning.Init(null, "Keep", "Quit", "message", "second");
            var results = new List<string>();
            warning.Accepted += _ => results.Add("accepted");
            warning.Rejected += _ => results.Add("rejected");
            warning.Closed += _ => results.Add("closed");

            Assert.Equal(new[] { dialog }, opened);
            Assert.Equal("Keep", dialog.OkText);
            Assert.True(dialog.IsCancelVisible);
            // While a dialog is open, its GameObject is the window's active one; closing it clears
            // this again.
            Assert.Same(dialog.gameObject, window.ActiveWindowGameObject);

            // Ok raises Accepted and then Closed. The Cancel and Close calls that follow hit an
            // already closed dialog and must raise nothing, so Closed fires exactly once.
            dialog.Ok();
            dialog.Cancel();
            dialog.Close();

            Assert.Equal(new[] { "accepted", "closed" }, results);
            Assert.Null(window.ActiveWindowGameObject);
        }

        [Fact]
        public void CancelActionThatClosesItselfRejectsNothingAndOkActionCanKeepItOpen()
        {
            MainWindow window = Window();
            Dialog dialog = window.CreateDialogWindow("warning");
            WarningDialog warning = dialog.GetDialogContent<WarningDialog>().Single();
            warning.Init(null, "OK", null, "message");
            var results = new List<string>();
            warning.Rejected += _ => results.Add("rejected");
            warning.Closed += _ => results.Add("closed");

            Assert.False(dialog.IsCancelVisible);
            // An OkAction that sets args.Cancel vetoes the close: Ok leaves the dialog open and
            // raises no Closed.
            dialog.OkAction = (sender, args) => args.Cancel = true;
            dialog.Ok();
            Assert.False(dialog.IsClosed);

            // A CancelAction that closes the sender itself with cancel: true produces only
            // "closed" and no "rejected", so the dialog does not report the rejection a second
            // time.
            dialog.CancelAction = (sender, args) => sender.Close(cancel: true);
            dialog.Cancel();
            Assert.Equal(new[] { "closed" }, results);
            // An unregistered type name yields null rather than an exception.
            Assert.Null(window.CreateDialogWindow("unknown"));
        }

        [Fact]
        public void ColorEditorTakesTheColourChosenInItsDialogOnOk()
        {
            var content = new GameObject("SelectColor");
            content.SetActive(false);
            var slider = TestUtil.Child(content, "Red").AddComponent<UnityEngine.UI.Slider>();
            var colorDialog = content.AddComponent<ColorDialog>();
            TestUtil.Set(colorDialog, "m_red", slider);
            var window = new GameObject("MainWindow").AddComponent<MainWindow>();
            TestUtil.Set(window, "m_dialogPrefab", new GameObject("Frame").AddComponent<Dialog>());
            window.RegisterWindow(new WindowDescriptor { TypeName = "selectcolor", ContentPrefab = content });
            var editor = new GameObject("Outfit").AddComponent<ColorEditor>();
            // Sets the start colour (0, 0.5, 1, 1) without raising ColorChanged, so the changes
            // list starts empty.
            editor.SetColorWithoutNotify(new Color(0f, 0.5f, 1f, 1f));
            Dialog opened = null;
            // The factory opens the dialog, finds the IColorDialog in its content through the out
            // parameter, and returns the dialog so the editor can hook its Ok.
            editor.Dialog = (out IColorDialog p_content) =>
            {
                opened = window.CreateDialogWindow("selectcolor");
                p_content = opened.Content.GetComponentInChildren<IColorDialog>();
                return opened;
            };
            var changes = new List<Color>();
            editor.ColorChanged += changes.Add;

            editor.OpenDialog();
            // Sets the slider on the opened instance, not on the inactive template registered with
            // the window.
            opened.GetDialogContent<ColorDialog>().Single().GetComponentInChildren<UnityEngine.UI.Slider>().value = 1f;
            opened.Ok();

            // Only red differs from the start colour (0, 0.5, 1, 1). The dialog is therefore
            // expected to start from the editor's colour, with the slider driving red alone, and
            // Ok raises exactly one change.
            Assert.Equal(new[] { new Color(1f, 0.5f, 1f, 1f) }, changes);
            Assert.Equal(changes[0], editor.Color);
        }
    }
}
