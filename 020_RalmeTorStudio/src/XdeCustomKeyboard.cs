/*
 * Turns held keys into a velocity twist every frame and writes it to the XdeVelocityProvider on
 * the same object, with one key switching between translation and rotation modes. Update reads
 * keys only while the optional IXdePermissionFilter, fetched in Awake, allows it; with no filter,
 * permission is always granted.
 */
using System;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    [RequireComponent(typeof(XdeVelocityProvider))]
    public class XdeCustomKeyboard : MonoBehaviour
    {
        public XdeVelocityProvider velocityProvider;

        public KeyCode upKey = KeyCode.UpArrow;
        public KeyCode downKey = KeyCode.DownArrow;
        public KeyCode rightKey = KeyCode.RightArrow;
        public KeyCode leftKey = KeyCode.LeftArrow;
        public KeyCode backKey = KeyCode.PageDown;
        public KeyCode frontKey = KeyCode.PageUp;
        public KeyCode switchRotationTranslation = KeyCode.Delete;

        public float linearSpeed = 1f;
        public float angularSpeed = Mathf.PI;

        [HideInInspector]
        [Obsolete]
        public string clientId = "";

        private cysario.unity.math.Twist velocity = new cysario.unity.math.Twist(0, 0, 0, 0, 0, 0);

        private IXdePermissionFilter permissionFilter;

        /// <summary>
        /// Starts in translation; toggled by switchRotationTranslation.
        /// </summary>
        private bool isTranslation = true;

        private bool CheckPermission()
        {
            bool permission = true;
            if (permissionFilter != null)
            {
                permission = permissionFilter.HasPermission();
            }
            return permission;
        }

        /// <summary>
        /// Unity calls Reset in the editor when the component is added or reset, so
        /// velocityProvider is filled from the required component.
        /// </summary>
        private void Reset()
        {
            velocityProvider = GetComponent<XdeVelocityProvider>();
        }

        private void Awake()
        {
            permissionFilter = GetComponent<IXdePermissionFilter>();
        }

        // Update is called once per frame
        void Update()
        {
            if (!CheckPermission())
            {
                return;
            }

            // Each axis is speed times (positive key minus negative key), giving -speed, 0 or
            // +speed, and opposite keys held together cancel. With linearSpeed 1 and only rightKey
            // held, the vector is (1, 0, 0). Translation puts the vector in the second Twist
            // argument and rotation puts it in the first.
            if (isTranslation)
            {
                float vx = linearSpeed * ((Input.GetKey(rightKey) ? 1 : 0) - (Input.GetKey(leftKey) ? 1 : 0));
                float vy = linearSpeed * ((Input.GetKey(upKey) ? 1 : 0) - (Input.GetKey(downKey) ? 1 : 0));
                float vz = linearSpeed * ((Input.GetKey(frontKey) ? 1 : 0) - (Input.GetKey(backKey) ? 1 : 0));
                velocity = new cysario.unity.math.Twist(Vector3.zero, new Vector3(vx, vy, vz));
            }
            else
            {
                float vx = angularSpeed * ((Input.GetKey(rightKey) ? 1 : 0) - (Input.GetKey(leftKey) ? 1 : 0));
                float vy = angularSpeed * ((Input.GetKey(upKey) ? 1 : 0) - (Input.GetKey(downKey) ? 1 : 0));
                float vz = angularSpeed * ((Input.GetKey(frontKey) ? 1 : 0) - (Input.GetKey(backKey) ? 1 : 0));
                velocity = new cysario.unity.math.Twist(new Vector3(vx, vy, vz), Vector3.zero);
            }
            // The mode flips after this frame's twist is built, so the new mode takes effect on
            // the next frame.
            if (Input.GetKeyDown(switchRotationTranslation))
            {
                isTranslation = !isTranslation;
            }

            // The twist is written on every permitted frame, so releasing all keys writes a zero
            // twist.
            if (velocityProvider != null)
            {
                velocityProvider.WriteVelocity(velocity);
            }
        }
    }
}
