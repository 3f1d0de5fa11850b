/*
 * Calls methodCaller once each time the monitored joint position rises above triggerValue, and
 * re-arms only after the position drops back below it.
 */
using System;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Core.Monitoring;
using RalmeTor.Core.UI;

namespace RalmeTor.Studio
{
    public class XdeStudioButton : MonoBehaviour
    {
        private XdeScene xdeScene;

        public XdeUnitJointMonitor monitor;
        public double triggerValue = 0;

        [HideInInspector]
        [Obsolete]
        public string clientId = "";

        [HideInInspector]
        public MethodCaller methodCaller;

        private IXdePermissionFilter permissionFilter;

        /// <summary>
        /// Records which side of triggerValue was last crossed, so a position that stays above the
        /// threshold triggers a single call.
        /// </summary>
        private bool isAbove;

        private bool CheckPermission()
        {
            bool permission = true;
            if (permissionFilter != null)
            {
                permission = permissionFilter.HasPermission();
            }
            return permission;
        }

        private void Awake()
        {
            xdeScene = FindObjectOfType<XdeScene>();
            permissionFilter = GetComponent<IXdePermissionFilter>();
        }

        private void Update()
        {
            if (!CheckPermission())
            {
                return;
            }
            // A value exactly equal to triggerValue changes neither state. With triggerValue 0.5,
            // the positions 0.4, 0.6, 0.7, 0.5, 0.3, 0.6 call at the first 0.6, stay quiet until
            // 0.3 re-arms, then call again at the last 0.6.
            if (!isAbove)
            {
                if (monitor.currentPosition > triggerValue)
                {
                    isAbove = true;
                    if (methodCaller != null)
                    {
                        methodCaller.Call();
                    }
                }
            }
            else
            {
                if (monitor.currentPosition < triggerValue)
                {
                    isAbove = false;
                }
            }
        }
    }
}
