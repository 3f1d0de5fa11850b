/*
 * Converts in both directions between a robot hierarchy in the Unity scene and an XML layout file
 * of link and joint elements in URDF style. Import parses the file into two static dictionaries
 * keyed "item/name". It finds each link's transform by name and world position, then has
 * KinematicsManager physicalize and configure each joint's child part. Export walks the hierarchy
 * under urdfTarget and builds one UrdfJoint per jointed part. It temporarily gives duplicate child
 * names '£' suffixes, writes the file, then restores the names. The import reads back what the
 * export writes, splitting names at '£' and locating links by position.
 */
using Unity;
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Linq;

using cysario.unity;
using cysario.unity.math;

namespace RalmeTor.Studio
{
   public class UrdfImporter : MonoBehaviour
   {
      /// <summary>
      /// Separators between the three numbers of an xyz or rpy attribute: a single tab or a single
      /// space.
      /// </summary>
      static char[] sep = new char[] {'\t', ' '};
      /// <summary>
      /// Static, so shared by every instance. ParseUrdfFile fills it and ParseLinkObject reads it.
      /// Keys are item instance + "/" + link instance name. A value is null when no scene node
      /// matched.
      /// </summary>
      static Dictionary<string, Transform> urdfLinksToImport = new Dictionary<string, Transform>();
      /// <summary>
      /// Joints keyed by item + "/" + joint name; NONE and FREE joints never enter it.
      /// PhysicalizeUrdfJoints and ConfigureUrdfJoints iterate its values.
      /// </summary>
      static Dictionary<string, UrdfJoint> urdfJointsToImport = new Dictionary<string, UrdfJoint>();

      // param
      private KinematicsManager kinematicsManager;
      
      // main obj
      public GameObject urdfTarget;
      [HideInInspector] public string urdfFile = "";
      
      /// <summary>
      /// Filled in depth-first order by ComputeUrdfJoints; the joint at index i is written as
      /// "Joint(i+1)".
      /// </summary>
      List<UrdfJoint> urdfJointsToExport = new List<UrdfJoint>();
      /// <summary>
      /// Original child names, matched by index to urdfJointsToExport, so RestoreOldUnityNames can
      /// undo the renaming. Neither list may change between renaming and restoring.
      /// </summary>
      List<string> urdfJointsToExportOldUnityNames = new List<string>();
      /// <summary>
      /// Appended to duplicate names on export and cut at its first occurrence on import, so
      /// "Arm££" is searched for as "Arm".
      /// </summary>
      char[] urdfUnicitySep = new char[] {'£'};
      
      /// <summary>
      /// One joint, used in both directions. child is the moving part and stands for the joint;
      /// mimicJoint holds the child transform of the controlling joint, not a joint name. Vectors
      /// are kept in Unity axes and converted only when reading or writing the file.
      /// </summary>
      public struct UrdfJoint
      {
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
      
      void Awake()
      {
         kinematicsManager = FindObjectOfType<KinematicsManager>();
      }
      
      public void ImportUrdfFile()
      {
         // Parsing refills the static dictionaries. If urdfFile is empty or missing, it returns
         // early and the dictionaries keep their previous contents, which the following steps then
         // use.
         ParseUrdfFile(); //reset all
         
         // Outside play mode the manager is looked up here again instead of relying on the value
         // cached in Awake.
         if (!Application.isPlaying)
         {
            kinematicsManager = FindObjectOfType<KinematicsManager>();
         }
         
         // Parts are physicalized before ConfigureUrdfJoints sets axis, limits and mapping on
         // them.
         PhysicalizeUrdfJoints(); //joints are instantiated
         ConfigureUrdfJoints();
      }
      
      public void ExportUrdfFile()
      {
         // Joints are collected first, then names are made unique before writing, because the
         // parent and child attributes use the live object names. RestoreOldUnityNames runs last.
         ComputeUrdfJoints();
         ComputeUniqueUrdfChildNames();
         ExportUrdfJoints();
         RestoreOldUnityNames();
      }
      
      // looks for given object in unity scene hierarchy
      private Transform GetUnityNode(Transform unityRoot, string unityName, Vector3 unityPosition)
      {
         // Matches both name and world position, within 0.001 per axis, so several nodes named
         // "Arm" are told apart by where they stand. The search is depth-first from unityRoot, the
         // first match wins, and the result is null when nothing matches.
         if (unityRoot.name.Equals(unityName) && CustomVector3Compare(unityRoot.position, unityPosition))
         {
            return unityRoot;
         }
            
         else
         {
            for (int i = 0; i < unityRoot.childCount; i++)
            {
               Transform tmp = GetUnityNode(unityRoot.GetChild(i), unityName, unityPosition);
               if (tmp)
               {
                  return tmp;
               }
            }
            
            return null;
         }
      }
      
      // compares vector3 but the difference between coordinates is smaller than a custom epsilon
      private bool CustomVector3Compare(Vector3 a, Vector3 b)
      {
         // Per-axis tolerance: (1, 2, 3) and (1.0005, 2, 3) compare equal, but (1.002, 2, 3) does
         // not.
         float epsilon = 0.001f;
         return (Mathf.Abs(a.x - b.x) < epsilon) && (Mathf.Abs(a.y - b.y) < epsilon) && (Mathf.Abs(a.z - b.z) < epsilon);
      }

      /////////////////////
      // URDF TO UNITY ////
      /////////////////////
      
      // parses a urdf file into a readable format
      private void ParseUrdfFile()
      {
         // An empty or missing path returns before the dictionaries are cleared.
         if (urdfFile.Length == 0 || !File.Exists(urdfFile))
         {
            return;
         }

         urdfLinksToImport.Clear();
		   urdfJointsToImport.Clear();
         XmlDocument doc = new XmlDocument();
         // Expects layout > item > link/joint elements. Each attribute and child element read
         // below must exist, otherwise the lookup yields null and the access throws. Empty
         // attribute values give defaults instead.
         doc.Load(urdfFile);

         // parse layout (act2) instances
         XmlNodeList layoutLists = doc.GetElementsByTagName("layout");
         for (int i = 0; i < layoutLists.Count; i++)
         {
            XmlNodeList instanceLists = (layoutLists[i] as XmlElement).GetElementsByTagName("item");
            for (int j = 0; j < instanceLists.Count; j++)
            {
               // instance name(s)
               string instanceName = ParseString(instanceLists[j], "name_instance");

               // parse link instance(s)
               XmlNodeList linkLists = (instanceLists[j] as XmlElement).GetElementsByTagName("link");
               for (int k = 0; k < linkLists.Count; k++)
               {
                  // unique name
                  XmlNode linkNode = linkLists[k];
                  string name = ParseString(linkNode, "name_instance");
                  // The instance name may carry '£' suffixes. The part before the first one is the
                  // Unity name, while the full name stays in the key so joints can tell duplicates
                  // apart. A repeated key makes Dictionary.Add throw.
                  string unityName = name.Split(urdfUnicitySep)[0];

                  // displacement
                  Vector3 displacement_unity = UrdfToUnityLocalPosition(ParseVector(linkNode, "xyz"));
                  // xyz is relative to urdfTarget. Converting axes and applying urdfTarget's world
                  // displacement gives the world position GetUnityNode compares against.
                  Vector3 position_world_unity = Displacement.FromTransformWorld(urdfTarget.transform) * displacement_unity;

                  // add link
				      urdfLinksToImport.Add(instanceName + "/" + name, GetUnityNode(urdfTarget.transform, unityName, position_world_unity));
               }

               // parse joint(s)
               XmlNodeList jointLists = (instanceLists[j] as XmlElement).GetElementsByTagName("joint");
               for (int k = 0; k < jointLists.Count; k++)
               {
                  // unique name
                  XmlNode jointNode = jointLists[k];
                  string name = ParseString(jointNode, "name");

                  // type
                  int type = ParseInt(jointNode, "type");
                  // Types are the integer values of KinematicsManager.PartType. Because NONE and
                  // FREE joints are dropped, a mimic naming one of them resolves to null.
                  if (type == (int) KinematicsManager.PartType.NONE || type == (int) KinematicsManager.PartType.FREE)   // valid urdf types
                  {
                     continue;
                  }

                  // create struct
                  UrdfJoint urdfJoint = new UrdfJoint();
                  urdfJoint.type = type;
                  // Both lookups need the item's links already in the dictionary; they are, since
                  // all links of an item are read before its joints.
                  urdfJoint.parent = ParseLinkObject(jointNode["parent"], instanceName, "link");
                  urdfJoint.child = ParseLinkObject(jointNode["child"], instanceName, "link");
                  urdfJoint.originPos = UrdfToUnityLocalPosition(ParseVector(jointNode["origin"], "xyz"));
                  urdfJoint.originRot = UrdfToUnityLocalPosition(ParseVector(jointNode["origin"], "rpy"));
                  urdfJoint.axis = UrdfToUnityLocalPosition(ParseVector(jointNode["axis"], "xyz"));
                  urdfJoint.lower = ParseFloat(jointNode["limit"], "lower");
                  urdfJoint.upper = ParseFloat(jointNode["limit"], "upper");
                  urdfJoint.friction = ParseFloat(jointNode["dynamics"], "friction");
                  urdfJoint.damping = ParseFloat(jointNode["dynamics"], "damping");
                  // Resolves only a joint parsed earlier in this item, giving its child transform.
                  // A later or unknown joint name gives null.
                  urdfJoint.mimicJoint = ParseJointChildObject(jointNode["mimic"], instanceName, "joint");
                  urdfJoint.mimicMultiplier = ParseFloat(jointNode["mimic"], "multiplier");
                  urdfJoint.mimicOffset = ParseFloat(jointNode["mimic"], "offset");
                  urdfJoint.speed = ParseFloat(jointNode["speed"], "value");

                  // add joint
                  urdfJointsToImport.Add(instanceName + "/" + name, urdfJoint);
               }
            }
         }
      }

      // parse string
      private static string ParseString(XmlNode node, string tag)
      {
         // The attribute must exist; its value is returned as is, possibly empty.
         return node.Attributes[tag].Value;
      }

      // parse int
      private static int ParseInt(XmlNode node, string tag)
      {
         string string_field = node.Attributes[tag].Value;
         // An empty value reads as 0, as does an empty float below.
         if (string_field.Length == 0)
         {
            return 0;
         }

         return int.Parse(string_field, CultureInfo.InvariantCulture.NumberFormat);
      }

      // parse float
      private static float ParseFloat(XmlNode node, string tag)
      {
         string string_field = node.Attributes[tag].Value;
         if (string_field.Length == 0)
         {
            return 0f;
         }

         return float.Parse(string_field, CultureInfo.InvariantCulture.NumberFormat);
      }

      // parse vector3
      private static Vector3 ParseVector(XmlNode node, string tag)
      {
         // Empty gives Vector3.zero. Otherwise the first three tokens are parsed with invariant
         // culture, so "0.1 0 -2" becomes (0.1, 0, -2). Fewer than three tokens throws, extra
         // tokens are ignored, and a doubled separator yields an empty token that fails to parse.
         string string_vector = node.Attributes[tag].Value;
         if (string_vector.Length == 0)
         {
            return Vector3.zero;
         }

         string[] array = string_vector.Split(sep);
         Vector3 vector = new Vector3();
         vector.x = float.Parse(array[0], CultureInfo.InvariantCulture.NumberFormat);
         vector.y = float.Parse(array[1], CultureInfo.InvariantCulture.NumberFormat);
         vector.z = float.Parse(array[2], CultureInfo.InvariantCulture.NumberFormat);
         return vector;
      }

      // parse a unity game object link
      private static Transform ParseLinkObject(XmlNode node, string itemName, string tag)
      {
         // The name is scoped by item: item "Robot" and link "Arm£" look up "Robot/Arm£". Unknown
         // names, and links with no scene node, yield null.
         string string_field = node.Attributes[tag].Value;
         if (string_field.Length == 0)
         {
            return null;
         }

         string object_name = itemName + "/" + string_field;
         if (urdfLinksToImport.ContainsKey(object_name))
         {
            return urdfLinksToImport[object_name];
         }

         return null;
      }

      // parse a unity game object child of a joint
      private static Transform ParseJointChildObject(XmlNode node, string itemName, string tag)
      {
         // Same scoping as ParseLinkObject, but looked up among joints.
         string string_field = node.Attributes[tag].Value;
         if (string_field.Length == 0)
         {
            return null;
         }

         string object_name = itemName + "/" + string_field;
         if (urdfJointsToImport.ContainsKey(object_name))
         {
            return urdfJointsToImport[object_name].child;
         }

         return null;
      }

      // urdf to unity
      private static Vector3 UrdfToUnityGlobalPosition(Vector3 v)
      {
         // Moves the vertical axis: URDF (1, 2, 3) becomes Unity (-1, 3, -2).
         // UnityToUrdfGlobalPosition reverses it.
         return new Vector3(-v.x, v.z, -v.y);
      }

      // urdf to unity
      private static Vector3 UrdfToUnityLocalPosition(Vector3 v)
      {
         // Flips x only, so (1, 2, 3) becomes (-1, 2, 3). Applying it twice returns the input, so
         // UnityToUrdfLocalPosition uses the same formula.
         return new Vector3(-v.x, v.y, v.z);
      }
      
      private void PhysicalizeUrdfJoints()
      {
         foreach (UrdfJoint joint in urdfJointsToImport.Values)
         {
            // type decision
            if (joint.child == null)
            {
               // Joints whose child link had no scene node are skipped here and in
               // ConfigureUrdfJoints.
               continue;
            }

            switch ((KinematicsManager.PartType) joint.type)
            {
               case KinematicsManager.PartType.NONE:  
               case KinematicsManager.PartType.FREE:
                  continue;

               case KinematicsManager.PartType.FIXED: 
                  kinematicsManager.PhysicalizeTarget(joint.child, KinematicsManager.PartType.FIXED, true); 
                  break;

               case KinematicsManager.PartType.PRISMATIC: 
                  // With a mimic, the part becomes MAPPED, driven by another joint, instead of a
                  // prismatic or hinge of its own.
                  if (joint.mimicJoint == null)
                  {
                     kinematicsManager.PhysicalizeTarget(joint.child, KinematicsManager.PartType.PRISMATIC, true);
                  }
                     
                  else
                  {
                     kinematicsManager.PhysicalizeTarget(joint.child, KinematicsManager.PartType.MAPPED, true);
                  }
                  break;

               case KinematicsManager.PartType.HINGE: 
                  if (joint.mimicJoint == null)
                  {
                     kinematicsManager.PhysicalizeTarget(joint.child, KinematicsManager.PartType.HINGE, true);
                  }
                     
                  else
                  {
                     kinematicsManager.PhysicalizeTarget(joint.child, KinematicsManager.PartType.MAPPED, true);
                  }
                  break; 

               // unknown types
               default:
                  continue;
            }
         }
      }
      
      private void ConfigureUrdfJoints()
      {
         foreach (UrdfJoint joint in urdfJointsToImport.Values)
         {
            if (joint.child == null)
            {
               continue;
            }

            KinematicsManager.SetTargetParent(joint.child, joint.parent);
            KinematicsManager.SetTargetAxis(joint.child, joint.axis);
            if (joint.parent != null)
            {
               // originPos is in the parent frame. The parent's world displacement takes it to
               // world, and the inverse of the child's takes it into the child frame where the
               // axis center is stored.
               KinematicsManager.SetTargetAxisCenter(joint.child, Displacement.FromTransformWorld(joint.child).inverse * Displacement.FromTransformWorld(joint.parent) * joint.originPos);
            }
               
            else 
            {
               // Without a parent, originPos is treated as a world position.
               KinematicsManager.SetTargetAxisCenter(joint.child, Displacement.FromTransformWorld(joint.child).inverse * joint.originPos);
            }
            
            if (joint.type == (int) KinematicsManager.PartType.HINGE)
            {
               // Hinge limits are read in radians and stored in degrees, so -1.5708 becomes about
               // -90. Other types pass through unchanged.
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
            // Mapping values are set for every joint. Without a mimic that means a null controller
            // and zero scale and offset.
            KinematicsManager.SetTargetMappingControllingJoint(joint.child, joint.mimicJoint);
            KinematicsManager.SetTargetMappingScale(joint.child, joint.mimicMultiplier);
            KinematicsManager.SetTargetMappingOffset(joint.child, joint.mimicOffset);
            if (joint.type == (int) KinematicsManager.PartType.HINGE)
            {
               // ComputeUrdfJoint reverses this pairing on export: hinges use the gear
               // fast-to-slow mapping, other types use linear.
               KinematicsManager.SetTargetMappingType(joint.child, xde_types.core.mapped_joint_type.MAPPED_JOINT_TYPE_GEAR_FAST_TO_SLOW);
            }
               
            else
            {
               KinematicsManager.SetTargetMappingType(joint.child, xde_types.core.mapped_joint_type.MAPPED_JOINT_TYPE_LINEAR);
            }
         }
      }

      //
      // UNITY TO URDF
      //
      private void ComputeUrdfJoints()
      {
         urdfJointsToExport.Clear();  
         // Starts at urdfTarget itself, so the root can be exported as a joint too.
         ComputeUrdfJoints(urdfTarget);
      }
   
      // will recursively compute joints
      private void ComputeUrdfJoints(GameObject go)
      {
         // Pre-order: a part is listed before its descendants, and this order fixes the exported
         // joint numbers.
         KinematicsManager.PartType type = KinematicsManager.GetPartType(go.transform);
            
         // add of joint
         if (type != KinematicsManager.PartType.NONE  &&
             type != KinematicsManager.PartType.FREE  &&
             type != KinematicsManager.PartType.AXIS  &&
             type != KinematicsManager.PartType.SLIDER) // sliders are not valid urdf type
         {
            // Every other type, MAPPED included, is exported.
            urdfJointsToExport.Add(ComputeUrdfJoint(go.transform));
         }
            
         // recursive on all transform subnode
         for (int i = 0; i < go.transform.childCount; i++)
         {
            ComputeUrdfJoints(go.transform.GetChild(i).gameObject);
         }
      }
      
      // computes urdf joint given a unity physical node
      private UrdfJoint ComputeUrdfJoint(Transform part)
      {
         UrdfJoint urdfJoint = new UrdfJoint();
         KinematicsManager.PartType type = KinematicsManager.GetPartType(part);
         
         // type
         switch (type)
         {
            // Any type not listed is written as NONE.
            default:  urdfJoint.type = (int) KinematicsManager.PartType.NONE; break;
            case KinematicsManager.PartType.FIXED: urdfJoint.type = (int) KinematicsManager.PartType.FIXED; break;
            case KinematicsManager.PartType.PRISMATIC: urdfJoint.type = (int) KinematicsManager.PartType.PRISMATIC; break;
            case KinematicsManager.PartType.HINGE: urdfJoint.type = (int) KinematicsManager.PartType.HINGE; break;
            case KinematicsManager.PartType.MAPPED: 
            {
               // A mapped part is written as HINGE if its mapping is gear fast-to-slow, otherwise
               // as PRISMATIC. This reverses the choice made in ConfigureUrdfJoints.
               xde_types.core.mapped_joint_type mapped_type = KinematicsManager.GetPartMappingType(part);

               // reforge mapped joint in urdf element
               if (mapped_type != xde_types.core.mapped_joint_type.MAPPED_JOINT_TYPE_GEAR_FAST_TO_SLOW)
               {
                  urdfJoint.type = (int) KinematicsManager.PartType.PRISMATIC;
               }

               else
               {
                  urdfJoint.type = (int) KinematicsManager.PartType.HINGE;
               }

               break;
            }
         }
            
         // gameobject
         urdfJoint.child = part;
            
         // displacements
         Displacement child_displacement_unity = Displacement.FromTransformWorld(part);
         urdfJoint.parent = KinematicsManager.GetPartParent(part);
         // With no parent, this stays identity and the origin is written in world coordinates.
         Displacement parent_displacement_unity = Displacement.identity;
         if (urdfJoint.parent != null)
         {
            parent_displacement_unity = Displacement.FromTransformWorld(urdfJoint.parent);
         }

         // axis referential
         Transform axis_referential = KinematicsManager.GetPartAxisReferential(part);
               
         // axis (rotation only because it's a world vector)
         Displacement axis_referential_displacement_unity = Displacement.identity;
         // With no axis referential, axis and center count as world values. The axis is rotated
         // from referential to world to child frame, rotation only since it is a direction. The
         // center goes from referential to world to parent frame, as ConfigureUrdfJoints expects.
         if (axis_referential != null)
         {
            axis_referential_displacement_unity = Displacement.FromTransformWorld(axis_referential);
         }
         
         // compute axis annoted in child
         urdfJoint.axis = child_displacement_unity.inverse.rotation * axis_referential_displacement_unity.rotation * KinematicsManager.GetPartAxis(part);

         // center of axis annoted in parent
         urdfJoint.originPos = parent_displacement_unity.inverse * axis_referential_displacement_unity * KinematicsManager.GetPartAxisCenter(part);

         // other joint parameters
         urdfJoint.damping = KinematicsManager.GetPartAxisDampingValue(part);
         urdfJoint.friction = KinematicsManager.GetPartAxisFrictionValue(part);
         // Hinge limits go from degrees to radians: 90 becomes about 1.5708.
         if (type == KinematicsManager.PartType.HINGE)
         {
            urdfJoint.lower = Mathf.Deg2Rad * KinematicsManager.GetPartAxisMinValue(part);
            urdfJoint.upper = Mathf.Deg2Rad * KinematicsManager.GetPartAxisMaxValue(part);
         }
            
         else   
         {
            urdfJoint.lower = KinematicsManager.GetPartAxisMinValue(part);
            urdfJoint.upper = KinematicsManager.GetPartAxisMaxValue(part);
         }

         // mapped joint parameters
         urdfJoint.mimicJoint = KinematicsManager.GetPartMappingControllingJoint(part);
         // The controlling joint is kept as a transform; ExportUrdfJoints turns it into a joint
         // name by list index.
         urdfJoint.mimicMultiplier = KinematicsManager.GetPartMappingScale(part);
         urdfJoint.mimicOffset = KinematicsManager.GetPartMappingOffset(part);
            
         return urdfJoint;
      }
      
      // unity doesn't allow two gameobjects to have the same name... so will temporally all rename obj to give them a unique name
      // this pass is required because we will need to reference node in parent tag
      private void ComputeUniqueUrdfChildNames()
      {
         // reset
         urdfJointsToExportOldUnityNames.Clear();
         // Names already given out in this pass. A name grows by '£' until it is new, so three
         // children named "Arm" become "Arm", "Arm£" and "Arm££".
         List<string> outputs = new List<string>();
         
         // loop
         for (int i = 0; i < urdfJointsToExport.Count; i++)
         {
            // The original name is saved first so RestoreOldUnityNames can put it back by the same
            // index.
            string name = urdfJointsToExport[i].child.name;
            urdfJointsToExportOldUnityNames.Add(name);
            // markup every required child
            while (outputs.Contains(name))  // if already stored, we have to mark it up again
            {
               name = name + urdfUnicitySep[0];
            }
            outputs.Add(name);
            // The scene object is renamed in place and keeps this name until RestoreOldUnityNames
            // runs.
            urdfJointsToExport[i].child.name = name;
         }
      }
      
      // will help restore node names
      private void RestoreOldUnityNames()
      {
         // Relies on urdfJointsToExport and the saved names still lining up index by index.
         for (int i = 0; i < urdfJointsToExport.Count; i++)
         {
            urdfJointsToExport[i].child.name = urdfJointsToExportOldUnityNames[i];
         }
      }

      // will export an urdf file given computed properties
      // urdf format inspired from https://github.com/ros/urdf_parser_py/tree/master/test
      private void ExportUrdfJoints()
      {
         // no file given
         if (urdfFile.Length == 0)
         {
            // Nothing is written, but ExportUrdfFile still restores the names afterwards.
            return;
         }
         
         // construct layout lines
         using (StreamWriter writter = new StreamWriter(urdfFile))
         {
            // layout
            writter.WriteLine("<?xml version = '1.0' ?>");
            // StreamWriter replaces any existing file. The layout is named after the file name
            // without its extension.
            writter.WriteLine("<layout name=\"" + Path.GetFileNameWithoutExtension(urdfFile) + "\">");

            // main link
            writter.WriteLine("  <item name_reference=\"" + urdfTarget.name + "\" name_instance=\""+ urdfTarget.name + "\" xyz=\"" + VectorToString(UnityToUrdfGlobalPosition(urdfTarget.transform.position)) + "\" rpy=\"" + VectorToString(UnityToUrdfGlobalPosition(urdfTarget.transform.position)) +"\">");
            
            // child links
            for (int i = 0; i < urdfJointsToExport.Count; i++)
            {
               // find child spatial displacement relative to root node
               Displacement child_displacement_unity = Displacement.FromTransformWorld(urdfJointsToExport[i].child);
               // Child pose relative to urdfTarget. The import adds this position, after axis
               // conversion, back onto urdfTarget's world pose to find the node.
               Displacement displacement_unity = Displacement.FromTransformWorld(urdfTarget.transform).inverse * child_displacement_unity;
               
               // write child link
               writter.WriteLine("    <link name_reference=\"" + urdfJointsToExport[i].child.name + "\" name_instance=\"" + urdfJointsToExport[i].child.name + "\" xyz=\"" + VectorToString(UnityToUrdfLocalPosition(displacement_unity.position)) + "\" rpy=\"" + VectorToString(UnityToUrdfLocalPosition(displacement_unity.position)) + "\"/>");
            }
            
            // joints
            for (int i = 0; i < urdfJointsToExport.Count; i++)
            {
               // Joints are named by list position, Joint1 for index 0. type is the integer
               // PartType value that ParseUrdfFile reads back.
               writter.WriteLine("    <joint name=\"Joint" + (i + 1) + "\" type=\"" + urdfJointsToExport[i].type + "\" form=\"0\">");
               // parent link
               writter.WriteLine("      <parent link=\"" + ((urdfJointsToExport[i].parent == null) ? "" : urdfJointsToExport[i].parent.name) + "\"/>");
               // child link
               writter.WriteLine("      <child link=\"" + urdfJointsToExport[i].child.name + "\"/>");
               // transform
               writter.WriteLine("      <origin type=\"0\" xyz=\"" + VectorToString(UnityToUrdfLocalPosition(urdfJointsToExport[i].originPos)) + "\" rpy=\"" + VectorToString(UnityToUrdfLocalPosition(urdfJointsToExport[i].originRot)) + "\"/>");
               // axis
               writter.WriteLine("      <axis xyz=\"" + VectorToString(UnityToUrdfLocalPosition(urdfJointsToExport[i].axis)) + "\"/>");
               // hard limits
               writter.WriteLine("      <limit lower=\"" + FloatToString(urdfJointsToExport[i].lower) + "\" upper=\"" + FloatToString(urdfJointsToExport[i].upper) + "\"/>");
               // phantom dynamic values
               writter.WriteLine("      <dynamics friction=\"" + FloatToString(urdfJointsToExport[i].friction) + "\" damping=\"" + FloatToString(urdfJointsToExport[i].damping) + "\"/>");
               // mimic
               if (urdfJointsToExport[i].mimicJoint == null)
               {
                  // Attributes are written empty, not left out, because the parser requires them
                  // and reads empty ones as null and zeros.
                  writter.WriteLine("      <mimic joint=\"\" multiplier=\"\" offset=\"\"/>");
               }
               else
               {
                  // Finds the exported joint whose child is the controlling transform: index 2
                  // gives "Joint3". A controller outside the exported list gives an empty name.
                  int mimicIndex = urdfJointsToExport.FindIndex(j => j.child == urdfJointsToExport[i].mimicJoint);
                  writter.WriteLine("      <mimic joint=\"" + (mimicIndex < 0 ? "" : "Joint" + (mimicIndex + 1)) + "\" multiplier=\"" + FloatToString(urdfJointsToExport[i].mimicMultiplier) + "\" offset=\"" + FloatToString(urdfJointsToExport[i].mimicOffset) + "\"/>");
               }
               // speed
               writter.WriteLine("      <speed value=\"" + FloatToString(urdfJointsToExport[i].speed) + "\"/>");
               writter.WriteLine("    </joint>");
            }
            
            // close up layout
            writter.WriteLine("  </item>");
            writter.WriteLine("</layout>");
         }
      }
      
      private string FloatToString(float f)
      {
         // Invariant culture keeps '.' as the decimal separator on any machine locale, matching
         // the invariant parsing on import.
         return f.ToString(CultureInfo.InvariantCulture.NumberFormat);
      }
      
      private string VectorToString(Vector3 v)
      {
         // Three numbers separated by single spaces, the form ParseVector splits.
         return v.x.ToString(CultureInfo.InvariantCulture.NumberFormat) + " "
              + v.y.ToString(CultureInfo.InvariantCulture.NumberFormat) + " "
              + v.z.ToString(CultureInfo.InvariantCulture.NumberFormat);
      }
      
      // unity to urdf
      private static Vector3 UnityToUrdfGlobalPosition(Vector3 v)
      {
         // Reverses UrdfToUnityGlobalPosition: Unity (-1, 3, -2) gives back (1, 2, 3).
         return new Vector3(-v.x, -v.z, v.y);
      }
      
      // unity to urdf
      private static Vector3 UnityToUrdfLocalPosition(Vector3 v)
      {
         return new Vector3(-v.x, v.y, v.z);
      }
   }
}
