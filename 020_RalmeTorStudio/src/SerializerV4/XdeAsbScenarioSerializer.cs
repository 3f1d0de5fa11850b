using System.Collections.Generic;
using RalmeTor.Core;
using RalmeTor.Studio;
using RalmeTor.Studio.SerializerV8;
using RalmeTor.Assembly;
using xde_types;
using UnityEngine;
using RalmeTor.Core.Joint;

namespace RalmeTor.Studio.SerializerV4
{
    /// <summary>
    /// Size and Serialize cover only the setStepsFromHierarchy flag; Deserialize reads that flag
    /// followed by step depths.
    /// </summary>
    public class XdeAsbScenarioSerializer : ComponentSerializer<XdeAsbScenario>
    {
        public override int Size(XdeAsbScenario scenario)
        {
            int size = 0;

            // version 0.5.0
            {
                size += xde_bool.size(ref scenario.setStepsFromHierarchy);

            }

            return size;
        }
        public override int Serialize(byte[] dest, XdeAsbScenario scenario, int offset)
        {
            int startoffset = offset;

            // version 0.5.0
            {
                offset += xde_bool.serialize(dest, scenario.setStepsFromHierarchy, offset);

            }

            return offset - startoffset;
        }
        public override int Create(byte[] src, UnityEngine.GameObject value, int offset)
        {
            // Create adds the guiding line, target and outline helpers before the base Create
            // runs.
            value.AddComponent<XdeAsbGuidingLine>().color = new UnityEngine.Color(0.0f, 0.50196078431f, 0.90196078431f, 1.0f);
            var target = value.AddComponent<XdeAsbTarget>();
            // A minimum duration of zero on the target.
            target.durationMin = 0.0f;
            target.color = new UnityEngine.Color(0.0f, 0.50196078431f, 0.90196078431f, 0.4f);
            value.AddComponent<XdeAsbOutline>().LineColor = new UnityEngine.Color(1.0f, 0.0f, 0.0f, 1.0f);
            value.AddComponent<XdeAsbOutlineGrab>();
            base.Create(src, value, offset);
            return 0;
        }
        public override int Deserialize(byte[] src, XdeAsbScenario scenario, int offset)
        {
            int startoffset = offset;

            {
                offset += xde_bool.deserialize(src, ref scenario.setStepsFromHierarchy, offset);
                // Layout per depth: a name, which is read and discarded, then a count and the step
                // IDs.
                int numberStepsDepths = 0;
                offset += xde_int.deserialize(src, ref numberStepsDepths, offset);
                List<List<XdeAsbStep>> allSteps = new List<List<XdeAsbStep>>();
                for (int i = 0; i < numberStepsDepths; i++)
                {
                    List<XdeAsbStep> steps = new List<XdeAsbStep>();

                    string depthName = "";
                    offset += xde_string.deserialize(src, ref depthName, offset);

                    int numberSteps = 0;
                    offset += xde_int.deserialize(src, ref numberSteps, offset);
                    for (int j = 0; j < numberSteps; j++)
                    {
                        int id = -1;
                        offset += xde_int.deserialize(src, ref id, offset);
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(id))
                        {
                            steps.Add(SceneSerializer.oldUidToNewGO[id].GetComponent<XdeAsbPlacing>());
                        }
                        else
                        {
                            UnityEngine.Debug.Log("There was a missing step reference when deserializing XdeAsbScenario " + scenario.name);
                            steps.Add(null);
                        }
                        // Every resolved step depends on all steps of the previous depth; null
                        // entries from that depth are added too.
                        if (i > 0 && steps[j] != null)
                        {
                            for (int k = 0; k < allSteps[i - 1].Count; k++)
                                steps[j].dependencies.Add(allSteps[i - 1][k]);
                        }
                    }
                    allSteps.Add(steps);
                    // Steps are flattened into scenario.steps in file order, depth by depth, nulls
                    // included.
                    for (int j = 0; j < steps.Count; j++)
                    {
                        scenario.steps.Add(steps[j]);
                    }
                }
            }
            return offset - startoffset;
        }
    }
}
