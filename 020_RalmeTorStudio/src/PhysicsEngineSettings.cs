/*
 * Unity component that configures the single XdeScene in the loaded scene: it applies named
 * parameter presets, switches the collision solver, and saves or loads the solver parameters as a
 * small XML file at physicsFile. Every engine change goes through SetEngine, which calls
 * CheckEngine to pick the contact restitution mode for that solver and then raises
 * PhysicsEngineChanged. Awake caches the scene, its collision groups monitor and a contacts
 * display. The contact properties use those cached objects, while import and export look the scene
 * up again on each call.
 */
using System;
using System.Xml;
using System.Xml.Schema;

using RalmeTor.Studio;
using UnityEngine;
using System.IO;

using RalmeTor.Core.Collision.Monitoring;
using xde_types.synthesis;
using xde_types.core;

namespace RalmeTor.Studio
{
    public class PhysicsEngineSettings : MonoBehaviour
    {
        /// <summary>
        /// Path of the XML settings file used by ImportSettingsFile and ExportSettingsFile; when it
        /// is empty, both methods return without doing anything.
        /// </summary>
        [HideInInspector]
        public string physicsFile = "";

        /// <summary>
        /// Named parameter sets applied by SetPresetValues; DEFAULT and any value outside this list
        /// fall back to the scene's own defaults.
        /// </summary>
        public enum PhysicsEnginePreset
        {
            DEFAULT,
            ASSEMBLY,
            INSERTION,
            ACCESSIBILITY,
            HUGE_SCENE
        }

        public delegate void PhysicsEngineChangedHandler();
        /// <summary>
        /// Raised from CheckEngine after the contact mode is updated, so subscribers see the new
        /// solver together with its matching mode.
        /// </summary>
        public event PhysicsEngineChangedHandler PhysicsEngineChanged;

        private RalmeTor.Core.XdeScene xdeScene;
        private RalmeTor.Core.Collision.XdeCollisionRuleSet xdeRules;
        private XdeCollisionGroupsMonitor monitor;
        private XdeContactsDisplay xdeArrowDisplay;

        /// <summary>
        /// Reads false when Awake found no monitor. Setting it writes the monitor flag and also
        /// starts the asynchronous enable or disable; without a monitor the value is ignored.
        /// </summary>
        public bool ShowContacts
        {
            get
            {
                return monitor != null && monitor.enableMonitoring;
            }
            set
            {
                if (monitor != null)
                {
                    monitor.enableMonitoring = value;
                    monitor.EnableMonitoringAsync(value);
                }
            }
        }

        /// <summary>
        /// The setter applies one size to active, inactive and violated arrows alike, while the
        /// getter reports only the active scale, or 0 when no contacts display was found.
        /// </summary>
        public float ContactArrowSize
        {
            get
            {
                if (xdeArrowDisplay != null)
                {
                    return xdeArrowDisplay.scaleActive;
                }
                return 0F;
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
        /// Requires an XdeScene in the scene: if none exists, xdeScene is null and the GetComponent
        /// call throws.
        /// </summary>
        private void Awake()
        {
            this.xdeScene = UnityEngine.Object.FindObjectOfType<RalmeTor.Core.XdeScene>();
            this.monitor = xdeScene.GetComponent<XdeCollisionGroupsMonitor>();
            this.xdeArrowDisplay = UnityEngine.Object.FindObjectOfType<RalmeTor.Core.Collision.Monitoring.XdeContactsDisplay>();
        }

        /// <summary>
        /// Built from Application.dataPath, one level up, then .xde-persistence and the scene's
        /// subfolder; with dataPath C:/Proj/Assets and subfolder S it gives
        /// C:/Proj/Assets/../.xde-persistence/S.
        /// </summary>
        public string PersistenceFolder
        {
            get
            {
                System.Text.StringBuilder path = new System.Text.StringBuilder();
                path.Append(Application.dataPath);
                path.Append("/../.xde-persistence/");
                path.Append(xdeScene.PersistenceSceneSubFolder);

                return path.ToString();
            }
        }

        /// <summary>
        /// Each branch sets the solver first, so PhysicsEngineChanged fires before the numeric
        /// parameters below are written; listeners that read them during the event still see the
        /// previous values.
        /// </summary>
        public void SetPresetValues(PhysicsEnginePreset preset)
        {
            switch (preset)
            {
                case PhysicsEnginePreset.ASSEMBLY:
                    this.SetEngine((int)xde_types.core.collision_solver.VOXMAP_SOLVER);
                    xdeScene.timeStep = 10e-3;
                    xdeScene.LMDmax = 10e-3;
                    xdeScene.angleTolerance = 0.05;
                    xdeScene.contactPenaltyStiffness = 50000;
                    xdeScene.gaussSeidelMinIter = 3;
                    xdeScene.gaussSeidelMaxIter = 10000;
                    break;
                case PhysicsEnginePreset.INSERTION:
                    this.SetEngine((int)xde_types.core.collision_solver.VOXMAP_SOLVER);
                    xdeScene.timeStep = 10e-3;
                    // INSERTION differs from ASSEMBLY only in its smaller LMDmax (1e-4 against
                    // 10e-3, that is 0.01), its tighter angleTolerance and its higher minimum
                    // Gauss-Seidel iteration count.
                    xdeScene.LMDmax = 1e-4;
                    xdeScene.angleTolerance = 0.015;
                    xdeScene.contactPenaltyStiffness = 50000;
                    xdeScene.gaussSeidelMinIter = 10;
                    xdeScene.gaussSeidelMaxIter = 10000;
                    break;
                // Only this preset selects the primitive solver, and only this one also writes
                // voxelSize; the other presets leave voxelSize as it was.
                case PhysicsEnginePreset.ACCESSIBILITY:
                    this.SetEngine((int)xde_types.core.collision_solver.PRIMITIVE_SOLVER);
                    xdeScene.timeStep = 10e-3;
                    xdeScene.LMDmax = 30e-3;
                    xdeScene.angleTolerance = 0.05;
                    xdeScene.voxelSize = 10e-3;
                    xdeScene.contactPenaltyStiffness = 50000;
                    xdeScene.gaussSeidelMinIter = 3;
                    xdeScene.gaussSeidelMaxIter = 10000;
                    break;
                case PhysicsEnginePreset.HUGE_SCENE:
                    this.SetEngine((int)xde_types.core.collision_solver.VOXMAP_SOLVER);
                    xdeScene.timeStep = 10e-3;
                    xdeScene.LMDmax = 100e-3;
                    xdeScene.angleTolerance = 0.05;
                    xdeScene.contactPenaltyStiffness = 50000;
                    xdeScene.gaussSeidelMinIter = 3;
                    xdeScene.gaussSeidelMaxIter = 10000;
                    break;
                case PhysicsEnginePreset.DEFAULT:
                default:
                    // The default preset restores the voxmap solver and leaves every numeric value
                    // to XdeScene.SetDefaultParameters.
                    this.SetEngine((int)xde_types.core.collision_solver.VOXMAP_SOLVER);
                    xdeScene.SetDefaultParameters();
                    break;
            }
        }

        /// <summary>
        /// Takes the solver as an int so callers can pass a value parsed from a file; the cast does
        /// not check that the int names a defined collision_solver member. It looks the scene up
        /// itself when called before Awake has cached it.
        /// </summary>
        public void SetEngine(int engineType)
        {
            if (xdeScene == null)
            {
                xdeScene = UnityEngine.Object.FindObjectOfType<RalmeTor.Core.XdeScene>();
            }

            xdeScene.engine = (collision_solver)engineType;
            this.CheckEngine();
        }

        public void CheckEngine()
        {
            if (xdeScene == null)
            {
                xdeScene = UnityEngine.Object.FindObjectOfType<RalmeTor.Core.XdeScene>();
            }

            // The contact restitution mode follows the solver: per point for the primitive solver,
            // per face for every other one.
            if (xdeScene.engine == collision_solver.PRIMITIVE_SOLVER)
            {
                xdeScene.contactMode = contact_restitution_mode.CONTACT_RESTITUTION_PER_POINT;
            }
            else
            {
                xdeScene.contactMode = contact_restitution_mode.CONTACT_RESTITUTION_PER_FACE;
            }

            if ( PhysicsEngineChanged != null)
                PhysicsEngineChanged();
        }

        /// <summary>
        /// Recursively deletes the whole persistence folder of the current scene, and does nothing
        /// if that folder does not exist.
        /// </summary>
        public void RemoveCompositePersistenceFolder()
        {
            string s_path = this.PersistenceFolder;
            if (!System.IO.Directory.Exists(s_path))
                return;

            System.IO.Directory.Delete(s_path, true);
        }

        public void ImportSettingsFile()
        {
            // Looks the scene up again into a local that shadows the cached field; SetEngine below
            // still works on the field.
            RalmeTor.Core.XdeScene xdeScene =  UnityEngine.Object.FindObjectOfType<RalmeTor.Core.XdeScene>();

            if (this.physicsFile.Length == 0)
                return;

            if (!System.IO.File.Exists(this.physicsFile))
                return;

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the file are not fetched.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(this.physicsFile);

            
            // Expects a root element named Settings; with any other root, SelectSingleNode returns
            // null and indexing it throws.
            XmlNode sceneNode = xmlDoc.DocumentElement.SelectSingleNode("/Settings")["Scene"];
            if (null != sceneNode)
            {
                // Seeded with the current engine, but a failed parse makes TryParse set engineType
                // to 0 before SetEngine receives it.
                int engineType = (int)xdeScene.engine;
                int.TryParse(sceneNode.Attributes["engine"].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out engineType);
                this.SetEngine(engineType);

                // These four attributes must be present, since .Value on a missing one throws; a
                // value that does not parse leaves its target field at 0.
                double.TryParse(sceneNode.Attributes["timestep"].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out xdeScene.timeStep);
                double.TryParse(sceneNode.Attributes["voxelSize"].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out xdeScene.voxelSize);

                double.TryParse(sceneNode.Attributes["LMDmax"].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out xdeScene.LMDmax);
                double.TryParse(sceneNode.Attributes["angleTolerance"].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out xdeScene.angleTolerance);
                // Missing stiffness and iteration attributes default to 50000, 10 and 100000, so
                // files written without them still load.
                double.TryParse(sceneNode.Attributes["contactPenaltyStiffness"]?.Value ?? $"{50000}", System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out xdeScene.contactPenaltyStiffness);

                int.TryParse(sceneNode.Attributes["gsMinIter"]?.Value ?? $"{10}", System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out xdeScene.gaussSeidelMinIter);
                int.TryParse(sceneNode.Attributes["gsMaxIter"]?.Value ?? $"{100000}", System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out xdeScene.gaussSeidelMaxIter);

                // A missing persistenceFolder attribute sets the custom subfolder to null.
                xdeScene.persistenceSceneCustomSubFolder = sceneNode?.Attributes["persistenceFolder"]?.Value;
            }
            else
            {
                // Without a Scene node, nothing on the scene is changed.
                Debug.LogWarning("Node 'Scene' not found in the settings. Using default values");
            }
        }

        public void ExportSettingsFile()
        {
            if (this.physicsFile.Length == 0)
                return;

            // StreamWriter creates or overwrites the file, and the using block closes it even if
            // building the line throws.
            using (System.IO.StreamWriter fileOutput = new System.IO.StreamWriter(this.physicsFile))
            {
                RalmeTor.Core.XdeScene xdeScene = UnityEngine.Object.FindObjectOfType<RalmeTor.Core.XdeScene>();
                System.Text.StringBuilder keyValues = new System.Text.StringBuilder();

                fileOutput.WriteLine("<Settings>");

                // Writes one Scene element whose attribute names match those ImportSettingsFile
                // reads, with numbers in invariant culture so decimal points survive a round trip;
                // a null persistence subfolder is written as an empty string.
                keyValues.Append("  <Scene")
                .Append(" ").Append("engine").Append(" = \"" + ((int)xdeScene.engine).ToString() + "\"")
                .Append(" ").Append("timestep").Append(" = \"" + xdeScene.timeStep.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"")
                .Append(" ").Append("voxelSize").Append(" =\"" + xdeScene.voxelSize.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"")
                .Append(" ").Append("LMDmax").Append(" =\"" + xdeScene.LMDmax.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"")
                .Append(" ").Append("angleTolerance").Append(" =\"" + xdeScene.angleTolerance.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"")
                .Append(" ").Append("contactPenaltyStiffness").Append(" =\"" + xdeScene.contactPenaltyStiffness.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"")
                .Append(" ").Append("gsMinIter").Append(" =\"" + xdeScene.gaussSeidelMinIter.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"")
                .Append(" ").Append("gsMaxIter").Append(" =\"" + xdeScene.gaussSeidelMaxIter.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + "\"")
                .Append(" ").Append("persistenceFolder").Append(" =\"" + xdeScene.persistenceSceneCustomSubFolder + "\"")
                .Append("/>");

                fileOutput.WriteLine(keyValues.ToString());

                fileOutput.WriteLine("</Settings>");
            }
        }
    }
}
