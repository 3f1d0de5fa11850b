using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using cysario.unity.math;

namespace RalmeTor.Studio
{
    public class HistoryManager : MonoBehaviour
    {
        #region Attributes
        /// <summary>
        /// Stores an object and its initial and final (end) state, with a flag that indicates the operation performed
        /// </summary>
        public class HistoryItem
        {
            public Transform target = null;
            public Displacement initState;
            public Displacement endState;

            public HistoryFlag flag;

            /// <summary>
            /// Init and end are both taken now, so an unsaved item has a zero delta.
            /// </summary>
            public HistoryItem(Transform t)
            {
                target = t;
                SaveInitState();
                SaveEndState();
            }

            /// <summary>
            /// Store world position of the target
            /// </summary>
            public void SaveInitState()
            {
                initState = Displacement.FromTransformWorld(target);
            }

            /// <summary>
            /// Store world position of the target
            /// </summary>
            public void SaveEndState()
            {
                endState = Displacement.FromTransformWorld(target);
            }

            public void GoToInitState()
            {
                initState.ToTransformWorld(target);
            }

            public void GoToEndState()
            {
                endState.ToTransformWorld(target);
            }

            /// <summary>
            /// The delta is in the initial frame: init.inverse * end. Rotation uses eulerAngles, so
            /// a small negative turn reads near 360, for example -5 becomes 355.
            /// </summary>
            public float GetDelta()
            {
                switch(flag)
                {
                    case HistoryFlag.TRANSLATE_X:
                        return (initState.inverse * endState).position.x;
                    case HistoryFlag.TRANSLATE_Y:
                        return (initState.inverse * endState).position.y;
                    case HistoryFlag.TRANSLATE_Z:
                        return (initState.inverse * endState).position.z;
                    case HistoryFlag.ROTATE_X:
                        {
                            Displacement displacement = initState.inverse * endState;
                            return displacement.rotation.eulerAngles.x;
                        };
                    case HistoryFlag.ROTATE_Y:
                        {
                            Displacement displacement = initState.inverse * endState;
                            return displacement.rotation.eulerAngles.y;
                        };
                    case HistoryFlag.ROTATE_Z:
                        {
                            Displacement displacement = initState.inverse * endState;
                            return displacement.rotation.eulerAngles.z;
                        };
                    // NONE and an unset flag give 0.
                    default:
                        return 0.0f;
                }
            }

            public override string ToString()
            {
                return target.name + " " + flag.ToString() + " " + GetDelta().ToString();
            }
        }

        /// <summary>
        /// All kind of operation flag
        /// </summary>
        public enum HistoryFlag
        {
            TRANSLATE_X,
            TRANSLATE_Y,
            TRANSLATE_Z,
            ROTATE_X,
            ROTATE_Y,
            ROTATE_Z,
            NONE
        }

        public delegate void HistoryChangedHandler();

        public event HistoryChangedHandler HistoryChanged;

        public List<HistoryItem> items = new List<HistoryItem>();

        public string exportPath = "";
        public string exportTemplatePath = "";

        #endregion

        #region Monobehaviour functions
        private void Awake()
        {
            exportTemplatePath = ApplicationSettings.HistoryTemplateFile;
            
            // Static event subscription; it is removed in OnDestroy.
            KinematicsManager.ObjectsChecked += CheckHistory;
        }

        private void OnDestroy()
        {
            KinematicsManager.ObjectsChecked -= CheckHistory;
        }
        #endregion

        #region Exporting functions

        /// <summary>
        /// A file browser to choose the xlsx file the history is exported to
        /// </summary>
        public void BrowseHistoryFile()
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();

            dlg.AutoUpgradeEnabled = false;
            dlg.RestoreDirectory = true;
            // The export file may not exist yet, unlike the template.
            dlg.CheckFileExists = false;

            // An empty path starts browsing in the data folder.
            if (exportPath.Length == 0)
                dlg.InitialDirectory = Application.dataPath;
            else
                dlg.InitialDirectory = Path.GetDirectoryName(exportPath);

            dlg.Filter = "Excel files (*.xlsx) | *.xlsx";

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                exportPath = dlg.FileName;
            }
        }

        /// <summary>
        /// A file browser to locate the xlsx history template used for exporting
        /// </summary>
        public void BrowseTemplateFile()
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();

            dlg.AutoUpgradeEnabled = false;
            dlg.RestoreDirectory = true;
            dlg.CheckFileExists = true;

            if (exportTemplatePath.Length == 0)
                dlg.InitialDirectory = Application.dataPath;
            else
                dlg.InitialDirectory = Path.GetDirectoryName(exportTemplatePath);

            dlg.Filter = "Excel files (*.xlsx) | *.xlsx";

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                exportTemplatePath = dlg.FileName;
            }
        }
        #endregion

        #region Special history operation functions

        /// <summary>
        /// Add an item to the history manager of the provided target object.
        /// Used to store initial position of the object.
        /// </summary>
        /// <param name="target"></param>
        public void AddHistoryItem(Transform target)
        {
            items.Add(new HistoryItem(target));
        }

        /// <summary>
        /// Store end position, this is the latest authorized end position.
        /// </summary>
        public void SaveLastHistoryItem(HistoryFlag flag)
        {
            if (items.Count == 0)
                return;
            items[items.Count - 1].SaveEndState();
            items[items.Count - 1].flag = flag;
            HistoryChanged?.Invoke();
        }

        /// <summary>
        /// Revert the last operation, back to the intial position
        /// </summary>
        public void RevertLastHistoryItem()
        {
            if (items.Count == 0)
                return;

            // The item stays in the list, so it can still be exported or removed later.
            items[items.Count - 1].GoToInitState();
            HistoryChanged?.Invoke();
        }

        /// <summary>
        /// Remove history of the last operation
        /// </summary>
        public void RemoveLastHistoryItem()
        {
            if (items.Count == 0)
                return;

            items.RemoveAt(items.Count - 1);
            HistoryChanged?.Invoke();
        }

        /// <summary>
        /// Revert the last operation, back to the intial position, then remove history of this operation
        /// </summary>
        public void RevertAndRemoveLastHistoryItem()
        {
            if (items.Count == 0)
                return;
            items[items.Count - 1].GoToInitState();
            items.RemoveAt(items.Count - 1);

            HistoryChanged?.Invoke();
        }

        /// <summary>
        /// Clear all history, don't restore previous position
        /// </summary>
        public void ClearAllItems()
        {
            items.Clear();
            HistoryChanged?.Invoke();
        }

        public override string ToString()
        {
            string toReturn = "";
            for (int i = 0; i < items.Count; i++)
            {
                toReturn += (i + 1).ToString() + " " + items[i].ToString() + '\n';
            }

            return toReturn;
        }

        /// <summary>
        /// Check if the history contains Xde object deleted.
        /// If so remove them from the history
        /// </summary>
        public void CheckHistory()
        {
            List<int> to_delete = new List<int>();
            for(int i = 0; i < items.Count; i++)
            {
                if (items[i].target == null)
                    to_delete.Add(i);
            }
            bool changed = to_delete.Count > 0;
            for (int i = 0; i < to_delete.Count; i++)
            {
                // Indices were collected ascending, so each earlier removal shifts later ones down
                // by one; for example indices 2 and 5 are removed as 2 then 4.
                items.RemoveAt(to_delete[i] - i);
            }
            if (changed && HistoryChanged != null)
                HistoryChanged.Invoke();
        }
        #endregion

        /// <summary>
        /// Export history with the attached template xlsx file
        /// </summary>
        public void ExportHistory()
        {
            // Silently returns when the template is missing or no export path was chosen.
            if (!File.Exists(exportTemplatePath) || exportPath.Length == 0)
                return;

            XSSFWorkbook wb;
            using (FileStream file = new FileStream(exportTemplatePath, FileMode.Open, FileAccess.Read))
            {
                wb = new XSSFWorkbook(file);
            }

            // The template must have a sheet named Feuil1 and a styled row 2 with cells 0 to 3;
            // otherwise the lookups fail.
            ISheet sheet = wb.GetSheet("Feuil1");
            // This value is read but not applied to the created rows.
            float rowHeight = sheet.GetRow(2).Height;
            XSSFCellStyle cell_center_style = (XSSFCellStyle)sheet.GetRow(2).GetCell(0).CellStyle;
            XSSFCellStyle cell_left_style = (XSSFCellStyle)sheet.GetRow(2).GetCell(1).CellStyle;
            XSSFCellStyle cell_value_style = (XSSFCellStyle)sheet.GetRow(2).GetCell(2).CellStyle;
            XSSFCellStyle cell_delta_style = (XSSFCellStyle)sheet.GetRow(2).GetCell(3).CellStyle;


            // The export time goes in row 0, cell 1.
            sheet.GetRow(0).GetCell(1).SetCellValue(System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));

            for (int i = 0; i < items.Count; ++i)
            {
                // Data starts at row 2, replacing the template's style row, so styles are captured
                // first.
                sheet.CreateRow(i + 2);

                // Create the first cell
                sheet.GetRow(i + 2).CreateCell(0);
                sheet.GetRow(i + 2).GetCell(0).CellStyle = cell_center_style;
                sheet.GetRow(i + 2).GetCell(0).SetCellValue(i + 1);

                // Create the second cell
                sheet.GetRow(i + 2).CreateCell(1);
                sheet.GetRow(i + 2).GetCell(1).CellStyle = cell_left_style;
                // Items whose target was destroyed after the last CheckHistory would fail here.
                sheet.GetRow(i + 2).GetCell(1).SetCellValue(items[i].target.name);

                // Create the third cell
                sheet.GetRow(i + 2).CreateCell(2);
                sheet.GetRow(i + 2).GetCell(2).CellStyle = cell_value_style;
                sheet.GetRow(i + 2).GetCell(2).SetCellValue(items[i].flag.ToString());

                // Create the fourth cell
                sheet.GetRow(i + 2).CreateCell(3);
                sheet.GetRow(i + 2).GetCell(3).CellStyle = cell_delta_style;
                sheet.GetRow(i + 2).GetCell(3).SetCellValue(items[i].GetDelta());
            }

            // FileMode.Create overwrites an existing file at the export path.
            using (FileStream file = new FileStream(exportPath, FileMode.Create, FileAccess.Write))
            {
                wb.Write(file);
            }
        }
    }
}
