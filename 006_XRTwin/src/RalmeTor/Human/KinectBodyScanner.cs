/*
 * Turns Kinect skeletons into humanoid body dimensions and applies them to an XdeHumanoid.
 * ScanBodies takes a snapshot of every body the injected KinectManager reports and measures
 * joint-to-joint segment lengths. From these it builds one morphological_parameters record per
 * body id, while bodyIds keeps the scan order. ExportBodyParams writes those records to an XML
 * file. UpdateBodyAsync and UpdateBodyIdAsync copy one record's lengths into morphoParams and then
 * rebuild or update the humanoid, depending on the simulation state. Every consumer reads the
 * result of the latest ScanBodies call.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using XdeNetwork;
using RalmeTor.Core;
using RalmeTor.Core.Device;
using System.IO;
using System.Globalization;
using System.Threading.Tasks;

namespace RalmeTor.Human
{
    public class KinectBodyScanner : MonoBehaviour
    {
        /// <summary>
        /// Output path for ExportBodyParams; an empty string makes the export log a message and
        /// stop.
        /// </summary>
        [HideInInspector]
        public string xmlFile = "";

        [Inject]
        private KinectManager kinectManager;
        public XdeMorphologicalParameters morphoParams;
        private XdeScene xdeScene;
        /// <summary>
        /// Keyed by Kinect body id; filled only by ScanBodies and cleared at the start of each
        /// scan.
        /// </summary>
        private Dictionary<int, xde_types.human.morphological_parameters> bodyParams = new Dictionary<int, xde_types.human.morphological_parameters>();

        public Dictionary<int, xde_types.human.morphological_parameters> BodyParams
        {
            get
            {
                return bodyParams;
            }
        }
        /// <summary>
        /// Ids in the order ScanBodies met them. The "first scanned user" used by several methods
        /// is element 0.
        /// </summary>
        private List<int> bodyIds = new List<int>();
        public List<int> BodyIds
        {
            get
            {
                return bodyIds;
            }
        }

        /// <summary>
        /// Invariant culture, so the XML numbers always use '.' as the decimal separator, e.g. 1.57
        /// rather than 1,57 on comma locales.
        /// </summary>
        private static NumberFormatInfo numberFormat = CultureInfo.InvariantCulture.NumberFormat;

        // Start is called before the first frame update
        void Start()
        {
            // UpdateBodyIdAsync reads xdeScene, so Start must have run before it is called.
            xdeScene = XdeScene.Instance;
            
        }
        public void ScanBodies()
        {
            // Both collections are cleared before the null check, so a scan with no KinectManager
            // leaves no bodies rather than stale ones.
            bodyIds.Clear();
            bodyParams.Clear();
            if (kinectManager == null)
                return;
            for (int i=0; i<kinectManager.BodyIds.Count; i++)
            {
                int n = kinectManager.BodyIds[i];
                bodyIds.Add(n);
                xde_types.kinect_body_data b = kinectManager.BodyData(n);
                // Positions are copied in joint order, and the index arithmetic below depends on
                // that order. Each body must have more joints than the highest index its branch
                // reads.
                List<Vector3> points = new List<Vector3>();
                for (int j=0; j<b.joints.Count; j++)
                {
                    points.Add(b.joints[j].position.position);
                }
                float spine_base_spine_chest;
                float spine_chest_neck;
                float neck_head;
                float head_a;
                float a_b;
                float sh_l_sh_r;
                float sh_r_el_r;
                float el_r_wr_r;
                float wr_r_th_r;
                float hip_l_hip_r;
                float hip_r_kn_r;
                float kn_r_an_r;
                float an_r_ft_r;
                // The two branches read different joint index layouts; the variable names give the
                // segment that each difference measures.
                if (XdeKinectSettings.GetKinectSettings().kinectAzure)
                {
                    spine_base_spine_chest = Vector3.Magnitude(points[0] - points[1]);
                    spine_chest_neck = Vector3.Magnitude(points[1] - points[2]);
                    neck_head = Vector3.Magnitude(points[2] - points[3]);
                    head_a = Vector3.Magnitude(points[3] - points[26]);
                    // a_b is not a plain distance. Joint 30's pose, after the axis-convention
                    // conversion, is expressed in joint 26's frame, and twice its absolute x
                    // offset is taken.
                    a_b = 2 * Mathf.Abs((cysario.unity.math.YUpDirectToYUpIndirect.Convert(b.joints[26].position).inverse * cysario.unity.math.YUpDirectToYUpIndirect.Convert(b.joints[30].position)).position.x);
                    sh_l_sh_r = Vector3.Magnitude(points[5] - points[12]);
                    sh_r_el_r = Vector3.Magnitude(points[5] - points[6]);
                    el_r_wr_r = Vector3.Magnitude(points[6] - points[7]);
                    wr_r_th_r = Vector3.Magnitude(points[7] - points[9]);
                    hip_l_hip_r = Vector3.Magnitude(points[18] - points[22]);
                    hip_r_kn_r = Vector3.Magnitude(points[18] - points[19]);
                    kn_r_an_r = Vector3.Magnitude(points[19] - points[20]);
                    an_r_ft_r = Vector3.Magnitude(points[20] - points[21]);
                }
                else
                {
                    spine_base_spine_chest = Vector3.Magnitude(points[0] - points[1]);
                    // This layout gives no spine-chest-to-neck segment, so it adds zero to
                    // shoulderHeight.
                    spine_chest_neck = 0;
                    neck_head = Vector3.Magnitude(points[1] - points[20]);
                    head_a = Vector3.Magnitude(points[20] - points[2]);
                    a_b = Vector3.Magnitude(points[2] - points[3]);
                    sh_l_sh_r = Vector3.Magnitude(points[4] - points[8]);
                    sh_r_el_r = Vector3.Magnitude(points[4] - points[5]);
                    el_r_wr_r = Vector3.Magnitude(points[5] - points[6]);
                    wr_r_th_r = Vector3.Magnitude(points[6] - points[7]);
                    hip_l_hip_r = Vector3.Magnitude(points[12] - points[16]);
                    hip_r_kn_r = Vector3.Magnitude(points[12] - points[13]);
                    kn_r_an_r = Vector3.Magnitude(points[13] - points[14]);
                    an_r_ft_r = Vector3.Magnitude(points[14] - points[15]);                    
                }

                xde_types.human.morphological_parameters kinectMorphoParams = new xde_types.human.morphological_parameters();
                // Ankle height is a fixed 0.07 rather than a measurement, and the heights below
                // stack on it.
                kinectMorphoParams.ankleHeight = 0.07f;
                kinectMorphoParams.hipWidth = hip_l_hip_r;
                // Example: knee-to-ankle 0.42 and hip-to-knee 0.45 give kneeHeight 0.49 and
                // hipHeight 0.94.
                kinectMorphoParams.hipHeight = kinectMorphoParams.ankleHeight + kn_r_an_r + hip_r_kn_r;
                kinectMorphoParams.kneeHeight = kinectMorphoParams.ankleHeight + kn_r_an_r;
                kinectMorphoParams.footLength = an_r_ft_r;
                // Only right-side segments are measured, then doubled. For example, shoulders 0.35
                // plus 2 × (0.28 + 0.25 + 0.08) gives 1.57.
                kinectMorphoParams.armSpan = sh_l_sh_r + 2 * (sh_r_el_r + el_r_wr_r + wr_r_th_r);
                kinectMorphoParams.shoulderHeight = kinectMorphoParams.hipHeight + spine_base_spine_chest + spine_chest_neck + neck_head;
                kinectMorphoParams.upperArmLength = sh_r_el_r;
                kinectMorphoParams.forearmLength = el_r_wr_r;
                kinectMorphoParams.handLength = wr_r_th_r;
                // topHead continues the stack: shoulderHeight plus the two head segments.
                kinectMorphoParams.topHead = kinectMorphoParams.shoulderHeight + head_a + a_b;

                // Dictionary.Add throws if the manager lists the same id twice in one scan.
                bodyParams.Add(n, kinectMorphoParams);
            }
        }
        public void ExportBodyParams()
        {
            if (xmlFile.Length == 0)
            {
                UnityEngine.Debug.Log("Please specify a valid xml file.");
                return;
            }
            // A StreamWriter given only a path overwrites any existing file. One
            // MorphologicalParameters element is written per body, in bodyIds order, with no
            // enclosing root element.
            using (StreamWriter sw = new StreamWriter(xmlFile))
            {
                for (int i=0; i<bodyIds.Count; i++)
                {
                    // bodyIds and bodyParams are filled together in ScanBodies, so every listed id
                    // has a record here.
                    xde_types.human.morphological_parameters mp = bodyParams[bodyIds[i]];
                    sw.WriteLine("<MorphologicalParameters name=\"Body "+bodyIds[i]+"\">");
                    // The stature attribute repeats topHead.
                    sw.WriteLine("  <Lengths stature=\"" + mp.topHead.ToString(numberFormat) + "\">");
                    sw.WriteLine("    <topHead value=\"" + mp.topHead.ToString(numberFormat) + "\"/>");
                    sw.WriteLine("    <shoulderHeight value=\"" + mp.shoulderHeight.ToString(numberFormat) + "\"/>");
                    sw.WriteLine("    <upperArmLength value=\"" + mp.upperArmLength.ToString(numberFormat) + "\"/>");
                    sw.WriteLine("    <foreArmLength value=\"" + mp.forearmLength.ToString(numberFormat) + "\"/>");
                    sw.WriteLine("    <handLength value=\"" + mp.handLength.ToString(numberFormat) + "\"/>");
                    sw.WriteLine("    <armSpan value=\"" + mp.armSpan.ToString(numberFormat) + "\"/>");
                    sw.WriteLine("    <hipHeight value=\"" + mp.hipHeight.ToString(numberFormat) + "\"/>");
                    sw.WriteLine("    <hipWidth value=\"" + mp.hipWidth.ToString(numberFormat) + "\"/>");
                    sw.WriteLine("    <kneeHeight value=\"" + mp.kneeHeight.ToString(numberFormat) + "\"/>");
                    sw.WriteLine("    <ankleHeight value=\"" + mp.ankleHeight.ToString(numberFormat) + "\"/>");
                    sw.WriteLine("    <footLength value=\"" + mp.footLength.ToString(numberFormat) + "\"/>");
                    sw.WriteLine("  </Lengths>");
                    sw.WriteLine("</MorphologicalParameters>");
                }
            }
        }
        /// <summary>
        /// async void wrapper for callers that cannot await; it takes the same path as
        /// UpdateBodyAsync.
        /// </summary>
        public async void UpdateBody()
        {
            await UpdateBodyAsync();
        }
        public async Task UpdateBodyAsync()
        {
            // Uses the first scanned body; with none, only a warning is logged.
            if (bodyIds.Count == 0)
            {
                Debug.LogWarning("No scanned user.");
                return;
            }
            
            await UpdateBodyIdAsync(bodyIds[0]);
        }
        public async Task UpdateBodyIdAsync(int bodyId)
        {
            if (!bodyParams.ContainsKey(bodyId))
            {
                Debug.LogWarning("Kinect body id " + bodyId.ToString() + "was not found");
                return;
            }
            if (morphoParams == null)
            {
                Debug.LogWarning("No morphological parameters found");
                return;
            }
            XdeHumanoid humanoid = morphoParams.GetComponent<XdeHumanoid>();
            if (humanoid == null)
            {
                Debug.LogWarning("No humanoid found");
                return;
            }
            // Starts from the humanoid's current parameters so that fields not measured here are
            // kept, then converts the result back to Unity form.
            xde_types.human.morphological_parameters oldParams = morphoParams.internalParams.FromUnityToXsmParams();
            CopyKinectMorphoParams(ref oldParams, bodyId);
            morphoParams.internalParams.FromXsmToUnityParams(oldParams);
            morphoParams.generatorMode = xde_types.human.morpho_parameters_generator.FROM_KINECT;
            // The parameters are already written at this point, so in any other state they stay
            // changed but the humanoid is not rebuilt.
            if (xdeScene.SimulationState == SIMULATION_STATE.INACTIVE)
            {
                // Inactive regenerates the humanoid's sub-components, while active updates the
                // morphology in the running simulation. Both then refresh the mesh material.
                await humanoid.GenerateSubComponentsAsync(false, true);
                humanoid.UpdateMeshMaterial();
            }
            else if (xdeScene.SimulationState == SIMULATION_STATE.ACTIVE)
            {
                await humanoid.UpdateMorphologyAsync();
                humanoid.UpdateMeshMaterial();
            }
            else
                Debug.LogWarning("Physics must be active or inactive before updating body");
        }
        /// <summary>
        /// Overload for callers holding their own parameters. It uses the first scanned body and
        /// leaves oldParams untouched when none exist.
        /// </summary>
        public void CopyKinectMorphoParams(ref xde_types.human.morphological_parameters oldParams)
        {
            if (bodyIds.Count == 0)
            {
                Debug.LogWarning("No scanned user.");
                return;
            }
            CopyKinectMorphoParams(ref oldParams, bodyIds[0]);
        }
        /// <summary>
        /// Warns and leaves oldParams unchanged if the id was not scanned.
        /// </summary>
        private void CopyKinectMorphoParams(ref xde_types.human.morphological_parameters oldParams, int bodyId)
        {
            if (!bodyParams.ContainsKey(bodyId))
            {
                Debug.LogWarning("Kinect body id " + bodyId.ToString() + "was not found");
                return;
            }
            CopyKinectMorphoParams(ref oldParams, bodyParams[bodyId]);
        }
        /// <summary>
        /// Copies the 11 length fields; every other field of oldParams keeps its value.
        /// </summary>
        private void CopyKinectMorphoParams(ref xde_types.human.morphological_parameters oldParams, xde_types.human.morphological_parameters kinectParams)
        {
            oldParams.forearmLength = kinectParams.forearmLength;
            oldParams.upperArmLength = kinectParams.upperArmLength;
            oldParams.handLength = kinectParams.handLength;
            oldParams.hipWidth = kinectParams.hipWidth;
            oldParams.armSpan = kinectParams.armSpan;
            oldParams.footLength = kinectParams.footLength;
            oldParams.ankleHeight = kinectParams.ankleHeight;
            oldParams.kneeHeight = kinectParams.kneeHeight;
            oldParams.hipHeight = kinectParams.hipHeight;
            oldParams.shoulderHeight = kinectParams.shoulderHeight;
            oldParams.topHead = kinectParams.topHead;
        }
    }
}
