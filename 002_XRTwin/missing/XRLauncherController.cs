// XRTwin's launcher controller (missing from the first commit): the launcher's project list, one
// item per project of the project manager (the projects found under the projects folder at start
// and those created since), and its project panel (XRTwinLauncherItemInfo). A project picked in the
// list becomes the current one and the panel shows it; the panel's Open opens it ("loadscene"), its
// Create session starts a group session on it ("createsession", licence-gated); the launcher's join
// button opens the join dialog ("joinsession": a session another user hosts, on a project found here
// once connected, so none is picked first); the launcher's create button makes a new project (the
// project manager's create task), listed once the task ends. Also a
// project as the launcher lists it (name, author, description, tags, last change and preview image),
// read from the project's metadata and folder, which LobbySessionDialogContent shows too.
using System.IO;
using System.Linq;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.Launcher;
using LS.XRSuite.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using XRTwin.UI;

namespace XRTwin
{
    public partial class XRLauncherController : BaseGridViewController<XRTwinProject>
    {
        private const string OPEN_CMD = "loadscene";
        private const string CREATE_SESSION_CMD = "createsession";
        private const string JOIN_SESSION_CMD = "joinsession";

        [SerializeField] private XRApplication m_application;
        [SerializeField] private XRTwinProjectManager m_projects;
        [SerializeField] private XRTwinLauncherItemInfo m_itemInfo;
        [SerializeField] private XRButton m_openButton;
        [SerializeField] private XRButton m_createSessionButton;
        [SerializeField] private XRButton m_joinSessionButton;
        [SerializeField] private XRButton m_createProjectButton;
        [SerializeField] private UnityEngine.UI.Toggle m_editToggle;

        private bool m_started;

        private void Awake() => Model = new BaseGridItemModel<XRTwinProject>();

        private void Start()
        {
            m_projects.UpdateProjectFolder();
            m_openButton.onClick.AddListener(() => m_application.OnExecuteCommand(OPEN_CMD));
            m_createSessionButton.onClick.AddListener(() => m_application.OnExecuteCommand(CREATE_SESSION_CMD));
            m_joinSessionButton.onClick.AddListener(() => m_application.OnExecuteCommand(JOIN_SESSION_CMD));
            m_createProjectButton.onClick.AddListener(() => m_projects.CreateProject());
            m_started = true;
            Refresh();
        }

        /// <summary>The list follows the projects each time the launcher is shown, and as projects are created.</summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            m_projects.ProjectTaskEnded += OnProjectTaskEnded;
            if (m_started)
                Refresh();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            m_projects.ProjectTaskEnded -= OnProjectTaskEnded;
        }

        private void OnProjectTaskEnded(object p_sender, ProjectTaskEventArgs p_args) => Refresh();

        /// <summary>The projects, in the project manager's order.</summary>
        public void Refresh() => Model.Data = m_projects.XRTwinProjects.ToList();

        /// <summary>
        /// A project picked in the list: made the current one, shown in the project panel, whose
        /// edit toggle turned off then refreshes the list (listening after the panel, which
        /// listens while enabled and writes the edits into the metadata first).
        /// </summary>
        public void Select(XRTwinProject p_project)
        {
            m_projects.CurrentProjectID = p_project.Guid;
            m_itemInfo.gameObject.SetActive(true);
            m_itemInfo.Lock = false;
            m_itemInfo.SetItemData(CreateLauncherItemData(p_project), false);
            m_editToggle.onValueChanged.RemoveListener(OnEditToggled);
            m_editToggle.onValueChanged.AddListener(OnEditToggled);
        }

        private void OnEditToggled(bool p_isOn)
        {
            if (!p_isOn)
                Refresh();
        }

        /// <summary>
        /// The preview is the metadata's image (a path, absolute or in the project folder), else the
        /// thumbnail the save captures; the date is the last save of the project's data.
        /// </summary>
        public static LauncherItemData CreateLauncherItemData(XRTwinProject p_project)
        {
            XRTwinProjectMetadata l_metadata = p_project.Metadata;
            string l_preview = string.IsNullOrEmpty(l_metadata.PreviewImage)
                ? Path.Combine(p_project.ScreenshotsPath, "ProjectThumbnail.png")
                : Path.Combine(p_project.Path, l_metadata.PreviewImage);
            return new LauncherItemData
            {
                Name = l_metadata.Name,
                Author = l_metadata.Author,
                Description = l_metadata.Description,
                Tags = l_metadata.Tags,
                ModifyDate = File.Exists(p_project.DataPath) ? File.GetLastWriteTime(p_project.DataPath) : l_metadata.OpeningDate,
                PreviewImagePath = l_preview,
            };
        }
    }

    /// <summary>A project of the launcher's list, showing its name; clicked, the project is picked.</summary>
    public class XRLauncherItem : GridViewItem<XRTwinProject>, IPointerClickHandler
    {
        [SerializeField] private TMP_Text m_name;

        public override void SetItemData(XRTwinProject p_project)
        {
            base.SetItemData(p_project);
            m_name.text = p_project.Metadata.Name;
        }

        public void OnPointerClick(PointerEventData p_eventData) => GetComponentInParent<XRLauncherController>().Select(m_item);
    }
}
