/*
 * Creates a point-cloud entity from a small .xyz file and a target entity from a keypoint, in a
 * DataModel built with a null argument. Each entity is then found by its scene object and by its
 * id. The point cloud's points are taken from the first three numbers of each line. The target
 * test checks that the handler reads the keypoint's tolerances and writes an angle back to it.
 */
using System.IO;
using RalmeTor.Assembly;
using UnityEngine;
using Xunit;
using XRTwin.Data;

namespace XRTwin.Tests
{
    /// <summary>The point-cloud and camera entities, through XRTwin's own DataModel and its managers.</summary>
    public class DataModelMoreTests
    {
        [Fact]
        public void PointCloudIsCreatedFromItsFileAndFoundByObjectAndById()
        {
            string l_assets = Path.Combine(Path.GetTempPath(), "xrtwin-pcl-" + Path.GetRandomFileName());
            Directory.CreateDirectory(l_assets);
            string l_file = Path.Combine(l_assets, "scan.xyz");
            // Three lines, the last with three numbers instead of six; all three become points.
            File.WriteAllLines(l_file, new[] { "0 0 0 255 0 0", "1 2 3 0 255 0", "-1 0.5 2" });
            var l_model = new DataModel(null);
            // AssetPath points at the temporary folder that holds the file.
            l_model.Managers.PointClouds.AssetPath = l_assets;

            l_model.Managers.PointClouds.CreateEntityFromPath("Scan", l_file);

            var l_cloud = Assert.IsType<PointCloudEntity>(Assert.Single(l_model.Entities));
            Assert.Equal("Scan", l_cloud.ScenePart.name);
            Assert.Same(l_cloud, l_model.GetEntityFromObject(l_cloud.ScenePart));
            Assert.Same(l_cloud, l_model.GetEntityById(l_cloud.Id));
            Assert.Equal(l_file, l_cloud.Path);
            Assert.Equal(3, l_cloud.PointCloudHandler.OctopclTreeServer.points.Count);
            Assert.Equal(new Vector3(1, 2, 3), l_cloud.PointCloudHandler.OctopclTreeServer.points[1]);
            // The handler's point budget when none is set.
            Assert.Equal(4000000f, l_cloud.PointCloudHandler.PointBudget);
            Directory.Delete(l_assets, true);
        }

        [Fact]
        public void TargetIsCreatedFromItsKeypointAndEditsItsTolerances()
        {
            var l_model = new DataModel(null);
            var l_keypointObject = new GameObject("Keypoint");
            var l_keypoint = l_keypointObject.AddComponent<XdeAsbKeypoint>();
            l_keypoint.distanceTolerance = 0.05f;
            l_keypoint.mainAxis = XdeAsbKeypoint.MainAxis.Y;

            TargetEntity l_target = l_model.Managers.Targets.CreateTargetEntity(l_keypointObject.transform);

            Assert.Same(l_target, l_model.GetEntityFromObject(l_keypointObject));
            Assert.Same(l_target, l_model.GetEntityById(l_target.Id));
            Assert.Equal(0.05f, l_target.TargetPointHandler.Distance);
            // Main axis Y appears in the handler as the XZ orientation.
            Assert.Equal(TargetPointHandler.Orientation.XZ, l_target.TargetPointHandler.MainAxis);
            l_target.TargetPointHandler.Angle1 = 12f;
            // Setting Angle1 on the handler writes through to the keypoint's first angle
            // tolerance.
            Assert.Equal(12f, l_keypoint.angleToleranceAxis1);
        }
    }
}
