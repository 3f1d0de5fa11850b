/*
 * Saves and restores an XdeScene's solver settings and, when the scene carries an
 * XdeCollisionRuleSet, the collision mode between each pair of groups of its first rule. The class
 * exposes only static methods: Size counts the bytes Serialize will write, in the same order and
 * under the same hasRules condition, so a buffer can be allocated first. Deserialize checks the
 * leading version, and DeserializeV0 reads the scalar settings, remaps the stored engine value,
 * applies everything to the scene and passes it to XdeCoreSerializer.Utils.CheckSolverParameters.
 * The rule matrix is then applied directly in edit mode and through SetInteractionMode while
 * playing.
 */
using UnityEngine;
using System.Linq;
using System;
using xde_types;
using xde_types.core;
using XdeCoreSerializer;
using RalmeTor.Studio.Serializers;
using RalmeTor.Core.Collision;


namespace RalmeTor.Studio.SerializerV7
{
    public class XdeSceneSerializer
    {
        /// <summary>
        /// Format version written ahead of every payload; Deserialize only accepts 0.
        /// </summary>
        private static int version = 0;
        public static int Size(RalmeTor.Core.XdeScene xdeScene)
        {
            int size = 0;

            size += xde_int.size(ref version);

            // Values
            int _engine = (int)xdeScene.engine;
            // The engine enum travels as its int value; DeserializeV0 may remap it before casting
            // back.
            size += xde_int.size(ref _engine);
            size += xde_double.size(ref xdeScene.timeStep);
            size += xde_double.size(ref xdeScene.voxelSize);
            size += xde_double.size(ref xdeScene.LMDmax);
            size += xde_double.size(ref xdeScene.angleTolerance);
            size += xde_double.size(ref xdeScene.contactPenaltyStiffness);
            // Two double slots written as 0.0 keep the layout in step with DeserializeV0, which
            // reads two doubles at this point into locals.
            double unusedValue = 0;
            size += xde_double.size(ref unusedValue);
            size += xde_double.size(ref unusedValue);
            size += xde_int.size(ref xdeScene.gaussSeidelMinIter);
            size += xde_int.size(ref xdeScene.gaussSeidelMaxIter);
            size += xde_string.size(ref xdeScene.persistenceSceneCustomSubFolder);

            // Collision rule
            XdeCollisionRuleSet ruleSet = xdeScene.GetComponent<XdeCollisionRuleSet>();
            bool hasRules = (ruleSet!=null);
            size += xde_bool.size(ref hasRules);
            if(hasRules)
            {
                // Only rules[0] is stored; its n groups give an n-by-n matrix, so 4 groups give 16
                // entries, each a mode int plus a bool.
                int numberOfGroups = ruleSet.rules[0].groups.Count;
                int numberOfCGInfo = numberOfGroups*numberOfGroups;
                size += xde_int.size(ref numberOfCGInfo);

                for(int i=0; i<numberOfGroups; i++)
                {
                    for(int j=0; j<numberOfGroups; j++)
                    {
                        int mode = (int) ruleSet.rules[0].GetInfo(i,j).mode;
                        size += xde_int.size(ref mode);
                        // The bool's value does not change its size; Serialize writes true in this
                        // slot.
                        bool dummyBool = true;
                        size += xde_bool.size(ref dummyBool);
                    }
                }
            }

            return size;
        }
        public static int Serialize(byte[] dest, RalmeTor.Core.XdeScene xdeScene, int offset)
        {
            int oldOffset = offset;
            // Fields follow the order Size counts and DeserializeV0 reads: engine, five doubles,
            // two zero doubles, Gauss-Seidel min and max, persistence subfolder, then the rule
            // block.
            offset += xde_int.serialize(dest, version, offset);
            // Values
            offset += xde_int.serialize(dest, (int)xdeScene.engine, offset);
            offset += xde_double.serialize(dest, xdeScene.timeStep, offset);
            offset += xde_double.serialize(dest, xdeScene.voxelSize, offset);
            offset += xde_double.serialize(dest, xdeScene.LMDmax, offset);
            offset += xde_double.serialize(dest, xdeScene.angleTolerance, offset);
            offset += xde_double.serialize(dest, xdeScene.contactPenaltyStiffness, offset);
            offset += xde_double.serialize(dest, 0.0, offset);
            offset += xde_double.serialize(dest, 0.0, offset);
            offset += xde_int.serialize(dest, xdeScene.gaussSeidelMinIter, offset);
            offset += xde_int.serialize(dest, xdeScene.gaussSeidelMaxIter, offset);
            offset += xde_string.serialize(dest, xdeScene.persistenceSceneCustomSubFolder, offset);

            // Collision rule
            XdeCollisionRuleSet ruleSet = xdeScene.GetComponent<XdeCollisionRuleSet>();
            bool hasRules = (ruleSet!=null);
            offset += xde_bool.serialize(dest, hasRules, offset);
            if(hasRules)
            {
                int numberOfGroups = ruleSet.rules[0].groups.Count;
                int numberOfCGInfo = numberOfGroups*numberOfGroups;
                offset += xde_int.serialize(dest, numberOfCGInfo, offset);

                // Matrice serialization
                for(int i=0; i<numberOfGroups; i++)
                {
                    for(int j=0; j<numberOfGroups; j++)
                    {
                        // Entries go out row by row, (0,0), (0,1) and so on, and DeserializeV0
                        // recovers each entry's i and j from that same order.
                        CGInfo info = ruleSet.rules[0].GetInfo(i,j);
                        offset += xde_int.serialize(dest, (int) info.mode, offset);
                        offset += xde_bool.serialize(dest, true, offset);
                    }
                }
            }

            return offset - oldOffset;
        }
        public static int Deserialize(byte[] src, RalmeTor.Core.XdeScene xdeScene, int offset)
        {
            int oldOffset = offset;
            int version = -1;
            offset += xde_int.deserialize(src, ref version, offset);
            if(version == 0)
            {
                offset += DeserializeV0(src, xdeScene, offset);
            }
            else
            {
                // Only this error is logged, and the returned count covers just the version field.
                Debug.LogError("Cannot deserialize XdeScene : version "+version.ToString()+" not supported");
            }
            return offset - oldOffset;
        }

        private static int DeserializeV0(byte[] src, RalmeTor.Core.XdeScene xdeScene, int offset)
        {
            int oldOffset = offset;

            // Settings are read into locals first, so the byte stream is consumed in full even
            // when xdeScene is null.
            int _engine = 0;
            double _timeStep = 0;
            double _voxelsize = 0;
            double _LDMmax = 0;
            double _angleTolerance = 0;
            double _contactPenaltyStiffness = 0;
            double _unusedValue1 = 0;
            double _unusedValue2 = 0;
            int _gaussSeidelMinIter = 0;
            int _gaussSeidelMaxIter = 0;

            string _persistenceFolder = "";

            offset += xde_int.deserialize(src, ref _engine, offset);
            offset += xde_double.deserialize(src, ref _timeStep, offset);
            offset += xde_double.deserialize(src, ref _voxelsize, offset);
            offset += xde_double.deserialize(src, ref _LDMmax, offset);
            offset += xde_double.deserialize(src, ref _angleTolerance, offset);
            offset += xde_double.deserialize(src, ref _contactPenaltyStiffness, offset);
            offset += xde_double.deserialize(src, ref _unusedValue1, offset);
            offset += xde_double.deserialize(src, ref _unusedValue2, offset);
            offset += xde_int.deserialize(src, ref _gaussSeidelMinIter, offset);
            offset += xde_int.deserialize(src, ref _gaussSeidelMaxIter, offset);

            offset += xde_string.deserialize(src, ref _persistenceFolder, offset);

            /// <summary>
            /// XDE SOLVER fix
            /// </summary>
            if (xdeScene!=null)
            {
                // True when xde_gpu is the highest value in collision_solver.
                bool isXdeGPUDefined = Enum.GetValues(typeof(collision_solver)).Cast<collision_solver>().Max() == collision_solver.xde_gpu;

                if (isXdeGPUDefined)
                {
                    // With that ordering a stored xde_gpu becomes xde_cpu and a stored xde_ncp
                    // becomes xde_gpu; any other value passes through unchanged.
                    if (_engine == (int)collision_solver.xde_gpu)
                    {
                        _engine = (int)collision_solver.xde_cpu;
                    }
                    else if (_engine == (int)collision_solver.xde_ncp)
                    {
                        _engine = (int)collision_solver.xde_gpu;
                    }
                }

                xdeScene.engine = (collision_solver)_engine;
                xdeScene.timeStep = _timeStep;
                xdeScene.voxelSize = _voxelsize;
                xdeScene.LMDmax = _LDMmax;
                xdeScene.angleTolerance = _angleTolerance;
                xdeScene.contactPenaltyStiffness = _contactPenaltyStiffness;
                xdeScene.gaussSeidelMinIter = _gaussSeidelMinIter;
                xdeScene.gaussSeidelMaxIter = _gaussSeidelMaxIter;
                xdeScene.persistenceSceneCustomSubFolder = _persistenceFolder;

                // Runs after every field is assigned, so the check sees the values just loaded.
                XdeCoreSerializer.Utils.CheckSolverParameters(xdeScene);
            }
          

            // Collision rule
            XdeCollisionRuleSet ruleSet = xdeScene?.GetComponent<XdeCollisionRuleSet>();
            // With a null scene the ?. above yields null, so the rule block is still read but
            // nothing is applied.
            bool hasRulesOnDisk = (ruleSet!=null);
            bool hasRules = false;
            offset += xde_bool.deserialize(src, ref hasRules, offset);
            if(hasRules)
            {
                int numberOfCGInfo = 0;
                offset += xde_int.deserialize(src, ref numberOfCGInfo, offset);
                // The group count is the square root of the entry count truncated to int: 9
                // entries give 3 groups, read as 3x3 pairs.
                int numberOfGroups = (int)Mathf.Sqrt((float)numberOfCGInfo);
                for(int i=0; i<numberOfGroups; i++)
                {
                    for(int j=0; j<numberOfGroups; j++)
                    {
                        int mode = 0;
                        bool dummy = false;
                        offset += xde_int.deserialize(src, ref mode, offset);
                        // Both values are read for every entry, even when the scene has no rule
                        // set, so offset stays aligned; the bool serves only to advance offset.
                        offset += xde_bool.deserialize(src, ref dummy, offset);
                        if(hasRulesOnDisk)
                        {
                            if(!Application.isPlaying)
                            {
                                // In editor mode, manual update of rules
                                CGInfo info = ruleSet.rules[0].GetInfo(i,j);
                                // When no CGInfo exists for this pair, a new one naming groups[i]
                                // and groups[j] is appended to infos before its mode is set.
                                if(info==null)
                                {
                                    info = new CGInfo();
                                    info.groupA = ruleSet.rules[0].groups[i];
                                    info.groupB = ruleSet.rules[0].groups[j];
                                    ruleSet.rules[0].infos.Add(info);
                                }
                                info.mode = (collision_mode) mode;
                            }
                            else
                            {
                                // During play state, uses functions already existing to update external reactions
                                ruleSet.SetInteractionMode(i,j,(collision_mode)mode);
                            }
                        }
                    }
                }
                if(hasRulesOnDisk)
                {
                    // CleanUp(false) runs once after the whole matrix has been applied, and only
                    // when the scene has a rule set.
                    ruleSet.rules[0].CleanUp(false);
                }
            }

            // The count covers every byte read, including rule entries that were read but not
            // applied to a scene without a rule set.
            return offset - oldOffset;
        }
    }
}
