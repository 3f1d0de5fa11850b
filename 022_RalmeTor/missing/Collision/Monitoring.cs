/*
 * Turns the engine's per-step contact reports into scene-side lists and events.
 * UCCollisionGroupsMonitor configures the engine monitor from an XdeCollisionGroupsMonitor, and on
 * each Read it fills that behaviour's contacts list with contacts whose bodies map back to scene
 * rigid bodies. Per-body monitors filter that shared list down to the bodies touching one body.
 * XdeColliderMonitor merges every such monitor on a body each LateUpdate and raises start and end
 * events from the difference. The two display components only read the same list to draw gizmos.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using xde_types.core;
using RalmeTor.Core.Component;

namespace RalmeTor.Core.Collision.Monitoring
{
    /// <summary>One contact the engine reports: the two bodies, the point and normal (world) and the distance (negative when they interpenetrate).</summary>
    public struct XdeContact
    {
        public XdeBody bodyA, bodyB;
        public Vector3 point, normal;
        public float distance;
        /// <summary>
        /// Set by the engine; the contacts and interferences monitors split the shared list on this
        /// flag.
        /// </summary>
        public bool interference;
    }

    /// <summary>
    /// Has the engine report each step the contacts (or interferences) between the listed bodies,
    /// groups, body pairs and group pairs. On the XdeScene object it watches the whole scene.
    /// </summary>
    [AddComponentMenu("XDE/Collision/Xde Collision Groups Monitor")]
    public class XdeCollisionGroupsMonitor : XdeBehaviour
    {
        [Serializable] public struct BodyPair { public XdeBody bodyA, bodyB; }
        [Serializable] public struct GroupPair { public XdeCollisionGroup groupA, groupB; }

        /// <summary>
        /// Injected by the container; this is the engine-side counterpart that reads contacts into
        /// this behaviour.
        /// </summary>
        [Inject] private UCCollisionGroupsMonitor m_component;

        public bool enableMonitoring = true;
        public monitoring_filter filter;
        public monitoring_type type;
        public XdeBody[] bodies = new XdeBody[0];
        public XdeCollisionGroup[] groups = new XdeCollisionGroup[0];
        public BodyPair[] bodyPairs = new BodyPair[0];
        public GroupPair[] groupPairs = new GroupPair[0];

        /// <summary>The contacts of the last step.</summary>
        public readonly List<XdeContact> contacts = new List<XdeContact>();

        /// <summary>
        /// Runs once injection is complete. A behaviour disabled in the hierarchy is never
        /// registered with its component.
        /// </summary>
        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;
        public UCCollisionGroupsMonitor Component => m_component;

        public Task EnableMonitoringAsync(bool enable)
        {
            enableMonitoring = enable;
            // Cleared at once so readers do not keep seeing the last step's contacts while
            // monitoring is off.
            if (!enable)
                contacts.Clear();
            // When no component or engine client exists yet, only the local flag changes and a
            // completed task is returned.
            return m_component?.ClientComponent?.call_enableAsync(enable) ?? Task.CompletedTask;
        }
    }

    /// <summary>
    /// The bodies touching bodyA, from the contacts of monitor: all of them, only bodyB, or only
    /// those in groupB, as mode says.
    /// </summary>
    public abstract class XdeBodyCollisionMonitor : MonoBehaviour
    {
        public enum MonitorMode { ANY_BODY, BODY_B, GROUP_B }

        public XdeCollisionGroupsMonitor monitor;
        public XdeRigidBody bodyA;
        public XdeRigidBody bodyB;
        public XdeCollisionGroup groupA;
        public XdeCollisionGroup groupB;
        public MonitorMode mode = MonitorMode.GROUP_B;

        /// <summary>
        /// Decides which contacts of the shared list a subclass looks at.
        /// </summary>
        protected abstract bool Watches(XdeContact c);

        /// <summary>The bodies in contact with bodyA in the last step, each once.</summary>
        public List<XdeRigidBody> Colliders
        {
            get
            {
                var r = new List<XdeRigidBody>();
                // Without a monitor or a bodyA, the result is an empty list, never null.
                if (monitor == null || bodyA == null)
                    return r;
                foreach (var c in monitor.contacts)
                {
                    if (!Watches(c))
                        continue;
                    // Takes the body on the other side of the contact. The result is null when
                    // bodyA is on neither side or the other body is not an XdeRigidBody.
                    var other = c.bodyA == bodyA ? c.bodyB as XdeRigidBody : c.bodyB == bodyA ? c.bodyA as XdeRigidBody : null;
                    // Contains keeps each body once even when several contacts join the same pair,
                    // at a linear cost per check.
                    if (other == null || r.Contains(other))
                        continue;
                    // In BODY_B mode with bodyB unset, nothing passes, since other is never null
                    // at this point.
                    if (mode == MonitorMode.BODY_B && other != bodyB)
                        continue;
                    // In GROUP_B mode, an unset groupB filters nothing, so the result matches
                    // ANY_BODY.
                    if (mode == MonitorMode.GROUP_B && groupB != null && !other.collisionGroups.Contains(groupB))
                        continue;
                    r.Add(other);
                }
                return r;
            }
        }
    }

    /// <summary>The solved contacts of bodyA.</summary>
    [AddComponentMenu("XDE/Collision/Xde Contacts Monitor")]
    public class XdeContactsMonitor : XdeBodyCollisionMonitor
    {
        protected override bool Watches(XdeContact c) => !c.interference;
    }

    /// <summary>The interferences (interpenetrations) of bodyA.</summary>
    [AddComponentMenu("XDE/Collision/Xde Interferences Monitor")]
    public class XdeInterferencesMonitor : XdeBodyCollisionMonitor
    {
        protected override bool Watches(XdeContact c) => c.interference;
    }

    /// <summary>
    /// Watches its bodies against the second group of its XdeAdditionalRules: each frame of the
    /// simulation, BodyColliders[i] lists the bodies touching or interfering with bodies[i], and the
    /// contact events are raised when a pair starts or stops touching.
    /// </summary>
    [AddComponentMenu("XDE/Collision/Xde Collider Monitor")]
    public class XdeColliderMonitor : MonoBehaviour
    {
        public class BodyCollider
        {
            public XdeRigidBody body;
            public List<XdeRigidBody> colliders = new List<XdeRigidBody>();
        }

        public List<XdeRigidBody> bodies = new List<XdeRigidBody>();
        public XdeCollisionGroupsMonitor groupMonitor;

        /// <summary>(monitored body, other body)</summary>
        public event Action<XdeRigidBody, XdeRigidBody> OnContactStarted;
        public event Action<XdeRigidBody, XdeRigidBody> OnContactEnded;

        public List<BodyCollider> BodyColliders { get; } = new List<BodyCollider>();

        /// <summary>
        /// Uses the first rule of an XdeAdditionalRules on the same object; the result is null when
        /// there is none or its list is empty.
        /// </summary>
        private XdeCollisionRule Rule
        {
            get
            {
                var holder = GetComponent<XdeAdditionalRules>();
                return holder != null && holder.rules.Count > 0 ? holder.rules[0] : null;
            }
        }

        public void CreateContactMonitors() { CreateMonitors<XdeContactsMonitor>(); }

        public void CreateInterferenceMonitors() { CreateMonitors<XdeInterferencesMonitor>(); }

        /// <summary>
        /// Gives each listed body one monitor of type T, reusing one already on the body, and
        /// points it at groupMonitor with the rule's first group as A and its second as B.
        /// </summary>
        private void CreateMonitors<T>() where T : XdeBodyCollisionMonitor
        {
            var rule = Rule;
            foreach (var body in bodies)
            {
                if (body == null)
                    continue;
                T m = body.GetComponent<T>();
                if (m == null)
                    m = body.gameObject.AddComponent<T>();
                // An existing monitor is reconfigured, so settings made on it by hand are
                // overwritten.
                m.monitor = groupMonitor;
                m.bodyA = body;
                m.groupA = rule != null && rule.groups.Count > 0 ? rule.groups[0] : null;
                // A missing group becomes null, and a null groupB makes the GROUP_B mode set below
                // accept every body.
                m.groupB = rule != null && rule.groups.Count > 1 ? rule.groups[1] : null;
                m.mode = XdeBodyCollisionMonitor.MonitorMode.GROUP_B;
            }
        }

        /// <summary>Aligns BodyColliders with bodies, emptied.</summary>
        public void InitBodyMonitors()
        {
            // This also drops the previous colliders, so after a reset every current contact is
            // reported as started again.
            BodyColliders.Clear();
            foreach (var body in bodies)
                BodyColliders.Add(new BodyCollider { body = body });
        }

        private void LateUpdate()
        {
            // Only the count is compared, so an entry's body field keeps its old value when bodies
            // are replaced or reordered without changing the count.
            if (BodyColliders.Count != bodies.Count)
                InitBodyMonitors();
            // Out of the simulation the lists stay as they are (a replay sets them frame by frame).
            if (XdeScene.Instance == null || XdeScene.Instance.SimulationState != SIMULATION_STATE.ACTIVE)
                return;
            // Every list is updated before any event, so handlers see this frame's state.
            var before = new List<XdeRigidBody>[bodies.Count];
            for (int i = 0; i < bodies.Count; i++)
            {
                // A fresh list is built rather than the old one cleared, because the old one is
                // kept as before[i] for the comparison.
                var now = new List<XdeRigidBody>();
                if (bodies[i] != null)
                    foreach (var m in bodies[i].GetComponents<XdeBodyCollisionMonitor>())
                        foreach (var other in m.Colliders)
                            if (!now.Contains(other))
                                now.Add(other);
                before[i] = BodyColliders[i].colliders;
                BodyColliders[i].colliders = now;
            }
            for (int i = 0; i < bodies.Count; i++)
            {
                // For example, before [X] and now [X, Y] raises started(Y); before [X] and now []
                // raises ended(X).
                foreach (var other in BodyColliders[i].colliders)
                    if (!before[i].Contains(other))
                        OnContactStarted?.Invoke(bodies[i], other);
                foreach (var other in before[i])
                    if (!BodyColliders[i].colliders.Contains(other))
                        OnContactEnded?.Invoke(bodies[i], other);
            }
        }
    }

    /// <summary>Draws the contacts of the scene's monitor as arrows along their normals, scaled by state.</summary>
    [AddComponentMenu("XDE/Collision/Xde Contacts Display")]
    public class XdeContactsDisplay : MonoBehaviour
    {
        public XdeCollisionGroupsMonitor monitor;
        public float scaleActive = 0.05f;
        public float scaleInactive = 0.05f;
        public float scaleViolated = 0.05f;
        public Color colorActive = Color.green;
        public Color colorViolated = Color.red;

        private void OnDrawGizmos()
        {
            if (monitor == null)
                return;
            foreach (var c in monitor.contacts)
            {
                // A negative distance marks interpenetration and is drawn in colorViolated. The
                // line's length is the scale times the normal's length.
                bool violated = c.distance < 0;
                Gizmos.color = violated ? colorViolated : colorActive;
                Gizmos.DrawLine(c.point, c.point + c.normal * (violated ? scaleViolated : scaleActive));
            }
        }
    }

    /// <summary>Marks the points where bodies interfered, until cleared.</summary>
    [AddComponentMenu("XDE/Collision/Xde Interferences Display")]
    public class XdeInterferencesDisplay : MonoBehaviour
    {
        public XdeCollisionGroupsMonitor monitor;
        public float size = 0.01f;
        /// <summary>
        /// Accumulates across frames; only ClearInterferences removes points.
        /// </summary>
        private readonly List<Vector3> m_points = new List<Vector3>();

        public void ClearInterferences() { m_points.Clear(); }

        private void LateUpdate()
        {
            if (monitor == null)
                return;
            // A lasting interference adds its point again every frame, so the same spot can appear
            // many times.
            foreach (var c in monitor.contacts)
                if (c.interference)
                    m_points.Add(c.point);
        }

        private void OnDrawGizmos()
        {
            foreach (var p in m_points)
                Gizmos.DrawWireCube(p, Vector3.one * size);
        }
    }
}

namespace RalmeTor.Core.Component
{
    /// <summary>
    /// The engine side of XdeCollisionGroupsMonitor: Configure pushes its settings, and Read brings
    /// the contacts back.
    /// </summary>
    public class UCCollisionGroupsMonitor : UnityComponent<xde.client.core.CollisionGroupsMonitor, Collision.Monitoring.XdeCollisionGroupsMonitor>
    {
        private readonly List<xde.client.core.Contact> m_contacts = new List<xde.client.core.Contact>();
        private readonly Dictionary<xde.client.core.RigidBody, XdeRigidBody> m_bodies = new Dictionary<xde.client.core.RigidBody, XdeRigidBody>();

        public override void Configure()
        {
            var m = m_behaviour;
            m_icc.p_enabled = m.enableMonitoring;
            m_icc.p_filter = m.filter;
            m_icc.p_type = m.type;
            m_icc.p_bodies = new List<xde.client.core.RigidBody>();
            // Only bodies with an engine counterpart are sent; the others are dropped without
            // notice.
            foreach (var b in m.bodies)
                if (Client(b) != null) m_icc.p_bodies.Add(Client(b));
            m_icc.p_groups = new List<string>();
            foreach (var g in m.groups)
                if (g != null) m_icc.p_groups.Add(g.name);
            m_icc.p_body_pairs = new List<(xde.client.core.RigidBody, xde.client.core.RigidBody)>();
            foreach (var p in m.bodyPairs)
                m_icc.p_body_pairs.Add((Client(p.bodyA), Client(p.bodyB)));
            m_icc.p_group_pairs = new List<(string, string)>();
            foreach (var p in m.groupPairs)
                if (p.groupA != null && p.groupB != null) m_icc.p_group_pairs.Add((p.groupA.name, p.groupB.name));
            m_bodies.Clear();
            // Maps each engine body to its scene behaviour so Read can translate contacts back. A
            // body created after Configure is missing from the map, and its contacts are dropped.
            foreach (var b in UnityEngine.Object.FindObjectsOfType<XdeRigidBody>())
                if (b.Component?.ClientComponent != null)
                    m_bodies[b.Component.ClientComponent] = b;
        }

        /// <summary>The engine's contacts, on the scene's bodies.</summary>
        public override void Read()
        {
            // Hands the reused m_contacts buffer to the client to fill.
            m_icc.read_contacts(m_contacts);
            var list = m_behaviour.contacts;
            // Cleared first so the behaviour's list holds only this read's contacts.
            list.Clear();
            foreach (var c in m_contacts)
            {
                if (c.bodyA == null || c.bodyB == null)
                    continue;
                m_bodies.TryGetValue(c.bodyA, out var a);
                m_bodies.TryGetValue(c.bodyB, out var b);
                // Contacts on bodies outside the map are skipped, so every XdeContact refers to
                // scene rigid bodies.
                if (a != null && b != null)
                    list.Add(new Collision.Monitoring.XdeContact { bodyA = a, bodyB = b, point = c.point, normal = c.normal, distance = c.distance, interference = c.interference });
            }
        }

        /// <summary>
        /// Any XdeBody that is not an XdeRigidBody, or that has no component or client yet, gives
        /// null.
        /// </summary>
        private static xde.client.core.RigidBody Client(XdeBody body) => (body as XdeRigidBody)?.Component?.ClientComponent;
    }
}
