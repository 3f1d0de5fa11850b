/*
 * Export state lives in two collections on this ControlManager: the file chosen per monitor and
 * the set of monitors now exporting. A caller sets the file, then starts the export, which writes
 * the header on a worker thread and only then marks the monitor as exporting. Each added line
 * reads the monitor's values on the calling thread before appending them off it. Torque changes
 * reach the engine through UpdateMonitorParams.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Control;
using RalmeTor.Robots;

namespace RalmeTor.Studio
{
    /// <summary>
    /// RobotMonitorPopup's torque limits and csv export of a robot monitor. The limit of a body is
    /// the maxTorque of its joint's XdeUnitJointAdditionalParameters. An export goes to the file
    /// set for the monitor: starting it writes the header, each line added while it runs writes the
    /// monitor's current values.
    /// </summary>
    public partial class ControlManager
    {
        private readonly Dictionary<XdeControlRobotMonitor, string> exportFiles = new Dictionary<XdeControlRobotMonitor, string>();
        /// <summary>
        /// Membership alone decides whether AddRobotMonitorExportLineAsync writes; stopping removes
        /// the monitor but keeps its file entry and the file written so far.
        /// </summary>
        private readonly HashSet<XdeControlRobotMonitor> exporting = new HashSet<XdeControlRobotMonitor>();

        /// <summary>The bodies of the monitored robot (its control model), root first.</summary>
        public List<XdeRigidBody> GetRobotMonitorBodies(XdeControlRobotMonitor monitor)
        {
            // A null monitor or model gives a new empty list, so callers can loop without checks.
            return monitor != null && monitor.model != null ? monitor.model.bodies : new List<XdeRigidBody>();
        }

        /// <summary>The torque limit of each body of GetRobotMonitorBodies (0 where none is set).</summary>
        public List<double> GetRobotMonitorMaxTorques(XdeControlRobotMonitor monitor)
        {
            var torques = new List<double>();
            foreach (XdeRigidBody body in GetRobotMonitorBodies(monitor))
            {
                // A null body or one without parameters still takes a slot with 0, so index i of
                // the result matches body i of GetRobotMonitorBodies.
                var parameters = body != null ? body.GetComponent<XdeUnitJointAdditionalParameters>() : null;
                torques.Add(parameters != null ? parameters.maxTorque : 0);
            }
            return torques;
        }

        public void SetRobotMonitorMaxTorque(XdeControlRobotMonitor monitor, XdeRigidBody body, float value)
        {
            if (body == null)
                return;
            // The parameters component is added when missing, so a limit set on a plain body is
            // kept.
            var parameters = body.GetComponent<XdeUnitJointAdditionalParameters>() ?? body.gameObject.AddComponent<XdeUnitJointAdditionalParameters>();
            parameters.maxTorque = value;
            UpdateMonitorParams(monitor);
        }

        public string GetRobotMonitorExportFile(XdeControlRobotMonitor monitor)
        {
            return monitor != null && exportFiles.TryGetValue(monitor, out string file) ? file : "";
        }

        public void SetRobotMonitorExportFile(XdeControlRobotMonitor monitor, string file)
        {
            if (monitor != null)
                exportFiles[monitor] = file;
        }

        public bool IsRobotMonitorExporting(XdeControlRobotMonitor monitor)
        {
            return monitor != null && exporting.Contains(monitor);
        }

        public async Task StartRobotMonitorExportAsync(XdeControlRobotMonitor monitor)
        {
            string file = GetRobotMonitorExportFile(monitor);
            // With no file set, nothing is written and the monitor stays out of exporting.
            if (file.Length == 0)
                return;
            await Task.Run(() => File.WriteAllText(file, "time;kinetic energy (J);effort (N);effective mass (kg);tool speed (m/s);pressure (N/cm2)\n"));
            // Added only after the header is written, so a line requested earlier is skipped
            // instead of landing before the header.
            exporting.Add(monitor);
        }

        public Task StopRobotMonitorExportAsync(XdeControlRobotMonitor monitor)
        {
            if (monitor != null)
                exporting.Remove(monitor);
            return Task.CompletedTask;
        }

        public async Task AddRobotMonitorExportLineAsync(XdeControlRobotMonitor monitor)
        {
            if (!IsRobotMonitorExporting(monitor))
                return;
            CultureInfo c = CultureInfo.InvariantCulture;
            // Invariant culture keeps '.' as the decimal mark, so ';' stays the only separator:
            // time 1.5 and energy 0.25 start the line "1.5;0.25;".
            string line = string.Join(";", Time.time.ToString(c), monitor.kineticEnergy.ToString(c), monitor.effectiveEffort.magnitude.ToString(c),
                monitor.effectiveMass.ToString(c), monitor.toolFrameVelocity.linearVelocity.magnitude.ToString(c), monitor.effectivePressure.ToString(c)) + "\n";
            string file = GetRobotMonitorExportFile(monitor);
            await Task.Run(() => File.AppendAllText(file, line));
        }
    }
}
