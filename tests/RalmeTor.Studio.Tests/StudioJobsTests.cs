using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NPOI.XSSF.UserModel;
using RalmeTor.Core;
using RalmeTor.Robots;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Zenject;

namespace RalmeTor.Studio.Tests
{
    /// <summary>The Studio jobs, each through the manager its popup calls; a dialog's answer is set as the path it would return.</summary>
    [Collection("Unity host")]
    public class StudioJobsTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "studio-jobs-" + Guid.NewGuid().ToString("N"));

        public StudioJobsTests()
        {
            Host.Reset();
            Directory.CreateDirectory(m_Dir);
            Host.SetPaths(m_Dir);
        }

        public void Dispose()
        {
            Host.DeltaTime = 1f / 60f;
            Host.Reset();
            Directory.Delete(m_Dir, true);
        }

        /// <summary>Steps frames (running queued continuations, as Unity's main thread does) until the task ends.</summary>
        static T Pump<T>(Func<Task<T>> call)
        {
            var previous = SynchronizationContext.Current;
            var frames = new FrameContext();
            SynchronizationContext.SetSynchronizationContext(frames);
            try
            {
                Task<T> task = call();
                for (int i = 0; i < 5000 && !task.IsCompleted; i++)
                {
                    frames.RunQueued();
                    Host.Step();
                    if (!task.IsCompleted) Thread.Sleep(1);
                }
                Assert.True(task.IsCompleted, "the job did not finish");
                return task.Result;
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        sealed class FrameContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback, object)> m_Queue = new Queue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) { lock (m_Queue) m_Queue.Enqueue((d, state)); }
            public void RunQueued()
            {
                // only what was queued before this frame: a continuation that yields again runs next frame
                (SendOrPostCallback, object)[] queued;
                lock (m_Queue) { queued = m_Queue.ToArray(); m_Queue.Clear(); }
                foreach (var next in queued) next.Item1(next.Item2);
            }
        }

        // ---- Web loading (WebLoaderPopup.OnFetchFiles -> WebLoader.FetchWebFilesAsync) ----

        [Fact]
        public void WebLoaderListsTheScenesAndRecordsOfAFolderPage()
        {
            int port;
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string folder = "http://127.0.0.1:" + port + "/files";
            var listener = new HttpListener();
            listener.Prefixes.Add(folder + "/");
            listener.Start();
            var serving = Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (HttpListenerException) { return; }
                    byte[] page = Encoding.UTF8.GetBytes(
                        "<html><body><a href=\"cell.xbf\">cell.xbf</a> <a href=\"run%201.xrf\">run%201.xrf</a> <a href=\"notes.txt\">notes</a></body></html>");
                    context.Response.ContentLength64 = page.Length;
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                }
            });
            try
            {
                var loader = new GameObject("WebLoader").AddComponent<WebLoader>();
                loader.webAddress = folder;
                Host.Step();

                Assert.True(Pump(() => loader.FetchWebFilesAsync(".xbf")));
                Assert.Equal(new[] { folder + "/cell.xbf" }, loader.WebFiles);
                Assert.True(Pump(() => loader.FetchWebFilesAsync(".xrf")));
                Assert.Equal(new[] { folder + "/run%201.xrf" }, loader.WebFiles);

                loader.webAddress = "http://127.0.0.1:" + port + "/elsewhere";
                Assert.False(Pump(() => loader.FetchWebFilesAsync(".xbf")));
                Assert.Empty(loader.WebFiles);
            }
            finally { listener.Stop(); serving.Wait(1000); }
        }

        // ---- Trajectories (RobotTrajectoryReaderPopup -> TrajectoryParser -> XdeRobotArticularTrajectoryPlayer) ----

        XdeRobotArticularTrajectoryPlayer m_Player;
        XdePrismaticJoint m_Slider;

        /// <summary>A robot Base - Arm (hinge) - Slider (prismatic, 0..0.05 m) with a PD controller and a trajectory player.</summary>
        XdeScene LoadRobot()
        {
            XdeScene scene = null;
            Host.RegisterScene("Robot", _ =>
            {
                var context = new GameObject("SceneContext").AddComponent<SceneContext>();
                context.Installers = new MonoInstaller[] { context.gameObject.AddComponent<XdeCoreInstaller>(), context.gameObject.AddComponent<RobotsInstaller>() };
                var root = new GameObject("Scene");
                scene = root.AddComponent<XdeScene>();
                var robotGo = new GameObject("Robot");
                robotGo.transform.SetParent(root.transform);
                var baseBody = Body("Base", robotGo.transform);
                var arm = Body("Arm", baseBody.transform);
                var hinge = arm.gameObject.AddComponent<XdeHingeJoint>();
                hinge.parentBody = baseBody;
                hinge.childBody = arm;
                var slider = Body("Slider", arm.transform);
                m_Slider = slider.gameObject.AddComponent<XdePrismaticJoint>();
                m_Slider.parentBody = arm;
                m_Slider.childBody = slider;
                m_Slider.minValue = 0;
                m_Slider.maxValue = 0.05f;
                var robot = robotGo.AddComponent<XdeRobot>();
                robot.BuildFromHierarchy();
                var pd = robotGo.AddComponent<XdeRobotPDController>();
                pd.Initialize(robot);
                var playerGo = new GameObject("Player");
                playerGo.transform.SetParent(robotGo.transform);
                m_Player = playerGo.AddComponent<XdeRobotArticularTrajectoryPlayer>();
                m_Player.controller = pd;
                m_Player.enableAtStartup = false;
            });
            Host.LoadScene("Robot");
            Host.Step();
            return scene;
        }

        static XdeRigidBody Body(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            return go.AddComponent<XdeRigidBody>();
        }

        string WriteTrajectory(string format)
        {
            string file = Path.Combine(m_Dir, "trajectory." + format);
            string[] header = { "Time(s)", "Command.1(rad)", "Command.2(mm)", "Speed-Command.1(deg_s)", "Speed-Command.2(deg_s)" };
            double[][] rows = { new[] { 0, 0, 0.01, 0, 0 }, new[] { 0.5, Math.PI / 4, 0.02, 90, 0.02 }, new[] { 1.0, Math.PI / 2, 0.03, 90, 0.02 } };
            if (format == "csv")
                File.WriteAllLines(file, new[] { string.Join(",", header) }
                    .Concat(rows.Select(r => string.Join(",", r.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture))))));
            else if (format == "xlsx")
            {
                var workbook = new XSSFWorkbook();
                var sheet = workbook.CreateSheet("Trajectory");
                var first = sheet.CreateRow(0);
                for (int c = 0; c < header.Length; c++) first.CreateCell(c).SetCellValue(header[c]);
                for (int r = 0; r < rows.Length; r++)
                {
                    var row = sheet.CreateRow(r + 1);
                    for (int c = 0; c < header.Length; c++) row.CreateCell(c).SetCellValue(rows[r][c]);
                }
                sheet.CreateRow(rows.Length + 1).CreateCell(0).SetCellValue("End of export");
                using (var stream = File.Create(file)) workbook.Write(stream);
            }
            else // RECOR text: point count, time step, a label line, the dof line, then one line per point (gripper opening 0..1)
                File.WriteAllLines(file, new[] { "nombre_de_points 3", "0.5", "RECOR", "pince", "1", "0.5", "0" });
            return file;
        }

        [Theory]
        [InlineData("csv")]
        [InlineData("xlsx")]
        [InlineData("txt")]
        public void TrajectoryFileIsReadAndPlayedByTheRobot(string format)
        {
            XdeScene scene = LoadRobot();
            var parser = m_Player.gameObject.AddComponent<TrajectoryParser>();
            parser.player = m_Player;
            parser.filename = WriteTrajectory(format);

            Assert.Equal(TrajectoryParser.PARSE_ERROR.NONE, parser.ReadFileHeader());
            Assert.Equal(3, parser.summary.numSteps);
            // a RECOR file gives a time step: duration = step x points
            Assert.Equal(format == "txt" ? 1.5 : 1.0, parser.summary.duration, 9);
            parser.ReadFileArticular();
            Assert.True(parser.SendToTrajectoryPlayer());

            Assert.Equal(new[] { 0, 0.5, 1.0 }, m_Player.keypoints.Select(k => k.timing));
            if (format == "txt")
                // the last RECOR value opens the gripper between max (0) and min (1); the hinge is held at 0
                Assert.Equal(new[] { 0, 0.025 }, m_Player.keypoints[1].positions.Select(v => Math.Round(v, 4)));
            else
            {
                Assert.Equal(new[] { 45, 0.02 }, m_Player.keypoints[1].positions.Select(v => Math.Round(v, 4)));
                Assert.Equal(new[] { 90, 0.02 }, m_Player.keypoints[2].velocities);
            }

            Pump(async () => { await scene.StartPhysicAsync(); await m_Player.PlayAsync(); return true; });
            Host.Step();
            Assert.True(m_Player.isPlaying);
            Assert.Equal(3, m_Player.total);
        }

        // ---- Kinematics (KinematicsPopup.OnPhysicalizeCurrentObject -> KinematicsManager) ----

        /// <summary>A scene root holding Base and, under it, Arm at z = 0.5; a KinematicsManager beside it.</summary>
        (KinematicsManager, Transform, Transform, Transform) Parts()
        {
            var manager = new GameObject("KinematicsManager").AddComponent<KinematicsManager>();
            var root = new GameObject("Cell").transform;
            var part = new GameObject("Base").transform;
            part.SetParent(root);
            var arm = new GameObject("Arm").transform;
            arm.SetParent(part);
            arm.localPosition = new Vector3(0, 0, 0.5f);
            Host.Step();
            return (manager, root, part, arm);
        }

        [Fact]
        public void PartIsMadePhysicalAsAHingeOnItsParentAndBack()
        {
            var (manager, _, part, arm) = Parts();

            manager.PhysicalizeTarget(part, KinematicsManager.PartType.FIXED, true);
            manager.PhysicalizeTarget(arm, KinematicsManager.PartType.HINGE, true);
            KinematicsManager.SetTargetParent(arm, part);

            Assert.Equal(KinematicsManager.PartType.HINGE, KinematicsManager.GetPartType(arm));
            Assert.NotNull(arm.GetComponent<XdeRigidBody>());
            Assert.NotNull(arm.GetComponent<XdeHingeJoint>());
            Assert.Same(part, KinematicsManager.GetPartParent(arm));

            manager.PhysicalizeTarget(arm, KinematicsManager.PartType.NONE, true);
            Assert.Equal(KinematicsManager.PartType.NONE, KinematicsManager.GetPartType(arm));
            Assert.Null(arm.GetComponent<XdeHingeJoint>());
        }

        // ---- URDF (UrdfImporterPopup.OnFileImport/OnFileExport -> UrdfImporter) ----

        [Fact]
        public void UrdfRobotIsImportedAsJointsAndExportedBack()
        {
            var (_, root, part, arm) = Parts();
            var importer = new GameObject("UrdfImporter").AddComponent<UrdfImporter>();
            Host.Step();
            importer.urdfTarget = root.gameObject;
            importer.urdfFile = Path.Combine(m_Dir, "cell.urdf");
            File.WriteAllText(importer.urdfFile, @"<?xml version='1.0'?>
<layout name='cell'>
  <item name_reference='Cell' name_instance='Cell' xyz='0 0 0' rpy='0 0 0'>
    <link name_reference='Base' name_instance='Base' xyz='0 0 0' rpy='0 0 0'/>
    <link name_reference='Arm' name_instance='Arm' xyz='0 0 0.5' rpy='0 0 0'/>
    <joint name='Joint1' type='1' form='0'>
      <parent link=''/><child link='Base'/><origin type='0' xyz='0 0 0' rpy='0 0 0'/><axis xyz='0 0 1'/>
      <limit lower='' upper=''/><dynamics friction='' damping=''/><mimic joint='' multiplier='' offset=''/><speed value=''/>
    </joint>
    <joint name='Joint2' type='3' form='0'>
      <parent link='Base'/><child link='Arm'/><origin type='0' xyz='0 0 0.5' rpy='0 0 0'/><axis xyz='0 1 0'/>
      <limit lower='-1.5' upper='1.5'/><dynamics friction='0.1' damping='2'/><mimic joint='' multiplier='' offset=''/><speed value='1'/>
    </joint>
  </item>
</layout>");

            importer.ImportUrdfFile();

            Assert.Equal(KinematicsManager.PartType.FIXED, KinematicsManager.GetPartType(part));
            Assert.Equal(KinematicsManager.PartType.HINGE, KinematicsManager.GetPartType(arm));
            Assert.Same(part, KinematicsManager.GetPartParent(arm));
            Assert.Equal(new Vector3(0, 1, 0), KinematicsManager.GetPartAxis(arm));
            Assert.Equal(-1.5f * Mathf.Rad2Deg, KinematicsManager.GetPartAxisMinValue(arm), 3);

            importer.urdfFile = Path.Combine(m_Dir, "exported.urdf");
            importer.ExportUrdfFile();
            var exported = new System.Xml.XmlDocument();
            exported.Load(importer.urdfFile);
            var joints = exported.GetElementsByTagName("joint").Cast<System.Xml.XmlElement>().ToList();
            Assert.Equal(new[] { "1", "3" }, joints.Select(j => j.GetAttribute("type")));
            Assert.Equal("Base", ((System.Xml.XmlElement)joints[1]["parent"]).GetAttribute("link"));
            Assert.Equal("Arm", ((System.Xml.XmlElement)joints[1]["child"]).GetAttribute("link"));
            Assert.Equal(-1.5f, float.Parse(((System.Xml.XmlElement)joints[1]["limit"]).GetAttribute("lower"), System.Globalization.CultureInfo.InvariantCulture), 3);
        }

        // ---- Metadata (MetadataLoaderPopup: extract, export, import, apply -> MetadataManager) ----

        [Fact]
        public void MetadataExtractedExportedImportedAndAppliedRebuildsTheJoints()
        {
            var (kinematics, root, part, arm) = Parts();
            kinematics.PhysicalizeTarget(part, KinematicsManager.PartType.FIXED, true);
            kinematics.PhysicalizeTarget(arm, KinematicsManager.PartType.HINGE, true);
            KinematicsManager.SetTargetParent(arm, part);
            var metadata = new GameObject("MetadataManager").AddComponent<MetadataManager>();
            metadata.sceneObjects = root.gameObject;
            metadata.xmlFile = Path.Combine(m_Dir, "cell.xml");
            Host.Step();

            metadata.ExtractAllMetadataFromScene();
            metadata.ExportAllSceneMetadata();
            Assert.Contains("Arm", File.ReadAllText(metadata.xmlFile));

            // the same parts, not physical, read the file back
            kinematics.PhysicalizeTarget(arm, KinematicsManager.PartType.NONE, true);
            kinematics.PhysicalizeTarget(part, KinematicsManager.PartType.NONE, true);
            metadata.ClearAllMetadata();
            Assert.Equal(KinematicsManager.PartType.NONE, KinematicsManager.GetPartType(arm));

            metadata.ImportMetadata();
            metadata.ApplyAllMetadata();

            Assert.Equal(KinematicsManager.PartType.FIXED, KinematicsManager.GetPartType(part));
            Assert.Equal(KinematicsManager.PartType.HINGE, KinematicsManager.GetPartType(arm));
            Assert.Same(part, KinematicsManager.GetPartParent(arm));
        }

        // MetadataPopup shows each value as text and sends the edited text back
        // (OnSetMetadataValue -> MetadataManager.SetTargetMetadataValue): an inertia matrix comes back unchanged.
        [Fact]
        public void InertiaMatrixShownAsTextIsSetBackUnchanged()
        {
            new GameObject("MetadataManager").AddComponent<MetadataManager>();
            var part = new GameObject("Gear");
            var metadata = part.AddComponent<Metadata>();
            metadata.data.AddMetadata(new Metadata.MetadataValue
            {
                keyword = "PartInertiaMatrix", type = Metadata.KeywordType.Matrix3s,
                value = new cysario.unity.utils.Matrix3s { m11 = 1, m12 = 0.5, m13 = 0.25, m22 = 2, m23 = 0.125, m33 = 3 },
            });

            MetadataManager.SetTargetMetadataValue(part, "PartInertiaMatrix", metadata.data.GetMetadataValue("PartInertiaMatrix"));

            var m = (cysario.unity.utils.Matrix3s)metadata.data.GetMetadata("PartInertiaMatrix");
            Assert.Equal(new[] { 1, 0.5, 0.25, 2, 0.125, 3 }, new[] { m.m11, m.m12, m.m13, m.m22, m.m23, m.m33 });
        }

        // ---- History and chronometers to xlsx (HistoryPopup, ChronoPopup -> HistoryManager, ChronoManager) ----

        /// <summary>The program's data folder, holding the templates the Studio ships (xde_studio/Reporting).</summary>
        void UseInstalledTemplates() => Host.SetPaths(AppDomain.CurrentDomain.BaseDirectory, m_Dir);

        [Fact]
        public void HistoryIsExportedToXlsxFromTheTemplate()
        {
            UseInstalledTemplates();
            var part = new GameObject("Gear").transform;
            var history = new GameObject("HistoryManager").AddComponent<HistoryManager>();
            Host.Step();

            history.AddHistoryItem(part);
            part.position = new Vector3(0, 0, 2);
            history.SaveLastHistoryItem(HistoryManager.HistoryFlag.TRANSLATE_Z);
            history.exportPath = Path.Combine(m_Dir, "history.xlsx");
            history.ExportHistory();

            var sheet = new XSSFWorkbook(history.exportPath).GetSheet("Feuil1");
            Assert.Equal("Gear", sheet.GetRow(2).GetCell(1).StringCellValue);
            Assert.Equal(HistoryManager.HistoryFlag.TRANSLATE_Z.ToString(), sheet.GetRow(2).GetCell(2).StringCellValue);
            Assert.Equal(history.items[0].GetDelta(), sheet.GetRow(2).GetCell(3).NumericCellValue, 5);
        }

        // ReportMenu.OnTakeScreenshot -> ReportManager.TakeScreenshot; ReportPopup.OnSetReportItemNote, OnReportExport -> ExportReport
        [Fact]
        public void ReportWithAScreenshotIsExportedToXlsxFromTheTemplate()
        {
            UseInstalledTemplates();
            var report = new GameObject("ReportManager").AddComponent<ReportManager>();
            report.screenshotPath = Path.Combine(m_Dir, "shots");
            Host.Step();

            string shot = report.TakeScreenshot("left hand");
            Assert.True(Host.RunUntil(() => File.Exists(shot), 10));
            Assert.StartsWith("left_hand_screenshot_", Path.GetFileName(shot));
            report.SetReportItemNote(0, "gap at the hinge");
            report.reportPath = Path.Combine(m_Dir, "report.xlsx");
            report.ExportReport();

            var sheet = (XSSFSheet)new XSSFWorkbook(report.reportPath).GetSheet("Feuil1");
            Assert.Equal("Item 1", sheet.GetRow(1).GetCell(1).StringCellValue);
            Assert.Equal("gap at the hinge", sheet.GetRow(3).GetCell(1).StringCellValue);
            Assert.Equal(0.0, sheet.GetRow(4).GetCell(1).NumericCellValue);
            var picture = Assert.Single(((XSSFDrawing)sheet.GetDrawingPatriarch()).GetShapes().OfType<XSSFPicture>());
            Assert.Equal((1, 2), (picture.ClientAnchor.Col1, picture.ClientAnchor.Row1));
        }

        [Fact]
        public void ChronometersAreExportedToXlsxFromTheTemplate()
        {
            UseInstalledTemplates();
            var chronos = new GameObject("ChronoManager").AddComponent<ChronoManager>();
            Host.DeltaTime = 0.5f;
            Host.Step();
            chronos.AddChronoItem();
            chronos.SetChronoItemTitle(0, "Screwing");

            chronos.StartChrono(0);
            Host.Step(2);
            chronos.SaveChrono(0);
            Host.Step(4);
            chronos.SaveChrono(0);
            chronos.StopChrono(0);
            chronos.exportPath = Path.Combine(m_Dir, "chronos.xlsx");
            chronos.ExportChronos();

            var sheet = new XSSFWorkbook(chronos.exportPath).GetSheet("Feuil1");
            Assert.Equal("Screwing", sheet.GetRow(1).GetCell(1).StringCellValue);
            Assert.Equal(1.0, sheet.GetRow(2).GetCell(1).NumericCellValue, 5);
            Assert.Equal(2.0, sheet.GetRow(3).GetCell(1).NumericCellValue, 5);
            Assert.Equal("Chrono 2", sheet.GetRow(3).GetCell(0).StringCellValue);
        }

        // XdeStudioButton: the monitored joint rising past triggerValue calls its method with the stored argument (arg_type as saved: assembly-qualified)
        [Fact]
        public void StudioButtonCallsItsMethodWithTheStoredArgument()
        {
            var go = new GameObject("Button");
            var keypoint = go.AddComponent<RalmeTor.Assembly.XdeAsbKeypoint>();
            var button = go.AddComponent<XdeStudioButton>();
            button.monitor = go.AddComponent<RalmeTor.Core.Monitoring.XdeUnitJointMonitor>();
            button.triggerValue = 10;
            button.methodCaller = new RalmeTor.Core.UI.MethodCaller { targetObject = go, targetComponent = keypoint, targetMethod = "SetShowPreview", arg_type = typeof(bool).AssemblyQualifiedName, a_Boolean = false };

            button.monitor.currentPosition = 20;
            Host.Step();

            Assert.False(keypoint.showPreview);
        }
    }
}
