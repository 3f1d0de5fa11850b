/*
 * Moves assembly metadata between an XML file, per-object Metadata components and live simulation
 * components in a Unity scene. Import parses the file into a SceneMetadata tree and attaches it to
 * scene objects by full path, recreating missing features. ApplyMetadata then turns the stored
 * metadata into part, keypoint, interest point, step and scenario components in two passes.
 * Extraction reads those components back into metadata, and export serializes the stored Metadata
 * components through SceneMetadata.ToString. A keyword table, extendable by CustomMetadata
 * components, gives each keyword its value type and whether it may repeat, and static helpers
 * reach the scene instance through a lazily found singleton.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEngine;
using cysario.unity;
using cysario.unity.math;
using cysario.unity.utils;
using xde_plugin;
using xde_sdk;
using xde_types.core;
using RalmeTor.Accessory;
using RalmeTor.Assembly;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    /// <summary>
    /// One instance is expected per scene: the static helpers locate it with FindObjectOfType and
    /// cache it, so with several instances they all use whichever one that search returns.
    /// </summary>
    public class MetadataManager : MonoBehaviour
    {
        /// <summary>
        /// Path of the XML file that ImportMetadata reads and ExportSceneMetadata overwrites. An
        /// empty string makes import log and return, and makes export return silently, without
        /// touching the scene or any file.
        /// </summary>
        [HideInInspector] public string xmlFile = "";
        /// <summary>
        /// Root searched by every "All" method and parent of the scenario objects that
        /// GenerateMetadata creates during import. Awake only logs a warning when it is left
        /// unassigned.
        /// </summary>
        public GameObject sceneObjects;
        /// <summary>
        /// Format version written into every export. ParseMetadataFile sends files whose version is
        /// exactly 1.0 to the version 1 reader and files whose version is 2.0 or more to the
        /// version 2 reader.
        /// </summary>
        const float Version = 2.0f;
        /// <summary>
        /// Invariant culture formatting, so vectors, matrices and parsed floats and doubles use '.'
        /// as the decimal separator whatever the machine locale is.
        /// </summary>
        static NumberFormatInfo numberFormat = CultureInfo.InvariantCulture.NumberFormat;
        /// <summary>
        /// Separator for the uniqueness suffix that SetName and CheckChildrenNames append, giving
        /// sibling names such as "Step", "Step~1" and "Step~2".
        /// </summary>
        static char namesUnicitySeparator = '~';
        /// <summary>
        /// Built-in keyword table. The first MetadataInfo argument marks a keyword as single-valued
        /// (true) or allowed to repeat (false), and the second gives the value type used to parse,
        /// cast and write it. Only the four step reference lists repeat: mandatory step ids,
        /// forbidden step ids, interest points and keypoints. A BasicKeyword member without an
        /// entry here is treated as a String by GetMetadataType.
        /// </summary>
        Dictionary<string, Metadata.MetadataInfo> metadataInfos = new Dictionary<string, Metadata.MetadataInfo>
        {
            {BasicKeyword.InstanceName.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.InstanceFullName.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.PartType.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.PartUseWeight.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.PartMass.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            {BasicKeyword.PartCom.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Vector3) },
            {BasicKeyword.PartInertiaMoments.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Vector3) },
            {BasicKeyword.PartInertiaAxes.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Matrix3) },
            {BasicKeyword.PartInertiaMatrix.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Matrix3s) },
            {BasicKeyword.KinematicParent.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.JointAxisReferential.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.JointAxis.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Vector3) },
            {BasicKeyword.JointAxisCenter.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Vector3) },
            {BasicKeyword.JointUseMaxValue.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.JointMaxValue.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            {BasicKeyword.JointUseMinValue.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.JointMinValue.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            {BasicKeyword.JointUseDamping.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.JointDampingValue.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            {BasicKeyword.JointUseFriction.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.JointFrictionValue.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            {BasicKeyword.JointControllerMode.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.JointControllerDesiredPosition.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            {BasicKeyword.JointControllerProportionalGain.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            {BasicKeyword.JointControllerDesiredVelocity.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            {BasicKeyword.JointControllerDerivedGain.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            {BasicKeyword.MobileWeldAtStart.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.MobileUseDamping.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.MobileTranslationDamping.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            {BasicKeyword.MobileRotationDamping.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Double) },
            {BasicKeyword.MappedType.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.MappedControllingJoint.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.MappedScale.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            {BasicKeyword.MappedOffset.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            {BasicKeyword.KeypointType.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.KeypointPosition.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Displacement) },
            {BasicKeyword.KeypointParent.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.KeypointMainAxis.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.KeypointDistanceTolerance.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            {BasicKeyword.KeypointAxis1Tolerance.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            {BasicKeyword.KeypointAxis1Symmetry.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.KeypointAxis2Tolerance.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            {BasicKeyword.KeypointAxis2Symmetry.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.KeypointWelding.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.KeypointAlignment.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.KeypointLinearSpeed.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            {BasicKeyword.KeypointAngularSpeed.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            {BasicKeyword.InterestPointPosition.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Displacement) },
            {BasicKeyword.InterestPointParent.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.StepScenarioId.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Int) },
            {BasicKeyword.StepId.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Int) },
            {BasicKeyword.StepMandatoryStepId.ToString(), new Metadata.MetadataInfo(false, Metadata.KeywordType.Int) },
            {BasicKeyword.StepForbiddenStepId.ToString(), new Metadata.MetadataInfo(false, Metadata.KeywordType.Int) },
            {BasicKeyword.StepType.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.StepInterestPoint.ToString(), new Metadata.MetadataInfo(false, Metadata.KeywordType.String) },
            {BasicKeyword.StepKeypoint.ToString(), new Metadata.MetadataInfo(false, Metadata.KeywordType.String) },
            {BasicKeyword.StepHeldParts.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.StepUnweldParts.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.StepRepeatable.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.StepMovetoTarget.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.StepTempo.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Float) },
            {BasicKeyword.StepAction.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.String) },
            {BasicKeyword.StepActionScenarioId.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Int) },
            {BasicKeyword.ScenarioId.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Int) },
            {BasicKeyword.ScenarioLoop.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) },
            {BasicKeyword.ScenarioActivateAtStart.ToString(), new Metadata.MetadataInfo(true, Metadata.KeywordType.Bool) }
        };
        /// <summary>
        /// Components that contribute extra keyword definitions. MetadataInfos merges them after
        /// the built-in table, and it ignores a keyword that is already defined, whether built in
        /// or declared by an earlier entry in this list.
        /// </summary>
        public List<CustomMetadata> customMetadataInfos = new List<CustomMetadata>();
        /// <summary>
        /// Cache filled on first use by the KinematicsManager property.
        /// </summary>
        KinematicsManager kinematicsManager;
        /// <summary>
        /// Static cache behind the Manager property, so the static helpers can reach this
        /// instance's keyword table.
        /// </summary>
        static MetadataManager manager;

        /// <summary>
        /// Each event below is raised once, as the last step of its operation. The null-conditional
        /// invoke makes raising a no-op when there are no subscribers.
        /// </summary>
        public delegate void ImportEndedHandler();

        /// <summary>
        /// Raised after ImportMetadata has attached the parsed metadata to objects, which is before
        /// ApplyMetadata has built any components from it. It is not raised when the file is
        /// missing.
        /// </summary>
        public event ImportEndedHandler ImportEnded;
        public delegate void ExportEndedHandler();

        /// <summary>
        /// Raised after ExportSceneMetadata has written and closed the file. It is not raised when
        /// xmlFile is empty or the root is null.
        /// </summary>
        public event ExportEndedHandler ExportEnded;
        public delegate void ApplyEndedHandler();

        /// <summary>
        /// Raised after ApplyMetadata has created and configured the components and
        /// KinematicsManager has rechecked its objects.
        /// </summary>
        public event ApplyEndedHandler ApplyEnded;
        public delegate void ExtractEndedHandler();

        /// <summary>
        /// Raised after ExtractMetadataFromScene has written the extracted metadata back onto scene
        /// objects. It is not raised for a null root.
        /// </summary>
        public event ExtractEndedHandler ExtractEnded;

        #region Metadata Keywords

        /// <summary>
        /// Keypoint kinds stored as text under KeypointType and parsed ignoring case. MoveTo yields
        /// a robot keypoint, while any other value, Unknown included, yields a plain keypoint.
        /// </summary>
        public enum KeypointType
        {
            Placing,
            MoveTo,
            Unknown
        }

        /// <summary>
        /// Step kinds stored as text under StepType. CreateMetadataStep maps each kind to a
        /// component class and falls back to the base step class for Unknown. Export picks the kind
        /// from the step component's runtime type.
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
        /// Member names are used verbatim, through ToString, as keys in metadata sets and as XML
        /// element names in version 2 files. Renaming a member therefore changes the file format
        /// and orphans values already stored under the old name. IsMetadataBasic matches these
        /// names ignoring case.
        /// </summary>
        public enum BasicKeyword
        {
            // Products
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

            // Keypoints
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

            // InterestPoints
            InterestPointPosition,
            InterestPointParent,

            // Processes
            StepScenarioId,
            StepId,
            StepMandatoryStepId,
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

            ScenarioId,
            ScenarioLoop,
            ScenarioActivateAtStart
        }

        #endregion

        #region Metadata Containers

        /// <summary>
        /// One exported product: the part's own set plus the keypoint and interest point sets
        /// grouped under it. Extraction also uses an instance with an empty part set as a bucket
        /// for keypoints that have no owning part, and for Metadata that falls into no category.
        /// </summary>
        public class PartMetadata
        {
            public Metadata.MetadataSet part = new Metadata.MetadataSet();
            public List<Metadata.MetadataSet> keypoints = new List<Metadata.MetadataSet>();
            public List<Metadata.MetadataSet> intpoints = new List<Metadata.MetadataSet>();
        }

        /// <summary>
        /// One process: the scenario set and its steps in list order. Step ids and mandatory step
        /// ids refer to positions in that list.
        /// </summary>
        public class ScenarioMetadata
        {
            public Metadata.MetadataSet scenario = new Metadata.MetadataSet();
            public List<Metadata.MetadataSet> steps = new List<Metadata.MetadataSet>();
        }

        /// <summary>
        /// Tree shared by import, extraction and export, which ToString renders as a version 2 XML
        /// document.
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
            /// One-line summary used in log messages; the total value count is computed but left
            /// out of the text. Parts are counted only when they hold a PartType, so a
            /// keypoint-only bucket adds to the keypoints count but not to the parts count.
            /// </summary>
            public string ToShortString()
            {
                int values, parts, kp, ip, scenarios, steps;
                GetMetadataCount(out values, out parts, out kp, out ip, out scenarios, out steps);
                return parts + " parts / " + kp + " kps / " + ip + " ips / " + scenarios + " scenarios / " + steps + " steps";
            }

            /// <summary>
            /// Tallies by walking the whole tree. outValues sums the entries of every set at every
            /// level, outParts counts only part sets that hold a PartType, and the other outputs
            /// count list entries. Example: one typed part with 5 values and two keypoints of 4
            /// values each, plus a bucket holding one keypoint of 3 values, gives outValues 16,
            /// outParts 1 and outKp 3.
            /// </summary>
            public void GetMetadataCount(out int outValues, out int outParts, out int outKp, out int outIp, out int outScenarios, out int outSteps)
            {
                outValues = outParts = outKp = outIp = outScenarios = outSteps = 0;

                for (int i = 0; i < parts.Count; i++)
                {
                    outValues += parts[i].part.values.Count;
                    if (parts[i].part.HasMetadata(BasicKeyword.PartType.ToString())) { outParts++; }
                    for (int j = 0; j < parts[i].keypoints.Count; j++) { outValues += parts[i].keypoints[j].values.Count; }
                    outKp += parts[i].keypoints.Count;
                    for (int j = 0; j < parts[i].intpoints.Count; j++) { outValues += parts[i].intpoints[j].values.Count; }
                    outIp += parts[i].intpoints.Count;
                }
                for (int i = 0; i < scenarios.Count; i++)
                {
                    outValues += scenarios[i].scenario.values.Count;
                    outScenarios++;
                    for (int j = 0; j < scenarios[i].steps.Count; j++) { outValues += scenarios[i].steps[j].values.Count; }
                    outSteps += scenarios[i].steps.Count;
                }
            }

            /// <summary>
            /// Builds the XML text line by line with literal indentation rather than through an XML
            /// writer. Wrapper elements appear only when something inside them will be written, and
            /// each keyword becomes an element named after it. Order matters when reading back: the
            /// version 2 reader takes the first matching descendant in document order, so a
            /// product's own InstanceName must come before those of its interest points and
            /// keypoints.
            /// </summary>
            public override string ToString()
            {
                string output = "";
                using (StringWriter sw = new StringWriter())
                {
                    sw.WriteLine("<?xml version='1.0'?>");
                    sw.WriteLine("<Root>");
                    // Version 2.0 is printed as "2", which ParseMetadataFile reads back as 2 and
                    // sends to the version 2 reader.
                    sw.WriteLine("  <Version>" + Version.ToString() + "</Version>");

                    // The count attributes written here and on the nested wrappers are
                    // informational only: neither reader reads attributes, and each counts the
                    // matching elements itself.
                    if (parts.Count > 0)
                    {
                        sw.WriteLine("  <Products count=\"" + parts.Count.ToString() + "\"> ");
                    }
                    for (int i = 0; i < parts.Count; i++)
                    {
                        // Product ids are 1-based positions in this list. Like the counts, they
                        // are not read back.
                        sw.WriteLine("    <Product id=\"" + (i + 1).ToString() + "\">");

                        Metadata.MetadataSet part = parts[i].part;
                        WriteMetadataToXml("      ", sw, ref part, BasicKeyword.InstanceName.ToString());
                        WriteMetadataToXml("      ", sw, ref part, BasicKeyword.InstanceFullName.ToString());
                        WriteMetadataToXml("      ", sw, ref part, BasicKeyword.PartType.ToString());

                        // The Physics wrapper appears only when at least one physics keyword is
                        // stored. The writes below it can run unconditionally because
                        // WriteMetadataToXml returns at once for an absent keyword.
                        bool isUsingPhysics = part.HasMetadata(BasicKeyword.PartUseWeight.ToString()) || part.HasMetadata(BasicKeyword.PartMass.ToString()) ||
                            part.HasMetadata(BasicKeyword.PartCom.ToString()) || part.HasMetadata(BasicKeyword.PartInertiaMoments.ToString()) || part.HasMetadata(BasicKeyword.PartInertiaAxes.ToString()) || part.HasMetadata(BasicKeyword.PartInertiaMatrix.ToString());

                        if (isUsingPhysics)
                        {
                            sw.WriteLine("      <Physics>");
                        }
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.PartUseWeight.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.PartMass.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.PartCom.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.PartInertiaMoments.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.PartInertiaAxes.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.PartInertiaMatrix.ToString());
                        if (isUsingPhysics)
                        {
                            sw.WriteLine("      </Physics>");
                        }

                        // The Kinematics wrapper is written when any structural, axis, limit,
                        // damping, friction, mapping or mobile keyword is present. Each sub-group
                        // also gets its own wrapper, and only when one of its own keywords is
                        // present.
                        bool hasKinStructure = part.HasMetadata(BasicKeyword.KinematicParent.ToString());
                        bool hasKinReferential = part.HasMetadata(BasicKeyword.JointAxisReferential.ToString());
                        bool hasKinAxis = part.HasMetadata(BasicKeyword.JointAxis.ToString());
                        bool hasKinCenter = part.HasMetadata(BasicKeyword.JointAxisCenter.ToString());
                        bool hasKinLimits = part.HasMetadata(BasicKeyword.JointUseMinValue.ToString()) || part.HasMetadata(BasicKeyword.JointMinValue.ToString()) ||
                            part.HasMetadata(BasicKeyword.JointUseMaxValue.ToString()) || part.HasMetadata(BasicKeyword.JointMaxValue.ToString());
                        bool hasKinDamping = part.HasMetadata(BasicKeyword.JointUseDamping.ToString()) || part.HasMetadata(BasicKeyword.JointDampingValue.ToString());
                        bool hasKinFriction = part.HasMetadata(BasicKeyword.JointUseFriction.ToString()) || part.HasMetadata(BasicKeyword.JointFrictionValue.ToString());
                        bool hasKinMapping = part.HasMetadata(BasicKeyword.MappedType.ToString()) || part.HasMetadata(BasicKeyword.MappedControllingJoint.ToString()) ||
                            part.HasMetadata(BasicKeyword.MappedScale.ToString()) || part.HasMetadata(BasicKeyword.MappedOffset.ToString());
                        bool hasKinMobile = part.HasMetadata(BasicKeyword.MobileUseDamping.ToString()) || part.HasMetadata(BasicKeyword.MobileTranslationDamping.ToString()) ||
                            part.HasMetadata(BasicKeyword.MobileRotationDamping.ToString()) || part.HasMetadata(BasicKeyword.MobileWeldAtStart.ToString());
                        bool isUsingKin = hasKinStructure || hasKinReferential || hasKinAxis || hasKinCenter || hasKinLimits || hasKinDamping || hasKinFriction || hasKinMapping || hasKinMobile;

                        if (isUsingKin)
                        {
                            sw.WriteLine("      <Kinematics>");
                        }
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.KinematicParent.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointAxisReferential.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointAxis.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointAxisCenter.ToString());

                        if (hasKinLimits)
                        {
                            sw.WriteLine("        <JointLimits>");
                        }
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointUseMinValue.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointMinValue.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointUseMaxValue.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointMaxValue.ToString());
                        if (hasKinLimits)
                        {
                            sw.WriteLine("        </JointLimits>");
                        }

                        if (hasKinDamping)
                        {
                            sw.WriteLine("        <JointDamping>");
                        }
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointUseDamping.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointDampingValue.ToString());
                        if (hasKinDamping)
                        {
                            sw.WriteLine("        </JointDamping>");
                        }

                        if (hasKinFriction)
                        {
                            sw.WriteLine("        <JointFriction>");
                        }
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointUseFriction.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.JointFrictionValue.ToString());
                        if (hasKinFriction)
                        {
                            sw.WriteLine("        </JointFriction>");
                        }

                        if (hasKinMapping)
                        {
                            sw.WriteLine("        <MappedJoint>");
                        }
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MappedType.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MappedControllingJoint.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MappedScale.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MappedOffset.ToString());
                        if (hasKinMapping)
                        {
                            sw.WriteLine("        </MappedJoint>");
                        }

                        if (hasKinMobile)
                        {
                            sw.WriteLine("        <MobileJoint>");
                        }
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MobileUseDamping.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MobileTranslationDamping.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MobileRotationDamping.ToString());
                        WriteMetadataToXml("          ", sw, ref part, BasicKeyword.MobileWeldAtStart.ToString());
                        if (hasKinMobile)
                        {
                            sw.WriteLine("        </MobileJoint>");
                        }

                        if (isUsingKin)
                        {
                            sw.WriteLine("      </Kinematics>");
                        }

                        // Controller keywords get a Controller wrapper beside Kinematics rather
                        // than inside it. The version 2 reader finds them by descendant search, so
                        // this wrapper only groups the output.
                        bool hasControllerMode = part.HasMetadata(BasicKeyword.JointControllerMode.ToString());
                        bool hasControllerPosition = part.HasMetadata(BasicKeyword.JointControllerDesiredPosition.ToString());
                        bool hasControllerProGain = part.HasMetadata(BasicKeyword.JointControllerProportionalGain.ToString());
                        bool hasControllerVelocity = part.HasMetadata(BasicKeyword.JointControllerDesiredVelocity.ToString());
                        bool hasControllerDerGain = part.HasMetadata(BasicKeyword.JointControllerDerivedGain.ToString());
                        bool isUsingController = hasControllerMode || hasControllerPosition || hasControllerProGain || hasControllerVelocity || hasControllerDerGain;
                        if (isUsingController)
                        {
                            sw.WriteLine("      <Controller>");
                        }
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointControllerMode.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointControllerDesiredPosition.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointControllerProportionalGain.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointControllerDesiredVelocity.ToString());
                        WriteMetadataToXml("        ", sw, ref part, BasicKeyword.JointControllerDerivedGain.ToString());
                        if (isUsingController)
                        {
                            sw.WriteLine("      </Controller>");
                        }

                        // Interest points are written before keypoints. Each point writes its
                        // names first and its custom keywords last.
                        if (parts[i].intpoints.Count > 0)
                        {
                            sw.WriteLine("      <InterestPoints count=\"" + parts[i].intpoints.Count.ToString() + "\">");
                        }
                        for (int p = 0; p < parts[i].intpoints.Count; p++)
                        {
                            sw.WriteLine("        <InterestPoint id=\"" + (p + 1).ToString() + "\">");

                            Metadata.MetadataSet intpoint = parts[i].intpoints[p];
                            WriteMetadataToXml("          ", sw, ref intpoint, BasicKeyword.InstanceName.ToString());
                            WriteMetadataToXml("          ", sw, ref intpoint, BasicKeyword.InstanceFullName.ToString());
                            WriteMetadataToXml("          ", sw, ref intpoint, BasicKeyword.InterestPointPosition.ToString());
                            WriteMetadataToXml("          ", sw, ref intpoint, BasicKeyword.InterestPointParent.ToString());
                            // The interest point's custom keywords follow its built-in ones. The
                            // reader rediscovers them among the point's direct leaf children.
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
                        for (int p = 0; p < parts[i].keypoints.Count; p++)
                        {
                            sw.WriteLine("        <Keypoint id=\"" + (p + 1).ToString() + "\">");

                            Metadata.MetadataSet keypoint = parts[i].keypoints[p];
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

                        // The product's custom keywords are written after the nested point lists,
                        // as direct children of Product, which is where ParseUnbasicAndStore looks
                        // for them.
                        WriteUnbasicMetadataToXml("      ", sw, ref part);
                        sw.WriteLine("    </Product>");
                    }
                    if (parts.Count > 0)
                    {
                        sw.WriteLine("  </Products>");
                    }

                    // Each Process element carries no id attribute; the scenario's id is the
                    // ScenarioId element written inside it.
                    if (scenarios.Count > 0)
                    {
                        sw.WriteLine("  <Processes count=\"" + scenarios.Count.ToString() + "\"> ");
                    }
                    for (int i = 0; i < scenarios.Count; i++)
                    {
                        sw.WriteLine("    <Process>");

                        Metadata.MetadataSet scenario = scenarios[i].scenario;
                        WriteMetadataToXml("      ", sw, ref scenario, BasicKeyword.InstanceName.ToString());
                        WriteMetadataToXml("      ", sw, ref scenario, BasicKeyword.InstanceFullName.ToString());
                        WriteMetadataToXml("      ", sw, ref scenario, BasicKeyword.ScenarioId.ToString());
                        WriteMetadataToXml("      ", sw, ref scenario, BasicKeyword.ScenarioLoop.ToString());
                        WriteMetadataToXml("      ", sw, ref scenario, BasicKeyword.ScenarioActivateAtStart.ToString());

                        // Unlike the other wrappers, the Steps wrapper is written even for a
                        // scenario that has no steps.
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

                            // Step reference lists are written as repeated elements named after
                            // the keyword, inside a wrapper. The list is fetched first only to
                            // decide whether to open that wrapper. Example: mandatory ids 0 and 2
                            // become two StepMandatoryStepId elements inside MandatoryStepsIds.
                            List<object> mandatoryIds = step.GetMetadataList(BasicKeyword.StepMandatoryStepId.ToString());
                            if (mandatoryIds.Count > 0)
                            {
                                sw.WriteLine("          <MandatoryStepsIds>");
                            }
                            WriteMetadataListToXml("            ", sw, ref step, BasicKeyword.StepMandatoryStepId.ToString());
                            if (mandatoryIds.Count > 0)
                            {
                                sw.WriteLine("          </MandatoryStepsIds>");
                            }

                            List<object> forbiddenIds = step.GetMetadataList(BasicKeyword.StepForbiddenStepId.ToString());
                            if (forbiddenIds.Count > 0)
                            {
                                sw.WriteLine("          <ForbiddenStepsIds>");
                            }
                            WriteMetadataListToXml("            ", sw, ref step, BasicKeyword.StepForbiddenStepId.ToString());
                            if (forbiddenIds.Count > 0)
                            {
                                sw.WriteLine("          </ForbiddenStepsIds>");
                            }

                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepHeldParts.ToString());
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepUnweldParts.ToString());
                            WriteMetadataToXml("          ", sw, ref step, BasicKeyword.StepRepeatable.ToString());

                            List<object> interestPoints = step.GetMetadataList(BasicKeyword.StepInterestPoint.ToString());
                            if (interestPoints.Count > 0)
                            {
                                sw.WriteLine("          <InterestPoints>");
                            }
                            WriteMetadataListToXml("            ", sw, ref step, BasicKeyword.StepInterestPoint.ToString());
                            if (interestPoints.Count > 0)
                            {
                                sw.WriteLine("          </InterestPoints>");
                            }

                            List<object> keypoints = step.GetMetadataList(BasicKeyword.StepKeypoint.ToString());
                            if (keypoints.Count > 0)
                            {
                                sw.WriteLine("          <Keypoints>");
                            }
                            WriteMetadataListToXml("            ", sw, ref step, BasicKeyword.StepKeypoint.ToString());
                            if (keypoints.Count > 0)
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

                        // The scenario's custom keywords come after the Steps wrapper, as direct
                        // children of Process.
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

        #endregion

        /// <summary>
        /// Located lazily and cached. It returns null when the scene has no KinematicsManager, and
        /// the callers in this class assume one exists.
        /// </summary>
        KinematicsManager KinematicsManager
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

        /// <summary>
        /// Builds a new merged dictionary on every access, so a lookup that reads this property
        /// twice builds it twice. Built-in entries are copied first and win over a custom entry
        /// with the same key. Among the custom components, the earliest entry in the list wins.
        /// </summary>
        Dictionary<string, Metadata.MetadataInfo> MetadataInfos
        {
            get
            {
                var temp = new Dictionary<string, Metadata.MetadataInfo>();
                foreach (var item in metadataInfos)
                {
                    temp.Add(item.Key, item.Value);
                }
                for (int i = 0; i < customMetadataInfos.Count; i++)
                {
                    foreach (var item in customMetadataInfos[i].MetadataInfos)
                    {
                        if (!temp.ContainsKey(item.Key))
                        {
                            temp.Add(item.Key, item.Value);
                        }
                    }
                }

                return temp;
            }
        }

        /// <summary>
        /// Entry point for the static helpers, found with FindObjectOfType and cached. A
        /// MetadataManager must be in the loaded scene before GetMetadataType or IsMetadataUnique
        /// is called. If the cached instance is destroyed, Unity's equality makes it compare equal
        /// to null, and the next access searches again.
        /// </summary>
        static MetadataManager Manager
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

        #region Unity Methods

        /// <summary>
        /// Only logs a warning. The "All" methods pass sceneObjects on as the root without checking
        /// it.
        /// </summary>
        void Awake()
        {
            if (sceneObjects == null)
            {
                Debug.LogWarning("Scene Objects in Metadata Manager is not specified.", this);
            }
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Unknown keywords, such as custom ones that no CustomMetadata declares, default to
        /// String, so they are parsed and written as plain text.
        /// </summary>
        public static Metadata.KeywordType GetMetadataType(string keyword)
        {
            if (Manager.MetadataInfos.ContainsKey(keyword))
            {
                return Manager.MetadataInfos[keyword].type;
            }
            else
            {
                return Metadata.KeywordType.String;
            }
        }

        /// <summary>
        /// Unknown keywords count as single-valued.
        /// </summary>
        public static bool IsMetadataUnique(string keyword)
        {
            if (Manager.MetadataInfos.ContainsKey(keyword))
            {
                var info = Manager.MetadataInfos[keyword];
                return info.isUnique;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Parses the keyword into BasicKeyword ignoring case. True means the keyword is built in:
        /// the typed readers, writers and configurators handle it, and the custom-keyword paths
        /// skip it.
        /// </summary>
        public static bool IsMetadataBasic(string keyword, out BasicKeyword output)
        {
            return Enum.TryParse(keyword, true, out output);
        }

        /// <summary>
        /// Picks a sibling-unique name. Any suffix after the separator is dropped, then the base is
        /// used alone or with ~1, ~2 and so on until no other child of the same parent has that
        /// name. Example: with siblings "Step" and "Step~1", newName "Step~7" gives base "Step",
        /// both candidates are taken, and the result is "Step~2". The target needs a parent,
        /// because its siblings are read through target.parent.
        /// </summary>
        public static void SetName(Transform target, string newName)
        {
            var otherNames = new List<String>();
            foreach (Transform child in target.parent)
            {
                if (target != child)
                {
                    otherNames.Add(child.name);
                }
            }

            var temp = newName.Split(namesUnicitySeparator)[0];
            var newTempName = temp;
            int counter = 0;
            while (otherNames.Contains(newTempName))
            {
                counter++;
                newTempName = temp + namesUnicitySeparator.ToString() + counter.ToString();
            }

            target.name = newTempName;
        }

        /// <summary>
        /// Makes names unique among siblings at every level below target, renaming a node's
        /// children before descending into them. This keeps the slash-joined full names stored in
        /// metadata pointing at a single object at each level.
        /// </summary>
        public static void CheckObjectsNames(Transform target)
        {
            CheckChildrenNames(target);
            foreach (Transform child in target)
            {
                CheckObjectsNames(child);
            }
        }

        /// <summary>
        /// Groups the children by exact name in sibling order. The first child of each group keeps
        /// its name and the later ones become name~1, name~2 and so on. Example: children "A", "B",
        /// "A", "A" become "A", "B", "A~1", "A~2".
        /// </summary>
        static void CheckChildrenNames(Transform target)
        {
            var objectsWithName = new Dictionary<string, List<Transform>>();
            foreach (Transform child in target)
            {
                if (objectsWithName.ContainsKey(child.name))
                {
                    objectsWithName[child.name].Add(child);
                }
                else
                {
                    objectsWithName.Add(child.name, new List<Transform>() { child });
                }
            }

            foreach (var item in objectsWithName)
            {
                for (int i = 1; i < item.Value.Count; i++)
                {
                    item.Value[i].name = item.Key + namesUnicitySeparator.ToString() + i.ToString();
                }
            }
        }

        #endregion

        #region Generic Metadata Methods

        /// <summary>
        /// Both flags are passed to the parser, and turning one off skips that half of the file
        /// while leaving existing metadata of that kind on scene objects as it is. This method only
        /// attaches Metadata components; ApplyMetadata must run afterwards to build the simulation
        /// components.
        /// </summary>
        public void ImportMetadata(bool importProduct = true, bool importProcess = true)
        {
            if (xmlFile.Length == 0 || !File.Exists(xmlFile))
            {
                Debug.Log("Metadata XML file not found");
                return;
            }

            // Parsing finishes before any scene change. A file that fails to parse, with malformed
            // XML, a bad number or a bad bool, throws before GenerateMetadata touches the scene.
            var sceneMetadata = ParseMetadataFile(importProduct, importProcess);
            GenerateMetadata(sceneMetadata);
            Debug.Log("Metadata import successful (" + sceneMetadata.ToShortString() + ")");

            ImportEnded?.Invoke();
        }

        public void ApplyAllMetadata()
        {
            ApplyMetadata(sceneObjects);
        }

        /// <summary>
        /// All components are created in one pass before any is configured. Configuration links
        /// objects together: steps to their scenario, dependencies, interest points and keypoints,
        /// and interest points to their XdeAsbPart. Those components must already exist when the
        /// links are made. CheckObjects then runs on the result, and the extraction below only
        /// feeds the log count.
        /// </summary>
        public void ApplyMetadata(GameObject metadataRoot)
        {
            CreateMetadataBehaviours(metadataRoot);
            ConfigureMetadataBehaviours(metadataRoot);
            KinematicsManager.CheckObjects();

            var sceneMetadata = ExtractBasicSceneMetadata(metadataRoot);
            Debug.Log("Metadata interpretation successful (" + sceneMetadata.ToShortString() + ")");

            ApplyEnded?.Invoke();
        }

        public void ExtractAllMetadataFromScene()
        {
            ExtractMetadataFromScene(sceneObjects);
        }

        /// <summary>
        /// Converts the live components under the root into metadata and writes it onto the objects
        /// through GenerateMetadata, the same path an import takes. Export reads these Metadata
        /// components, so running extraction before export captures the current state of the scene.
        /// </summary>
        public void ExtractMetadataFromScene(GameObject metadataRoot)
        {
            if (metadataRoot == null) { return; }

            var sceneMetadata = ExtractBasicSceneMetadata(metadataRoot);

            GenerateMetadata(sceneMetadata);

            Debug.Log("Metadata extraction successful (" + sceneMetadata.ToShortString() + ")");

            ExtractEnded?.Invoke();
        }

        public void ExportAllSceneMetadata()
        {
            ExportSceneMetadata(sceneObjects);
        }

        /// <summary>
        /// Serializes the stored Metadata components, not the live components, and replaces the
        /// whole file. Nothing is written when xmlFile is empty or the root is null.
        /// </summary>
        public void ExportSceneMetadata(GameObject metadataRoot)
        {
            if (xmlFile.Length == 0)
            {
                return;
            }

            if (metadataRoot == null) { return; }

            var sceneMetadata = GetAllSceneMetadata(metadataRoot);

            using (StreamWriter outputFile = new StreamWriter(xmlFile))
            {
                outputFile.Write(sceneMetadata.ToString());
            }

            Debug.Log("Metadata export successful (" + sceneMetadata.ToShortString() + ")");

            ExportEnded?.Invoke();
        }

        public void GetAllMetadataCount(out int values, out int parts, out int kp, out int ip, out int scenarios, out int steps)
        {
            GetMetadataCount(sceneObjects, out values, out parts, out kp, out ip, out scenarios, out steps);
        }

        /// <summary>
        /// Counts what is stored in Metadata components. GetSceneMetadataCount counts the live
        /// simulation components instead.
        /// </summary>
        public void GetMetadataCount(GameObject metadataRoot, out int values, out int parts, out int kp, out int ip, out int scenarios, out int steps)
        {
            var sceneMetadata = GetAllSceneMetadata(metadataRoot);
            sceneMetadata.GetMetadataCount(out values, out parts, out kp, out ip, out scenarios, out steps);
        }

        public void ClearAllMetadata()
        {
            ClearMetadata(sceneObjects);
        }

        /// <summary>
        /// Removes every Metadata component under the root and remembers the objects that held
        /// scenario or step metadata. Each remembered object is then deleted if only its Transform
        /// remains and it has no children.
        /// </summary>
        public void ClearMetadata(GameObject metadataRoot)
        {
            var metadatas = metadataRoot.GetComponentsInChildren<Metadata>();

            var scenariosSteps = new List<GameObject>();
            for (int i = 0; i < metadatas.Length; i++)
            {
                if (metadatas[i] == null) { continue; }
                if (metadatas[i].data.HasMetadata(BasicKeyword.ScenarioId.ToString()) || metadatas[i].data.HasMetadata(BasicKeyword.StepId.ToString()))
                {
                    scenariosSteps.Add(metadatas[i].gameObject);
                }

                DestroyImmediate(metadatas[i]);
            }


            // Two passes, because deleting an emptied step can leave its scenario object empty. A
            // scenario visited before its steps is kept in the first pass while it still has
            // children, and the second pass removes it once they are gone. Entries already
            // destroyed compare equal to null under Unity's equality and are skipped.
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < scenariosSteps.Count; j++)
                {
                    if (scenariosSteps[j] == null) { continue; }
                    // A component count of at most one means only the Transform is left.
                    if (scenariosSteps[j].GetComponents<Component>().Length <= 1 && scenariosSteps[j].transform.childCount == 0)
                    {
                        DestroyImmediate(scenariosSteps[j]);
                    }
                }
            }
        }

        public void GetAllSceneMetadataCount(out int values, out int parts, out int kp, out int ip, out int scenarios, out int steps)
        {
            GetSceneMetadataCount(sceneObjects, out values, out parts, out kp, out ip, out scenarios, out steps);
        }

        /// <summary>
        /// Counts the live components through ExtractBasicSceneMetadata without changing any stored
        /// metadata.
        /// </summary>
        public void GetSceneMetadataCount(GameObject metadataRoot, out int values, out int parts, out int kp, out int ip, out int scenarios, out int steps)
        {
            var sceneMetadata = ExtractBasicSceneMetadata(metadataRoot);
            sceneMetadata.GetMetadataCount(out values, out parts, out kp, out ip, out scenarios, out steps);
        }

        public void ClearAllProducts()
        {
            ClearProducts(sceneObjects);
        }

        /// <summary>
        /// Strips product components under the root: interest points not on an object that carries
        /// XdeAsbPart, physics from every rigid body through DephysicalizeTarget, and every
        /// keypoint. KinematicsManager then rechecks its objects. Metadata components are left in
        /// place, so ApplyMetadata can rebuild everything from them.
        /// </summary>
        public void ClearProducts(GameObject metadataRoot)
        {
            var intpoints = metadataRoot.GetComponentsInChildren<XdeAsbInterestPoint>();
            for (int i = 0; i < intpoints.Length; i++)
            {
                if (intpoints[i].GetComponent<XdeAsbPart>() == null)
                {
                    DestroyImmediate(intpoints[i]);
                }
            }

            var parts = metadataRoot.GetComponentsInChildren<XdeRigidBody>();
            foreach (var item in parts)
            {
                KinematicsManager.DephysicalizeTarget(item.transform, false);
            }

            var kps = metadataRoot.GetComponentsInChildren<XdeAsbKeypoint>();
            foreach (var item in kps) { DestroyImmediate(item); }

            KinematicsManager.CheckObjects();
        }

        public void ClearAllProcesses()
        {
            ClearProcesses(sceneObjects);
        }

        /// <summary>
        /// Removes the step components and scenarios under the root, leaving Metadata components in
        /// place. Scenario components returned by the step search are skipped in the first loop,
        /// and ScenarioManager removes them afterwards.
        /// </summary>
        public void ClearProcesses(GameObject metadataRoot)
        {
            var steps = metadataRoot.GetComponentsInChildren<XdeAsbStep>();
            for (int i = 0; i < steps.Length; i++)
            {
                if (steps[i] as XdeAsbScenario != null)
                {
                    continue;
                }

                var go = steps[i].gameObject;
                if (go.GetComponents<Component>().Length <= 1 && go.transform.childCount == 0)
                {
                    DestroyImmediate(go);
                }
                else
                {
                    DestroyImmediate(steps[i]);
                }
            }

            var scenarios = metadataRoot.GetComponentsInChildren<XdeAsbScenario>();
            foreach (var item in scenarios) { ScenarioManager.RemoveAssemblyScenario(item); }

            KinematicsManager.CheckObjects();
        }

        #endregion

        #region Targeted Metadata Methods

        /// <summary>
        /// Merges a whole set into the target's Metadata component and adds the component on first
        /// use. The target must not be null, because a missing component is added to it. How
        /// duplicates of single-valued keywords are handled is up to MetadataSet.AddMetadata.
        /// </summary>
        public static void AddMetadata(GameObject target, Metadata.MetadataSet metadataSet)
        {
            var metadata = target?.GetComponent<Metadata>();
            if (metadata == null)
            {
                metadata = target.AddComponent<Metadata>();
            }
            metadata.data.AddMetadata(metadataSet);
        }

        /// <summary>
        /// Adds one value given as text under keyword, and creates the Metadata component when it
        /// is absent, with the same non-null requirement on target.
        /// </summary>
        public static void AddMetadata(GameObject target, string input, string keyword)
        {
            var metadata = target?.GetComponent<Metadata>();
            if (metadata == null)
            {
                metadata = target.AddComponent<Metadata>();
            }
            metadata.data.AddMetadata(input, keyword);
        }

        /// <summary>
        /// False for a null target or for one without a Metadata component.
        /// </summary>
        public static bool HasMetadata(GameObject target, string keyword)
        {
            var metadata = target?.GetComponent<Metadata>();
            if (metadata == null)
            {
                return false;
            }
            return metadata.data.HasMetadata(keyword);
        }

        /// <summary>
        /// Returns null for a null target or one without a Metadata component. Callers that unbox
        /// the result to a value type first make sure the keyword exists, as FindScenario and
        /// FindStep do through GetObjectsWithMetadata and HasMetadata.
        /// </summary>
        public static object GetMetadata(GameObject target, string keyword)
        {
            var metadata = target?.GetComponent<Metadata>();
            if (metadata == null)
            {
                return null;
            }
            return metadata.data.GetMetadata(keyword);
        }

        /// <summary>
        /// Returns the data of the target's Metadata component, or a new empty set when the target
        /// or the component is missing. GetAllSceneMetadata builds the export tree from these sets.
        /// </summary>
        public static Metadata.MetadataSet GetMetadata(GameObject target)
        {
            var metadata = target?.GetComponent<Metadata>();
            if (metadata == null)
            {
                return new Metadata.MetadataSet();
            }

            return metadata.data;
        }

        /// <summary>
        /// Returns only the keywords that MetadataSet.GetUnbasicMetadata selects as non-built-in,
        /// or an empty set when there is no component.
        /// </summary>
        public static Metadata.MetadataSet GetUnbasicMetadata(GameObject target)
        {
            var metadata = target?.GetComponent<Metadata>();
            if (metadata == null)
            {
                return new Metadata.MetadataSet();
            }

            return metadata.data.GetUnbasicMetadata();
        }

        /// <summary>
        /// Collects, in GetComponentsInChildren order, every object at or under root whose Metadata
        /// holds keyword. Inactive objects are not searched. GenerateMetadata uses the length of
        /// this list as the next free scenario id.
        /// </summary>
        public static List<GameObject> GetObjectsWithMetadata(GameObject root, string keyword)
        {
            var metadatas = root.GetComponentsInChildren<Metadata>();
            var output = new List<GameObject>();
            for (int i = 0; i < metadatas.Length; i++)
            {
                if (metadatas[i].data.HasMetadata(keyword))
                {
                    output.Add(metadatas[i].gameObject);
                }
            }

            return output;
        }

        /// <summary>
        /// Walks from the object itself upward through its ancestors, nearest first, so element 0
        /// is the closest object that holds keyword. GetAllSceneMetadata relies on this to find the
        /// part that owns a keypoint.
        /// </summary>
        public static List<GameObject> GetParentObjectsWithMetadata(GameObject root, string keyword)
        {
            var metadatas = root.GetComponentsInParent<Metadata>();
            var output = new List<GameObject>();
            for (int i = 0; i < metadatas.Length; i++)
            {
                if (metadatas[i].data.HasMetadata(keyword))
                {
                    output.Add(metadatas[i].gameObject);
                }
            }

            return output;
        }

        /// <summary>
        /// Removes the whole Metadata component, so every keyword goes at once. The overload below
        /// removes a single entry.
        /// </summary>
        public static void ClearTargetMetadata(GameObject target)
        {
            var metadata = target?.GetComponent<Metadata>();
            if (metadata != null)
            {
                DestroyImmediate(metadata);
            }
        }

        /// <summary>
        /// valueId is passed unchanged to MetadataSet.RemoveMetadata. Nothing happens when the
        /// target has no component.
        /// </summary>
        public static void ClearTargetMetadata(GameObject target, int valueId)
        {
            var metadata = target?.GetComponent<Metadata>();
            if (metadata != null)
            {
                metadata.data.RemoveMetadata(valueId);
            }
        }

        /// <summary>
        /// Does nothing when the target has no Metadata component; unlike AddMetadata, it never
        /// creates one.
        /// </summary>
        public static void SetTargetMetadataValue(GameObject target, string keyword, string value)
        {
            var metadata = target?.GetComponent<Metadata>();
            if (metadata != null)
            {
                metadata.data.SetMetadataValue(keyword, value);
            }
        }

        #endregion

        #region Metadata Parsing Methods

        /// <summary>
        /// Returns an empty tree when the file is missing; otherwise it loads the file and
        /// dispatches on the first Version element. A version of exactly 1.0 goes to the version 1
        /// reader and 2.0 or more to the version 2 reader. Any other value, such as 1.5, yields an
        /// empty tree. A missing Version element or non-numeric version text throws.
        /// </summary>
        SceneMetadata ParseMetadataFile(bool importProduct, bool importProcess)
        {
            var importedMetadata = new SceneMetadata();

            if (xmlFile.Length == 0 || !File.Exists(xmlFile))
            {
                Debug.Log("Metadata XML file not found");
                return importedMetadata;
            }

            XmlDocument document = new XmlDocument();
            // With XmlResolver set to null, loading does not fetch external DTDs or entities.
            document.XmlResolver = null;
            document.Load(xmlFile);

            var root = document.DocumentElement;

            float version = float.Parse(root.GetElementsByTagName("Version")[0].InnerText);
            if (version == 1.0f)
            {
                ParseMetadataFileV1(root, importProduct, importProcess, ref importedMetadata);
            }
            else if (version >= 2.0f)
            {
                ParseMetadataFileV2(root, importProduct, importProcess, ref importedMetadata);
            }

            return importedMetadata;
        }

        /// <summary>
        /// Reads every Product and Process element under the root by tag name. Each keyword is
        /// looked up by its own name among all descendants of the element, taking the first in
        /// document order. The Physics, Kinematics and Controller wrappers therefore play no part
        /// here, but an element's own keywords must come before same-named keywords of its nested
        /// points or steps.
        /// </summary>
        void ParseMetadataFileV2(XmlNode root, bool importProduct, bool importProcess, ref SceneMetadata importedMetadata)
        {
            if (importProduct)
            {
                var products = (root as XmlElement).GetElementsByTagName("Product");
                for (int i = 0; i < products.Count; i++)
                {
                    var partM = new PartMetadata();
                    var part = new Metadata.MetadataSet();

                    XmlNode currentProduct = products[i];
                    ParseAndStore(currentProduct, ref part, BasicKeyword.InstanceName.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.InstanceFullName.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.PartType.ToString());

                    ParseAndStore(currentProduct, ref part, BasicKeyword.PartUseWeight.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.PartMass.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.PartCom.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.PartInertiaMoments.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.PartInertiaAxes.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.PartInertiaMatrix.ToString());

                    ParseAndStore(currentProduct, ref part, BasicKeyword.KinematicParent.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointAxisReferential.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointAxis.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointAxisCenter.ToString());

                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointUseMaxValue.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointMaxValue.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointUseMinValue.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointMinValue.ToString());

                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointUseDamping.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointDampingValue.ToString());

                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointUseFriction.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointFrictionValue.ToString());

                    ParseAndStore(currentProduct, ref part, BasicKeyword.MobileWeldAtStart.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.MobileUseDamping.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.MobileTranslationDamping.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.MobileRotationDamping.ToString());

                    ParseAndStore(currentProduct, ref part, BasicKeyword.MappedControllingJoint.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.MappedType.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.MappedScale.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.MappedOffset.ToString());

                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointControllerMode.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointControllerDesiredPosition.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointControllerProportionalGain.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointControllerDesiredVelocity.ToString());
                    ParseAndStore(currentProduct, ref part, BasicKeyword.JointControllerDerivedGain.ToString());

                    // Each InterestPoint element inside this product becomes its own set, holding
                    // its names, position, parent part and custom keywords.
                    var intPoints = (currentProduct as XmlElement).GetElementsByTagName("InterestPoint");
                    for (int j = 0; j < intPoints.Count; j++)
                    {
                        var intPointSet = new Metadata.MetadataSet();
                        XmlNode intpoint = intPoints[j];
                        ParseAndStore(intpoint, ref intPointSet, BasicKeyword.InstanceName.ToString());
                        ParseAndStore(intpoint, ref intPointSet, BasicKeyword.InstanceFullName.ToString());
                        ParseAndStore(intpoint, ref intPointSet, BasicKeyword.InterestPointPosition.ToString());
                        ParseAndStore(intpoint, ref intPointSet, BasicKeyword.InterestPointParent.ToString());
                        ParseUnbasicAndStore(intPoints[j], ref intPointSet);
                        partM.intpoints.Add(intPointSet);
                    }

                    // Keypoints are read the same way. On import, the parent that a missing
                    // keypoint is recreated under comes from its full name, not from
                    // KeypointParent.
                    var keypointsList = (currentProduct as XmlElement).GetElementsByTagName("Keypoint");
                    for (int j = 0; j < keypointsList.Count; j++)
                    {
                        var keypointSet = new Metadata.MetadataSet();

                        XmlNode keypoint = keypointsList[j];
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.InstanceName.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.InstanceFullName.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointType.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointPosition.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointParent.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointMainAxis.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointDistanceTolerance.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointAxis1Tolerance.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointAxis1Symmetry.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointAxis2Tolerance.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointAxis2Symmetry.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointAlignment.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointWelding.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointLinearSpeed.ToString());
                        ParseAndStore(keypoint, ref keypointSet, BasicKeyword.KeypointAngularSpeed.ToString());
                        ParseUnbasicAndStore(keypoint, ref keypointSet);
                        partM.keypoints.Add(keypointSet);
                    }


                    // The product's custom keywords are discovered only among its direct leaf
                    // children, after the nested points have been read.
                    ParseUnbasicAndStore(currentProduct, ref part);
                    partM.part = part;
                    importedMetadata.parts.Add(partM);
                }
            }

            if (importProcess)
            {
                var processes = (root as XmlElement).GetElementsByTagName("Process");
                for (int i = 0; i < processes.Count; i++)
                {
                    var scenarioM = new ScenarioMetadata();

                    var scenario = new Metadata.MetadataSet();

                    XmlNode currentProcess = processes[i];
                    ParseAndStore(currentProcess, ref scenario, BasicKeyword.InstanceName.ToString());
                    ParseAndStore(currentProcess, ref scenario, BasicKeyword.InstanceFullName.ToString());
                    ParseAndStore(currentProcess, ref scenario, BasicKeyword.ScenarioId.ToString());
                    ParseAndStore(currentProcess, ref scenario, BasicKeyword.ScenarioLoop.ToString());
                    ParseAndStore(currentProcess, ref scenario, BasicKeyword.ScenarioActivateAtStart.ToString());

                    // Steps inside this process. StepScenarioId in each step still holds the
                    // file's scenario id at this stage; GenerateMetadata remaps it later.
                    var steps = (currentProcess as XmlElement).GetElementsByTagName("Step");
                    for (int j = 0; j < steps.Count; j++)
                    {
                        var stepSet = new Metadata.MetadataSet();

                        XmlNode currentStep = steps[j];
                        ParseAndStore(currentStep, ref stepSet, BasicKeyword.InstanceName.ToString());
                        ParseAndStore(currentStep, ref stepSet, BasicKeyword.InstanceFullName.ToString());
                        ParseAndStore(currentStep, ref stepSet, BasicKeyword.StepId.ToString());
                        ParseAndStore(currentStep, ref stepSet, BasicKeyword.StepScenarioId.ToString());
                        ParseAndStore(currentStep, ref stepSet, BasicKeyword.StepType.ToString());

                        // Each list keyword stores every occurrence in order, so a step may carry
                        // any number of these references, including none.
                        ParseListAndStore(currentStep, ref stepSet, BasicKeyword.StepMandatoryStepId.ToString());
                        ParseListAndStore(currentStep, ref stepSet, BasicKeyword.StepForbiddenStepId.ToString());
                        ParseListAndStore(currentStep, ref stepSet, BasicKeyword.StepInterestPoint.ToString());
                        ParseListAndStore(currentStep, ref stepSet, BasicKeyword.StepKeypoint.ToString());

                        ParseAndStore(currentStep, ref stepSet, BasicKeyword.StepHeldParts.ToString());
                        ParseAndStore(currentStep, ref stepSet, BasicKeyword.StepRepeatable.ToString());
                        ParseAndStore(currentStep, ref stepSet, BasicKeyword.StepUnweldParts.ToString());
                        ParseAndStore(currentStep, ref stepSet, BasicKeyword.StepMovetoTarget.ToString());
                        ParseAndStore(currentStep, ref stepSet, BasicKeyword.StepTempo.ToString());
                        ParseAndStore(currentStep, ref stepSet, BasicKeyword.StepAction.ToString());
                        ParseAndStore(currentStep, ref stepSet, BasicKeyword.StepActionScenarioId.ToString());
                        ParseUnbasicAndStore(currentStep, ref stepSet);

                        scenarioM.steps.Add(stepSet);
                    }

                    ParseUnbasicAndStore(processes[i], ref scenario);
                    scenarioM.scenario = scenario;
                    importedMetadata.scenarios.Add(scenarioM);
                }
            }
        }

        /// <summary>
        /// Attaches a SceneMetadata tree to scene objects in a fixed order: parts, interest points,
        /// keypoints, scenarios, then steps. Parts must already exist and are looked up by full
        /// path. Interest points and keypoints are recreated under their parent when missing, and
        /// scenarios and steps are created when missing. File scenario ids are replaced by scene
        /// ids and steps are rewired through the resulting map, so every scenario must be handled
        /// before any step.
        /// </summary>
        void GenerateMetadata(SceneMetadata sceneMetadata)
        {
            // Parts
            for (int i = 0; i < sceneMetadata.parts.Count; i++)
            {
                var part = sceneMetadata.parts[i].part;

                // Parts without InstanceFullName are skipped without a message. Parts whose path
                // matches no active object are logged and skipped.
                if (part.HasMetadata(BasicKeyword.InstanceFullName.ToString()))
                {
                    string fullname = (string)part.GetMetadata(BasicKeyword.InstanceFullName.ToString());
                    var target = GameObject.Find(fullname);
                    if (target == null)
                    {
                        Debug.Log("Part " + fullname + " was not found during Metadata generation. Skipping generation.");
                        continue;
                    }

                    AddMetadata(target, part);
                }
            }

            // InterestPoints
            for (int i = 0; i < sceneMetadata.parts.Count; i++)
            {
                for (int j = 0; j < sceneMetadata.parts[i].intpoints.Count; j++)
                {
                    var ip = sceneMetadata.parts[i].intpoints[j];

                    // Only sets holding InterestPointParent are handled, and that part's full name
                    // is also where a missing point is recreated. InstanceName may be absent,
                    // since version 1 files store only the full name; GetOrCreateFeature then
                    // falls back to the last path segment.
                    if (ip.HasMetadata(BasicKeyword.InterestPointParent.ToString()))
                    {
                        string shortName = (string)ip.GetMetadata(BasicKeyword.InstanceName.ToString());
                        string fullname = (string)ip.GetMetadata(BasicKeyword.InstanceFullName.ToString());
                        string parentName = (string)ip.GetMetadata(BasicKeyword.InterestPointParent.ToString());
                        var localPosition = (Displacement)ip.GetMetadata(BasicKeyword.InterestPointPosition.ToString());

                        var target = GetOrCreateFeature(shortName, fullname, parentName, localPosition, ip);

                        if (target == null)
                        {
                            Debug.Log("Intpoint " + fullname + " was not found during Metadata generation. Skipping generation.");
                            continue;
                        }
                        AddMetadata(target, ip);
                    }
                }
            }

            // Keypoints
            for (int i = 0; i < sceneMetadata.parts.Count; i++)
            {
                for (int j = 0; j < sceneMetadata.parts[i].keypoints.Count; j++)
                {
                    var kp = sceneMetadata.parts[i].keypoints[j];

                    if (kp.HasMetadata(BasicKeyword.KeypointType.ToString()))
                    {
                        string shortName = (string)kp.GetMetadata(BasicKeyword.InstanceName.ToString());
                        string fullname = (string)kp.GetMetadata(BasicKeyword.InstanceFullName.ToString());
                        // The parent path is the full name minus its last segment. Example:
                        // "Cell/Robot/KP1" splits into three pieces and gives "Cell/Robot". A name
                        // without '/' leaves the whole name as the parent, and a missing
                        // InstanceFullName makes Split throw.
                        var splitted = fullname.Split('/');
                        string parentName = splitted[0];
                        for (int k = 1; k < splitted.Count() - 1; k++)
                        {
                            parentName += "/" + splitted[k];
                        }
                        var localPosition = (Displacement)kp.GetMetadata(BasicKeyword.KeypointPosition.ToString());

                        var target = GetOrCreateFeature(shortName, fullname, parentName, localPosition, kp);

                        if (target == null)
                        {
                            Debug.Log("Keypoint " + fullname + " was not found during Metadata generation. Skipping generation.");
                            continue;
                        }
                        AddMetadata(target, kp);
                    }
                }
            }

            // Scenarios
            var scenariosToStepsId = new Dictionary<int, int>();
            var scenarios = new List<GameObject>();
            for (int i = 0; i < sceneMetadata.scenarios.Count; i++)
            {
                var scenario = sceneMetadata.scenarios[i].scenario;

                if (scenario.HasMetadata(BasicKeyword.ScenarioId.ToString()))
                {
                    GameObject target = null;
                    if (scenario.HasMetadata(BasicKeyword.InstanceFullName.ToString()))
                    {
                        string fullname = (string)scenario.GetMetadata(BasicKeyword.InstanceFullName.ToString());
                        // A leading '/' makes GameObject.Find match a path that starts at a root
                        // object, which is the form GetFullName produces. An object that carries
                        // AssemblyCuller is not reused as a scenario holder, and a new object is
                        // created instead.
                        target = GameObject.Find("/" + fullname);
                        if (target?.GetComponent<AssemblyCuller>() != null)
                        {
                            target = null;
                        }
                    }

                    // New scenario objects go under sceneObjects with a sibling-unique name taken
                    // from InstanceName. The set's InstanceFullName and InstanceName are then
                    // updated to the names the object actually got.
                    if (target == null)
                    {
                        target = new GameObject();
                        target.transform.parent = sceneObjects.transform;
                        SetName(target.transform, (string)scenario.GetMetadata(BasicKeyword.InstanceName.ToString()));
                        scenario.AddMetadata(GetFullName(target.transform), BasicKeyword.InstanceFullName.ToString());
                        scenario.AddMetadata(target.name, BasicKeyword.InstanceName.ToString());
                    }

                    // An object that already holds a ScenarioId keeps it. Otherwise the new id is
                    // the number of scenario objects under sceneObjects, counted before this
                    // object's metadata is added. Example: with scenarios 0 and 1 already in the
                    // scene, two new file scenarios with ids 0 and 1 get 2 and 3, giving the map
                    // 0→2 and 1→3.
                    int currentId;
                    if (HasMetadata(target, BasicKeyword.ScenarioId.ToString()))
                    {
                        currentId = (int)GetMetadata(target, BasicKeyword.ScenarioId.ToString());
                    }
                    else
                    {
                        currentId = GetObjectsWithMetadata(sceneObjects, BasicKeyword.ScenarioId.ToString()).Count;
                    }
                    int targetId = (int)scenario.GetMetadata(BasicKeyword.ScenarioId.ToString());
                    scenario.AddMetadata(currentId, BasicKeyword.ScenarioId.ToString());

                    // Dictionary.Add throws if two scenarios in the file share an id.
                    scenariosToStepsId.Add(targetId, currentId);
                    scenarios.Add(target);
                    AddMetadata(target, scenario);
                }
            }

            // The steps of sceneMetadata.scenarios[i] are placed under scenarios[i]. The two line
            // up only when every scenario set held a ScenarioId in the loop above.
            for (int i = 0; i < sceneMetadata.scenarios.Count; i++)
            {
                for (int j = 0; j < sceneMetadata.scenarios[i].steps.Count; j++)
                {
                    var step = sceneMetadata.scenarios[i].steps[j];

                    GameObject targetStep = null;
                    // A step found at its recorded path has its four reference lists cleared
                    // first, so re-importing replaces those lists instead of appending to them.
                    if (step.HasMetadata(BasicKeyword.InstanceFullName.ToString()))
                    {
                        string fullname = (string)step.GetMetadata(BasicKeyword.InstanceFullName.ToString());
                        targetStep = GameObject.Find("/" + fullname);
                        var existing = targetStep?.GetComponent<Metadata>();
                        if (existing != null)
                        {
                            existing.data.RemoveMetadataList(BasicKeyword.StepMandatoryStepId.ToString());
                            existing.data.RemoveMetadataList(BasicKeyword.StepForbiddenStepId.ToString());
                            existing.data.RemoveMetadataList(BasicKeyword.StepInterestPoint.ToString());
                            existing.data.RemoveMetadataList(BasicKeyword.StepKeypoint.ToString());
                        }
                    }

                    // New step objects are parented under their scenario's object and named the
                    // same way as new scenarios.
                    if (targetStep == null)
                    {
                        targetStep = new GameObject();
                        targetStep.transform.parent = scenarios[i].transform;
                        SetName(targetStep.transform, (string)step.GetMetadata(BasicKeyword.InstanceName.ToString()));
                        step.AddMetadata(GetFullName(targetStep.transform), BasicKeyword.InstanceFullName.ToString());
                        step.AddMetadata(targetStep.name, BasicKeyword.InstanceName.ToString());
                    }

                    // StepScenarioId must be a file id present in the map, or the indexer throws.
                    // StepActionScenarioId is remapped only when its id is known, and is otherwise
                    // kept as read.
                    int targetId = (int)step.GetMetadata(BasicKeyword.StepScenarioId.ToString());

                    step.AddMetadata(scenariosToStepsId[targetId], BasicKeyword.StepScenarioId.ToString());
                    if (step.HasMetadata(BasicKeyword.StepActionScenarioId.ToString()))
                    {
                        int targetStepId = (int)step.GetMetadata(BasicKeyword.StepActionScenarioId.ToString());
                        if (scenariosToStepsId.TryGetValue(targetStepId, out int mappedStepId))
                        {
                            step.AddMetadata(mappedStepId, BasicKeyword.StepActionScenarioId.ToString());
                        }
                    }

                    AddMetadata(targetStep, step);
                }
            }
        }

        /// <summary>
        /// Returns the object at fullname, or creates one under the object at parentName, applies
        /// localPosition through ToTransformLocal after parenting, and writes the names it actually
        /// got back into data. That way the metadata attached afterwards matches the object. It
        /// returns null only when both lookups fail.
        /// </summary>
        GameObject GetOrCreateFeature(string shortName, string fullname, string parentName, Displacement localPosition, Metadata.MetadataSet data)
        {
            var target = GameObject.Find(fullname);
            if (target == null)
            {
                Debug.Log("Feature " + fullname + " was not found during Metadata generation. Trying to create it under its former parent.");
                var parent = GameObject.Find(parentName);
                if (parent == null)
                {
                    Debug.Log("Feature parent was not found.");
                    return null;
                }

                target = new GameObject();
                target.transform.parent = parent.transform;
                // The name comes from shortName, or from the last segment of fullname when
                // shortName is null. SetName then resolves any clash with siblings.
                SetName(target.transform, shortName ?? fullname.Split('/').Last());
                localPosition.ToTransformLocal(target.transform);
                data.AddMetadata(target.name, BasicKeyword.InstanceName.ToString());
                data.AddMetadata(GetFullName(target.transform), BasicKeyword.InstanceFullName.ToString());
            }

            return target;
        }

        #region Metadata Behaviours Methods

        /// <summary>
        /// Adds the components for each kind of metadata found on an object. The kind tests are
        /// independent, so one object can receive several components.
        /// </summary>
        void CreateMetadataBehaviours(GameObject metadataRoot)
        {
            var metadatas = metadataRoot.GetComponentsInChildren<Metadata>();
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
        /// Uses the same dispatch as CreateMetadataBehaviours and runs after it, so every component
        /// that a configuration step looks up already exists.
        /// </summary>
        void ConfigureMetadataBehaviours(GameObject metadataRoot)
        {
            var metadatas = metadataRoot.GetComponentsInChildren<Metadata>();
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
        /// PartType text is parsed ignoring case into KinematicsManager.PartType, and unknown text
        /// throws. A joint controller is added only when JointControllerMode is stored;
        /// ConfigureMetadataPart fills in its values.
        /// </summary>
        void CreateMetadataPart(Metadata target)
        {
            KinematicsManager.PhysicalizeTarget(target.transform, (KinematicsManager.PartType)Enum.Parse(typeof(KinematicsManager.PartType), (string)target.data.GetMetadata(BasicKeyword.PartType.ToString()), true), false);
            if (target.data.HasMetadata(MetadataManager.BasicKeyword.JointControllerMode.ToString()))
            {
                KinematicsManager.AddControllerToTarget(target.transform);
            }
        }

        /// <summary>
        /// Mode flags are set from keyword presence before any value is applied. The centre of mass
        /// override is on when PartCom exists, custom inertia is on when any inertia keyword
        /// exists, and full inertia is on only with PartInertiaMatrix. Values are then applied in
        /// stored order. Each cast expects the type declared in the keyword table; for example,
        /// PartMass must hold a double.
        /// </summary>
        void ConfigureMetadataPart(Metadata target)
        {
            RigidBodyManager.SetOverwriteCog(target.transform, target.data.HasMetadata(BasicKeyword.PartCom.ToString()));
            bool isUsingMoments = target.data.HasMetadata(BasicKeyword.PartInertiaMoments.ToString());
            bool isUsingAxes = target.data.HasMetadata(BasicKeyword.PartInertiaAxes.ToString());
            bool isUsingMatrix = target.data.HasMetadata(BasicKeyword.PartInertiaMatrix.ToString());
            RigidBodyManager.SetCustomMomentsOfInertia(target.transform, isUsingMoments || isUsingAxes || isUsingMatrix);
            RigidBodyManager.SetDefineFullInertia(target.transform, isUsingMatrix);

            for (int i = 0; i < target.data.values.Count; i++)
            {
                // Keywords outside BasicKeyword are custom and have no effect on the part.
                if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword type))
                {
                    switch (type)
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
                            // Referenced objects are found by full path. A missing object passes a
                            // null transform to the setter.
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
                            // Enum text is parsed ignoring case, and unrecognised text throws.
                            KinematicsManager.SetTargetMappingType(target.transform, (mapped_joint_type)Enum.Parse(typeof(mapped_joint_type), (string)target.data.values[i].value, true));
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
                            KinematicsManager.SetTargetControllerMode(target.transform, (coupling_mode)Enum.Parse(typeof(coupling_mode), (string)target.data.values[i].value, true));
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
        /// MoveTo keypoints get the robot keypoint class and all other kinds get the plain one.
        /// Both have parent-from-hierarchy and preview turned off, so the parent is set from
        /// KeypointParent during configuration.
        /// </summary>
        void CreateMetadataKeypoint(Metadata target)
        {
            XdeAsbKeypoint keypoint;
            KeypointType type = (KeypointType)Enum.Parse(typeof(KeypointType), (string)target.data.GetMetadata(BasicKeyword.KeypointType.ToString()), true);
            if (type != KeypointType.MoveTo)
            {
                keypoint = KinematicsManager.CreateComponent(target.gameObject, typeof(XdeAsbKeypoint)) as XdeAsbKeypoint;
            }
            else
            {
                keypoint = KinematicsManager.CreateComponent(target.gameObject, typeof(XdeAsbRobotKeypoint)) as XdeAsbKeypoint;
            }

            keypoint.setParentFromHierarchy = false;
            keypoint.showPreview = false;
        }

        /// <summary>
        /// Applies the stored keypoint settings by keyword to the component made by
        /// CreateMetadataKeypoint. The speed keywords need a robot keypoint, since the cast to
        /// XdeAsbRobotKeypoint yields null otherwise; export writes speeds only for MoveTo
        /// keypoints.
        /// </summary>
        void ConfigureMetadataKeypoint(Metadata target)
        {
            var keypoint = target.GetComponent<XdeAsbKeypoint>();

            for (int i = 0; i < target.data.values.Count; i++)
            {
                if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword type))
                {
                    switch (type)
                    {
                        case BasicKeyword.KeypointParent:
                            // A parent path that matches no object leaves the field null.
                            keypoint.parent = GameObject.Find((string)target.data.values[i].value)?.transform;
                            break;
                        case BasicKeyword.KeypointMainAxis:
                            keypoint.mainAxis = (XdeAsbKeypoint.MainAxis)Enum.Parse(typeof(XdeAsbKeypoint.MainAxis), (string)target.data.values[i].value, true);
                            break;
                        case BasicKeyword.KeypointDistanceTolerance:
                            keypoint.distanceTolerance = (float)target.data.values[i].value;
                            break;
                        case BasicKeyword.KeypointAxis1Tolerance:
                            keypoint.angleToleranceAxis1 = (float)target.data.values[i].value;
                            break;
                        case BasicKeyword.KeypointAxis1Symmetry:
                            keypoint.symmetryToleranceAxis1 = (bool)target.data.values[i].value;
                            break;
                        case BasicKeyword.KeypointAxis2Tolerance:
                            keypoint.angleToleranceAxis2 = (float)target.data.values[i].value;
                            break;
                        case BasicKeyword.KeypointAxis2Symmetry:
                            keypoint.symmetryToleranceAxis2 = (bool)target.data.values[i].value;
                            break;
                        case BasicKeyword.KeypointWelding:
                            keypoint.welding = (XdeAsbKeypoint.Welding)Enum.Parse(typeof(XdeAsbKeypoint.Welding), (string)target.data.values[i].value, true);
                            break;
                        case BasicKeyword.KeypointAlignment:
                            keypoint.alignment = (XdeAsbKeypoint.Alignment)Enum.Parse(typeof(XdeAsbKeypoint.Alignment), (string)target.data.values[i].value, true);
                            break;
                        case BasicKeyword.KeypointLinearSpeed:
                            (keypoint as XdeAsbRobotKeypoint).linearSpeed = (float)target.data.values[i].value;
                            break;
                        case BasicKeyword.KeypointAngularSpeed:
                            (keypoint as XdeAsbRobotKeypoint).angularSpeed = (float)target.data.values[i].value;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// setPartFromHierarchy is turned off, so the parent part comes from metadata rather than
        /// from the hierarchy.
        /// </summary>
        void CreateMetadataInterestPoint(Metadata target)
        {
            var intpoint = KinematicsManager.CreateComponent(target.gameObject, typeof(XdeAsbInterestPoint)) as XdeAsbInterestPoint;
            intpoint.setPartFromHierarchy = false;
        }

        void ConfigureMetadataInterestPoint(Metadata target)
        {
            var intpoint = target.GetComponent<XdeAsbInterestPoint>();

            for (int i = 0; i < target.data.values.Count; i++)
            {
                if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword type))
                {
                    switch (type)
                    {
                        case BasicKeyword.InterestPointParent:
                            // The part is the XdeAsbPart on the object named by
                            // InterestPointParent, or null when that object or that component is
                            // missing.
                            intpoint.part = GameObject.Find((string)target.data.values[i].value)?.GetComponent<XdeAsbPart>();
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Picks the step component class from StepType, parsed ignoring case. Conveyor maps to
        /// endless placing and Unknown to the base step class. Text outside the enum throws.
        /// </summary>
        void CreateMetadataStep(Metadata target)
        {
            var stepType = (StepType)Enum.Parse(typeof(StepType), (string)target.data.GetMetadata(BasicKeyword.StepType.ToString()), true);
            switch (stepType)
            {
                case StepType.Placing:
                    KinematicsManager.CreateComponent(target.gameObject, typeof(XdeAsbPlacing));
                    break;
                case StepType.Conveyor:
                    KinematicsManager.CreateComponent(target.gameObject, typeof(XdeAsbEndlessPlacing));
                    break;
                case StepType.MoveTo:
                    KinematicsManager.CreateComponent(target.gameObject, typeof(XdeAsbRobotMove));
                    break;
                case StepType.Tempo:
                    KinematicsManager.CreateComponent(target.gameObject, typeof(XdeAsbTempo));
                    break;
                case StepType.Action:
                    KinematicsManager.CreateComponent(target.gameObject, typeof(XdeAsbActionStep));
                    break;
                default:
                    KinematicsManager.CreateComponent(target.gameObject, typeof(XdeAsbStep));
                    break;
            }
        }

        /// <summary>
        /// Registers the step with the scenario named by StepScenarioId, which is a scene id after
        /// an import, and that scenario must exist. Steps are appended in the order
        /// ConfigureMetadataBehaviours meets them, so a scenario's list follows hierarchy order.
        /// Mandatory ids are step indexes within the same scenario, resolved through FindStep;
        /// unresolved and duplicate ones are skipped. Type-specific settings follow.
        /// </summary>
        void ConfigureMetadataStep(Metadata target)
        {
            int scenarioId = (int)target.data.GetMetadata(BasicKeyword.StepScenarioId.ToString());
            var scenario = FindScenario(scenarioId).GetComponent<XdeAsbScenario>();
            var step = target.GetComponent<XdeAsbStep>();
            scenario.steps.Add(step);

            for (int i = 0; i < target.data.values.Count; i++)
            {
                if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword keywordType))
                {
                    if (keywordType == BasicKeyword.StepMandatoryStepId)
                    {
                        int stepId = (int)target.data.values[i].value;
                        XdeAsbStep dependency = FindStep(stepId, scenarioId)?.GetComponent<XdeAsbStep>();
                        if (dependency != null && !step.dependencies.Contains(dependency))
                        {
                            step.dependencies.Add(dependency);
                        }
                    }
                }
            }

            StepType type = (StepType)Enum.Parse(typeof(StepType), (string)target.data.GetMetadata(BasicKeyword.StepType.ToString()), true);
            switch (type)
            {
                // Conveyor shares this branch and is configured through the XdeAsbPlacing cast.
                case StepType.Placing:
                case StepType.Conveyor:
                    var placing = step as XdeAsbPlacing;
                    for (int i = 0; i < target.data.values.Count; i++)
                    {
                        if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword metadataType))
                        {
                            switch (metadataType)
                            {
                                case BasicKeyword.StepInterestPoint:
                                    // References are resolved by full path. Missing objects, and
                                    // entries already in the list, are skipped.
                                    var intpoint = GameObject.Find((string)target.data.values[i].value)?.GetComponent<XdeAsbInterestPoint>();
                                    if (intpoint != null && !placing.interestPoints.Contains(intpoint))
                                    {
                                        placing.interestPoints.Add(intpoint);
                                    }
                                    break;
                                case BasicKeyword.StepKeypoint:
                                    var keypoint = GameObject.Find((string)target.data.values[i].value)?.GetComponent<XdeAsbKeypoint>();
                                    if (keypoint != null && !placing.keypoints.Contains(keypoint))
                                    {
                                        placing.keypoints.Add(keypoint);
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
                    var move = step as XdeAsbRobotMove;
                    for (int i = 0; i < target.data.values.Count; i++)
                    {
                        if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword metadataType))
                        {
                            switch (metadataType)
                            {
                                case BasicKeyword.StepKeypoint:
                                    var keypoint = GameObject.Find((string)target.data.values[i].value)?.GetComponent<XdeAsbRobotKeypoint>();
                                    if (keypoint != null && !move.keypoints.Contains(keypoint))
                                    {
                                        move.keypoints.Add(keypoint);
                                    }
                                    break;
                                case BasicKeyword.StepMovetoTarget:
                                    var movetotarget = GameObject.Find((string)target.data.values[i].value);
                                    // The robot is added to the target before the target's
                                    // XdeCartesianPDcoupling is read. A target that is not found
                                    // yields a null coupling.
                                    ScenarioManager.AddRobotToTarget(movetotarget?.transform);
                                    move.robotCoupling = movetotarget?.GetComponent<XdeCartesianPDcoupling>();
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    break;
                case StepType.Tempo:
                    var tempo = step as XdeAsbTempo;
                    // The tempo is set only when one is stored; otherwise the component keeps its
                    // own value.
                    if (target.data.HasMetadata(BasicKeyword.StepTempo.ToString()))
                    {
                        tempo.tempo = (float)target.data.GetMetadata(BasicKeyword.StepTempo.ToString());
                    }
                    break;
                case StepType.Action:
                    var action = step as XdeAsbActionStep;
                    if (target.data.HasMetadata(BasicKeyword.StepAction.ToString()))
                    {
                        action.type = (XdeAsbActionStep.XdeAsbActionType)Enum.Parse(typeof(XdeAsbActionStep.XdeAsbActionType), (string)target.data.GetMetadata(BasicKeyword.StepAction.ToString()), true);
                    }
                    // After an import, the action's scenario id is a scene id. An id that matches
                    // no scenario leaves the field null.
                    if (target.data.HasMetadata(BasicKeyword.StepActionScenarioId.ToString()))
                    {
                        int targetId = (int)target.data.GetMetadata(BasicKeyword.StepActionScenarioId.ToString());
                        action.scenario = FindScenario(targetId)?.GetComponent<XdeAsbScenario>();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// setStepsFromHierarchy is turned off because steps are registered by
        /// ConfigureMetadataStep rather than taken from child objects.
        /// </summary>
        void CreateMetadataScenario(Metadata target)
        {
            var scenario = ScenarioManager.AddAssemblyScenario(target.gameObject);
            scenario.setStepsFromHierarchy = false;
        }

        /// <summary>
        /// ScenarioActivateAtStart drives both activateAfterReset and enabled. Export reads enabled
        /// back into the same keyword.
        /// </summary>
        void ConfigureMetadataScenario(Metadata target)
        {
            var scenario = target.GetComponent<XdeAsbScenario>();
            for (int i = 0; i < target.data.values.Count; i++)
            {
                if (IsMetadataBasic(target.data.values[i].keyword, out BasicKeyword type))
                {
                    switch (type)
                    {
                        case BasicKeyword.ScenarioLoop:
                            scenario.loop = (bool)target.data.values[i].value;
                            break;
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
        /// Scans the scenario objects under sceneObjects and returns the first whose ScenarioId
        /// equals the id, or null if none does.
        /// </summary>
        GameObject FindScenario(int scenarioId)
        {
            var scenarios = GetObjectsWithMetadata(sceneObjects, BasicKeyword.ScenarioId.ToString());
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
        /// Matches on both StepScenarioId and StepId. Objects that have a scenario id but no step
        /// id are ignored.
        /// </summary>
        GameObject FindStep(int stepId, int scenarioId)
        {
            var steps = GetObjectsWithMetadata(sceneObjects, BasicKeyword.StepScenarioId.ToString());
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

        #endregion

        #region Scene Metadata Methods

        /// <summary>
        /// Builds metadata from live components only, without reading any Metadata component. Each
        /// XdeRigidBody not on an AssemblyCuller object becomes a part, with its index recorded in
        /// partNamesToId. Interest points and keypoints are attached to their part's entry, and
        /// scenarios carry their step lists in list order.
        /// </summary>
        public SceneMetadata ExtractBasicSceneMetadata(GameObject metadataRoot)
        {
            var sceneMetadata = new SceneMetadata();
            var partNamesToId = new Dictionary<XdeRigidBody, int>();

            foreach (var item in metadataRoot.GetComponentsInChildren<XdeRigidBody>())
            {
                if (item.gameObject.GetComponent<AssemblyCuller>() != null) { continue; }

                var part = new PartMetadata();
                part.part = GetPartMetadata(item.transform);
                sceneMetadata.parts.Add(part);
                partNamesToId.Add(item, sceneMetadata.parts.Count - 1);
            }

            var intpoints = metadataRoot.GetComponentsInChildren<XdeAsbInterestPoint>();
            foreach (var item in intpoints)
            {
                // Skips interest points on an object that also has XdeAsbPart, those whose part
                // has no rigid body, and those whose part was excluded above.
                if (item.GetComponent<XdeAsbPart>() != null) { continue; }

                var part = item.Part?.GetComponent<XdeRigidBody>();
                if (part == null) { continue; }
                if (!partNamesToId.ContainsKey(part)) { continue;  }

                var id = partNamesToId[part];
                sceneMetadata.parts[id].intpoints.Add(GetInterestPointMetadata(item));
            }

            var keypoints = metadataRoot.GetComponentsInChildren<XdeAsbKeypoint>();

            var unparted = new List<int>();
            for (int i = 0; i < keypoints.Length; i++)
            {
                var kp = keypoints[i];
                // The owner is found by GetComponentInParent, which checks the keypoint's own
                // object first and then its ancestors.
                var parent = kp.GetComponentInParent<XdeAsbPart>()?.GetComponent<XdeRigidBody>();

                if (parent == null || !partNamesToId.ContainsKey(parent))
                {
                    unparted.Add(i);
                    continue;
                }

                var id = partNamesToId[parent];
                sceneMetadata.parts[id].keypoints.Add(GetKeypointMetadata(kp));
            }
            // Keypoints without a listed owner are grouped into one extra entry with an empty part
            // set, appended last. Example: three parts and two ownerless keypoints give four
            // entries, the fourth holding only those two keypoints.
            if (unparted.Count > 0)
            {
                var part = new PartMetadata();
                for (int i = 0; i < unparted.Count; i++)
                {
                    part.keypoints.Add(GetKeypointMetadata(keypoints[unparted[i]]));
                }
                sceneMetadata.parts.Add(part);
            }

            var scenarios = metadataRoot.GetComponentsInChildren<XdeAsbScenario>();
            for (int i = 0; i < scenarios.Length; i++)
            {
                var scenario = new ScenarioMetadata();

                // Scenario and step ids are positions: the scenario's index among the scenarios
                // under the root, and the step's index in its scenario's list.
                scenario.scenario = GetScenarioMetadata(scenarios[i], metadataRoot);

                for (int j = 0; j < scenarios[i].steps.Count; j++)
                {
                    scenario.steps.Add(GetStepMetadata(scenarios[i].steps[j], scenarios[i], metadataRoot));
                }

                sceneMetadata.scenarios.Add(scenario);
            }

            return sceneMetadata;
        }

        /// <summary>
        /// Every part exports its name, full name and type, and the rest depends on the type.
        /// Physical parts add mass, the weight flag and the kinematic parent, plus the centre of
        /// mass when it is overridden and, when custom inertia is on, either the full inertia
        /// matrix or moments and axes. Mobile parts add weld and damping settings. Hinge and
        /// prismatic parts add axis, referential, damping, friction and limits, with the axis
        /// centre only for hinges. Mapped parts add axis data and mapping, and controller values
        /// follow when a valid joint PD controller is present.
        /// </summary>
        Metadata.MetadataSet GetPartMetadata(Transform target)
        {
            var part = new Metadata.MetadataSet();
            part.AddMetadata(target.name, BasicKeyword.InstanceName.ToString());
            part.AddMetadata(GetFullName(target), BasicKeyword.InstanceFullName.ToString());

            var type = KinematicsManager.GetPartType(target);
            part.AddMetadata(type.ToString(), BasicKeyword.PartType.ToString());

            // Non-physical (NONE) parts export only name, full name and type; mass, weight and kinematic parent
            // are skipped.
            if (type != KinematicsManager.PartType.NONE)
            {
                part.AddMetadata(RigidBodyManager.GetMassValue(target), BasicKeyword.PartMass.ToString());
                if (RigidBodyManager.GetOverwriteCog(target)) { part.AddMetadata(RigidBodyManager.GetCog(target), BasicKeyword.PartCom.ToString()); }
                if (RigidBodyManager.GetCustomMomentsOfInertia(target))
                {
                    if (RigidBodyManager.GetDefineFullInertia(target))
                    {
                        part.AddMetadata(RigidBodyManager.GetInertiaMatrix(target), BasicKeyword.PartInertiaMatrix.ToString());
                    }
                    else
                    {
                        part.AddMetadata(RigidBodyManager.GetInertiaMoments(target), BasicKeyword.PartInertiaMoments.ToString());
                        part.AddMetadata(RigidBodyManager.GetInertiaAxes(target), BasicKeyword.PartInertiaAxes.ToString());
                    }
                }
                part.AddMetadata(RigidBodyManager.GetWeightEnabled(target), BasicKeyword.PartUseWeight.ToString());
                part.AddMetadata(GetFullName(KinematicsManager.GetPartParent(target)), BasicKeyword.KinematicParent.ToString());
            }

            if (type == KinematicsManager.PartType.MOBILE)
            {
                part.AddMetadata(KinematicsManager.GetPartWeldAtStart(target), BasicKeyword.MobileWeldAtStart.ToString());
                part.AddMetadata(KinematicsManager.GetPartDampingUse(target), BasicKeyword.MobileUseDamping.ToString());
                part.AddMetadata(KinematicsManager.GetPartTranslationDampingValue(target), BasicKeyword.MobileTranslationDamping.ToString());
                part.AddMetadata(KinematicsManager.GetPartRotationDampingValue(target), BasicKeyword.MobileRotationDamping.ToString());
            }

            if (type == KinematicsManager.PartType.HINGE || type == KinematicsManager.PartType.PRISMATIC)
            {
                if (type == KinematicsManager.PartType.HINGE)
                {
                    part.AddMetadata(KinematicsManager.GetPartAxisCenter(target), BasicKeyword.JointAxisCenter.ToString());
                }
                part.AddMetadata(KinematicsManager.GetPartAxis(target), BasicKeyword.JointAxis.ToString());
                part.AddMetadata(GetFullName(KinematicsManager.GetPartAxisReferential(target)), BasicKeyword.JointAxisReferential.ToString());

                part.AddMetadata(KinematicsManager.GetPartAxisDampingUse(target), BasicKeyword.JointUseDamping.ToString());
                part.AddMetadata(KinematicsManager.GetPartAxisDampingValue(target), BasicKeyword.JointDampingValue.ToString());

                part.AddMetadata(KinematicsManager.GetPartAxisFrictionUse(target), BasicKeyword.JointUseFriction.ToString());
                part.AddMetadata(KinematicsManager.GetPartAxisFrictionValue(target), BasicKeyword.JointFrictionValue.ToString());

                part.AddMetadata(KinematicsManager.GetPartAxisMaxUse(target), BasicKeyword.JointUseMaxValue.ToString());
                part.AddMetadata(KinematicsManager.GetPartAxisMaxValue(target), BasicKeyword.JointMaxValue.ToString());
                part.AddMetadata(KinematicsManager.GetPartAxisMinUse(target), BasicKeyword.JointUseMinValue.ToString());
                part.AddMetadata(KinematicsManager.GetPartAxisMinValue(target), BasicKeyword.JointMinValue.ToString());
            }

            if (type == KinematicsManager.PartType.MAPPED)
            {
                part.AddMetadata(KinematicsManager.GetPartAxisCenter(target), BasicKeyword.JointAxisCenter.ToString());
                part.AddMetadata(KinematicsManager.GetPartAxis(target), BasicKeyword.JointAxis.ToString());
                part.AddMetadata(GetFullName(KinematicsManager.GetPartAxisReferential(target)), BasicKeyword.JointAxisReferential.ToString());

                part.AddMetadata(KinematicsManager.GetPartMappingType(target).ToString(), BasicKeyword.MappedType.ToString());
                part.AddMetadata(GetFullName(KinematicsManager.GetPartMappingControllingJoint(target)), BasicKeyword.MappedControllingJoint.ToString());
                part.AddMetadata(KinematicsManager.GetPartMappingScale(target), BasicKeyword.MappedScale.ToString());
                part.AddMetadata(KinematicsManager.GetPartMappingOffset(target), BasicKeyword.MappedOffset.ToString());
            }

            if (KinematicsManager.IsPartValid<XdeUnitJointPDController>(target))
            {
                part.AddMetadata(KinematicsManager.GetPartControllerMode(target).ToString(), BasicKeyword.JointControllerMode.ToString());
                part.AddMetadata(KinematicsManager.GetPartControllerDesiredPosition(target), BasicKeyword.JointControllerDesiredPosition.ToString());
                part.AddMetadata(KinematicsManager.GetPartControllerProportionalGain(target), BasicKeyword.JointControllerProportionalGain.ToString());
                part.AddMetadata(KinematicsManager.GetPartControllerDesiredVelocity(target), BasicKeyword.JointControllerDesiredVelocity.ToString());
                part.AddMetadata(KinematicsManager.GetPartControllerDerivedGain(target), BasicKeyword.JointControllerDerivedGain.ToString());
            }

            return part;
        }

        /// <summary>
        /// Joins names from the root down with '/', recursing through the parents, and a null
        /// transform gives "". Example: Leaf under Arm under Cell builds "Leaf", then "Arm/Leaf",
        /// then "Cell/Arm/Leaf", which is returned when Cell has no parent. fullName is the
        /// recursion's accumulator, and callers leave it empty.
        /// </summary>
        string GetFullName(Transform target, string fullName = "")
        {
            if (target == null) { return ""; }
            if (fullName == "") { fullName = target.name; }
            if (target.parent != null) { fullName = target.parent.name + "/" + fullName; return GetFullName(target.parent, fullName); }
            return fullName;
        }

        /// <summary>
        /// ScenarioActivateAtStart is taken from the component's enabled state, which
        /// ConfigureMetadataScenario sets from that keyword on the way in.
        /// </summary>
        Metadata.MetadataSet GetScenarioMetadata(XdeAsbScenario scenario, GameObject metadataRoot)
        {
            var output = new Metadata.MetadataSet();

            output.AddMetadata(scenario.name, BasicKeyword.InstanceName.ToString());
            output.AddMetadata(GetFullName(scenario.transform), BasicKeyword.InstanceFullName.ToString());
            output.AddMetadata(FindIndexOfScenario(scenario, metadataRoot), BasicKeyword.ScenarioId.ToString());
            output.AddMetadata(scenario.loop, BasicKeyword.ScenarioLoop.ToString());
            output.AddMetadata(scenario.enabled, BasicKeyword.ScenarioActivateAtStart.ToString());

            return output;
        }

        /// <summary>
        /// The step type is chosen by testing the component against placing (with conveyor checked
        /// inside placing), robot move, tempo and action in that order, falling back to Unknown.
        /// Dependencies are exported as indexes in the same scenario's step list, so a dependency
        /// missing from that list is written as -1.
        /// </summary>
        Metadata.MetadataSet GetStepMetadata(XdeAsbStep step, XdeAsbScenario scenario, GameObject metadataRoot)
        {
            var output = new Metadata.MetadataSet();

            var placing = step as XdeAsbPlacing;
            var conveyor = step as XdeAsbEndlessPlacing;
            var move = step as XdeAsbRobotMove;
            var tempo = step as XdeAsbTempo;
            var action = step as XdeAsbActionStep;


            output.AddMetadata(step.name, BasicKeyword.InstanceName.ToString());
            output.AddMetadata(GetFullName(step.transform), BasicKeyword.InstanceFullName.ToString());
            output.AddMetadata(FindIndexOfScenario(scenario, metadataRoot), BasicKeyword.StepScenarioId.ToString());
            output.AddMetadata(FindIndexOfStep(step, scenario), BasicKeyword.StepId.ToString());

            for (int i = 0; i < step.dependencies.Count; i++)
            {
                output.AddMetadata(FindIndexOfStep(step.dependencies[i], scenario), BasicKeyword.StepMandatoryStepId.ToString());
            }

            if (placing != null)
            {
                if (conveyor != null)
                {
                    output.AddMetadata(StepType.Conveyor.ToString(), BasicKeyword.StepType.ToString());
                }
                else
                {
                    output.AddMetadata(StepType.Placing.ToString(), BasicKeyword.StepType.ToString());
                }
                output.AddMetadata(placing.heldParts, BasicKeyword.StepHeldParts.ToString());
                output.AddMetadata(placing.unweldParts, BasicKeyword.StepUnweldParts.ToString());
                output.AddMetadata(placing.repeatable, BasicKeyword.StepRepeatable.ToString());

                for (int i = 0; i < placing.interestPoints.Count; i++)
                {
                    output.AddMetadata(GetFullName(placing.interestPoints[i].transform), BasicKeyword.StepInterestPoint.ToString());
                }

                for (int i = 0; i < placing.keypoints.Count; i++)
                {
                    output.AddMetadata(GetFullName(placing.keypoints[i].transform), BasicKeyword.StepKeypoint.ToString());
                }
            }
            else if (move != null)
            {
                output.AddMetadata(StepType.MoveTo.ToString(), BasicKeyword.StepType.ToString());
                // An unset robot coupling is written as an empty string, because GetFullName
                // returns "" for null.
                output.AddMetadata(GetFullName(move.robotCoupling?.transform), BasicKeyword.StepMovetoTarget.ToString());

                for (int i = 0; i < move.keypoints.Count; i++)
                {
                    output.AddMetadata(GetFullName(move.keypoints[i].transform), BasicKeyword.StepKeypoint.ToString());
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
                // SWAP_METADATA actions are exported without a scenario id. All other actions
                // store the index of their target scenario.
                if (action.type != XdeAsbActionStep.XdeAsbActionType.SWAP_METADATA)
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
        /// The kind follows the component's class: a robot keypoint is MoveTo, anything else is
        /// Placing. KeypointParent is written only for Placing and the speeds only for MoveTo. The
        /// position is the transform's local pose, which GetOrCreateFeature restores with
        /// ToTransformLocal when a keypoint has to be recreated.
        /// </summary>
        Metadata.MetadataSet GetKeypointMetadata(XdeAsbKeypoint kp)
        {
            var output = new Metadata.MetadataSet();

            XdeAsbRobotKeypoint move = kp as XdeAsbRobotKeypoint;
            KeypointType type = move == null ? KeypointType.Placing : KeypointType.MoveTo;

            output.AddMetadata(kp.name, BasicKeyword.InstanceName.ToString());
            output.AddMetadata(GetFullName(kp.transform), BasicKeyword.InstanceFullName.ToString());
            output.AddMetadata(type.ToString(), BasicKeyword.KeypointType.ToString());
            if (type == KeypointType.Placing) { output.AddMetadata(GetFullName(kp.parent), BasicKeyword.KeypointParent.ToString()); }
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
                output.AddMetadata(move.linearSpeed, BasicKeyword.KeypointLinearSpeed.ToString());
                output.AddMetadata(move.angularSpeed, BasicKeyword.KeypointAngularSpeed.ToString());
            }

            return output;
        }

        /// <summary>
        /// Stores the inverse of the part's world displacement composed with the point's world
        /// displacement. Import applies this as the local pose under the part when the point has to
        /// be recreated. The point needs a part here, because ip.part.transform is read directly.
        /// </summary>
        Metadata.MetadataSet GetInterestPointMetadata(XdeAsbInterestPoint ip)
        {
            var output = new Metadata.MetadataSet();

            output.AddMetadata(ip.name, BasicKeyword.InstanceName.ToString());
            output.AddMetadata(GetFullName(ip.transform), BasicKeyword.InstanceFullName.ToString());
            output.AddMetadata(GetFullName(ip.part?.transform), BasicKeyword.InterestPointParent.ToString());

            var partTransform = Displacement.FromTransformWorld(ip.part.transform);
            var ipTransform = Displacement.FromTransformWorld(ip.transform);
            var relative = partTransform.inverse * ipTransform;
            output.AddMetadata(relative, BasicKeyword.InterestPointPosition.ToString());

            return output;
        }

        /// <summary>
        /// The step's index in the scenario's list, or -1 when it is not there.
        /// </summary>
        int FindIndexOfStep(XdeAsbStep step, XdeAsbScenario scenario)
        {
            return scenario.steps.IndexOf(step);
        }

        /// <summary>
        /// The scenario's index among the active scenarios under the root, in
        /// GetComponentsInChildren order, or -1 for a null scenario or one outside the root.
        /// </summary>
        int FindIndexOfScenario(XdeAsbScenario scenario, GameObject metadataRoot)
        {
            return Array.IndexOf(metadataRoot.GetComponentsInChildren<XdeAsbScenario>(), scenario);
        }

        /// <summary>
        /// Builds the export tree from Metadata components rather than live components. Parts are
        /// objects that hold PartType. Interest points join the part named by InterestPointParent,
        /// keypoints join the nearest ancestor that holds PartType, and steps join the scenario
        /// whose ScenarioId matches their StepScenarioId. Unmatched interest points and steps are
        /// dropped, while unmatched keypoints go to a final ownerless entry.
        /// </summary>
        public SceneMetadata GetAllSceneMetadata(GameObject metadataRoot)
        {
            var sceneMetadata = new SceneMetadata();
            var partNamesToId = new Dictionary<GameObject, int>();

            var parts = GetObjectsWithMetadata(metadataRoot, BasicKeyword.PartType.ToString());
            for (int i = 0; i < parts.Count; i++)
            {
                var part = new PartMetadata();
                part.part = GetMetadata(parts[i]);
                sceneMetadata.parts.Add(part);
                // Records the entry index per part object so that points can be grouped under it.
                partNamesToId.Add(parts[i], sceneMetadata.parts.Count - 1);
            }

            var intpoints = GetObjectsWithMetadata(metadataRoot, BasicKeyword.InterestPointParent.ToString());
            for (int i = 0; i < intpoints.Count; i++)
            {
                // The parent is resolved with GameObject.Find, so its name must be the path of an
                // active part object that is also in this tree.
                var parts2 = GameObject.Find((string)GetMetadata(intpoints[i], BasicKeyword.InterestPointParent.ToString()));
                if (parts2 != null && partNamesToId.ContainsKey(parts2))
                {
                    var id = partNamesToId[parts2];
                    sceneMetadata.parts[id].intpoints.Add(GetMetadata(intpoints[i]));
                }
            }

            var unparted = new List<int>();
            var keypoints = GetObjectsWithMetadata(metadataRoot, BasicKeyword.KeypointType.ToString());
            for (int i = 0; i < keypoints.Count; i++)
            {
                // GetComponentsInParent starts at the keypoint's own object, so a keypoint stored
                // on a part object belongs to that part.
                var parts2 = GetParentObjectsWithMetadata(keypoints[i], BasicKeyword.PartType.ToString());

                if (parts2.Count == 0 || !partNamesToId.ContainsKey(parts2[0]))
                {
                    unparted.Add(i);
                    continue;
                }

                var id = partNamesToId[parts2[0]];
                sceneMetadata.parts[id].keypoints.Add(GetMetadata(keypoints[i]));
            }
            if (unparted.Count > 0)
            {
                var part = new PartMetadata();
                for (int i = 0; i < unparted.Count; i++)
                {
                    part.keypoints.Add(GetMetadata(keypoints[unparted[i]]));
                }
                sceneMetadata.parts.Add(part);
            }

            // Maps each ScenarioId to the scenario's position in sceneMetadata.scenarios. Two
            // scenario objects with the same id make Dictionary.Add throw.
            var scenariosToId = new Dictionary<int, int>();
            var scenarios = GetObjectsWithMetadata(metadataRoot, BasicKeyword.ScenarioId.ToString());
            for (int i = 0; i < scenarios.Count; i++)
            {
                var scenario = new ScenarioMetadata();
                scenario.scenario = GetMetadata(scenarios[i]);
                sceneMetadata.scenarios.Add(scenario);

                int infoid = (int)GetMetadata(scenarios[i], BasicKeyword.ScenarioId.ToString());
                scenariosToId.Add(infoid, sceneMetadata.scenarios.Count - 1);
            }

            var steps = GetObjectsWithMetadata(metadataRoot, BasicKeyword.StepType.ToString());
            for (int i = 0; i < steps.Count; i++)
            {
                int infoid = (int)GetMetadata(steps[i], BasicKeyword.StepScenarioId.ToString());
                if (scenariosToId.ContainsKey(infoid))
                {
                    sceneMetadata.scenarios[scenariosToId[infoid]].steps.Add(GetMetadata(steps[i].gameObject));
                }
            }

            // Metadata that holds none of the five marker keywords is exported as its own product
            // entry. Its current names are first written into the live component.
            // GenerateMetadata's part loop needs only InstanceFullName to attach such an entry
            // again on import.
            var allMetadata = metadataRoot.GetComponentsInChildren<Metadata>();
            for (int i = 0; i < allMetadata.Length; i++)
            {
                if (!allMetadata[i].data.HasMetadata(BasicKeyword.PartType.ToString()))
                {
                    if (!allMetadata[i].data.HasMetadata(BasicKeyword.KeypointType.ToString()))
                    {
                        if (!allMetadata[i].data.HasMetadata(BasicKeyword.InterestPointParent.ToString()))
                        {
                            if (!allMetadata[i].data.HasMetadata(BasicKeyword.ScenarioId.ToString()))
                            {
                                if (!allMetadata[i].data.HasMetadata(BasicKeyword.StepType.ToString()))
                                {
                                    allMetadata[i].data.AddMetadata(GetFullName(allMetadata[i].transform), BasicKeyword.InstanceFullName.ToString());
                                    allMetadata[i].data.AddMetadata(allMetadata[i].name, BasicKeyword.InstanceName.ToString());
                                    var part = new PartMetadata();
                                    part.part = allMetadata[i].data;
                                    sceneMetadata.parts.Add(part);
                                }
                            }
                        }
                    }
                }
            }

            return sceneMetadata;
        }

        #endregion

        #region Metadata Parse & For XML Methods

        /// <summary>
        /// Shorthand for version 2 files, where the element name equals the keyword.
        /// </summary>
        void ParseAndStore(XmlNode node, ref Metadata.MetadataSet data, string keyword, int id = 0)
        {
            ParseAndStore(node, keyword, ref data, keyword, id);
        }

        /// <summary>
        /// Parses the id-th element named paramName anywhere under node according to the keyword's
        /// declared type. The value is stored under keyword only when the element exists and
        /// parses, and an absent element adds nothing. Malformed numbers or booleans throw rather
        /// than return false.
        /// </summary>
        void ParseAndStore(XmlNode node, string paramName, ref Metadata.MetadataSet data, string keyword, int id = 0)
        {
            var type = GetMetadataType(keyword);
            switch (type)
            {
                case Metadata.KeywordType.String:
                    if (ParseString(node, paramName, out string stringValue, id))
                    {
                        data.AddMetadata(stringValue, keyword);
                    }
                    break;
                case Metadata.KeywordType.Bool:
                    if (ParseBool(node, paramName, out bool boolValue, id))
                    {
                        data.AddMetadata(boolValue, keyword);
                    }
                    break;
                case Metadata.KeywordType.Int:
                    if (ParseInt(node, paramName, out int intValue, id))
                    {
                        data.AddMetadata(intValue, keyword);
                    }
                    break;
                case Metadata.KeywordType.Float:
                    if (ParseFloat(node, paramName, out float floatValue, id))
                    {
                        data.AddMetadata(floatValue, keyword);
                    }
                    break;
                case Metadata.KeywordType.Double:
                    if (ParseDouble(node, paramName, out double doubleValue, id))
                    {
                        data.AddMetadata(doubleValue, keyword);
                    }
                    break;
                case Metadata.KeywordType.Vector3:
                    if (ParseVector3(node, paramName, out Vector3 vector3Value, id))
                    {
                        data.AddMetadata(vector3Value, keyword);
                    }
                    break;
                case Metadata.KeywordType.Displacement:
                    if (ParseDisplacement(node, paramName, out Displacement displacementValue, id))
                    {
                        data.AddMetadata(displacementValue, keyword);
                    }
                    break;
                case Metadata.KeywordType.Matrix3:
                    if (ParseMatrix3(node, paramName, out Matrix3 matrix3Value, id))
                    {
                        data.AddMetadata(matrix3Value, keyword);
                    }
                    break;
                case Metadata.KeywordType.Matrix3s:
                    if (ParseMatrix3s(node, paramName, out Matrix3s matrix3sValue, id))
                    {
                        data.AddMetadata(matrix3sValue, keyword);
                    }
                    break;
                case Metadata.KeywordType.StringArray:
                    if (ParseStringArray(node, paramName, out string[] stringArrayValue, id))
                    {
                        data.AddMetadata(stringArrayValue, keyword);
                    }
                    break;
                case Metadata.KeywordType.BoolArray:
                    if (ParseBoolArray(node, paramName, out bool[] boolArrayValue, id))
                    {
                        data.AddMetadata(boolArrayValue, keyword);
                    }
                    break;
                case Metadata.KeywordType.IntArray:
                    if (ParseIntArray(node, paramName, out int[] intArrayValue, id))
                    {
                        data.AddMetadata(intArrayValue, keyword);
                    }
                    break;
                case Metadata.KeywordType.DoubleArray:
                    if (ParseDoubleArray(node, paramName, out double[] doubleArrayValue, id))
                    {
                        data.AddMetadata(doubleArrayValue, keyword);
                    }
                    break;
                case Metadata.KeywordType.ByteArray:
                    if (ParseByteArray(node, paramName, out byte[] byteArrayValue, id))
                    {
                        data.AddMetadata(byteArrayValue, keyword);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shorthand for version 2 files, where the repeated element is named after the keyword.
        /// </summary>
        void ParseListAndStore(XmlNode node, ref Metadata.MetadataSet data, string keyword)
        {
            ParseListAndStore(node, keyword, ref data, keyword);
        }

        /// <summary>
        /// Counts every element named paramName under node at any depth, then stores each
        /// occurrence in order. A null node, which the version 1 reader passes for a missing
        /// wrapper, stores nothing.
        /// </summary>
        void ParseListAndStore(XmlNode node, string paramName, ref Metadata.MetadataSet data, string keyword)
        {
            if (node != null)
            {
                var nodes = (node as XmlElement).GetElementsByTagName(paramName);

                for (int i = 0; i < nodes.Count; i++)
                {
                    ParseAndStore(node, paramName, ref data, keyword, i);
                }
            }
        }

        /// <summary>
        /// Discovers custom keywords among the direct child elements of node that contain no child
        /// markup, skipping built-in names and repeats, then reads every occurrence of each.
        /// Escaped text such as "a &amp;lt; b" still counts as a leaf, because InnerXml keeps the
        /// entity rather than a literal '&lt;'.
        /// </summary>
        void ParseUnbasicAndStore(XmlNode node, ref Metadata.MetadataSet data)
        {
            if (node == null) { return; }

            var tempKeywords = new List<string>();
            var nodeList = node.ChildNodes;
            for (int i = 0; i < nodeList.Count; i++)
            {
                if (nodeList[i] is XmlElement element && !element.InnerXml.Contains("<"))
                {
                    string keyword = element.Name;
                    if (!IsMetadataBasic(keyword, out BasicKeyword _) && !tempKeywords.Contains(keyword))
                    {
                        tempKeywords.Add(keyword);
                    }
                }
            }

            for (int i = 0; i < tempKeywords.Count; i++)
            {
                ParseListAndStore(node, ref data, tempKeywords[i]);
            }
        }

        /// <summary>
        /// Expects X, Y and Z children under the id-th paramName element. All three must be present
        /// and non-empty; otherwise the result is zero and false. XmlNodeList's indexer returns
        /// null for an index past the end, which these null checks rely on.
        /// </summary>
        static bool ParseVector3(XmlNode node, string paramName, out Vector3 output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            if (subNode != null)
            {
                if (ParseFloat(subNode, "X", out float x, 0) && ParseFloat(subNode, "Y", out float y, 0) && ParseFloat(subNode, "Z", out float z, 0))
                {
                    output = new Vector3(x, y, z);
                    return true;
                }
            }

            output = Vector3.zero;
            return false;
        }

        /// <summary>
        /// All nine entries from m11 to m33 are required. On failure the identity is returned with
        /// false.
        /// </summary>
        static bool ParseMatrix3(XmlNode node, string paramName, out Matrix3 output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            if (subNode != null)
            {
                if (ParseDouble(subNode, "m11", out double xx, 0) && ParseDouble(subNode, "m12", out double xy, 0) && ParseDouble(subNode, "m13", out double xz, 0) &&
                    ParseDouble(subNode, "m21", out double yx, 0) && ParseDouble(subNode, "m22", out double yy, 0) && ParseDouble(subNode, "m23", out double yz, 0) &&
                    ParseDouble(subNode, "m31", out double zx, 0) && ParseDouble(subNode, "m32", out double zy, 0) && ParseDouble(subNode, "m33", out double zz, 0))
                {
                    output = new Matrix3
                    {
                        m11 = xx,
                        m12 = xy,
                        m13 = xz,

                        m21 = yx,
                        m22 = yy,
                        m23 = yz,

                        m31 = zx,
                        m32 = zy,
                        m33 = zz
                    };
                    return true;
                }
            }

            output = Matrix3.identity();
            return false;
        }

        /// <summary>
        /// Reads only the six entries m11, m12, m13, m22, m23 and m33, which is what Matrix3sToXml
        /// writes.
        /// </summary>
        static bool ParseMatrix3s(XmlNode node, string paramName, out Matrix3s output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            if (subNode != null)
            {
                if (ParseDouble(subNode, "m11", out double xx, 0) && ParseDouble(subNode, "m12", out double xy, 0) && ParseDouble(subNode, "m13", out double xz, 0) &&
                    ParseDouble(subNode, "m22", out double yy, 0) && ParseDouble(subNode, "m23", out double yz, 0) &&
                    ParseDouble(subNode, "m33", out double zz, 0))
                {
                    output = new Matrix3s
                    {
                        m11 = xx,
                        m12 = xy,
                        m13 = xz,

                        m22 = yy,
                        m23 = yz,

                        m33 = zz
                    };
                    return true;
                }
            }

            output = new Matrix3s { };
            return false;
        }

        /// <summary>
        /// Empty text or the literal "N/A..." counts as absent. Commas become dots before the
        /// invariant parse, so "1,5" reads as 1.5, and any other unparsable text throws
        /// FormatException.
        /// </summary>
        static bool ParseFloat(XmlNode node, string paramName, out float output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            if (subNode != null)
            {
                string temp = subNode.InnerText;
                if (temp != null && temp != "N/A..." && temp != "")
                {
                    temp = temp.Replace(',', '.');
                    output = float.Parse(temp, numberFormat);
                    return true;
                }
            }

            output = 0;
            return false;
        }

        /// <summary>
        /// Follows the same rules as ParseFloat, producing a double.
        /// </summary>
        static bool ParseDouble(XmlNode node, string paramName, out double output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            if (subNode != null)
            {
                string temp = subNode.InnerText;
                if (temp != null && temp != "N/A..." && temp != "")
                {
                    temp = temp.Replace(',', '.');
                    output = double.Parse(temp, numberFormat);
                    return true;
                }
            }

            output = 0;
            return false;
        }

        /// <summary>
        /// Uses the same absent-value rules as ParseFloat, but parses the text with int.Parse
        /// directly, with no comma replacement and without numberFormat.
        /// </summary>
        static bool ParseInt(XmlNode node, string paramName, out int output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            if (subNode != null)
            {
                string temp = subNode.InnerText;
                if (temp != null && temp != "N/A..." && temp != "")
                {
                    output = int.Parse(temp);
                    return true;
                }
            }

            output = 0;
            return false;
        }

        /// <summary>
        /// A present but empty element yields "" with true. Only a missing element returns false.
        /// </summary>
        static bool ParseString(XmlNode node, string paramName, out string output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = subNode != null ? subNode.InnerText : "";
            return subNode != null;
        }

        /// <summary>
        /// bool.Parse accepts "true" or "false" in any letter case, with surrounding spaces; any
        /// other text, empty text included, throws.
        /// </summary>
        static bool ParseBool(XmlNode node, string paramName, out bool output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = subNode != null ? bool.Parse(subNode.InnerText) : false;
            return subNode != null;
        }

        /// <summary>
        /// Converting the text is left to Metadata.StringToDisplacement. A missing element yields
        /// the identity displacement with false.
        /// </summary>
        static bool ParseDisplacement(XmlNode node, string paramName, out Displacement output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = subNode != null ? Metadata.StringToDisplacement(subNode.InnerText) : Displacement.identity;
            return subNode != null;
        }

        /// <summary>
        /// The whole array is stored as one element's text. This variant splits it on ';', and the
        /// variants below leave the splitting to their Metadata helpers.
        /// </summary>
        static bool ParseStringArray(XmlNode node, string paramName, out string[] output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = subNode != null ? Metadata.StringToStringArray(subNode.InnerText, ';') : new string[0];
            return subNode != null;
        }

        static bool ParseBoolArray(XmlNode node, string paramName, out bool[] output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = subNode != null ? Metadata.StringToBoolArray(subNode.InnerText) : new bool[0];
            return subNode != null;
        }

        static bool ParseIntArray(XmlNode node, string paramName, out int[] output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = subNode != null ? Metadata.StringToIntArray(subNode.InnerText) : new int[0];
            return subNode != null;
        }

        static bool ParseDoubleArray(XmlNode node, string paramName, out double[] output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = subNode != null ? Metadata.StringToDoubleArray(subNode.InnerText) : new double[0];
            return subNode != null;
        }

        static bool ParseByteArray(XmlNode node, string paramName, out byte[] output, int id = 0)
        {
            var subNode = (node as XmlElement)?.GetElementsByTagName(paramName)?[id];
            output = subNode != null ? Metadata.StringToByteArray(subNode.InnerText) : new byte[0];
            return subNode != null;
        }

        /// <summary>
        /// Writes nothing for an absent keyword. Vector and matrix values become multi-line blocks
        /// that already end with a newline, which is why they use Write while the other path uses
        /// WriteLine.
        /// </summary>
        static void WriteMetadataToXml(string prefix, StringWriter sw, ref Metadata.MetadataSet data, string keyword)
        {
            if (!data.HasMetadata(keyword)) { return; }

            var type = GetMetadataType(keyword);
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
                    // Scalars are written from their stored string form, escaped for XML.
                    sw.WriteLine(StringToXml(prefix, data.GetMetadataValue(keyword), keyword));
                    break;
            }
        }

        /// <summary>
        /// Writes one element per stored value, in order. Vector and matrix keywords use the typed
        /// values, and all others use their string forms. Example: two StepKeypoint values become
        /// two consecutive StepKeypoint elements at the given indent.
        /// </summary>
        static void WriteMetadataListToXml(string prefix, StringWriter sw, ref Metadata.MetadataSet data, string keyword)
        {
            if (!data.HasMetadata(keyword)) { return; }

            var values = data.GetMetadataList(keyword);
            var valuesStrings = data.GetMetadataListValues(keyword);
            var type = GetMetadataType(keyword);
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
                        sw.WriteLine(StringToXml(prefix, valuesStrings[i], keyword));
                    }
                    break;
            }
        }

        static void WriteUnbasicMetadataToXml(string prefix, StringWriter sw, ref Metadata.MetadataSet data)
        {
            // The reader finds these keywords again as direct leaf children of the same element.
            var unbasic = data.GetUnbasicMetadata().values;
            foreach (var keyword in unbasic.Select(item => item.keyword).Distinct())
            {
                // Each non-basic keyword is written once, with all of its values.
                WriteMetadataListToXml(prefix, sw, ref data, keyword);
            }
        }

        /// <summary>
        /// Example: prefix "  ", text "a&lt;b" and name "Note" give "
        /// &lt;Note&gt;a&amp;lt;b&lt;/Note&gt;". No newline is added, because callers use
        /// WriteLine.
        /// </summary>
        static string StringToXml(string prefix, string s, string paramName)
        {
            return prefix + "<" + paramName + ">" + System.Security.SecurityElement.Escape(s) + "</" + paramName + ">";
        }

        /// <summary>
        /// Example: (1, 2.5, 0) gives a paramName block with the lines &lt;X&gt;1&lt;/X&gt;,
        /// &lt;Y&gt;2.5&lt;/Y&gt; and &lt;Z&gt;0&lt;/Z&gt;, each indented two spaces deeper than
        /// prefix.
        /// </summary>
        static string Vector3ToXml(string prefix, Vector3 v, string paramName)
        {
            var output = new System.Text.StringBuilder();
            output.AppendLine(prefix + "<" + paramName + ">");
            output.AppendLine(prefix + "  <X>" + v.x.ToString(numberFormat) + "</X>");
            output.AppendLine(prefix + "  <Y>" + v.y.ToString(numberFormat) + "</Y>");
            output.AppendLine(prefix + "  <Z>" + v.z.ToString(numberFormat) + "</Z>");
            output.AppendLine(prefix + "</" + paramName + ">");
            return output.ToString();
        }

        /// <summary>
        /// Writes three rows of three entries, one row per line, with the element names m11 to m33
        /// that ParseMatrix3 expects.
        /// </summary>
        static string Matrix3ToXml(string prefix, Matrix3 m, string paramName)
        {
            var output = new System.Text.StringBuilder();
            output.AppendLine(prefix + "<" + paramName + ">");
            output.AppendLine(prefix + "  <m11>" + m.m11.ToString(numberFormat) + "</m11>" + "<m12>" + m.m12.ToString(numberFormat) + "</m12>" + "<m13>" + m.m13.ToString(numberFormat) + "</m13>");
            output.AppendLine(prefix + "  <m21>" + m.m21.ToString(numberFormat) + "</m21>" + "<m22>" + m.m22.ToString(numberFormat) + "</m22>" + "<m23>" + m.m23.ToString(numberFormat) + "</m23>");
            output.AppendLine(prefix + "  <m31>" + m.m31.ToString(numberFormat) + "</m31>" + "<m32>" + m.m32.ToString(numberFormat) + "</m32>" + "<m33>" + m.m33.ToString(numberFormat) + "</m33>");
            output.AppendLine(prefix + "</" + paramName + ">");
            return output.ToString();
        }

        /// <summary>
        /// Writes the upper-triangle entries only: three entries on the first line, two on the
        /// second and one on the third.
        /// </summary>
        static string Matrix3sToXml(string prefix, Matrix3s m, string paramName)
        {
            var output = new System.Text.StringBuilder();
            output.AppendLine(prefix + "<" + paramName + ">");
            output.AppendLine(prefix + "  <m11>" + m.m11.ToString(numberFormat) + "</m11>" + "<m12>" + m.m12.ToString(numberFormat) + "</m12>" + "<m13>" + m.m13.ToString(numberFormat) + "</m13>");
            output.AppendLine(prefix + "  <m22>" + m.m22.ToString(numberFormat) + "</m22>" + "<m23>" + m.m23.ToString(numberFormat) + "</m23>");
            output.AppendLine(prefix + "  <m33>" + m.m33.ToString(numberFormat) + "</m33>");
            output.AppendLine(prefix + "</" + paramName + ">");
            return output.ToString();
        }

        #endregion

        #region Old Metadata Parsing Methods

        /// <summary>
        /// Reader for version 1 files, whose element names differ from the keyword names and whose
        /// groups sit inside wrappers. Each group's wrapper is the first descendant of the product
        /// with that tag, and a missing wrapper skips the group. Interest points and keypoints
        /// store their "Name" only as InstanceFullName; a short name is derived from it only when
        /// the object has to be created. No custom keywords are read.
        /// </summary>
        void ParseMetadataFileV1(XmlNode root, bool importProduct, bool importProcess, ref SceneMetadata importedMetadata)
        {
            if (importProduct)
            {
                // Only the first Products element is read.
                var productsList = (root as XmlElement).GetElementsByTagName("Products")[0];
                if (productsList != null)
                {
                    var products = (productsList as XmlElement).GetElementsByTagName("Product");
                    for (int i = 0; i < products.Count; i++)
                    {
                        var partM = new PartMetadata();

                        var part = new Metadata.MetadataSet();
                        ParseAndStore(products[i], "InstanceName", ref part, BasicKeyword.InstanceName.ToString());
                        ParseAndStore(products[i], "InstanceFullName", ref part, BasicKeyword.InstanceFullName.ToString());
                        ParseAndStore(products[i], "PartType", ref part, BasicKeyword.PartType.ToString());

                        var physicList = (products[i] as XmlElement).GetElementsByTagName("Physics")[0];
                        if (physicList != null)
                        {
                            ParseAndStore(physicList, "UseWeight", ref part, BasicKeyword.PartUseWeight.ToString());
                            ParseAndStore(physicList, "Mass", ref part, BasicKeyword.PartMass.ToString());
                            ParseAndStore(physicList, "CenterOfMass", ref part, BasicKeyword.PartCom.ToString());
                            ParseAndStore(physicList, "InertiaMoments", ref part, BasicKeyword.PartInertiaMoments.ToString());
                            ParseAndStore(physicList, "InertiaAxes", ref part, BasicKeyword.PartInertiaAxes.ToString());
                            ParseAndStore(physicList, "InertiaMatrix", ref part, BasicKeyword.PartInertiaMatrix.ToString());
                        }

                        var kpList = (products[i] as XmlElement).GetElementsByTagName("Kinematics")[0];
                        if (kpList != null)
                        {
                            ParseAndStore(kpList, "KinematicParent", ref part, BasicKeyword.KinematicParent.ToString());
                            ParseAndStore(kpList, "JointAxisReferential", ref part, BasicKeyword.JointAxisReferential.ToString());
                            ParseAndStore(kpList, "JointAxis", ref part, BasicKeyword.JointAxis.ToString());
                            ParseAndStore(kpList, "JointAxisCenter", ref part, BasicKeyword.JointAxisCenter.ToString());

                            var jointLim = (kpList as XmlElement).GetElementsByTagName("JointLimits")[0];
                            if (jointLim != null)
                            {
                                ParseAndStore(jointLim, "JointUseMaxValue", ref part, BasicKeyword.JointUseMaxValue.ToString());
                                ParseAndStore(jointLim, "JointMaxValue", ref part, BasicKeyword.JointMaxValue.ToString());
                                ParseAndStore(jointLim, "JointUseMinValue", ref part, BasicKeyword.JointUseMinValue.ToString());
                                ParseAndStore(jointLim, "JointMinValue", ref part, BasicKeyword.JointMinValue.ToString());
                            }

                            var jointDamp = (kpList as XmlElement).GetElementsByTagName("JointDamping")[0];
                            if (jointDamp != null)
                            {
                                ParseAndStore(jointDamp, "JointUseDamping", ref part, BasicKeyword.JointUseDamping.ToString());
                                ParseAndStore(jointDamp, "JointDampingValue", ref part, BasicKeyword.JointDampingValue.ToString());
                            }

                            var jointFric = (kpList as XmlElement).GetElementsByTagName("JointFriction")[0];
                            if (jointFric != null)
                            {
                                ParseAndStore(jointFric, "JointUseFriction", ref part, BasicKeyword.JointUseFriction.ToString());
                                ParseAndStore(jointFric, "JointFrictionValue", ref part, BasicKeyword.JointFrictionValue.ToString());
                            }

                            var mobile = (kpList as XmlElement).GetElementsByTagName("MobileJoint")[0];
                            if (mobile != null)
                            {
                                ParseAndStore(mobile, "MobileWeldAtStart", ref part, BasicKeyword.MobileWeldAtStart.ToString());
                                ParseAndStore(mobile, "MobileUseDamping", ref part, BasicKeyword.MobileUseDamping.ToString());
                                ParseAndStore(mobile, "MobileTranslationDamping", ref part, BasicKeyword.MobileTranslationDamping.ToString());
                                ParseAndStore(mobile, "MobileRotationDamping", ref part, BasicKeyword.MobileRotationDamping.ToString());
                            }

                            var mapped = (kpList as XmlElement).GetElementsByTagName("MappedJoint")[0];
                            if (mapped != null)
                            {
                                ParseAndStore(mapped, "MappedControllingJoint", ref part, BasicKeyword.MappedControllingJoint.ToString());
                                ParseAndStore(mapped, "MappedType", ref part, BasicKeyword.MappedType.ToString());
                                ParseAndStore(mapped, "MappedScale", ref part, BasicKeyword.MappedScale.ToString());
                                ParseAndStore(mapped, "MappedOffset", ref part, BasicKeyword.MappedOffset.ToString());
                            }
                        }

                        var controllerList = (products[i] as XmlElement).GetElementsByTagName("Controller")[0];
                        if (controllerList != null)
                        {
                            ParseAndStore(controllerList, "ControllerMode", ref part, BasicKeyword.JointControllerMode.ToString());
                            ParseAndStore(controllerList, "ControllerDesiredPosition", ref part, BasicKeyword.JointControllerDesiredPosition.ToString());
                            ParseAndStore(controllerList, "ControllerProportionalGain", ref part, BasicKeyword.JointControllerProportionalGain.ToString());
                            ParseAndStore(controllerList, "ControllerDesiredVelocity", ref part, BasicKeyword.JointControllerDesiredVelocity.ToString());
                            ParseAndStore(controllerList, "ControllerDerivedGain", ref part, BasicKeyword.JointControllerDerivedGain.ToString());
                        }

                        var intPointList = (products[i] as XmlElement).GetElementsByTagName("InterestPoints")[0];
                        if (intPointList != null)
                        {
                            var intPoints = (intPointList as XmlElement).GetElementsByTagName("InterestPoint");
                            for (int j = 0; j < intPoints.Count; j++)
                            {
                                var intPointSet = new Metadata.MetadataSet();

                                ParseAndStore(intPoints[j], "Name", ref intPointSet, BasicKeyword.InstanceFullName.ToString());
                                ParseAndStore(intPoints[j], "Position", ref intPointSet, BasicKeyword.InterestPointPosition.ToString());
                                ParseAndStore(intPoints[j], "ParentPart", ref intPointSet, BasicKeyword.InterestPointParent.ToString());
                                partM.intpoints.Add(intPointSet);
                            }
                        }

                        var keypointsList = (products[i] as XmlElement).GetElementsByTagName("Keypoints")[0];
                        if (keypointsList != null)
                        {
                            var keypoints = (keypointsList as XmlElement).GetElementsByTagName("Keypoint");
                            for (int j = 0; j < keypoints.Count; j++)
                            {
                                var keypointSet = new Metadata.MetadataSet();

                                ParseAndStore(keypoints[j], "Name", ref keypointSet, BasicKeyword.InstanceFullName.ToString());
                                ParseAndStore(keypoints[j], "Type", ref keypointSet, BasicKeyword.KeypointType.ToString());
                                ParseAndStore(keypoints[j], "Position", ref keypointSet, BasicKeyword.KeypointPosition.ToString());
                                ParseAndStore(keypoints[j], "KeypointParent", ref keypointSet, BasicKeyword.KeypointParent.ToString());
                                ParseAndStore(keypoints[j], "MainAxis", ref keypointSet, BasicKeyword.KeypointMainAxis.ToString());
                                ParseAndStore(keypoints[j], "DistanceTolerance", ref keypointSet, BasicKeyword.KeypointDistanceTolerance.ToString());
                                ParseAndStore(keypoints[j], "Axis1AngleTolerance", ref keypointSet, BasicKeyword.KeypointAxis1Tolerance.ToString());
                                ParseAndStore(keypoints[j], "Axis1Symmetry", ref keypointSet, BasicKeyword.KeypointAxis1Symmetry.ToString());
                                ParseAndStore(keypoints[j], "Axis2AngleTolerance", ref keypointSet, BasicKeyword.KeypointAxis2Tolerance.ToString());
                                ParseAndStore(keypoints[j], "Axis2Symmetry", ref keypointSet, BasicKeyword.KeypointAxis2Symmetry.ToString());
                                ParseAndStore(keypoints[j], "Alignment", ref keypointSet, BasicKeyword.KeypointAlignment.ToString());
                                ParseAndStore(keypoints[j], "Welding", ref keypointSet, BasicKeyword.KeypointWelding.ToString());
                                ParseAndStore(keypoints[j], "LinearSpeed", ref keypointSet, BasicKeyword.KeypointLinearSpeed.ToString());
                                ParseAndStore(keypoints[j], "AngularSpeed", ref keypointSet, BasicKeyword.KeypointAngularSpeed.ToString());

                                partM.keypoints.Add(keypointSet);
                            }
                        }

                        partM.part = part;
                        importedMetadata.parts.Add(partM);
                    }
                }
            }

            if (importProcess)
            {
                var processesList = (root as XmlElement).GetElementsByTagName("Processes")[0];
                if (processesList != null)
                {
                    var processes = (processesList as XmlElement).GetElementsByTagName("Process");
                    for (int i = 0; i < processes.Count; i++)
                    {
                        var scenarioM = new ScenarioMetadata();
                        var scenario = new Metadata.MetadataSet();

                        // In processes and steps, "Name" maps to InstanceName, unlike interest
                        // points and keypoints, where it maps to the full name.
                        ParseAndStore(processes[i], "Name", ref scenario, BasicKeyword.InstanceName.ToString());
                        ParseAndStore(processes[i], "InstanceFullName", ref scenario, BasicKeyword.InstanceFullName.ToString());
                        ParseAndStore(processes[i], "Id", ref scenario, BasicKeyword.ScenarioId.ToString());
                        ParseAndStore(processes[i], "Loop", ref scenario, BasicKeyword.ScenarioLoop.ToString());
                        ParseAndStore(processes[i], "ActivateAtStart", ref scenario, BasicKeyword.ScenarioActivateAtStart.ToString());

                        var stepsList = (processes[i] as XmlElement).GetElementsByTagName("Steps")[0];
                        if (stepsList != null)
                        {
                            var steps = (stepsList as XmlElement).GetElementsByTagName("Step");
                            for (int j = 0; j < steps.Count; j++)
                            {
                                var stepSet = new Metadata.MetadataSet();

                                ParseAndStore(steps[j], "Id", ref stepSet, BasicKeyword.StepId.ToString());
                                // StepScenarioId is taken from the enclosing process's first Id
                                // element. The process's own Id must therefore come before those
                                // of its steps.
                                ParseAndStore(processes[i], "Id", ref stepSet, BasicKeyword.StepScenarioId.ToString());

                                ParseAndStore(steps[j], "Name", ref stepSet, BasicKeyword.InstanceName.ToString());
                                ParseAndStore(steps[j], "InstanceFullName", ref stepSet, BasicKeyword.InstanceFullName.ToString());
                                ParseAndStore(steps[j], "Type", ref stepSet, BasicKeyword.StepType.ToString());

                                // A missing wrapper gives a null node, which ParseListAndStore
                                // ignores.
                                var mandatoryStepIdsList = (steps[j] as XmlElement).GetElementsByTagName("MandatoryStepsIds")[0];
                                ParseListAndStore(mandatoryStepIdsList, "MandatoryStepId", ref stepSet, BasicKeyword.StepMandatoryStepId.ToString());

                                var forbiddenStepIdsList = (steps[j] as XmlElement).GetElementsByTagName("ForbiddenStepsIds")[0];
                                ParseListAndStore(forbiddenStepIdsList, "ForbiddenStepId", ref stepSet, BasicKeyword.StepForbiddenStepId.ToString());

                                var interestPointsList = (steps[j] as XmlElement).GetElementsByTagName("InterestPoints")[0];
                                ParseListAndStore(interestPointsList, "InterestPoint", ref stepSet, BasicKeyword.StepInterestPoint.ToString());

                                var keypointList = (steps[j] as XmlElement).GetElementsByTagName("Keypoints")[0];
                                ParseListAndStore(keypointList, "Keypoint", ref stepSet, BasicKeyword.StepKeypoint.ToString());

                                ParseAndStore(steps[j], "HeldParts", ref stepSet, BasicKeyword.StepHeldParts.ToString());
                                ParseAndStore(steps[j], "Repeatable", ref stepSet, BasicKeyword.StepRepeatable.ToString());
                                ParseAndStore(steps[j], "UnweldParts", ref stepSet, BasicKeyword.StepUnweldParts.ToString());
                                ParseAndStore(steps[j], "MovetoTarget", ref stepSet, BasicKeyword.StepMovetoTarget.ToString());
                                ParseAndStore(steps[j], "Tempo", ref stepSet, BasicKeyword.StepTempo.ToString());
                                ParseAndStore(steps[j], "Action", ref stepSet, BasicKeyword.StepAction.ToString());
                                ParseAndStore(steps[j], "ActionScenarioId", ref stepSet, BasicKeyword.StepActionScenarioId.ToString());

                                scenarioM.steps.Add(stepSet);
                            }
                        }

                        scenarioM.scenario = scenario;
                        importedMetadata.scenarios.Add(scenarioM);
                    }
                }
            }
        }

        #endregion

        #region Custom Metadata Implementation

        /// <summary>
        /// Base class for components that declare extra keywords. Placing one in
        /// customMetadataInfos adds its entries to the table used for type and repetition lookups,
        /// except for keywords that are already defined. Keywords missing from every table are
        /// still accepted, as single-valued strings.
        /// </summary>
        public abstract class CustomMetadata : MonoBehaviour
        {
            /// <summary>
            /// Read again on every MetadataInfos access, so its contents may change between
            /// lookups.
            /// </summary>
            public abstract Dictionary<string, Metadata.MetadataInfo> MetadataInfos { get; }
        }

        #endregion
    }
}
