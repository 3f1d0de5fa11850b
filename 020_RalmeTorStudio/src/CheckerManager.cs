using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core;
namespace RalmeTor.Studio
{
    /// <summary>
    /// Manage scene checks and report messages including server logs
    /// </summary>
    public
    class CheckerManager : MonoBehaviour
    {
        /// <summary>
        /// The found scene in the Unity scene
        /// </summary>
        private XdeScene xdeScene;
        /// <summary>
        /// Set once in Awake and reused for every check.
        /// </summary>
        public CheckScene SceneChecker { get; private set; }
        /// <summary>
        /// Options with default values for the scene check.
        /// </summary>
        public List<CheckScene.Option> options = new List<CheckScene.Option>();
        public List<string> ServerLogs { get; private set; }
        public List<Issue> Errors { get; private set; }
        public List<Issue> Warnings { get; private set; }
        public List<Issue> Infos { get; private set; }
        private void Awake()
        {
            SceneChecker = new CheckScene();
            // Must run before any check so the option list holds the modules found; the list is
            // passed by reference and may be replaced.
            SceneChecker.ResearchModules(ref options);
            xdeScene = FindObjectOfType<XdeScene>();
            // Server log messages arrive through this handler for the life of the component;
            // OnDestroy removes it.
            xdeScene.Manager.LogReport += LogMessage;

            ServerLogs = new List<string>();
            Errors = new List<Issue>();
            Warnings = new List<Issue>();
            Infos = new List<Issue>();
        }

        private void OnDestroy()
        {
            // Unsubscribe so the scene manager does not keep calling into a destroyed component.
            xdeScene.Manager.LogReport -= LogMessage;
        }

        private void LogMessage(string msg)
        {
            ServerLogs.Add(msg);
        }

        /// <summary>
        /// Runs a scene check and stores every reported issue by level. The scene will be checked with the current options.
        /// </summary>
        /// <param name="dryrun">Dry run flag passed to the scene check.</param>
        public void CheckScene(bool dryrun)
        {
            // The second output is discarded; only the issues are kept.
            SceneChecker.Check(options, dryrun, out List<Issue> reports, out List<Component> _);

            // Results of the previous check are dropped, so the lists always reflect the latest
            // run only.
            Errors.Clear();
            Warnings.Clear();
            Infos.Clear();

            foreach (var report in reports)
            {
                // FATAL is grouped with ERROR; any level other than ERROR, FATAL or WARNING ends
                // up in Infos.
                if (report.level == Issue.LEVEL.ERROR || report.level == Issue.LEVEL.FATAL)
                {
                    Errors.Add(report);
                }
                else if (report.level == Issue.LEVEL.WARNING)
                {
                    Warnings.Add(report);
                }
                else
                {
                    Infos.Add(report);
                }
            }
        }

        /// <summary>
        /// Unlike CheckScene, this also empties the server logs.
        /// </summary>
        public void ClearMessages()
        {
            Errors.Clear();
            Warnings.Clear();
            Infos.Clear();
            ServerLogs.Clear();
        }
    }
}
