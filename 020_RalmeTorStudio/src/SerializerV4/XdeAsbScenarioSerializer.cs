/*
 * Saves an XdeAsbScenario as its setStepsFromHierarchy flag followed by its steps grouped into
 * depths. Each depth is written as an empty name string, a count and the step instance IDs. Size
 * and Serialize both call Depths, so they see the same grouping. On load, Deserialize resolves the
 * IDs through SceneSerializer.oldUidToNewGO, makes every step in a depth depend on every step of
 * the depth before, and appends the steps to scenario.steps in depth order. Create adds the
 * guiding line, target and outline components before passing control to the base class.
 */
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
    /// Writes the setStepsFromHierarchy flag followed by the step depths Deserialize reads.
    /// </summary>
    public class XdeAsbScenarioSerializer : ComponentSerializer<XdeAsbScenario>
    {
        public override int Size(XdeAsbScenario scenario)
        {
            int size = 0;

            // version 0.5.0
            {
                size += xde_bool.size(ref scenario.setStepsFromHierarchy);
                List<List<XdeAsbStep>> allSteps = Depths(scenario);
                int numberStepsDepths = allSteps.Count;
                size += xde_int.size(ref numberStepsDepths);
                foreach (List<XdeAsbStep> steps in allSteps)
                {
                    // Each depth writes an empty name string; Deserialize reads it back and does
                    // not use it.
                    string depthName = "";
                    size += xde_string.size(ref depthName);
                    int numberSteps = steps.Count;
                    size += xde_int.size(ref numberSteps);
                    foreach (XdeAsbStep step in steps)
                    {
                        // A null step is kept as -1, so the per-depth count still matches the
                        // number of entries written.
                        int id = step != null ? step.gameObject.GetInstanceID() : -1;
                        size += xde_int.size(ref id);
                    }
                }
            }

            return size;
        }
        public override int Serialize(byte[] dest, XdeAsbScenario scenario, int offset)
        {
            int startoffset = offset;

            // version 0.5.0
            {
                offset += xde_bool.serialize(dest, scenario.setStepsFromHierarchy, offset);
                List<List<XdeAsbStep>> allSteps = Depths(scenario);
                offset += xde_int.serialize(dest, allSteps.Count, offset);
                foreach (List<XdeAsbStep> steps in allSteps)
                {
                    offset += xde_string.serialize(dest, "", offset);
                    offset += xde_int.serialize(dest, steps.Count, offset);
                    foreach (XdeAsbStep step in steps)
                    {
                        offset += xde_int.serialize(dest, step != null ? step.gameObject.GetInstanceID() : -1, offset);
                    }
                }
            }

            return offset - startoffset;
        }

        /// <summary>
        /// The steps by depth: a step goes one depth below the deepest of its dependencies among
        /// the steps before it, as Deserialize makes each step depend on the depth above it.
        /// </summary>
        private static List<List<XdeAsbStep>> Depths(XdeAsbScenario scenario)
        {
            List<List<XdeAsbStep>> allSteps = new List<List<XdeAsbStep>>();
            Dictionary<XdeAsbStep, int> depths = new Dictionary<XdeAsbStep, int>();
            // Steps are taken in list order, so a dependency that appears later in scenario.steps
            // is not yet in depths and adds nothing. Example: A; B depends on A; C has no
            // dependencies; D depends on B. This gives A=0, B=1, C=0 and D=2, so the depths are
            // [A, C], [B], [D].
            foreach (XdeAsbStep step in scenario.steps)
            {
                int depth = 0;
                // A null step is placed at depth 0 and is not recorded in depths.
                if (step != null)
                {
                    foreach (XdeAsbStep dependency in step.dependencies)
                    {
                        if (dependency != null && depths.TryGetValue(dependency, out int d))
                            depth = Mathf.Max(depth, d + 1);
                    }
                    depths[step] = depth;
                }
                // depth is at most one more than the deepest recorded step, and that step's depth
                // is below allSteps.Count. A new list is therefore needed only when depth equals
                // the count.
                if (depth == allSteps.Count)
                    allSteps.Add(new List<XdeAsbStep>());
                allSteps[depth].Add(step);
            }
            return allSteps;
        }
        public override int Create(byte[] src, UnityEngine.GameObject value, int offset)
        {
            // The components are added before base.Create. The target uses the guiding line's
            // colour with alpha 0.4 and durationMin 0.
            value.AddComponent<XdeAsbGuidingLine>().color = new UnityEngine.Color(0.0f, 0.50196078431f, 0.90196078431f, 1.0f);
            var target = value.AddComponent<XdeAsbTarget>();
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
                        // Each saved ID is read back as the XdeAsbPlacing on the mapped object. An
                        // unmapped ID, including -1, is logged and adds null.
                        if (SceneSerializer.oldUidToNewGO.ContainsKey(id))
                        {
                            steps.Add(SceneSerializer.oldUidToNewGO[id].GetComponent<XdeAsbPlacing>());
                        }
                        else
                        {
                            UnityEngine.Debug.Log("There was a missing step reference when deserializing XdeAsbScenario " + scenario.name);
                            steps.Add(null);
                        }
                        // Dependencies are rebuilt from depth alone: each resolved step at depth i
                        // > 0 gets every entry of depth i - 1, nulls included. In the example
                        // above, B would depend on both A and C after a reload.
                        if (i > 0 && steps[j] != null)
                        {
                            for (int k = 0; k < allSteps[i - 1].Count; k++)
                                steps[j].dependencies.Add(allSteps[i - 1][k]);
                        }
                    }
                    allSteps.Add(steps);
                    // Steps are appended only after the whole depth has been read, which gives
                    // scenario.steps the order depth 0, depth 1, and so on. Any entries already in
                    // the list stay in front.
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
