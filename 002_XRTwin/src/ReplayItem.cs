/*
 * One row of the replay grid. It shows a replay's duration, date, description and compatibility,
 * and lets the user edit the description, watch the replay or delete it. Description edits are
 * written back into the replay's metadata through the project manager. Watching stores the path as
 * the selected replay and runs the loadreplay command. Deletion asks for confirmation first.
 */
using GARTATRO.RuntimeEditor;
using LS.Utility.Unity.Runtime.Helpers;
using LS.XRSuite.UI;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static XRTwin.RecordController;

namespace XRTwin
{
    public class ReplayItem : GridViewItem<ReplayItemData>
    {
        [SerializeField]
        private XRApplication m_application = null;

        [SerializeField]
        private XRTwinProjectManager m_project = null;

        [SerializeField]
        private Image m_previewImage = null;

        [SerializeField]
        private TextMeshProUGUI m_date = null;

        [SerializeField]
        private TextMeshProUGUI m_duration = null;

        [SerializeField]
        private TMP_InputField m_description = null;

        [SerializeField]
        private Button m_delete = null;

        [SerializeField]
        private XRButton m_watchButton = null;

        [SerializeField]
        private XRButton m_warningWatchButton = null;

        [SerializeField]
        private RectTransform m_backGround = null;

        private ReplayItemData m_replayItem = null;

        /// <summary>
        /// Listeners are added here, so Init is expected to run once per row. The layout rebuild
        /// sizes the background immediately instead of on the next layout pass.
        /// </summary>
        public override void Init(ReplayItemData p_item)
        {
            base.Init(p_item);
            this.m_description.onEndEdit.AddListener(UpdateMetaDescription);
            LayoutRebuilder.ForceRebuildLayoutImmediate(m_backGround);
            this.m_watchButton.onClick.AddListener(LoadReplay);
        }

        public override void SetItemData(ReplayItemData p_itemData)
        {
            base.SetItemData(p_itemData);
            this.m_duration.text = p_itemData.duration;
            this.m_date.text = p_itemData.modifyDate;
            this.m_description.text = p_itemData.description;
            // Exactly one of the two watch buttons is visible: the normal one for a compatible
            // replay, the warning one otherwise.
            this.m_watchButton.gameObject.SetActive(p_itemData.compatibility);
            this.m_warningWatchButton.gameObject.SetActive(!p_itemData.compatibility);

            // Kept for the description and watch handlers, which need the path.
            this.m_replayItem = p_itemData;
        }

        public void DeleteReplay()
        {
            Dialog dialog = this.m_application.WindowManager.CreateDialogWindow("destructive-big");
            dialog.HeaderText = "Delete replay";
            // Assumes the destructive dialog holds a WarningDialog; with none, the Init below
            // throws.
            var warningDialog = dialog.GetDialogContent<WarningDialog>().FirstOrDefault();
            warningDialog.Init(this.m_application.IconLibrary.FetchDialog("error_delete").icon, "Delete", "Cancel", "Are you sure you want to delete this replay ?", "This action is irreversible and you will no longer be able to use this item.");
            // Nothing runs on cancel. On accept, the item held by the base class is deleted, then
            // the refresh command runs.
            warningDialog.Accepted += (DialogContent p_content) =>
            {
                m_item.Delete();
                m_application.OnExecuteCommand("refreshselecteditem");
            };
        }

        private void OnDestroy()
        {
            this.m_watchButton.onClick.RemoveAllListeners();
        }

        private void UpdateMetaDescription(string p_text)
        {
            // If the metadata cannot be read, the edited text stays only in the field and is not
            // saved.
            if (this.m_project.ReadReplayMeta(m_replayItem.path, out MetaDataRecord metadata))
            {
                MetaDataRecord meta = metadata;
                meta.description = p_text;
                this.m_project.WriteElementRecordMeta(this.m_replayItem.path, meta);
            }
        }

        private void LoadReplay()
        {
            // Set before the command runs, so the selection is already in place when the command
            // executes.
            this.m_project.SelectedReplay = this.m_replayItem.path;
            this.m_application.OnExecuteCommand("loadreplay");
        }
    }
}
