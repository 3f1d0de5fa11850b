using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    /// <summary>
    /// A popup window to manage the environment.
    /// 
    /// This script is attached to the environment popupwindow.
    /// </summary>
    public class EnvironmentPopup : Popup
    {
        /// <summary>
        /// The environment manager.
        /// </summary>
        private EnvironmentManager envManager;

        /// <summary>
        /// Outline of the icon for the empty environment.
        /// </summary>
        private Outline emptyEnvIcon;
        /// <summary>
        /// Outlines of the icons for the available environments.
        /// </summary>
        List<Outline> envIcons = new List<Outline>();

        /// <summary>
        /// How many environment icons are available.
        /// </summary>
        public int numEnvs = 5;

        /// <summary>
        /// Color when the environment is selected.
        /// </summary>
        public Color envSelectedColor = Color.blue;

        /// <summary>
        /// Color when the environment is not selected.
        /// </summary>
        public Color envNotselectedColor = Color.white;

        /// <summary>
        /// Awake is called when the script instance is being loaded.
        /// </summary>
        private void Awake()
        {
            // obtain the environment manager
            envManager = FindObjectOfType<EnvironmentManager>();
      
            // store the env outlines for efficiancy
            emptyEnvIcon = transform.Find("Env0").GetComponent<Outline>();
            // Expects children Env1 through EnvN, plus Env0 for the empty environment; a missing
            // child throws here.
            for (int i = 0; i < numEnvs; i++)
            {
                envIcons.Add(transform.Find("Env" + (i+1).ToString()).GetComponent<Outline>());
            }
        }

        /// <summary>
        /// Called when the script is enabled (this component is added a gameobject
        /// or the gameobject becomes active.
        /// </summary>
        private void OnEnable()
        {
            // subscribe to the env change event handler
            envManager.EnvironmentChanged += new EnvironmentManager.EnvironmentChangedHandler(RefreshEnvironmentType);

            // update the interface
            RefreshEnvPanels();
            // Visibility is refreshed only on enable, so templates added while the popup is open
            // appear the next time it opens.
            RefreshEnvironmentType();
        }

        /// <summary>
        /// Called when the script is disabled (this component is disabled or 
        /// its gameobject becomes inactive.
        /// </summary>
        private void OnDisable()
        {
            // unsubscribe to the env change event handler
            envManager.EnvironmentChanged -= new EnvironmentManager.EnvironmentChangedHandler(RefreshEnvironmentType);
        }

        /// <summary>
        /// Update the interface.
        /// </summary>
        private void RefreshEnvPanels()
        {
            for (int i = 0; i < numEnvs; i++)
            {
                // Icons beyond the number of templates are hidden; templates beyond numEnvs get no
                // icon.
                bool availableEnv = i < envManager.environmentTemplates.Count;
                envIcons[i].gameObject.SetActive(availableEnv);
            }
        }

        /// <summary>
        /// Update the interface.
        /// </summary>
        private void RefreshEnvironmentType()
        {
            int type = envManager.GetEnvironmentType();
            // Type -1 is the empty environment; types 0 to numEnvs-1 map to icons Env1 onward.
            emptyEnvIcon.effectColor = type == -1 ? envSelectedColor : envNotselectedColor;
            for (int i=0; i < numEnvs; i++)
            {
                envIcons[i].effectColor = (type == i) ? envSelectedColor : envNotselectedColor;
            }
        }
        
        /// <summary>
        /// The argument is passed through unchecked; the button bindings must use the same
        /// numbering that GetEnvironmentType reports.
        /// </summary>
        public void OnSwitchEnvironment(int newEnv)
        {
            envManager.SwitchEnvironmentType(newEnv);
        }

    }
}
