/*
 * Saves and restores a Canvas's render mode and world camera as three ints: the format version,
 * the RenderMode cast to int, and the camera's GameObject instance id, or -1 when no camera is
 * set. Size must count exactly what Serialize writes. Deserialize reads the version and passes the
 * rest to DeserializeV0, which maps the saved id to the camera in the loaded scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using xde_types;
using RalmeTor.Studio;

namespace RalmeTor.Studio.SerializerV7
{
    public class CanvasSerializer : SerializerV8.ComponentSerializer<Canvas>
    {
        /// <summary>
        /// Version that Serialize writes. Deserialize uses its own local copy read from the buffer,
        /// and 0 is the only version it accepts.
        /// </summary>
        static int version = 0;

        public override int Size(Canvas canvas)
        {
            int size = 0;
            size += xde_int.size(ref version);
            int renderMode = (int)canvas.renderMode;
            // Uses the same expression as Serialize, so the size counted is for the same value
            // that gets written.
            int worldCameraInstanceId = (canvas.worldCamera != null) ? canvas.worldCamera.gameObject.GetInstanceID() : -1;
            size += xde_int.size(ref renderMode);
            size += xde_int.size(ref worldCameraInstanceId);
            return size;
        }

        public override int Serialize(byte[] dest, Canvas canvas, int offset)
        {
            int startOffset = offset;
            offset += xde_int.serialize(dest, version, offset);
            int renderMode = (int)canvas.renderMode;
            offset += xde_int.serialize(dest, renderMode, offset);
            offset += xde_int.serialize(dest, (canvas.worldCamera != null) ? canvas.worldCamera.gameObject.GetInstanceID() : -1, offset);
            return (offset - startOffset);
        }

        public override int Deserialize(byte[] src, Canvas canvas, int offset)
        {
            int startOffset = offset;
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);
            // Any other version logs an error and consumes only the version int, leaving the
            // canvas unchanged.
            if(version == 0)
            {
                offset += DeserializeV0(src, canvas, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize Canvas : version " + version + " not supported");
            }
            return (offset - startOffset);
        }

        private static int DeserializeV0(byte[] src, Canvas canvas, int offset)
        {
            int startOffset = offset;
            int renderMode = -1;
            int worldInstanceId = -1;
            offset += xde_int.deserialize(src, ref renderMode, offset);
            offset += xde_int.deserialize(src, ref worldInstanceId, offset);
            canvas.renderMode = (RenderMode)renderMode;
            // The saved id comes from the scene at save time, so only a GameObject registered
            // under that id in oldUidToNewGO can supply the camera. An unmatched -1 is skipped
            // silently, and any other unmatched id is logged. In both cases worldCamera keeps its
            // current value.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(worldInstanceId))
            {
                canvas.worldCamera = SceneSerializer.oldUidToNewGO[worldInstanceId].GetComponent<Camera>();
            }
            else if(worldInstanceId != -1)
            {
                Debug.Log("There was a missing target reference when deserializing Canvas " + canvas.name);
            }
            return (offset - startOffset);
        }
    }
}
