/*
 * Slides a notification panel into view and, after m_closeDuration seconds, slides it back out.
 * Awake builds two single-track animations that move the panel's anchoredPosition over 0.2 seconds
 * with linear easing, one toward MaxSize and one toward MinSize. RunAnimation restarts the cycle:
 * it cancels any pending close and stops both animations before opening again, so repeated calls
 * extend the panel's time on screen instead of queuing several closes.
 */
using System.Collections;
using UnityEngine;

namespace XRTwin
{
    public class ScreenShotAnimation : MonoBehaviour
    {
        [SerializeField]
        private RectTransform m_panel;

        private GARTATRO.RuntimeEditor.UIAnimation m_openNotification;
        private GARTATRO.RuntimeEditor.UIAnimation m_closeNotification;
        /// <summary>
        /// These are anchoredPosition targets: the closed position is at y -52 and the open
        /// position at y 10, with x fixed at 10.
        /// </summary>
        private static readonly Vector2 MinSize = new Vector2(10.0f, -52f);
        private static readonly Vector2 MaxSize = new Vector2(10.0f, 10.0f);
        [SerializeField]
        private float m_closeDuration;
        private IEnumerator m_coroutine;
        private RectTransform m_sceneRegion;

        private void Awake()
        {
            m_openNotification = new GARTATRO.RuntimeEditor.UIAnimation(GARTATRO.RuntimeEditor.UIAnimation.PlayMode.FORWARD, GARTATRO.RuntimeEditor.UIAnimation.RepeatMode.NONE);
            m_closeNotification = new GARTATRO.RuntimeEditor.UIAnimation(GARTATRO.RuntimeEditor.UIAnimation.PlayMode.FORWARD, GARTATRO.RuntimeEditor.UIAnimation.RepeatMode.NONE);
            m_openNotification.AddTrack(parameters => CreateWaveAnimation(parameters, m_panel, true));
            m_closeNotification.AddTrack(parameters => CreateWaveAnimation(parameters, m_panel, false));
        }

        private void OnDestroy()
        {
            StopAnimation();
        }

        private void StopAnimation()
        {
            m_openNotification?.Stop();
            m_closeNotification?.Stop();
        }

        public void RunAnimation()
        {
            if(m_coroutine != null)
            {
                StopCoroutine(m_coroutine);
            }
            
            StopAnimation();
            m_openNotification.Run();
            m_coroutine = CloseNotification();
            StartCoroutine(m_coroutine);
        }

        private IEnumerator CloseNotification()
        {
            // WaitForSeconds uses scaled time, so the delay stretches or halts with
            // Time.timeScale.
            yield return new WaitForSeconds(m_closeDuration);
            m_closeNotification.Run();
        }
        
        private GARTATRO.RuntimeEditor.Vector2AnimationInfo CreateWaveAnimation(GARTATRO.RuntimeEditor.UIAnimation.Parameters p_parameters, RectTransform p_rect, bool p_open)
        {
            // The tween starts from the panel's anchoredPosition at the time this factory is
            // called, not from a fixed position.
            return new GARTATRO.RuntimeEditor.Vector2AnimationInfo(p_rect.anchoredPosition, p_open ? MaxSize : MinSize, 0.2f, Battlehub.Utils.AnimationInfo<object, Vector2>.EaseLinear,
                                      p_parameters.animation.CreateCallback<Vector2>(GARTATRO.RuntimeEditor.UIAnimation.ChangePosition, p_parameters.track), p_rect);
        }
        
        
    }
}
