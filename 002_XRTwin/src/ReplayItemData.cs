/*
 * Plain row data for one replay file; Delete removes the file from disk and then notifies
 * subscribers.
 */
using System;
using System.IO;

namespace XRTwin
{
    public class ReplayItemData
    {
        public event Action<ReplayItemData> Deleted;

        public string modifyDate;
        public string previewImagePath;
        public string description;
        public string path;
        public string duration;
        public bool compatibility;

        public ReplayItemData()
        {
            this.modifyDate = string.Empty;
            this.previewImagePath = string.Empty;
            this.description = string.Empty;
            this.duration = string.Empty;
            this.compatibility = false;
        }

        public void Delete()
        {
            // File.Exists returns false for a null or missing path, so Delete then skips removal
            // but still raises Deleted.
            if (File.Exists(this.path))
            {
                File.Delete(path);
            }
            this.Deleted?.Invoke(this);
        }
    }
}
