using System;
using System.Collections.Generic;
using System.IO;
using GARTATRO.RuntimeEditor;
using LS.Tasks;
using UnityEngine;

namespace XRTwin
{
    /// <summary>
    /// XRTwin's projects under RootDirectory (one folder per project, named by its Guid, holding
    /// its metadata), the current one and whether it has unsaved changes, and project creation
    /// through CreateTask (a CreateXRTwinProjectTask).
    /// </summary>
    public partial class XRTwinProjectManager : DesktopProjectManager
    {
        [SerializeField] private XRApplication m_application;
        private readonly Dictionary<string, XRTwinProject> m_projects = new Dictionary<string, XRTwinProject>();
        private string m_currentProjectId;
        private bool m_isDirty;

        /// <summary>Raised with true when the current project gets unsaved changes, false once saved.</summary>
        public event Action<bool> ProjectStatusChanged;

        /// <summary>The Guids of the projects found under RootDirectory.</summary>
        public ICollection<string> Projects => m_projects.Keys;
        public IEnumerable<XRTwinProject> XRTwinProjects => m_projects.Values;

        public string CurrentProjectID
        {
            get => m_currentProjectId;
            set => m_currentProjectId = value;
        }

        /// <summary>The replay file chosen on the launcher, read by the "loadreplay" command.</summary>
        public string SelectedReplay { get; set; }

        public XRTwinProject CurrentProject => m_currentProjectId != null && m_projects.TryGetValue(m_currentProjectId, out var l_project) ? l_project : null;

        public bool IsDirty
        {
            get => m_isDirty;
            set
            {
                if (m_isDirty == value) return;
                m_isDirty = value;
                ProjectStatusChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Each change the data model reports in DESIGN (not while the mode changes: a part added,
        /// deleted, renamed, moved, reparented, shown or hidden, its type, features or data changed)
        /// marks the current project unsaved; in the launcher, where the scene is dropped, no project is.
        /// </summary>
        private void Start()
        {
            foreach (Data.IEntityManager l_manager in m_application.DataModel.Managers.All)
            {
                l_manager.EntitiesCreated += p_event => OnPartsChanged();
                l_manager.EntitiesRemoved += p_entities => OnPartsChanged();
                l_manager.EntitiesNameChanged += p_name => OnPartsChanged();
                l_manager.EntitiesUpdated += p_entities => OnPartsChanged();
                l_manager.EntitiesTypeChanged += p_entities => OnPartsChanged();
                l_manager.EntitiesDataUpdated += p_entity => OnPartsChanged();
                l_manager.EntitiesVisibilityChanged += p_entities => OnPartsChanged();
                l_manager.FeaturesUpdated += OnPartsChanged;
                l_manager.EntitiesGameObjectUpdated += p_entities => OnPartsChanged();
                l_manager.EntityReParented += (p_entity, p_oldParent, p_newParent) => OnPartsChanged();
            }
            m_application.ApplicationModeMachine[XRApplicationMode.LAUNCHER].Entered += () => IsDirty = false;
        }

        private void OnPartsChanged()
        {
            if (m_application.CurrentMode == XRApplicationMode.DESIGN && !m_application.ApplicationModeMachine.Processing)
                IsDirty = true;
        }

        /// <summary>Rescans RootDirectory: every sub-folder holding a project's metadata is a project named by its Guid.</summary>
        public void UpdateProjectFolder()
        {
            m_projects.Clear();
            if (string.IsNullOrEmpty(RootDirectory) || !Directory.Exists(RootDirectory))
                return;
            foreach (string l_folder in Directory.GetDirectories(RootDirectory))
            {
                var l_project = new XRTwinProject(RootDirectory, Path.GetFileName(l_folder));
                if (File.Exists(l_project.MetadataPath))
                    m_projects[l_project.Guid] = l_project;
            }
        }

        public bool TryGetProjectInstance(string p_guid, out XRTwinProject p_project)
        {
            p_project = null;
            return p_guid != null && m_projects.TryGetValue(p_guid, out p_project);
        }

        /// <summary>
        /// Creates a new project under RootDirectory with CreateTask and makes it current;
        /// ProjectTaskEnded reports the end of the task.
        /// </summary>
        public XRTwinProject CreateProject()
        {
            var l_project = new XRTwinProject(RootDirectory, Guid.NewGuid().ToString());
            m_projects[l_project.Guid] = l_project;
            m_currentProjectId = l_project.Guid;
            var l_task = (DesktopProjectTask<XRTwinProject>)CreateTask;
            l_task.Project = l_project;
            l_task.ProjectId = l_project.Guid;
            RunTask(l_task);
            return l_project;
        }

        /// <summary>Writes the project's metadata and marks it as saved (its scene files were written by the saver).</summary>
        public void SaveProject(string p_guid)
        {
            if (TryGetProjectInstance(p_guid, out XRTwinProject l_project))
            {
                l_project.Version = XRTwin.Data.Binary.BinarySerializer.FileVersion;
                l_project.SaveMetadata();
            }
            if (p_guid == m_currentProjectId)
                IsDirty = false;
        }
    }
}
