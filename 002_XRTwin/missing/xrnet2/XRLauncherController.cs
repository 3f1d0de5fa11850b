// XRTwin's launcher controller (missing from the first commit), only the part
// LobbySessionDialogContent calls: a project as the launcher lists it (name, author, description,
// tags, last change and preview image), read from the project's metadata and folder.
using System.IO;
using LS.XRSuite.Launcher;

namespace XRTwin
{
    public partial class XRLauncherController
    {
        /// <summary>
        /// The preview is the metadata's image (a path, absolute or in the project folder), else the
        /// thumbnail the save captures; the date is the last save of the project's data.
        /// </summary>
        public static LauncherItemData CreateLauncherItemData(XRTwinProject p_project)
        {
            XRTwinProjectMetadata l_metadata = p_project.Metadata;
            string l_preview = string.IsNullOrEmpty(l_metadata.PreviewImage)
                ? Path.Combine(p_project.ScreenshotsPath, "ProjectThumbnail.png")
                : Path.Combine(p_project.Path, l_metadata.PreviewImage);
            return new LauncherItemData
            {
                Name = l_metadata.Name,
                Author = l_metadata.Author,
                Description = l_metadata.Description,
                Tags = l_metadata.Tags,
                ModifyDate = File.Exists(p_project.DataPath) ? File.GetLastWriteTime(p_project.DataPath) : l_metadata.OpeningDate,
                PreviewImagePath = l_preview,
            };
        }
    }
}
