/*
 * Tests the web-service components of a scene against a real HTTP listener on loopback. Each test
 * instance starts its own listener, builds a scene through the Unity host with a SceneContext
 * running XdeCoreInstaller, and wires posters, getters and publishers to the listener's URL. The
 * test then starts physics, steps the host, and checks what the listener recorded and what the
 * components now hold. The listener's request list is written on a background thread and read by
 * the test thread, so both sides lock on it. The host is reset on construction and on disposal, so
 * no test sees another's scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RalmeTor.Core.Monitoring;
using RalmeTor.EFlexible;
using UnityEngine;
using UnityEngine.Networking;
using UnityStandIn;
using xde_types.eflexible;
using Xunit;
using Zenject;

namespace RalmeTor.Core.Tests
{
    /// <summary>The web-service posters and readers against a service on 127.0.0.1, and the wire.</summary>
    [Collection("Unity host")]
    public class WebServiceTests : IDisposable
    {
        /// <summary>An HTTP service on a free loopback port: records each request and answers Answer.</summary>
        private sealed class Service : IDisposable
        {
            private readonly HttpListener m_listener = new HttpListener();
            /// <summary>
            /// Written by the listening loop and read by the tests, so every access, including the
            /// tests' own asserts, locks on this list.
            /// </summary>
            public readonly List<(string method, string path, string type, string body)> Requests = new List<(string, string, string, string)>();
            /// <summary>
            /// Volatile because the test thread swaps it mid-test while the loop reads it for each
            /// request, so the next request after a write gets the new text.
            /// </summary>
            public volatile string Answer = "ok";
            public readonly string Url;

            public Service()
            {
                // Binding port 0 makes the OS pick a free port; the probe is stopped so the
                // HttpListener can take that port on 127.0.0.1.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port;
                m_listener.Prefixes.Add(Url + "/");
                m_listener.Start();
                // The loop handles one request at a time until the listener stops listening.
                Task.Run(() =>
                {
                    while (m_listener.IsListening)
                    {
                        HttpListenerContext ctx;
                        // Closing the listener in Dispose makes the blocking GetContext throw one
                        // of these, and each of them ends the loop.
                        try { ctx = m_listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; } catch (InvalidOperationException) { return; }
                        // The request is recorded before the answer is written, so a caller that
                        // has received its answer will also find its request in the list.
                        using (var reader = new StreamReader(ctx.Request.InputStream))
                            lock (Requests) Requests.Add((ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, ctx.Request.ContentType, reader.ReadToEnd()));
                        // Answer is read per request, after recording, so a value set before a
                        // request is the one that request receives.
                        byte[] answer = Encoding.UTF8.GetBytes(Answer);
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                        ctx.Response.Close();
                    }
                });
            }

            /// <summary>
            /// Copies the POST bodies in arrival order while holding the lock, so the caller can
            /// enumerate the result without locking.
            /// </summary>
            public List<string> Posts() { lock (Requests) return Requests.Where(r => r.method == "POST").Select(r => r.body).ToList(); }

            public void Dispose() => m_listener.Close();
        }

        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets a fresh listener on a
        /// fresh port.
        /// </summary>
        private readonly Service m_service = new Service();
        private GameObject m_root;
        private XdeScene m_scene;

        public WebServiceTests() => Host.Reset();

        /// <summary>
        /// The listener is closed first, which ends its loop, and the shared host is reset
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            m_service.Dispose();
            Host.Reset();
        }

        /// <summary>
        /// The scene callback creates m_root and m_scene before calling build, so build can use
        /// Add; the host is stepped once after the load.
        /// </summary>
        private void Load(Action build)
        {
            Host.RegisterScene("Simulation", _ =>
            {
                var context = new GameObject("SceneContext").AddComponent<SceneContext>();
                context.Installers = new MonoInstaller[] { context.gameObject.AddComponent<XdeCoreInstaller>() };
                m_root = new GameObject("Scene");
                m_scene = m_root.AddComponent<XdeScene>();
                build();
            });
            Host.LoadScene("Simulation");
            Host.Step();
        }

        /// <summary>
        /// Only valid inside or after Load's build callback, since m_root is null until then.
        /// </summary>
        private T Add<T>(string name, Vector3 position = default) where T : UnityEngine.Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(m_root.transform);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        /// <summary>
        /// The service and the poster sit on the same object, and the service's base URL is the
        /// listener's.
        /// </summary>
        private XdeWebServicePost Poster(GameObject go)
        {
            var service = go.AddComponent<XdeWebService>();
            service.url = m_service.Url;
            var poster = go.AddComponent<XdeWebServicePost>();
            poster.webservice = service;
            return poster;
        }

        /// <summary>
        /// Uses Add, so it must be called from inside a build callback; the resource is the path
        /// the getter requests.
        /// </summary>
        private XdeWebServiceGet Getter(string resource)
        {
            var getter = Add<XdeWebServiceGet>("Getter");
            getter.webservice = getter.gameObject.AddComponent<XdeWebService>();
            getter.webservice.url = m_service.Url;
            getter.resource = resource;
            return getter;
        }

        [Fact]
        public async Task PostersSendJsonAndReportTheAnswer()
        {
            XdeWebServicePost poster = null;
            Load(() => poster = Poster(new GameObject("Service")));

            m_service.Answer = "first";
            // The first post is synchronous, and the log line it leaves ends with the answer it
            // received.
            poster.PostHttp("{\"a\":1}");
            Assert.Contains(Debug.Logs, l => l.Type == LogType.Log && l.Message.EndsWith(" / first"));
            m_service.Answer = "second";
            await poster.PostHttpAsync("{\"b\":2}");
            Assert.Contains(Debug.Logs, l => l.Message == "second");

            // The coroutine's last value is the answer.
            m_service.Answer = "third";
            // The coroutine is driven by hand. The first MoveNext yields the request operation,
            // the host runs until that operation is done, and the second MoveNext yields the
            // response text.
            IEnumerator post = poster.webservice.SendPost("/other", "{\"c\":3}");
            Assert.True(post.MoveNext());
            var op = (UnityWebRequestAsyncOperation)post.Current;
            Assert.True(Host.RunUntil(() => op.isDone, 10));
            Assert.True(post.MoveNext());
            Assert.Equal("third", post.Current);

            // All three bodies arrive in call order with a JSON content type. The two poster calls
            // go to /setTags, and SendPost uses the path it was given.
            lock (m_service.Requests)
                Assert.Equal(new[]
                {
                    ("POST", "/setTags", "application/json", "{\"a\":1}"),
                    ("POST", "/setTags", "application/json", "{\"b\":2}"),
                    ("POST", "/other", "application/json", "{\"c\":3}"),
                }, m_service.Requests);
        }

        [Fact]
        public async Task JointPublisherPostsOncePerThresholdCrossing()
        {
            XdeHingeJoint hinge = null;
            Load(() =>
            {
                var arm = Add<XdeRigidBody>("Arm");
                hinge = arm.gameObject.AddComponent<XdeHingeJoint>();
                hinge.childBody = arm;
                var monitor = arm.gameObject.AddComponent<XdeUnitJointMonitor>();
                monitor.targetJoint = hinge;
                var publisher = arm.gameObject.AddComponent<XdeWSUnitJointPublisher>();
                publisher.monitor = monitor;
                publisher.webservicePoster = Poster(arm.gameObject);
                publisher.topicName = "open";
                publisher.triggerValue = 20;
            });
            await m_scene.StartPhysicAsync();
            var engine = hinge.Component.ClientComponent;
            // Pi/4 rad is 45 degrees, above the trigger of 20. Setting 0 afterwards brings the
            // joint back below it.
            engine.position = Math.PI / 4;   // 45 degrees
            Host.Step(3);
            engine.position = 0;
            Host.Step(3);

            // Forced on INITIALIZED and ACTIVE, then one post per crossing.
            var posts = m_service.Posts();
            // The fourth post, false, comes from the joint's return to 0.
            Assert.Equal(new[] { false, false, true, false }, posts.Select(p => p.Contains("true")));
            // The payload is outer JSON whose data field is a string holding the escaped inner
            // object.
            Assert.Equal("{ \"data\" : \"  { \\\"open\\\" : true}\" }", posts[2]);
        }

        [Fact]
        public async Task RaycastPublisherPostsWhenItsHitStateFlips()
        {
            XdeWSRaycastPublisher publisher = null;
            BoxCollider obstacle = null;
            Load(() =>
            {
                var sensor = Add<LineRenderer>("Sensor");
                Poster(sensor.gameObject);
                publisher = sensor.gameObject.AddComponent<XdeWSRaycastPublisher>();
                publisher.topicName = "blocked";
                // With a length of 1, the obstacle is out of reach at z 3, hit at z 0.5, and out
                // of reach again at z 1.5, where its near face sits at 1.4.
                publisher.raycastLength = 1;
                obstacle = Add<BoxCollider>("Obstacle", new Vector3(0, 0, 3));
                obstacle.size = new Vector3(0.2f, 0.2f, 0.2f);
            });
            await m_scene.StartPhysicAsync();
            Host.Step(2);
            obstacle.transform.position = new Vector3(0, 0, 0.5f);
            Host.Step(2);
            Assert.True(publisher.currentState);
            // While the ray hits, the line's material takes the hit colour.
            Assert.Equal((Color)publisher.raycastColorHit, publisher.GetComponent<LineRenderer>().sharedMaterial.color);
            obstacle.transform.position = new Vector3(0, 0, 1.5f);
            Host.Step(2);

            // Forced on ACTIVE only (nothing is posted while INITIALIZED), then one post per flip.
            Assert.Equal(new[] { false, true, false }, m_service.Posts().Select(p => p.Contains("true")));
        }

        [Fact]
        public async Task GetSideReadsTheValueAtItsPointerIntoItsTarget()
        {
            XdeWSToInt toInt = null;
            // Set before Load, so the very first GET already returns the value.
            m_service.Answer = "{\"pos\":3}";
            Load(() =>
            {
                var getter = Getter("/state");
                toInt = Add<XdeWSToInt>("Counter");
                toInt.webserviceGetter = getter;
                toInt.intPointer = "/pos";
            });
            await m_scene.StartPhysicAsync();
            // RunUntil returns true only if the condition held before its limit of 10 ran out.
            Assert.True(Host.RunUntil(() => toInt.intState == 3, 10));
            lock (m_service.Requests)
                Assert.All(m_service.Requests, r => Assert.Equal(("GET", "/state"), (r.method, r.path)));
        }

        [Fact]
        public async Task GetSideLogsABadAnswerOnceAndKeepsItsLastValue()
        {
            XdeWSToInt toInt = null;
            m_service.Answer = "{\"pos\":3}";
            Load(() =>
            {
                var getter = Getter("/state");
                toInt = Add<XdeWSToInt>("Counter");
                toInt.webserviceGetter = getter;
                toInt.intPointer = "/pos";
            });
            await m_scene.StartPhysicAsync();
            Assert.True(Host.RunUntil(() => toInt.intState == 3, 10));

            m_service.Answer = "not json";
            // Five steps of polling the unparsable answer leave the value at 3 and produce exactly
            // one error log.
            Host.Step(5);
            Assert.Equal(3, toInt.intState);
            Assert.Single(Debug.Logs, l => l.Type == LogType.Error);
        }

        [Fact]
        public async Task CullerLetsItsComponentsActOnlyWhenTheServiceSelectsItsId()
        {
            XdeWSToInt toInt = null;
            // The pointer /pos[1] selects 7 from [5,7], but a target of 1 does not match the
            // culler's filterId of 2, so the component is held back.
            m_service.Answer = "{\"pos\":[5,7],\"target\":1}";
            Load(() =>
            {
                var getter = Getter("/state");
                toInt = Add<XdeWSToInt>("Part");
                toInt.webserviceGetter = getter;
                toInt.intPointer = "/pos[1]";
                var culler = toInt.gameObject.AddComponent<XdeWSCuller>();
                culler.webserviceGetter = getter;
                culler.filterPointer = "/target";
                culler.filterId = 2;
                culler.wsComponents.Add(toInt);
            });
            await m_scene.StartPhysicAsync();
            Host.Step(5);
            // Still the int's default, since the culler blocked every update.
            Assert.Equal(0, toInt.intState);

            // The target now matches filterId 2, so the component reads 7.
            m_service.Answer = "{\"pos\":[5,7],\"target\":2}";
            Assert.True(Host.RunUntil(() => toInt.intState == 7, 10));
        }

        // Index 0 as the first value, and the same index again after a stop and a restart, are applied too.
        [Fact]
        public async Task SetColorRecoloursThePartFromTheServiceRestoresItOnStopAndRecoloursItOnRestart()
        {
            XdeWSToSetColor setColor = null;
            MeshRenderer renderer = null;
            // Index 0 selects partColors[0], red, from a white starting material.
            m_service.Answer = "{\"color\":0}";
            Load(() =>
            {
                var getter = Getter("/colors");
                var part = new GameObject("Part");
                part.transform.SetParent(m_root.transform);
                renderer = new GameObject("Mesh").AddComponent<MeshRenderer>();
                renderer.transform.SetParent(part.transform);
                renderer.sharedMaterial = new Material(Shader.Find("Standard")) { color = Color.white };
                setColor = part.AddComponent<XdeWSToSetColor>();
                setColor.webserviceGetter = getter;
                setColor.intPointer = "/color";
                setColor.partColors = new List<Color> { Color.red, Color.green };
            });
            // Captured before starting, so the lambdas compare against a fixed colour.
            Color colour = setColor.partColors[0];
            await m_scene.StartPhysicAsync();
            Assert.True(Host.RunUntil(() => renderer.materials[0].color == colour, 10));

            await m_scene.StopPhysicAsync();
            // Stopping puts back the material colour the part had before.
            Assert.Equal(Color.white, renderer.materials[0].color);
            await m_scene.StartPhysicAsync();
            Assert.True(Host.RunUntil(() => renderer.materials[0].color == colour, 10));
        }

        [Fact]
        public async Task WireTakesItsNodesFromTheEngineAndSignalsBreakAndRestore()
        {
            XdeWireInteraction wire = null;
            var events = new List<string>();
            Load(() =>
            {
                var a = Add<XdeRigidBody>("A").gameObject.AddComponent<XdeWireAttach>();
                var b = Add<XdeRigidBody>("B", new Vector3(3, 4, 0)).gameObject.AddComponent<XdeWireAttach>();
                b.points = new List<Vector3> { Vector3.zero, Vector3.up };
                wire = Add<LineRenderer>("Wire").gameObject.AddComponent<XdeWireInteraction>();
                wire.points = new[] { new WirePoint { attach = a }, new WirePoint { attach = b, pointIdx = 1 } };
            });
            wire.onBrokenWire += () => events.Add("broken");
            wire.OnRestoredWire += () => events.Add("restored");
            // Point 0 is A's attach at the origin and point 1 is B's second point, up from B at
            // (3,4,0), so (3,5,0). The expected length is sqrt(9+25), about 5.831.
            Assert.Equal(new Vector3(3, 5, 0).magnitude, wire.ComputeMinimalRestLength(), 4);

            await m_scene.StartPhysicAsync();
            var engine = wire.Component;
            // The engine's wire takes its end points from the same two attach points.
            Assert.Equal(new[] { Vector3.zero, new Vector3(3, 5, 0) }, engine.p_points);

            // Three engine nodes give the line renderer three positions, with the middle one at
            // (1.5,2,0).
            var nodes = new XSMList<Vector3> { Vector3.zero, new Vector3(1.5f, 2, 0), new Vector3(3, 5, 0) };
            engine.state = new wire_state { positions = nodes, force = 12 };
            Host.Step();
            var line = wire.GetComponent<LineRenderer>();
            Assert.Equal(3, line.positionCount);
            Assert.Equal(new Vector3(1.5f, 2, 0), line.GetPosition(1));
            Assert.Equal(12, wire.force);

            // The broken flag fires onBrokenWire. The next state without the flag fires
            // OnRestoredWire, and the force follows the latest state.
            engine.state = new wire_state { positions = nodes, force = 900, broken = true };
            Host.Step(2);
            engine.state = new wire_state { positions = nodes, force = 5 };
            Host.Step();
            Assert.Equal(new[] { "broken", "restored" }, events);
            Assert.Equal(5, wire.force);
        }
    }
}
