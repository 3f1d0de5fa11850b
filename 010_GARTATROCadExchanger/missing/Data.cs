// GARTATRO.CadEx.Data: the import data kinds, results, properties, statistics, reports,
// progress observer and mesh quality used by 010, 011 and XRTwin's CAD import.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GARTATRO.CadEx.Data
{
    /// <summary>What an import creates: the model, the drawing, or both.</summary>
    [Flags]
    public enum ImportData
    {
        Zero = 0,
        Model = 1,
        Drawing = 2,
        MESH = Model,
        ASSEMBLY = Model | Drawing
    }

    /// <summary>The objects an import created, with the kinds of data that were asked for.</summary>
    public struct ImportResult
    {
        public GameObject model;
        public GameObject drawing;
        private readonly ImportData m_data;

        public ImportResult(ImportData p_data)
        {
            m_data = p_data;
            model = null;
            drawing = null;
        }

        /// <summary>True when every kind in p_data was asked for.</summary>
        public bool HasData(ImportData p_data) => p_data != ImportData.Zero && (m_data & p_data) == p_data;

        public bool IsEmpty() => model == null && drawing == null;
    }

    /// <summary>Properties of one model element, by name, as text.</summary>
    public class PropertiesData : Dictionary<string, string> { }

    public class Statistics
    {
        public int BRep { get; set; }
        public int Polygonal { get; set; }
        public int Shapes { get; set; }
        public int Triangles { get; set; }
    }

    /// <summary>Indented text lines; blocks indent the entries added inside them.</summary>
    public class Report
    {
        private readonly List<string> m_lines = new List<string>();
        private int m_depth;

        public void AddEntry(string p_entry) { m_lines.Add(new string(' ', 2 * m_depth) + p_entry); }
        public void BeginBlock() { m_depth++; }
        public void EndBlock() { if (m_depth > 0) m_depth--; }

        /// <summary>Adds the other report's lines at the current indentation.</summary>
        public void MergeReport(Report p_report)
        {
            if (p_report == null) return;
            foreach (var l_line in p_report.m_lines) AddEntry(l_line);
        }
    }

    /// <summary>
    /// Watches the progress statuses it is registered with: raises ProgressUpdated with each new
    /// value (0 to 100) and cancels them all on Cancel.
    /// </summary>
    public class ProgressObserver : cadex.Base_ProgressStatus.Observer
    {
        public event Action<float> ProgressUpdated;

        public override void ChangedValue(cadex.Base_ProgressStatus p_status)
        {
            ProgressUpdated?.Invoke(p_status.Value());
        }

        /// <summary>Reports progress back at zero.</summary>
        public void Reset()
        {
            ProgressUpdated?.Invoke(0f);
        }

        public void Cancel()
        {
            cadex.Base_ProgressStatus[] l_statuses;
            lock (Statuses) l_statuses = Statuses.ToArray();
            foreach (var l_status in l_statuses) l_status.Cancel();
        }
    }

    /// <summary>Mesher presets. NORMAL is the test harness's name for the middle preset.</summary>
    public enum MeshQuality
    {
        LOW,
        MEDIUM,
        HIGH,
        NORMAL,
        CUSTOM
    }
}
