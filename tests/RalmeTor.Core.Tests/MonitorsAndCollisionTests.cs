/*
 * Tests how controllers, monitors and collision rules pass values between the scene and the engine
 * as the simulation cycle runs. Each test builds its objects in Load and starts physics. It then
 * plays the engine by writing straight into the client components the behaviours expose, and
 * checks what the behaviours read, raise or post after a Host.Step. The collider tests share
 * BuildColliderMonitor, which wires a rule, a groups monitor and three bodies. The publisher test
 * also runs a local HTTP listener to capture what gets posted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using cysario.unity.math;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Collision.Monitoring;
using RalmeTor.Core.Monitoring;
using UnityEngine;
using UnityStandIn;
using xde_types.core;
using Xunit;
using Zenject;

namespace RalmeTor.Core.Tests
{
    /// <summary>The controllers, monitors and collision behaviours as the scene cycle runs them.</summary>
    [Collection("Unity host")]
    public class MonitorsAndCollisionTests : SceneTest
    {
        /// <summary>
        /// Gives the body a hinge about world up, with the body as child and no parent body set.
        /// </summary>
        private static XdeHingeJoint Hinge(XdeRigidBody body)
        {
            var hinge = body.gameObject.AddComponent<XdeHingeJoint>();
            hinge.childBody = body;
            hinge.axis = Vector3.up;
            return hinge;
        }

        /// <summary>
        /// Collision groups are ScriptableObjects; the engine knows them by name, as the asserts on
        /// engine.groups show.
        /// </summary>
        private static XdeCollisionGroup Group(string name)
        {
            var g = ScriptableObject.CreateInstance<XdeCollisionGroup>();
            g.name = name;
            return g;
        }

        [Fact]
        public async Task PDControllerWritesItsDesiredPositionToItsJointEachStep()
        {
            XdeHingeJoint hinge = null;
            XdeUnitJointPDController pd = null;
            Load(() =>
            {
                hinge = Hinge(Add<XdeRigidBody>("Arm"));
                pd = hinge.gameObject.AddComponent<XdeUnitJointPDController>();
                pd.targetJoint = hinge;
                // Positions are set in degrees and the client receives radians, so 30 becomes PI/6
                // (about 0.5236).
                pd.initialDesiredPosition = 30;
                pd.proportionalGain = 200;
            });
            await m_scene.StartPhysicAsync();

            var client = pd.Component.ClientComponent;
            Assert.Same(hinge.Component.ClientComponent, client.p_joint);
            Assert.Equal(200, client.p_proportional_gain);
            Assert.Equal(30, pd.desiredPosition);
            Assert.Equal(Math.PI / 6, client.desired_position, 6);

            pd.desiredPosition = 90;
            pd.desiredVelocity = -45;
            // One step pushes the new targets: 90 degrees becomes PI/2, and -45 degrees per second
            // becomes -PI/4.
            Host.Step();
            Assert.Equal(Math.PI / 2, client.desired_position, 6);
            Assert.Equal(-Math.PI / 4, client.desired_velocity, 6);
        }

        [Fact]
        public async Task JointAndVelocityMonitorsReadTheirValuesEachStep()
        {
            XdeHingeJoint hinge = null;
            XdeUnitJointMonitor jointMonitor = null;
            XdeRigidBodyVelocityMonitor velocityMonitor = null;
            Load(() =>
            {
                var arm = Add<XdeRigidBody>("Arm");
                hinge = Hinge(arm);
                hinge.initialAngle = 10;
                jointMonitor = arm.gameObject.AddComponent<XdeUnitJointMonitor>();
                jointMonitor.targetJoint = hinge;
                velocityMonitor = arm.gameObject.AddComponent<XdeRigidBodyVelocityMonitor>();
                velocityMonitor.targetBody = arm;
            });
            await m_scene.StartPhysicAsync();
            // Before any engine change, the monitor reads the hinge's initial 10 degrees.
            Assert.Equal(10, jointMonitor.currentPosition, 6);

            // The engine turns the hinge and moves the body.
            hinge.Component.ClientComponent.position = Math.PI / 4;
            var engineVelocity = new Twist(new Vector3(0, 1, 0), new Vector3(0.5f, 0, 0));
            velocityMonitor.Component.ClientComponent.velocity = engineVelocity;
            // After a step the monitor converts PI/4 back to 45 degrees and copies both parts of
            // the body's twist.
            Host.Step();

            Assert.Equal(45, jointMonitor.currentPosition, 6);
            Assert.Equal(engineVelocity.linearVelocity, velocityMonitor.velocity.linearVelocity);
            Assert.Equal(engineVelocity.angularVelocity, velocityMonitor.velocity.angularVelocity);
        }

        [Fact]
        public async Task DistanceMonitorReportsTheGapBetweenTwoBodies()
        {
            XdeRigidBody a = null, b = null;
            XdeDistanceMonitor monitor = null;
            Load(() =>
            {
                a = Add<XdeRigidBody>("A");
                // B at (3, 4, 0) and A at the origin form a 3-4-5 triangle, so the first gap is 5.
                b = Add<XdeRigidBody>("B", new Vector3(3, 4, 0));
                monitor = Add<XdeDistanceMonitor>("Distance");
                monitor.targetRigidBody1 = new[] { a };
                monitor.targetRigidBody2 = new[] { b };
            });
            await m_scene.StartPhysicAsync();
            Host.Step();
            Assert.Equal(5f, monitor.gap, 4);
            Assert.Equal(new Vector3(3, 4, 0), monitor.pos2);

            // Moving B in Unity is picked up on the next step, and the gap becomes 2.
            b.transform.position = new Vector3(0, 2, 0);
            Host.Step();
            Assert.Equal(2f, monitor.gap, 4);
            Assert.Equal(Vector3.zero, monitor.pos1);
        }

        [Fact]
        public async Task CollisionGroupsAndRulesAreConfiguredOnTheEngine()
        {
            XdeCollisionRuleSet ruleSet = null;
            XdeRigidBody body = null;
            XdeCollisionGroup parts = Group("parts"), tools = Group("tools"), hands = Group("hands");
            Load(() =>
            {
                ruleSet = m_root.AddComponent<XdeCollisionRuleSet>();
                var rule = ScriptableObject.CreateInstance<XdeCollisionRule>();
                rule.groups.Add(parts);
                rule.groups.Add(tools);
                rule.UpdateMatrix();
                ruleSet.rules.Add(rule);
                // Indices follow rule.groups, so 0 and 1 set the parts-tools pair to interfere.
                // Pairs left unset, like parts with itself, come through as collide.
                ruleSet.SetInteractionMode(0, 1, collision_mode.interaction_mode_interfere);
                body = Add<XdeRigidBody>("Part");
                body.collisionGroups.Add(parts);
            });
            await m_scene.StartPhysicAsync();

            var engine = ruleSet.Component.ClientComponent;
            Assert.Equal(new[] { "parts", "tools" }, engine.groups);
            Assert.Equal(collision_mode.interaction_mode_interfere, engine.modes[("tools", "parts")]);
            Assert.Equal(collision_mode.interaction_mode_collide, engine.modes[("parts", "parts")]);
            Assert.Equal(new[] { "parts" }, engine.body_groups[body.Component.ClientComponent]);
            // A group added to a running body reaches the engine on the next step.
            body.collisionGroups.Add(tools);
            Host.Step();
            Assert.Equal(new[] { "parts", "tools" }, engine.body_groups[body.Component.ClientComponent]);

            // An object's additional rules join while the simulation runs, then leave.
            var holder = Add<XdeAdditionalRules>("Player");
            var extra = ScriptableObject.CreateInstance<XdeCollisionRule>();
            extra.groups.Add(parts);
            extra.groups.Add(hands);
            // Indices 0 and 1 refer to extra's own list, so this sets parts with hands to none.
            extra.AddInfo(new CGInfo { mode = collision_mode.interaction_mode_none }, 0, 1);
            holder.rules.Add(extra);
            // IntegrateToRuleSet applies the extra rule at once, with no step in between, since
            // the next assert reads the mode right away.
            holder.IntegrateToRuleSet();
            Assert.Equal(collision_mode.interaction_mode_none, engine.modes[("parts", "hands")]);
            Assert.Equal(new[] { parts, tools }, ruleSet.rules[0].groups); // the scene's rule stays as it is

            // Removing hands takes it and every pair naming it off the engine, while the scene's
            // rule keeps its two groups.
            ruleSet.RemoveGroups(new List<XdeCollisionGroup> { hands });
            Assert.DoesNotContain("hands", engine.groups);
            Assert.False(engine.modes.ContainsKey(("parts", "hands")));
            Assert.Equal(2, ruleSet.rules[0].groups.Count);
        }

        [Fact]
        public async Task PositionManipulatorAttachesAtStartAndFollowsItsDevice()
        {
            XdeRigidBody body = null;
            XdeOpenVRDevice tracker = null;
            XdePositionBasedManipulator manipulator = null;
            Load(() =>
            {
                body = Add<XdeRigidBody>("Part", new Vector3(0, 2, 0));
                tracker = Add<XdeOpenVRDevice>("Tracker", new Vector3(1, 0, 0));
                manipulator = Add<XdePositionBasedManipulator>("Hand");
                manipulator.targetRigidBody = body;
                manipulator.device = tracker;
            });
            // Starting physics attaches the manipulator without an explicit attach call.
            await m_scene.StartPhysicAsync();

            var engine = manipulator.Component.ClientComponent;
            Assert.True(manipulator.IsAttached);
            Assert.Same(body.Component.ClientComponent, engine.p_body);
            // The offset keeps the body where it is relative to the device.
            Assert.Equal(new Vector3(-1, 2, 0), engine.p_offset.position);

            // Moving the tracker changes the device pose the engine sees after one step.
            tracker.transform.position = new Vector3(1, 1, 0);
            Host.Step();
            Assert.Equal(new Vector3(1, 1, 0), engine.device_pose.position);

            // DetachAsync reports success with true and leaves the manipulator detached.
            Assert.True(await manipulator.DetachAsync());
            Assert.False(manipulator.IsAttached);
        }

        [Fact]
        public void RuleMatrixKeepsOneEntryPerPairOfListedGroups()
        {
            var rule = ScriptableObject.CreateInstance<XdeCollisionRule>();
            XdeCollisionGroup a = Group("a"), b = Group("b"), gone = Group("gone");
            rule.groups.AddRange(new[] { a, b });
            // For n groups the matrix keeps n(n+1)/2 unordered pairs, self-pairs included, so two
            // groups give three.
            rule.UpdateMatrix();
            Assert.Equal(3, rule.infos.Count); // aa, ab, bb
            // Both index orders return the same entry object; an index past the group list returns
            // null.
            Assert.Same(rule.GetInfo(0, 1), rule.GetInfo(1, 0));
            Assert.Null(rule.GetInfo(0, 2));

            // A new entry for a pair replaces the old one, in either order.
            rule.AddInfo(new CGInfo { mode = collision_mode.interaction_mode_none }, 1, 0);
            Assert.Equal(3, rule.infos.Count);
            Assert.Equal(collision_mode.interaction_mode_none, rule.GetInfo(0, 1).mode);

            // Entries of groups no longer listed, and repeated pairs, go on clean-up.
            rule.infos.Add(new CGInfo { groupA = a, groupB = gone });
            rule.infos.Add(new CGInfo { groupA = b, groupB = a });
            // Clean-up leaves three entries, one per listed pair, and the a-b pair still reads
            // mode none.
            rule.CleanUp(false);
            Assert.Equal(3, rule.infos.Count);
            Assert.Equal(collision_mode.interaction_mode_none, rule.GetInfo(0, 1).mode);
        }

        /// <summary>As the Studio builds a collision monitor: two groups, a groups monitor, the watched body in group 1, another in group 2, a third in none.</summary>
        private (XdeColliderMonitor, XdeCollisionGroupsMonitor, XdeRigidBody[]) BuildColliderMonitor()
        {
            // The rule goes on the monitor's own XdeAdditionalRules, and the groups monitor
            // watches the g1-g2 pair. Only the watched body is listed on the collider monitor; the
            // stranger belongs to no group.
            var monitor = Add<XdeColliderMonitor>("Collision Monitor");
            var rule = ScriptableObject.CreateInstance<XdeCollisionRule>();
            XdeCollisionGroup g1 = Group("g1"), g2 = Group("g2");
            rule.groups.Add(g1);
            rule.groups.Add(g2);
            rule.UpdateMatrix();
            monitor.gameObject.AddComponent<XdeAdditionalRules>().rules.Add(rule);
            var groups = monitor.gameObject.AddComponent<XdeCollisionGroupsMonitor>();
            groups.groupPairs = new[] { new XdeCollisionGroupsMonitor.GroupPair { groupA = g1, groupB = g2 } };
            monitor.groupMonitor = groups;
            var watched = Add<XdeRigidBody>("Watched");
            watched.collisionGroups.Add(g1);
            var other = Add<XdeRigidBody>("Other");
            other.collisionGroups.Add(g2);
            var stranger = Add<XdeRigidBody>("Stranger");
            monitor.bodies.Add(watched);
            // monitor.bodies is filled before these three calls run.
            monitor.CreateContactMonitors();
            monitor.CreateInterferenceMonitors();
            monitor.InitBodyMonitors();
            return (monitor, groups, new[] { watched, other, stranger });
        }

        /// <summary>
        /// Builds an engine contact from two bodies' client components, so it is only called after
        /// physics has started.
        /// </summary>
        private static xde.client.core.Contact Touch(XdeRigidBody a, XdeRigidBody b) =>
            new xde.client.core.Contact { bodyA = a.Component.ClientComponent, bodyB = b.Component.ClientComponent };

        [Fact]
        public async Task ColliderMonitorRaisesItsContactEvents()
        {
            XdeColliderMonitor monitor = null;
            XdeCollisionGroupsMonitor groups = null;
            XdeRigidBody[] b = null;
            Load(() => (monitor, groups, b) = BuildColliderMonitor());
            var events = new List<string>();
            // Handlers record each event with the two body names, in the order the monitor passes
            // them.
            monitor.OnContactStarted += (x, y) => events.Add("start " + x.name + " " + y.name);
            monitor.OnContactEnded += (x, y) => events.Add("end " + x.name + " " + y.name);
            await m_scene.StartPhysicAsync();

            // The engine reports the watched body touching the other one, and a body outside group 2.
            var engine = groups.Component.ClientComponent;
            engine.contacts.Add(Touch(b[0], b[1]));
            // The stranger is in no group, so its contact with the watched body raises nothing and
            // is not listed among the colliders.
            engine.contacts.Add(Touch(b[2], b[0]));
            Host.Step();
            Assert.Equal(new[] { "start Watched Other" }, events);
            // BodyColliders[0] belongs to the watched body, the only entry in monitor.bodies.
            Assert.Equal(new[] { b[1] }, monitor.BodyColliders[0].colliders);

            engine.contacts.Clear();
            // With the contact gone, the next step raises the end event and empties the collider
            // list.
            Host.Step();
            Assert.Equal(new[] { "start Watched Other", "end Watched Other" }, events);
            Assert.Empty(monitor.BodyColliders[0].colliders);
        }

        [Fact]
        public async Task ColliderPublisherPostsWhenTheContactStateFlips()
        {
            var posts = new List<string>();
            int port;
            // Binding port 0 lets the system pick a free port, which is released and then reused
            // for the HTTP listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // The server loop runs on a pool thread and records every request body. posts is
            // locked because the test thread also reads it.
            var serving = Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // Closing the listener makes GetContext throw one of these two exceptions,
                    // which ends the loop.
                    try { ctx = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    using (var reader = new StreamReader(ctx.Request.InputStream))
                        lock (posts) posts.Add(reader.ReadToEnd());
                    // Each request gets an empty 200 reply, so the poster's request completes.
                    ctx.Response.StatusCode = 200;
                    ctx.Response.Close();
                }
            });
            try
            {
                XdeCollisionGroupsMonitor groups = null;
                XdeRigidBody[] b = null;
                Load(() =>
                {
                    XdeColliderMonitor monitor;
                    (monitor, groups, b) = BuildColliderMonitor();
                    var service = monitor.gameObject.AddComponent<XdeWebService>();
                    service.url = "http://127.0.0.1:" + port;
                    var poster = monitor.gameObject.AddComponent<XdeWebServicePost>();
                    poster.webservice = service;
                    poster.resource = "/setTags";
                    var publisher = monitor.gameObject.AddComponent<XdeWSColliderPublisher>();
                    publisher.monitor = monitor;
                    publisher.webservicePoster = poster;
                    publisher.topicName = "touch";
                    // With wrapInData false, the topic appears at the top level of the posted
                    // JSON, as the last assert reads.
                    publisher.wrapInData = false;
                });
                await m_scene.StartPhysicAsync();
                groups.Component.ClientComponent.contacts.Add(Touch(b[0], b[1]));
                // The first step with the contact flips the state to true and posts. The second
                // step changes nothing and posts nothing.
                Host.Step();
                Host.Step();
                groups.Component.ClientComponent.contacts.Clear();
                // Clearing the contacts flips the state back to false, giving the fourth post.
                Host.Step();

                // Forced on INITIALIZED and ACTIVE, then one post per flip.
                lock (posts)
                    Assert.Equal(new[] { "false", "false", "true", "false" }, posts.ConvertAll(p => p.Contains("true") ? "true" : "false"));
                Assert.Contains("\"touch\" : true", posts[2]);
            }
            finally
            {
                // Closing the listener also stops the serving loop above.
                listener.Close();
            }
        }
    }
}
