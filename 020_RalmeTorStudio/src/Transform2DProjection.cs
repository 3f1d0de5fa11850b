/*
 * Each frame copies a target's position and its heading around world up onto this object, dropping
 * pitch and roll by flattening the target's forward vector onto the horizontal plane.
 */
using UnityEngine;
using RalmeTor.Studio;

namespace RalmeTor.Studio
{
    public class Transform2DProjection : MonoBehaviour
    {
        public Transform projectedTransform;

        private void Update()
        {
            if (projectedTransform)
            {
                Vector3 temp = projectedTransform.forward;
                temp = new Vector3(temp.x, 0, temp.z);
                temp.Normalize();
                transform.rotation = Quaternion.LookRotation(temp, Vector3.up);
                transform.position = projectedTransform.position;
            }
        }
    }
} // end namespace
