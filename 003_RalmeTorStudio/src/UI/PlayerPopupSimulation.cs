/*
 * Shows simulation-time controls for up to five players: skin visibility and attach or detach.
 * Awake caches each slot's controls by child name, and RefreshPlayerPanels rebuilds them on enable
 * and on each PlayerChanged event from the PlayerManager. Handlers forward the slot index to the
 * manager.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace RalmeTor.Studio.UI
{
    public class PlayerPopupSimulation : Popup
    {
        private PlayerManager playerManager;

        private List<GameObject> playerPanels = new List<GameObject>();
        private List<GameObject> humanPanels = new List<GameObject>();
        private List<Toggle> showSkin = new List<Toggle>();
        private List<GameObject> attachButtons = new List<GameObject>();
        private List<GameObject> detachButtons = new List<GameObject>();

        /// <summary>
        /// Number of slots; children Player1 to Player5 must exist under this popup.
        /// </summary>
        private int numPlayers = 5;

        private void Awake()
        {
            playerManager = FindObjectOfType<PlayerManager>();
            
            for (int i = 0; i < numPlayers; i++)
            {
                playerPanels.Add(this.transform.Find("Player" + (i+1)).gameObject);
                humanPanels.Add(playerPanels[i].transform.Find("Human").gameObject);
                showSkin.Add(humanPanels[i].transform.Find("PlayerSkin").GetComponent<Toggle>());
                attachButtons.Add(humanPanels[i].transform.Find("AttachButton").gameObject);
                detachButtons.Add(humanPanels[i].transform.Find("DetachButton").gameObject);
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

        private async void RefreshPlayerPanels()
        {
            for (int i = 0; i < numPlayers; i++)
            {
                // A slot is shown when its index is below PlayerCount; with 2 players, slots 0 and
                // 1 show and slots 2 to 4 hide.
                bool playerIsValid = i < playerManager.PlayerCount;

                playerPanels[i].SetActive(playerIsValid);

                if (playerIsValid)
                {
                    humanPanels[i].SetActive(playerManager.PlayerIsHuman(i));
                    showSkin[i].isOn = playerManager.PlayerShowSkin(i);
                    // Each attach state is awaited in turn, so later slots update only after
                    // earlier queries complete; exactly one of the attach and detach buttons is
                    // then shown.
                    bool playerAttached = await playerManager.PlayerIsAttached(i);
                    attachButtons[i].SetActive(!playerAttached);
                    detachButtons[i].SetActive(playerAttached);
                }
            }
        }

        public void OnShowPlayerSkin(int playerId)
        {
            playerManager.ShowPlayerSkin(playerId, showSkin[playerId].isOn);
        }

        public void OnAttachPlayer(int playerId)
        {
            PlayerAttach playerAttach = playerManager.Player(playerId).GetComponentInChildren<PlayerAttach>();
            // Calibrates first when the player has no PlayerAttach component or that component
            // asks for calibration before attaching; attaching follows either way.
            if (playerAttach == null || playerAttach.calibrateBeforeAttach)
            {
                playerManager.CalibrateUser(playerId);
            }
            playerManager.AttachUser(playerId);
        }

        public void OnDetachPlayer(int playerId)
        {
            playerManager.DetachUser(playerId);
        }
    }
}
