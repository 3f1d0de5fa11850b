/*
 * Drives a point cloud import popup with three state panels: idle with the file path, operating
 * with a message and progress bar, and finished. Awake collects the panels in State enum order, so
 * a state's integer value indexes its panel. OnEnable subscribes to the loader's start, end and
 * cancel events and picks the panel from whether an import is already running. Those events switch
 * panels and call FreezeMenu with true on start and false on end or cancel, while Update polls the
 * loader each frame to rewrite the progress text and bar. OnFileImport checks the path and starts
 * the import with license arguments taken from the application settings.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Windows.Forms;
using System.IO;

namespace RalmeTor.Studio.UI
{
	public class PclLoaderPopup : Popup
	{
		PclLoader ptcLoader;
        /// <summary>
        /// Panels indexed by State; the Add order in Awake must match the enum order IDLE,
        /// OPERATING, FINISHED, or SetState will show the wrong panel.
        /// </summary>
        List<GameObject> loaderStates;

        InputField fileName;
		Text loadingMessage;
        Text loadingMessageFinished;
		RectTransform loadingProgressBar;
        Text warningMessage;

        /// <summary>
        /// The integer values 0, 1 and 2 are used directly as indexes into loaderStates.
        /// </summary>
        enum State
        {
            IDLE,
            OPERATING,
            FINISHED
        }

		void Awake ()
		{
			ptcLoader = FindObjectOfType<PclLoader>();
            loaderStates = new List<GameObject>();
            loaderStates.Add(transform.Find("LoaderIdle").gameObject );
            loaderStates.Add(transform.Find("LoaderOperating").gameObject );
            loaderStates.Add(transform.Find("LoaderFinished").gameObject );
            
            // Child lookups go through each state's panel, but WarningMessage is looked up on the
            // popup itself, outside every state panel, so SetState never hides it.
            fileName = loaderStates[(int)State.IDLE].transform.Find("FileName").GetComponent<InputField>();
			loadingMessage = loaderStates[(int)State.OPERATING].transform.Find("LoadingMessage").GetComponent<Text>();
            loadingProgressBar = loaderStates[(int)State.OPERATING].transform.Find("LoadingProgressBar").GetComponent<RectTransform>();
            loadingMessageFinished = loaderStates[(int)State.FINISHED].transform.Find("LoadingMessage").GetComponent<Text>();

            warningMessage = transform.Find("WarningMessage").GetComponent<Text>();
		}

		void OnEnable ()
		{
			ptcLoader.ImportPclStarted += ImportStarted;
			ptcLoader.ImportPclEnded += ImportEnded;
			ptcLoader.ImportPclCanceled += ImportCanceled;
			
			// Reopening the popup during an import shows the progress panel rather than the file
			// field.
			if(!ptcLoader.IsImporting) {
                SetState(State.IDLE);
            } else {
                SetState(State.OPERATING);
            }
            // Copies the loader's current path into the field, replacing any text typed before the
            // popup was closed.
            RefreshFileName();
		}

        /// <summary>
        /// Polls every frame; RefreshProgress does nothing unless an import is running.
        /// </summary>
        void Update ()
        {
            RefreshProgress();
        }

		void RefreshProgress()
		{
			if (ptcLoader.IsImporting) {
                System.Text.StringBuilder tempMessage = new System.Text.StringBuilder( );
                tempMessage.Append( "Loading Point Cloud..." );
                // The percentage appears only when the loader reports progress info; for example,
                // info "Reading" with Progress 0.374 gives " (Reading 37%)", because F0 keeps no
                // decimals.
                if ( !string.IsNullOrEmpty(ptcLoader.ProgressInfo) )
                {
                    tempMessage.Append( " (" + ptcLoader.ProgressInfo + " " + ( 100.0f * ptcLoader.Progress ).ToString("F0") + "%)" );
                }
                // The second line shows only the file name, without its directory.
                tempMessage.Append( "\n" ).Append( Path.GetFileName( ptcLoader.PclPath ) ).Append( "\n" );
				SetLoadingMessage( tempMessage.ToString() );
				SetProgressBar( ptcLoader.Progress );
			}
		}

        void RefreshFileName() {
            fileName.text = ptcLoader.PclPath;
        }

		void ImportStarted ()
		{
			SetState(State.OPERATING);
            FreezeMenu(true);
		}

		void ImportEnded ()
		{
            SetState(State.FINISHED);
            SetLoadingMessageFinished("Loading complete ! " + Path.GetFileName(ptcLoader.PclPath));
            FreezeMenu(false);
		}

        /// <summary>
        /// A cancel returns to the idle panel and shows the loader's message as a warning, which
        /// SetWarningMessage clears after five seconds.
        /// </summary>
        void ImportCanceled(string message) {
            SetState(State.IDLE);
            SetWarningMessage(message);
            FreezeMenu(false);
        }

        void SetLoadingMessage(string message) {
            loadingMessage.text = message;
        }

        void SetWarningMessage( string message )
        {
            warningMessage.text = message;
            // An empty message clears the text at once and starts no timer; a non-empty one
            // schedules its own clearing.
            if( message != "")
            {
                StartCoroutine( SetWarningMessageInDt( 5.0f, "" ) );
            }
        }

        /// <summary>
        /// Waits dt seconds of scaled game time, then replaces the warning text with message.
        /// </summary>
        System.Collections.IEnumerator SetWarningMessageInDt( float dt, string message )
        {
            yield return new WaitForSeconds(dt);
            warningMessage.text = message;
        }

        void SetLoadingMessageFinished( string message )
        {
            loadingMessageFinished.text = message;
        }

        void SetState(State state)
        {
            // Null entries are skipped; every other panel is hidden except the one whose index
            // equals the state's value.
            for(int i = 0; i < loaderStates.Count; i ++)
            {
                if(loaderStates[i] != null)
                {
                    if(i == (int)state)
                    {
                        loaderStates[i].SetActive(true);
                    }
                    else
                    {
                        loaderStates[i].SetActive(false);
                    }
                }
            }
        }

        void SetProgressBar(float progress)
        {
            Vector3 scale = loadingProgressBar.localScale;
            // Progress is taken as a 0 to 1 fraction and becomes the bar's horizontal scale, so
            // 0.5 draws it at half its full width.
            scale.x = progress;
            loadingProgressBar.localScale = scale;
        }

        public void BrowsePclFile()
		{
			OpenFileDialog ofd = new OpenFileDialog();
			
			ofd.AutoUpgradeEnabled = false;
			ofd.RestoreDirectory = true;
			ofd.CheckFileExists = true;
			
            // The field's text, not the loader's path, decides the starting folder; an empty field
            // falls back to the Unity data path.
            string path = fileName.text;
            if (path.Length == 0)
            {
                ofd.InitialDirectory =  UnityEngine.Application.dataPath;
            }
            else
            {
                // Sets browser's initial directory to directory of existing point cloud file
                ofd.InitialDirectory = Path.GetDirectoryName (path);
            }
			
			ofd.Filter = "Point Cloud files (*.e57; *.ptx; *.pts; *.las; *.db; *.ply) | *.e57; *.ptx; *.pts; *.las; *.db; *.ply";
			
			// Only an OK result writes the chosen file into the field; cancelling leaves it
			// unchanged.
			if (ofd.ShowDialog() == DialogResult.OK)
			{
				fileName.text = ofd.FileName;
			}
		}

        public void OnFileBrowse()
        {
            BrowsePclFile();
        }

		public void OnFileImport()
		{
            string path = fileName.text;
            // Rejects an empty path, or one that does not exist on disk, and returns before the
            // loader is touched.
            if ( path.Length == 0 || !System.IO.File.Exists( path ) ) 
            {
				SetWarningMessage( "Please specify a valid Point Cloud file." );
                return;
            }
			// A valid path clears any warning left from an earlier attempt.
			SetWarningMessage("");
			
			bool flexlmCheck = ApplicationSettings.settings.flexlmCheck;
			string flexlmServer = ApplicationSettings.settings.flexlmServer;
			bool limelmCheck = ApplicationSettings.settings.limelmCheck;
			string limelmServer = ApplicationSettings.settings.limelmServer;
			// FlexLM takes precedence when it is enabled with a server set, LimeLM is used only
			// otherwise, and an empty argument string is passed when neither applies; each
			// argument string begins with a space, as in " --flexlm host".
			if( flexlmCheck && !string.IsNullOrEmpty( flexlmServer ) )
			{
				ptcLoader.ImportPointCloud( path, " --flexlm " + flexlmServer, null );
			}
			else if( limelmCheck && !string.IsNullOrEmpty( limelmServer ) )
			{
				ptcLoader.ImportPointCloud( path, " --limelm " + limelmServer + " --limelm_port " + ApplicationSettings.settings.limelmPort, null );
			}
			else
			{
				ptcLoader.ImportPointCloud( path, "", null );
			}
		}

        public void OnCancelImport()
        {
            ptcLoader.CancelImport();
        }
	}
}
