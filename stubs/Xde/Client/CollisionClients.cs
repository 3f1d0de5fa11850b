// Stands in for the XDE engine's collision configuration and collision monitoring clients: the
// groups, the interaction mode of each pair of groups and each body's groups are kept in memory as
// the engine would receive them; the contacts a monitor reads are the ones the engine reports
// (nothing computes them in the stand-in: tests or callers add them to `contacts`).
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using xde_types.core;

namespace xde.client.core
{
    public class CollisionRules : ClientComponent
    {
        public readonly List<string> groups = new List<string>();
        /// <summary>Mode of each pair of groups, keyed by the two names in either order.</summary>
        public readonly Dictionary<(string, string), collision_mode> modes = new Dictionary<(string, string), collision_mode>();
        public readonly Dictionary<RigidBody, string[]> body_groups = new Dictionary<RigidBody, string[]>();

        public void add_group(string name) { if (!groups.Contains(name)) groups.Add(name); }

        public void remove_group(string name)
        {
            groups.Remove(name);
            foreach (var k in new List<(string, string)>(modes.Keys))
                if (k.Item1 == name || k.Item2 == name) modes.Remove(k);
        }

        public void set_interaction(string a, string b, collision_mode mode) { modes[(a, b)] = mode; modes[(b, a)] = mode; }

        public void set_body_groups(RigidBody body, string[] names) { body_groups[body] = names; }
    }

    public struct Contact
    {
        public RigidBody bodyA, bodyB;
        public Vector3 point, normal;
        public float distance;
        /// <summary>An interference (interpenetration of bodies that only interfere) rather than a solved contact.</summary>
        public bool interference;
    }

    public class CollisionGroupsMonitor : ClientComponent
    {
        public bool p_enabled;
        public monitoring_filter p_filter;
        public monitoring_type p_type;
        public List<RigidBody> p_bodies = new List<RigidBody>();
        public List<string> p_groups = new List<string>();
        public List<(RigidBody, RigidBody)> p_body_pairs = new List<(RigidBody, RigidBody)>();
        public List<(string, string)> p_group_pairs = new List<(string, string)>();

        public readonly List<Contact> contacts = new List<Contact>();

        public void read_contacts(List<Contact> value) { value.Clear(); if (p_enabled) value.AddRange(contacts); }
        public Task call_enableAsync(bool enable) { p_enabled = enable; return Task.CompletedTask; }
    }
}
