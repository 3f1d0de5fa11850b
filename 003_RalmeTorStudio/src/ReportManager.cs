/*
 * Keeps a list of report items, each holding a screenshot path, a note and a time, and writes them
 * into a copy of an Excel template with NPOI. TakeScreenshot builds a timestamped PNG path and
 * starts a coroutine that hides the scene's GUI canvas while capturing. It adds the item right
 * away, with the replay time when SceneRecorder is replaying. ExportReport lays the items out one
 * per column, and Awake fills empty template and screenshot paths from ApplicationSettings.
 * ReportItemsChanged fires after add, remove, swap and time changes, and ScreenshotTaken fires
 * when the capture coroutine ends.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Application = UnityEngine.Application;

using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace RalmeTor.Studio
{
    public class ReportManager : MonoBehaviour
    {
        SceneRecorder sceneRecorder;

        void Awake()
        {
            // Paths that already hold a value when Awake runs are kept; only empty ones take the
            // application defaults.
            sceneRecorder = FindObjectOfType<SceneRecorder>();
            if (reportTemplatePath == "")
            {
                reportTemplatePath = ApplicationSettings.ReportTemplateFile;
            }
            if (screenshotPath == "")
            {
                screenshotPath = ApplicationSettings.ScreenshotsFolder;
            }
        }

        public void BrowseReportFile()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.AutoUpgradeEnabled = false;
            ofd.RestoreDirectory = true;
            // The report file may not exist yet, so checking is off here, while the template
            // dialog requires an existing file because it is read on export.
            ofd.CheckFileExists = false;
            if (reportPath.Length == 0)
            {
                ofd.InitialDirectory = UnityEngine.Application.dataPath;
            }
            else
            {
                ofd.InitialDirectory = Path.GetDirectoryName(reportPath);
            }
            ofd.Filter = "Excel files (*.xlsx) | *.xlsx";

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                reportPath = ofd.FileName;
            }
        }

        public void BrowseTemplateFile()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.AutoUpgradeEnabled = false;
            ofd.RestoreDirectory = true;
            ofd.CheckFileExists = true;
            if (reportTemplatePath.Length == 0)
            {
                ofd.InitialDirectory = UnityEngine.Application.dataPath;
            }
            else
            {
                ofd.InitialDirectory = Path.GetDirectoryName(reportTemplatePath);
            }
            ofd.Filter = "Excel files (*.xlsx) | *.xlsx";

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                reportTemplatePath = ofd.FileName;
            }
        }

        public void BrowseScreenshotFolder()
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            fbd.ShowNewFolderButton = true;
            if (fbd.ShowDialog() == DialogResult.OK)
            {
                screenshotPath = fbd.SelectedPath;
            }
        }

        public delegate void ReportItemsChangedHandler();
        /// <summary>
        /// Both events are raised only when at least one handler is attached.
        /// </summary>
        public event ReportItemsChangedHandler ReportItemsChanged;
        public delegate void ScreenshotTakenHandler();
        public event ScreenshotTakenHandler ScreenshotTaken;        

        /// <summary>
        /// The time is SceneRecorder.ReplayTime when the screenshot was taken during a replay, and
        /// 0 otherwise.
        /// </summary>
        public class ReportItem
        {
            public string screenshotPath;
            public string note;
            public float time;
            public ReportItem(string path, string n, float t)
            {
                screenshotPath = path;
                note = n;
                time = t;
            }
        }

        /// <summary>
        /// List order is column order on export: the item at index i goes to sheet column i + 1.
        /// </summary>
        public List<ReportItem> items = new List<ReportItem>();
        [HideInInspector]
        public string reportPath = "";
        [HideInInspector]
        public string reportTemplatePath = "";
        [HideInInspector]
        public string screenshotPath = "";

        public void AddReportItem(ReportItem item)
        {
            items.Add(item);
            if (ReportItemsChanged != null)
            {
                ReportItemsChanged();
            }
        }

        public void RemoveReportItem(int itemId)
        {
            // Out-of-range indices are ignored, and no event is raised.
            if (itemId < 0 || itemId >= items.Count)
            {
                return;
            }
            items.RemoveAt(itemId);
            if (ReportItemsChanged != null)
            {
                ReportItemsChanged();
            }
        }

        public void SwapReportItems(int itemId1, int itemId2)
        {
            if (itemId1 < 0 || itemId2 < 0 ||  itemId1 >= items.Count || itemId2 >= items.Count)
            {
                return;
            }
            ReportItem item = items[itemId1];
            items[itemId1] = items[itemId2];
            items[itemId2] = item;
            if (ReportItemsChanged != null)
            {
                ReportItemsChanged();
            }
        }

        /// <summary>
        /// Unlike the other setters, changing a note does not raise ReportItemsChanged.
        /// </summary>
        public void SetReportItemNote(int itemId, string n)
        {
            if (itemId < 0 || itemId >= items.Count)
            {
                return;
            }
            items[itemId].note = n;
        }

        public void SetReportItemTime(int itemId, float t)
        {
            if (itemId < 0 || itemId >= items.Count)
            {
                return;
            }
            items[itemId].time = t;
            if (ReportItemsChanged != null)
            {
                ReportItemsChanged();
            }
        }

        public void ExportReport()
        {
            // Export does nothing unless the template file exists and a report path has been
            // chosen.
            if (!File.Exists(reportTemplatePath) || reportPath.Length == 0)
            {
                return;
            }

            XSSFWorkbook wb;
            using (FileStream file = new FileStream(reportTemplatePath, FileMode.Open, FileAccess.Read))
            {
                wb = new XSSFWorkbook(file);
            }

            // The template must have a sheet "Feuil1" with rows 0 to 4 and a cell in column 1 of
            // rows 1 to 4. That column's width and row styles are copied to every item column.
            XSSFSheet sheet = (XSSFSheet)wb.GetSheet("Feuil1");
            int columnWidth = (int)sheet.GetColumnWidth(1);
            XSSFCellStyle style1 = (XSSFCellStyle)sheet.GetRow(1).GetCell(1).CellStyle;
            XSSFCellStyle style2 = (XSSFCellStyle)sheet.GetRow(2).GetCell(1).CellStyle;
            XSSFCellStyle style3 = (XSSFCellStyle)sheet.GetRow(3).GetCell(1).CellStyle;
            XSSFCellStyle style4 = (XSSFCellStyle)sheet.GetRow(4).GetCell(1).CellStyle;

            // Cell B1 receives the export time.
            sheet.GetRow(0).GetCell(1).SetCellValue(System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            // The third item (i = 2) fills column D: its header "Item 3" goes in the second
            // spreadsheet row, its picture in the third, its note in the fourth and its time in
            // the fifth.
            for (int i = 0; i < items.Count; i++)
            {
                sheet.SetColumnWidth(i + 1, columnWidth);

                sheet.GetRow(1).CreateCell(i + 1);
                // Style is assigned after CreateCell because a newly created cell has the default
                // style.
                sheet.GetRow(1).GetCell(i + 1).CellStyle = style1;
                sheet.GetRow(1).GetCell(i + 1).SetCellValue("Item " + (i + 1).ToString());

                // An item whose screenshot file is missing gets a header, note and time but no
                // picture.
                if (File.Exists(items[i].screenshotPath))
                {
                    byte[] bytes = File.ReadAllBytes(items[i].screenshotPath);
                    // The bytes are registered as PNG, the format TakeScreenshot writes.
                    int pictureIdx = wb.AddPicture(bytes, XSSFWorkbook.PICTURE_TYPE_PNG);
                    XSSFCreationHelper hp = wb.GetCreationHelper() as XSSFCreationHelper;
                    XSSFDrawing drawing = sheet.CreateDrawingPatriarch() as XSSFDrawing;
                    // The anchor runs from the top-left of cell (i+1, 2) to the top-left of (i+2,
                    // 3), so the image fills that single cell.
                    XSSFClientAnchor anchor = hp.CreateClientAnchor() as XSSFClientAnchor;
                    anchor.Col1 = i + 1;
                    anchor.Row1 = 2;
                    anchor.Col2 = i + 2;
                    anchor.Row2 = 3;
                    IPicture pict = drawing.CreatePicture(anchor, pictureIdx);
                    sheet.GetRow(2).CreateCell(i + 1);
                }


                sheet.GetRow(3).CreateCell(i + 1);
                sheet.GetRow(3).GetCell(i + 1).CellStyle = style3;
                sheet.GetRow(3).GetCell(i + 1).SetCellValue(items[i].note);

                sheet.GetRow(4).CreateCell(i + 1);
                sheet.GetRow(4).GetCell(i + 1).CellStyle = style4;
                sheet.GetRow(4).GetCell(i + 1).SetCellValue(items[i].time);
            }
            
            // FileMode.Create overwrites any existing report. The template is left untouched
            // because it was read through a separate, already closed stream.
            using (FileStream file = new FileStream(reportPath, FileMode.Create, FileAccess.Write))
            {
                wb.Write(file);
            }
        }

        /// <summary>
        /// Returns the path at once, before the file exists; listeners should wait for
        /// ScreenshotTaken before reading it.
        /// </summary>
        public string TakeScreenshot(string screenshotName = "")
        {
            string screeshotPath = "";
            if (this.screenshotPath.Length == 0)
            {
                screeshotPath = UnityEngine.Application.dataPath;
            }
            else
            {
                if (!Directory.Exists(this.screenshotPath))
                {
                    Directory.CreateDirectory(this.screenshotPath);
                }
                screeshotPath = this.screenshotPath;
            }

            // Spaces and slashes become underscores, so a name "Run 1/a" yields
            // "<folder>/Run_1_a_screenshot_<timestamp>.png". The timestamp has one-second
            // resolution, so two captures with the same name in the same second share a path.
            if (screenshotName != "")
            {
                screenshotName = screenshotName.Replace(' ', '_');
                screenshotName = screenshotName.Replace('\\', '_');
                screenshotName = screenshotName.Replace('/', '_');
                screenshotName = screenshotName + "_";
            }
            screeshotPath = screeshotPath + "/" + screenshotName + "screenshot_" + System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png";

            // Use StartCoroutine, hide GUI canvas before capturing
            StartCoroutine(CaptureScreen(screeshotPath));

            // The item is added immediately with time 0. During a replay, SetReportItemTime then
            // updates it and raises ReportItemsChanged a second time.
            AddReportItem(new ReportManager.ReportItem(screeshotPath, "", 0.0f));
            // Unity's bool conversion also treats a missing or destroyed SceneRecorder as false.
            if (sceneRecorder && sceneRecorder.IsReplaying)
            {
                SetReportItemTime(items.Count - 1, sceneRecorder.ReplayTime);
            }
            return screeshotPath;
        }

        private IEnumerator CaptureScreen(string screenshotFile)
        {
            // Let UI settle after the click before hiding anything
            yield return null;

            // Find GUI canvas in active scene
            Canvas gui = null;
            // Only root objects named "GUI" in the scene of the current application mode are
            // searched. Without a match carrying a Canvas, the capture proceeds with the UI
            // visible.
            Scene scene = SceneManager.GetSceneByName(ApplicationManager.ApplicationScenes[(int)ApplicationManager.CurrentMode]);
            GameObject[] objs = scene.GetRootGameObjects();
            for (int i = 0; i < objs.Length; i++)
            {
                if (objs[i].name == "GUI")
                {
                    gui = objs[i].GetComponent<Canvas>();
                    if (gui != null)
                        break;
                }
            }

            if (gui != null)
            {
                gui.enabled = false;
                // Make sure Unity has finished the frame with UI hidden
                yield return new WaitForEndOfFrame();
            }

            // CaptureScreenshot writes the file later, which is why the loop below polls for it.
            ScreenCapture.CaptureScreenshot(screenshotFile);

            if (gui != null)
            {
                gui.enabled = true;
            }

            // Wait a bit until the file exists (async capture)
            for (int i = 0; i < 40; i++)
            {
                if (File.Exists(screenshotFile))
                    break;
                yield return null; // wait 1 frame
            }

            // Notify listeners that screenshot is ready
            ScreenshotTaken?.Invoke();
        }
    }
}
