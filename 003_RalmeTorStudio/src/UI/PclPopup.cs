/*
 * Edits the display settings of the point clouds found under the object manager's scene objects,
 * one cloud at a time. RefreshPCLList gathers every OctopclTreeServer there, and currentIndex
 * selects one of them with a 1-based index. SetCurrent binds that server and its OctopclAppearance
 * and rebuilds the appearance dropdown from the appearances it supports. RefreshPanels then copies
 * the bound values into the title, dropdowns and fields, and the On handlers write user edits
 * back, calling UpdateMaterial when the look changes. While the popup is enabled, the list and
 * panels are refreshed whenever the object manager reports a target duplicated or deleted.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Globalization;
using cysario.unity;

namespace RalmeTor.Studio.UI
{
	public class PclPopup : Popup
	{
		ObjectManager objectManager;
		/// <summary>
		/// Combined with the invariant culture, so sizes and budgets parse with a dot as decimal
		/// separator whatever the system locale.
		/// </summary>
		private static NumberStyles numberStyle = NumberStyles.Number | NumberStyles.AllowDecimalPoint;

		static CultureInfo cultureInfo = CultureInfo.InvariantCulture;

		OctopclTreeServer[] pclServers;
		OctopclTreeServer pclServer;
		OctopclAppearance pclAppearance;
		
		/// <summary>
		/// Serialized as component data but hidden from the inspector; it counts from 1, so 1 means
		/// pclServers[0].
		/// </summary>
		[SerializeField,HideInInspector]
		private int currentIndex = 1;
		int PclServersLength
		{
			get{ return pclServers.Length; }	
		}

		Text targetName;
		GameObject nonePanel;
		GameObject validPanel;
		
		Dropdown appearanceDropdown;
		Dropdown postprocessDropdown;

		GameObject sizePanel;
		InputField sizeField;
		InputField pointBudgetField;

		/// <summary>
		/// Maps a dropdown option index to the appearance it shows, because the options list only
		/// the supported appearances and their positions need not match the enum values.
		/// </summary>
		Dictionary<int, cysario.unity.Appearance> appearanceDictionary;
		
		void Awake()
		{
			objectManager = FindObjectOfType<ObjectManager>();
			
			GameObject container = transform.Find("Container").gameObject;
			GameObject title = container.transform.Find("Title").gameObject;

			targetName = title.transform.Find("Target").GetComponentInChildren<Text>();

			nonePanel = container.transform.Find("None").gameObject;
			validPanel = container.transform.Find("Valid").gameObject;
			
			appearanceDropdown = validPanel.transform.Find("Appearance").GetComponentInChildren<Dropdown>();
			postprocessDropdown = validPanel.transform.Find("PostProcess").GetComponentInChildren<Dropdown>();

			sizePanel = validPanel.transform.Find("Size").gameObject;
			sizeField = sizePanel.transform.GetComponentInChildren<InputField>();

			pointBudgetField = validPanel.transform.Find("PointBudget").GetComponentInChildren<InputField>();
		}

		void OnEnable()
		{
			// Both handlers run on each event in subscription order, the list first, so the panels
			// read the new server array.
			objectManager.TargetDuplicated += RefreshPCLList;
			objectManager.TargetDuplicated += RefreshPanels;
			objectManager.TargetDeleted += RefreshPCLList;
			objectManager.TargetDeleted += RefreshPanels;
			
            RefreshPCLList();
			
			// An index outside 1 to count is reset to the first cloud; with no clouds the count is
			// 0 and the index still becomes 1, but nothing gets bound.
			if( currentIndex <= 0 || currentIndex > PclServersLength )
			{
				currentIndex = 1;
			}
            SetCurrent(currentIndex);
            RefreshPanels();
            
		}

		void OnDisable()
		{
			objectManager.TargetDuplicated -= RefreshPanels;
			objectManager.TargetDuplicated -= RefreshPCLList;
			objectManager.TargetDeleted -= RefreshPanels;
			objectManager.TargetDeleted -= RefreshPCLList;
		}
		
		void RefreshPCLList()
		{
			pclServers = objectManager.sceneObjects.GetComponentsInChildren<OctopclTreeServer>();
			// Rebinds only when nothing is bound, including a server whose object was destroyed,
			// which Unity's overloaded null comparison also treats as null; otherwise the current
			// server stays selected.
			if(pclServer == null)
			{
				SetCurrent(1);
			}
		}
		
		void RefreshPanels()
		{
			nonePanel.SetActive( PclServersLength == 0 );
			validPanel.SetActive( PclServersLength > 0 );
			// Values are filled in only when an appearance is bound; with no cloud the title says
			// so and the valid panel is hidden.
			if( pclAppearance != null )
			{
				targetName.text = "Point Cloud n°" + currentIndex + "/" + PclServersLength + "\n " + pclAppearance.name;

				// Reverse lookup from appearance to dropdown index; if the current appearance is
				// not among the supported ones, the dropdown keeps its previous value.
				foreach (KeyValuePair<int, Appearance> entry in appearanceDictionary)
				{
				    if(entry.Value == pclAppearance.appearance)
				    {
						appearanceDropdown.value = entry.Key;
				    }
				}

				// The post-process dropdown options must follow the PostProcess enum order, since
				// its integer value is used directly as the index.
				postprocessDropdown.value = (int)pclAppearance.postProcess;

				pointBudgetField.text = pclServer.pointBudget.ToString();

				RefreshSizePanels();
			}
			else
			{
				targetName.text = "No point cloud in the scene";
			}
		}


		void RefreshSizePanels()
		{
			if (pclAppearance != null) 
			{
				// The size field is shown only for CUBE, but its text is refreshed for every
				// appearance.
				sizePanel.SetActive(pclAppearance.appearance == Appearance.CUBE);
				sizeField.text = pclAppearance._splat_size.ToString(CultureInfo.InvariantCulture.NumberFormat);
			}
		}

        public void OnScrollDownMonitor()
        {
            // Stops at the first cloud, so the index never drops below 1.
            if ( currentIndex <= 1 )
            {
                return;
            }

			SetCurrent(currentIndex - 1);
            RefreshPanels();
        }

        public void OnScrollUpMonitor()
        {
            // Stops at the last cloud; with 3 clouds and index 3 nothing changes.
            if ( currentIndex >= PclServersLength )
			{
				return;
			}

			SetCurrent(currentIndex + 1);
            RefreshPanels();
        }
		
		protected void SetCurrent(int index)
        {
            // currentIndex is stored even when SetCurrentInternal rejects the index, and in that
            // case the previous binding stays in place.
            SetCurrentInternal(index);
            currentIndex = index;
        }
		
		private bool SetCurrentInternal(int index)
        {
		 	// Accepts 1 to Length; for example, index 2 binds pclServers[1].
		 	bool SelectionChanged = index > 0 && !(index > pclServers.Length);
		 	if(SelectionChanged){
				pclServer = pclServers[index - 1];
                pclAppearance = pclServer.GetComponent<OctopclAppearance>();
                
				appearanceDictionary = new Dictionary<int, Appearance>();
				var appearanceDropdownOptions = new List<Dropdown.OptionData>();
				Appearance[] appearanceList = pclAppearance.supported_appearance;
				// Option i shows the name of supported appearance i and the dictionary records the
				// same pairing, so with two supported appearances option 1 maps back to the second
				// one.
				for( int i = 0; i < appearanceList.Length; ++i )
				{
					appearanceDropdownOptions.Add( new Dropdown.OptionData( appearanceList[i].ToString() ) );
					appearanceDictionary[i] = appearanceList[i];
				}
				appearanceDropdown.options = appearanceDropdownOptions;
			}
			return SelectionChanged;
        }

		public void OnSetAppearanceMode()
		{
			// Compares first, so reselecting the current appearance does not rebuild the material.
			if(pclAppearance.appearance != appearanceDictionary[appearanceDropdown.value])
			{
				pclAppearance.appearance = appearanceDictionary[appearanceDropdown.value];
				pclAppearance.UpdateMaterial();
				// The size panel's visibility depends on the appearance, so it is refreshed after
				// a change.
				RefreshSizePanels();
			}
		}

		public void OnSetPostProcessMode()
		{
			if( (int)pclAppearance.postProcess  != postprocessDropdown.value)
			{
				pclAppearance.postProcess = (PostProcess)postprocessDropdown.value;
				pclAppearance.UpdateMaterial();
			}
		}

		public void OnSetSize()
		{
			float size;
			float.TryParse( sizeField.text, numberStyle, cultureInfo, out size );
			if( pclAppearance._splat_size != size )
			{
				pclAppearance._splat_size = size;
				pclAppearance.UpdateMaterial();
			}
		}

		public void OnSetPointBudget()
		{
			ulong pointBudget;
			ulong.TryParse( pointBudgetField.text, numberStyle, cultureInfo, out pointBudget );
			if( pclServer.pointBudget != pointBudget )
			{
				pclServer.pointBudget = pointBudget;
			}
		}

		public void OnSelect()
		{
			objectManager.SelectTarget(pclServer.transform);
		}

		public void OnCenter()
		{
			pclServer.CenterOrigin();
		}

		public void OnCenterOnGround()
		{
			// Applies the same centering as OnCenter, then AlignFloor.
			pclServer.CenterOrigin();
			pclServer.AlignFloor();
		}

	}
}
