/*
 * Edits a single media step in a dialog. Init wraps the given step, or nothing for a new one, in a
 * MediaStepHandler, and binds the object, duration and hide-when-complete editors to it. While the
 * dialog is open, changes to the chosen media object set three flags. When it closes, an existing
 * step receives the edited values, and the flags decide whether a step is created, replaced or
 * deleted through the ScenarioController and the MediaCreated and MediaDeleted events.
 * ScenarioController must be set before the dialog closes with a new or changed object, because
 * OnClosed calls into it.
 */
using XRTwin.Data;
using Battlehub.RTEditor;
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using LS.XRTwin.NetworkData;
using XRTwin;
using XRTwin.Physics.UI;
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace XRTwin.UI
{
    public class MediaDialog : DialogContent
    {
        private ScenarioController m_scenarioController;
        private IAsbMedia m_mediaStep;

        public ScenarioController ScenarioController
        {
            set
            {
                m_scenarioController = value;
            }
        }

        [SerializeField] private ObjectEditor m_media;
        [SerializeField] private FloatEditor m_displayDuration;
        [SerializeField] private BoolEditor m_hideWhenComplete;

        [SerializeField] private GameObject m_displayDurationGB;

        [SerializeField] private XRApplication m_application;

        private MediaStepHandler m_mediaStepHandler;
        private bool m_stepCreated;
        private bool m_removedPart;
        private bool m_stepChanged;

        public event System.Action<IAsbMedia> MediaCreated;
        public event System.Action<IAsbMedia> MediaChanged;
        public event System.Action<IAsbMedia> MediaDeleted;

        /// <summary>
        /// The OK action is empty; edits are applied in OnClosed, not here.
        /// </summary>
        protected override void InitDialog()
        {
            m_parent.IsOkVisible = true;
            m_parent.OkText = "Done";
            m_parent.OkAction = (sender, agrs) => { };
            m_parent.IsCancelVisible = false;
        }

        public void Init(IAsbMedia p_asbMedia = null)
        {
            m_mediaStep = p_asbMedia;
            if (m_mediaStep == null)
            {
                m_mediaStepHandler = new MediaStepHandler();
            }
            else
            {
                m_mediaStepHandler = new MediaStepHandler(p_asbMedia);
            }

            m_media.Init(m_mediaStepHandler, Strong.MemberInfo((MediaStepHandler p_mediaStepHandler) => p_mediaStepHandler.SceneEntity), string.Empty);

            // Display duration is shown at start only for an existing step that is neither video
            // nor audio; a new step starts with it hidden until UpdateUI sees an image entity.
            if (p_asbMedia is AsbVideo || p_asbMedia is AsbAudio || p_asbMedia == null)
            {
                m_displayDurationGB.SetActive(false);
            }
            else
            {
                m_displayDuration.Init(m_mediaStepHandler, Strong.MemberInfo((MediaStepHandler p_mediaStepHandler) => p_mediaStepHandler.DisplayDuration), null);
                m_displayDurationGB.SetActive(true);
            }

            m_hideWhenComplete.Init(m_mediaStepHandler, Strong.MemberInfo((MediaStepHandler p_mediaStepHandler) => p_mediaStepHandler.HideWhenCompete), string.Empty);

            m_mediaStepHandler.MediaChanged += OnMediaChanged;
            Closed += OnClosed;
        }

        /// <summary>
        /// A non-null object marks the step as new when the dialog opened without one, or as
        /// changed otherwise; clearing the object marks a removal and drops both other flags.
        /// Picking an object after clearing one leaves m_removedPart true, but OnClosed tests
        /// created and changed first, so the later choice wins.
        /// </summary>
        private void OnMediaChanged(GameObject p_partToPlace, float p_displayDuration, bool p_hideWhenComplete)
        {
            if (p_partToPlace != null)
            {
                if (m_mediaStep == null)
                {
                    m_stepCreated = true;
                }
                else
                {
                    m_stepChanged = true;
                }

                // The object is mapped to its scene entity through its Unity instance ID; an
                // object not found in SceneParts leaves the duration editor as it was.
                if (m_application.DataModel.SceneParts.TryGetValue(p_partToPlace.GetInstanceID(), out SceneEntity p_entity))
                {
                    UpdateUI(p_entity);
                }
            }
            else
            {
                m_removedPart = true;
                m_stepChanged = false;
                m_stepCreated = false;
            }
        }

        /// <summary>
        /// Choosing an image shows and rebinds the duration editor; choosing any other entity type
        /// hides it, whatever Init showed.
        /// </summary>
        private void UpdateUI(Entity p_entity)
        {
            if (p_entity.EntityType == EntityType.IMAGE)
            {
                m_displayDuration.Init(m_mediaStepHandler, Strong.MemberInfo((MediaStepHandler p_mediaStepHandler) => p_mediaStepHandler.DisplayDuration), string.Empty);
                m_displayDurationGB.SetActive(true);
            }
            else
            {
                m_displayDurationGB.SetActive(false);
            }
        }

        private void OnClosed(DialogContent p_obj)
        {
            // The edited duration and hide flag are copied onto an existing step before the flags
            // are checked, even if that step is then replaced or deleted.
            if (m_mediaStep != null)
            {
                m_mediaStep.DisplayDuration = m_mediaStepHandler.DisplayDuration;
                m_mediaStep.HideWhenCompete = m_mediaStepHandler.HideWhenCompete;
            }

            if (m_stepCreated)
            {
                IAsbMedia step = m_scenarioController.CreateMediaAction(m_mediaStepHandler.SceneEntity, m_mediaStepHandler.DisplayDuration, m_mediaStepHandler.HideWhenCompete);
                OnMediaCreated(step);
            }
            else if (m_stepChanged)
            {
                // A changed object replaces the step: listeners get MediaDeleted for the old step
                // before MediaCreated for a new one built from the handler's values.
                OnMediaDeleted(m_mediaStep);
                var step = m_scenarioController.CreateMediaAction(m_mediaStepHandler.SceneEntity, m_mediaStepHandler.DisplayDuration, m_mediaStepHandler.HideWhenCompete);
                OnMediaCreated(step);
            }
            else if (m_removedPart)
            {
                OnMediaDeleted(m_mediaStep);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            m_mediaStepHandler.MediaChanged -= OnMediaChanged;
            Closed -= OnClosed;
        }

        private void OnMediaChanged(IAsbMedia p_mediaStep)
        {
            MediaChanged?.Invoke(p_mediaStep);
        }

        private void OnMediaDeleted(IAsbMedia p_asbMedia)
        {
            MediaDeleted?.Invoke(p_asbMedia);
        }

        private void OnMediaCreated(IAsbMedia p_asbMedia)
        {
            MediaCreated?.Invoke(p_asbMedia);
        }
    }

}
