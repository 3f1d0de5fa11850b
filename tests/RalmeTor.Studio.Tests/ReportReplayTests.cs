using System.IO;
using NPOI.XSSF.UserModel;
using RalmeTor.Studio.UI;
using UnityEngine;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    [Collection("Unity host")]
    public class ReportReplayTests : StudioStart
    {
        // A record made in Simulation (RecordPopup), replayed in Reporting (ReplayPopup, which freezes the menus): the Report
        // menu's screenshot button clicked while it plays -> a report item with the replay's time, which ReportPopup shows and
        // its export writes
        [Fact]
        public void AScreenshotDuringAReplayIsAReportItemAtTheReplaysTime()
        {
            Start(Mode.PREPARATION);
            var part = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            StartSimulation();
            var recorder = Find<SceneRecorder>();
            var record = Open<RecordPopup>("MainMenu");
            recorder.recordPath = Path.Combine(Dir, "run.xrf"); // the dialog's answer
            Click(record, "RecorderIdle/RecordButton");
            Assert.True(Until(() => recorder.IsRecording, 100));
            Drag(part, 60, 0.05f);
            bool loaded = false;
            recorder.ReplayLoaded += () => loaded = true;
            Click(record, "RecorderRecord/StopButton");
            Assert.True(Until(() => loaded && !recorder.IsRecording, 500));
            StudioScenes.Click("GUI/SimulationMenu/StopButton");
            Assert.True(Until(() => Find<RalmeTor.Core.XdeScene>().SimulationState == RalmeTor.Core.SIMULATION_STATE.STOP));
            StudioScenes.Click("GUI/ApplicationMenu/ReportingButton");
            Assert.True(Until(() => GameObject.Find("GUI/ReportMenu") != null));

            var replay = Open<ReplayPopup>("MainMenu");
            loaded = false;
            recorder.LoadReplayScene(); // ReplayPopup.OnReplayFileBrowse, the dialog answering the record
            Assert.True(Until(() => loaded, 500));
            Click(replay, "ReplayerIdle/PlayButton");
            Assert.True(Until(() => recorder.ReplayTime > 0.2f, 100));
            float time = recorder.ReplayTime;
            var reports = Find<ReportManager>();
            reports.screenshotPath = Dir; // the folder the report's folder dialog returns
            StudioScenes.Click("GUI/ScreenshotButton");
            Click(replay, "ReplayerReplay/StopButton");
            Assert.True(Until(() => !recorder.IsReplaying, 500));

            var popup = Open<ReportPopup>("ReportMenu");
            Assert.Equal("Time 0:0:" + (int)(time * 100), Text(popup, "ReportItem1/Time").text);
            reports.reportPath = Path.Combine(Dir, "report.xlsx"); // the dialog's answer
            Click(popup, "ExportButton");
            Assert.Equal(time, new XSSFWorkbook(reports.reportPath).GetSheet("Feuil1").GetRow(4).GetCell(1).NumericCellValue, 4);
        }
    }
}
