/*
 * Creates and removes a rig from a prefab as a child of this object, at zero local position and
 * identity rotation. The rig can be created at Start, created about a second after the application
 * enters SIMULATION mode, or toggled by hand. Any other mode change removes it. Creating or
 * removing a rig resets all players when a PlayerManager exists. Creation and removal both require
 * permission, and creation is refused in PREPARATION mode.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio
{
    public class ZedInstantiator : MonoBehaviour
    {
        public GameObject zedPrefab;

        private ApplicationManager applicationManager;

        private PlayerManager playerManager;

        /// <summary>
        /// Holds at most one rig; Instantiate does nothing while it is set.
        /// </summary>
        protected GameObject zedRig;

        private IXdePermissionFilter permissionFilter;

        [Tooltip("Check this to automatically instantiate Zed in Simulation or Collaboration Mode on the specific client id.")]
        public bool instantiateAtStart = true;

        private bool CheckPermission()
        {
            bool permission = true;
            if (permissionFilter != null)
            {
                permission = permissionFilter.HasPermission();
            }
            return permission;
        }

        protected virtual void Awake()
        {
            applicationManager = FindObjectOfType<ApplicationManager>();
            playerManager = FindObjectOfType<PlayerManager>();
            permissionFilter = GetComponent<IXdePermissionFilter>();
        }

        protected void Start()
        {
            if (instantiateAtStart)
            {
                Instantiate();
            }
        }

        /// <summary>
        /// Awake runs before the first OnEnable, so applicationManager is already looked up when
        /// this subscribes.
        /// </summary>
        protected virtual void OnEnable()
        {
            if (applicationManager != null)
            {
                applicationManager.ApplicationModeChanged += ApplicationModeChanged;
            }
        }

        protected virtual void OnDisable()
        {
            if (applicationManager != null)
            {
                applicationManager.ApplicationModeChanged -= ApplicationModeChanged;
            }
        }

        /// <summary>
        /// A switch to SIMULATION with instantiateAtStart off falls to the else branch and removes
        /// the rig.
        /// </summary>
        private async Task ApplicationModeChanged(ApplicationManager.ApplicationMode previousMode, ApplicationManager.ApplicationMode newMode)
        {
            if (instantiateAtStart && newMode == ApplicationManager.ApplicationMode.SIMULATION)
            {
                DateTime start = DateTime.Now;
                // Yields repeatedly until one second of wall-clock time has passed, then creates
                // the rig.
                while ((DateTime.Now - start).TotalSeconds < 1)//Do not load it immediately at start up (need of a delay)
                {
                    await Task.Yield();
                }
                Instantiate();
            }
            else
            {
                Deinstantiate();
            }
            await Task.FromResult(0);
        }

        public virtual void Instantiate()
        {
            // No rig is created in PREPARATION mode, and none without permission.
            if (ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION) return;
            if (!CheckPermission()) return;

            if (zedRig == null)
            {
                // The argument selects Unity's Object.Instantiate, not this parameterless method.
                zedRig = Instantiate(zedPrefab);
                zedRig.transform.parent = transform;
                zedRig.transform.localPosition = Vector3.zero;
                zedRig.transform.localRotation = Quaternion.identity;

                if(playerManager != null)
                {
                    playerManager.ResetAllPlayers();
                }
            }
        }

        public virtual void Deinstantiate()
        {
            if (!CheckPermission()) return;

            if (zedRig != null)
            {
                // Destroys the rig at once, so zedRig compares equal to null and a later
                // Instantiate creates a new rig.
                DestroyImmediate(zedRig);

                if (playerManager != null)
                {
                    playerManager.ResetAllPlayers();
                }
            }
        }

        /// <summary>
        /// Toggles the rig; either branch can still do nothing when permission or mode forbids it.
        /// </summary>
        public virtual void InstantiateOrDeinstantiate()
        {
            if (zedRig == null)
            {
                Instantiate();
            }
            else
            {
                Deinstantiate();
            }
        }

        /// <summary>
        /// Offsets the rig relative to this object; ignored when no rig exists.
        /// </summary>
        public virtual void MoveZedRig(Vector3 incr)
        {
            if (zedRig == null) return;
            zedRig.transform.localPosition = zedRig.transform.localPosition + incr;
        }

        [Obsolete][HideInInspector] public string clientId = "";
    }
}
