// cysario's octopcl tree server, missing from the first commit: a tree restored by a scene load
// (OctopclSerializer gives it back its file path, not its points) loads its file when it starts and
// colours its points, as PointCloudEntity.ConfigureScenePart expects of a tree whose file is there.
using System.IO;

namespace cysario.unity
{
    public partial class OctopclTreeServer
    {
        private void Start()
        {
            if (points.Count > 0 || string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;
            LoadFile();
            GetComponent<OctopclAbstractAppearance>().UpdateMaterial();
        }
    }
}
