/*
 * Decides whether a simulation may start by running scene property checks, a physics server
 * readiness test and scenario validation, and stops at the first failure. Every failure turns the
 * top bar's play toggle off and opens a warning dialog through the WarningManager. For scenario
 * failures, the dialog's accept button cleans the scenario and requests simulation again, and its
 * reject button opens the scenario builder. ApplicationController creates one instance in Awake
 * and gives CanStartSimulation to the application.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using RalmeTor.Assembly;
using RalmeTor.Core;
using RalmeTor.Studio;
using XRTwin.Data;

namespace XRTwin
{
    public class SimulationCheckerService
    {
        private readonly XRApplication m_application;
        private readonly WarningManager m_warningManager;
        private readonly SimulationController m_simulationController;
        private readonly CheckerManager m_checkerManager;
        private readonly XRTopBar m_topbar;
        
        /// <summary>
        /// Only stores its collaborators; nothing is checked until CanStartSimulation is called.
        /// </summary>
        public SimulationCheckerService(
            XRApplication p_application,
            WarningManager p_warningManager,
            SimulationController p_simulationController,
            CheckerManager p_checkerManager,
            XRTopBar p_topbar)
        {
            m_application = p_application;
            m_warningManager = p_warningManager;
            m_simulationController = p_simulationController;
            m_checkerManager = p_checkerManager;
            m_topbar = p_topbar;
        }
        
        /// <summary>
        /// Returns true only when all checks pass. Each false path has already opened its dialog
        /// and reset the play toggle, so callers don't report the failure again.
        /// </summary>
        public bool CanStartSimulation()
        {
            // 1) Check properties errors
            m_checkerManager.CheckScene(true);
            // Physics readiness is tested before the scene errors are read, so an unresponsive
            // server is reported even when the scene also has errors.
            bool physicsReady = m_simulationController.XdeChecker.IsXdeProcessReady();
            if (!physicsReady)
            {
                OnPhysicsError("The physics server is not responding. \n Please restart XRTwin.");
                return false;
            }
            
            // Scene errors block only when at least one survives FilterErrors; for example, a list
            // that holds nothing but non-unit-axis issues lets the scenario check run.
            if (m_checkerManager.Errors.Any() && FilterErrors(m_checkerManager.Errors).Any())
            {
                OnPhysicsError(BuildCheckerManagerMessage(m_checkerManager.Errors));
                return false;
            }

            // 2) Check Scenario errors
            ScenarioManager.CheckScenarioResult checkResult = ScenarioManager.CheckScenario();
            if (checkResult.ShouldPreventSimulation())
            {
                OnScenarioError(checkResult);
                return false;
            }
            
            return true;
        }

        // Hide internal "has a non unit axis vector" issues
        private List<Issue> FilterErrors(List<Issue> p_issues)
        {
            // Builds a new list and leaves p_issues untouched; the message match is
            // case-sensitive.
            List<Issue> errors = new List<Issue>();
            foreach (Issue issue in p_issues)
            {
                if (!issue.message.Contains("has a non unit axis vector"))
                {
                    errors.Add(issue);
                }
            }
            return errors;
        }

        /// <summary>
        /// Adds one block per issue with the object name, the problem and, when present, the
        /// proposed solution after the word Solution; an empty list yields an empty string.
        /// </summary>
        private string BuildCheckerManagerMessage(List<Issue> p_issues)
        {
            string checkResultMessage = string.Empty;
            foreach (Issue issue in p_issues)
            {
                string solution = string.IsNullOrEmpty(issue.solutionProposed) ? string.Empty : "Solution" + issue.solutionProposed;
                checkResultMessage += "Object : " + issue.obj.name + " \n Problem : " + issue.message + "  \n " + solution + " \n";
            }
            return checkResultMessage;
        }
        
        /// <summary>
        /// Builds a human-readable error message for scenario validation issues.
        /// </summary>
        private string BuildScenarioErrorMessage(ScenarioManager.CheckScenarioResult p_checkResult)
        {
            // The header counts every step in stepsToDelete, while the loop lists at most three;
            // for example, five steps print the count 5, three step lines and the more-issues
            // line.
            var message = new StringBuilder(
                string.Format("The scenario contains {0} issues that prevent the simulation from running:\n", 
                    p_checkResult.stepsToDelete.Count));
            
            int issuesToShow = Mathf.Min(p_checkResult.stepsToDelete.Count, 3);
            for (int i = 0; i < issuesToShow; i++)
            {
                // Each line shows the step's dependency depth and its name cut to 100 characters.
                XdeAsbStep step = p_checkResult.stepsToDelete[i];
                message.Append(string.Format("\t- Step {0}: {1}\n",
                    ScenarioManager.GetStepDependenciesDepth(step),
                    Truncate(step.name, 100)));
            }
            
            if (issuesToShow != p_checkResult.stepsToDelete.Count)
            {
                message.Append("\t- (more issues...)\n");
            }
            
            message.Append("\nYou can fix these issues manually in the Scenario Builder, or let XRTwin automatically resolve them\n(invalid steps may be modified or removed).");
            
            return message.ToString();
        }

        private void OnPhysicsError(string p_message)
        {
            RestorePlayButton();
            m_warningManager.OpenWarningDialog(
                m_application.IconLibrary.FetchDialog("warning").icon,
                "Warning !",
                "Cannot start simulation.",
                p_message,
                "OK",
                "");
        }
        
        /// <summary>
        /// Accept cleans the scenario and then requests simulation mode again; reject runs the
        /// scenario command through the application.
        /// </summary>
        private void OnScenarioError(ScenarioManager.CheckScenarioResult p_result)
        {
            RestorePlayButton();
            
            string message = BuildScenarioErrorMessage(p_result);
            
            DialogContent warningDialog = m_warningManager.OpenWarningDialog(
                m_application.IconLibrary.FetchDialog("warning").icon,
                "Warning !",
                "Cannot start simulation.",
                message,
                "Auto Fix",
                "Open Scenario Builder");
            
            // Auto-fix button
            warningDialog.Accepted += (p_args) =>
            {
                ScenarioManager.CleanScenario();
                m_application.SwitchMode(XRApplicationMode.SIMULATION);
            };
            
            // Open Scenario Builder
            warningDialog.Rejected += (p_args) =>
            {
                m_application.OnExecuteCommand("scenario");
            };
        }
        
        private void RestorePlayButton()
        {
            // A refused start must not leave the top bar showing a running simulation, so the play
            // toggle is set back to off.
            m_topbar.SetPlayButton(false);
        }
        
        /// <summary>
        /// Inputs of p_size characters or more keep their first p_size characters and gain "...";
        /// for example, a 120-character name becomes 100 characters plus the ellipsis, and a
        /// 99-character name is returned as it is.
        /// </summary>
        private string Truncate(string p_input, int p_size)
        {
            if (p_input.Length >= p_size)
            {
                return p_input.Substring(0, p_size) + "...";
            }
            return p_input;
        }
    }
}
