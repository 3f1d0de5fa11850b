/*
 * Writes the public velocity twist, which can be set in the inspector, to the XdeVelocityProvider
 * on the same object on each frame the optional IXdePermissionFilter allows.
 */
using System;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    [RequireComponent(typeof(XdeVelocityProvider))]
    public class XdeCustomVelocityProvider : MonoBehaviour
    {
        public XdeVelocityProvider velocityProvider;

        public cysario.unity.math.Twist velocity = new cysario.unity.math.Twist(0, 0, 0, 0, 0, 0);

        [HideInInspector]
        [Obsolete]
        public string clientId = "";

        private IXdePermissionFilter permissionFilter;

        /// <summary>
        /// If Awake found no filter component, permission is granted.
        /// </summary>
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
        /// Fills velocityProvider from the required component when Unity resets this one in the
        /// editor.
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
            // When permission is denied, nothing is written that frame.
            if (!CheckPermission())
            {
                return;
            }

            if (velocityProvider != null)
            {
                velocityProvider.WriteVelocity(velocity);
            }
        }
    }
}
