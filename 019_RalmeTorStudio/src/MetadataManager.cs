/*
 * Moves assembly-simulation metadata between three forms: an XML sequence-plan file, Metadata
 * components that hold keyword/value sets on scene objects, and the scene's physics, kinematics
 * and assembly components. ParseMetadataFile reads the file into a SceneMetadata model, made of
 * parts with their interest points and keypoints and scenarios with their steps. GenerateMetadata
 * then attaches that model as Metadata components, creating missing feature, scenario and step
 * objects and renumbering scenario ids. ApplyMetadata creates every behaviour component in one
 * pass and configures them in a second, so cross-references between objects resolve. The reverse
 * path extracts a model from the behaviour components, regenerates Metadata components, and
 * ExportSceneMetadata writes the Metadata components back to XML through SceneMetadata.ToString.
 * The keyword table, optionally extended by CustomMetadata components, decides each value's type
 * and whether it may repeat.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEngine;
using cysario.unity.math;
using cysario.unity.utils;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Handles importing/exporting metadata from a sequence plan, and applying/extracting metadata to the scene.
    /// </summary>
    public class MetadataManager : MonoBehaviour
    {
        /// <summary>
        /// Root of the scene subtree that every All* method works on. GenerateMetadata parents
        /// newly created scenario objects under it, and FindScenario and FindStep search only below
        /// it, so it must be set before scenarios are imported or steps are configured.
        /// </summary>
        public GameObject sceneObjects;
        /// <summary>
        /// Path of the XML file used by import and export. An empty string makes ImportMetadata log
        /// and return, and makes ExportSceneMetadata return without a log or event. Export
        /// overwrites whatever file is at this path.
        /// </summary>
        [HideInInspector]
        public string xmlFile = "";

        /// <summary>
        /// Finds a KinematicsManager with FindObjectOfType on first use and caches it. Unity's
        /// overloaded null check also treats a destroyed cached instance as null, so a later access
        /// searches again; when the scene has none, every access searches and returns null.
        /// </summary>
        private KinematicsManager KinematicsManager
        {
            get
            {
                if (kinematicsManager == null)
                {
                    kinematicsManager = FindObjectOfType<KinematicsManager>();
                }
                return kinematicsManager;
            }
        }
        private KinematicsManager kinematicsManager;

        /// <summary>
        /// List of all metadata types accepted in XML import, including user defined ones.
        /// </summary>
        private Dictionary<string, Metadata.MetadataInfo> MetadataInfos
        {
            // Builds a fresh dictionary on each access: the built-in table first, then every
            // non-null CustomMetadata in list order. A keyword already present is ignored, so a
            // custom component cannot retype a built-in keyword, and when two custom components
            // declare the same keyword the earlier one in the list wins.
            get
            {
                Dictionary<string, Metadata.MetadataInfo> metadatas = new Dictionary<string, Metadata.MetadataInfo>();
                foreach (KeyValuePair<string, Metadata.MetadataInfo> info in metadataInfos)
                {
                    metadatas.Add(info.Key, info.Value);
                }
                for (int i = 0; i < customMetadataInfos.Count; i++)
                {
                    if (customMetadataInfos[i] != null)
                    {
                        foreach (KeyValuePair<string, Metadata.MetadataInfo> info in customMetadataInfos[i].MetadataInfos)
                        {
                            // Skipping keys already present avoids the exception Dictionary.Add
                            // throws on a duplicate key.
                            if (!metadatas.ContainsKey(info.Key))
                            {
                                metadatas.Add(info.Key, info.Value);
                            }
                        }
                    }
                }
                return metadatas;
            }
        }
        /// <summary>
        /// Built-in keyword table. Each entry gives the value type that ParseAndStore uses to
        /// convert XML text and that WriteMetadataToXml uses to choose a layout. The first
        /// constructor argument is false only for StepMandatoryStepId, StepForbiddenStepId,
        /// StepInterestPoint and StepKeypoint, which the V2 reader and the exporter handle as
        /// repeated lists. The types here must match the unboxing casts in the Configure methods,
        /// since those cast the parsed values directly.
        /// </summary>
        private readonly Dictionary<string, Metadata.MetadataInfo> metadataInfos = new Dictionary<string, Metadata.MetadataInfo>
        {
            { BasicKeyword.InstanceName.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.InstanceFullName.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.PartType.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.PartUseWeight.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.PartMass.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            { BasicKeyword.PartCom.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Vector3) },
            { BasicKeyword.PartInertiaMoments.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Vector3) },
            { BasicKeyword.PartInertiaAxes.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Matrix3) },
            { BasicKeyword.PartInertiaMatrix.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Matrix3s) },
            { BasicKeyword.KinematicParent.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.JointAxisReferential.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.JointAxis.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Vector3) },
            { BasicKeyword.JointAxisCenter.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Vector3) },
            { BasicKeyword.JointUseMaxValue.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.JointMaxValue.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            { BasicKeyword.JointUseMinValue.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.JointMinValue.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            { BasicKeyword.JointUseDamping.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.JointDampingValue.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            { BasicKeyword.JointUseFriction.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.JointFrictionValue.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            { BasicKeyword.JointControllerMode.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.JointControllerDesiredPosition.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            { BasicKeyword.JointControllerProportionalGain.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            { BasicKeyword.JointControllerDesiredVelocity.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            { BasicKeyword.JointControllerDerivedGain.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            { BasicKeyword.MobileWeldAtStart.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.MobileUseDamping.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.MobileTranslationDamping.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            { BasicKeyword.MobileRotationDamping.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            { BasicKeyword.MappedType.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.MappedControllingJoint.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.MappedScale.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            { BasicKeyword.MappedOffset.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            { BasicKeyword.KeypointType.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.KeypointPosition.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Displacement) },
            { BasicKeyword.KeypointParent.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.KeypointMainAxis.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.KeypointDistanceTolerance.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            { BasicKeyword.KeypointAxis1Tolerance.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            { BasicKeyword.KeypointAxis1Symmetry.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.KeypointAxis2Tolerance.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            { BasicKeyword.KeypointAxis2Symmetry.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.KeypointWelding.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.KeypointAlignment.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.KeypointLinearSpeed.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            { BasicKeyword.KeypointAngularSpeed.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            { BasicKeyword.InterestPointPosition.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Displacement) },
            { BasicKeyword.InterestPointParent.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.StepScenarioId.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Int) },
            { BasicKeyword.StepId.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Int) },
            { BasicKeyword.StepMandatoryStepId.ToString(), new Metadata.MetadataInfo(false, Metadata.KeywordType.Int) },
            { BasicKeyword.StepForbiddenStepId.ToString(), new Metadata.MetadataInfo(false, Metadata.KeywordType.Int) },
            { BasicKeyword.StepType.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.StepInterestPoint.ToString(), new Metadata.MetadataInfo(false, Metadata.KeywordType.String) },
            { BasicKeyword.StepKeypoint.ToString(), new Metadata.MetadataInfo(false, Metadata.KeywordType.String) },
            { BasicKeyword.StepHeldParts.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.StepUnweldParts.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.StepRepeatable.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.StepMovetoTarget.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.StepTempo.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            { BasicKeyword.StepAction.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            { BasicKeyword.StepActionScenarioId.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Int) },
            { BasicKeyword.ScenarioId.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Int) },
            { BasicKeyword.ScenarioLoop.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            { BasicKeyword.ScenarioActivateAtStart.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) }
        };

        /// <summary>
        /// Basic metadata keywords understood by the manager.
        /// </summary>
        public enum BasicKeyword
        {
            /// <summary>
            /// Each member name doubles as a keyword string (through ToString) and as the V2 XML
            /// element name, and IsMetadataBasic matches names case-insensitively. Renaming a
            /// member therefore changes the file format as well as the lookup in metadataInfos.
            /// </summary>
            InstanceName,
            InstanceFullName,
            PartType,
            PartUseWeight,
            PartMass,
            PartCom,
            PartInertiaMoments,
            PartInertiaAxes,
            PartInertiaMatrix,
            KinematicParent,
            JointAxisReferential,
            JointAxis,
            JointAxisCenter,
            JointUseMaxValue,
            JointMaxValue,
            JointUseMinValue,
            JointMinValue,
            JointUseDamping,
            JointDampingValue,
            JointUseFriction,
            JointFrictionValue,
            JointControllerMode,
            JointControllerDesiredPosition,
            JointControllerProportionalGain,
            JointControllerDesiredVelocity,
            JointControllerDerivedGain,
            MobileWeldAtStart,
            MobileUseDamping,
            MobileTranslationDamping,
            MobileRotationDamping,
            MappedType,
            MappedControllingJoint,
            MappedScale,
            MappedOffset,
            KeypointType,
            KeypointPosition,
            KeypointParent,
            KeypointMainAxis,
            KeypointDistanceTolerance,
            KeypointAxis1Tolerance,
            KeypointAxis1Symmetry,
            KeypointAxis2Tolerance,
            KeypointAxis2Symmetry,
            KeypointWelding,
            KeypointAlignment,
            KeypointLinearSpeed,
            KeypointAngularSpeed,
            InterestPointPosition,
            InterestPointParent,
            StepScenarioId,
            StepId,
            /// <summary>
            /// Repeated keyword: one value per step this step depends on. ConfigureMetadataStep
            /// resolves each id within the step's own scenario.
            /// </summary>
            StepMandatoryStepId,
            /// <summary>
            /// Repeated like the mandatory ids, and written and read in the same way.
            /// </summary>
            StepForbiddenStepId,
            StepType,
            StepInterestPoint,
            StepKeypoint,
            StepHeldParts,
            StepUnweldParts,
            StepRepeatable,
            StepMovetoTarget,
            StepTempo,
            StepAction,
            StepActionScenarioId,
            /// <summary>
            /// Marks an object as a scenario. GenerateMetadata replaces the value read from the
            /// file with a scene id, and steps point at scenarios through StepScenarioId and
            /// StepActionScenarioId.
            /// </summary>
            ScenarioId,
            ScenarioLoop,
            ScenarioActivateAtStart
        }

        /// <summary>
        /// Values of KeypointType metadata, parsed case-insensitively. MoveTo selects a robot
        /// keypoint component and any other name a plain keypoint; GetKeypointMetadata writes only
        /// Placing or MoveTo.
        /// </summary>
        public enum KeypointType
        {
            Placing,
            MoveTo,
            Unknown
        }

        /// <summary>
        /// Values of StepType metadata. CreateMetadataStep maps each one to a component class, and
        /// Unknown gets the base step class; GetStepMetadata writes Unknown for a step that matches
        /// none of the known subclasses.
        /// </summary>
        public enum StepType
        {
            Placing,
            MoveTo,
            Tempo,
            Action,
            Conveyor,
            Unknown
        }

        /// <summary>
        /// Base for components that register extra keywords. An instance placed in
        /// customMetadataInfos adds its keywords to the type and uniqueness lookups, but a keyword
        /// also present in the built-in table keeps its built-in entry.
        /// </summary>
        public abstract class CustomMetadata : MonoBehaviour
        {
            /// <summary>
            /// Returns a list of all additional user defined metadata types (keyword + type).
            /// </summary>
            public abstract Dictionary<string, Metadata.MetadataInfo> MetadataInfos { get; }
        }

        /// <summary>
        /// List of user defined metadata types.
        /// </summary>
        public List<CustomMetadata> customMetadataInfos = new List<CustomMetadata>();


        /// <summary>
        /// Model entry for one part: its own keyword set plus one set per keypoint and per interest
        /// point, kept in list order. Extraction also uses an entry with an empty part set to hold
        /// keypoints that have no owning part, and GetAllSceneMetadata adds entries for objects
        /// that carry only user keywords.
        /// </summary>
        public class PartMetadata
        {
            public Metadata.MetadataSet part = new Metadata.MetadataSet();
            public List<Metadata.MetadataSet> keypoints = new List<Metadata.MetadataSet>();
            public List<Metadata.MetadataSet> intpoints = new List<Metadata.MetadataSet>();
        }
        /// <summary>
        /// Model entry for one scenario and its steps, in the order they were read or found.
        /// </summary>
        public class ScenarioMetadata
        {
            public Metadata.MetadataSet scenario = new Metadata.MetadataSet();
            public List<Metadata.MetadataSet> steps = new List<Metadata.MetadataSet>();
        }
        /// <summary>
        /// In-memory model passed between the parsers, GenerateMetadata, the two extractors and the
        /// exporter; ToString produces the V2 XML text.
        /// </summary>
        public class SceneMetadata
        {
            public List<PartMetadata> parts = new List<PartMetadata>();
            public List<ScenarioMetadata> scenarios = new List<ScenarioMetadata>();
            public void Clear()
            {
                parts.Clear();
                scenarios.Clear();
            }
            /// <summary>
            /// Summary used in log lines, for example "3 parts / 4 kps / 0 ips / 1 scenarios / 5
            /// steps". The total value count is computed but not shown.
            /// </summary>
            public string ToShortString()
            {
                GetMetadataCount(out int values, out int parts, out int keypoints, out int intpoints, out int scenarios, out int steps);
                return parts.ToString() + " parts / " + keypoints.ToString() + " kps / " + intpoints.ToString() + " ips / "
                        + scenarios.ToString() + " scenarios / " + steps.ToString() + " steps";
            }
            /// <summary>
            /// Counts the model in one pass. outValues adds the value counts of every set: parts,
            /// keypoints, interest points, scenarios and steps. outParts counts only part sets that
            /// have a PartType, so a holder of unparented keypoints or a user-only entry adds its
            /// values but no part. Example: one typed part with 5 values and two 3-value keypoints,
            /// plus one 4-value scenario with two 6-value steps, gives values 27, parts 1, kps 2,
            /// scenarios 1, steps 2.
            /// </summary>
            public void GetMetadataCount(out int outValues, out int outParts, out int outKp, out int outIp, out int outScenarios, out int outSteps)
            {
                outValues = 0;
                outParts = 0;
                outKp = 0;
                outIp = 0;
                outScenarios = 0;
                outSteps = 0;
                for (int i = 0; i < parts.Count; i++)
                {
                    outValues += parts[i].part.values.Count;
                    if (parts[i].part.HasMetadata(BasicKeyword.PartType.ToString()))
                    {
                        outParts++;
                    }
                    for (int j = 0; j < parts[i].keypoints.Count; j++)
                    {
                        outValues += parts[i].keypoints[j].values.Count;
                    }
                    outKp += parts[i].keypoints.Count;
                    for (int j = 0; j < parts[i].intpoints.Count; j++)
                    {
                        outValues += parts[i].intpoints[j].values.Count;
                    }
                    outIp += parts[i].intpoints.Count;
                }
                for (int i = 0; i < scenarios.Count; i++)
                {
                    outValues += scenarios[i].scenario.values.Count;
                    outScenarios++;
                    for (int j = 0; j < scenarios[i].steps.Count; j++)
                    {
                        outValues += scenarios[i].steps[j].values.Count;
                    }
                    outSteps += scenarios[i].steps.Count;
                }
            }
            /// <summary>
            /// Writes the V2 layout by hand: Root, Version, then Products and Processes, each outer
            /// wrapper emitted only when its list is non-empty. Because WriteMetadataToXml skips
            /// keywords a set lacks, the order of the calls alone fixes element order. Each
            /// grouping element (Physics, Kinematics and its sub-groups, Controller) is opened only
            /// when at least one of its keywords is present, so empty groups never appear. The V2
            /// reader finds elements by tag name at any depth, so these groupings do not affect V2
            /// import.
            /// </summary>
            public override string ToString()
            {
                string output = "";
                using (StringWriter sw = new StringWriter())
                {
                    sw.WriteLine("<?xml version='1.0'?>");
                    sw.WriteLine("<Root>");
                    // Version is 2, so a file written here is read back by ParseMetadataFileV2.
                    sw.WriteLine("  <Version>" + Version.ToString() + "</Version>");
                    if (parts.Count > 0)
                    {
                        // The count attribute is not read by either parser.
                        sw.WriteLine("  <Products count=\"" + parts.Count.ToString() + "\"> ");
                    }
                    for (int i = 0; i < parts.Count; i++)
                    {
                        // Ids are 1-based positions in this export and, like the count, are not
                        // read back.
                        sw.WriteLine("    <Product id=\"" + (i + 1).ToString() + "\">");
                        Metadata.MetadataSet part = parts[i].part;
                        // The product's own InstanceName, InstanceFullName and PartType are
                        // written before its nested interest points and keypoints. The V2 reader
                        // takes the first matching descendant of Product, so this order keeps a
                        // product's own values ahead of its features' elements with the same
                        // names.
                        WriteMetadataToXml("      ", sw, ref part, BasicKeyword.InstanceName.ToString());
                        WriteMetadataToXml("      ", sw, ref part, BasicKeyword.InstanceFullName.ToString());
                        WriteMetadataToXml("      ", sw, ref part, BasicKeyword.PartType.ToString());
                        // Same keywords as the six writes below, so the Physics wrapper opens only
                        // when at least one of them will write something.
                        bool physicsElement =
                        part.HasMetadata(BasicKeyword.PartUseWeight.ToString()) ||
                        part.HasMetadata(BasicKeyword.PartMass.ToString()) ||
                        part.HasMetadata(BasicKeyword.PartCom.ToString()) ||
                        part.HasMetadata(BasicKeyword.PartInertiaMoments.ToString()) ||
                        part.HasMetadata(BasicKeyword.PartInertiaAxes.ToString()) ||
                        part.HasMetadata(BasicKeyword.PartInertiaMatrix.ToString());
                        if (physicsElement)
                        {
                            sw.WriteLine("      <Physics>");
                        }
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.PartUseWeight.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.PartMass.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.PartCom.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.PartInertiaMoments.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.PartInertiaAxes.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.PartInertiaMatrix.ToString());
                        if (physicsElement)
                        {
                            sw.WriteLine("      </Physics>");
                        }
                        // Covers every keyword written inside Kinematics, including those of its
                        // four sub-groups, so the outer wrapper is present whenever any sub-group
                        // is.
                        bool kinematicsElement =
                        part.HasMetadata(BasicKeyword.KinematicParent.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointAxisReferential.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointAxis.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointAxisCenter.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointUseMinValue.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointMinValue.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointUseMaxValue.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointMaxValue.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointUseDamping.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointDampingValue.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointUseFriction.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointFrictionValue.ToString()) ||
                        part.HasMetadata(BasicKeyword.MappedType.ToString()) ||
                        part.HasMetadata(BasicKeyword.MappedControllingJoint.ToString()) ||
                        part.HasMetadata(BasicKeyword.MappedScale.ToString()) ||
                        part.HasMetadata(BasicKeyword.MappedOffset.ToString()) ||
                        part.HasMetadata(BasicKeyword.MobileUseDamping.ToString()) ||
                        part.HasMetadata(BasicKeyword.MobileTranslationDamping.ToString()) ||
                        part.HasMetadata(BasicKeyword.MobileRotationDamping.ToString()) ||
                        part.HasMetadata(BasicKeyword.MobileWeldAtStart.ToString());
                        if (kinematicsElement)
                        {
                            sw.WriteLine("      <Kinematics>");
                        }
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.KinematicParent.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointAxisReferential.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointAxis.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointAxisCenter.ToString());
                        bool jointLimits =
                        part.HasMetadata(BasicKeyword.JointUseMinValue.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointMinValue.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointUseMaxValue.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointMaxValue.ToString());
                        if (jointLimits)
                        {
                            sw.WriteLine("        <JointLimits>");
                        }
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointUseMinValue.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointMinValue.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointUseMaxValue.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointMaxValue.ToString());
                        if (jointLimits)
                        {
                            sw.WriteLine("        </JointLimits>");
                        }
                        bool jointDamping =
                        part.HasMetadata(BasicKeyword.JointUseDamping.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointDampingValue.ToString());
                        if (jointDamping)
                        {
                            sw.WriteLine("        <JointDamping>");
                        }
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointUseDamping.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointDampingValue.ToString());
                        if (jointDamping)
                        {
                            sw.WriteLine("        </JointDamping>");
                        }
                        bool jointFriction =
                        part.HasMetadata(BasicKeyword.JointUseFriction.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointFrictionValue.ToString());
                        if (jointFriction)
                        {
                            sw.WriteLine("        <JointFriction>");
                        }
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointUseFriction.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointFrictionValue.ToString());
                        if (jointFriction)
                        {
                            sw.WriteLine("        </JointFriction>");
                        }
                        bool mappedJoint =
                        part.HasMetadata(BasicKeyword.MappedType.ToString()) ||
                        part.HasMetadata(BasicKeyword.MappedControllingJoint.ToString()) ||
                        part.HasMetadata(BasicKeyword.MappedScale.ToString()) ||
                        part.HasMetadata(BasicKeyword.MappedOffset.ToString());
                        if (mappedJoint)
                        {
                            sw.WriteLine("        <MappedJoint>");
                        }
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MappedType.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MappedControllingJoint.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MappedScale.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MappedOffset.ToString());
                        if (mappedJoint)
                        {
                            sw.WriteLine("        </MappedJoint>");
                        }
                        bool mobileJoint =
                        part.HasMetadata(BasicKeyword.MobileUseDamping.ToString()) ||
                        part.HasMetadata(BasicKeyword.MobileTranslationDamping.ToString()) ||
                        part.HasMetadata(BasicKeyword.MobileRotationDamping.ToString()) ||
                        part.HasMetadata(BasicKeyword.MobileWeldAtStart.ToString());
                        if (mobileJoint)
                        {
                            sw.WriteLine("        <MobileJoint>");
                        }
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MobileUseDamping.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MobileTranslationDamping.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MobileRotationDamping.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MobileWeldAtStart.ToString());
                        if (mobileJoint)
                        {
                            sw.WriteLine("        </MobileJoint>");
                        }
                        if (kinematicsElement)
                        {
                            sw.WriteLine("      </Kinematics>");
                        }
                        // Controller keywords sit beside Kinematics rather than inside it; the V1
                        // reader also looks for Controller under Product and not under Kinematics.
                        bool controllerElement =
                        part.HasMetadata(BasicKeyword.JointControllerMode.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointControllerDesiredPosition.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointControllerProportionalGain.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointControllerDesiredVelocity.ToString()) ||
                        part.HasMetadata(BasicKeyword.JointControllerDerivedGain.ToString());
                        if (controllerElement)
                        {
                            sw.WriteLine("      <Controller>");
                        }
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointControllerMode.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointControllerDesiredPosition.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointControllerProportionalGain.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointControllerDesiredVelocity.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointControllerDerivedGain.ToString());
                        if (controllerElement)
                        {
                            sw.WriteLine("      </Controller>");
                        }
                        // Interest points are written before keypoints, and each feature set gets
                        // its user keywords just before its closing tag.
                        if (parts[i].intpoints.Count > 0)
                        {
                            sw.WriteLine("      <InterestPoints count=\"" + parts[i].intpoints.Count.ToString() + "\">");
                        }
                        for (int j = 0; j < parts[i].intpoints.Count; j++)
                        {
                            sw.WriteLine("        <InterestPoint id=\"" + (j + 1).ToString() + "\">");
                            Metadata.MetadataSet intpoint = parts[i].intpoints[j];
                            WriteMetadataToXml("          ", sw, ref intpoint, BasicKeyword.InstanceName.ToString());
                            WriteMetadataToXml("          ", sw, ref intpoint, BasicKeyword.InstanceFullName.ToString());
                            WriteMetadataToXml("          ", sw, ref intpoint, BasicKeyword.InterestPointPosition.ToString());
                            WriteMetadataToXml("          ", sw, ref intpoint, BasicKeyword.InterestPointParent.ToString());
                            // User keywords of the interest point go last, as direct children of
                            // its element, which is where ParseUnbasicAndStore looks for them.
                            WriteUnbasicMetadataToXml("          ", sw, ref intpoint);
                            sw.WriteLine("        </InterestPoint>");
                        }
                        if (parts[i].intpoints.Count > 0)
                        {
                            sw.WriteLine("      </InterestPoints>");
                        }
                        if (parts[i].keypoints.Count > 0)
                        {
                            sw.WriteLine("      <Keypoints count=\"" + parts[i].keypoints.Count.ToString() + "\">");
                        }
                        for (int j = 0; j < parts[i].keypoints.Count; j++)
                        {
                            sw.WriteLine("        <Keypoint id=\"" + (j + 1).ToString() + "\">");
                            Metadata.MetadataSet keypoint = parts[i].keypoints[j];
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.InstanceName.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.InstanceFullName.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointType.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointPosition.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointParent.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointMainAxis.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointDistanceTolerance.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointAxis1Tolerance.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointAxis1Symmetry.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointAxis2Tolerance.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointAxis2Symmetry.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointAlignment.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointWelding.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointLinearSpeed.ToString());
                            WriteMetadataToXml("          ", sw, ref keypoint, BasicKeyword.KeypointAngularSpeed.ToString());
                            WriteUnbasicMetadataToXml("          ", sw, ref keypoint);
                            sw.WriteLine("        </Keypoint>");
                        }
                        if (parts[i].keypoints.Count > 0)
                        {
                            sw.WriteLine("      </Keypoints>");
                        }
                        // The product's user keywords are written after its nested features, as
                        // direct children of Product, so the reader finds them among Product's
                        // child nodes.
                        WriteUnbasicMetadataToXml("      ", sw, ref part);
                        sw.WriteLine("    </Product>");
                    }
                    if (parts.Count > 0)
                    {
                        sw.WriteLine("  </Products>");
                    }
                    if (scenarios.Count > 0)
                    {
                        sw.WriteLine("  <Processes count=\"" + scenarios.Count.ToString() + "\"> ");
                    }
                    for (int i = 0; i < scenarios.Count; i++)
                    {
                        // Processes get no id attribute; a scenario is identified by its
                        // ScenarioId element.
                        sw.WriteLine("    <Process>");
                        Metadata.MetadataSet scenario = scenarios[i].scenario;
                        WriteMetadataToXml("      ", sw, ref scenario, BasicKeyword.InstanceName.ToString());
                        WriteMetadataToXml("      ", sw, ref scenario, BasicKeyword.InstanceFullName.ToString());
                        WriteMetadataToXml("      ", sw, ref scenario, BasicKeyword.ScenarioId.ToString());
                        WriteMetadataToXml("      ", sw, ref scenario, BasicKeyword.ScenarioLoop.ToString());
                        WriteMetadataToXml("      ", sw, ref scenario, BasicKeyword.ScenarioActivateAtStart.ToString());
                        // Steps is written even for a scenario with no steps, giving an empty
                        // element with count 0.
                        sw.WriteLine("      <Steps count=\"" + scenarios[i].steps.Count.ToString() + "\">");
                        for (int j = 0; j < scenarios[i].steps.Count; j++)
                        {
                            Metadata.MetadataSet step = scenarios[i].steps[j];
                            sw.WriteLine("        <Step>");
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.InstanceName.ToString());
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.InstanceFullName.ToString());
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepType.ToString());
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepId.ToString());
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepScenarioId.ToString());
                            // The list is fetched only to decide whether to open the wrapper;
                            // WriteMetadataListToXml fetches it again and writes one
                            // StepMandatoryStepId element per value.
                            List<object> mands = step.GetMetadataList(BasicKeyword.StepMandatoryStepId.ToString());
                            if (mands.Count > 0)
                            {
                                sw.WriteLine("          <MandatoryStepsIds>");
                            }
                            WriteMetadataListToXml("            ", sw, ref step, BasicKeyword.StepMandatoryStepId.ToString());
                            if (mands.Count > 0)
                            {
                                sw.WriteLine("          </MandatoryStepsIds>");
                            }
                            List<object> forbs = step.GetMetadataList(BasicKeyword.StepForbiddenStepId.ToString());
                            if (forbs.Count > 0)
                            {
                                sw.WriteLine("          <ForbiddenStepsIds>");
                            }
                            WriteMetadataListToXml("            ", sw, ref step, BasicKeyword.StepForbiddenStepId.ToString());
                            if (forbs.Count > 0)
                            {
                                sw.WriteLine("          </ForbiddenStepsIds>");
                            }
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepHeldParts.ToString());
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepUnweldParts.ToString());
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepRepeatable.ToString());
                            // Items are written as StepInterestPoint and StepKeypoint elements
                            // inside the wrappers, and the V2 reader collects them by those tag
                            // names.
                            List<object> ips = step.GetMetadataList(BasicKeyword.StepInterestPoint.ToString());
                            if (ips.Count > 0)
                            {
                                sw.WriteLine("          <InterestPoints>");
                            }
                            WriteMetadataListToXml("            ", sw, ref step, BasicKeyword.StepInterestPoint.ToString());
                            if (ips.Count > 0)
                            {
                                sw.WriteLine("          </InterestPoints>");
                            }
                            List<object> kps = step.GetMetadataList(BasicKeyword.StepKeypoint.ToString());
                            if (kps.Count > 0)
                            {
                                sw.WriteLine("          <Keypoints>");
                            }
                            WriteMetadataListToXml("            ", sw, ref step, BasicKeyword.StepKeypoint.ToString());
                            if (kps.Count > 0)
                            {
                                sw.WriteLine("          </Keypoints>");
                            }
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepMovetoTarget.ToString());
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepTempo.ToString());
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepAction.ToString());
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepActionScenarioId.ToString());
                            WriteUnbasicMetadataToXml("          ", sw, ref step);
                            sw.WriteLine("        </Step>");
                        }
                        sw.WriteLine("      </Steps>");
                        // Scenario user keywords follow Steps, as direct children of Process.
                        WriteUnbasicMetadataToXml("      ", sw, ref scenario);
                        sw.WriteLine("    </Process>");
                    }
                    if (scenarios.Count > 0)
                    {
                        sw.WriteLine("  </Processes>");
                    }
                    sw.WriteLine("</Root>");
                    output = sw.ToString();
                }
                return output;
            }
        }

        /// <summary>
        /// Event called when import ended.
        /// </summary>
        public event ImportEndedHandler ImportEnded;
        /// <summary>
        /// Event called when export ended.
        /// </summary>
        public event ExportEndedHandler ExportEnded;
        /// <summary>
        /// Event called when metadata application ended.
        /// </summary>
        public event ApplyEndedHandler ApplyEnded;
        /// <summary>
        /// Event called when metadata extraction ended.
        /// </summary>
        public event ExtractEndedHandler ExtractEnded;

        /// <summary>
        /// Parameterless handlers. Each event is raised only after its operation has done its work
        /// and logged, and is not raised when the operation returns early, for example on a missing
        /// file or a null root.
        /// </summary>
        public delegate void ImportEndedHandler();
        public delegate void ExportEndedHandler();
        public delegate void ApplyEndedHandler();
        public delegate void ExtractEndedHandler();



        /// <summary>
        /// Only warns when sceneObjects is unset; the manager still starts, but every method that
        /// walks sceneObjects or parents new objects to it needs it set.
        /// </summary>
        private void Awake()
        {
            if (sceneObjects == null)
            {
                Debug.LogWarning("Scene Objects in Metadata Manager is not specified.", this);
            }
        }

        #region MetadataControl

        /// <summary>
        /// Static access point for the static keyword helpers. A MetadataManager found with
        /// FindObjectOfType is cached, and its keyword table, custom list included, is the one
        /// GetMetadataType and IsMetadataUnique consult. A destroyed cached manager compares equal
        /// to null in Unity, which triggers a new search.
        /// </summary>
        private static MetadataManager Manager
        {
            get
            {
                if (manager == null)
                {
                    manager = FindObjectOfType<MetadataManager>();
                }
                return manager;
            }
        }
        private static MetadataManager manager;



        /// <summary>
        /// A keyword missing from the table, such as an unregistered user keyword, is treated as
        /// String, so its XML text is stored as it is.
        /// </summary>
        public static Metadata.KeywordType GetMetadataType(string keyword)
        {
            if (Manager.MetadataInfos.ContainsKey(keyword))
            {
                return Manager.MetadataInfos[keyword].type;
            }
            return Metadata.KeywordType.String;
        }

        /// <summary>
        /// Indicates whether a metadata type is unique or multiple.
        /// </summary>
        public static bool IsMetadataUnique(string keyword)
        {
            // Unknown keywords count as unique, so WriteUnbasicMetadataToXml writes them one value
            // at a time; only a registered entry can make a keyword a list.
            return !Manager.MetadataInfos.ContainsKey(keyword) || Manager.MetadataInfos[keyword].isUnique;
        }

        /// <summary>
        /// Indicates if a keyword is a basic metadata type.
        /// </summary>
        public static bool IsMetadataBasic(string keyword, out BasicKeyword output)
        {
            // Enum.TryParse ignores case here, so "partmass" counts as basic, and a numeric string
            // such as "5" also parses. output carries the matched member into the switch
            // statements of the Configure methods.
            return Enum.TryParse(keyword, true, out output);
        }

        /// <summary>
        /// Sets the name of a GameObject.
        /// </summary>
        /// <param name="target">The modified object.</param>
        /// <param name="newName">The desired name. If it's already taken, will append a unicity separator and a number (ex: "name~1") to it.</param>
        public static void SetName(Transform target, string newName)
        {
            // Collects sibling names, excluding the target itself, so re-applying its current name
            // is not counted as a clash. The target must have a parent, since the loop walks
            // target.parent.
            List<string> names = new List<string>();
            foreach (Transform other in target.parent)
            {
                if (target != other)
                {
                    names.Add(other.name);
                }
            }
            string name = newName.Split(namesUnicitySeparator)[0]; //tout ce qui est avant un eventuel namesUnicitySeparator dans le nom de base
            string modif = name; //le nom retourné
            int count = 0; //le nombre de fois où on a trouvé un doublon; correspond à l'indice de l'objet concerné (si >1)
            // Example: with siblings "Bolt" and "Bolt~1", SetName(t, "Bolt~7") strips the name to
            // "Bolt", finds "Bolt" and then "Bolt~1" taken, and names the target "Bolt~2".
            while (names.Contains(modif)) //tant que le nom existe déjà dans la liste
            {
                count++;
                modif = name + namesUnicitySeparator + count; //on essaie le nom de base + le séparateur + le numéro de l'objet dans la liste de ses doublons
            }
            target.name = modif;
        }
        /// <summary>
        /// Checks unicity of children names.
        /// </summary>
        /// <remarks>This is useful for parts created at import time.</remarks>
        public static void CheckObjectsNames(Transform target)
        {
            // Renames duplicates among this object's children before recursing into each child, so
            // names are made unique only among siblings; identical names under different parents
            // are left alone.
            CheckChildrenNames(target);
            foreach (Transform child in target)
            {
                CheckObjectsNames(child);
            }
        }
        /// <summary>
        /// Checks unicity of the names of an object's children only.
        /// </summary>
        private static void CheckChildrenNames(Transform target)
        {
            // Groups children by name in hierarchy order; in each group the first child keeps its
            // name and the others get ~1, ~2 and so on. Example: three children named "Nut" become
            // "Nut", "Nut~1" and "Nut~2".
            Dictionary<string, List<Transform>> names = new Dictionary<string, List<Transform>>();
            foreach (Transform child in target)
            {
                if (names.ContainsKey(child.name))
                {
                    names[child.name].Add(child);
                }
                else
                {
                    names.Add(child.name, new List<Transform>() { child });
                }
            }
            foreach (KeyValuePair<string, List<Transform>> list in names)
            {
                for (int i = 1; i < list.Value.Count; i++)
                {
                    list.Value[i].name = list.Key + namesUnicitySeparator + i;
                }
            }
        }
        /// <summary>
        /// Separator used to signal duplicate names.
        /// </summary>
        private static readonly char namesUnicitySeparator = '~';



        #endregion


        #region ImportExportMetadata



        /// <summary>
        /// Parses the metadata file and imports the metadata into the scene.
        /// </summary>
        public void ImportMetadata(bool importProduct = true, bool importProcess = true)
        {
            // The file is checked here and again inside ParseMetadataFile; only this check
            // suppresses the success log and the ImportEnded event.
            if (xmlFile.Length == 0 || !File.Exists(xmlFile))
            {
                Debug.Log("Metadata XML file not found");
                return;
            }
            // Parsing only builds the model and GenerateMetadata attaches it as Metadata
            // components; no physics or assembly components exist until ApplyMetadata runs.
            SceneMetadata importedMetadata = ParseMetadataFile(importProduct, importProcess);
            GenerateMetadata(importedMetadata);
            Debug.Log("Metadata import successful (" + importedMetadata.ToShortString() + ")");
            ImportEnded?.Invoke();
        }
        /// <summary>
        /// Applies imported metadata to the scene objects.
        /// </summary>
        public void ApplyAllMetadata()
        {
            ApplyMetadata(sceneObjects);
        }
        /// <summary>
        /// Applies imported metadata to the scene subtree rooted at metadataRoot.
        /// </summary>
        public void ApplyMetadata(GameObject metadataRoot)
        {
            // Every behaviour in the subtree is created before any is configured, because
            // configuring a step looks up the scenario, dependency, keypoint and interest-point
            // components on other objects, and those must already exist.
            CreateMetadataBehaviours(metadataRoot);
            ConfigureMetadataBehaviours(metadataRoot);
            KinematicsManager.CheckObjects();
            // This extraction only feeds the log line: it counts what the newly configured
            // components now express, not what was imported.
            SceneMetadata importedMetadata = ExtractBasicSceneMetadata(metadataRoot);
            Debug.Log("Metadata interpretation successful (" + importedMetadata.ToShortString() + ")");
            ApplyEnded?.Invoke();
        }
        /// <summary>
        /// Extracts metadata from the objects in the scene.
        /// </summary>
        public void ExtractAllMetadataFromScene()
        {
            ExtractMetadataFromScene(sceneObjects);
        }
        /// <summary>
        /// Extracts metadata from the scene subtree rooted at metadataRoot.
        /// </summary>
        public void ExtractMetadataFromScene(GameObject metadataRoot)
        {
            if (metadataRoot == null)
            {
                return;
            }
            // Reads the behaviour components back into a model and writes it as Metadata
            // components, so a later export reflects edits made in the scene. Scenario ids pass
            // through GenerateMetadata's remapping on the way.
            SceneMetadata importedMetadata = ExtractBasicSceneMetadata(metadataRoot);
            GenerateMetadata(importedMetadata);
            Debug.Log("Metadata extraction successful (" + importedMetadata.ToShortString() + ")");
            ExtractEnded?.Invoke();
        }
        /// <summary>
        /// Exports the metadata present in the scene to the selected XML file.
        /// </summary>
        public void ExportAllSceneMetadata()
        {
            ExportSceneMetadata(sceneObjects);
        }
        /// <summary>
        /// Exports the metadata present under root to the selected XML file.
        /// </summary>
        public void ExportSceneMetadata(GameObject metadataRoot)
        {
            // Export reads Metadata components only, through GetAllSceneMetadata, so scene edits
            // not yet extracted are not in the file. An empty path or a null root returns without
            // a log or the ExportEnded event.
            if (xmlFile.Length == 0)
            {
                return;
            }
            if (metadataRoot == null)
            {
                return;
            }
            SceneMetadata importedMetadata = GetAllSceneMetadata(metadataRoot);
            // StreamWriter on a path creates the file or overwrites an existing one.
            using (StreamWriter sw = new StreamWriter(xmlFile))
            {
                sw.Write(importedMetadata.ToString());
            }
            Debug.Log("Metadata export successful (" + importedMetadata.ToShortString() + ")");
            ExportEnded?.Invoke();
        }
        /// <summary>
        /// Obtient le nombre de métadonnées importées.
        /// </summary>
        public void GetAllMetadataCount(out int values, out int parts, out int kp, out int ip, out int scenarios, out int steps)
        {
            // Counts what is stored in Metadata components, whereas GetAllSceneMetadataCount
            // counts what the behaviour components would extract.
            GetMetadataCount(sceneObjects, out values, out parts, out kp, out ip, out scenarios, out steps);
        }
        /// <summary>
        /// Obtient le nombre de métadonnées importées dans un sous-arbre de la scène.
        /// </summary>
        public void GetMetadataCount(GameObject metadataRoot, out int values, out int parts, out int kp, out int ip, out int scenarios, out int steps)
        {
            // Building the full model also writes InstanceName and InstanceFullName onto user-only
            // Metadata components, as GetAllSceneMetadata does, so counting changes those
            // components.
            GetAllSceneMetadata(metadataRoot).GetMetadataCount(out values, out parts, out kp, out ip, out scenarios, out steps);
        }
        /// <summary>
        /// Supprime toutes les métadonnées existantes sur la simulation en cours.
        /// </summary>
        public void ClearAllMetadata()
        {
            ClearMetadata(sceneObjects);
        }
        /// <summary>
        /// Supprime toutes les métadonnées existantes sur un sous-arbre de la simulation.
        /// </summary>
        public void ClearMetadata(GameObject metadataRoot)
        {
            // Objects that held a scenario or step id are remembered before their Metadata is
            // destroyed, so the ones left empty can be removed afterwards.
            Metadata[] metadatas = metadataRoot.GetComponentsInChildren<Metadata>();
            List<GameObject> steps = new List<GameObject>();
            for (int i = 0; i < metadatas.Length; i++)
            {
                if (metadatas[i] != null)
                {
                    if (metadatas[i].data.HasMetadata(BasicKeyword.ScenarioId.ToString()) || metadatas[i].data.HasMetadata(BasicKeyword.StepId.ToString()))
                    {
                        steps.Add(metadatas[i].gameObject);
                    }
                    // DestroyImmediate removes the component at once, and Unity's null checks see
                    // a destroyed object as null, which the check in the next loop relies on.
                    DestroyImmediate(metadatas[i]);
                }
            }
            // Two passes, because GetComponentsInChildren lists a parent before its children. In
            // the first pass a scenario object still has its step children when it is checked;
            // once those children are destroyed, the second pass finds it empty. An object counts
            // as empty when Transform is its only component and it has no children.
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < steps.Count; j++)
                {
                    if (steps[j] != null)
                    {
                        if (steps[j].GetComponents<Component>().Length <= 1 && steps[j].transform.childCount == 0)
                        {
                            DestroyImmediate(steps[j]);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Obtient le nombre de métadonnées actuellement lisibles / exportables.
        /// </summary>
        public void GetAllSceneMetadataCount(out int values, out int parts, out int kp, out int ip, out int scenarios, out int steps)
        {
            // Counts by extracting from behaviour components, without reading or changing any
            // Metadata component.
            GetSceneMetadataCount(sceneObjects, out values, out parts, out kp, out ip, out scenarios, out steps);
        }
        /// <summary>
        /// Obtient le nombre de métadonnées actuellement lisibles / exportables dans un sous-arbre de la scène.
        /// </summary>
        public void GetSceneMetadataCount(GameObject metadataRoot, out int values, out int parts, out int kp, out int ip, out int scenarios, out int steps)
        {
            ExtractBasicSceneMetadata(metadataRoot).GetMetadataCount(out values, out parts, out kp, out ip, out scenarios, out steps);
        }

        /// <summary>
        /// Supprime les produits de la simulation.
        /// </summary>
        public void ClearAllProducts()
        {
            ClearProducts(sceneObjects);
        }
        /// <summary>
        /// Supprime les produits d'un sous-arbre de la simulation.
        /// </summary>
        public void ClearProducts(GameObject metadataRoot)
        {
            // Interest-point components that sit on a part object are kept; only standalone
            // interest points are removed.
            RalmeTor.Assembly.XdeAsbInterestPoint[] ips = metadataRoot.GetComponentsInChildren<RalmeTor.Assembly.XdeAsbInterestPoint>();
            for (int i = 0; i < ips.Length; i++)
            {
                if (ips[i].GetComponent<RalmeTor.Assembly.XdeAsbPart>() == null)
                {
                    DestroyImmediate(ips[i]);
                }
            }
            // The rigid-body array is taken before the loop, so the loop visits the bodies present
            // at that moment, each passed to DephysicalizeTarget.
            Core.XdeRigidBody[] rbs = metadataRoot.GetComponentsInChildren<Core.XdeRigidBody>();
            for (int i = 0; i < rbs.Length; i++)
            {
                KinematicsManager.DephysicalizeTarget(rbs[i].transform, false);
            }
            RalmeTor.Assembly.XdeAsbKeypoint[] keypoints = metadataRoot.GetComponentsInChildren<RalmeTor.Assembly.XdeAsbKeypoint>();
            for (int i = 0; i < keypoints.Length; i++)
            {
                DestroyImmediate(keypoints[i]);
            }
            KinematicsManager.CheckObjects();
        }
        /// <summary>
        /// Supprime la connaissance du process.
        /// </summary>
        public void ClearAllProcesses()
        {
            ClearProcesses(sceneObjects);
        }
        /// <summary>
        /// Supprime la connaissance du process pour un sous-arbre de la simulation.
        /// </summary>
        public void ClearProcesses(GameObject metadataRoot)
        {
            // Scenario components are skipped in this loop and removed in the second one through
            // ScenarioManager; every other step has either its whole object destroyed or only its
            // component removed.
            RalmeTor.Assembly.XdeAsbStep[] steps = metadataRoot.GetComponentsInChildren<RalmeTor.Assembly.XdeAsbStep>();
            for (int i = 0; i < steps.Length; i++)
            {
                if (steps[i] as RalmeTor.Assembly.XdeAsbScenario == null)
                {
                    if (steps[i].GetComponents<Component>().Length <= 1 && steps[i].transform.childCount == 0)
                    {
                        DestroyImmediate(steps[i].gameObject);
                    }
                    else
                    {
                        DestroyImmediate(steps[i]);
                    }
                }
            }
            RalmeTor.Assembly.XdeAsbScenario[] scenarios = metadataRoot.GetComponentsInChildren<RalmeTor.Assembly.XdeAsbScenario>();
            for (int i = 0; i < scenarios.Length; i++)
            {
                ScenarioManager.RemoveAssemblyScenario(scenarios[i]);
            }
            KinematicsManager.CheckObjects();
        }



        #endregion

        #region MetadataTools

        /// <summary>
        /// Assigne des métadonnées à un objet de la scène.
        /// </summary>
        public static void AddMetadata(GameObject target, Metadata.MetadataSet metadataSet)
        {
            // Adds a Metadata component on first use, then hands the whole set to
            // MetadataSet.AddMetadata. target must be non-null: the null-conditional only guards
            // the lookup, and AddComponent is then called on target itself.
            Metadata metadata = target?.GetComponent<Metadata>();
            if (metadata == null)
            {
                metadata = target.AddComponent<Metadata>();
            }
            metadata.data.AddMetadata(metadataSet);
        }
        /// <summary>
        /// Assigne une métadonnée string à un objet de la scène.
        /// </summary>
        public static void AddMetadata(GameObject target, string input, string keyword)
        {
            // Same as the overload above for a single keyword; note the argument order, value
            // first and keyword second, as in MetadataSet.AddMetadata.
            Metadata metadata = target?.GetComponent<Metadata>();
            if (metadata == null)
            {
                metadata = target.AddComponent<Metadata>();
            }
            metadata.data.AddMetadata(input, keyword);
        }
        /// <summary>
        /// Détermine si un objet a la métadonnée spécifiée sur lui.
        /// </summary>
        public static bool HasMetadata(GameObject target, string keyword)
        {
            // A null target, or one without a Metadata component, simply has no metadata.
            Metadata metadata = target?.GetComponent<Metadata>();
            if (metadata == null)
            {
                return false;
            }
            return metadata.data.HasMetadata(keyword);
        }
        /// <summary>
        /// Accède aux métadonnées spécifiées d'un objet.
        /// </summary>
        public static object GetMetadata(GameObject target, string keyword)
        {
            // Returns null when target is null or has no Metadata component; callers that cast the
            // result to a value type need the keyword to be present, since unboxing null throws.
            Metadata metadata = target?.GetComponent<Metadata>();
            if (metadata == null)
            {
                return null;
            }
            return metadata.data.GetMetadata(keyword);
        }
        /// <summary>
        /// Accède aux métadonnées d'un objet.
        /// </summary>
        public static Metadata.MetadataSet GetMetadata(GameObject target)
        {
            // Returns a new empty set when there is no Metadata component, so callers can read it
            // without a null check; adding values to that empty set attaches nothing to the
            // object.
            Metadata metadata = target?.GetComponent<Metadata>();
            if (metadata == null)
            {
                return new Metadata.MetadataSet();
            }
            return metadata.data;
        }
        /// <summary>
        /// Accède aux métadonnées utilisateur d'un objet.
        /// </summary>
        public static Metadata.MetadataSet GetUnbasicMetadata(GameObject target)
        {
            // Same empty-set fallback; otherwise the user keywords are selected by
            // MetadataSet.GetUnbasicMetadata, the same call the exporter uses.
            Metadata metadata = target?.GetComponent<Metadata>();
            if (metadata == null)
            {
                return new Metadata.MetadataSet();
            }
            return metadata.data.GetUnbasicMetadata();
        }
        /// <summary>
        /// Obtient une liste de tous les objets qui sont sous un objet et portent une métadonnée.
        /// </summary>
        public static List<GameObject> GetObjectsWithMetadata(GameObject root, string keyword)
        {
            // Includes root itself and, by GetComponentsInChildren's default, only active objects;
            // results come in the order GetComponentsInChildren returns them, which decides the
            // order of parts, scenarios and steps in GetAllSceneMetadata.
            List<GameObject> objects = new List<GameObject>();
            foreach (Metadata metadata in root.GetComponentsInChildren<Metadata>())
            {
                if (metadata.data.HasMetadata(keyword))
                {
                    objects.Add(metadata.gameObject);
                }
            }
            return objects;
        }
        /// <summary>
        /// Obtient une liste de tous les objets qui sont au dessus d'un objet et portent une métadonnée.
        /// </summary>
        public static List<GameObject> GetParentObjectsWithMetadata(GameObject root, string keyword)
        {
            // Looks from root upward through its parents, root included; GetAllSceneMetadata takes
            // the first match as a keypoint's owning part.
            List<GameObject> objects = new List<GameObject>();
            foreach (Metadata metadata in root.GetComponentsInParent<Metadata>())
            {
                if (metadata.data.HasMetadata(keyword))
                {
                    objects.Add(metadata.gameObject);
                }
            }
            return objects;
        }

        /// <summary>
        /// Supprime les métadonnées spécifiées de l'objet.
        /// </summary>
        public static void ClearTargetMetadata(GameObject target)
        {
            // Removes the whole Metadata component and every keyword with it.
            Metadata metadata = target?.GetComponent<Metadata>();
            if (metadata != null)
            {
                DestroyImmediate(metadata);
            }
        }
        /// <summary>
        /// Supprime une métadonnée sur l'objet.
        /// </summary>
        public static void ClearTargetMetadata(GameObject target, int valueId)
        {
            // Removes one entry by the id MetadataSet.RemoveMetadata expects; nothing happens when
            // the object has no Metadata component.
            Metadata metadata = target?.GetComponent<Metadata>();
            if (metadata != null)
            {
                metadata.data.RemoveMetadata(valueId);
            }
        }
        /// <summary>
        /// Modifie la métadonnée spécifiée associée au mot-clé désigné sur l'objet.
        /// </summary>
        public static void SetTargetMetadataValue(GameObject target, string keyword, string value)
        {
            // value is given as text, and conversion to the keyword's type is left to
            // MetadataSet.SetMetadataValue. An object without Metadata is left unchanged and is
            // not given a new component.
            Metadata metadata = target?.GetComponent<Metadata>();
            if (metadata != null)
            {
                metadata.data.SetMetadataValue(keyword, value);
            }
        }


        #endregion

        #region ParseXmlFile

        /// <summary>
        /// Format version written into each export and compared on import: 1 selects the V1 reader,
        /// 2 or higher the V2 reader.
        /// </summary>
        private static readonly float Version = 2;

        /// <summary>
        /// Invariant format, so numbers are written and read with '.' as the decimal separator
        /// whatever the machine culture.
        /// </summary>
        private static readonly NumberFormatInfo numberFormat = CultureInfo.InvariantCulture.NumberFormat;



        private SceneMetadata ParseMetadataFile(bool importProduct, bool importProcess)
        {
            // An empty model is returned when the file is missing, so callers can still call
            // ToShortString on the result.
            SceneMetadata importedMetadata = new SceneMetadata();
            if (xmlFile.Length == 0 || !File.Exists(xmlFile))
            {
                Debug.Log("Metadata XML file not found");
                return importedMetadata;
            }

            XmlDocument xmlDoc = new XmlDocument();
            // With XmlResolver set to null, Load fetches no external DTDs or entities while
            // reading the file.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(xmlFile);
            XmlNode root = xmlDoc.DocumentElement;
            // A Version element must exist somewhere in the document; the first one found decides
            // the reader.
            float version = float.Parse((root as XmlElement).GetElementsByTagName("Version")[0].InnerText);

            // Exactly 1 selects the V1 layout and 2 or higher the V2 layout; a value such as 1.5
            // or 0 matches neither, and the returned model stays empty.
            if (version == 1)
            {
                ParseMetadataFileV1(root, importProduct, importProcess, ref importedMetadata);
            }
            else if (version >= 2)
            {
                ParseMetadataFileV2(root, importProduct, importProcess, ref importedMetadata);
            }

            return importedMetadata;
        }
        /// <summary>
        /// V2 names each element after its keyword and looks it up with GetElementsByTagName, which
        /// searches all descendants, so wrappers such as Physics or Kinematics are transparent.
        /// Each lookup takes the first match in document order, which for a Product is its own
        /// element as long as that precedes the nested features, as ToString writes them.
        /// </summary>
        private void ParseMetadataFileV2(XmlNode root, bool importProduct, bool importProcess, ref SceneMetadata importedMetadata)
        {
            if (importProduct)
            {
                // Every Product element anywhere under the root is read; products and processes
                // are imported independently according to the two flags.
                XmlNodeList products = (root as XmlElement).GetElementsByTagName("Product");
                for (int i = 0; i < products.Count; i++)
                {
                    PartMetadata part = new PartMetadata();
                    Metadata.MetadataSet partData = new Metadata.MetadataSet();
                    {
                        XmlNode partNode = products[i];
                        // Each call reads the first element with the keyword's name anywhere below
                        // the Product and stores nothing when that element is absent or parses as
                        // empty.
                        ParseAndStore(partNode, ref partData, BasicKeyword.InstanceName.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.InstanceFullName.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.PartType.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.PartUseWeight.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.PartMass.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.PartCom.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.PartInertiaMoments.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.PartInertiaAxes.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.PartInertiaMatrix.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.KinematicParent.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointAxisReferential.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointAxis.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointAxisCenter.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointUseMaxValue.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointMaxValue.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointUseMinValue.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointMinValue.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointUseDamping.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointDampingValue.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointUseFriction.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointFrictionValue.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.MobileWeldAtStart.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.MobileUseDamping.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.MobileTranslationDamping.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.MobileRotationDamping.ToString());
                        // Mapped-joint and controller keywords are read from the same Product node
                        // even though ToString nests them in different wrappers, since V2 lookups
                        // ignore wrappers.
                        ParseAndStore(partNode, ref partData, BasicKeyword.MappedControllingJoint.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.MappedType.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.MappedScale.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.MappedOffset.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointControllerMode.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointControllerDesiredPosition.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointControllerProportionalGain.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointControllerDesiredVelocity.ToString());
                        ParseAndStore(partNode, ref partData, BasicKeyword.JointControllerDerivedGain.ToString());
                        // Interest points and keypoints are found anywhere below the product; each
                        // becomes its own set with its basic keywords followed by its user
                        // keywords.
                        XmlNodeList intpoints = (partNode as XmlElement).GetElementsByTagName("InterestPoint");
                        for (int j = 0; j < intpoints.Count; j++)
                        {
                            Metadata.MetadataSet intpointData = new Metadata.MetadataSet();
                            XmlNode intpointNode = intpoints[j];
                            ParseAndStore(intpointNode, ref intpointData, BasicKeyword.InstanceName.ToString());
                            ParseAndStore(intpointNode, ref intpointData, BasicKeyword.InstanceFullName.ToString());
                            ParseAndStore(intpointNode, ref intpointData, BasicKeyword.InterestPointPosition.ToString());
                            ParseAndStore(intpointNode, ref intpointData, BasicKeyword.InterestPointParent.ToString());
                            ParseUnbasicAndStore(intpoints[j], ref intpointData);
                            part.intpoints.Add(intpointData);
                        }

                        XmlNodeList keypoints = (partNode as XmlElement).GetElementsByTagName("Keypoint");
                        for (int j = 0; j < keypoints.Count; j++)
                        {
                            Metadata.MetadataSet keypointData = new Metadata.MetadataSet();
                            XmlNode keypointNode = keypoints[j];
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.InstanceName.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.InstanceFullName.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointType.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointPosition.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointParent.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointMainAxis.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointDistanceTolerance.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointAxis1Tolerance.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointAxis1Symmetry.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointAxis2Tolerance.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointAxis2Symmetry.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointAlignment.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointWelding.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointLinearSpeed.ToString());
                            ParseAndStore(keypointNode, ref keypointData, BasicKeyword.KeypointAngularSpeed.ToString());
                            ParseUnbasicAndStore(keypointNode, ref keypointData);
                            part.keypoints.Add(keypointData);
                        }

                        // Product user keyword names are discovered among Product's direct
                        // children only, then ParseListAndStore reads every descendant element
                        // with each such name.
                        ParseUnbasicAndStore(partNode, ref partData);
                        part.part = partData;
                        importedMetadata.parts.Add(part);
                    }
                }
            }
            if (importProcess)
            {
                // Process elements anywhere under the root; V2 steps carry their own
                // StepScenarioId, whereas V1 copies the Id of the enclosing process.
                XmlNodeList scenarios = (root as XmlElement).GetElementsByTagName("Process");
                for (int i = 0; i < scenarios.Count; i++)
                {
                    ScenarioMetadata scenario = new ScenarioMetadata();
                    Metadata.MetadataSet scenarioData = new Metadata.MetadataSet();
                    {
                        XmlNode scenarioNode = scenarios[i];
                        ParseAndStore(scenarioNode, ref scenarioData, BasicKeyword.InstanceName.ToString());
                        ParseAndStore(scenarioNode, ref scenarioData, BasicKeyword.InstanceFullName.ToString());
                        ParseAndStore(scenarioNode, ref scenarioData, BasicKeyword.ScenarioId.ToString());
                        ParseAndStore(scenarioNode, ref scenarioData, BasicKeyword.ScenarioLoop.ToString());
                        ParseAndStore(scenarioNode, ref scenarioData, BasicKeyword.ScenarioActivateAtStart.ToString());

                        XmlNodeList steps = (scenarioNode as XmlElement).GetElementsByTagName("Step");
                        for (int j = 0; j < steps.Count; j++)
                        {
                            Metadata.MetadataSet stepData = new Metadata.MetadataSet();
                            XmlNode stepNode = steps[j];
                            ParseAndStore(stepNode, ref stepData, BasicKeyword.InstanceName.ToString());
                            ParseAndStore(stepNode, ref stepData, BasicKeyword.InstanceFullName.ToString());
                            ParseAndStore(stepNode, ref stepData, BasicKeyword.StepId.ToString());
                            ParseAndStore(stepNode, ref stepData, BasicKeyword.StepScenarioId.ToString());
                            ParseAndStore(stepNode, ref stepData, BasicKeyword.StepType.ToString());
                            // The four list keywords are read with ParseListAndStore, one value
                            // per matching element, whatever wrapper surrounds them.
                            ParseListAndStore(stepNode, ref stepData, BasicKeyword.StepMandatoryStepId.ToString());
                            ParseListAndStore(stepNode, ref stepData, BasicKeyword.StepForbiddenStepId.ToString());
                            ParseListAndStore(stepNode, ref stepData, BasicKeyword.StepInterestPoint.ToString());
                            ParseListAndStore(stepNode, ref stepData, BasicKeyword.StepKeypoint.ToString());
                            ParseAndStore(stepNode, ref stepData, BasicKeyword.StepHeldParts.ToString());
                            ParseAndStore(stepNode, ref stepData, BasicKeyword.StepRepeatable.ToString());
                            ParseAndStore(stepNode, ref stepData, BasicKeyword.StepUnweldParts.ToString());
                            ParseAndStore(stepNode, ref stepData, BasicKeyword.StepMovetoTarget.ToString());
                            ParseAndStore(stepNode, ref stepData, BasicKeyword.StepTempo.ToString());
                            ParseAndStore(stepNode, ref stepData, BasicKeyword.StepAction.ToString());
                            ParseAndStore(stepNode, ref stepData, BasicKeyword.StepActionScenarioId.ToString());
                            ParseUnbasicAndStore(stepNode, ref stepData);
                            scenario.steps.Add(stepData);
                        }
                        ParseUnbasicAndStore(scenarios[i], ref scenarioData);
                        scenario.scenario = scenarioData;
                        importedMetadata.scenarios.Add(scenario);
                    }
                }
            }
        }

        /// <summary>
        /// Attaches a parsed or extracted model to the scene in a fixed order: parts, interest
        /// points, keypoints, scenarios, then steps. Features come after parts because they may be
        /// created under part objects found by name, and scenarios come before steps because each
        /// step needs its scenario's object for parenting and the map from old to new scenario ids.
        /// </summary>
        private void GenerateMetadata(SceneMetadata sceneMetadata)
        {
            for (int i = 0; i < sceneMetadata.parts.Count; i++)
            {
                Metadata.MetadataSet metadata = sceneMetadata.parts[i].part;
                // Parts are matched only by InstanceFullName through GameObject.Find, which finds
                // active objects only; a part without a full name, or not found, is skipped and
                // its metadata dropped.
                if (metadata.HasMetadata(BasicKeyword.InstanceFullName.ToString()))
                {
                    // The cast relies on InstanceFullName holding a string, which its String type
                    // in the table gives for parsed files.
                    string fullname = (string)metadata.GetMetadata(BasicKeyword.InstanceFullName.ToString());
                    GameObject target = GameObject.Find(fullname);
                    if (target == null)
                    {
                        Debug.Log("Part " + fullname + " was not found during Metadata generation. Skipping generation.");
                        continue;
                    }
                    // The part's own set, without its features, goes onto the found object's
                    // Metadata component.
                    AddMetadata(target, metadata);
                }
            }
            for (int i = 0; i < sceneMetadata.parts.Count; i++)
            {
                for (int j = 0; j < sceneMetadata.parts[i].intpoints.Count; j++)
                {
                    Metadata.MetadataSet metadata = sceneMetadata.parts[i].intpoints[j];
                    // Only interest points that name a parent are generated, and that parent name
                    // is where GetOrCreateFeature creates a missing one.
                    if (metadata.HasMetadata(BasicKeyword.InterestPointParent.ToString()))
                    {
                        string name = (string)metadata.GetMetadata(BasicKeyword.InstanceName.ToString());
                        string fullname = (string)metadata.GetMetadata(BasicKeyword.InstanceFullName.ToString());
                        string parent = (string)metadata.GetMetadata(BasicKeyword.InterestPointParent.ToString());
                        Displacement pos = (Displacement)metadata.GetMetadata(BasicKeyword.InterestPointPosition.ToString());
                        // A missing interest point is recreated under the object named by its
                        // parent and placed at the stored position, so it can still be generated
                        // when only the feature object is gone.
                        GameObject target = GetOrCreateFeature(name, fullname, parent, pos, metadata);
                        if (target == null)
                        {
                            Debug.Log("Intpoint " + fullname + " was not found during Metadata generation. Skipping generation.");
                            continue;
                        }
                        AddMetadata(target, metadata);
                    }
                }
            }
            for (int i = 0; i < sceneMetadata.parts.Count; i++)
            {
                for (int j = 0; j < sceneMetadata.parts[i].keypoints.Count; j++)
                {
                    Metadata.MetadataSet metadata = sceneMetadata.parts[i].keypoints[j];
                    if (metadata.HasMetadata(BasicKeyword.KeypointType.ToString()))
                    {
                        string name = (string)metadata.GetMetadata(BasicKeyword.InstanceName.ToString());
                        string fullname = (string)metadata.GetMetadata(BasicKeyword.InstanceFullName.ToString());
                        // The parent path is the full name minus its last segment: "Robot/Arm/kp1"
                        // gives "Robot/Arm". With a single segment the loop does not run and
                        // parent equals the whole name.
                        string[] splithierarchy = fullname.Split('/');
                        string parent = splithierarchy[0];
                        for (int k = 1; k < splithierarchy.Count() - 1; k++)
                        {
                            parent += "/" + splithierarchy[k];
                        }
                        Displacement position = (Displacement)metadata.GetMetadata(BasicKeyword.KeypointPosition.ToString());
                        GameObject target = GetOrCreateFeature(name, fullname, parent, position, metadata);
                        if (target == null)
                        {
                            Debug.Log("Keypoint " + fullname + " was not found during Metadata generation. Skipping generation.");
                            continue;
                        }
                        AddMetadata(target, metadata);
                    }
                }
            }
            // scenarioIndexes maps each scenario id from the model to the id stored in the scene.
            // idMatchesId keeps each scenario's object by position, and the step loop indexes it
            // with the scenario's position, so the two line up when every scenario set carries a
            // ScenarioId.
            Dictionary<int, int> scenarioIndexes = new Dictionary<int, int>();
            List<GameObject> idMatchesId = new List<GameObject>();
            for (int i = 0; i < sceneMetadata.scenarios.Count; i++)
            {
                Metadata.MetadataSet metadata = sceneMetadata.scenarios[i].scenario;
                if (metadata.HasMetadata(BasicKeyword.ScenarioId.ToString()))
                {
                    GameObject target = null;
                    if (metadata.HasMetadata(BasicKeyword.InstanceFullName.ToString()))
                    {
                        string fullname = (string)metadata.GetMetadata(BasicKeyword.InstanceFullName.ToString());
                        // The leading '/' makes GameObject.Find resolve the path from a root
                        // object. An object that carries AssemblyCuller is not reused as a
                        // scenario; a new object is made instead.
                        target = GameObject.Find("/" + fullname);
                        if (target?.GetComponent<AssemblyCuller>() != null)
                        {
                            target = null;
                        }
                    }
                    if (target == null)
                    {
                        // A new scenario object goes under sceneObjects, its name is made unique
                        // among its siblings, and the set's names are rewritten to the real ones
                        // before the set is attached.
                        target = new GameObject();
                        target.transform.parent = sceneObjects.transform;
                        SetName(target.transform, (string)metadata.GetMetadata(BasicKeyword.InstanceName.ToString()));
                        metadata.AddMetadata(GetFullName(target.transform), BasicKeyword.InstanceFullName.ToString());
                        metadata.AddMetadata(target.name, BasicKeyword.InstanceName.ToString());
                    }
                    // An object that already has a ScenarioId keeps it. Otherwise the new id is
                    // the number of scenario objects under sceneObjects, counted before this set
                    // is attached: with two present, the new one becomes 2.
                    int finalValue = 0;
                    if (HasMetadata(target, BasicKeyword.ScenarioId.ToString()))
                    {
                        finalValue = (int)GetMetadata(target, BasicKeyword.ScenarioId.ToString());
                    }
                    else
                    {
                        finalValue = GetObjectsWithMetadata(sceneObjects, BasicKeyword.ScenarioId.ToString()).Count;
                    }
                    // The id from the model is read before it is overwritten, since the map needs
                    // both the old and the new id.
                    int initialValue = (int)metadata.GetMetadata(BasicKeyword.ScenarioId.ToString());
                    metadata.AddMetadata(finalValue, BasicKeyword.ScenarioId.ToString());
                    // Dictionary.Add throws if two scenario sets in the model carry the same id.
                    scenarioIndexes.Add(initialValue, finalValue);
                    idMatchesId.Add(target);
                    // The set, now holding the scene id and real names, is attached to the
                    // scenario object, so the next new scenario's count and FindScenario both see
                    // it.
                    AddMetadata(target, metadata);
                }
            }
            for (int i = 0; i < sceneMetadata.scenarios.Count; i++)
            {
                for (int j = 0; j < sceneMetadata.scenarios[i].steps.Count; j++)
                {
                    Metadata.MetadataSet metadata = sceneMetadata.scenarios[i].steps[j];
                    GameObject target = null;
                    if (metadata.HasMetadata(BasicKeyword.InstanceFullName.ToString()))
                    {
                        // An existing step first loses its four list keywords, so its old
                        // mandatory, forbidden, interest-point and keypoint entries are gone
                        // before this set is added.
                        string fullname = (string)metadata.GetMetadata(BasicKeyword.InstanceFullName.ToString());
                        target = GameObject.Find("/" + fullname);
                        Metadata data = target?.GetComponent<Metadata>();
                        if (data != null)
                        {
                            data.data.RemoveMetadataList(BasicKeyword.StepMandatoryStepId.ToString());
                            data.data.RemoveMetadataList(BasicKeyword.StepForbiddenStepId.ToString());
                            data.data.RemoveMetadataList(BasicKeyword.StepInterestPoint.ToString());
                            data.data.RemoveMetadataList(BasicKeyword.StepKeypoint.ToString());
                        }
                    }
                    if (target == null)
                    {
                        target = new GameObject();
                        // A missing step is created under its scenario's object, found by the
                        // scenario's position i in the model.
                        target.transform.parent = idMatchesId[i].transform;
                        SetName(target.transform, (string)metadata.GetMetadata(BasicKeyword.InstanceName.ToString()));
                        metadata.AddMetadata(GetFullName(target.transform), BasicKeyword.InstanceFullName.ToString());
                        metadata.AddMetadata(target.name, BasicKeyword.InstanceName.ToString());
                    }
                    // The step's scenario id is replaced by the scene id of its scenario; the
                    // lookup throws if the step names an id no scenario in this model carried.
                    // Example: model scenarios 0 and 1 mapped to 3 and 4 turn a step's
                    // StepScenarioId 1 into 4.
                    int value = (int)metadata.GetMetadata(BasicKeyword.StepScenarioId.ToString());
                    metadata.AddMetadata(scenarioIndexes[value], BasicKeyword.StepScenarioId.ToString());
                    // The action's target scenario is remapped only when that scenario is in this
                    // model; otherwise its id is kept as it was.
                    if (metadata.HasMetadata(BasicKeyword.StepActionScenarioId.ToString()))
                    {
                        int init = (int)metadata.GetMetadata(BasicKeyword.StepActionScenarioId.ToString());
                        if (scenarioIndexes.TryGetValue(init, out int mappedInit))
                        {
                            metadata.AddMetadata(mappedInit, BasicKeyword.StepActionScenarioId.ToString());
                        }
                    }
                    AddMetadata(target, metadata);
                }
            }
        }
        /// <summary>
        /// Returns the object at fullname, or creates one under the object named parentName and
        /// places it at localPosition. SetName may append ~n, so the set's InstanceName and
        /// InstanceFullName are rewritten to match the created object; when shortName is null the
        /// last path segment is used. Returns null when neither the feature nor its parent is
        /// found.
        /// </summary>
        private GameObject GetOrCreateFeature(string shortName, string fullname, string parentName, Displacement localPosition, Metadata.MetadataSet data)
        {
            GameObject target = GameObject.Find(fullname);
            if (target == null)
            {
                Debug.Log("Feature " + fullname + " was not found during Metadata generation. Trying to create it under its former parent.");
                GameObject finalParent = GameObject.Find(parentName);
                if (finalParent == null)
                {
                    Debug.Log("Feature parent was not found.");
                    return null;
                }
                target = new GameObject();
                target.transform.parent = finalParent.transform;
                SetName(target.transform, shortName ?? fullname.Split('/').Last());
                // The stored position is applied as the new object's local pose under its parent.
                localPosition.ToTransformLocal(target.transform);
                data.AddMetadata(target.name, BasicKeyword.InstanceName.ToString());
                data.AddMetadata(GetFullName(target.transform), BasicKeyword.InstanceFullName.ToString());
            }
            return target;
        }


        #endregion

        #region ApplyMetadata



        /// <summary>
        /// One Metadata component may carry several marker keywords (PartType, KeypointType,
        /// InterestPointParent, StepType, ScenarioId) and then gets one behaviour for each that
        /// matches.
        /// </summary>
        private void CreateMetadataBehaviours(GameObject metadataRoot)
        {
            Metadata[] metadatas = metadataRoot.GetComponentsInChildren<Metadata>();
            for (int i = 0; i < metadatas.Length; i++)
            {
                if (metadatas[i].data.HasMetadata(BasicKeyword.PartType.ToString()))
                {
                    CreateMetadataPart(metadatas[i]);
                }
                if (metadatas[i].data.HasMetadata(BasicKeyword.KeypointType.ToString()))
                {
                    CreateMetadataKeypoint(metadatas[i]);
                }
                if (metadatas[i].data.HasMetadata(BasicKeyword.InterestPointParent.ToString()))
                {
                    CreateMetadataInterestPoint(metadatas[i]);
                }
                if (metadatas[i].data.HasMetadata(BasicKeyword.StepType.ToString()))
                {
                    CreateMetadataStep(metadatas[i]);
                }
                if (metadatas[i].data.HasMetadata(BasicKeyword.ScenarioId.ToString()))
                {
                    CreateMetadataScenario(metadatas[i]);
                }
            }
        }
        /// <summary>
        /// Same marker tests as creation, run only after creation has finished for the whole
        /// subtree.
        /// </summary>
        private void ConfigureMetadataBehaviours(GameObject metadataRoot)
        {
            Metadata[] metadatas = metadataRoot.GetComponentsInChildren<Metadata>();
            for (int i = 0; i < metadatas.Length; i++)
            {
                if (metadatas[i].data.HasMetadata(BasicKeyword.PartType.ToString()))
                {
                    ConfigureMetadataPart(metadatas[i]);
                }
                if (metadatas[i].data.HasMetadata(BasicKeyword.KeypointType.ToString()))
                {
                    ConfigureMetadataKeypoint(metadatas[i]);
                }
                if (metadatas[i].data.HasMetadata(BasicKeyword.InterestPointParent.ToString()))
                {
                    ConfigureMetadataInterestPoint(metadatas[i]);
                }
                if (metadatas[i].data.HasMetadata(BasicKeyword.StepType.ToString()))
                {
                    ConfigureMetadataStep(metadatas[i]);
                }
                if (metadatas[i].data.HasMetadata(BasicKeyword.ScenarioId.ToString()))
                {
                    ConfigureMetadataScenario(metadatas[i]);
                }
            }
        }

        /// <summary>
        /// The PartType text is parsed case-insensitively into KinematicsManager.PartType, and
        /// Enum.Parse throws on a name that is not a member.
        /// </summary>
        private void CreateMetadataPart(Metadata target)
        {
            KinematicsManager.PhysicalizeTarget(
                target.transform,
                (KinematicsManager.PartType)Enum.Parse(typeof(KinematicsManager.PartType),
                (string)target.data.GetMetadata(BasicKeyword.PartType.ToString()),
                true), false);
            // A controller is added only when the set has a controller mode; ConfigureMetadataPart
            // later sets its values.
            if (target.data.HasMetadata(BasicKeyword.JointControllerMode.ToString()))
            {
                KinematicsManager.AddControllerToTarget(target.transform);
            }
        }
        private void ConfigureMetadataPart(Metadata target)
        {
            // The flags are set from keyword presence before the value loop: COM overwrite follows
            // PartCom, custom inertia follows any of moments, axes or matrix, and full inertia
            // follows the matrix alone.
            RigidBodyManager.SetOverwriteCog(target.transform, target.data.HasMetadata(BasicKeyword.PartCom.ToString()));
            bool customInertia = target.data.HasMetadata(BasicKeyword.PartInertiaMoments.ToString());
            bool fullInertia = target.data.HasMetadata(BasicKeyword.PartInertiaAxes.ToString());
            bool fullInertiaDef = target.data.HasMetadata(BasicKeyword.PartInertiaMatrix.ToString());
            RigidBodyManager.SetCustomMomentsOfInertia(target.transform, customInertia | fullInertia | fullInertiaDef);
            RigidBodyManager.SetDefineFullInertia(target.transform, fullInertiaDef);
            // Values are applied in stored order. Each cast unboxes the type registered for the
            // keyword in metadataInfos, so a type changed there needs the matching cast changed
            // here. Names in KinematicParent, JointAxisReferential and MappedControllingJoint are
            // resolved with GameObject.Find, and a name that finds nothing passes null.
            for (int i = 0; i < target.data.values.Count; i++)
            {
                if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword basic))
                {
                    switch (basic)
                    {
                        case BasicKeyword.PartUseWeight:
                            RigidBodyManager.SetWeightEnabled(target.transform, (bool)target.data.values[i].value);
                            break;
                        case BasicKeyword.PartMass:
                            RigidBodyManager.SetMassValue(target.transform, (double)target.data.values[i].value);
                            break;
                        case BasicKeyword.PartCom:
                            RigidBodyManager.SetCog(target.transform, (Vector3)target.data.values[i].value);
                            break;
                        case BasicKeyword.PartInertiaMoments:
                            RigidBodyManager.SetInertiaMoments(target.transform, (Vector3)target.data.values[i].value);
                            break;
                        case BasicKeyword.PartInertiaAxes:
                            RigidBodyManager.SetInertiaAxes(target.transform, (Matrix3)target.data.values[i].value);
                            break;
                        case BasicKeyword.PartInertiaMatrix:
                            RigidBodyManager.SetInertiaMatrix(target.transform, (Matrix3s)target.data.values[i].value);
                            break;
                        case BasicKeyword.KinematicParent:
                            KinematicsManager.SetTargetParent(target.transform, GameObject.Find((string)target.data.values[i].value)?.transform);
                            break;
                        case BasicKeyword.JointAxisReferential:
                            KinematicsManager.SetTargetAxisReferential(target.transform, GameObject.Find((string)target.data.values[i].value)?.transform);
                            break;
                        case BasicKeyword.JointAxis:
                            KinematicsManager.SetTargetAxis(target.transform, (Vector3)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointAxisCenter:
                            KinematicsManager.SetTargetAxisCenter(target.transform, (Vector3)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointUseMaxValue:
                            KinematicsManager.SetTargetAxisMaxUse(target.transform, (bool)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointMaxValue:
                            KinematicsManager.SetTargetAxisMaxValue(target.transform, (float)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointUseMinValue:
                            KinematicsManager.SetTargetAxisMinUse(target.transform, (bool)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointMinValue:
                            KinematicsManager.SetTargetAxisMinValue(target.transform, (float)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointUseDamping:
                            KinematicsManager.SetTargetAxisDampingUse(target.transform, (bool)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointDampingValue:
                            KinematicsManager.SetTargetAxisDampingValue(target.transform, (float)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointUseFriction:
                            KinematicsManager.SetTargetAxisFrictionUse(target.transform, (bool)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointFrictionValue:
                            KinematicsManager.SetTargetAxisFrictionValue(target.transform, (float)target.data.values[i].value);
                            break;
                        case BasicKeyword.MobileUseDamping:
                            KinematicsManager.SetTargetDampingUse(target.transform, (bool)target.data.values[i].value);
                            break;
                        case BasicKeyword.MobileTranslationDamping:
                            KinematicsManager.SetTargetTranslationDampingValue(target.transform, (double)target.data.values[i].value);
                            break;
                        case BasicKeyword.MobileRotationDamping:
                            KinematicsManager.SetTargetRotationDampingValue(target.transform, (double)target.data.values[i].value);
                            break;
                        case BasicKeyword.MobileWeldAtStart:
                            KinematicsManager.SetTargetWeldAtStart(target.transform, (bool)target.data.values[i].value);
                            break;
                        case BasicKeyword.MappedType:
                            // Mapping type and controller mode are stored as enum names and parsed
                            // case-insensitively into the xde_types enums.
                            KinematicsManager.SetTargetMappingType(target.transform, (xde_types.core.mapped_joint_type)Enum.Parse(typeof(xde_types.core.mapped_joint_type), (string)target.data.values[i].value, true));
                            break;
                        case BasicKeyword.MappedControllingJoint:
                            KinematicsManager.SetTargetMappingControllingJoint(target.transform, GameObject.Find((string)target.data.values[i].value)?.transform);
                            break;
                        case BasicKeyword.MappedScale:
                            KinematicsManager.SetTargetMappingScale(target.transform, (float)target.data.values[i].value);
                            break;
                        case BasicKeyword.MappedOffset:
                            KinematicsManager.SetTargetMappingOffset(target.transform, (float)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointControllerMode:
                            KinematicsManager.SetTargetControllerMode(target.transform, (xde_types.core.coupling_mode)Enum.Parse(typeof(xde_types.core.coupling_mode), (string)target.data.values[i].value, true));
                            break;
                        case BasicKeyword.JointControllerDesiredPosition:
                            KinematicsManager.SetTargetControllerDesiredPosition(target.transform, (double)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointControllerProportionalGain:
                            KinematicsManager.SetTargetControllerProportionalGain(target.transform, (double)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointControllerDesiredVelocity:
                            KinematicsManager.SetTargetControllerDesiredVelocity(target.transform, (double)target.data.values[i].value);
                            break;
                        case BasicKeyword.JointControllerDerivedGain:
                            KinematicsManager.SetTargetControllerDerivedGain(target.transform, (double)target.data.values[i].value);
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// MoveTo yields a robot keypoint; Placing, Unknown and any other member yield a plain
        /// keypoint. setParentFromHierarchy is cleared and the parent is instead set from
        /// KeypointParent in ConfigureMetadataKeypoint.
        /// </summary>
        private void CreateMetadataKeypoint(Metadata target)
        {
            Assembly.XdeAsbKeypoint kp;
            // Text that is not a KeypointType member name makes Enum.Parse throw.
            if ((KeypointType)Enum.Parse(typeof(KeypointType), (string)target.data.GetMetadata(BasicKeyword.KeypointType.ToString()), true) == KeypointType.MoveTo)
            {
                kp = KinematicsManager.CreateComponent(target.gameObject, typeof(RalmeTor.Assembly.XdeAsbRobotKeypoint)) as Assembly.XdeAsbKeypoint;
            }
            else
            {
                kp = KinematicsManager.CreateComponent(target.gameObject, typeof(RalmeTor.Assembly.XdeAsbKeypoint)) as Assembly.XdeAsbKeypoint;
            }
            // showPreview is turned off for every keypoint created from metadata.
            kp.setParentFromHierarchy = false;
            kp.showPreview = false;
        }
        private void ConfigureMetadataKeypoint(Metadata target)
        {
            // Linear and angular speed apply only to robot keypoints, which CreateMetadataKeypoint
            // creates for the MoveTo type.
            Assembly.XdeAsbKeypoint kp = target.GetComponent<Assembly.XdeAsbKeypoint>();
            for (int i = 0; i < target.data.values.Count; i++)
            {
                if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword basic))
                {
                    switch (basic)
                    {
                        case BasicKeyword.KeypointParent:
                            kp.parent = GameObject.Find((string)target.data.values[i].value)?.transform;
                            break;
                        case BasicKeyword.KeypointMainAxis:
                            // Main axis, welding and alignment are stored as names of
                            // XdeAsbKeypoint's nested enums and parsed case-insensitively.
                            kp.mainAxis = (Assembly.XdeAsbKeypoint.MainAxis)Enum.Parse(typeof(Assembly.XdeAsbKeypoint.MainAxis), (string)target.data.values[i].value, true);
                            break;
                        case BasicKeyword.KeypointDistanceTolerance:
                            kp.distanceTolerance = (float)target.data.values[i].value;
                            break;
                        case BasicKeyword.KeypointAxis1Tolerance:
                            kp.angleToleranceAxis1 = (float)target.data.values[i].value;
                            break;
                        case BasicKeyword.KeypointAxis1Symmetry:
                            kp.symmetryToleranceAxis1 = (bool)target.data.values[i].value;
                            break;
                        case BasicKeyword.KeypointAxis2Tolerance:
                            kp.angleToleranceAxis2 = (float)target.data.values[i].value;
                            break;
                        case BasicKeyword.KeypointAxis2Symmetry:
                            kp.symmetryToleranceAxis2 = (bool)target.data.values[i].value;
                            break;
                        case BasicKeyword.KeypointWelding:
                            kp.welding = (Assembly.XdeAsbKeypoint.Welding)Enum.Parse(typeof(Assembly.XdeAsbKeypoint.Welding), (string)target.data.values[i].value, true);
                            break;
                        case BasicKeyword.KeypointAlignment:
                            kp.alignment = (Assembly.XdeAsbKeypoint.Alignment)Enum.Parse(typeof(Assembly.XdeAsbKeypoint.Alignment), (string)target.data.values[i].value, true);
                            break;
                        case BasicKeyword.KeypointLinearSpeed:
                            (kp as Assembly.XdeAsbRobotKeypoint).linearSpeed = (float)target.data.values[i].value;
                            break;
                        case BasicKeyword.KeypointAngularSpeed:
                            (kp as Assembly.XdeAsbRobotKeypoint).angularSpeed = (float)target.data.values[i].value;
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// setPartFromHierarchy is cleared; the part comes from InterestPointParent during
        /// configuration.
        /// </summary>
        private void CreateMetadataInterestPoint(Metadata target)
        {
            Assembly.XdeAsbInterestPoint ip = KinematicsManager.CreateComponent(target.gameObject, typeof(Assembly.XdeAsbInterestPoint)) as Assembly.XdeAsbInterestPoint;
            ip.setPartFromHierarchy = false;
        }
        private void ConfigureMetadataInterestPoint(Metadata target)
        {
            Assembly.XdeAsbInterestPoint ip = target.GetComponent<Assembly.XdeAsbInterestPoint>();
            for (int i = 0; i < target.data.values.Count; i++)
            {
                if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword basic))
                {
                    switch (basic)
                    {
                        case BasicKeyword.InterestPointParent:
                            // The parent name must resolve to an object with an XdeAsbPart
                            // component, otherwise ip.part becomes null.
                            ip.part = GameObject.Find((string)target.data.values[i].value)?.GetComponent<Assembly.XdeAsbPart>();
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Conveyor steps get XdeAsbEndlessPlacing, which the configuration and extraction code
        /// treat as a kind of XdeAsbPlacing.
        /// </summary>
        private void CreateMetadataStep(Metadata target)
        {
            switch ((StepType)Enum.Parse(typeof(StepType), (string)target.data.GetMetadata(BasicKeyword.StepType.ToString()), true))
            {
                case StepType.Placing:
                    KinematicsManager.CreateComponent(target.gameObject, typeof(Assembly.XdeAsbPlacing));
                    break;
                case StepType.MoveTo:
                    KinematicsManager.CreateComponent(target.gameObject, typeof(Assembly.XdeAsbRobotMove));
                    break;
                case StepType.Tempo:
                    KinematicsManager.CreateComponent(target.gameObject, typeof(Assembly.XdeAsbTempo));
                    break;
                case StepType.Action:
                    KinematicsManager.CreateComponent(target.gameObject, typeof(Assembly.XdeAsbActionStep));
                    break;
                case StepType.Conveyor:
                    KinematicsManager.CreateComponent(target.gameObject, typeof(Assembly.XdeAsbEndlessPlacing));
                    break;
                default:
                    KinematicsManager.CreateComponent(target.gameObject, typeof(Assembly.XdeAsbStep));
                    break;
            }
        }
        /// <summary>
        /// StepScenarioId must already hold the scene id assigned by GenerateMetadata, and that
        /// scenario must exist under sceneObjects, since the result of FindScenario is used
        /// directly. The step is appended to the scenario's list in the order Metadata components
        /// are visited, which becomes its StepId on the next extraction.
        /// </summary>
        private void ConfigureMetadataStep(Metadata target)
        {
            int scenarioId = (int)target.data.GetMetadata(BasicKeyword.StepScenarioId.ToString());
            Assembly.XdeAsbScenario scenario = FindScenario(scenarioId).GetComponent<Assembly.XdeAsbScenario>();
            Assembly.XdeAsbStep step = target.GetComponent<Assembly.XdeAsbStep>();
            scenario.steps.Add(step);
            for (int i = 0; i < target.data.values.Count; i++)
            {
                if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword basic))
                {
                    // Mandatory ids are resolved within the same scenario; ids that find no step
                    // are skipped, and a dependency already listed is not added again.
                    if (basic == BasicKeyword.StepMandatoryStepId)
                    {
                        int depId = (int)target.data.values[i].value;
                        Assembly.XdeAsbStep dep = FindStep(depId, scenarioId)?.GetComponent<Assembly.XdeAsbStep>();
                        if (dep != null && !step.dependencies.Contains(dep))
                        {
                            step.dependencies.Add(dep);
                        }
                    }
                }
            }
            // This is the same text CreateMetadataStep used, so the as-cast in each branch matches
            // the component that was created.
            StepType type = (StepType)Enum.Parse(typeof(StepType), (string)target.data.GetMetadata(BasicKeyword.StepType.ToString()), true);
            switch (type)
            {
                case StepType.Placing:
                case StepType.Conveyor:
                    // Placing and Conveyor share this branch because the endless placing component
                    // is also an XdeAsbPlacing. Interest points and keypoints are resolved by full
                    // name and added once each.
                    Assembly.XdeAsbPlacing placing = step as Assembly.XdeAsbPlacing;
                    for (int i = 0; i < target.data.values.Count; i++)
                    {
                        if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword basic))
                        {
                            switch (basic)
                            {
                                case BasicKeyword.StepInterestPoint:
                                    Assembly.XdeAsbInterestPoint kp = GameObject.Find((string)target.data.values[i].value)?.GetComponent<Assembly.XdeAsbInterestPoint>();
                                    if (kp != null)
                                    {
                                        if (!placing.interestPoints.Contains(kp))
                                        {
                                            placing.interestPoints.Add(kp);
                                        }
                                    }
                                    break;
                                case BasicKeyword.StepKeypoint:
                                    Assembly.XdeAsbKeypoint kp2 = GameObject.Find((string)target.data.values[i].value)?.GetComponent<Assembly.XdeAsbKeypoint>();
                                    if (kp2 != null)
                                    {
                                        if (!placing.keypoints.Contains(kp2))
                                        {
                                            placing.keypoints.Add(kp2);
                                        }
                                    }
                                    break;
                                case BasicKeyword.StepHeldParts:
                                    placing.heldParts = (bool)target.data.values[i].value;
                                    break;
                                case BasicKeyword.StepUnweldParts:
                                    placing.unweldParts = (bool)target.data.values[i].value;
                                    break;
                                case BasicKeyword.StepRepeatable:
                                    placing.repeatable = (bool)target.data.values[i].value;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    break;
                case StepType.MoveTo:
                    Assembly.XdeAsbRobotMove move = step as Assembly.XdeAsbRobotMove;
                    for (int i = 0; i < target.data.values.Count; i++)
                    {
                        if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword basic))
                        {
                            switch (basic)
                            {
                                case BasicKeyword.StepKeypoint:
                                    // Only robot keypoints are accepted for a move; a name that
                                    // resolves to a plain keypoint is ignored.
                                    Assembly.XdeAsbRobotKeypoint kp = GameObject.Find((string)target.data.values[i].value)?.GetComponent<Assembly.XdeAsbRobotKeypoint>();
                                    if (kp != null)
                                    {
                                        if (!move.keypoints.Contains(kp))
                                        {
                                            move.keypoints.Add(kp);
                                        }
                                    }
                                    break;
                                case BasicKeyword.StepMovetoTarget:
                                    GameObject robotTarget = GameObject.Find((string)target.data.values[i].value);
                                    // The target object is passed to
                                    // ScenarioManager.AddRobotToTarget, then its
                                    // XdeCartesianPDcoupling becomes the move's coupling; an
                                    // unknown name passes null to both.
                                    ScenarioManager.AddRobotToTarget(robotTarget?.transform);
                                    move.robotCoupling = robotTarget?.GetComponent<Core.XdeCartesianPDcoupling>();
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    break;
                case StepType.Tempo:
                    Assembly.XdeAsbTempo tempo = step as Assembly.XdeAsbTempo;
                    // Without StepTempo the component keeps its current tempo.
                    if (target.data.HasMetadata(BasicKeyword.StepTempo.ToString()))
                    {
                        tempo.tempo = (float)target.data.GetMetadata(BasicKeyword.StepTempo.ToString());
                    }
                    break;
                case StepType.Action:
                    Assembly.XdeAsbActionStep action = step as Assembly.XdeAsbActionStep;
                    if (target.data.HasMetadata(BasicKeyword.StepAction.ToString()))
                    {
                        action.type = (Assembly.XdeAsbActionStep.XdeAsbActionType)Enum.Parse(typeof(Assembly.XdeAsbActionStep.XdeAsbActionType), (string)target.data.GetMetadata(BasicKeyword.StepAction.ToString()), true);
                    }
                    // The action's scenario is looked up by the remapped scene id; an id that
                    // finds no scenario leaves it null.
                    if (target.data.HasMetadata(BasicKeyword.StepActionScenarioId.ToString()))
                    {
                        int id = (int)target.data.GetMetadata(BasicKeyword.StepActionScenarioId.ToString());
                        action.scenario = FindScenario(id)?.GetComponent<Assembly.XdeAsbScenario>();
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// setStepsFromHierarchy is cleared, so the scenario's step list is the one
        /// ConfigureMetadataStep fills.
        /// </summary>
        private void CreateMetadataScenario(Metadata target)
        {
            Assembly.XdeAsbScenario scenario = ScenarioManager.AddAssemblyScenario(target.gameObject);
            scenario.setStepsFromHierarchy = false;
        }
        private void ConfigureMetadataScenario(Metadata target)
        {
            Assembly.XdeAsbScenario scenario = target.GetComponent<Assembly.XdeAsbScenario>();
            for (int i = 0; i < target.data.values.Count; i++)
            {
                if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword basic))
                {
                    switch (basic)
                    {
                        case BasicKeyword.ScenarioLoop:
                            scenario.loop = (bool)target.data.values[i].value;
                            break;
                        // ActivateAtStart drives both activateAfterReset and the component's
                        // enabled flag; extraction reads it back from enabled.
                        case BasicKeyword.ScenarioActivateAtStart:
                            scenario.activateAfterReset = (bool)target.data.values[i].value;
                            scenario.enabled = (bool)target.data.values[i].value;
                            break;
                        default:
                            break;
                    }
                }
            }
        }



        /// <summary>
        /// Linear search of scenario objects under sceneObjects for a stored id, returning the
        /// first match or null. The ids compared are the scene ids assigned by GenerateMetadata,
        /// not the ones read from the file.
        /// </summary>
        private GameObject FindScenario(int scenarioId)
        {
            List<GameObject> scenarios = GetObjectsWithMetadata(sceneObjects, BasicKeyword.ScenarioId.ToString());
            for (int i = 0; i < scenarios.Count; i++)
            {
                if ((int)GetMetadata(scenarios[i], BasicKeyword.ScenarioId.ToString()) == scenarioId)
                {
                    return scenarios[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Matches on both StepScenarioId and StepId, since step ids restart in each scenario: step
        /// 2 of scenario 0 and step 2 of scenario 1 are different objects.
        /// </summary>
        private GameObject FindStep(int stepId, int scenarioId)
        {
            List<GameObject> steps = GetObjectsWithMetadata(sceneObjects, BasicKeyword.StepScenarioId.ToString());
            for (int i = 0; i < steps.Count; i++)
            {
                if (HasMetadata(steps[i], BasicKeyword.StepId.ToString()))
                {
                    if ((int)GetMetadata(steps[i], BasicKeyword.StepScenarioId.ToString()) == scenarioId)
                    {
                        if ((int)GetMetadata(steps[i], BasicKeyword.StepId.ToString()) == stepId)
                        {
                            return steps[i];
                        }
                    }
                }
            }
            return null;
        }



        #endregion

        #region ExtractMetadata



        /// <summary>
        /// Récupère les métadonnées de tous les objets de la scène.
        /// </summary>
        public SceneMetadata ExtractBasicSceneMetadata(GameObject metadataRoot)
        {
            // Builds the model from behaviour components, not from Metadata. partIds maps each
            // rigid body to its index in parts, so interest points and keypoints can be filed
            // under their part's entry.
            SceneMetadata extractedMetadata = new SceneMetadata();
            Dictionary<Core.XdeRigidBody, int> partIds = new Dictionary<Core.XdeRigidBody, int>();
            // GetComponentsInChildren includes metadataRoot and, by default, only active objects.
            foreach (Core.XdeRigidBody part in metadataRoot.GetComponentsInChildren<Core.XdeRigidBody>())
            {
                // Rigid bodies on AssemblyCuller objects are left out; interest points on them are
                // then dropped below, and keypoints under them go to the unparented entry.
                if (part.gameObject.GetComponent<AssemblyCuller>() == null)
                {
                    PartMetadata data = new PartMetadata();
                    data.part = GetPartMetadata(part.transform);
                    extractedMetadata.parts.Add(data);
                    // The index recorded is the entry's position just after it was added.
                    partIds.Add(part, extractedMetadata.parts.Count - 1);
                }
            }
            foreach (Assembly.XdeAsbInterestPoint ip in metadataRoot.GetComponentsInChildren<Assembly.XdeAsbInterestPoint>())
            {
                // Interest-point components on a part object are skipped; only standalone ones are
                // extracted.
                if (ip.GetComponent<Assembly.XdeAsbPart>() != null)
                {
                    continue;
                }
                // The part an interest point refers to must carry a rigid body that was extracted
                // above, otherwise the interest point is left out.
                Core.XdeRigidBody rb = ip.Part?.GetComponent<Core.XdeRigidBody>();
                if (rb == null)
                {
                    continue; //si le point d'intérêt ne réfère pas à un élément de l'arbre il n'est pas importé
                }
                if (!partIds.ContainsKey(rb))
                {
                    continue;
                }
                int rbId = partIds[rb]; //on récupère l'indexe correspondant dans les indices de la liste d'import
                extractedMetadata.parts[rbId].intpoints.Add(GetInterestPointMetadata(ip));
            }

            Assembly.XdeAsbKeypoint[] keypoints = metadataRoot.GetComponentsInChildren<Assembly.XdeAsbKeypoint>();
            List<int> unparentedKps = new List<int>();
            for (int i = 0; i < keypoints.Length; i++)
            {
                Assembly.XdeAsbKeypoint keypoint = keypoints[i];
                // A keypoint belongs to the nearest XdeAsbPart at or above it, through that part's
                // rigid body; without one, or when that body is not in partIds, it goes to the
                // unparented list.
                Core.XdeRigidBody parentRb = keypoint.GetComponentInParent<Assembly.XdeAsbPart>()?.GetComponent<Core.XdeRigidBody>();
                if (parentRb == null || !partIds.ContainsKey(parentRb))
                {
                    unparentedKps.Add(i);
                    continue;
                }
                int partId = partIds[parentRb]; //on récupère l'indexe correspondant à son parent dans les indices de la liste d'import
                extractedMetadata.parts[partId].keypoints.Add(GetKeypointMetadata(keypoint));
            }
            // Unparented keypoints are gathered into one extra entry whose part set is empty, so
            // it adds keypoints but no part to the counts and is exported as a Product with no
            // basic fields.
            if (unparentedKps.Count > 0)
            {
                PartMetadata unparented = new PartMetadata();
                for (int i = 0; i < unparentedKps.Count; i++)
                {
                    unparented.keypoints.Add(GetKeypointMetadata(keypoints[unparentedKps[i]]));
                }
                extractedMetadata.parts.Add(unparented);
            }

            Assembly.XdeAsbScenario[] scenarios = metadataRoot.GetComponentsInChildren<Assembly.XdeAsbScenario>();
            for (int i = 0; i < scenarios.Length; i++)
            {
                ScenarioMetadata scenario = new ScenarioMetadata();
                // Scenario ids are positions among scenarios under metadataRoot and step ids
                // positions in each scenario's list, so extraction numbers both from 0.
                scenario.scenario = GetScenarioMetadata(scenarios[i], metadataRoot);
                for (int j = 0; j < scenarios[i].steps.Count; j++)
                {
                    scenario.steps.Add(GetStepMetadata(scenarios[i].steps[j], scenarios[i], metadataRoot));
                }
                extractedMetadata.scenarios.Add(scenario);
            }
            return extractedMetadata;
        }

        /// <summary>
        /// Writes the fields that apply to the part's type. STATIC parts get only names and type;
        /// every other type adds mass, weight use, kinematic parent and, when enabled, COM and
        /// inertia. MOBILE, HINGE/PRISMATIC and MAPPED add their joint fields, and a valid joint PD
        /// controller adds controller fields whatever the type.
        /// </summary>
        private Metadata.MetadataSet GetPartMetadata(Transform target)
        {
            Metadata.MetadataSet output = new Metadata.MetadataSet();
            output.AddMetadata(target.name, BasicKeyword.InstanceName.ToString());
            output.AddMetadata(GetFullName(target), BasicKeyword.InstanceFullName.ToString());
            // The type name written here is what CreateMetadataPart parses back.
            KinematicsManager.PartType type = KinematicsManager.GetPartType(target);
            output.AddMetadata(type.ToString(), BasicKeyword.PartType.ToString());
            if (type != KinematicsManager.PartType.STATIC) //physique
            {
                //on ajoute le mass et le cog nous meme plutot que de laisser la fontion de l'editeur le faire
                //on ne peut pas etre sur que le recalcul est été fait pour le moment
                output.AddMetadata(RigidBodyManager.GetMassValue(target), BasicKeyword.PartMass.ToString());
                if (RigidBodyManager.GetOverwriteCog(target))
                {
                    output.AddMetadata(RigidBodyManager.GetCog(target), BasicKeyword.PartCom.ToString());
                }
                if (RigidBodyManager.GetCustomMomentsOfInertia(target))
                {
                    // Full inertia exports only the matrix; otherwise moments and axes are
                    // exported together. ConfigureMetadataPart reverses this, turning on custom
                    // inertia when any of the three is present and full inertia only with the
                    // matrix.
                    if (RigidBodyManager.GetDefineFullInertia(target))
                    {
                        output.AddMetadata(RigidBodyManager.GetInertiaMatrix(target), BasicKeyword.PartInertiaMatrix.ToString());
                    }
                    else
                    {
                        output.AddMetadata(RigidBodyManager.GetInertiaMoments(target), BasicKeyword.PartInertiaMoments.ToString());
                        output.AddMetadata(RigidBodyManager.GetInertiaAxes(target), BasicKeyword.PartInertiaAxes.ToString());
                    }
                }
                output.AddMetadata(RigidBodyManager.GetWeightEnabled(target), BasicKeyword.PartUseWeight.ToString());

                // GetFullName returns "" for a null transform, so a part with no kinematic parent
                // still gets a KinematicParent entry, empty.
                output.AddMetadata(GetFullName(KinematicsManager.GetPartParent(target)), BasicKeyword.KinematicParent.ToString());
            }
            // MOBILE parts get weld and damping fields in addition to the non-static group above.
            if (type == KinematicsManager.PartType.MOBILE)
            {
                output.AddMetadata(KinematicsManager.GetPartWeldAtStart(target), BasicKeyword.MobileWeldAtStart.ToString());
                output.AddMetadata(KinematicsManager.GetPartDampingUse(target), BasicKeyword.MobileUseDamping.ToString());
                output.AddMetadata(KinematicsManager.GetPartTranslationDampingValue(target), BasicKeyword.MobileTranslationDamping.ToString());
                output.AddMetadata(KinematicsManager.GetPartRotationDampingValue(target), BasicKeyword.MobileRotationDamping.ToString());
            }
            if (type == KinematicsManager.PartType.HINGE ||
                type == KinematicsManager.PartType.PRISMATIC)
            {
                // Only hinges export an axis center; prismatic joints export the axis alone.
                if (type == KinematicsManager.PartType.HINGE)
                {
                    output.AddMetadata(KinematicsManager.GetPartAxisCenter(target), BasicKeyword.JointAxisCenter.ToString());
                }
                output.AddMetadata(KinematicsManager.GetPartAxis(target), BasicKeyword.JointAxis.ToString());
                output.AddMetadata(GetFullName(KinematicsManager.GetPartAxisReferential(target)), BasicKeyword.JointAxisReferential.ToString());
                output.AddMetadata(KinematicsManager.GetPartAxisDampingUse(target), BasicKeyword.JointUseDamping.ToString());
                output.AddMetadata(KinematicsManager.GetPartAxisDampingValue(target), BasicKeyword.JointDampingValue.ToString());
                output.AddMetadata(KinematicsManager.GetPartAxisFrictionUse(target), BasicKeyword.JointUseFriction.ToString());
                output.AddMetadata(KinematicsManager.GetPartAxisFrictionValue(target), BasicKeyword.JointFrictionValue.ToString());
                output.AddMetadata(KinematicsManager.GetPartAxisMaxUse(target), BasicKeyword.JointUseMaxValue.ToString());
                output.AddMetadata(KinematicsManager.GetPartAxisMaxValue(target), BasicKeyword.JointMaxValue.ToString());
                output.AddMetadata(KinematicsManager.GetPartAxisMinUse(target), BasicKeyword.JointUseMinValue.ToString());
                output.AddMetadata(KinematicsManager.GetPartAxisMinValue(target), BasicKeyword.JointMinValue.ToString());
            }
            // MAPPED parts export axis, center and referential plus the mapping parameters; the
            // controlling joint is stored as a full name that ConfigureMetadataPart resolves with
            // GameObject.Find.
            if (type == KinematicsManager.PartType.MAPPED)
            {
                output.AddMetadata(KinematicsManager.GetPartAxisCenter(target), BasicKeyword.JointAxisCenter.ToString());
                output.AddMetadata(KinematicsManager.GetPartAxis(target), BasicKeyword.JointAxis.ToString());
                output.AddMetadata(GetFullName(KinematicsManager.GetPartAxisReferential(target)), BasicKeyword.JointAxisReferential.ToString());
                output.AddMetadata(KinematicsManager.GetPartMappingType(target).ToString(), BasicKeyword.MappedType.ToString());
                output.AddMetadata(GetFullName(KinematicsManager.GetPartMappingControllingJoint(target)), BasicKeyword.MappedControllingJoint.ToString());
                output.AddMetadata(KinematicsManager.GetPartMappingScale(target), BasicKeyword.MappedScale.ToString());
                output.AddMetadata(KinematicsManager.GetPartMappingOffset(target), BasicKeyword.MappedOffset.ToString());
            }
            // Controller fields depend on a valid XdeUnitJointPDController being present, not on
            // the part type.
            if (KinematicsManager.IsPartValid<Core.XdeUnitJointPDController>(target))
            {
                output.AddMetadata(KinematicsManager.GetPartControllerMode(target).ToString(), BasicKeyword.JointControllerMode.ToString());
                output.AddMetadata(KinematicsManager.GetPartControllerDesiredPosition(target), BasicKeyword.JointControllerDesiredPosition.ToString());
                output.AddMetadata(KinematicsManager.GetPartControllerProportionalGain(target), BasicKeyword.JointControllerProportionalGain.ToString());
                output.AddMetadata(KinematicsManager.GetPartControllerDesiredVelocity(target), BasicKeyword.JointControllerDesiredVelocity.ToString());
                output.AddMetadata(KinematicsManager.GetPartControllerDerivedGain(target), BasicKeyword.JointControllerDerivedGain.ToString());
            }
            return output;
        }
        /// <summary>
        /// Builds a slash path from the topmost ancestor down, without a leading slash, by
        /// prepending one parent name per recursive call: Leaf under Arm under Robot gives
        /// "Arm/Leaf" and then "Robot/Arm/Leaf". A null target gives "". fullName carries the
        /// partial path between calls.
        /// </summary>
        private string GetFullName(Transform target, string fullName = "")
        {
            if (target == null)
            {
                return "";
            }
            if (fullName == "")
            {
                fullName = target.name;
            }
            if (target.parent != null)
            {
                fullName = target.parent.name + "/" + fullName;
                return GetFullName(target.parent, fullName);
            }
            return fullName;
        }
        /// <summary>
        /// The id is the scenario's position among all scenarios under metadataRoot, -1 if it is
        /// not under it; ActivateAtStart comes from enabled.
        /// </summary>
        private Metadata.MetadataSet GetScenarioMetadata(Assembly.XdeAsbScenario scenario, GameObject metadataRoot)
        {
            Metadata.MetadataSet output = new Metadata.MetadataSet();
            output.AddMetadata(scenario.name, BasicKeyword.InstanceName.ToString());
            output.AddMetadata(GetFullName(scenario.transform), BasicKeyword.InstanceFullName.ToString());
            output.AddMetadata(FindIndexOfScenario(scenario, metadataRoot), BasicKeyword.ScenarioId.ToString());
            output.AddMetadata(scenario.loop, BasicKeyword.ScenarioLoop.ToString());
            output.AddMetadata(scenario.enabled, BasicKeyword.ScenarioActivateAtStart.ToString());
            return output;
        }
        /// <summary>
        /// StepScenarioId and StepId are positions recomputed on each extraction, and each
        /// dependency becomes its position in the same scenario's list, -1 when it is not in that
        /// list.
        /// </summary>
        private Metadata.MetadataSet GetStepMetadata(Assembly.XdeAsbStep step, Assembly.XdeAsbScenario scenario, GameObject metadataRoot)
        {
            Metadata.MetadataSet output = new Metadata.MetadataSet();
            // Each as-cast yields null for other step kinds, and the branch chain below uses the
            // first that matches.
            Assembly.XdeAsbPlacing pick = step as Assembly.XdeAsbPlacing;
            Assembly.XdeAsbEndlessPlacing conveyor = step as Assembly.XdeAsbEndlessPlacing;
            Assembly.XdeAsbRobotMove move = step as Assembly.XdeAsbRobotMove;
            Assembly.XdeAsbTempo tempo = step as Assembly.XdeAsbTempo;
            Assembly.XdeAsbActionStep action = step as Assembly.XdeAsbActionStep;
            output.AddMetadata(step.name, BasicKeyword.InstanceName.ToString());
            output.AddMetadata(GetFullName(step.transform), BasicKeyword.InstanceFullName.ToString());
            output.AddMetadata(FindIndexOfScenario(scenario, metadataRoot), BasicKeyword.StepScenarioId.ToString());
            output.AddMetadata(FindIndexOfStep(step, scenario), BasicKeyword.StepId.ToString());
            for (int j = 0; j < step.dependencies.Count; j++)
            {
                output.AddMetadata(FindIndexOfStep(step.dependencies[j], scenario), BasicKeyword.StepMandatoryStepId.ToString());
            }
            // Conveyor is tested inside the placing branch because an endless placing also casts
            // to XdeAsbPlacing; the move, tempo and action branches are reached only by steps that
            // are not placings.
            if (pick != null)
            {
                if (conveyor != null)
                {
                    output.AddMetadata(StepType.Conveyor.ToString(), BasicKeyword.StepType.ToString());
                }
                else
                {
                    output.AddMetadata(StepType.Placing.ToString(), BasicKeyword.StepType.ToString());
                }
                output.AddMetadata(pick.heldParts, BasicKeyword.StepHeldParts.ToString());
                output.AddMetadata(pick.unweldParts, BasicKeyword.StepUnweldParts.ToString());
                output.AddMetadata(pick.repeatable, BasicKeyword.StepRepeatable.ToString());
                for (int j = 0; j < pick.interestPoints.Count; j++)
                {
                    output.AddMetadata(GetFullName(pick.interestPoints[j].transform), BasicKeyword.StepInterestPoint.ToString());
                }
                for (int j = 0; j < pick.keypoints.Count; j++)
                {
                    output.AddMetadata(GetFullName(pick.keypoints[j].transform), BasicKeyword.StepKeypoint.ToString());
                }
            }
            else if (move != null)
            {
                output.AddMetadata(StepType.MoveTo.ToString(), BasicKeyword.StepType.ToString());
                // A move without a coupling gets an empty MovetoTarget, since GetFullName(null) is
                // "".
                output.AddMetadata(GetFullName(move.robotCoupling?.transform), BasicKeyword.StepMovetoTarget.ToString());
                for (int j = 0; j < move.keypoints.Count; j++)
                {
                    output.AddMetadata(GetFullName(move.keypoints[j].transform), BasicKeyword.StepKeypoint.ToString());
                }
            }
            else if (tempo != null)
            {
                output.AddMetadata(StepType.Tempo.ToString(), BasicKeyword.StepType.ToString());
                output.AddMetadata(tempo.tempo, BasicKeyword.StepTempo.ToString());
            }
            else if (action != null)
            {
                output.AddMetadata(StepType.Action.ToString(), BasicKeyword.StepType.ToString());
                output.AddMetadata(action.type.ToString(), BasicKeyword.StepAction.ToString());
                // A CURRENT action writes no target scenario.
                if (action.type != Assembly.XdeAsbActionStep.XdeAsbActionType.CURRENT)
                {
                    output.AddMetadata(FindIndexOfScenario(action.scenario, metadataRoot), BasicKeyword.StepActionScenarioId.ToString());
                }
            }
            else
            {
                output.AddMetadata(StepType.Unknown.ToString(), BasicKeyword.StepType.ToString());
            }
            return output;
        }
        /// <summary>
        /// The type is MoveTo exactly when the component is a robot keypoint. Only placing
        /// keypoints export KeypointParent, and only MoveTo keypoints export speeds. The position
        /// is the transform's local pose, the same form GetOrCreateFeature applies with
        /// ToTransformLocal.
        /// </summary>
        private Metadata.MetadataSet GetKeypointMetadata(Assembly.XdeAsbKeypoint kp)
        {
            Metadata.MetadataSet output = new Metadata.MetadataSet();
            Assembly.XdeAsbRobotKeypoint moveKp = kp as Assembly.XdeAsbRobotKeypoint;
            KeypointType type = moveKp == null ? KeypointType.Placing : KeypointType.MoveTo;
            output.AddMetadata(kp.name, BasicKeyword.InstanceName.ToString());
            output.AddMetadata(GetFullName(kp.transform), BasicKeyword.InstanceFullName.ToString());
            output.AddMetadata(type.ToString(), BasicKeyword.KeypointType.ToString());
            if (type == KeypointType.Placing)
            {
                output.AddMetadata(GetFullName(kp.parent), BasicKeyword.KeypointParent.ToString());
            }
            output.AddMetadata(Displacement.FromTransformLocal(kp.transform), BasicKeyword.KeypointPosition.ToString());
            output.AddMetadata(kp.alignment.ToString(), BasicKeyword.KeypointAlignment.ToString());
            output.AddMetadata(kp.mainAxis.ToString(), BasicKeyword.KeypointMainAxis.ToString());
            output.AddMetadata(kp.welding.ToString(), BasicKeyword.KeypointWelding.ToString());
            output.AddMetadata(kp.symmetryToleranceAxis1, BasicKeyword.KeypointAxis1Symmetry.ToString());
            output.AddMetadata(kp.angleToleranceAxis1, BasicKeyword.KeypointAxis1Tolerance.ToString());
            output.AddMetadata(kp.symmetryToleranceAxis2, BasicKeyword.KeypointAxis2Symmetry.ToString());
            output.AddMetadata(kp.angleToleranceAxis2, BasicKeyword.KeypointAxis2Tolerance.ToString());
            output.AddMetadata(kp.distanceTolerance, BasicKeyword.KeypointDistanceTolerance.ToString());
            if (type == KeypointType.MoveTo)
            {
                output.AddMetadata(moveKp.linearSpeed, BasicKeyword.KeypointLinearSpeed.ToString());
                output.AddMetadata(moveKp.angularSpeed, BasicKeyword.KeypointAngularSpeed.ToString());
            }
            return output;
        }
        /// <summary>
        /// The position is expressed in the part's frame: the inverse of the part's world
        /// displacement times the interest point's. Example without rotation: a part at x = 1 and a
        /// point at x = 3 give x = 2.
        /// </summary>
        private Metadata.MetadataSet GetInterestPointMetadata(Assembly.XdeAsbInterestPoint ip)
        {
            Metadata.MetadataSet output = new Metadata.MetadataSet();
            output.AddMetadata(ip.name, BasicKeyword.InstanceName.ToString());
            output.AddMetadata(GetFullName(ip.transform), BasicKeyword.InstanceFullName.ToString());
            output.AddMetadata(GetFullName(ip.part?.transform), BasicKeyword.InterestPointParent.ToString());
            Displacement parentPosition = Displacement.FromTransformWorld(ip.part.transform);
            Displacement currentPosition = Displacement.FromTransformWorld(ip.transform);
            output.AddMetadata(parentPosition.inverse * currentPosition, BasicKeyword.InterestPointPosition.ToString());
            return output;
        }

        /// <summary>
        /// Trouve l'indice d'une étape.
        /// </summary>
        private int FindIndexOfStep(Assembly.XdeAsbStep step, Assembly.XdeAsbScenario scenario)
        {
            // Returns -1 when the step is not in the scenario's list.
            return scenario.steps.IndexOf(step);
        }

        /// <summary>
        /// Trouve l'indice d'un scénario.
        /// </summary>
        private int FindIndexOfScenario(Assembly.XdeAsbScenario scenario, GameObject metadataRoot)
        {
            // Position in GetComponentsInChildren order under metadataRoot, or -1; scenarios and
            // the steps that refer to them must be extracted with the same root for their ids to
            // agree.
            Assembly.XdeAsbScenario[] allScenarios = metadataRoot.GetComponentsInChildren<Assembly.XdeAsbScenario>();
            return Array.IndexOf(allScenarios, scenario);
        }

        /// <summary>
        /// Récupère les données importées des métadonnées pour un sous-arbre de la scène.
        /// </summary>
        public SceneMetadata GetAllSceneMetadata(GameObject metadataRoot)
        {
            // Builds the model from Metadata components only. Parts are keyed by object so
            // features can be filed under them; an interest point goes to the part its
            // InterestPointParent names, and is left out when that name does not find one of the
            // collected parts.
            SceneMetadata output = new SceneMetadata();
            Dictionary<GameObject, int> parts = new Dictionary<GameObject, int>();
            // kps holds the part objects, those carrying PartType.
            List<GameObject> kps = GetObjectsWithMetadata(metadataRoot, BasicKeyword.PartType.ToString());
            for (int i = 0; i < kps.Count; i++)
            {
                PartMetadata data = new PartMetadata();
                data.part = GetMetadata(kps[i]);
                output.parts.Add(data);
                parts.Add(kps[i], output.parts.Count - 1);
            }
            List<GameObject> ips = GetObjectsWithMetadata(metadataRoot, BasicKeyword.InterestPointParent.ToString());
            for (int i = 0; i < ips.Count; i++)
            {
                // The parent is found with GameObject.Find on the stored name and must be one of
                // the part objects collected above.
                GameObject parent = GameObject.Find((string)GetMetadata(ips[i], BasicKeyword.InterestPointParent.ToString()));
                if (parent != null && parts.ContainsKey(parent))
                {
                    int parentIndex = parts[parent];
                    output.parts[parentIndex].intpoints.Add(GetMetadata(ips[i]));
                }
            }
            List<int> unparented = new List<int>();
            List<GameObject> kpts = GetObjectsWithMetadata(metadataRoot, BasicKeyword.KeypointType.ToString());
            for (int i = 0; i < kpts.Count; i++)
            {
                // A keypoint is filed under the first object at or above it that carries PartType;
                // without one it goes to the shared unparented entry.
                List<GameObject> parent = GetParentObjectsWithMetadata(kpts[i], BasicKeyword.PartType.ToString());
                if (parent.Count == 0 || !parts.ContainsKey(parent[0]))
                {
                    unparented.Add(i);
                    continue;
                }
                int parentIndex = parts[parent[0]];
                output.parts[parentIndex].keypoints.Add(GetMetadata(kpts[i]));
            }
            if (unparented.Count > 0)
            {
                PartMetadata keypoints = new PartMetadata();
                for (int i = 0; i < unparented.Count; i++)
                {
                    keypoints.keypoints.Add(GetMetadata(kpts[unparented[i]]));
                }
                output.parts.Add(keypoints);
            }
            Dictionary<int, int> scenarioIndexes = new Dictionary<int, int>();
            // Scenarios are keyed by their stored ScenarioId; two scenario objects with the same
            // id make Dictionary.Add throw.
            List<GameObject> scenars = GetObjectsWithMetadata(metadataRoot, BasicKeyword.ScenarioId.ToString());
            for (int i = 0; i < scenars.Count; i++)
            {
                ScenarioMetadata data = new ScenarioMetadata();
                data.scenario = GetMetadata(scenars[i]);
                output.scenarios.Add(data);
                int id = (int)GetMetadata(scenars[i], BasicKeyword.ScenarioId.ToString());
                // Maps the stored ScenarioId to the scenario's position in output.scenarios.
                scenarioIndexes.Add(id, output.scenarios.Count - 1);
            }
            List<GameObject> stepss = GetObjectsWithMetadata(metadataRoot, BasicKeyword.StepType.ToString());
            for (int i = 0; i < stepss.Count; i++)
            {
                // Steps are attached by StepScenarioId in hierarchy order, and a step whose
                // scenario is not under metadataRoot is left out. The cast requires every step
                // object to carry StepScenarioId.
                int scenarioId = (int)GetMetadata(stepss[i], BasicKeyword.StepScenarioId.ToString());
                if (scenarioIndexes.ContainsKey(scenarioId))
                {
                    output.scenarios[scenarioIndexes[scenarioId]].steps.Add(GetMetadata(stepss[i].gameObject));
                }
            }

            // Last, each Metadata component with none of the five marker keywords becomes its own
            // entry, so user-only metadata is exported too. That component is first given
            // InstanceFullName and InstanceName, which changes the scene's data and not just the
            // output.
            Metadata[] metadatas = metadataRoot.GetComponentsInChildren<Metadata>();
            for (int i = 0; i < metadatas.Length; i++)
            {
                if (metadatas[i].data.HasMetadata(BasicKeyword.PartType.ToString()) == false) //ignorer les part (physiques)
                {
                    if (metadatas[i].data.HasMetadata(BasicKeyword.KeypointType.ToString()) == false) //ignorer les kp (placing et moveto)
                    {
                        if (metadatas[i].data.HasMetadata(BasicKeyword.InterestPointParent.ToString()) == false) //ignorer les ip (pick and place)
                        {
                            if (metadatas[i].data.HasMetadata(BasicKeyword.ScenarioId.ToString()) == false) //ignorer les scenario
                            {
                                if (metadatas[i].data.HasMetadata(BasicKeyword.StepType.ToString()) == false) //ignorer les step (pick and place et move to)
                                {
                                    metadatas[i].data.AddMetadata(GetFullName(metadatas[i].transform), BasicKeyword.InstanceFullName.ToString());
                                    metadatas[i].data.AddMetadata(metadatas[i].name, BasicKeyword.InstanceName.ToString());
                                    PartMetadata data = new PartMetadata();
                                    data.part = metadatas[i].data;
                                    output.parts.Add(data);
                                }
                            }
                        }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// V2 form: the element name is the keyword itself.
        /// </summary>
        private void ParseAndStore(XmlNode node, ref Metadata.MetadataSet data, string keyword, int id = 0)
        {
            ParseAndStore(node, keyword, ref data, keyword, id);
        }
        /// <summary>
        /// Parses the id-th element named paramName below node as the keyword's registered type and
        /// stores it only when parsing reports success, so absent or placeholder elements add
        /// nothing. Unregistered keywords parse as String.
        /// </summary>
        private void ParseAndStore(XmlNode node, string paramName, ref Metadata.MetadataSet data, string keyword, int id = 0)
        {
            // The type comes from the keyword, not from paramName, so V1 element names map onto
            // the same types as V2.
            Metadata.KeywordType type = GetMetadataType(keyword);
            switch (type)
            {
                case Metadata.KeywordType.String:
                    if (ParseString(node, paramName, out string output0, id))
                    {
                        data.AddMetadata(output0, keyword);
                    }
                    break;
                case Metadata.KeywordType.Bool:
                    if (ParseBool(node, paramName, out bool output1, id))
                    {
                        data.AddMetadata(output1, keyword);
                    }
                    break;
                case Metadata.KeywordType.Int:
                    if (ParseInt(node, paramName, out int output2, id))
                    {
                        data.AddMetadata(output2, keyword);
                    }
                    break;
                case Metadata.KeywordType.Float:
                    if (ParseFloat(node, paramName, out float output3, id))
                    {
                        data.AddMetadata(output3, keyword);
                    }
                    break;
                case Metadata.KeywordType.Double:
                    if (ParseDouble(node, paramName, out double output4, id))
                    {
                        data.AddMetadata(output4, keyword);
                    }
                    break;
                case Metadata.KeywordType.Vector3:
                    if (ParseVector3(node, paramName, out Vector3 output5, id))
                    {
                        data.AddMetadata(output5, keyword);
                    }
                    break;
                case Metadata.KeywordType.Displacement:
                    if (ParseDisplacement(node, paramName, out Displacement output51, id))
                    {
                        data.AddMetadata(output51, keyword);
                    }
                    break;
                case Metadata.KeywordType.Matrix3:
                    if (ParseMatrix3(node, paramName, out Matrix3 output6, id))
                    {
                        data.AddMetadata(output6, keyword);
                    }
                    break;
                case Metadata.KeywordType.Matrix3s:
                    if (ParseMatrix3s(node, paramName, out Matrix3s output7, id))
                    {
                        data.AddMetadata(output7, keyword);
                    }
                    break;
                case Metadata.KeywordType.StringArray:
                    if (ParseStringArray(node, paramName, out string[] output8, id))
                    {
                        data.AddMetadata(output8, keyword);
                    }
                    break;
                case Metadata.KeywordType.BoolArray:
                    if (ParseBoolArray(node, paramName, out bool[] output9, id))
                    {
                        data.AddMetadata(output9, keyword);
                    }
                    break;
                case Metadata.KeywordType.IntArray:
                    if (ParseIntArray(node, paramName, out int[] output10, id))
                    {
                        data.AddMetadata(output10, keyword);
                    }
                    break;
                case Metadata.KeywordType.DoubleArray:
                    if (ParseDoubleArray(node, paramName, out double[] output11, id))
                    {
                        data.AddMetadata(output11, keyword);
                    }
                    break;
                case Metadata.KeywordType.ByteArray:
                    if (ParseByteArray(node, paramName, out byte[] output12, id))
                    {
                        data.AddMetadata(output12, keyword);
                    }
                    break;
                default:
                    break;
            }
        }
        private void ParseListAndStore(XmlNode node, ref Metadata.MetadataSet data, string keyword)
        {
            ParseListAndStore(node, keyword, ref data, keyword);
        }
        /// <summary>
        /// Counts the matching descendants and parses each one by index, giving one stored value
        /// per element. A null node, as when a V1 wrapper is missing, stores nothing. Example:
        /// three StepKeypoint elements store three StepKeypoint values.
        /// </summary>
        private void ParseListAndStore(XmlNode node, string paramName, ref Metadata.MetadataSet data, string keyword)
        {
            if (node != null)
            {
                // The node is cast to XmlElement to search its descendants; V1 passes the wrapper
                // found by tag name, V2 the step or feature node itself.
                XmlNodeList nodes = (node as XmlElement).GetElementsByTagName(paramName);
                for (int i = 0; i < nodes.Count; i++)
                {
                    ParseAndStore(node, paramName, ref data, keyword, i);
                }
            }
        }
        /// <summary>
        /// Discovers user keyword names among direct child elements only, skipping basic keywords,
        /// repeated names and elements whose content holds markup, which excludes wrappers like
        /// Physics, Steps or Keypoints. Escaped text such as "&amp;lt;" does not count as markup.
        /// Each discovered name is then read as a list, so repeated user elements keep every value.
        /// </summary>
        private void ParseUnbasicAndStore(XmlNode node, ref Metadata.MetadataSet data)
        {
            if (node == null)
            {
                return;
            }
            List<string> userKeywords = new List<string>();
            XmlNodeList nodes = node.ChildNodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                XmlElement userNode = nodes[i] as XmlElement;
                if (userNode == null)
                {
                    continue;
                }
                if (userNode.InnerXml.Contains("<"))
                {
                    continue;
                }
                string userKey = userNode.Name;
                if (IsMetadataBasic(userKey, out _))
                {
                    continue;
                }
                if (userKeywords.Contains(userKey))
                {
                    continue;
                }
                userKeywords.Add(userKey);
            }
            for (int i = 0; i < userKeywords.Count; i++)
            {
                ParseListAndStore(node, ref data, userKeywords[i]);
            }
        }

        /// <summary>
        /// X, Y and Z must all be present and parseable; if any is missing the result is zero and
        /// false, so nothing is stored. Each component is the first X, Y or Z below the element.
        /// </summary>
        private static bool ParseVector3(XmlNode node, string paramName, out Vector3 output, int id = 0)
        {
            // The null-conditional chain and XmlNodeList's indexer give null when node is not an
            // element or when fewer than id + 1 elements match, which makes the parse report
            // failure.
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            if (elt != null &&
                ParseFloat(elt, "X", out float x, 0) &&
                ParseFloat(elt, "Y", out float y, 0) &&
                ParseFloat(elt, "Z", out float z, 0))
            {
                output = new Vector3(x, y, z);
                return true;
            }
            else
            {
                output = Vector3.zero;
                return false;
            }
        }
        /// <summary>
        /// All nine entries are required; a failure yields identity and false.
        /// </summary>
        private static bool ParseMatrix3(XmlNode node, string paramName, out Matrix3 output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            if (elt != null &&
                ParseDouble(elt, "m11", out double m11, 0) &&
                ParseDouble(elt, "m12", out double m12, 0) &&
                ParseDouble(elt, "m13", out double m13, 0) &&
                ParseDouble(elt, "m21", out double m21, 0) &&
                ParseDouble(elt, "m22", out double m22, 0) &&
                ParseDouble(elt, "m23", out double m23, 0) &&
                ParseDouble(elt, "m31", out double m31, 0) &&
                ParseDouble(elt, "m32", out double m32, 0) &&
                ParseDouble(elt, "m33", out double m33, 0))
            {
                output = new Matrix3();
                output.m11 = m11;
                output.m12 = m12;
                output.m13 = m13;
                output.m21 = m21;
                output.m22 = m22;
                output.m23 = m23;
                output.m31 = m31;
                output.m32 = m32;
                output.m33 = m33;
                return true;
            }
            else
            {
                output = Matrix3.identity();
                return false;
            }
        }
        /// <summary>
        /// Only the six entries m11, m12, m13, m22, m23 and m33 are read, matching what
        /// Matrix3sToXml writes; a failure yields a default matrix and false.
        /// </summary>
        private static bool ParseMatrix3s(XmlNode node, string paramName, out Matrix3s output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            if (elt != null &&
                ParseDouble(elt, "m11", out double m11, 0) &&
                ParseDouble(elt, "m12", out double m12, 0) &&
                ParseDouble(elt, "m13", out double m13, 0) &&
                ParseDouble(elt, "m22", out double m22, 0) &&
                ParseDouble(elt, "m23", out double m23, 0) &&
                ParseDouble(elt, "m33", out double m33, 0))
            {
                output = new Matrix3s();
                output.m11 = m11;
                output.m12 = m12;
                output.m13 = m13;
                output.m22 = m22;
                output.m23 = m23;
                output.m33 = m33;
                return true;
            }
            else
            {
                output = new Matrix3s();
                return false;
            }
        }
        /// <summary>
        /// An empty element or the text "N/A..." counts as absent. A comma becomes a point before
        /// invariant parsing, so "1,5" reads as 1.5; text that still does not parse makes
        /// float.Parse throw FormatException, which ends the import.
        /// </summary>
        private static bool ParseFloat(XmlNode node, string paramName, out float output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            if (elt != null)
            {
                string input = elt.InnerText;
                if (input != null && input != "N/A..." && input != "")
                {
                    input = input.Replace(',', '.');
                    output = float.Parse(input, numberFormat);
                    return true;
                }
            }
            output = 0;
            return false;
        }
        /// <summary>
        /// Same rules as ParseFloat, at double precision.
        /// </summary>
        private static bool ParseDouble(XmlNode node, string paramName, out double output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            if (elt != null)
            {
                string input = elt.InnerText;
                if (input != null && input != "N/A..." && input != "")
                {
                    input = input.Replace(',', '.');
                    output = double.Parse(input, numberFormat);
                    return true;
                }
            }
            output = 0;
            return false;
        }
        /// <summary>
        /// Same absent-value rules but without the comma replacement; int.Parse throws on text such
        /// as "2.0".
        /// </summary>
        private static bool ParseInt(XmlNode node, string paramName, out int output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            if (elt != null)
            {
                string input = elt.InnerText;
                if (input != null && input != "N/A..." && input != "")
                {
                    output = int.Parse(input);
                    return true;
                }
            }
            output = 0;
            return false;
        }
        /// <summary>
        /// An existing but empty element yields "" and still counts as found.
        /// </summary>
        private static bool ParseString(XmlNode node, string paramName, out string output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = (elt != null) ? elt.InnerText : "";
            return (elt != null);
        }
        /// <summary>
        /// bool.Parse accepts "true" or "false" in any letter case; other text, including an empty
        /// element, throws.
        /// </summary>
        private static bool ParseBool(XmlNode node, string paramName, out bool output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = (elt != null) ? bool.Parse(elt.InnerText) : false;
            return (elt != null);
        }
        /// <summary>
        /// Converting the text is left to Metadata.StringToDisplacement; a missing element gives
        /// identity and false.
        /// </summary>
        private static bool ParseDisplacement(XmlNode node, string paramName, out Displacement output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = (elt != null) ? Metadata.StringToDisplacement(elt.InnerText) : Displacement.identity;
            return (elt != null);
        }
        /// <summary>
        /// The text is split on ';' by Metadata.StringToStringArray.
        /// </summary>
        private static bool ParseStringArray(XmlNode node, string paramName, out string[] output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = (elt != null) ? Metadata.StringToStringArray(elt.InnerText, ';') : new string[0];
            return (elt != null);
        }
        /// <summary>
        /// The remaining array parsers follow the same pattern: the text format is left to
        /// Metadata's converters, and a missing element gives an empty array and false.
        /// </summary>
        private static bool ParseBoolArray(XmlNode node, string paramName, out bool[] output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = (elt != null) ? Metadata.StringToBoolArray(elt.InnerText) : new bool[0];
            return (elt != null);
        }
        private static bool ParseIntArray(XmlNode node, string paramName, out int[] output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = (elt != null) ? Metadata.StringToIntArray(elt.InnerText) : new int[0];
            return (elt != null);
        }
        private static bool ParseDoubleArray(XmlNode node, string paramName, out double[] output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = (elt != null) ? Metadata.StringToDoubleArray(elt.InnerText) : new double[0];
            return (elt != null);
        }
        private static bool ParseByteArray(XmlNode node, string paramName, out byte[] output, int id = 0)
        {
            XmlNode elt = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = (elt != null) ? Metadata.StringToByteArray(elt.InnerText) : new byte[0];
            return (elt != null);
        }

        /// <summary>
        /// Writes nothing for a keyword the set lacks. Vector3 and both matrix types become nested
        /// blocks whose strings already end in a newline, hence Write; every other type becomes one
        /// escaped line of GetMetadataValue's text, hence WriteLine.
        /// </summary>
        private static void WriteMetadataToXml(string prefix, StringWriter sw, ref Metadata.MetadataSet data, string keyword)
        {
            if (data.HasMetadata(keyword) == false)
            {
                return;
            }
            // The type comes from the keyword table, so a user keyword registered as Vector3 gets
            // the nested layout and an unregistered one the single-line layout.
            Metadata.KeywordType type = GetMetadataType(keyword);
            switch (type)
            {
                case Metadata.KeywordType.Vector3:
                    sw.Write(Vector3ToXml(prefix, (Vector3)data.GetMetadata(keyword), keyword));
                    break;
                case Metadata.KeywordType.Matrix3:
                    sw.Write(Matrix3ToXml(prefix, (Matrix3)data.GetMetadata(keyword), keyword));
                    break;
                case Metadata.KeywordType.Matrix3s:
                    sw.Write(Matrix3sToXml(prefix, (Matrix3s)data.GetMetadata(keyword), keyword));
                    break;
                default:
                    sw.WriteLine(StringToXml(prefix, data.GetMetadataValue(keyword), keyword));
                    break;
            }
        }
        /// <summary>
        /// Writes one element per value, all with the same tag; the boxed values and their string
        /// forms are fetched separately and indexed together.
        /// </summary>
        private static void WriteMetadataListToXml(string prefix, StringWriter sw, ref Metadata.MetadataSet data, string keyword)
        {
            if (data.HasMetadata(keyword) == false)
            {
                return;
            }
            List<object> values = data.GetMetadataList(keyword);
            List<string> stringValues = data.GetMetadataListValues(keyword);
            Metadata.KeywordType type = GetMetadataType(keyword);
            switch (type)
            {
                case Metadata.KeywordType.Vector3:
                    for (int i = 0; i < values.Count; i++)
                    {
                        sw.Write(Vector3ToXml(prefix, (Vector3)values[i], keyword));
                    }
                    break;
                case Metadata.KeywordType.Matrix3:
                    for (int i = 0; i < values.Count; i++)
                    {
                        sw.Write(Matrix3ToXml(prefix, (Matrix3)values[i], keyword));
                    }
                    break;
                case Metadata.KeywordType.Matrix3s:
                    for (int i = 0; i < values.Count; i++)
                    {
                        sw.Write(Matrix3sToXml(prefix, (Matrix3s)values[i], keyword));
                    }
                    break;
                default:
                    for (int i = 0; i < values.Count; i++)
                    {
                        sw.WriteLine(StringToXml(prefix, stringValues[i], keyword));
                    }
                    break;
            }
        }
        /// <summary>
        /// Goes through the user keywords in stored order. A repeatable keyword is written as its
        /// whole list the first time it is seen and then remembered, so its later entries are
        /// skipped; a unique keyword is written as it comes.
        /// </summary>
        private static void WriteUnbasicMetadataToXml(string prefix, StringWriter sw, ref Metadata.MetadataSet data)
        {
            Metadata.MetadataSet userMetadata = data.GetUnbasicMetadata();
            List<string> writtenLists = new List<string>();
            for (int i = 0; i < userMetadata.values.Count; i++)
            {
                string keyword = userMetadata.values[i].keyword;
                if (!IsMetadataUnique(keyword))
                {
                    if (!writtenLists.Contains(keyword))
                    {
                        writtenLists.Add(keyword);
                        WriteMetadataListToXml(prefix, sw, ref data, keyword);
                    }
                    continue;
                }
                WriteMetadataToXml(prefix, sw, ref data, userMetadata.values[i].keyword);
            }
        }
        /// <summary>
        /// SecurityElement.Escape turns &lt;, &gt;, &amp;, quotes and apostrophes into entities, so
        /// such characters in values come back unchanged through XmlDocument; the tag name is not
        /// escaped and has to be a valid XML name.
        /// </summary>
        private static string StringToXml(string prefix, string s, string paramName)
        {
            return prefix + "<" + paramName + ">" + System.Security.SecurityElement.Escape(s) + "</" + paramName + ">";
        }
        /// <summary>
        /// Components use invariant formatting, so (1.5, 0, -2) is written as 1.5, 0 and -2 in X, Y
        /// and Z elements, each on its own line.
        /// </summary>
        private static string Vector3ToXml(string prefix, Vector3 v, string paramName)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(prefix + "<" + paramName + ">");
            sb.AppendLine(prefix + "  <X>" + v.x.ToString(numberFormat) + "</X>");
            sb.AppendLine(prefix + "  <Y>" + v.y.ToString(numberFormat) + "</Y>");
            sb.AppendLine(prefix + "  <Z>" + v.z.ToString(numberFormat) + "</Z>");
            sb.AppendLine(prefix + "</" + paramName + ">");
            return sb.ToString();
        }
        /// <summary>
        /// One matrix row per line, three entries each; the reader finds entries by tag name, so
        /// the line layout does not matter.
        /// </summary>
        private static string Matrix3ToXml(string prefix, Matrix3 m, string paramName)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(prefix + "<" + paramName + ">");
            sb.AppendLine(prefix + "  <m11>" + m.m11.ToString(numberFormat) + "</m11><m12>" + m.m12.ToString(numberFormat) + "</m12><m13>" + m.m13.ToString(numberFormat) + "</m13>");
            sb.AppendLine(prefix + "  <m21>" + m.m21.ToString(numberFormat) + "</m21><m22>" + m.m22.ToString(numberFormat) + "</m22><m23>" + m.m23.ToString(numberFormat) + "</m23>");
            sb.AppendLine(prefix + "  <m31>" + m.m31.ToString(numberFormat) + "</m31><m32>" + m.m32.ToString(numberFormat) + "</m32><m33>" + m.m33.ToString(numberFormat) + "</m33>");
            sb.AppendLine(prefix + "</" + paramName + ">");
            return sb.ToString();
        }
        /// <summary>
        /// Upper triangle only: three, two and one entries on the three lines.
        /// </summary>
        private static string Matrix3sToXml(string prefix, Matrix3s m, string paramName)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(prefix + "<" + paramName + ">");
            sb.AppendLine(prefix + "  <m11>" + m.m11.ToString(numberFormat) + "</m11><m12>" + m.m12.ToString(numberFormat) + "</m12><m13>" + m.m13.ToString(numberFormat) + "</m13>");
            sb.AppendLine(prefix + "  <m22>" + m.m22.ToString(numberFormat) + "</m22><m23>" + m.m23.ToString(numberFormat) + "</m23>");
            sb.AppendLine(prefix + "  <m33>" + m.m33.ToString(numberFormat) + "</m33>");
            sb.AppendLine(prefix + "</" + paramName + ">");
            return sb.ToString();
        }

        /// <summary>
        /// V1 uses fixed element names that differ from the keywords, and values are looked up
        /// inside wrappers: Products, Physics, Kinematics and its sub-groups, Controller,
        /// InterestPoints, Keypoints, Processes and Steps. Each wrapper lookup takes the first
        /// match, and a missing wrapper leaves its keywords out. User keywords are not read from V1
        /// files.
        /// </summary>
        private void ParseMetadataFileV1(XmlNode root, bool importProduct, bool importProcess, ref SceneMetadata importedMetadata)
        {
            if (importProduct)
            {
                // Only the first Products element is used, and a file without one imports no
                // parts.
                XmlNode products = (root as XmlElement).GetElementsByTagName("Products")[0];
                if (products != null)
                {
                    XmlNodeList productNodes = (products as XmlElement).GetElementsByTagName("Product");
                    for (int i = 0; i < productNodes.Count; i++)
                    {
                        PartMetadata part = new PartMetadata();
                        Metadata.MetadataSet partData = new Metadata.MetadataSet();

                        ParseAndStore(productNodes[i], "InstanceName", ref partData, BasicKeyword.InstanceName.ToString());
                        ParseAndStore(productNodes[i], "InstanceFullName", ref partData, BasicKeyword.InstanceFullName.ToString());
                        ParseAndStore(productNodes[i], "PartType", ref partData, BasicKeyword.PartType.ToString());

                        // Physics values are looked up inside the first Physics element below the
                        // product.
                        XmlNode physicsNode = (productNodes[i] as XmlElement).GetElementsByTagName("Physics")[0];
                        if (physicsNode != null)
                        {
                            ParseAndStore(physicsNode, "UseWeight", ref partData, BasicKeyword.PartUseWeight.ToString());
                            ParseAndStore(physicsNode, "Mass", ref partData, BasicKeyword.PartMass.ToString());
                            ParseAndStore(physicsNode, "CenterOfMass", ref partData, BasicKeyword.PartCom.ToString());
                            ParseAndStore(physicsNode, "InertiaMoments", ref partData, BasicKeyword.PartInertiaMoments.ToString());
                            ParseAndStore(physicsNode, "InertiaAxes", ref partData, BasicKeyword.PartInertiaAxes.ToString());
                            ParseAndStore(physicsNode, "InertiaMatrix", ref partData, BasicKeyword.PartInertiaMatrix.ToString());
                        }

                        XmlNode kinematicsNode = (productNodes[i] as XmlElement).GetElementsByTagName("Kinematics")[0];
                        if (kinematicsNode != null)
                        {
                            ParseAndStore(kinematicsNode, "KinematicParent", ref partData, BasicKeyword.KinematicParent.ToString());
                            ParseAndStore(kinematicsNode, "JointAxisReferential", ref partData, BasicKeyword.JointAxisReferential.ToString());
                            ParseAndStore(kinematicsNode, "JointAxis", ref partData, BasicKeyword.JointAxis.ToString());
                            ParseAndStore(kinematicsNode, "JointAxisCenter", ref partData, BasicKeyword.JointAxisCenter.ToString());

                            // Joint sub-groups are searched within Kinematics; each missing group
                            // leaves its keywords out.
                            XmlNode limitsNode = (kinematicsNode as XmlElement).GetElementsByTagName("JointLimits")[0];
                            if (limitsNode != null)
                            {
                                ParseAndStore(limitsNode, "JointUseMaxValue", ref partData, BasicKeyword.JointUseMaxValue.ToString());
                                ParseAndStore(limitsNode, "JointMaxValue", ref partData, BasicKeyword.JointMaxValue.ToString());
                                ParseAndStore(limitsNode, "JointUseMinValue", ref partData, BasicKeyword.JointUseMinValue.ToString());
                                ParseAndStore(limitsNode, "JointMinValue", ref partData, BasicKeyword.JointMinValue.ToString());
                            }
                            XmlNode dampingNode = (kinematicsNode as XmlElement).GetElementsByTagName("JointDamping")[0];
                            if (dampingNode != null)
                            {
                                ParseAndStore(dampingNode, "JointUseDamping", ref partData, BasicKeyword.JointUseDamping.ToString());
                                ParseAndStore(dampingNode, "JointDampingValue", ref partData, BasicKeyword.JointDampingValue.ToString());
                            }
                            XmlNode frictionNode = (kinematicsNode as XmlElement).GetElementsByTagName("JointFriction")[0];
                            if (frictionNode != null)
                            {
                                ParseAndStore(frictionNode, "JointUseFriction", ref partData, BasicKeyword.JointUseFriction.ToString());
                                ParseAndStore(frictionNode, "JointFrictionValue", ref partData, BasicKeyword.JointFrictionValue.ToString());
                            }
                            XmlNode mobileNode = (kinematicsNode as XmlElement).GetElementsByTagName("MobileJoint")[0];
                            if (mobileNode != null)
                            {
                                ParseAndStore(mobileNode, "MobileWeldAtStart", ref partData, BasicKeyword.MobileWeldAtStart.ToString());
                                ParseAndStore(mobileNode, "MobileUseDamping", ref partData, BasicKeyword.MobileUseDamping.ToString());
                                ParseAndStore(mobileNode, "MobileTranslationDamping", ref partData, BasicKeyword.MobileTranslationDamping.ToString());
                                ParseAndStore(mobileNode, "MobileRotationDamping", ref partData, BasicKeyword.MobileRotationDamping.ToString());
                            }
                            XmlNode mappedNode = (kinematicsNode as XmlElement).GetElementsByTagName("MappedJoint")[0];
                            if (mappedNode != null)
                            {
                                ParseAndStore(mappedNode, "MappedControllingJoint", ref partData, BasicKeyword.MappedControllingJoint.ToString());
                                ParseAndStore(mappedNode, "MappedType", ref partData, BasicKeyword.MappedType.ToString());
                                ParseAndStore(mappedNode, "MappedScale", ref partData, BasicKeyword.MappedScale.ToString());
                                ParseAndStore(mappedNode, "MappedOffset", ref partData, BasicKeyword.MappedOffset.ToString());
                            }
                        }

                        XmlNode controllerNode = (productNodes[i] as XmlElement).GetElementsByTagName("Controller")[0];
                        if (controllerNode != null)
                        {
                            ParseAndStore(controllerNode, "ControllerMode", ref partData, BasicKeyword.JointControllerMode.ToString());
                            ParseAndStore(controllerNode, "ControllerDesiredPosition", ref partData, BasicKeyword.JointControllerDesiredPosition.ToString());
                            ParseAndStore(controllerNode, "ControllerProportionalGain", ref partData, BasicKeyword.JointControllerProportionalGain.ToString());
                            ParseAndStore(controllerNode, "ControllerDesiredVelocity", ref partData, BasicKeyword.JointControllerDesiredVelocity.ToString());
                            ParseAndStore(controllerNode, "ControllerDerivedGain", ref partData, BasicKeyword.JointControllerDerivedGain.ToString());
                        }

                        // Interest points and keypoints are read only inside their wrappers,
                        // unlike in V2.
                        XmlNode intposs = (productNodes[i] as XmlElement).GetElementsByTagName("InterestPoints")[0];
                        if (intposs != null)
                        {
                            XmlNodeList intpoints = (intposs as XmlElement).GetElementsByTagName("InterestPoint");
                            for (int j = 0; j < intpoints.Count; j++)
                            {
                                Metadata.MetadataSet intpointData = new Metadata.MetadataSet();
                                // V1 features have no InstanceName: Name is stored as the full
                                // name, and GetOrCreateFeature uses the last path segment when it
                                // has to create the object and is given no short name.
                                ParseAndStore(intpoints[j], "Name", ref intpointData, BasicKeyword.InstanceFullName.ToString());
                                ParseAndStore(intpoints[j], "Position", ref intpointData, BasicKeyword.InterestPointPosition.ToString());
                                ParseAndStore(intpoints[j], "ParentPart", ref intpointData, BasicKeyword.InterestPointParent.ToString());
                                part.intpoints.Add(intpointData);
                            }
                        }

                        XmlNode kps = (productNodes[i] as XmlElement).GetElementsByTagName("Keypoints")[0];
                        if (kps != null)
                        {
                            XmlNodeList keypoints = (kps as XmlElement).GetElementsByTagName("Keypoint");
                            for (int j = 0; j < keypoints.Count; j++)
                            {
                                Metadata.MetadataSet keypointData = new Metadata.MetadataSet();
                                ParseAndStore(keypoints[j], "Name", ref keypointData, BasicKeyword.InstanceFullName.ToString());
                                ParseAndStore(keypoints[j], "Type", ref keypointData, BasicKeyword.KeypointType.ToString());
                                ParseAndStore(keypoints[j], "Position", ref keypointData, BasicKeyword.KeypointPosition.ToString());
                                ParseAndStore(keypoints[j], "KeypointParent", ref keypointData, BasicKeyword.KeypointParent.ToString());
                                ParseAndStore(keypoints[j], "MainAxis", ref keypointData, BasicKeyword.KeypointMainAxis.ToString());
                                ParseAndStore(keypoints[j], "DistanceTolerance", ref keypointData, BasicKeyword.KeypointDistanceTolerance.ToString());
                                ParseAndStore(keypoints[j], "Axis1AngleTolerance", ref keypointData, BasicKeyword.KeypointAxis1Tolerance.ToString());
                                ParseAndStore(keypoints[j], "Axis1Symmetry", ref keypointData, BasicKeyword.KeypointAxis1Symmetry.ToString());
                                ParseAndStore(keypoints[j], "Axis2AngleTolerance", ref keypointData, BasicKeyword.KeypointAxis2Tolerance.ToString());
                                ParseAndStore(keypoints[j], "Axis2Symmetry", ref keypointData, BasicKeyword.KeypointAxis2Symmetry.ToString());
                                ParseAndStore(keypoints[j], "Alignment", ref keypointData, BasicKeyword.KeypointAlignment.ToString());
                                ParseAndStore(keypoints[j], "Welding", ref keypointData, BasicKeyword.KeypointWelding.ToString());
                                ParseAndStore(keypoints[j], "LinearSpeed", ref keypointData, BasicKeyword.KeypointLinearSpeed.ToString());
                                ParseAndStore(keypoints[j], "AngularSpeed", ref keypointData, BasicKeyword.KeypointAngularSpeed.ToString());
                                part.keypoints.Add(keypointData);
                            }
                        }

                        part.part = partData;
                        importedMetadata.parts.Add(part);
                    }
                }
            }
            if (importProcess)
            {
                // A Processes element must be present for any scenario to be read.
                XmlNode processes = (root as XmlElement).GetElementsByTagName("Processes")[0];
                if (processes != null)
                {
                    XmlNodeList scenarios = (processes as XmlElement).GetElementsByTagName("Process");
                    for (int i = 0; i < scenarios.Count; i++)
                    {
                        ScenarioMetadata scenario = new ScenarioMetadata();
                        Metadata.MetadataSet scenarioData = new Metadata.MetadataSet();
                        {
                            XmlNode scenarioNode = scenarios[i];
                            ParseAndStore(scenarioNode, "Name", ref scenarioData, BasicKeyword.InstanceName.ToString());
                            ParseAndStore(scenarioNode, "InstanceFullName", ref scenarioData, BasicKeyword.InstanceFullName.ToString());
                            ParseAndStore(scenarioNode, "Id", ref scenarioData, BasicKeyword.ScenarioId.ToString());
                            ParseAndStore(scenarioNode, "Loop", ref scenarioData, BasicKeyword.ScenarioLoop.ToString());
                            ParseAndStore(scenarioNode, "ActivateAtStart", ref scenarioData, BasicKeyword.ScenarioActivateAtStart.ToString());

                            // A process without a Steps wrapper yields a scenario with no steps.
                            XmlNode stepss = (scenarioNode as XmlElement).GetElementsByTagName("Steps")[0];
                            if (stepss != null)
                            {
                                XmlNodeList steps = (stepss as XmlElement).GetElementsByTagName("Step");
                                for (int j = 0; j < steps.Count; j++)
                                {
                                    Metadata.MetadataSet stepData = new Metadata.MetadataSet();
                                    XmlNode stepNode = steps[j];
                                    ParseAndStore(stepNode, "Id", ref stepData, BasicKeyword.StepId.ToString());
                                    // A V1 step's scenario id is the first Id below its Process,
                                    // which is the process's own Id as long as that element
                                    // precedes the Steps wrapper in the file; the step's own Id is
                                    // read from the step node.
                                    ParseAndStore(scenarioNode, "Id", ref stepData, BasicKeyword.StepScenarioId.ToString());
                                    ParseAndStore(stepNode, "Name", ref stepData, BasicKeyword.InstanceName.ToString());
                                    ParseAndStore(stepNode, "InstanceFullName", ref stepData, BasicKeyword.InstanceFullName.ToString());
                                    ParseAndStore(stepNode, "Type", ref stepData, BasicKeyword.StepType.ToString());

                                    // A missing wrapper lookup gives null, which ParseListAndStore
                                    // treats as an empty list.
                                    XmlNode mandsteps = (stepNode as XmlElement).GetElementsByTagName("MandatoryStepsIds")[0];
                                    ParseListAndStore(mandsteps, "MandatoryStepId", ref stepData, BasicKeyword.StepMandatoryStepId.ToString());

                                    XmlNode forbsteps = (stepNode as XmlElement).GetElementsByTagName("ForbiddenStepsIds")[0];
                                    ParseListAndStore(forbsteps, "ForbiddenStepId", ref stepData, BasicKeyword.StepForbiddenStepId.ToString());

                                    XmlNode intposs = (stepNode as XmlElement).GetElementsByTagName("InterestPoints")[0];
                                    ParseListAndStore(intposs, "InterestPoint", ref stepData, BasicKeyword.StepInterestPoint.ToString());

                                    XmlNode keypoints = (stepNode as XmlElement).GetElementsByTagName("Keypoints")[0];
                                    ParseListAndStore(keypoints, "Keypoint", ref stepData, BasicKeyword.StepKeypoint.ToString());

                                    ParseAndStore(stepNode, "HeldParts", ref stepData, BasicKeyword.StepHeldParts.ToString());
                                    ParseAndStore(stepNode, "Repeatable", ref stepData, BasicKeyword.StepRepeatable.ToString());
                                    ParseAndStore(stepNode, "UnweldParts", ref stepData, BasicKeyword.StepUnweldParts.ToString());
                                    ParseAndStore(stepNode, "MovetoTarget", ref stepData, BasicKeyword.StepMovetoTarget.ToString());
                                    ParseAndStore(stepNode, "Tempo", ref stepData, BasicKeyword.StepTempo.ToString());
                                    ParseAndStore(stepNode, "Action", ref stepData, BasicKeyword.StepAction.ToString());
                                    ParseAndStore(stepNode, "ActionScenarioId", ref stepData, BasicKeyword.StepActionScenarioId.ToString());
                                    scenario.steps.Add(stepData);
                                }
                            }
                            scenario.scenario = scenarioData;
                            importedMetadata.scenarios.Add(scenario);
                        }
                    }
                }
            }
        }

        #endregion

    }
}
