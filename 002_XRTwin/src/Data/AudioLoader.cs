/*
 * Imports an audio file (mp3, ogg or wav) as a project asset. DoLoad runs on the background worker
 * that the constructor sets up: it records the imported path and then copies the file into the
 * destination folder.
 */
using System.IO;

namespace XRTwin.Data
{
    public class AudioLoader : ResourceLoader
    {
        /// <summary>
        /// The file dialog filter and SupportedFormats are separate lists, so a format added to one
        /// must also be added to the other.
        /// </summary>
        public override string[] Filter => new string[] { "Audio (*.mp3;*ogg;*.wav)|*.mp3;*ogg;*.wav" };

        public override string[] SupportedFormats => new string[] { "*.mp3", "*.ogg", "*.wav" };

        public string ImportedFilePath { get; private set; } 

        public AudioLoader() : base("Audio", "Loading Audio file")
        {
            InitializeBackgroundWorker(DoLoad);
        }

        protected override void DoLoad()
        {
            // ImportedFilePath must be set before the copy, because the copy target is built from
            // it and callers read it once loading finishes.
            ImportedFilePath = GetImportedFilePath();
            CopyFileIntoAsset(Path.Combine(DestinationPath, ImportedFilePath));
        }
    }
}
