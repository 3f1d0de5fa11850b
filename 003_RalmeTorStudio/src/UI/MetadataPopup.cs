/*
 * Edits the key/value metadata of the current target through five fixed row widgets that act as a
 * scrolling window over the target's metadata list. initItemId is the list index shown in the
 * first row. Every handler changes the data or that index through static MetadataManager calls,
 * then redraws everything with RefreshPanels. Redraws also follow target changes and the end of an
 * import or extract, but only while the popup is enabled.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
	public class MetadataPopup : Popup
	{
		private ObjectManager objectManager;
		private MetadataManager metadataManager;

		private List<GameObject> items = new List<GameObject>();
		private List<Text> itemsId = new List<Text>();
		private List<Text> itemsKeyword = new List<Text>();
		private List<InputField> itemsValue = new List<InputField>();
		/// <summary>
		/// Must match the number of MetadataItemN children, which Awake looks up as MetadataItem1
		/// to MetadataItem5.
		/// </summary>
		private int numItems = 5;

		private GameObject targetPanel;
		private GameObject validPanel;
		private GameObject metadataPanel;
		private Text targetName;
		private Text numItemsLabel;
		private InputField newKeyword;
		private int initItemId = 0;
		/// <summary>
		/// The target last drawn, so the scroll position resets to the top only when the target
		/// actually changes.
		/// </summary>
		private Transform shownTarget;

		private void Awake()
		{
			objectManager = GameObject.FindObjectOfType<ObjectManager>();
			metadataManager = GameObject.FindObjectOfType<MetadataManager>();

			targetPanel = transform.Find("Target").gameObject;
			validPanel = transform.Find("Valid").gameObject;

			metadataPanel = validPanel.transform.Find("MetadataItems").gameObject;

			targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
			numItemsLabel = metadataPanel.transform.Find("ItemsNumberLabel").GetComponentInChildren<Text>();
			
			for (int i = 0; i < numItems; i++)
			{
				items.Add(metadataPanel.transform.Find("MetadataItem" + (i + 1)).gameObject);
				itemsId.Add(items[i].transform.Find("Id").GetComponentInChildren<Text>());
				itemsKeyword.Add(items[i].transform.Find("Keyword").GetComponentInChildren<Text>());
				itemsValue.Add(items[i].transform.Find("Value").GetComponentInChildren<InputField>());
			}
			newKeyword = validPanel.transform.Find("AddKeywordValue").GetComponentInChildren<InputField>();
			newKeyword.text = "NewKeyword";
		}

		private void OnEnable()
		{
			objectManager.TargetChanged += RefreshPanels;
			metadataManager.ImportEnded += RefreshPanels;
			metadataManager.ExtractEnded += RefreshPanels;
			RefreshPanels();
		}

		private void OnDisable()
		{
			objectManager.TargetChanged -= RefreshPanels;
			metadataManager.ImportEnded -= RefreshPanels;
			metadataManager.ExtractEnded -= RefreshPanels;
		}

		private void RefreshPanels()
		{
			RefreshTargetPanel();
			RefreshMetadataItems();
		}

		private void RefreshTargetPanel()
		{
			Transform target = objectManager.CurrentTarget;
			if (target != shownTarget)
			{
				shownTarget = target;
				initItemId = 0;
			}
			// With no target both panels are hidden, and RefreshMetadataItems returns before
			// touching the rows.
			targetPanel.SetActive(target != null);
			targetName.text = target == null ? "" : target.name;

			validPanel.SetActive(target != null);
		}

		private void RefreshMetadataItems()
		{
			if (objectManager.CurrentTarget == null)
				return;

			var metadataSet = MetadataManager.GetMetadata(objectManager.CurrentTarget.gameObject);
			numItemsLabel.text = "(" + metadataSet.values.Count + ")";

			// Row i shows entry initItemId + i, and rows past the end of the list are hidden. For
			// example, with 7 entries and initItemId 2, the rows show entries 3 to 7, labelled "3.
			// " to "7. ".
			for (int i = 0; i < numItems; i++)
			{
				if (initItemId + i >= metadataSet.values.Count)
				{
					items[i].SetActive(false);
					continue;
				}
				items[i].SetActive(true);
				itemsId[i].text = (initItemId + i +1) + ". ";
				itemsKeyword[i].text = metadataSet.values[initItemId + i].keyword;
				itemsValue[i].text = metadataSet.values[initItemId + i].Value;
			}
		}

		public void OnSetMetadataValue(int id)
		{
			if (objectManager.CurrentTarget == null)
				return;

			// The entry is identified by the keyword text shown in the row, not by its list index.
			MetadataManager.SetTargetMetadataValue(objectManager.CurrentTarget.gameObject, itemsKeyword[id].text, itemsValue[id].text);
			RefreshPanels();
		}

		public void OnAddMetadata()
		{
			if (objectManager.CurrentTarget == null)
				return;

			// Passes an empty string and the text of the new-keyword field.
			MetadataManager.AddMetadata(objectManager.CurrentTarget.gameObject, "", newKeyword.text);
			int numItemsTarget = MetadataManager.GetMetadata(objectManager.CurrentTarget.gameObject).values.Count;
			// Moves the window so the last entry sits in the last row. With 8 entries initItemId
			// becomes 3, showing entries 4 to 8. With 5 or fewer entries the window is not moved.
			if (numItemsTarget > numItems)
			{
				initItemId = numItemsTarget - numItems;
			}
			RefreshPanels();
		}

		public void OnRemoveMetadata(int id)
		{
			if (objectManager.CurrentTarget == null)
				return;

			// The row id plus the scroll offset gives the list index to remove.
			MetadataManager.ClearTargetMetadata(objectManager.CurrentTarget.gameObject, initItemId + id);
			RefreshPanels();
		}

		public void OnClearMetadata()
		{
			if (objectManager.CurrentTarget == null)
				return;

			MetadataManager.ClearTargetMetadata(objectManager.CurrentTarget.gameObject);
			RefreshPanels();
		}

		public void OnScrollItemsUp()
		{
			if (objectManager.CurrentTarget == null)
				return;

			if (initItemId > 0)
			{
				initItemId--;
				RefreshPanels();
			}
		}

		public void OnScrollItemsDown()
		{
			if (objectManager.CurrentTarget == null)
				return;

			int numItemsTarget = MetadataManager.GetMetadata(objectManager.CurrentTarget.gameObject).values.Count;
			// Advances only while an entry remains below the last row, so with 7 entries
			// initItemId stops at 2. The redraw runs whether or not the index moved.
			if (initItemId + numItems < numItemsTarget)
			{
				initItemId++;
			}
			RefreshPanels();
		}
	}
}
