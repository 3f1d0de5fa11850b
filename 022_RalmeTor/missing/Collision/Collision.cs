using System.Collections.Generic;
using UnityEngine;
using Zenject;
using xde_types.core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Component;

namespace RalmeTor.Core.Collision
{
    /// <summary>A collision layer: bodies list the groups they belong to; rules say how groups interact.</summary>
    [CreateAssetMenu(menuName = "XDE/Collision Group")]
    public class XdeCollisionGroup : ScriptableObject
    {
    }

    /// <summary>The contact properties (friction, restitution) the engine gives the bodies that use this material, by name.</summary>
    [CreateAssetMenu(menuName = "XDE/Contact Material")]
    public class XdeContactMaterial : ScriptableObject
    {
    }

    /// <summary>How groupA and groupB interact (collide, interfere, or ignore each other).</summary>
    [System.Serializable]
    public class CGInfo
    {
        public XdeCollisionGroup groupA;
        public XdeCollisionGroup groupB;
        public collision_mode mode = collision_mode.interaction_mode_collide;

        internal bool Is(XdeCollisionGroup a, XdeCollisionGroup b) => (groupA == a && groupB == b) || (groupA == b && groupB == a);
    }

    /// <summary>Groups and the interaction of each pair of them (a symmetric matrix kept as a list of pairs).</summary>
    [CreateAssetMenu(menuName = "XDE/Collision Rule")]
    public class XdeCollisionRule : ScriptableObject
    {
        public List<XdeCollisionGroup> groups = new List<XdeCollisionGroup>();
        public List<CGInfo> infos = new List<CGInfo>();

        public int GetGroupIndex(XdeCollisionGroup group) => groups.IndexOf(group);

        /// <summary>The pair of groups i and j (either order), null when the rule has none.</summary>
        public CGInfo GetInfo(int i, int j)
        {
            if (i < 0 || j < 0 || i >= groups.Count || j >= groups.Count)
                return null;
            return infos.Find(info => info.Is(groups[i], groups[j]));
        }

        /// <summary>Sets info as the pair of groups i and j, replacing the one there was.</summary>
        public void AddInfo(CGInfo info, int i, int j)
        {
            info.groupA = groups[i];
            info.groupB = groups[j];
            infos.RemoveAll(x => x != info && x.Is(info.groupA, info.groupB));
            if (!infos.Contains(info))
                infos.Add(info);
        }

        /// <summary>Gives every pair of groups an entry (colliding by default) and drops the entries of groups no longer listed.</summary>
        public void UpdateMatrix()
        {
            CleanUp(false);
            for (int i = 0; i < groups.Count; i++)
                for (int j = i; j < groups.Count; j++)
                    if (GetInfo(i, j) == null)
                        infos.Add(new CGInfo { groupA = groups[i], groupB = groups[j] });
        }

        /// <summary>Drops missing groups, and entries whose groups are missing or that repeat a pair.</summary>
        public void CleanUp(bool verbose)
        {
            groups.RemoveAll(g => g == null);
            for (int k = infos.Count - 1; k >= 0; k--)
            {
                var info = infos[k];
                bool orphan = info == null || !groups.Contains(info.groupA) || !groups.Contains(info.groupB);
                if (orphan || infos.FindIndex(x => x != null && x.Is(info.groupA, info.groupB)) < k)
                {
                    if (verbose)
                        Debug.Log("[" + name + "] collision rule entry removed");
                    infos.RemoveAt(k);
                }
            }
        }
    }

    /// <summary>
    /// The scene's collision rules (on the XdeScene object): rules[0] holds the scene's groups and
    /// pairs; the additional rules integrated (a collision monitor's) are sent to the engine beside
    /// it and kept out of rules, whose groups a loaded body drops for its type's group
    /// (KinematicsManager.CheckRigidBodyLayers). While the simulation runs, changes are sent to the engine.
    /// </summary>
    [AddComponentMenu("XDE/Collision/Xde Collision Rule Set")]
    public class XdeCollisionRuleSet : XdeBehaviour
    {
        [Inject] private UCCollisionRuleSet m_component;

        public List<XdeCollisionRule> rules = new List<XdeCollisionRule>();

        internal readonly List<XdeCollisionRule> m_integrated = new List<XdeCollisionRule>();

        [Inject]
        private void Register()
        {
            if (EnabledInHierarchy(this))
                m_component.RegisterBehaviour(this);
        }

        public override IUnityComponent UnityComponent => m_component;
        public UCCollisionRuleSet Component => m_component;

        private XdeCollisionRule Main
        {
            get
            {
                if (rules.Count == 0)
                {
                    var r = ScriptableObject.CreateInstance<XdeCollisionRule>();
                    r.name = name + " rule";
                    rules.Add(r);
                }
                return rules[0];
            }
        }

        /// <summary>Mode between groups i and j of rules[0]; they collide when the pair has no entry.</summary>
        public collision_mode GetMode(int i, int j) => Main.GetInfo(i, j)?.mode ?? collision_mode.interaction_mode_collide;

        public void SetInteractionMode(int i, int j, collision_mode mode)
        {
            var info = Main.GetInfo(i, j);
            if (info == null)
                Main.AddInfo(info = new CGInfo(), i, j);
            info.mode = mode;
            m_component?.Apply();
        }

        /// <summary>Adds rule (an additional rule; rules[0] stays as it is) to the rules sent with rules[0], and sends them to the engine.</summary>
        public void IntegrateRule(XdeCollisionRule rule)
        {
            if (rule != null && rule != Main && !m_integrated.Contains(rule))
                m_integrated.Add(rule);
            m_component?.Apply();
        }

        /// <summary>Removes the groups, and every pair they are in, from rules[0], the integrated rules holding them and the engine.</summary>
        public void RemoveGroups(List<XdeCollisionGroup> groups)
        {
            var main = Main;
            foreach (var g in groups.ToArray())
                main.groups.Remove(g);
            main.CleanUp(false);
            m_integrated.RemoveAll(r => r.groups.Exists(groups.Contains));
            m_component?.Apply(groups);
        }
    }

    /// <summary>Rules of an object (a collision monitor, a player) that join the scene's rule set.</summary>
    [AddComponentMenu("XDE/Collision/Xde Additional Rules")]
    public class XdeAdditionalRules : MonoBehaviour
    {
        public List<XdeCollisionRule> rules = new List<XdeCollisionRule>();

        public List<XdeCollisionGroup> groups
        {
            get
            {
                var r = new List<XdeCollisionGroup>();
                foreach (var rule in rules)
                    if (rule != null)
                        r.AddRange(rule.groups);
                return r;
            }
        }

        public void IntegrateToRuleSet()
        {
            var set = FindObjectOfType<XdeCollisionRuleSet>();
            if (set == null)
                return;
            foreach (var rule in rules)
                set.IntegrateRule(rule);
        }

        public void RemoveFromRuleSet()
        {
            var set = FindObjectOfType<XdeCollisionRuleSet>();
            if (set != null)
                set.RemoveGroups(groups);
        }
    }
}

namespace RalmeTor.Core
{
    public partial class XdeRigidBody
    {
        /// <summary>Collision groups of the body; the scene's rules say which groups collide.</summary>
        public List<XdeCollisionGroup> collisionGroups = new List<XdeCollisionGroup>();
        public XdeContactMaterial contactMaterial;
    }

    public abstract partial class XdeSkeleton
    {
        public XdeContactMaterial contactMaterial;
    }
}

namespace RalmeTor.Core.Component
{
    /// <summary>
    /// Engine side of the scene's collision rules: the groups, the mode of every pair of groups,
    /// and the groups of every rigid body of the scene.
    /// </summary>
    public class UCCollisionRuleSet : UnityComponent<xde.client.core.CollisionRules, XdeCollisionRuleSet>
    {
        public override void Configure() { Apply(); }

        /// <summary>Sends the rules (after removing the groups removed) to the engine, when it runs.</summary>
        internal void Apply(List<XdeCollisionGroup> removed = null)
        {
            if (m_icc == null || m_behaviour.rules.Count == 0)
                return;
            if (removed != null)
                foreach (var g in removed)
                    if (g != null)
                        m_icc.remove_group(g.name);
            var rule = m_behaviour.rules[0];
            foreach (var g in rule.groups)
                m_icc.add_group(g.name);
            for (int i = 0; i < rule.groups.Count; i++)
                for (int j = i; j < rule.groups.Count; j++)
                    m_icc.set_interaction(rule.groups[i].name, rule.groups[j].name, m_behaviour.GetMode(i, j));
            foreach (var added in m_behaviour.m_integrated)
                for (int i = 0; i < added.groups.Count; i++)
                {
                    m_icc.add_group(added.groups[i].name);
                    for (int j = i; j < added.groups.Count; j++)
                        m_icc.set_interaction(added.groups[i].name, added.groups[j].name, added.GetInfo(i, j)?.mode ?? collision_mode.interaction_mode_collide);
                }
            m_sent.Clear();
            Write();
        }

        private readonly Dictionary<xde.client.core.RigidBody, string> m_sent = new Dictionary<xde.client.core.RigidBody, string>();

        /// <summary>Sends the groups of the bodies that joined the simulation or changed groups since the last step.</summary>
        public override void Write()
        {
            foreach (var body in Object.FindObjectsOfType<XdeRigidBody>())
            {
                var client = body.Component?.ClientComponent;
                if (client == null)
                    continue;
                var names = body.collisionGroups.FindAll(g => g != null).ConvertAll(g => g.name).ToArray();
                var key = string.Join("\n", names);
                if (m_sent.TryGetValue(client, out var sent) && sent == key)
                    continue;
                m_sent[client] = key;
                m_icc.set_body_groups(client, names);
            }
        }
    }
}
