/*
 * Writes and reads the solver settings of an XdeScene, together with the XdeCollisionRuleSet on
 * the same object, as one MessagePack array. Size and Serialize walk the same values in the same
 * order and always emit the version-6 layout, tagged with the number held in the static version
 * field. Size must report exactly the byte count that Serialize then writes into dest. Deserialize
 * reads the tag back and hands the rest of the array to one DeserializeVn reader, which knows one
 * older layout and maps its values onto the current XdeScene fields. Every method returns the
 * number of bytes it wrote or consumed, and the caller advances its own offset by that amount.
 */
using System;
using System.Linq;
using UnityEngine;

using xsm.serialization.msgpack;
using xde_types;
using xde_types.core;
using RalmeTor.Core;
using RalmeTor.Core.Collision;

namespace RalmeTor.Studio.SerializerV8
{
    /// <summary>
    /// Serializer for XdeScene; all three overrides take an offset into a shared byte buffer and
    /// return a byte count rather than a new position.
    /// </summary>
    public class XdeSceneSerializer : ComponentSerializer<XdeScene>
    {
        /// <summary>
        /// Tag written at the front of every record. Deserialize reads the stored tag into a local
        /// of the same name, so reading a file never changes this value. It must stay the number
        /// whose reader (DeserializeV6) matches the field order of Size and Serialize. Size passes
        /// it by ref because xde_int.size takes its argument by ref.
        /// </summary>
        private static int version = 6;

        public override bool IsSingleton()
        {
            return true;
        }

        /// <summary>
        /// Computes the length of Serialize's output without writing anything. It calls the
        /// matching size helper for every value in the same order Serialize writes them, so the two
        /// methods must change together or the reported size will not match the bytes written. A
        /// null scene yields only the header, the version and a false flag.
        /// </summary>
        public override int Size(XdeScene xdeScene)
        {
            int size = 0;
            bool exists = xdeScene != null;
            // The rule set is looked up on the scene's own object. The null-conditional keeps a
            // null scene from throwing, and a missing component is recorded as a false flag
            // followed by a nil.
            XdeCollisionRuleSet xdeCollisionRuleSet = xdeScene?.GetComponent<XdeCollisionRuleSet>();
            bool xdeCollisionRuleSetNotNull = xdeCollisionRuleSet != null;

            // Element count of the array. Version and the exists flag make 2. A present scene adds
            // 2 strings, 10 doubles, 2 ints, 2 bools and the rule set or nil, which is 17 more,
            // giving 19.
            size += xsm_headers.headerSize3(exists ? 19 : 2);
            size += xde_int.size(ref version);
            size += xde_bool.size(ref exists);
            if (!exists)
            {
                return size;
            }
            // The engine is stored by enum member name, not by number. DeserializeV5 and
            // DeserializeV6 match this text against collision_solver names, so renaming an enum
            // member makes files written before the rename fall back to the default solver when
            // loaded.
            string engine = xdeScene.engine.ToString();
            size += xde_string.size(ref engine);
            size += xde_double.size(ref xdeScene.timeStep);
            size += xde_double.size(ref xdeScene.voxelSize);
            size += xde_double.size(ref xdeScene.LMDmax);
            size += xde_double.size(ref xdeScene.angleTolerance);
            size += xde_double.size(ref xdeScene.contactPenaltyStiffness);
            size += xde_double.size(ref xdeScene.gaussSeidelLinearPositionTolerance);
            size += xde_double.size(ref xdeScene.gaussSeidelAngularPositionTolerance);
            size += xde_double.size(ref xdeScene.gaussSeidelLinearVelocityTolerance);
            size += xde_double.size(ref xdeScene.gaussSeidelAngularVelocityTolerance);
            size += xde_int.size(ref xdeScene.gaussSeidelMinIter);
            size += xde_int.size(ref xdeScene.gaussSeidelMaxIter);
            size += xde_string.size(ref xdeScene.persistenceSceneCustomSubFolder);
            size += xde_bool.size(ref xdeScene.enableAutoSleep);
            size += xde_double.size(ref xdeScene.autoSleepThreshold);
            // The flag is always followed by exactly one element, either the rule set or a nil, so
            // the array keeps its 19 entries either way.
            size += xde_bool.size(ref xdeCollisionRuleSetNotNull);
            if (xdeCollisionRuleSetNotNull)
            {
                size += XdeCollisionRuleSetSerializer.Size(xdeCollisionRuleSet);
            }
            else
            {
                size += xmp_nil.size();
            }

            return size;
        }

        /// <summary>
        /// Writes the version-6 layout into dest starting at offset and returns the number of bytes
        /// written. dest needs at least Size(xdeScene) bytes free from offset. Each helper returns
        /// the bytes it wrote, which moves offset forward, and begin lets the method return the
        /// total.
        /// </summary>
        public override int Serialize(byte[] dest, XdeScene xdeScene, int offset)
        {
            int begin = offset;
            bool exists = xdeScene != null;
            XdeCollisionRuleSet xdeCollisionRuleSet = xdeScene?.GetComponent<XdeCollisionRuleSet>();
            bool xdeCollisionRuleSetNotNull = xdeCollisionRuleSet != null;

            // Same element count as in Size: 2 for a null scene, 19 otherwise.
            offset += xsm_headers.serializeArrayHeader(dest, exists ? 19 : 2, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_bool.serialize(dest, exists, offset);
            if (!exists)
            {
                // A null scene ends after the false flag. When this record is read back,
                // DeserializeV6 stops after that flag and leaves the target scene untouched.
                return offset - begin;
            }
            // ToString gives the enum member name; this text is what the name lookup in
            // DeserializeV5 and DeserializeV6 compares against.
            offset += xde_string.serialize(dest, xdeScene.engine.ToString(), offset);
            offset += xde_double.serialize(dest, xdeScene.timeStep, offset);
            offset += xde_double.serialize(dest, xdeScene.voxelSize, offset);
            offset += xde_double.serialize(dest, xdeScene.LMDmax, offset);
            offset += xde_double.serialize(dest, xdeScene.angleTolerance, offset);
            offset += xde_double.serialize(dest, xdeScene.contactPenaltyStiffness, offset);
            // Four Gauss-Seidel tolerances are written here. Every older layout read below carries
            // only a linear and an angular tolerance.
            offset += xde_double.serialize(dest, xdeScene.gaussSeidelLinearPositionTolerance, offset);
            offset += xde_double.serialize(dest, xdeScene.gaussSeidelAngularPositionTolerance, offset);
            offset += xde_double.serialize(dest, xdeScene.gaussSeidelLinearVelocityTolerance, offset);
            offset += xde_double.serialize(dest, xdeScene.gaussSeidelAngularVelocityTolerance, offset);
            offset += xde_int.serialize(dest, xdeScene.gaussSeidelMinIter, offset);
            offset += xde_int.serialize(dest, xdeScene.gaussSeidelMaxIter, offset);
            offset += xde_string.serialize(dest, xdeScene.persistenceSceneCustomSubFolder, offset);
            offset += xde_bool.serialize(dest, xdeScene.enableAutoSleep, offset);
            offset += xde_double.serialize(dest, xdeScene.autoSleepThreshold, offset);
            // The presence flag comes before the rule-set block, and DeserializeV4 to V6 read it
            // first to decide between the rule-set reader and a nil.
            offset += xde_bool.serialize(dest, xdeCollisionRuleSetNotNull, offset);
            if (xdeCollisionRuleSetNotNull)
            {
                offset += XdeCollisionRuleSetSerializer.Serialize(dest, xdeCollisionRuleSet, offset);
            }
            else
            {
                offset += xmp_nil.serialize(dest, offset);
            }

            return offset - begin;
        }

        /// <summary>
        /// Fills an existing XdeScene from src and returns the bytes consumed; xdeScene may be
        /// null, in which case the readers still walk the whole record without applying it. The
        /// array header is read only to move past it, and the layout is chosen by the version tag
        /// alone.
        /// </summary>
        public override int Deserialize(byte[] src, XdeScene xdeScene, int offset)
        {
            int begin = offset;
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);
            // Local copy of the stored tag; it shadows the static field, so the version used for
            // writing is unaffected by loading.
            int version = -1;
            offset += xde_int.deserialize(src, ref version, offset);
            // Dispatch by stored tag. For example, a tag of 3 selects DeserializeV3, which reads
            // the nbEngine count and the auto-sleep fields but the old square collision matrix.
            if (version == 6)
            {
                offset += DeserializeV6(src, xdeScene, offset);
            }
            else if (version == 5)
            {
                offset += DeserializeV5(src, xdeScene, offset);
            }
            else if (version == 4)
            {
                offset += DeserializeV4(src, xdeScene, offset);
            }
            else if (version == 3)
            {
                offset += DeserializeV3(src, xdeScene, offset);
            }
            else if (version == 2)
            {
                offset += DeserializeV2(src, xdeScene, offset);
            }
            else if (version == 1 || version == 0)
            {
                // Versions 0 and 1 share one byte layout and differ only in how the stored engine
                // number is remapped, so the boolean argument selects that remapping.
                offset += DeserializeV0(src, xdeScene, offset, version == 0);
            } else {
                // For any other tag an error is logged, nothing after the version is read, the
                // scene keeps its values, and the returned count covers only the header and the
                // version.
                Debug.LogError($"Cannot deserialize XdeScene : version {version} not supported");
            }
            return offset - begin;
        }

        /// <summary>
        /// Reads the version 0 and 1 layout: exists flag, engine as an int, five doubles, two
        /// Gauss-Seidel tolerances, minimum and maximum iterations, subfolder, then a square
        /// collision matrix. All values are read even when xdeScene is null, so the returned count
        /// covers the whole record.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeScene xdeScene, int offset, bool isVersion0)
        {
            int begin = offset;
            bool exists = true;
            offset += xde_bool.deserialize(src, ref exists, offset);
            if (!exists)
            {
                return offset - begin;
            }
            // Values go into locals first, so the scene is not touched until the whole scalar
            // block has been read and the engine number remapped.
            int engine = 0;
            double timeStep = 0;
            double voxelSize = 0;
            double LMDmax = 0;
            double angleTolerance = 0;
            double contactPenaltyStiffness = 0;
            double gaussSeidelLinearTolerance = 0;
            double gaussSeidelAngularTolerance = 0;
            int gaussSeidelMinIter = 0;
            int gaussSeidelMaxIter = 0;
            string subfolder = "";

            offset += xde_int.deserialize(src, ref engine, offset);
            offset += xde_double.deserialize(src, ref timeStep, offset);
            offset += xde_double.deserialize(src, ref voxelSize, offset);
            offset += xde_double.deserialize(src, ref LMDmax, offset);
            offset += xde_double.deserialize(src, ref angleTolerance, offset);
            offset += xde_double.deserialize(src, ref contactPenaltyStiffness, offset);
            // This layout has only a linear and an angular tolerance. They are read to keep later
            // fields aligned but never assigned, so the scene keeps its current four tolerance
            // values.
            offset += xde_double.deserialize(src, ref gaussSeidelLinearTolerance, offset);
            offset += xde_double.deserialize(src, ref gaussSeidelAngularTolerance, offset);
            offset += xde_int.deserialize(src, ref gaussSeidelMinIter, offset);
            offset += xde_int.deserialize(src, ref gaussSeidelMaxIter, offset);
            offset += xde_string.deserialize(src, ref subfolder, offset);
            if (xdeScene != null)
            {
                // nbSolvers is the largest collision_solver value cast to int, not a count of
                // members. The branches below compare it with fixed numbers to translate engine
                // numbers stored under an older enum numbering.
                int nbSolvers = (int) Enum.GetValues(typeof(collision_solver)).Cast<collision_solver>().Max();
                // Version 0 against a current maximum of 1: a stored 2 becomes 1 and a stored 1
                // becomes 0. For example, a file saying 2 loads as solver 1, while 0 is kept.
                if (isVersion0 && nbSolvers == 1)
                {
                    if (engine == 2)
                    {
                        engine = 1;
                    }
                    else if (engine == 1)
                    {
                        engine = 0;
                    }
                }
                else if (!isVersion0 && nbSolvers == 2)
                {
                    if (engine == 1)
                    {
                        engine = 2;
                    }
                }
                xdeScene.engine = (collision_solver)engine;
                xdeScene.timeStep = timeStep;
                xdeScene.voxelSize = voxelSize;
                xdeScene.LMDmax = LMDmax;
                xdeScene.angleTolerance = angleTolerance;
                xdeScene.contactPenaltyStiffness = contactPenaltyStiffness;
                xdeScene.gaussSeidelMinIter = gaussSeidelMinIter;
                xdeScene.gaussSeidelMaxIter = gaussSeidelMaxIter;
                xdeScene.persistenceSceneCustomSubFolder = subfolder;
                // Called after every field has been set, so it sees the final values including the
                // remapped engine.
                XdeCoreSerializer.Utils.CheckSolverParameters(xdeScene);
            }

            XdeCollisionRuleSet xdeCollisionRuleSet = xdeScene?.GetComponent<XdeCollisionRuleSet>();
            bool xdeCollisionRuleSetNotNull = xdeCollisionRuleSet != null;
            bool unknownCollisionRuleSet = false;
            int unknownCollisionRuleSetLength = 0;
            // The old collision data is a flag and a length, then that many entries of an int mode
            // and a bool. The flag and each entry's bool are read only to move the offset.
            offset += xde_bool.deserialize(src, ref unknownCollisionRuleSet, offset);
            offset += xde_int.deserialize(src, ref unknownCollisionRuleSetLength, offset);
            // The matrix is treated as square. A length of 9 gives 3 lines and a 3 by 3 loop that
            // reads all 9 entries, with i and j used as group indices.
            int unknownCollisionRuleSetLines = (int) Mathf.Sqrt(unknownCollisionRuleSetLength);

            for (int i = 0; i < unknownCollisionRuleSetLines; ++i)
            {
                for (int j = 0; j < unknownCollisionRuleSetLines; ++j)
                {
                    int mode = 0;
                    bool unknownCollisionInfoMbLocalContact = false;
                    offset += xde_int.deserialize(src, ref mode, offset);
                    offset += xde_bool.deserialize(src, ref unknownCollisionInfoMbLocalContact, offset);
                    // Entries are read even when the scene has no rule set, so the offset still
                    // ends after the whole matrix.
                    if (xdeCollisionRuleSetNotNull)
                    {
                        // Outside play mode the mode is written straight into the info list of
                        // rules[0], creating a CGInfo for groups[i] and groups[j] when GetInfo(i,
                        // j) returns null. During play SetInteractionMode on the rule set is used
                        // instead. rules[0] and groups[i], groups[j] are indexed without checks,
                        // so the rule set must already hold at least as many groups as the matrix
                        // has lines.
                        if (!Application.isPlaying)
                        {
                            CGInfo cgInfo = xdeCollisionRuleSet.rules[0].GetInfo(i, j);
                            if (cgInfo == null)
                            {
                                cgInfo = new CGInfo();
                                cgInfo.groupA = xdeCollisionRuleSet.rules[0].groups[i];
                                cgInfo.groupB = xdeCollisionRuleSet.rules[0].groups[j];
                                xdeCollisionRuleSet.rules[0].infos.Add(cgInfo);
                            }
                            cgInfo.mode = (collision_mode)mode;
                        }
                        else
                        {
                            xdeCollisionRuleSet.SetInteractionMode(i, j, (collision_mode)mode);
                        }
                    }
                }
            }
            if (xdeCollisionRuleSetNotNull)
            {
                // Runs once, after the whole matrix has been applied, in both edit and play mode.
                xdeCollisionRuleSet.rules[0].CleanUp(false);
            }

            return offset - begin;
        }

        /// <summary>
        /// Same layout as versions 0 and 1 but with an extra nbEngine int before the engine number.
        /// The remap compares that stored value with the current maximum enum value instead of
        /// relying on the version number.
        /// </summary>
        private static int DeserializeV2(byte[] src, XdeScene xdeScene, int offset)
        {
            int begin = offset;
            bool exists = true;
            offset += xde_bool.deserialize(src, ref exists, offset);
            if (!exists)
            {
                return offset - begin;
            }
            int nbEngine = 0;
            int engine = 0;
            double timeStep = 0;
            double voxelSize = 0;
            double LMDmax = 0;
            double angleTolerance = 0;
            double contactPenaltyStiffness = 0;
            double gaussSeidelLinearTolerance = 0;
            double gaussSeidelAngularTolerance = 0;
            int gaussSeidelMinIter = 0;
            int gaussSeidelMaxIter = 0;
            string subfolder = "";

            // nbEngine is read first because it precedes the engine number in this layout.
            offset += xde_int.deserialize(src, ref nbEngine, offset);
            offset += xde_int.deserialize(src, ref engine, offset);
            offset += xde_double.deserialize(src, ref timeStep, offset);
            offset += xde_double.deserialize(src, ref voxelSize, offset);
            offset += xde_double.deserialize(src, ref LMDmax, offset);
            offset += xde_double.deserialize(src, ref angleTolerance, offset);
            offset += xde_double.deserialize(src, ref contactPenaltyStiffness, offset);
            offset += xde_double.deserialize(src, ref gaussSeidelLinearTolerance, offset);
            offset += xde_double.deserialize(src, ref gaussSeidelAngularTolerance, offset);
            offset += xde_int.deserialize(src, ref gaussSeidelMinIter, offset);
            offset += xde_int.deserialize(src, ref gaussSeidelMaxIter, offset);
            offset += xde_string.deserialize(src, ref subfolder, offset);
            if (xdeScene != null)
            {
                int nbSolvers = (int) Enum.GetValues(typeof(collision_solver)).Cast<collision_solver>().Max();
                // If the stored nbEngine exceeds the current maximum, 2 becomes 1 and 1 becomes 0.
                // For example, nbEngine 2 against a maximum of 1 turns engine 2 into 1.
                if (nbEngine > nbSolvers)
                {
                    if (engine == 2)
                    {
                        engine = 1;
                    }
                    else if (engine == 1)
                    {
                        engine = 0;
                    }
                }
                else if (nbEngine < nbSolvers && engine == 1)
                {
                    engine = 2;
                }
                xdeScene.engine = (collision_solver)engine;
                xdeScene.timeStep = timeStep;
                xdeScene.voxelSize = voxelSize;
                xdeScene.LMDmax = LMDmax;
                xdeScene.angleTolerance = angleTolerance;
                xdeScene.contactPenaltyStiffness = contactPenaltyStiffness;
                xdeScene.gaussSeidelMinIter = gaussSeidelMinIter;
                xdeScene.gaussSeidelMaxIter = gaussSeidelMaxIter;
                xdeScene.persistenceSceneCustomSubFolder = subfolder;
                // Runs after all assignments and the engine remap, as in DeserializeV0.
                XdeCoreSerializer.Utils.CheckSolverParameters(xdeScene);
            }

            // The collision matrix is read and applied exactly as in DeserializeV0, including the
            // unchecked indexing of rules[0] and its groups.
            XdeCollisionRuleSet xdeCollisionRuleSet = xdeScene?.GetComponent<XdeCollisionRuleSet>();
            bool xdeCollisionRuleSetNotNull = xdeCollisionRuleSet != null;
            bool unknownCollisionRuleSet = false;
            int unknownCollisionRuleSetLength = 0;
            offset += xde_bool.deserialize(src, ref unknownCollisionRuleSet, offset);
            offset += xde_int.deserialize(src, ref unknownCollisionRuleSetLength, offset);
            int unknownCollisionRuleSetLines = (int) Mathf.Sqrt(unknownCollisionRuleSetLength);

            for (int i = 0; i < unknownCollisionRuleSetLines; ++i)
            {
                for (int j = 0; j < unknownCollisionRuleSetLines; ++j)
                {
                    int mode = 0;
                    bool unknownCollisionInfoMbLocalContact = false;
                    offset += xde_int.deserialize(src, ref mode, offset);
                    offset += xde_bool.deserialize(src, ref unknownCollisionInfoMbLocalContact, offset);
                    if (xdeCollisionRuleSetNotNull)
                    {
                        if (!Application.isPlaying)
                        {
                            CGInfo cgInfo = xdeCollisionRuleSet.rules[0].GetInfo(i, j);
                            if (cgInfo == null)
                            {
                                cgInfo = new CGInfo();
                                cgInfo.groupA = xdeCollisionRuleSet.rules[0].groups[i];
                                cgInfo.groupB = xdeCollisionRuleSet.rules[0].groups[j];
                                xdeCollisionRuleSet.rules[0].infos.Add(cgInfo);
                            }
                            cgInfo.mode = (collision_mode)mode;
                        }
                        else
                        {
                            xdeCollisionRuleSet.SetInteractionMode(i, j, (collision_mode)mode);
                        }
                    }
                }
            }
            if (xdeCollisionRuleSetNotNull)
            {
                xdeCollisionRuleSet.rules[0].CleanUp(false);
            }

            return offset - begin;
        }

        /// <summary>
        /// Version 2 layout plus an auto-sleep flag and threshold after the subfolder. Unlike the
        /// older readers, these two values are applied to the scene.
        /// </summary>
        private static int DeserializeV3(byte[] src, XdeScene xdeScene, int offset)
        {
            int begin = offset;
            bool exists = true;
            offset += xde_bool.deserialize(src, ref exists, offset);
            if (!exists)
            {
                return offset - begin;
            }
            int nbEngine = 0;
            int engine = 0;
            double timeStep = 0;
            double voxelSize = 0;
            double LMDmax = 0;
            double angleTolerance = 0;
            double contactPenaltyStiffness = 0;
            double gaussSeidelLinearTolerance = 0;
            double gaussSeidelAngularTolerance = 0;
            int gaussSeidelMinIter = 0;
            int gaussSeidelMaxIter = 0;
            string subfolder = "";
            bool customAutoSleep = false;
            double autoSleepThreshold = 0;

            offset += xde_int.deserialize(src, ref nbEngine, offset);
            offset += xde_int.deserialize(src, ref engine, offset);
            offset += xde_double.deserialize(src, ref timeStep, offset);
            offset += xde_double.deserialize(src, ref voxelSize, offset);
            offset += xde_double.deserialize(src, ref LMDmax, offset);
            offset += xde_double.deserialize(src, ref angleTolerance, offset);
            offset += xde_double.deserialize(src, ref contactPenaltyStiffness, offset);
            offset += xde_double.deserialize(src, ref gaussSeidelLinearTolerance, offset);
            offset += xde_double.deserialize(src, ref gaussSeidelAngularTolerance, offset);
            offset += xde_int.deserialize(src, ref gaussSeidelMinIter, offset);
            offset += xde_int.deserialize(src, ref gaussSeidelMaxIter, offset);
            offset += xde_string.deserialize(src, ref subfolder, offset);
            // The auto-sleep fields come last in the scalar block, before the collision data.
            offset += xde_bool.deserialize(src, ref customAutoSleep, offset);
            offset += xde_double.deserialize(src, ref autoSleepThreshold, offset);
            if (xdeScene != null)
            {
                // Same nbEngine-based engine remap as in DeserializeV2.
                int nbSolvers = (int) Enum.GetValues(typeof(collision_solver)).Cast<collision_solver>().Max();
                if (nbEngine > nbSolvers)
                {
                    if (engine == 2)
                    {
                        engine = 1;
                    }
                    else if (engine == 1)
                    {
                        engine = 0;
                    }
                }
                else if (nbEngine < nbSolvers && engine == 1)
                {
                    engine = 2;
                }
                xdeScene.engine = (collision_solver)engine;
                xdeScene.timeStep = timeStep;
                xdeScene.voxelSize = voxelSize;
                xdeScene.LMDmax = LMDmax;
                xdeScene.angleTolerance = angleTolerance;
                xdeScene.contactPenaltyStiffness = contactPenaltyStiffness;
                xdeScene.gaussSeidelMinIter = gaussSeidelMinIter;
                xdeScene.gaussSeidelMaxIter = gaussSeidelMaxIter;
                xdeScene.persistenceSceneCustomSubFolder = subfolder;
                // Auto-sleep values are assigned before CheckSolverParameters, so it sees them
                // too.
                xdeScene.enableAutoSleep = customAutoSleep;
                xdeScene.autoSleepThreshold = autoSleepThreshold;
                XdeCoreSerializer.Utils.CheckSolverParameters(xdeScene);
            }

            // Still the old square collision matrix, handled as in DeserializeV0.
            XdeCollisionRuleSet xdeCollisionRuleSet = xdeScene?.GetComponent<XdeCollisionRuleSet>();
            bool xdeCollisionRuleSetNotNull = xdeCollisionRuleSet != null;
            bool unknownCollisionRuleSet = false;
            int unknownCollisionRuleSetLength = 0;
            offset += xde_bool.deserialize(src, ref unknownCollisionRuleSet, offset);
            offset += xde_int.deserialize(src, ref unknownCollisionRuleSetLength, offset);
            int unknownCollisionRuleSetLines = (int) Mathf.Sqrt(unknownCollisionRuleSetLength);

            for (int i = 0; i < unknownCollisionRuleSetLines; ++i)
            {
                for (int j = 0; j < unknownCollisionRuleSetLines; ++j)
                {
                    int mode = 0;
                    bool unknownCollisionInfoMbLocalContact = false;
                    offset += xde_int.deserialize(src, ref mode, offset);
                    offset += xde_bool.deserialize(src, ref unknownCollisionInfoMbLocalContact, offset);
                    if (xdeCollisionRuleSetNotNull)
                    {
                        if (!Application.isPlaying)
                        {
                            CGInfo cgInfo = xdeCollisionRuleSet.rules[0].GetInfo(i, j);
                            if (cgInfo == null)
                            {
                                cgInfo = new CGInfo();
                                cgInfo.groupA = xdeCollisionRuleSet.rules[0].groups[i];
                                cgInfo.groupB = xdeCollisionRuleSet.rules[0].groups[j];
                                xdeCollisionRuleSet.rules[0].infos.Add(cgInfo);
                            }
                            cgInfo.mode = (collision_mode)mode;
                        }
                        else
                        {
                            xdeCollisionRuleSet.SetInteractionMode(i, j, (collision_mode)mode);
                        }
                    }
                }
            }
            if (xdeCollisionRuleSetNotNull)
            {
                xdeCollisionRuleSet.rules[0].CleanUp(false);
            }

            return offset - begin;
        }

        /// <summary>
        /// Same scalar block as version 3. The collision rules are stored the way Serialize writes
        /// them now: a presence flag followed by the rule set or a nil.
        /// </summary>
        private static int DeserializeV4(byte[] src, XdeScene xdeScene, int offset)
        {
            int begin = offset;
            bool exists = true;
            offset += xde_bool.deserialize(src, ref exists, offset);
            if (!exists)
            {
                return offset - begin;
            }
            int nbEngine = 0;
            int engine = 0;
            double timeStep = 0;
            double voxelSize = 0;
            double LMDmax = 0;
            double angleTolerance = 0;
            double contactPenaltyStiffness = 0;
            double gaussSeidelLinearTolerance = 0;
            double gaussSeidelAngularTolerance = 0;
            int gaussSeidelMinIter = 0;
            int gaussSeidelMaxIter = 0;
            string subfolder = "";
            bool customAutoSleep = false;
            double autoSleepThreshold = 0;

            offset += xde_int.deserialize(src, ref nbEngine, offset);
            offset += xde_int.deserialize(src, ref engine, offset);
            offset += xde_double.deserialize(src, ref timeStep, offset);
            offset += xde_double.deserialize(src, ref voxelSize, offset);
            offset += xde_double.deserialize(src, ref LMDmax, offset);
            offset += xde_double.deserialize(src, ref angleTolerance, offset);
            offset += xde_double.deserialize(src, ref contactPenaltyStiffness, offset);
            offset += xde_double.deserialize(src, ref gaussSeidelLinearTolerance, offset);
            offset += xde_double.deserialize(src, ref gaussSeidelAngularTolerance, offset);
            offset += xde_int.deserialize(src, ref gaussSeidelMinIter, offset);
            offset += xde_int.deserialize(src, ref gaussSeidelMaxIter, offset);
            // The two tolerances below are read only for alignment and not assigned, as in
            // DeserializeV0.
            offset += xde_string.deserialize(src, ref subfolder, offset);
            offset += xde_bool.deserialize(src, ref customAutoSleep, offset);
            offset += xde_double.deserialize(src, ref autoSleepThreshold, offset);
            if (xdeScene != null)
            {
                int nbSolvers = (int) Enum.GetValues(typeof(collision_solver)).Cast<collision_solver>().Max();
                if (nbEngine > nbSolvers)
                {
                    if (engine == 2)
                    {
                        engine = 1;
                    }
                    else if (engine == 1)
                    {
                        engine = 0;
                    }
                }
                else if (nbEngine < nbSolvers && engine == 1)
                {
                    engine = 2;
                }
                xdeScene.engine = (collision_solver)engine;
                xdeScene.timeStep = timeStep;
                xdeScene.voxelSize = voxelSize;
                xdeScene.LMDmax = LMDmax;
                xdeScene.angleTolerance = angleTolerance;
                xdeScene.contactPenaltyStiffness = contactPenaltyStiffness;
                xdeScene.gaussSeidelMinIter = gaussSeidelMinIter;
                xdeScene.gaussSeidelMaxIter = gaussSeidelMaxIter;
                xdeScene.persistenceSceneCustomSubFolder = subfolder;
                xdeScene.enableAutoSleep = customAutoSleep;
                xdeScene.autoSleepThreshold = autoSleepThreshold;
                XdeCoreSerializer.Utils.CheckSolverParameters(xdeScene);
            }

            // The rule set found on the scene is null when either the scene or the component is
            // absent, and it is passed on in that state.
            XdeCollisionRuleSet xdeCollisionRuleSet = xdeScene?.GetComponent<XdeCollisionRuleSet>();
            bool unknownCollisionRuleSet = false;
            offset += xde_bool.deserialize(src, ref unknownCollisionRuleSet, offset);
            // True hands the rest of the block to XdeCollisionRuleSetSerializer.Deserialize. False
            // consumes the nil placeholder that Serialize writes in its place.
            if (unknownCollisionRuleSet)
            {
                offset += XdeCollisionRuleSetSerializer.Deserialize(src, xdeCollisionRuleSet, offset);
            }
            else
            {
                offset += xmp_nil.deserialize(src, offset);
            }

            return offset - begin;
        }

        /// <summary>
        /// First layout that stores the engine by name, so no nbEngine value and no numeric
        /// remapping are needed. It still carries only two Gauss-Seidel tolerances.
        /// </summary>
        private static int DeserializeV5(byte[] src, XdeScene xdeScene, int offset)
        {
            int begin = offset;
            bool exists = true;
            offset += xde_bool.deserialize(src, ref exists, offset);
            if (!exists)
            {
                return offset - begin;
            }
            string engine = "";
            double timeStep = 0;
            double voxelSize = 0;
            double LMDmax = 0;
            double angleTolerance = 0;
            double contactPenaltyStiffness = 0;
            double gaussSeidelLinearTolerance = 0;
            double gaussSeidelAngularTolerance = 0;
            int gaussSeidelMinIter = 0;
            int gaussSeidelMaxIter = 0;
            string subfolder = "";
            bool customAutoSleep = false;
            double autoSleepThreshold = 0;

            // The engine name is read as a string; it is resolved against the enum only if a scene
            // is given.
            offset += xde_string.deserialize(src, ref engine, offset);
            offset += xde_double.deserialize(src, ref timeStep, offset);
            offset += xde_double.deserialize(src, ref voxelSize, offset);
            offset += xde_double.deserialize(src, ref LMDmax, offset);
            offset += xde_double.deserialize(src, ref angleTolerance, offset);
            offset += xde_double.deserialize(src, ref contactPenaltyStiffness, offset);
            // Two tolerances read for alignment and not assigned; the scene keeps its four current
            // tolerance values.
            offset += xde_double.deserialize(src, ref gaussSeidelLinearTolerance, offset);
            offset += xde_double.deserialize(src, ref gaussSeidelAngularTolerance, offset);
            offset += xde_int.deserialize(src, ref gaussSeidelMinIter, offset);
            offset += xde_int.deserialize(src, ref gaussSeidelMaxIter, offset);
            offset += xde_string.deserialize(src, ref subfolder, offset);
            offset += xde_bool.deserialize(src, ref customAutoSleep, offset);
            offset += xde_double.deserialize(src, ref autoSleepThreshold, offset);
            if (xdeScene != null)
            {
                bool foundEngine = false;
                // The stored name is compared with ToString of every collision_solver member, and
                // the loop does not stop at the first match. If no member matches, for example an
                // empty or renamed engine string, the fallback below applies.
                foreach (collision_solver col in Enum.GetValues(typeof(collision_solver)).Cast<collision_solver>())
                {
                    if (col.ToString() == engine)
                    {
                        foundEngine = true;
                        xdeScene.engine = col;
                    }
                }
                xdeScene.timeStep = timeStep;
                xdeScene.voxelSize = voxelSize;
                xdeScene.LMDmax = LMDmax;
                xdeScene.angleTolerance = angleTolerance;
                xdeScene.contactPenaltyStiffness = contactPenaltyStiffness;
                xdeScene.gaussSeidelMinIter = gaussSeidelMinIter;
                xdeScene.gaussSeidelMaxIter = gaussSeidelMaxIter;
                xdeScene.persistenceSceneCustomSubFolder = subfolder;
                xdeScene.enableAutoSleep = customAutoSleep;
                xdeScene.autoSleepThreshold = autoSleepThreshold;
                // The fallback runs after the other fields are set, giving
                // LEAST_MOVEMENT_DIRECTION and an error log naming the unknown engine string.
                if (!foundEngine)
                {
                    xdeScene.engine = collision_solver.LEAST_MOVEMENT_DIRECTION;
                    Debug.LogError("Engine " + engine + " is unknown. Using LMD by default");
                }
                // Runs after the fallback, so it sees the engine that was finally chosen.
                XdeCoreSerializer.Utils.CheckSolverParameters(xdeScene);
            }

            // Collision rules are read as in DeserializeV4.
            XdeCollisionRuleSet xdeCollisionRuleSet = xdeScene?.GetComponent<XdeCollisionRuleSet>();
            bool unknownCollisionRuleSet = false;
            offset += xde_bool.deserialize(src, ref unknownCollisionRuleSet, offset);
            if (unknownCollisionRuleSet)
            {
                offset += XdeCollisionRuleSetSerializer.Deserialize(src, xdeCollisionRuleSet, offset);
            }
            else
            {
                offset += xmp_nil.deserialize(src, offset);
            }

            return offset - begin;
        }

        /// <summary>
        /// Reader for the layout Size and Serialize produce: the 19-element array with four
        /// Gauss-Seidel tolerances, all of which are applied. Its field order must match Serialize
        /// exactly, because the version 6 tag that Serialize writes selects this method.
        /// </summary>
        private static int DeserializeV6(byte[] src, XdeScene xdeScene, int offset)
        {
            int begin = offset;
            bool exists = true;
            offset += xde_bool.deserialize(src, ref exists, offset);
            if (!exists)
            {
                return offset - begin;
            }
            string engine = "";
            double timeStep = 0;
            double voxelSize = 0;
            double LMDmax = 0;
            double angleTolerance = 0;
            double contactPenaltyStiffness = 0;
            double gaussSeidelLinearPositionTolerance = 0;
            double gaussSeidelAngularPositionTolerance = 0;
            double gaussSeidelLinearVelocityTolerance = 0;
            double gaussSeidelAngularVelocityTolerance = 0;
            int gaussSeidelMinIter = 0;
            int gaussSeidelMaxIter = 0;
            string subfolder = "";
            bool customAutoSleep = false;
            double autoSleepThreshold = 0;

            // Fields are read in the same order Serialize writes them, starting with the engine
            // name.
            offset += xde_string.deserialize(src, ref engine, offset);
            offset += xde_double.deserialize(src, ref timeStep, offset);
            offset += xde_double.deserialize(src, ref voxelSize, offset);
            offset += xde_double.deserialize(src, ref LMDmax, offset);
            offset += xde_double.deserialize(src, ref angleTolerance, offset);
            offset += xde_double.deserialize(src, ref contactPenaltyStiffness, offset);
            offset += xde_double.deserialize(src, ref gaussSeidelLinearPositionTolerance, offset);
            offset += xde_double.deserialize(src, ref gaussSeidelAngularPositionTolerance, offset);
            offset += xde_double.deserialize(src, ref gaussSeidelLinearVelocityTolerance, offset);
            offset += xde_double.deserialize(src, ref gaussSeidelAngularVelocityTolerance, offset);
            offset += xde_int.deserialize(src, ref gaussSeidelMinIter, offset);
            offset += xde_int.deserialize(src, ref gaussSeidelMaxIter, offset);
            offset += xde_string.deserialize(src, ref subfolder, offset);
            offset += xde_bool.deserialize(src, ref customAutoSleep, offset);
            offset += xde_double.deserialize(src, ref autoSleepThreshold, offset);
            if (xdeScene != null)
            {
                bool foundEngine = false;
                // Name lookup with LEAST_MOVEMENT_DIRECTION fallback, as in DeserializeV5.
                foreach (collision_solver col in Enum.GetValues(typeof(collision_solver)).Cast<collision_solver>())
                {
                    if (col.ToString() == engine)
                    {
                        foundEngine = true;
                        xdeScene.engine = col;
                    }
                }
                xdeScene.timeStep = timeStep;
                xdeScene.voxelSize = voxelSize;
                xdeScene.LMDmax = LMDmax;
                xdeScene.angleTolerance = angleTolerance;
                xdeScene.contactPenaltyStiffness = contactPenaltyStiffness;
                // This is the only reader that assigns the four separate position and velocity
                // tolerances.
                xdeScene.gaussSeidelLinearPositionTolerance = gaussSeidelLinearPositionTolerance;
                xdeScene.gaussSeidelAngularPositionTolerance = gaussSeidelAngularPositionTolerance;
                xdeScene.gaussSeidelLinearVelocityTolerance = gaussSeidelLinearVelocityTolerance;
                xdeScene.gaussSeidelAngularVelocityTolerance = gaussSeidelAngularVelocityTolerance;
                xdeScene.gaussSeidelMinIter = gaussSeidelMinIter;
                xdeScene.gaussSeidelMaxIter = gaussSeidelMaxIter;
                xdeScene.persistenceSceneCustomSubFolder = subfolder;
                xdeScene.enableAutoSleep = customAutoSleep;
                xdeScene.autoSleepThreshold = autoSleepThreshold;
                if (!foundEngine)
                {
                    xdeScene.engine = collision_solver.LEAST_MOVEMENT_DIRECTION;
                    Debug.LogError("Engine " + engine + " is unknown. Using LMD by default");
                }
                // Validation runs last, after the engine fallback and all other assignments.
                XdeCoreSerializer.Utils.CheckSolverParameters(xdeScene);
            }

            // Collision rules are read as in DeserializeV4, matching the flag and block order of
            // Serialize.
            XdeCollisionRuleSet xdeCollisionRuleSet = xdeScene?.GetComponent<XdeCollisionRuleSet>();
            bool unknownCollisionRuleSet = false;
            offset += xde_bool.deserialize(src, ref unknownCollisionRuleSet, offset);
            if (unknownCollisionRuleSet)
            {
                offset += XdeCollisionRuleSetSerializer.Deserialize(src, xdeCollisionRuleSet, offset);
            }
            else
            {
                offset += xmp_nil.deserialize(src, offset);
            }

            // The byte count includes the rule-set block or the nil placeholder, so it ends at the
            // end of the record.
            return offset - begin;
        }
    }
}
