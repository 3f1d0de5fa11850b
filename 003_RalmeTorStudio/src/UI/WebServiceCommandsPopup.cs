/*
 * Edits and sends up to five web-service command URLs held in WebserviceManager.wsCommands. Each
 * slot is a child Commands/CommandN with a Url input field. OnSetWSURL copies a field into the
 * shared list, and OnSendCommand passes the field's text to SendHttpGetAsync and shows the outcome
 * for two seconds.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio.UI
{
    public class WebServiceCommandsPopup : Popup
    {
        /// <summary>
        /// Slot count. Slots are looked up as Command1 through Command5, and a missing one is
        /// stored as null so that list indices still match commandId.
        /// </summary>
        private int numCommands = 5;
        private List<GameObject> commandItems = new List<GameObject>();
        private List<InputField> commandUrls = new List<InputField>();

        private Text warningMessage;

        private WebserviceManager webserviceManager;

        private void Awake()
        {
            webserviceManager = FindObjectOfType<WebserviceManager>();

            warningMessage = transform.Find("WarningMessage").GetComponent<Text>();

            for (int i = 0; i < numCommands; i++)
            {
                commandItems.Add(transform.Find("Commands/Command" + (i+1).ToString())?.gameObject);
                commandUrls.Add(commandItems[i]?.transform.Find("Url").GetComponentInChildren<InputField>());
            }
        }

        private void OnEnable()
        {
            RefreshCommands();
        }

        private void RefreshCommands()
        {
            for (int i = 0; i < numCommands; i++)
            {
                if (commandUrls[i] != null)
                {
                    // Slots beyond the end of wsCommands are shown empty.
                    commandUrls[i].text = i < webserviceManager.wsCommands.Count ? webserviceManager.wsCommands[i] : "";
                }
            }
        }

        private void SetWarningMessage(string message)
        {
            warningMessage.text = message;

            StartCoroutine(SetWarningMessageInDt(2.0f, ""));
        }

        private System.Collections.IEnumerator SetWarningMessageInDt(float dt, string message)
        {
            yield return new WaitForSeconds(dt);

            warningMessage.text = message;
        }

        public void OnSetWSURL (int commandId)
        {
            if (commandId >=0 && commandId < commandUrls.Count && commandUrls[commandId] != null)
            {
                // Pads wsCommands with empty strings so commandId becomes a valid index: with 2
                // stored commands and commandId 4, gap is 2, three entries are added and the count
                // reaches 5.
                int gap = commandId - webserviceManager.wsCommands.Count;
                if (gap >= 0)
                {
                    for (int i = 0; i <= gap; i++)
                    {
                        webserviceManager.wsCommands.Add("");
                    }
                }
                webserviceManager.wsCommands[commandId] = commandUrls[commandId].text;
            }
        }

        public async void OnSendCommand(int commandId)
        {
            if (commandId >= 0 && commandId < commandUrls.Count && commandUrls[commandId] != null)
            {
                // A missing manager is reported as a request error instead of sending.
                bool success = webserviceManager != null;
                if(success)
                {
                    // Sends the text currently in the field, which may differ from the stored
                    // wsCommands entry if OnSetWSURL has not run.
                    success = await webserviceManager.SendHttpGetAsync(commandUrls[commandId].text);
                }

                if (success)
                {
                    SetWarningMessage("Web request success.");
                }
                else
                {
                    SetWarningMessage("Web request error.");
                }
            }
        }
    }
}
