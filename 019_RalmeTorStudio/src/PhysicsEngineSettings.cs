/*
 * Exposes the scene's physics parameters to the studio: presets, engine choice with its matching
 * contact mode, contact-arrow display, the persistence folder, and a small XML settings file.
 * Awake caches the scene, the collision monitor and the arrow display. SetEngine and CheckEngine
 * look the scene up again if it is not cached yet. Every engine change passes through CheckEngine,
 * which sets the contact mode and raises PhysicsEngineChanged. ImportSettingsFile and
 * ExportSettingsFile read and write the same attribute names, using invariant-culture numbers.
 */
using System;
using System.IO;
using UnityEngine;
using System.Xml;
using System.Text;
using System.Globalization;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Collision.Monitoring;

namespace RalmeTor.Studio
{
    public class PhysicsEngineSettings : MonoBehaviour
    {
        /// <summary>
        /// Delegate raised after the ralmetor is changed.
        /// </summary>
        public delegate void PhysicsEngineChangedHandler();
        /// <summary>
        /// Delegate raised after the ralmetor is changed.
        /// </summary>
        public event PhysicsEngineChangedHandler PhysicsEngineChanged;

        public enum PhysicsEnginePreset
        {
            DEFAULT,
            ASSEMBLY,
            INSERTION,
            ACCESSIBILITY,
            HUGE_SCENE
        }

        [HideInInspector]
        public string physicsFile = "";

        /// <summary>
        /// Filled in Awake. The monitor and arrow display may stay null, and the properties below
        /// then do nothing.
        /// </summary>
        private XdeScene xdeScene = null;
        private RalmeTor.Core.Collision.XdeCollisionRuleSet xdeRules = null;
        private XdeCollisionGroupsMonitor monitor = null;
        private XdeContactsDisplay xdeArrowDisplay = null;
        /// <summary>
        /// Requires an XdeScene in the scene, because the monitor is fetched from it without a null
        /// check.
        /// </summary>
        private void Awake()
        {
            xdeScene = GameObject.FindObjectOfType<XdeScene>();
            monitor = xdeScene.GetComponent<XdeCollisionGroupsMonitor>();
            xdeArrowDisplay = GameObject.FindObjectOfType<XdeContactsDisplay>();
        }

        /// <summary>
        /// The setter updates the flag and also starts monitoring asynchronously. The getter
        /// returns false when no monitor exists.
        /// </summary>
        public bool ShowContacts
        {
            get => (monitor != null && monitor.enableMonitoring);
            set
            {
                if (monitor != null)
                {
                    monitor.enableMonitoring= value;
                    monitor.EnableMonitoringAsync(value);
                }
            }
        }

        /// <summary>
        /// Reads the active scale but writes all three scales, so active, inactive and violated
        /// contacts are drawn at one size.
        /// </summary>
        public float ContactArrowSize
        {
            get
            {
                return xdeArrowDisplay != null ? xdeArrowDisplay.scaleActive : 0f;
            }
            set
            {
                if (xdeArrowDisplay != null)
                {
                    xdeArrowDisplay.scaleActive = value;
                    xdeArrowDisplay.scaleInactive = value;
                    xdeArrowDisplay.scaleViolated = value;
                }
            }
        }

        /// <summary>
        /// Resolves to "&lt;Application.dataPath&gt;/../.xde-persistence/&lt;scene sub-folder&gt;",
        /// one level above the data folder.
        /// </summary>
        public string PersistenceFolder
        {
            get
            {
                StringBuilder fullPath = new StringBuilder();
                fullPath.Append(Application.dataPath);
                fullPath.Append("/../.xde-persistence/");
                fullPath.Append(xdeScene.PersistenceSceneSubFolder);
                return fullPath.ToString();
            }
        }

        /// <summary>
        /// Each preset first chooses the engine and then writes its own fields. Fields a preset
        /// does not list keep their previous values, and only ACCESSIBILITY sets voxelSize.
        /// </summary>
        public void SetPresetValues(PhysicsEnginePreset preset)
        {
            switch (preset)
            {
                // Any value without its own case falls back to the DEFAULT preset.
                default:
                case PhysicsEnginePreset.DEFAULT:
                    SetEngine(0);
                    xdeScene.SetDefaultParameters();
                    break;
                case PhysicsEnginePreset.ASSEMBLY:
                    // The engine is set before the fields, so PhysicsEngineChanged fires while the
                    // scene still holds the previous timestep and tolerances.
                    SetEngine(0);
                    xdeScene.timeStep = 0.01;
                    xdeScene.LMDmax = 0.01;
                    xdeScene.angleTolerance = 0.05;
                    xdeScene.contactPenaltyStiffness = 50000;
                    xdeScene.gaussSeidelMinIter = 3;
                    xdeScene.gaussSeidelMaxIter = 10000;
                    break;
                case PhysicsEnginePreset.INSERTION:
                    SetEngine(0);
                    xdeScene.timeStep = 0.01;
                    xdeScene.LMDmax = 0.0001;
                    xdeScene.angleTolerance = 0.015;
                    xdeScene.contactPenaltyStiffness = 50000;
                    xdeScene.gaussSeidelMinIter = 10;
                    xdeScene.gaussSeidelMaxIter = 10000;
                    break;
                case PhysicsEnginePreset.ACCESSIBILITY:
                    // Engine 1 is the only non-zero choice here. CheckEngine then gives it penalty
                    // restitution.
                    SetEngine(1);
                    xdeScene.timeStep = 0.01;
                    xdeScene.LMDmax = 0.03;
                    xdeScene.angleTolerance = 0.05;
                    xdeScene.voxelSize = 0.01;
                    xdeScene.contactPenaltyStiffness = 50000;
                    xdeScene.gaussSeidelMinIter = 3;
                    xdeScene.gaussSeidelMaxIter = 10000;
                    break;
                case PhysicsEnginePreset.HUGE_SCENE:
                    SetEngine(0);
                    xdeScene.timeStep = 0.01;
                    xdeScene.LMDmax = 0.1;
                    xdeScene.angleTolerance = 0.05;
                    xdeScene.contactPenaltyStiffness = 50000;
                    xdeScene.gaussSeidelMinIter = 3;
                    xdeScene.gaussSeidelMaxIter = 10000;
                    break;
            }
        }

        /// <summary>
        /// engineType is cast to the solver enum without a range check and then passed to
        /// CheckEngine.
        /// </summary>
        public void SetEngine(int engineType)
        {
            if (xdeScene == null)
                xdeScene = GameObject.FindObjectOfType<XdeScene>();

            xdeScene.engine = (xde_types.core.collision_solver)engineType;

            CheckEngine();
        }

        /// <summary>
        /// Restores the rule that the Accessibility solver uses PenaltyRestitution contacts and
        /// every other solver uses Restitution. It then notifies listeners, so it is also useful
        /// after the engine is changed elsewhere.
        /// </summary>
        public void CheckEngine()
        {
            if (xdeScene == null)
                xdeScene = GameObject.FindObjectOfType<XdeScene>();

            if (xdeScene.engine == xde_types.core.collision_solver.Accessibility)
            {
                xdeScene.contactMode = xde_types.core.contact_restitution_mode.PenaltyRestitution;
            }
            else
            {
                xdeScene.contactMode = xde_types.core.contact_restitution_mode.Restitution;
            }
            PhysicsEngineChanged?.Invoke();
        }

        /// <summary>
        /// Deletes the whole folder recursively. Nothing happens if it does not exist.
        /// </summary>
        public void RemoveCompositePersistenceFolder()
        {
            string fullPath = PersistenceFolder;
            if (Directory.Exists(fullPath))
                Directory.Delete(fullPath, true);
        }

        /// <summary>
        /// Does nothing silently when physicsFile is empty or missing. It looks the scene up itself
        /// rather than using the cached field.
        /// </summary>
        public void ImportSettingsFile()
        {
            XdeScene xdeScene = GameObject.FindObjectOfType<XdeScene>();

            if (physicsFile.Length == 0 || !File.Exists(physicsFile))
            {
                return;
            }

            //load values from the file
            XmlDocument settingsDoc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            settingsDoc.XmlResolver = null;
            settingsDoc.Load(physicsFile);
            // Takes the first "Scene" element under the root "Settings" element. If there is none,
            // a warning is logged and the scene is left unchanged.
            XmlNode sceneNode = settingsDoc.DocumentElement.SelectSingleNode("/Settings")["Scene"];
            if (sceneNode != null)
            {
                int engine = (int)xdeScene.engine;
                // The engine, timestep, voxelSize, LMDmax and angleTolerance attributes must be
                // present. When one cannot be parsed, TryParse writes 0 into its target, so for
                // example engine="x" selects engine 0.
                int.TryParse(sceneNode.Attributes["engine"].Value, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out engine);
                SetEngine(engine);
                double.TryParse(sceneNode.Attributes["timestep"].Value, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out xdeScene.timeStep);
                double.TryParse(sceneNode.Attributes["voxelSize"].Value, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out xdeScene.voxelSize);
                double.TryParse(sceneNode.Attributes["LMDmax"].Value, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out xdeScene.LMDmax);
                double.TryParse(sceneNode.Attributes["angleTolerance"].Value, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out xdeScene.angleTolerance);
                // Optional attributes fall back to fixed defaults: stiffness 50000, minimum
                // iterations 10 and maximum iterations 100000. The maximum is ten times the value
                // the presets use.
                double.TryParse(sceneNode.Attributes["contactPenaltyStiffness"]?.Value ?? "50000", NumberStyles.Number, NumberFormatInfo.InvariantInfo, out xdeScene.contactPenaltyStiffness);
                int.TryParse(sceneNode.Attributes["gsMinIter"]?.Value ?? "10", NumberStyles.Number, NumberFormatInfo.InvariantInfo, out xdeScene.gaussSeidelMinIter);
                int.TryParse(sceneNode.Attributes["gsMaxIter"]?.Value ?? "100000", NumberStyles.Number, NumberFormatInfo.InvariantInfo, out xdeScene.gaussSeidelMaxIter);
                // A missing persistenceFolder attribute sets the custom sub-folder to null.
                xdeScene.persistenceSceneCustomSubFolder = sceneNode != null ? sceneNode.Attributes["persistenceFolder"]?.Value : null;
            }
            else
            {
                Debug.LogWarning("Node 'Scene' not found in the settings. Using default values");
            }
        }

        public void ExportSettingsFile()
        {
            if (physicsFile.Length == 0)
            {
                return;
            }

            // save new values into the file
            using (StreamWriter streamWriter = new StreamWriter(physicsFile))
            {
                // Overwrites the file with one Settings element holding a single Scene element,
                // using the attribute names ImportSettingsFile reads.
                XdeScene xdeScene = GameObject.FindObjectOfType<XdeScene>();
                StringBuilder line = new StringBuilder();
                streamWriter.WriteLine("<Settings>");
                line.Append("  ").Append("<Scene");
                // Numbers are written with the invariant culture so that the invariant parsing in
                // ImportSettingsFile reads them back the same way.
                line.Append(" ").Append("engine").Append(" = \"" + ((int)xdeScene.engine).ToString() + "\"");
                line.Append(" ").Append("timestep").Append(" = \"" + xdeScene.timeStep.ToString(NumberFormatInfo.InvariantInfo) + "\"");
                line.Append(" ").Append("voxelSize").Append(" =\"" + xdeScene.voxelSize.ToString(NumberFormatInfo.InvariantInfo) + "\"");
                line.Append(" ").Append("LMDmax").Append(" =\"" + xdeScene.LMDmax.ToString(NumberFormatInfo.InvariantInfo) + "\"");
                line.Append(" ").Append("angleTolerance").Append(" =\"" + xdeScene.angleTolerance.ToString(NumberFormatInfo.InvariantInfo) + "\"");
                line.Append(" ").Append("contactPenaltyStiffness").Append(" =\"" + xdeScene.contactPenaltyStiffness.ToString(NumberFormatInfo.InvariantInfo) + "\"");
                line.Append(" ").Append("gsMinIter").Append(" =\"" + xdeScene.gaussSeidelMinIter.ToString(NumberFormatInfo.InvariantInfo) + "\"");
                line.Append(" ").Append("gsMaxIter").Append(" =\"" + xdeScene.gaussSeidelMaxIter.ToString(NumberFormatInfo.InvariantInfo) + "\"");
                // A null sub-folder is written as an empty string, so after a round trip it comes
                // back as "" rather than null.
                line.Append(" ").Append("persistenceFolder").Append(" =\"" + xdeScene.persistenceSceneCustomSubFolder + "\"");
                line.Append("/>");
                streamWriter.WriteLine(line.ToString());
                streamWriter.WriteLine("</Settings>");
            }
        }
    }
}
