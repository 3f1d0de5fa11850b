/*
 * Dialog content that shows how others can join the current network session. It displays the
 * project's name, date and preview along with the join code, address, port and password. Start
 * fills the fields from the application's network data model and refreshes them on every
 * ModelUpdated until destroyed. The copy and mail buttons build their text from these displayed
 * values: session ID and password for a relay connection, or address, port and password for a
 * direct IP connection. Preview images are centre-cropped to the frame's aspect ratio before
 * becoming a sprite.
 */
using Battlehub.RTCommon;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.Launcher;
using LS.XRTwin.NetworkData;
using System;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility = GARTATRO.Tools.Utility;

namespace XRTwin.Network.UI
{
    public class LobbySessionDialogContent : DialogContent
    {
        #region Fields

        [Header("Project references")]
        [SerializeField]
        private XRApplication m_application = null;

        [SerializeField]
        private XRTwinProjectManager m_projects = null;

        [Header("Prefabs references")]
        [SerializeField]
        private ConnectionMethodConfigurator m_connectionMethodConfigurator = null;

        [SerializeField]
        private TMP_Text m_sessionIdText = null;

        [SerializeField]
        private TMP_Text m_addressText = null;

        [SerializeField]
        private TMP_Text m_portText = null;

        [SerializeField]
        private TMP_Text m_passwordText = null;

        [SerializeField]
        private TMP_Text m_projectNameText = null;

        [SerializeField]
        private TMP_Text m_projectDateText = null;

        [SerializeField]
        private Image m_projectImage = null;

        [SerializeField]
        private GameObject m_defaultProjectImage = null;

		[SerializeField]
        private Button m_copyButton = null;

        [SerializeField]
        private Button m_mailButton = null;

        private string m_userName = string.Empty;

        /// <summary>
        /// Set in Refresh from the session's relay flag; GetSessionInfos reads it to choose which
        /// fields to share.
        /// </summary>
        private ConnectionMethod m_connectionMethod = default;

        #endregion //Fields

#region Methods

        #region Implement DialogContent

        protected override void Start()
        {
            base.Start();
            Refresh(m_application.NetworkDataModel);
            // Refresh is called once directly so the dialog shows the current model before any
            // update arrives.
            m_application.NetworkDataModel.ModelUpdated += Refresh;

            m_copyButton.onClick.AddListener(CopySessionInfos);
            m_mailButton.onClick.AddListener(SendSessionInfos);
        }


        protected override void OnDestroy()
        {
            base.OnDestroy();
            m_application.NetworkDataModel.ModelUpdated -= Refresh;
        }

        #endregion //Implement DialogContent


        #region Network

        private void Refresh(IReadOnlyNetworkDataModel p_model)
        {
            // First throws if no project in m_projects has the model's Guid, so the session's
            // project must be loaded there.
            LauncherItemData l_projectData = XRLauncherController.CreateLauncherItemData(m_projects.XRTwinProjects.First(p_project => p_project.Guid == p_model.Project));

            if ( l_projectData != null)
            {
                m_projectNameText.text = l_projectData.Name;
                m_projectDateText.text = l_projectData.ModifyDate.ToShortDateString();


                //preview Image
                if (File.Exists(l_projectData.PreviewImagePath) && Utility.LoadImage(l_projectData.PreviewImagePath, out Texture2D l_texture))
                {
                    SetPreviewImage(l_texture);
                }
                else
                {
                    // With no usable preview file, the default image is shown only when no sprite
                    // was set by an earlier refresh, so a previous preview stays visible.
                    m_defaultProjectImage.SetActive(m_projectImage.sprite == null);
                }
            }

            m_sessionIdText.text = p_model.JoinCode;
            m_addressText.text = p_model.Session.connection.address;
            m_portText.text = $"{p_model.Session.connection.port}";
            // An empty or null password is shown as "-", and that dash then appears in the copied
            // and mailed texts.
            m_passwordText.text = string.IsNullOrEmpty(p_model.Password) ? "-" : p_model.Password;

            m_connectionMethod = (p_model.Session.connection.isRelay) ? ConnectionMethod.RelayServer : ConnectionMethod.DirectIP;
            m_connectionMethodConfigurator.ApplyState(m_connectionMethod);
        }

        #endregion //Network

        #region Buttons

        /// <summary>
        /// Built from the displayed texts rather than the model; a relay session with code ABC and
        /// no password gives "Session ID : ABC" and "Password : -" on two lines.
        /// </summary>
        private string GetSessionInfos()
        {
            StringBuilder l_meetingInfos = new StringBuilder();

            if (m_connectionMethod == ConnectionMethod.RelayServer)
            {
                l_meetingInfos.AppendFormat(
                           "Session ID : {0}" +
                           "\nPassword : {1}",
                           m_sessionIdText.text,
                           m_passwordText.text);
            }
            else
            {
                l_meetingInfos.AppendFormat(
                            "IP Address : {0}" +
                            "\nPort : {1}" +
                            "\nPassword : {2}",
                            m_addressText.text,
                            m_portText.text,
                            m_passwordText.text
                            );
            }
            return l_meetingInfos.ToString();
        }

        void CopySessionInfos()
        {
            GUIUtility.systemCopyBuffer = GetSessionInfos();
        }


        /// <summary>
        /// Builds a mailto URL with no recipient. Subject and body parts are percent-encoded with
        /// Uri.EscapeDataString, and line breaks become %0D%0A, the encoded CR LF pair.
        /// </summary>
        private void SendSessionInfos()
        {
            //create mail buffer
            String l_subject = Uri.EscapeDataString("[XR Twin] XR session invitation " + m_sessionIdText.text);

            StringBuilder l_content = new StringBuilder();
            l_content.AppendFormat("{0} invites you to an XR Twin meeting.", Uri.EscapeDataString(m_application.NetworkDataModel.CurrentClient.name));
            // Each line of the session info is escaped separately and rejoined with raw newlines,
            // so the Replace below can turn them into %0D%0A.
            l_content.AppendFormat(
                "{0}{0}{1}" +
                "{0}{0}{2}" +
                "{0}{3}",
                "%0D%0A",
                string.Join("\n", GetSessionInfos().Split('\n').Select(Uri.EscapeDataString)),
                "Make sure that project '"+ Uri.EscapeDataString(m_projectNameText.text) + "' is imported in your XR Twin project launcher before joining the meeting.",
                "https://docs.example/documentation/xrtwin/multiuserCollaboration.html"    
            );
            l_content.Replace("\n", "%0D%0A");

            // Application.OpenURL hands the mailto link to the system's default handler.
            Application.OpenURL("mailto:?subject=" + l_subject + "&body=" + l_content); ; 
        }
        #endregion //Buttons


        #region Project preview Image
        /// <summary>
        /// Picks the largest region of the texture with the frame's width-to-height ratio and lets
        /// CropTexture centre it. A 1000x500 texture in a 200x200 frame (ratio 1) is wider than the
        /// frame, so the crop becomes 500x500; a 500x1000 texture also becomes 500x500, through the
        /// height.
        /// </summary>
        private void SetPreviewImage(Texture2D p_texture2D)
        {
            Rect l_rect = m_projectImage.rectTransform.rect;

            Vector2 l_crop = new Vector2(p_texture2D.width, p_texture2D.height);

            //preserve aspect ratio
            float l_imageRatio = l_rect.width / l_rect.height;
            if (((float)p_texture2D.width / (float)p_texture2D.height) < l_imageRatio)
            {
                //Lack width
                l_crop.y = p_texture2D.width * 1.0f / l_imageRatio;
            }
            else
            {
                //lack height
                l_crop.x = p_texture2D.height * l_imageRatio;
            }

            p_texture2D = CropTexture(p_texture2D, l_crop);

            var l_sprite = Sprite.Create(
                                         p_texture2D,
                                         new Rect(0.0f, 0.0f, p_texture2D.width, p_texture2D.height),
                                         new Vector2(0.5f, 0.5f)
                                        );
            m_projectImage.sprite = l_sprite;
            m_projectImage.preserveAspect = true;
            m_defaultProjectImage.SetActive(false);
        }

        private Texture2D CropTexture(Texture2D p_texture, Vector2 p_crop)
        {
            // Clamping keeps the requested region within the source texture's size.
            p_crop.x = Mathf.Clamp(p_crop.x, 0, p_texture.width);
            p_crop.y = Mathf.Clamp(p_crop.y, 0, p_texture.height);

            Rect l_rec = new Rect();
            Texture2D l_new = new Texture2D((int)p_crop.x, (int)p_crop.y);
            // When either size is zero the rect keeps its zero default and no offset is computed.
            if (p_crop.x != 0 && p_crop.y != 0)
            {
                // Offsets split the trimmed pixels evenly: cropping 1000 wide to 500 starts at x =
                // 250.
                l_rec.x = (p_texture.width - p_crop.x) / 2;
                l_rec.y = (p_texture.height - p_crop.y) / 2;
                l_rec.width = p_crop.x;
                l_rec.height = p_crop.y;
            }

            l_new.SetPixels(p_texture.GetPixels(
                          Mathf.FloorToInt(l_rec.x),
                          Mathf.FloorToInt(l_rec.y),
                          Mathf.FloorToInt(l_rec.width),
                          Mathf.FloorToInt(l_rec.height)
                    )
                );
            // Apply uploads the new pixels so the sprite created from this texture shows them.
            l_new.Apply();

            return l_new;
        }

        #endregion //Project preview Image

        #endregion //Methods
    }
}
