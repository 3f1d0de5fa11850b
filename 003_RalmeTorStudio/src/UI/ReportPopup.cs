/*
 * Shows the report manager's items through five fixed slots, each with a title, a screenshot, an
 * editable note and a time, starting at the item index held in reportInitItem. Awake caches each
 * slot's child components into parallel lists indexed by slot. Every refresh maps slot i to item
 * reportInitItem + i and hides slots past the end of the list. OnEnable re-renders whenever the
 * manager reports changed items or a new screenshot, and the scroll buttons move the window one
 * item at a time. Button handlers receive slot numbers and turn them into item indices before
 * calling the ReportManager.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class ReportPopup : Popup
    {
        private ReportManager reportManager;

        /// <summary>
        /// Must match the number of ReportItem1, ReportItem2, … children, because Awake looks each
        /// one up by that name.
        /// </summary>
        private int numReportItems = 5;
        /// <summary>
        /// Index in the manager's list of the item shown in the first slot.
        /// </summary>
        private int reportInitItem;
        private List<GameObject> reportItems = new List<GameObject>();
        private List<Text> reportTitles = new List<Text>();
        private List<RawImage> reportImages = new List<RawImage>();
        private List<GameObject> reportNotes = new List<GameObject>();
        private List<Scrollbar> reportNoteScrolls = new List<Scrollbar>();
        private List<Text> reportNoteTexts = new List<Text>();
        private List<InputField> reportNoteFields = new List<InputField>();
        private List<Text> reportTimes = new List<Text>();
        /// <summary>
        /// Textures loaded for each slot, kept so they can be destroyed before the slot loads a new
        /// one; Unity textures created in code are not freed by garbage collection alone.
        /// </summary>
        private List<Texture2D> reportTextures = new List<Texture2D>();

        private InputField reportFile;
        private Text warningMessage;

        private void Awake()
        {
            reportManager = FindObjectOfType<ReportManager>();

            for(int i = 0; i < numReportItems; i++)
            {
                reportItems.Add(transform.Find("ReportItem"+(i+1)).gameObject);
                reportTitles.Add(reportItems[i].transform.Find("Title").GetComponent<Text>());
                reportImages.Add(reportItems[i].transform.Find("Image").GetComponent<RawImage>());
                reportNotes.Add(reportItems[i].transform.Find("Note").gameObject);
                reportNoteScrolls.Add(reportNotes[i].transform.Find("Scrollbar Vertical").GetComponent<Scrollbar>());
                reportNoteTexts.Add(reportNotes[i].transform.Find("Viewport/Content/Text").GetComponent<Text>());
                reportNoteFields.Add(reportNotes[i].GetComponentInChildren<InputField>());
                reportTimes.Add(reportItems[i].transform.Find("Time").GetComponent<Text>());
                reportTextures.Add(null);
            }
            reportFile = transform.Find("File").GetComponent<InputField>();
            warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
        }

        private void OnEnable()
        {
            reportManager.ReportItemsChanged += RefreshReportItems;
            // Both events re-run the full refresh through the parameterless overload.
            reportManager.ScreenshotTaken += RefreshReportItems;

            RefreshFileName();
            RefreshReportItems();

        }

        private void OnDisable()
        {
            reportManager.ReportItemsChanged -= RefreshReportItems;
            reportManager.ScreenshotTaken -= RefreshReportItems; ;
        }

        private void RefreshReportItems()
        {
            RefreshReportItems(reportManager.items);
        }

        /// <summary>
        /// For example, with 9 items and reportInitItem = 2, the slots show items 2 to 6, titled
        /// REPORT ITEM 3 to 7. With 3 items and reportInitItem = 0, slots 3 and 4 are hidden.
        /// </summary>
        private void RefreshReportItems(List<ReportManager.ReportItem> items)
        {
            for (int i = 0; i < numReportItems; i++)
            {
                if (reportInitItem + i < items.Count)
                {
                    reportItems[i].SetActive(true);
                    reportTitles[i].text = "REPORT ITEM " + (reportInitItem + i + 1);
                    // Destroys the slot's previous texture before replacing it, so repeated
                    // refreshes do not pile up textures.
                    if (reportTextures[i] != null)
                    {
                        reportImages[i].texture = null;
                        Destroy(reportTextures[i]);
                        reportTextures[i] = null;
                    }
                    if (File.Exists(items[reportInitItem+i].screenshotPath))
                    {
                        byte[] bytes = File.ReadAllBytes(items[reportInitItem + i].screenshotPath);
                        // The 2x2 size is only a starting size; LoadImage resizes the texture to
                        // the decoded image.
                        Texture2D tex = new Texture2D(2, 2);
                        tex.LoadImage(bytes);
                        if(tex)
                        {
                            reportImages[i].gameObject.SetActive(true);
                            reportImages[i].texture = tex;
                            reportTextures[i] = tex;
                        }
                    }
                    else
                        reportImages[i].texture = null;

                    reportNoteTexts[i].text = items[reportInitItem + i].note;
                    reportNoteFields[i].text = items[reportInitItem + i].note;
                    // A time of exactly zero leaves the label blank.
                    if (items[reportInitItem + i].time != 0)
                        reportTimes[i].text = "Time " + TimeString(items[reportInitItem + i].time);
                    else
                        reportTimes[i].text = "";
                }
                else
                    reportItems[i].SetActive(false);
            }
        }
        
        private void RefreshFileName()
        {
            SetFileName(Path.GetFileNameWithoutExtension(reportManager.reportPath));
        }
        public void SetFileName(string name)
        {
            reportFile.text = name;
        }
        
        IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }
        private void SetWarningMessage(string message)
        {
            warningMessage.text = message;
            StartCoroutine(SetWarningMessageInDt(2, ""));
        }

        private string TimeString(float t)
        {
            // Same unpadded minutes:seconds:hundredths format as the record popup; 61.5 gives
            // "1:1:50".
            int ms = ((int)(t * 100)) % 100;
            int s = ((int)(t)) % 60;
            int m = ((int)(t)) / 60;

            return (m.ToString() + ":" + s.ToString() + ":" + ms.ToString());
        }

        /// <summary>
        /// itemId is a slot number from 0 to 4; adding reportInitItem turns it into the item's
        /// index in the manager's list.
        /// </summary>
        public void OnRemoveReportItem(int itemId)
        {
            reportManager.RemoveReportItem(reportInitItem + itemId);
        }

        public void OnSwitchLeftReportItem(int itemId)
        {
            // Swaps the item with the one before it in list order; with reportInitItem = 3 and
            // slot 1, items 4 and 3 are swapped.
            reportManager.SwapReportItems(reportInitItem + itemId, reportInitItem + itemId - 1);
        }

        public void OnSwitchRightReportItem(int itemId)
        {
            reportManager.SwapReportItems(reportInitItem + itemId, reportInitItem + itemId + 1);
        }

        public void OnScrollLeftReportItems()
        {
            if (reportInitItem > 0)
            {
                reportInitItem--;
                RefreshReportItems();
            }
        }

        /// <summary>
        /// Scrolls only while an item exists past the last slot; with 7 items reportInitItem can
        /// reach 2, showing items 2 to 6.
        /// </summary>
        public void OnScrollRightReportItems()
        {
            if (reportInitItem + numReportItems < reportManager.items.Count)
            {
                reportInitItem++;
                RefreshReportItems();
            }
        }

        /// <summary>
        /// Copies the edited note into the slot's display text and into the manager, then sets the
        /// note's scrollbar value back to 0.
        /// </summary>
        public void OnSetReportItemNote(int itemId)
        {
            reportNoteTexts[itemId].text = reportNoteFields[itemId].text;
            reportManager.SetReportItemNote(reportInitItem + itemId, reportNoteFields[itemId].text);
            reportNoteScrolls[itemId].value = 0;
        }

        public void OnReportFileBrowse()
        {
            reportManager.BrowseReportFile();

            RefreshFileName();
        }
        
        public void OnReportExport()
        {
            // An empty report path blocks the export and shows a two-second warning instead.
            if(reportManager.reportPath.Length == 0)
            {
                SetWarningMessage("Please specify a valid report file.");
                return;
            }

            reportManager.ExportReport();
        }
    }
}
