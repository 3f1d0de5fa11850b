/*
 * Saves a System.Type as its assembly-qualified name in a two-element array after the version.
 * Loading rewrites older type, namespace and assembly names to current ones, then resolves the
 * string with Type.GetType. If that fails, it tries swapping among the assembly names in
 * assembliesToSwitch and, for names with no namespace, the RalmeTor.Studio namespace. A type that
 * still cannot be found leaves the ref value null and logs a warning. The string is still
 * consumed, so the caller's offset stays correct.
 */
using System.Collections.Generic;
using xde_types;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class SystemTypeSerializer
    {
        static int version = 0;

        public static int Size(System.Type value)
        {
            int size = 0;

            size += xsm_headers.headerSize3(2);
            size += xde_int.size(ref SystemTypeSerializer.version);
            // Size and Serialize must take the same string, so any change to what is stored has to
            // be made in both.
            string str = value.AssemblyQualifiedName;
            size += xde_string.size(ref str);

            return size;
        }

        public static int Serialize(byte[] dest, System.Type value, int offset)
        {
            int nbAdded = offset;

            offset += xsm_headers.serializeArrayHeader(dest, 2, offset);
            offset += xde_int.serialize(dest, SystemTypeSerializer.version, offset);
            string str = value.AssemblyQualifiedName;
            offset += xde_string.serialize(dest, str, offset);

            return offset - nbAdded;
        }

        /// <summary>
        /// Assembly names treated as interchangeable when resolving types; list order sets the
        /// order of both matching and replacement in TryFindType.
        /// </summary>
        private static List<string> assembliesToSwitch = new List<string>() { "Assembly-CSharp", "xde_studio_core", "xsm_studio", "xsm_studio_control", "xsm_studio_ergo", "xsm_studio_haptic", "xsm_studio_robots", "xsm_studio_robots_controller", "xsm_studio_octopcl", "xsm_unity", "xsm_assembly_unity" };

        public static int Deserialize(byte[] src, ref System.Type value, int offset)
        {
            int nbAdded = offset;

            // Array Header
            int nbData;
            offset += xsm_headers.deserializeArrayHeader(src, offset, out nbData);

            int version = -1;
            offset += xde_int.deserialize(src, out version, offset);
            // Unknown versions log an error and return without reading the name, leaving value as
            // it was.
            if (version == 0)
            {
                offset += DeserializeV0(src, ref value, offset);
            }
            else
            {
                UnityEngine.Debug.LogError("Cannot deserialize System.Type : version " + version.ToString() + " not supported");
            }

            return offset - nbAdded;
        }

        private static int DeserializeV0(byte[] src, ref System.Type value, int offset)
        {
            int nbAdded = offset;

            string str = "";
            offset += xde_string.deserialize(src, out str, offset);

            // These first two replacements are independent, and both may apply to one string.
            if (str.Contains("RalmeTor.Cardboard"))
            {
                str = str.Replace("RalmeTor.Cardboard", "RalmeTor.Studio");
            }
            if (str.Contains("core_cardboard"))
            {
                str = str.Replace("core_cardboard", "xde_studio_core");
            }

            // From here on at most one rename applies: the first whose old name occurs in the
            // string. The order matters wherever one old name could contain another.
            if (str.Contains("XdeWSToWeldableJointGripper"))
            {
                str = str.Replace("XdeWSToWeldableJointGripper", "XdeWSToGraspManipulator");
            }
            else if (str.Contains("XdeCardboardButton"))
            {
                str = str.Replace("XdeCardboardButton", "XdeStudioButton");
            }
            else if (str.Contains("RalmeTor.Studio.XdeWebServiceRaycastPublisher"))
            {
                str = str.Replace("RalmeTor.Studio.XdeWebServiceRaycastPublisher", "RalmeTor.Core.XdeWSRaycastPublisher");
            }
            else if (str.Contains("RalmeTor.Studio.XdeWebServiceUnitJointPublisher"))
            {
                str = str.Replace("RalmeTor.Studio.XdeWebServiceUnitJointPublisher", "RalmeTor.Core.XdeWSUnitJointPublisher");
            }
            else if (str.Contains("RalmeTor.Studio.ScenarioManagementStep"))
            {
                str = str.Replace("RalmeTor.Studio.ScenarioManagementStep", "RalmeTor.Assembly.XdeAsbActionStep");
            }
            else if (str.Contains("RalmeTor.Core.XdeLayers"))
            {
                str = str.Replace("RalmeTor.Core.XdeLayers", "RalmeTor.Core.Collision.XdeAdditionalRules");
            }
            else if (str.Contains("RalmeTor.Core.Monitoring.XdeContactMonitor"))
            {
                str = str.Replace("RalmeTor.Core.Monitoring.XdeContactMonitor", "RalmeTor.Core.Collision.Monitoring.XdeContactsMonitor");
            }
            else if (str.Contains("RalmeTor.Core.Monitoring.XdeInterferenceMonitor"))
            {
                str = str.Replace("RalmeTor.Core.Monitoring.XdeInterferenceMonitor", "RalmeTor.Core.Collision.Monitoring.XdeInterferencesMonitor");
            }
            else if (str.Contains("RalmeTor.Core.Monitoring.XdeCollisionMonitor"))
            {
                str = str.Replace("RalmeTor.Core.Monitoring.XdeCollisionMonitor", "RalmeTor.Core.Collision.Monitoring.XdeColliderMonitor");
            }
            else if (str.Contains("RalmeTor.Studio.XdeSteamVrVelocityManipulator"))
            {
                str = str.Replace("RalmeTor.Studio.XdeSteamVrVelocityManipulator", "RalmeTor.Studio.XdeXRInputVelocityManipulator");
            }
            
            // A System.Type is required to be assemblyQualified.
            value = System.Type.GetType(str);
            // Type.GetType returns null for an unknown name instead of throwing, so the fallbacks
            // below run in turn.
            if (value == null)
            {
                value = TryFindType(str);
            }

            // Only the text before the first comma, the type name, is checked for a dot. Example:
            // "Foo, xsm_studio" has no dot in "Foo", so "RalmeTor.Studio.Foo, xsm_studio" is
            // tried. Because that goes through TryFindType, it can only succeed when the string
            // names one of the listed assemblies.
            if (value == null
                && str.Split(',')[0].Contains(".") == false) // if no namespace
            {
                value = TryFindType("RalmeTor.Studio." + str); // If no namespace, assumes Studio
            }

            if (value == null)
            {
                UnityEngine.Debug.LogWarning("Unknown type " + str + " during deserialization.");
            }

            return offset - nbAdded;
        }

        /// <summary>
        /// For each listed name found in the string, in list order, tries the string with that name
        /// replaced by every listed name, itself included, and returns the first type that
        /// resolves. Matching is by plain substring. Returns null if no listed name appears or
        /// nothing resolves.
        /// </summary>
        private static System.Type TryFindType(string stringType)
        {
            System.Type value = null;
            //try switching assemblies
            for (int i = 0; i < assembliesToSwitch.Count; i++)
            {
                string toswitch = assembliesToSwitch[i];//type is something like xsm_studio_control
                if (stringType.Contains(toswitch))
                {
                    for (int j = 0; j < assembliesToSwitch.Count; j++)
                    {
                        value = System.Type.GetType(stringType.Replace(toswitch, assembliesToSwitch[j]));
                        if (value != null)
                            break;
                    }
                    // Also stops the outer loop once a type is found; otherwise a later matching
                    // name would run the inner loop again and could overwrite the result with
                    // null.
                    if (value != null)
                        break;
                }
            }

            return value;
        }
    }
}
