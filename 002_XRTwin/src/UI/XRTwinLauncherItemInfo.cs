/*
 * Launcher panel for the selected project. It shows the project's size and replay count and an
 * edit toggle for its name, author, description and tags. The toggle drives SetEditable, which
 * records when editing starts. When editing ends with item data present, the fields are written
 * back to the project metadata and saved. The open and create-session buttons are enabled only
 * with item data, no Lock and no editing, and create-session also needs the licence to allow that
 * command.
 */
using LS.String;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.Launcher;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LS.XRSuite.UI;

namespace XRTwin.UI
{
    public class XRTwinLauncherItemInfo : LauncherItemInfo
    {
        [SerializeField]
        private Tooltip                        m_createSessionTooltip;
        [SerializeField]
        private Toggle                         m_editToggle;
        [SerializeField]
        private GameObject                     m_noProjectText;
        [SerializeField]
        private TextMeshProUGUI                m_projectSizeText;
        [SerializeField]
        private List<GameObject>               m_replayElements;
        [SerializeField]
        private TextMeshProUGUI                m_nbReplayText;

        [Header( "Asset references" )]
        [SerializeField]
        private XRApplication                  m_application;
        [SerializeField]
        private XRTwinProjectManager           m_projectSettings;

        [Header( "Panel buttons" )]
        [SerializeField]
        private XRButton                       m_openProjectButton;
        [SerializeField]
        private XRButton                       m_createSessionButton;

        private bool                           m_isEditing;

        /// <summary>
        /// Set to true on every enable. While it is true, SetEditable forces the panel non-editable
        /// and both project buttons stay non-interactable.
        /// </summary>
        public bool Lock { get; set; }
        private void OnEnable()
        {
            Lock = true;
            // Added here and removed in OnDisable, so toggle changes are handled only while the
            // panel is enabled.
            m_editToggle      .onValueChanged .AddListener( OnEditValueChanged );
        }

        private void OnDisable()
        {
            m_editToggle      .onValueChanged .RemoveListener( OnEditValueChanged );
        }

        protected override void Start()
        {
            base               .Start       ();
            SetNoProjectPlaceholder         ( m_itemData == null );
        }

        public override void SetItemData(LauncherItemData p_itemData, bool p_setEditable)
        {
            base               .SetItemData ( p_itemData, p_setEditable );


            // The "no project" text is shown exactly when there is no item data.
            SetNoProjectPlaceholder         ( m_itemData== null );

            if (m_itemData != null)
            {
                // The size is read from the current project, not from the item data.
                m_projectSizeText.text = StringManager.ConvertToByteSize(m_projectSettings.CurrentProject.ProjectSize);
            }
            if( m_itemData != null )
            {
                UpdateReplayInfo                ();
            }
        }

        public override void RefreshView()
        {
            base                               .RefreshView  ();
            UpdateReplayInfo                                 ();
        }

        /// <summary>
        /// Both buttons and their parent are always activated; p_active only toggles the
        /// placeholder text, and the button states are then recomputed.
        /// </summary>
        private void SetNoProjectPlaceholder    ( bool p_active )
        {
            m_openProjectButton           .transform.parent .gameObject        .SetActive ( true     );
            m_openProjectButton           .gameObject                          .SetActive ( true     );
            m_createSessionButton         .gameObject                          .SetActive ( true     );

            m_noProjectText                                                    .SetActive ( p_active );

            UpdateButtonStates                                                              ();
        }

        /// <summary>
        /// Copies edited fields back into the item data, assigning only those that differ from the
        /// stored values, and into the current project's metadata, saved.
        /// </summary>
        private void WriteProjectDatasInMeta    ()
        {
            if( Name        .text != m_itemData.Name        )
            {
                m_itemData  .Name        = Name        .text;
            }
            if( Author      .text != m_itemData.Author      )
            {
                m_itemData  .Author      = Author      .text;
            }
            if( Description .text != m_itemData.Description )
            {
                m_itemData  .Description = Description .text;
            }
            if( Tags        .text != m_itemData.Tags        )
            {
                m_itemData  .Tags        = Tags        .text;
            }
            XRTwinProjectMetadata l_metadata = m_projectSettings.CurrentProject.Metadata;
            (l_metadata.Name, l_metadata.Author, l_metadata.Description, l_metadata.Tags) = (m_itemData.Name, m_itemData.Author, m_itemData.Description, m_itemData.Tags);
            m_projectSettings.CurrentProject.SaveMetadata();
        }

        public override void SetEditable        ( bool p_editable )
        {
            // Lock overrides the request. Example: Lock true and p_editable true gives false, so
            // the toggle is switched off.
            bool toggleValue            = !Lock && p_editable;
            if( m_editToggle.isOn       != toggleValue )
            {
                // Setting isOn raises onValueChanged, which can call SetEditable again with the
                // same value. In that inner call the toggle already matches, so it is not set
                // again.
                m_editToggle.isOn        = toggleValue;
            }

            if( m_itemData != null )
            {
                // Editing is remembered while the toggle is on. The first call with the toggle off
                // after that writes the metadata once and resets the flag.
                if(  m_editToggle.isOn )
                {
                    m_isEditing = true;
                }
                else if( m_isEditing )
                {
                    WriteProjectDatasInMeta();
                    m_isEditing = false;
                }
            }
            base                                                               .SetEditable  ( !Lock && p_editable );
            UpdateButtonStates                                                               ();
        }

        private void UpdateButtonStates         ()
        {
            var isValid                                                                      = m_itemData != null;
            // Opening needs no Lock, no edit mode and item data present.
            m_openProjectButton          .SetInteractable       ( ( !Lock && !m_isEditable ) && isValid );
            bool isValidLicense
                = m_application.ValidateCommand( "createsession" );
            m_createSessionButton        .SetInteractable       ( ( isValidLicense && !Lock && !m_isEditable ) && isValid );
            m_createSessionTooltip                                                    .enabled         = !isValidLicense;
            m_createSessionTooltip                                                    .Text            = isValidLicense ? string.Empty : "Upgrade your licence to access this feature";
        }


        private void UpdateReplayInfo           ()
        {
            // Lists only the top level of the replays folder; Directory.GetFiles throws
            // DirectoryNotFoundException if the path does not exist.
            List<string> replays =Directory.GetFiles(m_projectSettings.CurrentProject.ReplaysPath).ToList();

            //Find back up file in replays file.
            bool isBackUpFile = replays.Exists(p_file => Path.GetExtension(p_file) == ".xrreplay");

            //Adjust the number of files found.
            int nbreplays = 0;

            foreach (var file in replays)
            {
                // Path.GetExtension includes the dot, and == compares case-sensitively, so only
                // files ending exactly in ".xrreplay" are counted.
                if (Path.GetExtension(file) == ".xrreplay")
                {
                    nbreplays++;
                }
            }

            foreach(var child in m_replayElements)
            {
                // With zero replays every replay element is hidden.
                child.SetActive(nbreplays > 0);
            }

            m_nbReplayText.text = nbreplays.ToString();
        }

        /// <summary>
        /// The replay elements' button: the replay dialog, one card per replay of the current
        /// project.
        /// </summary>
        public void OpenReplayDialog()
        {
            XRTwinProject l_project = m_projectSettings.CurrentProject;
            // Uses the same extension filter as the count, so the dialog gets the files that were
            // counted.
            ReplayManager.OpenReplayDialog(m_application, l_project.ScenePath, Directory.GetFiles(l_project.ReplaysPath).Where(p_file => Path.GetExtension(p_file) == ".xrreplay").ToArray());
        }

        private void OnEditValueChanged(bool p_value)
        {
            // Only forwards a change that differs from the current editability, which keeps the
            // toggle and SetEditable from calling each other endlessly.
            if(p_value != m_isEditable)
            {
                SetEditable( p_value );
            }
        }
    }
}
