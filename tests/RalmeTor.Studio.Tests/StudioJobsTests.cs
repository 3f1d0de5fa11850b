/*
 * Runs the Studio's jobs end to end and checks the files and objects they produce. Most tests
 * start the Studio through StudioStart, click popup buttons and, where a file dialog would answer,
 * set the manager's path field before the click. The trajectory tests instead register and load a
 * small robot scene built in code, so that TrajectoryParser fills m_Player directly. Exported xlsx
 * files are read back with NPOI, and URDF and metadata XML with System.Xml. Because xUnit creates
 * a new instance for each test, the constructor's Host.SetPaths(Dir) runs before every test.
 */
using System;
using System.IO;
using System.Linq;
using NPOI.XSSF.UserModel;
using RalmeTor.Core;
using RalmeTor.Robots;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Studio.UI;
using UnityStandIn;
using Xunit;
using Zenject;

namespace RalmeTor.Studio.Tests
{
    /// <summary>The Studio jobs from the program's start, through their popups' handlers; a dialog's answer is set as the path it would return.</summary>
    [Collection("Unity host")]
    public class StudioJobsTests : StudioStart
    {
        /// <summary>
        /// Runs once per test, before Start or LoadRobot, and hands the test's Dir to the host's
        /// paths.
        /// </summary>
        public StudioJobsTests() => Host.SetPaths(Dir);

        // ---- Trajectory files whose format takes its own branch of TrajectoryParser (a .csv through the popup and
        // its play: SimulationTests) ----

        XdeRobotArticularTrajectoryPlayer m_Player;
        /// <summary>
        /// Set by LoadRobot's scene callback together with m_Player; neither is assigned before
        /// LoadRobot has loaded the scene.
        /// </summary>
        XdePrismaticJoint m_Slider;

        /// <summary>A robot Base - Arm (hinge) - Slider (prismatic, 0..0.05 m) with a PD controller and a trajectory player.</summary>
        void LoadRobot()
        {
            // The callback builds the scene's objects when Host.LoadScene("Robot") loads it, so
            // every field it sets is ready only after that load.
            Host.RegisterScene("Robot", _ =>
            {
                // The installers are assigned before the scene runs, so the Zenject context binds
                // the core and robot services for the components added below.
                var context = new GameObject("SceneContext").AddComponent<SceneContext>();
                context.Installers = new MonoInstaller[] { context.gameObject.AddComponent<XdeCoreInstaller>(), context.gameObject.AddComponent<RobotsInstaller>() };
                var root = new GameObject("Scene");
                root.AddComponent<XdeScene>();
                var robotGo = new GameObject("Robot");
                robotGo.transform.SetParent(root.transform);
                // Bodies are nested Base, then Arm, then Slider, with each joint on the child body
                // pointing back to its parent.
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
                // BuildFromHierarchy runs only after both joints are in place under robotGo, and
                // the PD controller is initialized from the robot once it is built.
                var robot = robotGo.AddComponent<XdeRobot>();
                robot.BuildFromHierarchy();
                var pd = robotGo.AddComponent<XdeRobotPDController>();
                pd.Initialize(robot);
                var playerGo = new GameObject("Player");
                playerGo.transform.SetParent(robotGo.transform);
                // The player is a child of the robot and drives it through pd; the test fills its
                // keypoints through TrajectoryParser and never plays them.
                m_Player = playerGo.AddComponent<XdeRobotArticularTrajectoryPlayer>();
                m_Player.controller = pd;
                m_Player.enableAtStartup = false;
            });
            Host.LoadScene("Robot");
            // One step after the load lets the new components start before the test uses m_Player.
            Host.Step();
        }

        /// <summary>
        /// Creates a named child of parent and returns the XdeRigidBody added to it.
        /// </summary>
        static XdeRigidBody Body(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            return go.AddComponent<XdeRigidBody>();
        }

        /// <summary>
        /// Writes the same three-point trajectory as trajectory.xlsx or trajectory.txt in Dir and
        /// returns the path.
        /// </summary>
        string WriteTrajectory(string format)
        {
            string file = Path.Combine(Dir, "trajectory." + format);
            // Joint 1 is commanded in radians and joint 2 in millimetres, with both speeds in
            // deg_s.
            string[] header = { "Time(s)", "Command.1(rad)", "Command.2(mm)", "Speed-Command.1(deg_s)", "Speed-Command.2(deg_s)" };
            // Each row holds time, the two commands and the two speeds. For example, row 1 gives
            // PI/4 rad for joint 1, which the test expects to reach the player as 45.
            double[][] rows = { new[] { 0, 0, 0.01, 0, 0 }, new[] { 0.5, Math.PI / 4, 0.02, 90, 0.02 }, new[] { 1.0, Math.PI / 2, 0.03, 90, 0.02 } };
            if (format == "xlsx")
            {
                var workbook = new XSSFWorkbook();
                var sheet = workbook.CreateSheet("Trajectory");
                var first = sheet.CreateRow(0);
                // Row 0 holds the header text and rows 1 to 3 hold the numeric cells, so each data
                // row is offset by one from rows.
                for (int c = 0; c < header.Length; c++) first.CreateCell(c).SetCellValue(header[c]);
                for (int r = 0; r < rows.Length; r++)
                {
                    var row = sheet.CreateRow(r + 1);
                    for (int c = 0; c < header.Length; c++) row.CreateCell(c).SetCellValue(rows[r][c]);
                }
                // A text row follows the data, and the parser must still count 3 steps, as the
                // assertion checks.
                sheet.CreateRow(rows.Length + 1).CreateCell(0).SetCellValue("End of export");
                // The using block disposes the file stream after the workbook is written.
                using (var stream = File.Create(file)) workbook.Write(stream);
            }
            else // RECOR text: point count, time step, a label line, the dof line, then one line per point (gripper opening 0..1)
                File.WriteAllLines(file, new[] { "nombre_de_points 3", "0.5", "RECOR", "pince", "1", "0.5", "0" });
            return file;
        }

        /// <summary>
        /// Runs once for each format, covering both parser branches.
        /// </summary>
        [Theory]
        [InlineData("xlsx")]
        [InlineData("txt")]
        public void TrajectoryFileIsReadIntoTheRobotsPlayer(string format)
        {
            LoadRobot();
            // The parser sits on the player's GameObject and gets its player and file before any
            // read.
            var parser = m_Player.gameObject.AddComponent<TrajectoryParser>();
            parser.player = m_Player;
            parser.filename = WriteTrajectory(format);

            // The calls must run in order: the header read fills summary, the articular read fills
            // the points, then the send copies them into m_Player.
            Assert.Equal(TrajectoryParser.PARSE_ERROR.NONE, parser.ReadFileHeader());
            Assert.Equal(3, parser.summary.numSteps);
            // a RECOR file gives a time step: duration = step x points
            Assert.Equal(format == "txt" ? 1.5 : 1.0, parser.summary.duration, 9);
            parser.ReadFileArticular();
            Assert.True(parser.SendToTrajectoryPlayer());

            // Both formats give timings 0, 0.5 and 1.0. For RECOR these are 0.5 s apart, starting
            // at 0.
            Assert.Equal(new[] { 0, 0.5, 1.0 }, m_Player.keypoints.Select(k => k.timing));
            if (format == "txt")
                // the last RECOR value opens the gripper between max (0) and min (1); the hinge is held at 0
                Assert.Equal(new[] { 0, 0.025 }, m_Player.keypoints[1].positions.Select(v => Math.Round(v, 4)));
            else
            {
                // PI/4 rad rounds to 45 at four places, and 0.02 comes through as 0.02.
                Assert.Equal(new[] { 45, 0.02 }, m_Player.keypoints[1].positions.Select(v => Math.Round(v, 4)));
                // The speeds are compared without rounding: 90 and 0.02 from the file's last row.
                Assert.Equal(new[] { 90, 0.02 }, m_Player.keypoints[2].velocities);
            }
        }

        // ---- Kinematics (KinematicsPopup's type buttons, its parent's pick -> KinematicsManager) ----

        [Fact]
        public void PartIsMadePhysicalAsAHingeOnItsParentAndBack()
        {
            Start(ApplicationManager.ApplicationMode.PREPARATION);
            // HingedParts leaves arm hinged on part, as the three assertions below check.
            var (part, arm) = HingedParts();

            Assert.Equal(KinematicsManager.PartType.HINGE, KinematicsManager.GetPartType(arm));
            Assert.NotNull(arm.GetComponent<XdeHingeJoint>());
            Assert.Same(part, KinematicsManager.GetPartParent(arm));
            // the scene's collision group of its type
            Assert.Equal("HINGE", Assert.Single(arm.GetComponent<XdeRigidBody>().collisionGroups).name);

            // The assertions after this call show it acts on arm, which removes the hinge joint.
            Physicalize(KinematicsManager.PartType.NONE);
            Assert.Equal(KinematicsManager.PartType.NONE, KinematicsManager.GetPartType(arm));
            Assert.Null(arm.GetComponent<XdeHingeJoint>());
        }

        // ---- URDF (UrdfImporterPopup's export and import buttons -> UrdfImporter, target = the selected object) ----

        [Fact]
        public void UrdfRobotIsExportedAndImportedBack()
        {
            Start(ApplicationManager.ApplicationMode.PREPARATION);
            var objects = Find<ObjectManager>();
            var (part, arm) = HingedParts();
            var importer = Find<UrdfImporter>();
            // Selecting the parts' parent makes the whole set of scene objects the export target.
            objects.SelectTarget(part.parent); // the scene objects
            var popup = Open<UrdfImporterPopup>("MainMenu");
            importer.urdfFile = Path.Combine(Dir, "cell.urdf"); // the dialog's answer
            Click(popup, "LoaderIdle/ExportButton");
            var exported = new System.Xml.XmlDocument();
            exported.Load(importer.urdfFile);
            // Joints are kept in document order, and the second one must link Cube as parent to
            // Cylinder as child.
            var joints = exported.GetElementsByTagName("joint").Cast<System.Xml.XmlElement>().ToList();
            Assert.Equal(new[] { "1", "3" }, joints.Select(j => j.GetAttribute("type")));
            Assert.Equal(("Cube", "Cylinder"), (((System.Xml.XmlElement)joints[1]["parent"]).GetAttribute("link"), ((System.Xml.XmlElement)joints[1]["child"]).GetAttribute("link")));

            // Arm is made non-physical, so only the import can bring back its hinge on part.
            ClickInView(OnArm(arm));
            Physicalize(KinematicsManager.PartType.NONE);
            // The import target is the same parent that was exported.
            objects.SelectTarget(part.parent);
            Click(popup, "CloseButton"); // opened again, it shows its idle panel
            Open<UrdfImporterPopup>("MainMenu");
            // The click goes through the same popup reference after the close and reopen.
            Click(popup, "LoaderIdle/ImportButton");

            Assert.Equal(KinematicsManager.PartType.HINGE, KinematicsManager.GetPartType(arm));
            Assert.Same(part, KinematicsManager.GetPartParent(arm));
            Assert.StartsWith("Import complete", Text(popup, "LoaderFinished/LoadingMessage").text);
        }

        // ---- Metadata (MetadataLoaderPopup: extract, export, import, apply -> MetadataManager) ----

        [Fact]
        public void MetadataExtractedExportedImportedAndAppliedRebuildsTheJoints()
        {
            Start(ApplicationManager.ApplicationMode.PREPARATION);
            var objects = Find<ObjectManager>();
            var (part, arm) = HingedParts();
            var metadata = Find<MetadataManager>();
            // No target is selected when the extraction runs.
            objects.UnselectTarget();
            var popup = Open<MetadataLoaderPopup>("MainMenu");
            metadata.xmlFile = Path.Combine(Dir, "cell.xml"); // the dialog's answer
            Click(popup, "ScenePanel/ExtractButton");
            Click(popup, "FilePanel/ExportButton");
            Assert.Contains("Cylinder", File.ReadAllText(metadata.xmlFile));

            // the same parts, not physical, read the file back
            ClickInView(OnArm(arm));
            Physicalize(KinematicsManager.PartType.NONE);
            // Part is also reset, so the import must rebuild both the fixed base and the hinge.
            ClickInView(part.position);
            Physicalize(KinematicsManager.PartType.NONE);
            objects.UnselectTarget();
            // The metadata panel is cleared before the import, so the joints can only come from
            // the file.
            Click(popup, "MetadataPanel/ClearButton");
            // A click flips a toggle, so each one is clicked only when it is off, which leaves
            // both ticked whatever their state was.
            foreach (string toggle in new[] { "ImportPanel/ImportProductToggle", "ImportPanel/ImportProcessToggle" })
                if (!popup.transform.Find(toggle).GetComponent<Toggle>().isOn) Click(popup, toggle); // ticked
            Click(popup, "ImportPanel/ImportButton");
            // Apply must follow import, which fills the metadata it applies.
            Click(popup, "MetadataPanel/ApplyButton");

            Assert.Equal(KinematicsManager.PartType.FIXED, KinematicsManager.GetPartType(part));
            Assert.Equal(KinematicsManager.PartType.HINGE, KinematicsManager.GetPartType(arm));
            Assert.Same(part, KinematicsManager.GetPartParent(arm));
        }

        // A scenario named with an ampersand (AssemblyPreparationPopup's name field) is exported as well-formed XML
        [Fact]
        public void MetadataExportOfAScenarioNamedWithAnAmpersandReadsBack()
        {
            Start(ApplicationManager.ApplicationMode.PREPARATION);
            var preparation = Open<AssemblyPreparationPopup>("PreparationMenu");
            Click(preparation, "Scenario/ScenarioNone/AddButton");
            // The ampersand must be escaped in the export; otherwise XDocument.Load at the end
            // throws on the malformed XML.
            Type(preparation, "Scenario/ScenarioValid/ScenarioName", "Pick & place");
            Click(preparation, "CloseButton");
            var metadata = Find<MetadataManager>();
            var popup = Open<MetadataLoaderPopup>("MainMenu");
            metadata.xmlFile = Path.Combine(Dir, "cell.xml"); // the dialog's answer
            Click(popup, "ScenePanel/ExtractButton");
            Click(popup, "FilePanel/ExportButton");

            // XDocument returns element values unescaped, so a correct export reads back as "Pick
            // & place".
            Assert.Contains("Pick & place", System.Xml.Linq.XDocument.Load(metadata.xmlFile).Descendants("InstanceName").Select(e => e.Value));
        }

        // MetadataPopup shows each value as text and sends the edited text back
        // (OnSetMetadataValue -> MetadataManager.SetTargetMetadataValue): an inertia matrix comes back unchanged.
        [Fact]
        public void InertiaMatrixShownAsTextIsSetBackUnchanged()
        {
            Start(ApplicationManager.ApplicationMode.PREPARATION);
            var part = Primitive(PrimitiveType.Cube).gameObject;
            var metadata = part.AddComponent<Metadata>();
            // The entries 0.5, 0.25 and 0.125 are exact binary fractions, so a text round trip
            // must return them with exact equality.
            metadata.data.AddMetadata(new Metadata.MetadataValue
            {
                keyword = "PartInertiaMatrix", type = Metadata.KeywordType.Matrix3s,
                value = new cysario.unity.utils.Matrix3s { m11 = 1, m12 = 0.5, m13 = 0.25, m22 = 2, m23 = 0.125, m33 = 3 },
            });

            // The value is written back from its own text form, as the popup would send it
            // unedited.
            MetadataManager.SetTargetMetadataValue(part, "PartInertiaMatrix", metadata.data.GetMetadataValue("PartInertiaMatrix"));

            var m = (cysario.unity.utils.Matrix3s)metadata.data.GetMetadata("PartInertiaMatrix");
            Assert.Equal(new[] { 1, 0.5, 0.25, 2, 0.125, 3 }, new[] { m.m11, m.m12, m.m13, m.m22, m.m23, m.m33 });
        }

        // MetadataPopup: a keyword added to a sphere, seven to a cube (the list scrolls to the last), the sphere then
        // clicked in the view -> its keyword shows in the first slot
        [Fact]
        public void MetadataPopupShowsTheFirstEntryOfANewlySelectedPart()
        {
            Start(ApplicationManager.ApplicationMode.PREPARATION);
            var cube = Primitive(PrimitiveType.Cube);
            // Typing 3 into X moves the cube away, so clicks at each part's position hit only that
            // part.
            Type(Open<TransformPopup>("PreparationMenu"), "Container/Position/ValueX", "3");
            StudioScenes.Click("GUI/PreparationMenu/SelectionButtons/UnselectButton");
            var sphere = Primitive(PrimitiveType.Sphere);
            var popup = Open<MetadataPopup>("PreparationMenu");
            // The sphere gets one keyword and the cube seven, named Key0 upward, each added while
            // that part is selected.
            foreach (var (part, count) in new[] { (sphere, 1), (cube, 7) })
            {
                ClickInView(part.position);
                for (int i = 0; i < count; i++)
                {
                    Type(popup, "Valid/AddKeywordValue", "Key" + i);
                    Click(popup, "Valid/AddKeywordButton");
                }
            }
            // Selecting the sphere after the cube's seven entries must refill the list from the
            // sphere's first entry.
            ClickInView(sphere.position);
            Assert.Same(sphere, Find<ObjectManager>().CurrentTarget);
            Assert.True(popup.transform.Find("Valid/MetadataItems/MetadataItem1").gameObject.activeSelf);
            Assert.Equal(MetadataManager.GetMetadata(sphere.gameObject).values[0].keyword, Text(popup, "Valid/MetadataItems/MetadataItem1/Keyword").text);
        }

        // ---- History, chronometers and report to xlsx, from the templates the Studio installs (Data/xde_studio/Reporting) ----

        // HistoryPopup's save button -> HistoryManager.ExportHistory; the item is the one RuntimeGizmoManager adds when
        // the pointer drags the part's X move handle (100 px: 0.2 m, as in HandlesTests)
        [Fact]
        public void HistoryIsExportedToXlsxFromTheTemplate()
        {
            Start(ApplicationManager.ApplicationMode.PREPARATION);
            var part = Primitive(PrimitiveType.Cube);
            var history = Find<HistoryManager>();
            // The drag starts on screen 0.2 m right of the cube's centre, on its X handle, and
            // moves 100 px over 10 steps.
            PointerDrag(Camera.main.WorldToScreenPoint(part.position + Vector3.right * 0.2f), new Vector3(100, 0, 0), 10);
            var popup = Open<HistoryPopup>("MainMenu");
            history.exportPath = Path.Combine(Dir, "history.xlsx"); // the dialog's answer
            Click(popup, "SaveButton");

            // "Feuil1" is the template's sheet. Row 2 holds the drag's entry: the part name, the
            // TRANSLATE_X flag and 0.2 m to five places.
            var sheet = new XSSFWorkbook(history.exportPath).GetSheet("Feuil1");
            Assert.Equal("Cube", sheet.GetRow(2).GetCell(1).StringCellValue);
            Assert.Equal(HistoryManager.HistoryFlag.TRANSLATE_X.ToString(), sheet.GetRow(2).GetCell(2).StringCellValue);
            Assert.Equal(0.2, sheet.GetRow(2).GetCell(3).NumericCellValue, 5);
        }

        // ChronoPopup: a typed title, the first chrono's play, save (twice) and stop buttons, the file's save button -> ChronoManager.ExportChronos
        [Fact]
        public void ChronometersAreExportedToXlsxFromTheTemplate()
        {
            // The chronometers are used in Simulation mode.
            Start(ApplicationManager.ApplicationMode.SIMULATION);
            var chronos = Find<ChronoManager>();
            var popup = Open<ChronoPopup>("SimulationMenu");
            Type(popup, "Chrono1/Title", "Screwing");
            Click(popup, "Chrono1/PlayButton");
            Host.Step(59); // 1 s to the click's frame
            Click(popup, "Chrono1/SaveButton");
            // With the click's own frame, 119 steps make 120 frames, twice the 60 frames that gave
            // 1 s. Row 3 reads 2.0, not the 3.0 total, so each saved value is the time since the
            // previous save.
            Host.Step(119);
            Click(popup, "Chrono1/SaveButton");
            Click(popup, "Chrono1/StopButton");
            chronos.exportPath = Path.Combine(Dir, "chronos.xlsx"); // the dialog's answer
            Click(popup, "SaveButton");

            var sheet = new XSSFWorkbook(chronos.exportPath).GetSheet("Feuil1");
            Assert.Equal("Screwing", sheet.GetRow(1).GetCell(1).StringCellValue);
            Assert.Equal(1.0, sheet.GetRow(2).GetCell(1).NumericCellValue, 2);
            Assert.Equal(2.0, sheet.GetRow(3).GetCell(1).NumericCellValue, 2);
            // The second saved entry is labelled "Chrono 2" in column 0.
            Assert.Equal("Chrono 2", sheet.GetRow(3).GetCell(0).StringCellValue);
        }

        // ReportMenu's screenshot button -> ReportManager.TakeScreenshot; ReportPopup's typed note, its export button -> ExportReport
        [Fact]
        public void ReportWithAScreenshotIsExportedToXlsxFromTheTemplate()
        {
            Start(ApplicationManager.ApplicationMode.REPORTING);
            var report = Find<ReportManager>();
            // The screenshot becomes the report's first item, which the popup lists as
            // ReportItem1.
            StudioScenes.Click("GUI/ScreenshotButton");
            Host.Step(10);
            var popup = Open<ReportPopup>("ReportMenu");
            Type(popup, "ReportItem1/Note", "gap at the hinge");
            report.reportPath = Path.Combine(Dir, "report.xlsx"); // the dialog's answer
            Click(popup, "ExportButton");

            // The cast to XSSFSheet gives access to its drawing, where the screenshot is placed.
            var sheet = (XSSFSheet)new XSSFWorkbook(report.reportPath).GetSheet("Feuil1");
            Assert.Equal("Item 1", sheet.GetRow(1).GetCell(1).StringCellValue);
            Assert.Equal("gap at the hinge", sheet.GetRow(3).GetCell(1).StringCellValue);
            var picture = Assert.Single(((XSSFDrawing)sheet.GetDrawingPatriarch()).GetShapes().OfType<XSSFPicture>());
            // NPOI anchors count from zero, so the picture starts at the sheet's second column and
            // third row.
            Assert.Equal((1, 2), (picture.ClientAnchor.Col1, picture.ClientAnchor.Row1));
        }

        // XdeStudioButton: the monitored joint rising past triggerValue calls its method with the stored argument (arg_type as saved: assembly-qualified)
        [Fact]
        public void StudioButtonCallsItsMethodWithTheStoredArgument()
        {
            // No Studio start is needed; the button, its monitor and its target share one bare
            // GameObject.
            var go = new GameObject("Button");
            var keypoint = go.AddComponent<RalmeTor.Assembly.XdeAsbKeypoint>();
            var button = go.AddComponent<XdeStudioButton>();
            button.monitor = go.AddComponent<RalmeTor.Core.Monitoring.XdeUnitJointMonitor>();
            button.triggerValue = 10;
            // arg_type is the assembly-qualified name of bool, and a_Boolean holds false as the
            // argument passed to SetShowPreview.
            button.methodCaller = new RalmeTor.Core.UI.MethodCaller { targetObject = go, targetComponent = keypoint, targetMethod = "SetShowPreview", arg_type = typeof(bool).AssemblyQualifiedName, a_Boolean = false };

            // The position 20 is above triggerValue 10, and one step lets the button react and
            // call the method.
            button.monitor.currentPosition = 20;
            Host.Step();

            Assert.False(keypoint.showPreview);
        }
    }
}
