/*
 * Keeps a list of stopwatches that run on Unity frame time and exports their recorded laps to an
 * Excel sheet built from a template. Update adds each frame's duration to every running item,
 * while the Start, Stop, Save, Reset and Clear methods act on one item chosen by list index and
 * silently ignore out-of-range indexes. Each save appends one lap to the item's timers.
 * ExportChronos writes each item as one column, with its title in row 1 and its laps from row 2
 * down. The Browse methods only set the two paths that ExportChronos reads, so a path must be
 * chosen or assigned before exporting.
 */
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using Application = UnityEngine.Application;
using UnityEngine;
using NPOI.XSSF.UserModel;

namespace RalmeTor.Studio
{
    public class ChronoManager : MonoBehaviour
    {
        /// <summary>
        /// The index in this list is the chronoId that every method below takes, and ExportChronos
        /// writes item i to sheet column i+1.
        /// </summary>
        public List<ChronoItem> chronos = new List<ChronoItem>();

        /// <summary>
        /// Chrono export path
        /// </summary>
        public string exportPath = "";
        /// <summary>
        /// Chrono template export path
        /// </summary>
        public string exportTemplatePath = "";

        private void Awake()
        {
            // Overwrites any template path serialized on the component with the application
            // setting each time the component wakes.
            exportTemplatePath = ApplicationSettings.ChronosTemplateFile;
        }

        private void Update()
        {
            // Stopped items still get the call, but ChronoItem.Update ignores the time unless the
            // item is playing.
            for (int i = 0; i < chronos.Count; ++i)
            {
                chronos[i].Update(Time.deltaTime);
            }
        }

        /// <summary>
        /// Browse a "*.xlsx" file for chrono export
        /// </summary>
        public void BrowseChronosFile()
        {
            OpenFileDialog fileBrowser = new OpenFileDialog();
            fileBrowser.AutoUpgradeEnabled = false;
            fileBrowser.RestoreDirectory = true;
            // The export target may be a new file, so the dialog accepts names that do not exist
            // yet.
            fileBrowser.CheckFileExists = false;

            // Opens beside the current export file if one is set, otherwise in the project data
            // folder; cancelling the dialog leaves exportPath unchanged.
            if (exportPath.Length == 0)
                fileBrowser.InitialDirectory = Application.dataPath;
            else
                fileBrowser.InitialDirectory = Path.GetDirectoryName(exportPath);

            fileBrowser.Filter = "Excel files (*.xlsx) | *.xlsx";
            if (fileBrowser.ShowDialog() == DialogResult.OK)
            {
                exportPath = fileBrowser.FileName;
            }
        }

        /// <summary>
        /// Browse a "*.xlsx" file a export template
        /// </summary>
        public void BrowseTemplateFile()
        {
            OpenFileDialog fileBrowser = new OpenFileDialog();
            fileBrowser.AutoUpgradeEnabled = false;
            fileBrowser.RestoreDirectory = true;
            // Unlike the export target, the template must already exist, because ExportChronos
            // reads it.
            fileBrowser.CheckFileExists = true;

            if (exportTemplatePath.Length == 0)
                fileBrowser.InitialDirectory = Application.dataPath;
            else
                fileBrowser.InitialDirectory = Path.GetDirectoryName(exportTemplatePath);

            fileBrowser.Filter = "Excel files (*.xlsx) | *.xlsx";
            if (fileBrowser.ShowDialog() == DialogResult.OK)
            {
                exportTemplatePath = fileBrowser.FileName;
            }
        }

        /// <summary>
        /// Start chrono n°<paramref name="chronoId"/>
        /// </summary>
        /// <param name="chronoId"></param>
        public void StartChrono(int chronoId)
        {
            if (chronoId < 0 || chronoId >= chronos.Count)
                return;

            chronos[chronoId].Start();
        }

        /// <summary>
        /// Stop chrono n°<paramref name="chronoId"/>
        /// </summary>
        /// <param name="chronoId"></param>
        public void StopChrono(int chronoId)
        {
            if (chronoId < 0 || chronoId >= chronos.Count)
                return;

            // Stopping keeps currentTimer, so a later StartChrono resumes counting from the
            // stopped value.
            chronos[chronoId].Stop();
        }

        /// <summary>
        /// Save chrono n°<paramref name="chronoId"/>
        /// </summary>
        /// <param name="chronoId"></param>
        public void SaveChrono(int chronoId)
        {
            if (chronoId < 0 || chronoId >= chronos.Count)
                return;

            chronos[chronoId].SaveDeltaTime();
        }

        /// <summary>
        /// Reset chrono n°<paramref name="chronoId"/>
        /// </summary>
        /// <param name="chronoId"></param>
        public void ResetChrono(int chronoId)
        {
            if (chronoId < 0 || chronoId >= chronos.Count)
                return;
            
            // Zeroes the running and previous times but keeps the saved laps and does not stop the
            // item.
            chronos[chronoId].Reset();
        }

        /// <summary>
        /// Create new chrono
        /// </summary>
        public void AddChronoItem()
        {
            // New items start stopped, with no laps and a null title.
            chronos.Add(new ChronoItem());
        }

        /// <summary>
        /// Remove all chrono
        /// </summary>
        public void RemoveAllChronoItems()
        {
            // Unlike ClearAllChronos, this removes the items and their titles, so no id stays
            // valid afterwards.
            chronos.Clear();
        }

        /// <summary>
        /// Clear chrono n°<paramref name="chronoId"/>
        /// </summary>
        /// <param name="chronoId"></param>
        public void ClearChronoItem(int chronoId)
        {
            if (chronoId < 0 || chronoId >= chronos.Count)
                return;

            chronos[chronoId].Stop();
            // previousTimer is left as it is; with timers empty, the next SaveDeltaTime stores
            // currentTimer directly, so the old value is never used.
            chronos[chronoId].currentTimer = 0;
            chronos[chronoId].timers.Clear();
        }

        /// <summary>
        /// Clear all chronos
        /// </summary>
        public void ClearAllChronos()
        {
            for (int i = 0; i < chronos.Count; ++i)
            {
                ClearChronoItem(i);
            }
        }

        /// <summary>
        /// Set title of chrono n°<paramref name="chronoId"/>
        /// </summary>
        /// <param name="chronoId"></param>
        /// <param name="t">chrono title</param>
        public void SetChronoItemTitle(int chronoId, string t)
        {
            if (chronoId < 0 || chronoId >= chronos.Count)
                return;

            chronos[chronoId].title = t;
        }

        /// <summary>
        /// Export chronos with <see cref="exportTemplatePath"/> and <see cref="exportPath"/>
        /// </summary>
        public void ExportChronos()
        {
            // Export needs an existing template file and a non-empty target path; otherwise
            // nothing is written.
            if (!File.Exists(exportTemplatePath) || exportPath.Length == 0)
                return;

            XSSFWorkbook workbookTarget;
            using (FileStream stream = new FileStream(exportTemplatePath, FileMode.Open, FileAccess.Read))
            {
                workbookTarget = new XSSFWorkbook(stream);
            }

            // The template must have a sheet with this name and rows 0 to 2 holding the cells read
            // below, because their width, height and styles are copied to every new column and
            // row.
            XSSFSheet feuil = (XSSFSheet)workbookTarget.GetSheet("Feuil1");
            double columnWidth = feuil.GetColumnWidth(1);
            short rowHeight = feuil.GetRow(2).Height;
            XSSFCellStyle cellAnchorStyle = (XSSFCellStyle)feuil.GetRow(1).GetCell(0).CellStyle;
            XSSFCellStyle cellTitleColumnStyle = (XSSFCellStyle)feuil.GetRow(1).GetCell(1).CellStyle;
            XSSFCellStyle cellDataStyle = (XSSFCellStyle)feuil.GetRow(2).GetCell(1).CellStyle;
            // Row 0, column 1 receives the local export time as year-month-day_hour-minute-second.
            // The template's sample value in row 2, column 1 is blanked so that it does not remain
            // when the first item has no laps.
            feuil.GetRow(0).GetCell(1).SetCellValue(System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            feuil.GetRow(2).GetCell(1).SetCellValue("");

            for (int i = 0; i < chronos.Count; ++i)
            {
                // Ajoute les timers
                feuil.SetColumnWidth(i + 1, columnWidth);
                // The title cell of column i+1 takes the style of the template's first title cell.
                feuil.GetRow(1).CreateCell(i + 1);
                feuil.GetRow(1).GetCell(i + 1).CellStyle = cellTitleColumnStyle;
                feuil.GetRow(1).GetCell(i + 1).SetCellValue(chronos[i].title);
                for (int j = 0; j < chronos[i].timers.Count; ++j)
                {
                    // Rows past the template are created when first needed, with the template row
                    // height and a label in column 0. For example, a third lap creates row 4
                    // labelled "Chrono 3". A row already created for an earlier item keeps its
                    // label.
                    if (feuil.GetRow(j + 2) == null)
                    {
                        feuil.CreateRow(j + 2);
                        feuil.GetRow(j + 2).Height = rowHeight;
                        feuil.GetRow(j + 2).CreateCell(0);
                        feuil.GetRow(j + 2).GetCell(0).CellStyle = cellAnchorStyle;
                        feuil.GetRow(j + 2).GetCell(0).SetCellValue("Chrono " + (j + 1));
                    }

                    feuil.GetRow(j + 2).CreateCell(i + 1);
                    feuil.GetRow(j + 2).GetCell(i + 1).CellStyle = cellDataStyle;
                    // Lap j of item i goes to row j+2, column i+1, so an item with fewer laps
                    // leaves empty cells below its last one.
                    feuil.GetRow(j + 2).GetCell(i + 1).SetCellValue(chronos[i].timers[j]);
                }
            }

            //---Write back
            using (var writeStream = new FileStream(exportPath, FileMode.Create, FileAccess.Write))
            {
                // FileMode.Create overwrites any existing file at exportPath.
                workbookTarget.Write(writeStream);
            }
        }

        /// <summary>
        /// Serializable so the list and its items can be edited and saved through the Unity
        /// inspector.
        /// </summary>
        [System.Serializable]
        public class ChronoItem
        {
            public List<float> timers = new List<float>();
            public string title;


            /// <summary>
            /// Seconds accumulated while playing; previousTimer holds its value at the last save.
            /// </summary>
            public float currentTimer;
            public float previousTimer;
            private bool isPlaying = false;

            public bool IsPlaying => isPlaying;

            public void Start()
            {
                isPlaying = true;
            }

            public void Stop()
            {
                isPlaying = false;
            }

            public void SaveDeltaTime()
            {
                // The first lap is the whole elapsed time and later laps are differences; for
                // example, saves at 3.0 s and 7.5 s store 3.0 and 4.5.
                if (timers.Count == 0)
                {
                    timers.Add(currentTimer);
                }
                else
                {
                    timers.Add(currentTimer - previousTimer);
                }

                previousTimer = currentTimer;
            }

            public void Reset()
            {
                currentTimer = 0;
                previousTimer = 0;
            }

            /// <summary>
            /// The manager calls this every frame with Time.deltaTime.
            /// </summary>
            public void Update(float deltaTime)
            {
                if (isPlaying)
                {
                    currentTimer += deltaTime;
                }
            }
        }
    }
}
