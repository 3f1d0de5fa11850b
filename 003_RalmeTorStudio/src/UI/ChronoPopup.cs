/*
 * Drives ten fixed chrono slots backed by a ChronoManager. Awake resets the manager to exactly ten
 * items and caches each slot's controls from the children named Chrono1 to Chrono10. Update polls
 * the manager every frame to redraw the times, loop counts and play/stop buttons. Button handlers
 * forward a chrono id to the manager. The file field shows the export path's file name without its
 * extension.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RalmeTor.Core;
using RalmeTor.Studio.XdeAPI;
using System.IO;

namespace RalmeTor.Studio.UI
{
	using Attributes;
	using Flux;
	using Kinematics;

	public class ChronoPopup : Popup
	{
		private ChronoManager chronoManager;
		
		// Chronos
		private int numChronoItems = 10;
		
		/// <summary>
		/// These lists run in parallel: index i holds the controls of child "Chrono" + (i + 1).
		/// </summary>
		private List<GameObject> chronoItems = new List<GameObject>();
		private List<InputField> chronoTitles = new List<InputField>();
		private List<Text> chronoLoopNumbers = new List<Text>();
		private List<Text> chronoTimers = new List<Text>();
		private List<GameObject> chronoStartButtons = new List<GameObject>();
		private List<GameObject> chronoStopButtons = new List<GameObject>();

		// File system
		private InputField chronoFile;
		
		// Warning panel
		private Text warningMessage;
		
		void Awake()
		{
			chronoManager = GameObject.FindObjectOfType<ChronoManager>();

			// Init manager
			chronoManager.RemoveAllChronoItems ();
			for (int i = 0; i < numChronoItems; i++)
				chronoManager.AddChronoItem ();

			// Init ui panels
			for (int i = 0; i < numChronoItems; i++)
			{
				chronoItems.Add( transform.Find("Chrono" + (i + 1)).gameObject);
				chronoTitles.Add ( chronoItems[i].transform.Find("Title").GetComponent<InputField>() );
				chronoStartButtons.Add ( chronoItems[i].transform.Find("PlayButton").gameObject );
				chronoStopButtons.Add ( chronoItems[i].transform.Find("StopButton").gameObject );
				chronoTimers.Add ( chronoItems[i].transform.Find("Time").GetComponent<Text>() );
				chronoLoopNumbers.Add ( chronoItems[i].transform.Find("LoopNumber").GetComponent<Text>() );
			}
			
			chronoFile = transform.Find("File").GetComponent<InputField>();

			warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
		}
		
		private void OnEnable() 
		{ 
			RefreshFileName();
		}
		
		void Update()
		{
			RefreshChronoItems();
		}

		// ----------------------------------------------
		// Main panel event management
		
		private void RefreshChronoItems()
		{
			RefreshChronoItems(chronoManager.chronos);
		}

		private void RefreshChronoItems(List<ChronoManager.ChronoItem> items)
		{
			for (int i = 0; i < numChronoItems; i++)
			{
				// Slots beyond the manager's count keep their previous text.
				if (i < items.Count)
				{
					chronoTimers[i].text = TimeString(items[i].currentTimer);
					// The loop number shown is the count of recorded timers.
					chronoLoopNumbers[i].text = items[i].timers.Count.ToString();
					
					chronoStartButtons[i].SetActive(!items[i].IsPlaying);
					chronoStopButtons[i].SetActive(items[i].IsPlaying);
				}
			}
		}
		
		private void RefreshFileName()
		{
			SetFileName(Path.GetFileNameWithoutExtension(chronoManager.exportPath));
		}

		private void SetFileName(string name)
		{
			chronoFile.text = name;
		}
		
		private string TimeString(float t)
		{
			// Gives minutes:seconds:hundredths without zero padding; for example, t = 62.5 gives
			// mn = 6250 % 100 = 50, s = 2, m = 1, so "1:2:50".
			int mn = (int) (t * 100) % 100;
			int s = (int) (t) % 60;
			int m = (int) (t) / 60;
			return m.ToString() + ":" + s.ToString() + ":" + mn.ToString();
		}

		private void SetWarningMessage(string message)
		{
			warningMessage.text = message;
			// The message is cleared after two seconds.
			StartCoroutine(SetWarningMessageInDt(2.0f, ""));
		}

		private IEnumerator SetWarningMessageInDt(float dt, string message)
		{
			yield return new WaitForSeconds(dt);
			warningMessage.text = message;
		}
		
		// ----------------------------------------------
		// Button events management
		
		public void OnClearAllChronos()
		{
			chronoManager.ClearAllChronos();
		}
		
		public void OnStartChrono(int chronoId)
		{
			chronoManager.StartChrono(chronoId);
		}
		
		public void OnStopChrono(int chronoId)
		{
			chronoManager.StopChrono(chronoId);
		}

		public void OnSaveChrono(int chronoId)
		{
			chronoManager.SaveChrono(chronoId);
		}

		public void OnClearChrono(int chronoId)
		{
			chronoManager.ClearChronoItem(chronoId);
		}
		
		public void OnSetChronoTitle(int chronoId)
		{
			// chronoId indexes chronoTitles directly, so ids are 0-based.
			chronoManager.SetChronoItemTitle(chronoId, chronoTitles[chronoId].text);
		}
		
		public void OnFileBrowse()
		{
			chronoManager.BrowseChronosFile();
			// The field is refreshed from the path the browse call left in exportPath.
			RefreshFileName();
		}

		public void OnFileSave()
		{
			// An empty path shows the warning and skips the export.
			if (chronoManager.exportPath.Length == 0)
			{
				SetWarningMessage("Please specify a valid chronos file.");
				return;
			}
			
			chronoManager.ExportChronos();
		}
	}
}
