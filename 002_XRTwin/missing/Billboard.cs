// XRTwin's billboards, missing from the first commit: a label (the measure's length) that keeps
// facing the camera; the measure adds the VR camera to the cameras it follows.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XRTwin
{
    public enum BillboardType
    {
        /// <summary>Turned like the camera: faces along the camera's forward direction.</summary>
        DirectionForward,
        /// <summary>Turned towards the camera's position.</summary>
        LookAtPosition
    }

    [Serializable]
    public class CameraBillboard
    {
        public Camera camera;
        public BillboardType type;
    }

    /// <summary>
    /// Each frame, faces the first active camera among the main camera and OtherCameras, the main
    /// camera taken as DirectionForward.
    /// </summary>
    public class Billboard : MonoBehaviour
    {
        public List<CameraBillboard> OtherCameras { get; } = new List<CameraBillboard>();

        private void LateUpdate()
        {
            CameraBillboard l_target = Camera.main != null && Camera.main.isActiveAndEnabled
                ? new CameraBillboard { camera = Camera.main, type = BillboardType.DirectionForward }
                : OtherCameras.Find(c => c.camera != null && c.camera.isActiveAndEnabled);
            if (l_target != null)
                Face(l_target);
        }

        public void Face(CameraBillboard p_target)
        {
            Transform l_camera = p_target.camera.transform;
            Vector3 l_forward = p_target.type == BillboardType.DirectionForward ? l_camera.forward : transform.position - l_camera.position;
            if (l_forward.sqrMagnitude > 0f)
                transform.rotation = Quaternion.LookRotation(l_forward, l_camera.up);
        }
    }

    /// <summary>Tuple-style deconstruction of dictionary entries (netstandard2.1 API that net48 lacks).</summary>
    internal static class KeyValuePairExtensions
    {
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> p_pair, out TKey p_key, out TValue p_value)
        {
            p_key = p_pair.Key;
            p_value = p_pair.Value;
        }
    }
}
