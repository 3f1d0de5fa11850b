/*
 * Runs the player setup popup for five fixed slots, each backed by a child panel named Player1 to
 * Player5. Awake caches the controls of every slot into parallel lists indexed by slot and fills
 * each type dropdown with the manager's template names. RefreshPlayerPanels rewrites all slots
 * from the PlayerManager and runs on enable and on each PlayerChanged event, so the fields show
 * stored values rather than pending edits. Button handlers take the slot index, call the manager,
 * often asynchronously, and then refresh or select the player.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using System.Windows.Forms;
using Debug = UnityEngine.Debug;
using Application = UnityEngine.Application;

namespace RalmeTor.Studio.UI
{
    public class PlayerPopup : Popup
    {
        private PlayerManager playerManager;
        private ObjectManager objectManager;

        private List<GameObject> playerPanels = new List<GameObject>();
        private List<GameObject> playerNonePanels = new List<GameObject>();
        private List<GameObject> playerValidPanels = new List<GameObject>();
        private List<Dropdown> playerTypes = new List<Dropdown>();
        private List<GameObject> humanPanels = new List<GameObject>();
        private List<GameObject> humanBasicPanels = new List<GameObject>();
        private List<GameObject> humanXmlPanels = new List<GameObject>();
        private List<InputField> playerHeight = new List<InputField>();
        private List<InputField> playerMass = new List<InputField>();
        private List<InputField> playerXmlFile = new List<InputField>();
        private List<Dropdown> playerGeneratorMode = new List<Dropdown>();

        /// <summary>
        /// The same style and culture format height and mass into the fields and parse them back,
        /// so a value such as 1.75 round-trips as 1.75 whatever the user's decimal separator.
        /// </summary>
        private NumberStyles numberStyle = NumberStyles.Number;
        private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

        /// <summary>
        /// Number of slots; the popup needs children Player1 to Player5, otherwise Find returns
        /// null and Awake throws when reading gameObject.
        /// </summary>
        private int numPlayers = 5;

        private void Awake()
        {
            playerManager = FindObjectOfType<PlayerManager>();
            objectManager = FindObjectOfType<ObjectManager>();

            List<UnityEngine.UI.Dropdown.OptionData> templateDropOptions = new List<UnityEngine.UI.Dropdown.OptionData>();
            // A dropdown index equals the position of a template name in playerTemplatesNames; all
            // five type dropdowns are given this one list.
            foreach (string templateName in playerManager.playerTemplatesNames)
            {
                templateDropOptions.Add(new Dropdown.OptionData(templateName));
            }
            
            for (int i = 0; i < numPlayers; i++)
            {
                playerPanels.Add(this.transform.Find("Player" + (i+1)).gameObject);
                playerNonePanels.Add(playerPanels[i].transform.Find("PlayerNone").gameObject);
                playerValidPanels.Add(playerPanels[i].transform.Find("PlayerValid").gameObject);
                Dropdown playerTypeDropDown = playerValidPanels[i].transform.Find("PlayerType").GetComponent<Dropdown>();
                playerTypeDropDown.options = templateDropOptions;
                playerTypes.Add(playerTypeDropDown);
                humanPanels.Add(playerValidPanels[i].transform.Find("Human").gameObject);
                humanBasicPanels.Add(humanPanels[i].transform.Find("Basic").gameObject);
                humanXmlPanels.Add(humanPanels[i].transform.Find("Xml").gameObject);
                playerHeight.Add(humanBasicPanels[i].transform.Find("PlayerHeight").GetComponent<InputField>());
                playerMass.Add(humanBasicPanels[i].transform.Find("PlayerMass").GetComponent<InputField>());
                playerXmlFile.Add(humanXmlPanels[i].transform.Find("FileName").GetComponent<InputField>());
                playerGeneratorMode.Add(humanPanels[i].transform.Find("GeneratorMode").GetComponent<Dropdown>());
            }
        }

        private void OnEnable()
        {
            playerManager.PlayerChanged += RefreshPlayerPanels;
            RefreshPlayerPanels();
        }

        private void OnDisable()
        {
            playerManager.PlayerChanged -= RefreshPlayerPanels;
        }

        private void RefreshPlayerPanels()
        {
            for (int i = 0; i < numPlayers; i++)
            {
                // An invalid slot hides its whole panel; a valid but uncreated slot shows only its
                // none panel.
                bool playerIsValid = playerManager.PlayerIsValid(i);

                playerPanels[i].SetActive(playerIsValid);

                if (playerIsValid)
                {
                    bool playerIsCreated = playerManager.PlayerIsCreated(i);

                    playerNonePanels[i].SetActive(!playerIsCreated);
                    playerValidPanels[i].SetActive(playerIsCreated);

                    if (playerIsCreated)
                    {
                        playerTypes[i].value = playerManager.PlayerType(i);

                        humanPanels[i].SetActive(playerManager.PlayerIsHuman(i));

                        // Generator mode 0 shows the height and mass fields and 2 shows the XML
                        // file field; any other value hides both.
                        int generatorMode = playerManager.GetUserGeneratorMode(i);
                        
                        humanBasicPanels[i].SetActive(generatorMode == 0);
                        humanXmlPanels[i].SetActive(generatorMode == 2);

                        playerGeneratorMode[i].value = generatorMode;
                        playerHeight[i].text = playerManager.PlayerHeight(i).ToString(cultureInfo.NumberFormat);
                        playerMass[i].text = playerManager.PlayerMass(i).ToString(cultureInfo.NumberFormat);
                        playerXmlFile[i].text = playerManager.GetUserXmlFile(i);
                    }
                }
            }
        }

        /// <summary>
        /// Selects the new player as target only after creation has finished.
        /// </summary>
        public async void OnCreatePlayer(int playerId)
        {
            await playerManager.CreatePlayerAsync(playerId);
            OnSelectPlayer(playerId);
        }

        public async void OnDeletePlayer(int playerId)
        {
            await playerManager.DeletePlayerAsync(playerId);
        }

        public void OnSetUserGeneratorMode(int playerId)
        {
            playerManager.SetUserGeneratorMode(playerId, playerGeneratorMode[playerId].value);
            RefreshPlayerPanels();
        }

        private bool isUpdating = false;

        public async void OnUpdateUserParams(int playerId)
        {
            // isUpdating is shared with OnUpdateUserParamsXml, so while one update is awaited,
            // further requests from either handler are dropped rather than queued.
            if (isUpdating)
                return;

            try
            {
                isUpdating = true;
                // Both fields must parse; if either fails no update is sent, and the refresh
                // rewrites the fields with the stored values, discarding the bad text.
                if (float.TryParse(playerHeight[playerId].text, numberStyle, cultureInfo, out float height) &&
                    float.TryParse(playerMass[playerId].text, numberStyle, cultureInfo, out float mass))
                {
                    await playerManager.UpdateUserAsync(playerId, height, mass);
                }
                RefreshPlayerPanels();
            }
            catch { }

            // Reached after success or after a caught exception, so the guard is released in both
            // cases.
            isUpdating = false;
        }

        public async void OnUpdateUserParamsXml(int playerId)
        {
            if (isUpdating)
                return;

            try
            {
                isUpdating = true;
                await playerManager.UpdateUserAsync(playerId, playerXmlFile[playerId].text);
                RefreshPlayerPanels();
            }
            catch { }
            isUpdating = false;
        }

        public void OnBrowseXmlFile(int playerId)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.AutoUpgradeEnabled = false; // otherwise file dialog appears with a tiny window and then move to top left of Studio ...
            openFileDialog.RestoreDirectory = true;
            openFileDialog.CheckFileExists = true;
            // Starts in the folder of the current XML path, or in the application's data folder
            // when the field is empty.
            if (playerXmlFile[playerId].text.Length == 0)
            {
                openFileDialog.InitialDirectory = Application.dataPath;
            }
            else
            {
                openFileDialog.InitialDirectory = Path.GetDirectoryName(playerXmlFile[playerId].text);
            }
            openFileDialog.Filter = "XML files (*.xml) | *.xml";
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                // Only the field changes here; the manager receives the path when
                // OnUpdateUserParamsXml passes this text.
                playerXmlFile[playerId].text = openFileDialog.FileName;
            }
        }

        public async void OnSwitchPlayerType(int playerId)
        {
            // A template shown as HUMAN is refused with a warning, and the dropdown is set back to
            // the player's current type.
            if(playerTypes[playerId].captionText.text == "HUMAN") 
            {
                Debug.LogWarning("Human type cannot be selected since the xde_human plugin is not properly installed.");
                playerTypes[playerId].value = playerManager.PlayerType(playerId);
                return;
            }

            // The player is selected only when the manager reports that the switch succeeded.
            if (await playerManager.SwitchPlayerTypeAsync(playerId, playerTypes[playerId].value))
                OnSelectPlayer(playerId);
        }

        public void OnSelectPlayer(int playerId)
        {
            if (playerManager.PlayerIsCreated(playerId))
            {
                // Makes the player's root object the object manager's current target.
                objectManager.SelectTarget(playerManager.Player(playerId).transform);
            }
        }
    }
}
