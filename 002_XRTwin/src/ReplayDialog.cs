/*
 * Shows a grid of replays for a scene. Init reads each replay's metadata from the project, builds
 * sorted ReplayItemData rows and hands them to the grid model. The arguments are kept, so a
 * deletion reported by the grid controller can rebuild the list from the same inputs. Leaving the
 * launcher mode closes the dialog. Event hooks are added on enable and removed on destroy.
 */
using GARTATRO.RuntimeEditor;
using System.Collections.Generic;
using UnityEngine;
using static XRTwin.RecordController;

namespace XRTwin
{
    public class ReplayDialog : DialogContent
    {
        [SerializeField]
        private XRApplication m_application = null;

        [SerializeField]
        private ReplayGridController m_replayGridController = null;

        [SerializeField]
        private XRTwinProjectManager m_project = null;

        private string m_currentScene = null;

        private string[] m_replayFolder = null;

        private void OnEnable()
        {
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Exited += OnLauncherExited;
            m_replayGridController.ItemDeleted += OnItemDelete;
        }

        protected override void OnDestroy()
        {
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Exited -= OnLauncherExited;
            m_replayGridController.ItemDeleted -= OnItemDelete;
        }

        protected override void InitDialog()
        {
            // The dialog has no OK or Cancel button; replays are acted on from the row items.
            this.m_parent.IsOkVisible = false;
            this.m_parent.IsCancelVisible = false;
        }

        public void Init(string p_selectedScene, string[] p_replayFolder)
        {
            this.m_replayFolder = p_replayFolder;
            this.m_currentScene = p_selectedScene;
            // With no model yet, nothing is built, but the arguments are still stored and the
            // appearance is still applied.
            if (this.m_replayGridController.Model != null)
            {
                List<ReplayItemData> map = new List<ReplayItemData>();
                foreach (string item in this.m_replayFolder)
                {
                    // A path whose metadata cannot be read is left out of the list.
                    if (m_project.ReadReplayMeta(item, out MetaDataRecord meta))
                    {
                        ReplayItemData itemData = new ReplayItemData()
                        {
                            path = item,
                            duration = meta.duration,
                            modifyDate = meta.lastModifiedTime,
                            description = meta.description,
                            compatibility = this.m_project.CheckReplayCompatibility(this.m_project.CurrentProjectID, item)
                        };
                        map.Add(itemData);
                    }
                }
                // Sorts oldest first by parsed modify date; when only one of two dates parses, the
                // item whose date does not parse is placed first.
                map.Sort((ReplayItemData p_itemA, ReplayItemData p_itemB) =>
                {
                    if (System.DateTime.TryParse(p_itemA.modifyDate, out System.DateTime p_dateA))
                    {
                        if (System.DateTime.TryParse(p_itemB.modifyDate, out System.DateTime p_dateB))
                        {
                            if (p_dateA > p_dateB)
                                return 1;
                            else if (p_dateA < p_dateB)
                                return -1;
                            else
                                return 0;
                        }
                        return 1;
                    }
                    return -1;
                });
                this.m_replayGridController.Model.Data = map;
            }
            m_application.ApplyUiAppearance(transform);
        }

        private void OnItemDelete()
        {
            this.RefreshView();
        }

        private void RefreshView()
        {
            // Before the first Init there is nothing to rebuild.
            if (this.m_replayFolder != null)
            {
                this.Init(this.m_currentScene, this.m_replayFolder);
            }
        }

        /// <summary>
        /// Tied to the LAUNCHER mode's Exited event, so the dialog does not outlive that mode.
        /// </summary>
        private void OnLauncherExited()
        {
            this.Close();
        }
    }
}
