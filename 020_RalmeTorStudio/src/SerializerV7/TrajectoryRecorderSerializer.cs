/*
 * Saves a TrajectoryRecorder as a version header, references to its body, velocity monitor, data
 * and displayer, and the recordAtStart flag. Deserialize accepts versions 0 to 3. The three older
 * readers rebuild the links themselves: they find or add TrajectoryData and TrajectoryDisplayer on
 * the same GameObject, resolve saved ids through SceneSerializer.oldUidToNewGO, and read the
 * displayer's width and color inline. Versions 1 and 2 also carry the recorded states. Version 3,
 * the current one, stores only component references and the flag, with no states or display
 * settings of its own.
 */
using UnityEngine;

using RalmeTor.Core;
using RalmeTor.Core.Monitoring;
using xde_types;

namespace RalmeTor.Studio.SerializerV7
{
    public class TrajectoryRecorderSerializer : SerializerV8.ComponentSerializer<TrajectoryRecorder>
    {
        public override int Size(TrajectoryRecorder recorder)
        {
            int size = 0;
            size += xde_int.size(ref version);
            // Each reference is sized through ComponentIdSerializer in the same order Serialize
            // writes them, which is also the order DeserializeV3 reads them.
            size += ComponentIdSerializer.Size(recorder.body);
            size += ComponentIdSerializer.Size(recorder.velocityMonitor);
            size += ComponentIdSerializer.Size(recorder.data);
            size += ComponentIdSerializer.Size(recorder.displayer);
            size += xde_bool.size(ref recorder.recordAtStart);

            return size;
        }

        public override int Serialize(byte[] dest, TrajectoryRecorder recorder, int offset)
        {
            int offset_init = offset;

            offset += xde_int.serialize(dest, version, offset);
            offset += ComponentIdSerializer.Serialize(dest, recorder.body, offset);
            offset += ComponentIdSerializer.Serialize(dest, recorder.velocityMonitor, offset);
            offset += ComponentIdSerializer.Serialize(dest, recorder.data, offset);
            offset += ComponentIdSerializer.Serialize(dest, recorder.displayer, offset);
            offset += xde_bool.serialize(dest, recorder.recordAtStart, offset);

            return offset - offset_init;
        }

        public override int Deserialize(byte[] src, TrajectoryRecorder recorder, int offset)
        {
            int offset_init = offset;

            int versionNumber = 0;
            offset += xde_int.deserialize(src, ref versionNumber, offset);

            // Each version keeps its own reader because the byte layouts differ; any other value
            // is logged and only the header is consumed.
            if (versionNumber == 0)
            {
                offset += DeserializeV0(src, recorder, offset);
            }
            else if (versionNumber == 1)
            {
                offset += DeserializeV1(src, recorder, offset);
            }
            else if (versionNumber == 2)
            {
                offset += DeserializeV2(src, recorder, offset);
            }
            else if (versionNumber == 3)
            {
                offset += DeserializeV3(src, recorder, offset);
            }
            else
                Debug.LogError("Cannot deserialize TrajectoryRecorder : version " + versionNumber + " not supported");

            return offset - offset_init;
        }

        private static int DeserializeV0(byte[] src, TrajectoryRecorder comp, int offset)
        {
            int offset_init = offset;

            // The data and displayer components are found or created on the recorder's GameObject
            // before anything is read, because this layout holds no references to them and later
            // steps write into the displayer.
            TrajectoryData recorderData = comp.GetComponent<TrajectoryData>();
            if (recorderData == null)
            {
                recorderData = comp.gameObject.AddComponent<TrajectoryData>();
            }

            // The displayer is looked up separately; a GameObject that already has one keeps it
            // and does not gain a second.
            TrajectoryDisplayer recorderDisplayer = comp.GetComponent<TrajectoryDisplayer>();
            if (recorderDisplayer == null)
            {
                recorderDisplayer = comp.gameObject.AddComponent<TrajectoryDisplayer>();
            }
            
            comp.data = recorderData;
            comp.displayer = recorderDisplayer;
            // Pointing the displayer at the same component makes the recorder and the displayer
            // share one TrajectoryData.
            recorderDisplayer.data = recorderData;

            int oldTargetUid = 0;
            offset += xde_int.deserialize(src, ref oldTargetUid, offset);
            // A saved id that is absent from oldUidToNewGO leaves body unchanged and only logs a
            // message. The offset still advances past the int, so the following fields stay
            // aligned.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(oldTargetUid))
            {
                comp.body = SceneSerializer.oldUidToNewGO[oldTargetUid].transform;
            }
            else
                Debug.Log("There was a missing target reference when deserializing TrajectoryRecorder " + comp.name);

            // Both ids are read in sequence even when the first fails to resolve, which keeps the
            // offset on the byte layout.
            int oldTargetCenterOfMassUid = 0;
            offset += xde_int.deserialize(src, ref oldTargetCenterOfMassUid, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(oldTargetCenterOfMassUid))
            {
                // The velocity monitor is taken from the mapped object with GetComponent, so it
                // ends up null if that object has no XdeRigidBodyVelocityMonitor.
                comp.velocityMonitor = SceneSerializer.oldUidToNewGO[oldTargetCenterOfMassUid].GetComponent<XdeRigidBodyVelocityMonitor>();
            }
            else
                Debug.Log("There was a missing velocity target reference when deserializing TrajectoryRecorder " + comp.name);



            // Width and color are read straight into the displayer because this layout stores them
            // in the recorder's record. Version 0 has no states and no recordAtStart flag.
            offset += xde_float.deserialize(src, ref recorderDisplayer.trajWidth, offset);
            offset += MeshSerializer.Deserialize(src, ref recorderDisplayer.trajColor, offset);

            return offset - offset_init;
        }

        private static int DeserializeV1(byte[] src, TrajectoryRecorder recorder, int offset)
        {
            int offset_init = offset;

            TrajectoryData recorderData = recorder.GetComponent<TrajectoryData>();
            if (recorderData == null)
            {
                recorderData = recorder.gameObject.AddComponent<TrajectoryData>();
            }

            TrajectoryDisplayer recorderDisplayer = recorder.GetComponent<TrajectoryDisplayer>();
            if (recorderDisplayer == null)
            {
                recorderDisplayer = recorder.gameObject.AddComponent<TrajectoryDisplayer>();
            }

            recorder.data = recorderData;
            recorder.displayer = recorderDisplayer;
            recorderDisplayer.data = recorderData;

            int oldTargetUid = 0;
            offset += xde_int.deserialize(src, ref oldTargetUid, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(oldTargetUid))
            {
                recorder.body = SceneSerializer.oldUidToNewGO[oldTargetUid].transform;
            }
            else
                Debug.Log("There was a missing target reference when deserializing TrajectoryRecorder " + recorder.name);

            int oldTargetCenterOfMassUid = 0;
            offset += xde_int.deserialize(src, ref oldTargetCenterOfMassUid, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(oldTargetCenterOfMassUid))
            {
                recorder.velocityMonitor = SceneSerializer.oldUidToNewGO[oldTargetCenterOfMassUid].GetComponent<XdeRigidBodyVelocityMonitor>();
            }
            else
                Debug.Log("There was a missing velocity target reference when deserializing TrajectoryRecorder " + recorder.name);



            offset += xde_float.deserialize(src, ref recorderDisplayer.trajWidth, offset);
            offset += MeshSerializer.Deserialize(src, ref recorderDisplayer.trajColor, offset);



            // Version 1 adds the recorded states after the color: a count, then for each state a
            // position, three orientation vectors and two velocities, with no time field.
            int stateCount = 0;
            offset += xde_int.deserialize(src, ref stateCount, offset);
            for (int i = 0; i < stateCount; i++)
            {
                TrajectoryData.State s = new TrajectoryData.State();
                offset += xde_vector3f.deserialize(src, ref s.position, offset);
                Vector3 tmp_vec3_1 = Vector3.zero; Vector3 tmp_vec3_2 = Vector3.zero; Vector3 tmp_vec3_3 = Vector3.zero;
                offset += xde_vector3f.deserialize(src, ref tmp_vec3_1, offset);
                offset += xde_vector3f.deserialize(src, ref tmp_vec3_2, offset);
                offset += xde_vector3f.deserialize(src, ref tmp_vec3_3, offset);
                // As in TrajectoryDataSerializer's version 0 reader, the first vector is skipped
                // and the rotation is built with the third vector as forward and the second as up.
                s.rotation = Quaternion.LookRotation(tmp_vec3_3, tmp_vec3_2);
                offset += xde_vector3f.deserialize(src, ref s.linearVelocity, offset);
                offset += xde_vector3f.deserialize(src, ref s.angularVelocity, offset);

                // States go through the recorder's AddNewState rather than straight into the data
                // component.
                recorder.AddNewState(s);
            }
            // recorder.displayer was assigned at the top of this method, so the redraw reaches the
            // displayer found or added there. It runs once, after every state is in.
            recorder.displayer.UpdateTrajectoryLine();

            return offset - offset_init;
        }

        private static int DeserializeV2(byte[] src, TrajectoryRecorder recorder, int offset)
        {
            int offset_init = offset;

            TrajectoryData recorderData = recorder.GetComponent<TrajectoryData>();
            if (recorderData == null)
            {
                recorderData = recorder.gameObject.AddComponent<TrajectoryData>();
            }

            TrajectoryDisplayer recorderDisplayer = recorder.GetComponent<TrajectoryDisplayer>();
            if (recorderDisplayer == null)
            {
                recorderDisplayer = recorder.gameObject.AddComponent<TrajectoryDisplayer>();
            }

            recorder.data = recorderData;
            recorder.displayer = recorderDisplayer;
            recorderDisplayer.data = recorderData;

            int oldTargetUid = 0;
            offset += xde_int.deserialize(src, ref oldTargetUid, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(oldTargetUid))
            {
                recorder.body = SceneSerializer.oldUidToNewGO[oldTargetUid].transform;
            }
            else
                Debug.Log("There was a missing target reference when deserializing TrajectoryRecorder " + recorder.name);

            int oldTargetCenterOfMassUid = 0;
            offset += xde_int.deserialize(src, ref oldTargetCenterOfMassUid, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(oldTargetCenterOfMassUid))
            {
                recorder.velocityMonitor = SceneSerializer.oldUidToNewGO[oldTargetCenterOfMassUid].GetComponent<XdeRigidBodyVelocityMonitor>();
            }
            else
                Debug.Log("There was a missing velocity target reference when deserializing TrajectoryRecorder " + recorder.name);



            // Version 2 matches version 1 field for field up to the states. It reads through
            // recorder.displayer, which is the same object as recorderDisplayer.
            offset += xde_float.deserialize(src, ref recorder.displayer.trajWidth, offset);
            offset += MeshSerializer.Deserialize(src, ref recorder.displayer.trajColor, offset);


            // An empty trajectory is stored as a count of 0, and the loop body never runs.
            int stateCount = 0;
            offset += xde_int.deserialize(src, ref stateCount, offset);
            for (int i = 0; i < stateCount; i++)
            {
                TrajectoryData.State s = new TrajectoryData.State();
                offset += xde_vector3f.deserialize(src, ref s.position, offset);
                Vector3 tmp_vec3_1 = Vector3.zero; Vector3 tmp_vec3_2 = Vector3.zero; Vector3 tmp_vec3_3 = Vector3.zero;
                offset += xde_vector3f.deserialize(src, ref tmp_vec3_1, offset);
                offset += xde_vector3f.deserialize(src, ref tmp_vec3_2, offset);
                offset += xde_vector3f.deserialize(src, ref tmp_vec3_3, offset);
                s.rotation = Quaternion.LookRotation(tmp_vec3_3, tmp_vec3_2);
                offset += xde_vector3f.deserialize(src, ref s.linearVelocity, offset);
                offset += xde_vector3f.deserialize(src, ref s.angularVelocity, offset);

                recorder.AddNewState(s);
            }

            // The recordAtStart flag is the only field version 2 adds, and it is placed after the
            // states.
            offset += xde_bool.deserialize(src, ref recorder.recordAtStart, offset);

            recorder.displayer.UpdateTrajectoryLine();

            return offset - offset_init;
        }

        private static int DeserializeV3(byte[] src, TrajectoryRecorder recorder, int offset)
        {
            int offset_init = offset;

            // Version 3 resolves every reference through ComponentIdSerializer. Body and
            // velocityMonitor pass the same missing-reference text the older readers log, while
            // data and displayer pass null.
            offset += ComponentIdSerializer.Deserialize(src, ref recorder.body, offset, "There was a missing target reference when deserializing TrajectoryRecorder " + recorder.name);
            offset += ComponentIdSerializer.Deserialize(src, ref recorder.velocityMonitor, offset, "There was a missing velocity target reference when deserializing TrajectoryRecorder " + recorder.name);
            offset += ComponentIdSerializer.Deserialize(src, ref recorder.data, offset, null);
            offset += ComponentIdSerializer.Deserialize(src, ref recorder.displayer, offset, null);
            offset += xde_bool.deserialize(src, ref recorder.recordAtStart, offset);

            // Unlike versions 1 and 2, nothing here adds states or redraws the line.
            return offset - offset_init;
        }

        /// <summary>
        /// Serialize always writes this value, so only DeserializeV3 reads data produced by the
        /// current Serialize.
        /// </summary>
        private static int version = 3;
    }

}
