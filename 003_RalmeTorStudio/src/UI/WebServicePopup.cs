/*
 * Lets the user edit the web service base URL and its GET and POST resource names, and load a
 * topic list file. Awake finds the XdeWebService and takes its getter, poster and
 * WebserviceManager from the same GameObject. When no service exists, all four are null and the
 * setters only tidy their text fields. OnEnable copies the current values into the fields, and
 * each setter trims trailing line breaks before writing back. Loading runs asynchronously and
 * reports through the Load button's label, which returns to "Load" two seconds later.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using System.Windows.Forms;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    /**
    * @brief Handles the Web URL setting window
    */
    public class WebServicePopup : Popup {

        #region Private Variables
        InputField      urlPanel            = null;
        InputField      getResourcePanel    = null,
                        postResourcePanel   = null;
                        
        XdeWebService   webservice          = null;
        XdeWebServiceGet   webserviceGet         = null;    
        XdeWebServicePost   webservicePost       = null;    
        WebserviceManager   webserviceManager    = null;  
        
        InputField      webserviceTopicsFilename    = null;  
        Text            webserviceTopicsLoadTxt     = null;
        #endregion

        #region Class Methods

        /**
        * @brief Initializes the variables
        */
        void Awake() {
            webservice      = FindObjectOfType<XdeWebService>();
            // The null-conditional calls leave these null, instead of throwing, when no
            // XdeWebService is found.
            webserviceGet   = webservice?.GetComponent<XdeWebServiceGet>();
            webservicePost  = webservice?.GetComponent<XdeWebServicePost>();
            webserviceManager  = webservice?.GetComponent<WebserviceManager>();
            
            GameObject wsPanel = transform.Find("WebService").gameObject;
            urlPanel = wsPanel.transform.Find("URL").GetComponentInChildren<InputField>();
            getResourcePanel = wsPanel.transform.Find("Get").GetComponentInChildren<InputField>();
            postResourcePanel = wsPanel.transform.Find("Post").GetComponentInChildren<InputField>();

            webserviceTopicsFilename  = wsPanel.transform.Find("Topics").GetComponentInChildren<InputField>();
            webserviceTopicsLoadTxt  = wsPanel.transform.Find("Topics").Find("LoadButton").GetComponentInChildren<Text>();
            // Left editable so a path can be typed directly as well as chosen with the browse
            // dialog.
            webserviceTopicsFilename.readOnly = false;
        }

        /**
        * @brief Refreshes the panels
        */
        void OnEnable() {
            RefreshwebserviceGetterPanel();
            RefreshLoadingState();
        }

        #endregion

        #region Private Class methods

        /**
        * @brief Refreshes the webservice panels
        */
        void RefreshwebserviceGetterPanel() {
            // Each field is overwritten only when its component exists; otherwise it keeps its
            // current text.
            if (webservice != null) {
                urlPanel.text = webservice.url;
            }
            if (webserviceGet != null) {
                getResourcePanel.text = webserviceGet.resource;
            }
            if (webservicePost != null) {
                postResourcePanel.text = webservicePost.resource;
            }
        }

        void RefreshLoadingState() {
            webserviceTopicsLoadTxt.text = "Load";
        }

        #endregion

        #region Public Class Methods

        /**
        * @brief Sets the Web URL
        */
        public void OnSetWSURL() {
            // The trimmed text is also written back to the field, so the field and the service
            // hold the same value.
            urlPanel.text = RemoveNewLines(urlPanel.text);
            if (webservice != null) {
                webservice.url = urlPanel.text;
            }
        }

        /**
        * @brief Sets the Webservice Resource
        */
        public void OnSetWSGetterResource() {
            getResourcePanel.text = RemoveNewLines(getResourcePanel.text);
            if (webserviceGet != null) {
                webserviceGet.resource = getResourcePanel.text;
            }
        }

        /**
        * @brief Sets the Webservice Resource
        */
        public void OnSetWSPosterResource() {
            postResourcePanel.text = RemoveNewLines(postResourcePanel.text);
            if (webservicePost != null) {
                webservicePost.resource = postResourcePanel.text;
            }
        }

        /// <summary>
        /// Returns true and replaces the path only when the user confirms the dialog. With an empty
        /// path the dialog opens in Application.dataPath, otherwise in the folder of the given
        /// path. CheckFileExists is off, so a file name that does not exist yet can be returned.
        /// </summary>
        bool BrowseTopicsFile(ref string scenePath) {
            var fileDialog = new OpenFileDialog();
            fileDialog.AutoUpgradeEnabled = false;
            fileDialog.RestoreDirectory = true;
            fileDialog.CheckFileExists = false;

            if (string.IsNullOrEmpty(scenePath)) {
                fileDialog.InitialDirectory = UnityEngine.Application.dataPath;
            } else {
                fileDialog.InitialDirectory = Path.GetDirectoryName(scenePath);
            }

            fileDialog.Filter = "webservice topic list (*.txt;*.json)|*.txt;*.json";

            if (fileDialog.ShowDialog() == DialogResult.OK) {
                scenePath = fileDialog.FileName;
                return true;
            }
            return false;
        }

        public void OnWSFileBrowse() {
            var file = webserviceTopicsFilename.text;
            if (BrowseTopicsFile(ref file)) {
                webserviceTopicsFilename.text = file;
            }
            RefreshLoadingState();
        }

        public async void OnWSFileLoad() {
            // The label reads "Loading" while the await is pending, then " OK " or "Fail"
            // depending on LoadTopicsAsync. An empty file name or a missing manager fails at once.
            webserviceTopicsLoadTxt.text = "Loading";
            if (string.IsNullOrEmpty(webserviceTopicsFilename.text) || webserviceManager == null) {
                webserviceTopicsLoadTxt.text = "Fail";
                StartCoroutine(WaitAndRefreshLoadingState());
                return;
            }

            // webserviceManager is known to be present here.
            if (await webserviceManager.LoadTopicsAsync(webserviceTopicsFilename.text)) {
                webserviceTopicsLoadTxt.text = " OK ";
            } else {
                webserviceTopicsLoadTxt.text = "Fail";
            }
            
            // Runs for both outcomes, so the label always reverts after the result has been
            // visible for two seconds.
            StartCoroutine(WaitAndRefreshLoadingState());
        }

        IEnumerator WaitAndRefreshLoadingState() {
            // WaitForSeconds counts scaled game time.
            yield return new WaitForSeconds(2.0f);
            RefreshLoadingState();
        }

        /// <summary>
        /// Only trailing carriage returns and line feeds are removed: "abc\r\n" becomes "abc",
        /// while "a\nb" and leading breaks are kept.
        /// </summary>
        static string RemoveNewLines(string input) {
            return input.TrimEnd(new [] {'\r', '\n'} );
        }
        #endregion
    }
}
