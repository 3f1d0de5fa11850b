/*
 * Reads a layout XML file of items, links and joints into joint records and turns them into
 * physical parts through KinematicsManager. It also writes the parts found under urdfTarget back
 * out in the same layout. Import fills two static dictionaries keyed "item/name". Links resolve to
 * scene Transforms by name and world position, joints then reference those Transforms, and
 * PhysicalizeUrdfJoints and ConfigureUrdfJoints read the joint dictionary afterwards. Export walks
 * the hierarchy into urdfJointsToExport, gives duplicate child names temporary '£' suffixes,
 * writes the file, then restores the names by list index. Joint type codes are 0 planar, 1 fixed,
 * 2 prismatic, 3 revolute and 4 floating.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using cysario.unity.math;

namespace RalmeTor.Studio {
    public class UrdfImporter: MonoBehaviour {

        // Joint data for export
        private List<UrdfJoint> urdfJointsToExport = new List<UrdfJoint>();
        /// <summary>
        /// Holds the original child names in the same order as urdfJointsToExport, so
        /// RestoreOldUnityNames can undo the export renaming by index.
        /// </summary>
        private List<String> urdfJointsToExportOldUnityNames = new List<string>();

        // Separator for clone unicity in unity names
        private char[] urdfUnicitySep = new char[] { '£' };

        // Joint data for import
        private static Dictionary<String, Transform> urdfLinksToImport = new Dictionary<string, Transform>();
        /// <summary>
        /// Both dictionaries are static, so every UrdfImporter instance shares them. The lookup
        /// helpers read them while parsing is still filling them.
        /// </summary>
        private static Dictionary<String, UrdfJoint> urdfJointsToImport = new Dictionary<string, UrdfJoint>();

        // Separator for fields
        private static char[] sep = new char[] { '\t', ' ' };

        // Kinematics Manager
        private KinematicsManager kinematicsManager;

        // Urdf File
        [HideInInspector]
        public string urdfFile = "";

        // Root for urdf import
        public GameObject urdfTarget;

        /// <summary>
        /// Holds one joint: positions, rotation and axis already in Unity axes, limits in file
        /// units (radians for revolute), and parent, child and mimicJoint as scene Transforms. Any
        /// of the three Transforms is null when its name did not resolve.
        /// </summary>
        public struct UrdfJoint {
            public Transform parent;
            public Transform child;
            public int type;
            public Vector3 originPos;
            public Vector3 originRot;
            public Vector3 axis;
            public float lower;
            public float upper;
            public float friction;
            public float damping;
            public Transform mimicJoint;
            public float mimicMultiplier;
            public float mimicOffset;
            public float speed;
        }

        private void Awake()
        {
            // ImportUrdfFile repeats this lookup in edit mode, where Awake may not have run.
            kinematicsManager = FindObjectOfType<KinematicsManager>();
        }

        public void ImportUrdfFile()
        {
            // If the path is empty or missing, parsing returns before clearing, so the next two
            // steps reapply the previous import's contents.
            ParseUrdfFile();
            if (!Application.isPlaying)
            {
                kinematicsManager = FindObjectOfType<KinematicsManager>();
            }

            // Physicalization done first 
            PhysicalizeUrdfJoints();

            // Then we configure all existing joints
            ConfigureUrdfJoints();
        }

        public void ExportUrdfFile()
        {
            // Names are made unique before writing so each child link and every parent reference
            // to it carry the same suffixed name. They are restored only after the file is closed.
            ComputeUrdfJoints();
            ComputeUniqueUrdfChildNames();
            ExportUrdfJoints();
            RestoreOldUnityNames();
        }

        private Transform GetUnityNode(Transform unityRoot, String unityName, Vector3 unityPosition)
        {
            // Does a depth-first pre-order search for the first node whose name matches exactly
            // and whose world position is within 0.001 on every axis. The position check tells
            // apart scene objects that share a name; returns null when nothing matches.
            if (unityRoot.name.Equals(unityName) && CustomVector3Compare(unityRoot.position, unityPosition))
            {
                return unityRoot;
            }

            for (int n = 0; n < unityRoot.childCount; n++)
            {
                Transform t = GetUnityNode(unityRoot.GetChild(n), unityName, unityPosition);
                if (t)
                {
                    return t;
                }
            }

            return null;
        }

        private bool CustomVector3Compare(Vector3 a, Vector3 b)
        {
            // This is a per-axis tolerance, not a distance: (0, 0, 0) and (0.0009, 0.0009, 0.0009)
            // compare equal.
            float eps = 0.001f;
            return (Mathf.Abs(a.x - b.x) < eps) && (Mathf.Abs(a.y - b.y) < eps) && (Mathf.Abs(a.z - b.z) < eps);
        }

        private void ParseUrdfFile()
        {
            if (urdfFile.Length == 0 || !File.Exists(urdfFile))
            {
                return;
            }

            // Initializations
            urdfLinksToImport.Clear();
            urdfJointsToImport.Clear();

            // Load the XmlDocument that contains the URDF file
            XmlDocument xmlDoc = new XmlDocument();
            // Keeps the loader from fetching external DTDs or entities named in the file.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(urdfFile);

            // Iteration level 1
            XmlNodeList xmlLayoutNodes = xmlDoc.GetElementsByTagName("layout");
            // GetElementsByTagName searches all descendants, not just direct children, for layout,
            // then item, then link and joint elements.
            for (int n = 0; n < xmlLayoutNodes.Count; n++)
            {
                // Iteration level 2
                XmlNodeList xmlItemNodes = (xmlLayoutNodes[n] as XmlElement).GetElementsByTagName("item");
                for (int m = 0; m < xmlItemNodes.Count; m++)
                {
                    // Get item name
                    String urdfItemName = ParseString(xmlItemNodes[m], "name_instance");

                    // Get links of this item
                    XmlNodeList xmlLinksNodes = (xmlItemNodes[m] as XmlElement).GetElementsByTagName("link");
                    // All links of an item are registered before its joints are read, because
                    // ParseLinkObject resolves joint parent and child through urdfLinksToImport.
                    for (int q = 0; q < xmlLinksNodes.Count; q++)
                    {
                        XmlNode xmlLinkNode = xmlLinksNodes[q];

                        // Get urdf sub-branch info
                        String urdfLinkName = ParseString(xmlLinkNode, "name_instance");
                        // Drops the '£' suffixes added on export to recover the scene name:
                        // "Arm££" splits into "Arm", "", "" and element 0 is kept.
                        String urdfLinkUnityOriginalName = urdfLinkName.Split(urdfUnicitySep)[0];
                        Vector3 urdfLinkLocalPosition = UrdfToUnityLocalPosition(ParseVector(xmlLinkNode, "xyz"));

                        // Convert local to global position
                        Vector3 urdfLinkGlobalPosition = Displacement.FromTransformWorld(urdfTarget.transform) * urdfLinkLocalPosition;
                        // The link xyz is relative to urdfTarget, so it is mapped through the
                        // target's world displacement before matching. A link with no scene match
                        // is still stored, with a null Transform. Add throws ArgumentException if
                        // two links of one item share a name_instance.
                        urdfLinksToImport.Add(urdfItemName + "/" + urdfLinkName, GetUnityNode(urdfTarget.transform, urdfLinkUnityOriginalName, urdfLinkGlobalPosition));
                    }

                    // Get joints of this item
                    XmlNodeList xmlJointsNodes = (xmlItemNodes[m] as XmlElement).GetElementsByTagName("joint");
                    for (int l = 0; l < xmlJointsNodes.Count; l++)
                    {
                        // Get xml joint node
                        XmlNode xmlJointNode = xmlJointsNodes[l];

                        // Get joint name
                        String urdfJointName = ParseString(xmlJointNode, "name");
                        int urdfJointType = ParseInt(xmlJointNode, "type");

                        // We disregard some types for prisms, hinges and fixed joints
                        switch (urdfJointType)
                        {
                            // Planar
                            case 0:
                                // Here continue applies to the joint loop, so planar and floating
                                // joints never enter urdfJointsToImport.
                                continue;
                            // Floating
                            case 4:
                                continue;
                        }

                        // Create the joint
                        UrdfJoint s; s.speed = 0;
                        s.type = urdfJointType;
                        // The parent, child, origin, axis, limit, dynamics, mimic and speed
                        // elements and their attributes must all be present. A missing element or
                        // attribute yields null and then a NullReferenceException, while empty
                        // attribute values give null, zero or Vector3.zero.
                        s.parent = ParseLinkObject(xmlJointNode["parent"], urdfItemName, "link");
                        s.child = ParseLinkObject(xmlJointNode["child"], urdfItemName, "link");
                        s.originPos = UrdfToUnityLocalPosition(ParseVector(xmlJointNode["origin"], "xyz"));
                        s.originRot = UrdfToUnityLocalPosition(ParseVector(xmlJointNode["origin"], "rpy"));
                        s.axis = UrdfToUnityLocalPosition(ParseVector(xmlJointNode["axis"], "xyz"));
                        s.lower = ParseFloat(xmlJointNode["limit"], "lower");
                        s.upper = ParseFloat(xmlJointNode["limit"], "upper");
                        s.friction = ParseFloat(xmlJointNode["dynamics"], "friction");
                        s.damping = ParseFloat(xmlJointNode["dynamics"], "damping");
                        // Maps the mimic joint name to that joint's child Transform, searching
                        // only this item's joints added so far. A mimic naming a joint that
                        // appears later in the file therefore resolves to null.
                        s.mimicJoint = ParseJointChildObject(xmlJointNode["mimic"], urdfItemName, "joint");
                        s.mimicMultiplier = ParseFloat(xmlJointNode["mimic"], "multiplier");
                        s.mimicOffset = ParseFloat(xmlJointNode["mimic"], "offset");
                        s.speed = ParseFloat(xmlJointNode["speed"], "value");
                        // A repeated joint name within one item makes Add throw.
                        urdfJointsToImport.Add(urdfItemName + "/" + urdfJointName, s);
                    }
                }
            }
        }

        // Urdf parsing support
        private static string ParseString(XmlNode node, String tag)
        {
            // Throws NullReferenceException when the attribute is absent, because the collection
            // indexer returns null.
            return node.Attributes[tag].Value;
        }

        private static int ParseInt(XmlNode node, string tag)
        {
            string s = node.Attributes[tag].Value;
            // An empty string means 0; any other text must be an invariant-format integer, or
            // int.Parse throws FormatException.
            return s.Length == 0 ? 0 : int.Parse(s, CultureInfo.InvariantCulture.NumberFormat);
        }

        private static float ParseFloat(XmlNode node, string tag)
        {
            string s = node.Attributes[tag].Value;
            // Uses invariant culture, so "0.5" parses with a dot whatever the system locale.
            return s.Length == 0 ? 0.0f : float.Parse(s, CultureInfo.InvariantCulture.NumberFormat);
        }

        private static Vector3 ParseVector(XmlNode node, string tag)
        {
            // Extract xyz
            String s = node.Attributes[tag].Value;
            if (s.Length == 0)
            {
                return Vector3.zero;
            }

            // Get coordinates
            string[] v = s.Split(sep);
            Vector3 u;
            // Expects exactly one tab or space between numbers, as in "0 0 0.13". A double space
            // gives an empty token that float.Parse rejects, fewer than three tokens throws
            // IndexOutOfRangeException, and extra tokens are ignored.
            u.x = float.Parse(v[0], CultureInfo.InvariantCulture.NumberFormat);
            u.y = float.Parse(v[1], CultureInfo.InvariantCulture.NumberFormat);
            u.z = float.Parse(v[2], CultureInfo.InvariantCulture.NumberFormat);
            return u;
        }

        private static Transform ParseLinkObject(XmlNode node, String itemName, string tag)
        {
            // An empty reference, such as a joint with no parent, and an unknown name both give
            // null rather than throwing.
            string reference = node.Attributes[tag].Value;
            if (reference.Length == 0)
            {
                return null;
            }

            string lookup = itemName + "/" + reference;
            if (urdfLinksToImport.ContainsKey(lookup))
            {
                return urdfLinksToImport[lookup];
            }

            return null;
        }

        private static Transform ParseJointChildObject(XmlNode node, String itemName, string tag)
        {
            string reference = node.Attributes[tag].Value;
            if (reference.Length == 0)
            {
                return null;
            }

            string lookup = itemName + "/" + reference;
            if (urdfJointsToImport.ContainsKey(lookup))
            {
                // Returns the referenced joint's child Transform, because joints elsewhere in this
                // class are identified by their child part.
                return urdfJointsToImport[lookup].child;
            }

            return null;
        }

        // Block transformation conventions from URDF (X-Front, Y-Left, Z-Up, Right-Handed) to Unity (X-Right, Y-Up, Z-Front, Left-Handed )
        private static Vector3 UrdfToUnityGlobalPosition(Vector3 v)
        {
            // Maps (x, y, z) to (-x, z, -y). URDF (1, 2, 3) becomes Unity (-1, 3, -2), and
            // UnityToUrdfGlobalPosition maps it back to (1, 2, 3).
            return new Vector3(-v.x, v.z, -v.y);
        }

        private static Vector3 UrdfToUnityLocalPosition(Vector3 v)
        {
            // Only x changes sign: (1, 2, 3) becomes (-1, 2, 3). The mapping is its own inverse,
            // so UnityToUrdfLocalPosition uses the same formula.
            return new Vector3(-v.x, v.y, v.z);
        }

        // Create Joints from imports
        private void PhysicalizeUrdfJoints()
        {
            foreach (UrdfJoint joint in urdfJointsToImport.Values)
            {
                // No child -> next
                if (joint.child == null)
                {
                    // Joints whose child link found no scene node are skipped here and in
                    // ConfigureUrdfJoints.
                    continue;
                }

                switch (joint.type)
                {
                    // Planar or floating not available
                    case 0:
                    case 4:
                        break;
                    // Fixed
                    case 1:
                        kinematicsManager.PhysicalizeTarget(joint.child, KinematicsManager.PartType.FIXED, true);
                        break;
                    // Prismatic
                    case 2: {
                            // A joint with a resolved mimic becomes a MAPPED part driven by
                            // another joint rather than a free one. ConfigureUrdfJoints later
                            // gives it a translation mapping, or a rotation mapping for revolute
                            // joints.
                            if (joint.mimicJoint == null)
                            {
                                kinematicsManager.PhysicalizeTarget(joint.child, KinematicsManager.PartType.PRISMATIC, true);
                            }
                            else
                            {
                                kinematicsManager.PhysicalizeTarget(joint.child, KinematicsManager.PartType.MAPPED, true);
                            }
                            break;
                        }
                    // Revolute
                    case 3:
                        {
                            if (joint.mimicJoint == null)
                            {
                                kinematicsManager.PhysicalizeTarget(joint.child, KinematicsManager.PartType.HINGE, true);
                            }
                            else
                            {
                                kinematicsManager.PhysicalizeTarget(joint.child, KinematicsManager.PartType.MAPPED, true);
                            }
                        }
                        break;
                }
            }
        }

        // Joint configuration
        private void ConfigureUrdfJoints()
        {
            foreach (var joint in urdfJointsToImport.Values)
            {
                if (joint.child == null)
                {
                    continue;
                }

                // Parent
                KinematicsManager.SetTargetParent(joint.child, joint.parent);

                // Axis
                KinematicsManager.SetTargetAxis(joint.child, joint.axis);

                // The origin is in the parent's frame: it goes to world through the parent's
                // displacement, then into the child's local frame. For a parent at world (1, 0, 0)
                // and a child at (1, 0.5, 0), both unrotated, origin (0, 0.5, 0) gives center (0,
                // 0, 0).
                if (joint.parent != null)
                {
                    KinematicsManager.SetTargetAxisCenter(joint.child, 
                        Displacement.FromTransformWorld(joint.child).inverse * 
                        Displacement.FromTransformWorld(joint.parent) * 
                        joint.originPos);
                }
                else
                {
                    KinematicsManager.SetTargetAxisCenter(joint.child, 
                        Displacement.FromTransformWorld(joint.child).inverse * joint.originPos);
                }

                // Revolute limits arrive in radians and are stored in degrees, so 1.5708 becomes
                // about 90. Limits of other joint types pass through unchanged.
                if (joint.type == 3)
                {
                    KinematicsManager.SetTargetAxisMinValue(joint.child, Mathf.Rad2Deg * joint.lower);
                    KinematicsManager.SetTargetAxisMaxValue(joint.child, Mathf.Rad2Deg * joint.upper);
                }
                else
                {
                    KinematicsManager.SetTargetAxisMinValue(joint.child, joint.lower);
                    KinematicsManager.SetTargetAxisMaxValue(joint.child, joint.upper);
                }

                KinematicsManager.SetTargetAxisDampingValue(joint.child, joint.damping);
                KinematicsManager.SetTargetAxisFrictionValue(joint.child, joint.friction);

                // Mapping
                KinematicsManager.SetTargetMappingControllingJoint(joint.child, joint.mimicJoint);
                // Mapping values are set on every joint, not only mapped ones. When the mimic
                // attributes are empty they are null and zero.
                KinematicsManager.SetTargetMappingScale(joint.child, joint.mimicMultiplier);
                KinematicsManager.SetTargetMappingOffset(joint.child, joint.mimicOffset);

                // Mapping type
                if (joint.type == 3)
                {
                    // Only revolute joints map as rotation; every other kept type, fixed included,
                    // gets TRANSLATION.
                    KinematicsManager.SetTargetMappingType(joint.child, xde_types.core.mapped_joint_type.ROTATION);
                }
                else
                {
                    KinematicsManager.SetTargetMappingType(joint.child, xde_types.core.mapped_joint_type.TRANSLATION);
                }
            }
        }

        // Export routines
        private void ComputeUrdfJoints()
        {
            urdfJointsToExport.Clear();
            // The walk starts at urdfTarget itself, so the target can be exported as a part too.
            ComputeUrdfJoints(urdfTarget);
        }

        private void ComputeUrdfJoints(GameObject go) {

            // Is this joint part of a joint?
            KinematicsManager.PartType type = KinematicsManager.GetPartType(go.transform);
            // This test depends on the PartType declaration order: every value from FIXED through
            // MAPPED, including any declared between them, counts as a joint part.
            if ((type >= KinematicsManager.PartType.FIXED) && ((int)type <= (int)KinematicsManager.PartType.MAPPED))
            {
                urdfJointsToExport.Add(ComputeUrdfJoint(go.transform));
            }

            // Child recursion
            for (int n = 0; n < go.transform.childCount; n++)
            {
                // The pre-order traversal fixes the list order. That order gives the JointN
                // numbering in the file and the indexes used to restore names.
                ComputeUrdfJoints(go.transform.GetChild(n).gameObject);
            }
        }

        private UrdfJoint ComputeUrdfJoint(Transform part)
        {
            // The joint starts from default values, so originRot and speed are written as zero.
            UrdfJoint joint = new UrdfJoint();
            KinematicsManager.PartType type = KinematicsManager.GetPartType(part);

            // Determine joint info from part type
            switch (type)
            {
                // Any other part type is written as 0, which import treats as planar and drops.
                default:
                    joint.type = 0; // Unknown
                    break;
                case KinematicsManager.PartType.FIXED:
                    joint.type = 1;
                    break;
                case KinematicsManager.PartType.PRISMATIC:
                    joint.type = 2; 
                    break;
                case KinematicsManager.PartType.HINGE:
                    joint.type = 3;
                    break;
                case KinematicsManager.PartType.MAPPED:
                    xde_types.core.mapped_joint_type mappingType = KinematicsManager.GetPartMappingType(part);
                    // A MAPPED part is written as revolute when its mapping is a rotation and as
                    // prismatic otherwise. This mirrors how import turns mimic joints into mapped
                    // parts.
                    joint.type = mappingType != xde_types.core.mapped_joint_type.ROTATION ? 2 : 3;
                    break;
            }

            // Parts
            joint.child = part;
            Displacement childDisplacement = Displacement.FromTransformWorld(part);
            joint.parent = KinematicsManager.GetPartParent(part);
            // Without a parent the identity is used, so the origin is written in world
            // coordinates, matching the parentless branch of the import.
            Displacement parentDisplacement = Displacement.identity;
            if (joint.parent != null)
            {
                parentDisplacement = Displacement.FromTransformWorld(joint.parent);
            }

            Transform axisReferential = KinematicsManager.GetPartAxisReferential(part);
            Displacement axisReferentialDisplacement = Displacement.identity;
            // The part's axis and axis center are stored relative to this referential; without one
            // they are taken as world values.
            if(axisReferential != null)
            {
                axisReferentialDisplacement = Displacement.FromTransformWorld(axisReferential);
            }

            // Data
            joint.axis = childDisplacement.inverse.rotation * axisReferentialDisplacement.rotation * KinematicsManager.GetPartAxis(part);
            // The axis goes from referential rotation to world, then into the child's frame, with
            // rotation only so no translation enters a direction. The origin goes from the
            // referential to world, then into the parent's frame.
            joint.originPos = parentDisplacement.inverse * axisReferentialDisplacement * KinematicsManager.GetPartAxisCenter(part);
            joint.damping = KinematicsManager.GetPartAxisDampingValue(part);
            joint.friction = KinematicsManager.GetPartAxisFrictionValue(part);
            // Mirrors the import: limits of parts written as revolute go from degrees to radians,
            // while other parts keep their values as stored.
            if (joint.type == 3)
            {
                joint.lower = Mathf.Deg2Rad * KinematicsManager.GetPartAxisMinValue(part);
                joint.upper = Mathf.Deg2Rad * KinematicsManager.GetPartAxisMaxValue(part);
            }
            else
            {
                joint.lower = KinematicsManager.GetPartAxisMinValue(part);
                joint.upper = KinematicsManager.GetPartAxisMaxValue(part);
            }
            // The controlling part stays a Transform here; ExportUrdfJoints turns it into a JointN
            // name by finding it among the exported children.
            joint.mimicJoint = KinematicsManager.GetPartMappingControllingJoint(part);
            joint.mimicMultiplier = KinematicsManager.GetPartMappingScale(part);
            joint.mimicOffset = KinematicsManager.GetPartMappingOffset(part);

            // Return it
            return joint;
        }

        /// <summary>
        /// Renames each exported child in the scene so no two share a name, appending '£' until the
        /// name is unused among names assigned so far. Three children named "Arm" become "Arm",
        /// "Arm£" and "Arm££", and import strips the suffixes again.
        /// </summary>
        private void ComputeUniqueUrdfChildNames()
        {
            // Name backup for later restore
            urdfJointsToExportOldUnityNames.Clear();

            // Temp
            List<String> joints = new List<string>();

            // Name Transformation
            for(int i=0; i<urdfJointsToExport.Count; i++)
            {
                // Current joint name
                string childName = urdfJointsToExport[i].child.name;

                // Add it to Transformed Name
                urdfJointsToExportOldUnityNames.Add(childName);

                // Current transformant
                while (joints.Contains(childName))
                {
                    // Apply the transformant
                    childName += urdfUnicitySep[0];
                } 

                // Add modification to transformed name list
                joints.Add(childName);

                // Apply transform
                urdfJointsToExport[i].child.name = childName;
            }
        }

        private void RestoreOldUnityNames()
        {
            // Depends on the list and the saved names keeping the same order and count since
            // ComputeUniqueUrdfChildNames ran.
            for (int i = 0; i < urdfJointsToExport.Count; i++)
            {
                urdfJointsToExport[i].child.name = urdfJointsToExportOldUnityNames[i];
            }
        }

        private void ExportUrdfJoints()
        {
            // With no path nothing is written, but ExportUrdfFile still renames and then restores
            // the children.
            if (urdfFile.Length == 0)
            {
                return;
            }

            // Open the file to write in
            using (StreamWriter outFile = new StreamWriter(urdfFile))
            {
                // <?xml version = '1.0' ?>
                outFile.WriteLine("<?xml version = '1.0' ?>");

                // <layout name ="sim_esclave">
                outFile.WriteLine("<layout name=\"" + Path.GetFileNameWithoutExtension(urdfFile) + "\">");

                // Item
                outFile.WriteLine("  <item name_reference=\"" + urdfTarget.name + "\" name_instance=\"" + urdfTarget.name + "\" xyz=\"" + VectorToString(UnityToUrdfGlobalPosition(urdfTarget.transform.position)) + "\" rpy=\"" + VectorToString(UnityToUrdfGlobalPosition(urdfTarget.transform.position)) + "\">");

                // Abscissa links
                for (int n = 0; n < urdfJointsToExport.Count; n++)
                {
                    // Child 
                    Displacement childDisp = Displacement.FromTransformWorld(urdfJointsToExport[n].child);
                    // Link positions are written relative to urdfTarget; import maps them back
                    // through the target's world displacement.
                    Displacement childDispLocal = Displacement.FromTransformWorld(urdfTarget.transform).inverse * childDisp;

                    // <link name="Base" xyz="0 0 0.13" rpy="0 0 0">
                    outFile.WriteLine("    <link name_reference=\"" + urdfJointsToExport[n].child.name + "\" name_instance=\"" + urdfJointsToExport[n].child.name + "\" xyz=\"" + VectorToString(UnityToUrdfLocalPosition(childDispLocal.position)) + "\" rpy=\"" + VectorToString(UnityToUrdfLocalPosition(childDispLocal.position)) + "\"/>");
                }

                // Abscissa joints
                for (int i = 0; i < urdfJointsToExport.Count; i++)
                {
                    // <joint name="Base" type="1" form="0"> for fixed joint
                    outFile.WriteLine("    <joint name=\"Joint" + (i + 1).ToString() + "\" type=\"" + urdfJointsToExport[i].type + "\" form=\"0\">");
                    // Joints are named Joint1, Joint2 and so on by list position. A parentless
                    // joint writes an empty link, which import reads back as null.
                    outFile.WriteLine("      <parent link=\"" + ((urdfJointsToExport[i].parent == null) ? "" : urdfJointsToExport[i].parent.name) + "\"/>");
                    outFile.WriteLine("      <child link=\"" + urdfJointsToExport[i].child.name + "\"/>");
                    outFile.WriteLine("      <origin type=\"0\" xyz=\"" + VectorToString(UnityToUrdfLocalPosition(urdfJointsToExport[i].originPos)) + "\" rpy=\"" + VectorToString(UnityToUrdfLocalPosition(urdfJointsToExport[i].originRot)) + "\"/>");
                    outFile.WriteLine("      <axis xyz=\"" + VectorToString(UnityToUrdfLocalPosition(urdfJointsToExport[i].axis)) + "\"/>");
                    outFile.WriteLine("      <limit lower=\"" + FloatToString(urdfJointsToExport[i].lower) + "\" upper=\"" + FloatToString(urdfJointsToExport[i].upper) + "\"/>");
                    outFile.WriteLine("      <dynamics friction=\"" + FloatToString(urdfJointsToExport[i].friction) + "\" damping=\"" + FloatToString(urdfJointsToExport[i].damping) + "\"/>");
                    if (urdfJointsToExport[i].mimicJoint == null)
                    {
                        outFile.WriteLine("      <mimic joint=\"\" multiplier=\"\" offset=\"\"/>");
                    }
                    else
                    {
                        // Finds the exported joint whose child is the controlling part and writes
                        // its JointN name. If that part was not exported the index is -1 and the
                        // name is left empty, which import resolves to no mimic joint.
                        int mimicIndex = urdfJointsToExport.FindIndex(j => j.child == urdfJointsToExport[i].mimicJoint);
                        outFile.WriteLine("      <mimic joint=\"" + (mimicIndex < 0 ? "" : "Joint" + (mimicIndex + 1).ToString()) + "\" multiplier=\"" + FloatToString(urdfJointsToExport[i].mimicMultiplier) + "\" offset=\"" + FloatToString(urdfJointsToExport[i].mimicOffset) + "\"/>");
                    }
                    outFile.WriteLine("      <speed value=\"" + FloatToString(urdfJointsToExport[i].speed) + "\"/>");
                    outFile.WriteLine("    </joint>");
                }

                // </item>
                outFile.WriteLine("  </item>");

                // </layout>
                outFile.WriteLine("</layout>");
            }
        }

        private string FloatToString(float f)
        {
            // Uses invariant culture so the decimal separator is always a dot, matching the
            // invariant parsing on import.
            return f.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        private string VectorToString(Vector3 v)
        {
            return v.x.ToString(CultureInfo.InvariantCulture.NumberFormat) + " " + v.y.ToString(CultureInfo.InvariantCulture.NumberFormat) + " " + v.z.ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        private static Vector3 UnityToUrdfGlobalPosition(Vector3 v)
        {
            // Reverses UrdfToUnityGlobalPosition: Unity (-1, 3, -2) becomes (1, 2, 3).
            return new Vector3(-v.x, -v.z, v.y);
        }

        private static Vector3 UnityToUrdfLocalPosition(Vector3 v)
        {
            return new Vector3(-v.x, v.y, v.z);
        }
    }
}
