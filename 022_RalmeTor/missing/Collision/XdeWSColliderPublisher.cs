/*
 * Publishes one flag, whether any monitored body has a collider, through a web-service poster.
 * Contact start and end events both go to Post, which sends only when the flag flips, while every
 * simulation state change forces a send. Start subscribes to these sources, and OnDestroy
 * unsubscribes from the same ones.
 */
using UnityEngine;

namespace RalmeTor.Core.Collision.Monitoring
{
    /// <summary>
    /// Posts to a web service whether the bodies of monitor touch anything: when that flips, and
    /// on every change of the simulation state.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS Collider Publisher")]
    public class XdeWSColliderPublisher : XdeWSDataPoster
    {
        public XdeColliderMonitor monitor;

        private XdeScene m_scene;
        private bool m_colliding;

        private void Start()
        {
            // Fills in unset references, the poster from the scene and the monitor from the same
            // object.
            if (webservicePoster == null) webservicePoster = FindAnyObjectByType<XdeWebServicePost>();
            if (monitor == null) monitor = GetComponent<XdeColliderMonitor>();
            m_scene = XdeScene.Instance;
            if (m_scene != null) m_scene.SimulationStateChangedEvent += OnStateChanged;
            if (monitor != null)
            {
                monitor.OnContactStarted += OnContact;
                monitor.OnContactEnded += OnContact;
            }
        }

        private void OnDestroy()
        {
            if (m_scene != null) m_scene.SimulationStateChangedEvent -= OnStateChanged;
            if (monitor != null)
            {
                monitor.OnContactStarted -= OnContact;
                monitor.OnContactEnded -= OnContact;
            }
        }

        private void OnStateChanged(SIMULATION_STATE state) { Post(true); }

        private void OnContact(XdeRigidBody body, XdeRigidBody other) { Post(false); }

        private void Post(bool force)
        {
            if (!CheckPermission() || monitor == null || webservicePoster == null)
                return;
            // True when any body's list is non-empty. With bodies 1 and 2 touching, body 1 parting
            // leaves it true, so nothing is sent.
            bool colliding = monitor.BodyColliders.Exists(b => b.colliders.Count > 0);
            if (force || colliding != m_colliding)
                webservicePoster.PostHttp(JsonContent(colliding));
            // Stored even when nothing is sent, so the next comparison uses the latest state; the
            // early return above leaves it unchanged.
            m_colliding = colliding;
        }
    }
}
