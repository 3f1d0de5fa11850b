/*
 * Keeps an AdditionalCamera and its stored CameraBehaviour in step, so each setting change lands
 * in both. The constructor takes two lookups from the VirtualCameraEntityManager: one finds a
 * screen entity by id, the other an entity by GameObject. It then applies the stored values to the
 * camera straight away. Display rectangle, field of view, mode and type are written to both
 * objects. The projected plan is stored as a screen entity id and shown as the camera's Preview
 * transform. ShowPreviews and KillPreview start and stop the camera's preview and record which one
 * was last called.
 */
using System;
using UnityEngine;
using RalmeTor.Studio;

namespace XRTwin.Data
{
    public class AdditionalCameraHandler
    {
        private readonly CameraBehaviour m_cameraBehaviour;
        private readonly AdditionalCamera m_additionalCamera;
        private bool m_isInPreviewMode;
        /// <summary>
        /// Resolves a screen entity id to its SceneEntity; ApplyMetadataValues uses it to rebuild
        /// Preview from ScreenEntityId.
        /// </summary>
        private readonly Func<int, SceneEntity> m_getScreenEntity;
        private readonly Func<GameObject, SceneEntity> m_getEntityFromObject;

        public AdditionalCamera AdditionalCamera
        {
            get
            {
                return m_additionalCamera;
            }

        }

        public int DisplaySelected
        {
            get
            {
                return m_cameraBehaviour.DisplaySelected;
            }
        }

        public bool IsInPreviewMode => m_isInPreviewMode;

        public AdditionalCameraHandler(CameraBehaviour p_cameraBehaviour, AdditionalCamera p_additionalCamera,
            VirtualCameraEntityManager p_manager)
        {
            m_getScreenEntity = p_manager.ScreenPartProvider;
            m_getEntityFromObject = p_manager.GetEntityFromGameobject;

            m_cameraBehaviour = p_cameraBehaviour;
            m_additionalCamera = p_additionalCamera;
            ApplyMetadataValues(p_cameraBehaviour);

            // For a PLAN camera with a scenePart but no screen entity id, scenePart is looked up
            // in SceneSerializer.oldUidToNewGO and replaced by the found object's instance id.
            // That object becomes the Preview. This runs after ApplyMetadataValues, which cleared
            // Preview for the -1 id, so this assignment is the one that stays.
            if (m_cameraBehaviour.Type == AdditionalCamera.DisplayType.PLAN &&
                m_cameraBehaviour.scenePart != -1 &&
                m_cameraBehaviour.ScreenEntityId == -1)
            {
                GameObject gameObject = SceneSerializer.oldUidToNewGO[m_cameraBehaviour.scenePart];
                m_cameraBehaviour.scenePart = gameObject.GetInstanceID();
                m_additionalCamera.Preview = gameObject.transform;
            }
        }

        public AdditionalCamera.DisplayMode DisplayMode
        {
            get
            {
                return m_additionalCamera.Mode;
            }

            set
            {
                m_cameraBehaviour.Mode = value;
                m_additionalCamera.Mode = value;
            }
        }

        public AdditionalCamera.DisplayType DisplayType
        {
            get
            {
                return m_additionalCamera.Type;
            }

            set
            {
                m_cameraBehaviour.Type = value;
                m_additionalCamera.Type = value;
            }
        }

        /// <summary>
        /// Setting the plan goes through ScreenEntity, so the behaviour stores the entity's id
        /// rather than the transform; the getter returns the camera's current Preview.
        /// </summary>
        public Transform ProjectedPlan
        {
            get
            {
                return m_additionalCamera.Preview;
            }
            set
            {
                if (value != null)
                    ScreenEntity = m_getEntityFromObject
                        .Invoke(value.gameObject);
                else
                    ScreenEntity = null;
            }
        }

        /// <summary>
        /// Write-only. Null sets the stored id to -1 and clears Preview; -1 is the "no screen"
        /// marker that the constructor and ApplyMetadataValues test.
        /// </summary>
        public SceneEntity ScreenEntity
        {
            set
            {
                if (value != null)
                {
                    m_cameraBehaviour.ScreenEntityId = value.Id;
                    m_additionalCamera.Preview = value.ScenePart.transform;
                }
                else
                {
                    m_cameraBehaviour.ScreenEntityId = -1;
                    m_additionalCamera.Preview = null;

                }
            }
        }

        public float Fov
        {
            get
            {
                return m_additionalCamera.FieldOfView;
            }

            set
            {
                m_cameraBehaviour.Fov = value;
                m_additionalCamera.FieldOfView = value;
            }
        }

        /// <summary>
        /// Writes the same rectangle to the camera and to the behaviour; the selected display index
        /// goes only to the behaviour.
        /// </summary>
        public void UpdateDisplay(int p_displaySelected, int p_width, int p_height, int p_left, int p_top)
        {
            m_additionalCamera.m_width = p_width;
            m_additionalCamera.m_height = p_height;
            m_additionalCamera.m_left = p_left;
            m_additionalCamera.m_top = p_top;

            m_cameraBehaviour.DisplaySelected = p_displaySelected;
            m_cameraBehaviour.width = p_width;
            m_cameraBehaviour.height = p_height;
            m_cameraBehaviour.left = p_left;
            m_cameraBehaviour.top = p_top;
        }

        /// <summary>
        /// IsInPreviewMode records only which of ShowPreviews or KillPreview was called last; it is
        /// never read back from the camera.
        /// </summary>
        public void ShowPreviews()
        {
            m_additionalCamera.RPCGo();
            m_isInPreviewMode = true;
        }

        public void KillPreview()
        {
            m_additionalCamera.RPCKill();
            m_isInPreviewMode = false;
        }

        public void CopyBehaviour(CameraBehaviour p_cameraBehaviour)
        {
            // Copies the argument into the stored behaviour, then applies the argument's values to
            // the camera.
            m_cameraBehaviour.Copy(p_cameraBehaviour);
            ApplyMetadataValues(p_cameraBehaviour);
        }

        /// <summary>
        /// Pushes a behaviour's mode, type, rectangle and field of view to the camera, then sets
        /// Preview from its screen entity id. The id is resolved through the manager lookup only
        /// when that lookup exists and the id is not -1; otherwise Preview is cleared. Example:
        /// ScreenEntityId -1 leaves Preview null.
        /// </summary>
        private void ApplyMetadataValues(CameraBehaviour p_cameraBehaviour)
        {
            m_additionalCamera.Mode = p_cameraBehaviour.Mode;
            m_additionalCamera.Type = p_cameraBehaviour.Type;
            m_additionalCamera.m_width = p_cameraBehaviour.width;
            m_additionalCamera.m_height = p_cameraBehaviour.height;
            m_additionalCamera.m_left = p_cameraBehaviour.left;
            m_additionalCamera.m_top = p_cameraBehaviour.top;
            m_additionalCamera.FieldOfView = p_cameraBehaviour.Fov;

            if (m_getScreenEntity != null && p_cameraBehaviour.ScreenEntityId != -1)
            {
                m_additionalCamera.Preview =
                    m_getScreenEntity.Invoke(p_cameraBehaviour.ScreenEntityId).ScenePart.transform;
            }
            else
            {
                m_additionalCamera.Preview = null;
            }
        }
    }
}
