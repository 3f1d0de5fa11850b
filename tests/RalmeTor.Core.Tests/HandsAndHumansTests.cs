/*
 * Exercises hand tracking, Kinect body scanning, posture scoring and conveyor building inside a
 * scene built by the shared Unity host. Every test calls Load with a build callback that fills the
 * scene root. Load registers the scene, loads it and steps once, so the test's objects exist in a
 * loaded scene before it inspects them. Tests then drive time by setting Host.DeltaTime and
 * calling Host.Step, and start physics through the XdeScene. The constructor and Dispose reset the
 * host and the static Kinect body table, so state left by one test does not reach the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using cysario.unity.math;
using RalmeTor.Core.Device;
using RalmeTor.Core.Utils;
using RalmeTor.Ergo;
using RalmeTor.Hand;
using RalmeTor.Human;
using UnityEngine;
using UnityStandIn;
using XdeNetwork;
using Xunit;
using Zenject;

namespace RalmeTor.Core.Tests
{
    /// <summary>Binds the client configuration and the scene's Kinect manager.</summary>
    public class HandsInstaller : MonoInstaller
    {
        /// <summary>
        /// Left null unless a scene's build callback assigns it, as the Kinect test does.
        /// </summary>
        public KinectManager kinect;

        /// <summary>
        /// ClientConfig is always bound; the Kinect manager only when one was assigned, so scenes
        /// without a Kinect still install.
        /// </summary>
        public override void InstallBindings()
        {
            Container.BindInstance(new ClientConfig());
            if (kinect != null)
                Container.BindInstance(kinect);
        }
    }

    /// <summary>Hands, humans, ergonomics and the conveyor creator in a loaded scene.</summary>
    [Collection("Unity host")]
    public class HandsAndHumansTests : IDisposable
    {
        private GameObject m_root;
        private XdeScene m_scene;
        private HandsInstaller m_installer;

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test. The
        /// shared collection keeps tests that touch the static Host from running in parallel.
        /// </summary>
        public HandsAndHumansTests() => Host.Reset();

        public void Dispose()
        {
            // The Kinect body table is static and is filled directly by the scanner test; clearing
            // it keeps those bodies out of later tests.
            xde.client.devices.Kinect.bodies.Clear();
            // Tests switch to 0.1 s steps; this restores the 1/60 s step before the host reset.
            Host.DeltaTime = 1f / 60f;
            Host.Reset();
        }

        private void Load(Action build)
        {
            // The callback runs when the scene loads. It builds a SceneContext whose installers
            // are the core installer and a HandsInstaller, then the scene root with its XdeScene,
            // and only then the test's own objects.
            Host.RegisterScene("Simulation", _ =>
            {
                var context = new GameObject("SceneContext").AddComponent<SceneContext>();
                m_installer = context.gameObject.AddComponent<HandsInstaller>();
                context.Installers = new MonoInstaller[] { context.gameObject.AddComponent<XdeCoreInstaller>(), m_installer };
                m_root = new GameObject("Scene");
                m_scene = m_root.AddComponent<XdeScene>();
                // build runs with m_installer and m_root already assigned, so it may fill
                // installer fields and parent new objects under the scene root.
                build();
            });
            Host.LoadScene("Simulation");
            Host.Step();
        }

        /// <summary>
        /// Creates a named GameObject under the scene root at the given world position (the origin
        /// by default) and returns the new T. The root must exist, so call it inside or after Load.
        /// </summary>
        private T Add<T>(string name, Vector3 position = default) where T : UnityEngine.Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(m_root.transform);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        [Fact]
        public async Task HandSmartAttachAttachesWithinReachAndDetachesOutOfIt()
        {
            XdeHandTracker hand = null;
            XdeSkeletonTracker mocap = null;
            Transform head = null;
            Load(() =>
            {
                hand = Add<XdeHandTracker>("RightHand");
                mocap = Add<XdeSkeletonTracker>("Mocap");
                head = new GameObject("Head").transform;
                var attach = hand.gameObject.AddComponent<HandSmartAttach>();
                attach.handTracker = hand;
                attach.outfieldTracker = mocap;
                attach.detachWhenOutOfField = true;
                attach.headNode = head;
                attach.skeletonNode = hand.transform;
                // The hand stays at the origin and the head starts at distance 1, beyond reach.
                head.position = new Vector3(0, 0, 1);
            });
            await m_scene.StartPhysicAsync();
            // Every later Host.Step advances 0.1 s, which turns the step counts below into
            // seconds.
            Host.DeltaTime = 0.1f;

            // Ten steps at distance 1 never start the attach.
            Host.Step(10);
            Assert.False(hand.IsAttached);

            // The hand comes within 0.7 of the head: after attachTimer (0.5 s) it takes over from the mocap.
            await mocap.AttachAsync();
            head.position = new Vector3(0, 0, 0.3f);
            // Head now 0.3 from the hand: four steps make 0.4 s, still short of the timer.
            Host.Step(4);
            Assert.False(hand.IsAttached);
            // Two more steps reach 0.6 s, past the timer, so the hand attaches and the mocap lets
            // go.
            Host.Step(2);
            Assert.True(hand.IsAttached);
            Assert.False(mocap.IsAttached);

            // It leaves: the hand detaches and the mocap takes the skeleton back.
            head.position = new Vector3(0, 0, 2);
            // Six steps (0.6 s) at distance 2 are enough for the detach and for the mocap to
            // reattach.
            Host.Step(6);
            Assert.False(hand.IsAttached);
            Assert.True(mocap.IsAttached);
        }

        [Fact]
        public async Task KinectBodyScannerExportsBodyParametersAndUpdatesTheHumanoid()
        {
            // A Kinect v2 body (25 joints): 0.36 between shoulders, arm segments 0.30, 0.26, 0.10,
            // thigh 0.45, shin 0.42 above a 0.07 ankle.
            var points = new Vector3[25];
            // Unset joints keep the array default, the origin. Each set joint fixes one body
            // measure that is read back below.
            points[0] = new Vector3(0, 0.94f, 0);
            points[1] = new Vector3(0, 1.24f, 0);
            points[20] = new Vector3(0, 1.44f, 0);
            points[2] = new Vector3(0, 1.54f, 0);
            points[3] = new Vector3(0, 1.64f, 0);
            points[4] = new Vector3(0.18f, 1.44f, 0);
            points[8] = new Vector3(-0.18f, 1.44f, 0);
            points[5] = new Vector3(0.48f, 1.44f, 0);
            points[6] = new Vector3(0.74f, 1.44f, 0);
            points[7] = new Vector3(0.84f, 1.44f, 0);
            points[12] = new Vector3(0.1f, 0.94f, 0);
            points[16] = new Vector3(-0.1f, 0.94f, 0);
            points[13] = new Vector3(0.1f, 0.49f, 0);
            points[14] = new Vector3(0.1f, 0.07f, 0);
            points[15] = new Vector3(0.1f, 0.07f, 0.25f);
            var body = new xde_types.kinect_body_data();
            foreach (var p in points)
                body.joints.Add(new xde_types.kinect_joint { position = new Displacement(p, Quaternion.identity) });
            // The body is stored under key 7, which the scanner reports as its only id and exports
            // under the name Body 7.
            xde.client.devices.Kinect.bodies[7] = body;

            // A unique temp path keeps runs apart; the finally below deletes the file even when an
            // assertion fails.
            string xml = Path.Combine(Path.GetTempPath(), "body_" + Guid.NewGuid().ToString("N") + ".xml");
            KinectBodyScanner scanner = null;
            XdeMorphologicalParameters morpho = null;
            XdeHumanoid humanoid = null;
            Load(() =>
            {
                m_installer.kinect = Add<KinectManager>("Kinect");
                morpho = Add<XdeMorphologicalParameters>("FullBody");
                humanoid = morpho.gameObject.AddComponent<XdeHumanoid>();
                scanner = Add<KinectBodyScanner>("Scanner");
                scanner.morphoParams = morpho;
                scanner.xmlFile = xml;
            });
            Host.Step();

            scanner.ScanBodies();
            Assert.Equal(new[] { 7 }, scanner.BodyIds);
            scanner.ExportBodyParams();
            try
            {
                var doc = XElement.Load(xml);
                Assert.Equal("Body 7", (string)doc.Attribute("name"));
                var lengths = doc.Element("Lengths");
                // Stature is joint 3's height, 1.64; hip height is joint 0's, 0.94; shoulder
                // height is joint 20's, 1.44.
                Assert.Equal(1.64, (double)lengths.Attribute("stature"), 4);
                Assert.Equal(0.94, (double)lengths.Element("hipHeight").Attribute("value"), 4);
                // 1.68 equals twice 0.18 + 0.30 + 0.26 + 0.10: the half shoulder width plus the
                // three arm segments on the positive-x side.
                Assert.Equal(1.68, (double)lengths.Element("armSpan").Attribute("value"), 4);
                Assert.Equal(1.44, (double)lengths.Element("shoulderHeight").Attribute("value"), 4);
            }
            finally
            {
                File.Delete(xml);
            }

            await scanner.UpdateBodyAsync();
            // Updating switches the morphological parameters to the Kinect generator and takes the
            // head top from joint 3's 1.64.
            Assert.Equal(xde_types.human.morpho_parameters_generator.FROM_KINECT, morpho.generatorMode);
            Assert.Equal(1.64, morpho.internalParams.topHead, 4);
            // The humanoid is rebuilt with the scanned body: its hands (at the wrist) are where the Kinect saw the wrists.
            Assert.Equal(0.74f, humanoid.transform.Find("right_hand").localPosition.x, 4);
            Assert.Equal(1.44f, humanoid.transform.Find("right_hand").localPosition.y, 4);
            // left_knee's height matches joint 13 at y 0.49, which is the 0.94 hip less the 0.45
            // thigh.
            Assert.Equal(0.49f, humanoid.transform.Find("left_knee").localPosition.y, 4);
        }

        [Fact]
        public void PostureCotationScoresTheSegmentAngleAndTimesEachScore()
        {
            XdeGenericPostureCotation upperArm = null;
            XdePostureCotation posture = null;
            Transform elbow = null;
            Load(() =>
            {
                posture = Add<XdePostureCotation>("Ergo");
                var shoulder = new GameObject("shoulder").transform;
                shoulder.position = new Vector3(0, 1.4f, 0);
                elbow = new GameObject("elbow").transform;
                elbow.position = new Vector3(0, 1.1f, 0);
                // The segment runs from shoulder to elbow, 0.3 long and hanging straight down. It
                // sits under the XdePostureCotation that holds the overall score.
                upperArm = new GameObject("UpperArm").AddComponent<XdeGenericPostureCotation>();
                upperArm.transform.SetParent(posture.transform);
                upperArm.segmentStart = shoulder;
                upperArm.segmentEnd = elbow;
            });
            Host.DeltaTime = 0.1f;
            // StartCotation then ResetCotation begins timing from zero. With 0.1 s steps, each
            // step adds 0.1 s to the current score's slot.
            upperArm.StartCotation();
            upperArm.ResetCotation();
            // Three steps with the arm down give score 1 and 0.3 s in its slot.
            Host.Step(3);
            Assert.Equal(1, posture.Score);

            // The arm raised 60 degrees forward.
            elbow.position = new Vector3(0, 1.4f - 0.15f, 0.3f * Mathf.Sin(60 * Mathf.Deg2Rad));
            Host.Step(2);
            Assert.Equal(60f, upperArm.Angle, 1);
            Assert.Equal(3, posture.Score);
            // TimePerScore is indexed by score minus one. The 0.3 s at score 1 sits in slot 0, and
            // the two steps at score 3 give 0.2 s in slot 2.
            Assert.Equal(0.3f, upperArm.TimePerScore[0], 4);
            Assert.Equal(0.2f, upperArm.TimePerScore[2], 4);

            upperArm.StopCotation();
            Host.Step(2);
            // After StopCotation, steps add no time; ResetCotation then zeroes every slot.
            Assert.Equal(0.2f, upperArm.TimePerScore[2], 4);
            upperArm.ResetCotation();
            Assert.Equal(0f, upperArm.TimePerScore.Sum());
        }

        [Fact]
        public async Task ConveyorCreatorBuildsRollersFromItsSettings()
        {
            XdeConveyorCreator creator = null;
            Transform start = null, end = null;
            Load(() =>
            {
                creator = Add<XdeConveyorCreator>("ConveyorCreator");
                start = new GameObject("Start").transform;
                start.position = new Vector3(1, 0.5f, 0);
                end = new GameObject("End").transform;
                end.position = new Vector3(2, 0.5f, 0);
            });
            creator.conveyorType = XdeConveyorCreator.ConveyorType.LINEAR;
            creator.linearKeypoints[0] = start;
            creator.linearKeypoints[1] = end;
            // From x 1 to x 2 with 0.25 spacing, rollers sit at 1, 1.25, 1.5, 1.75 and 2.
            creator.cylinderDistance = 0.25f;
            creator.desiredVelocity = 0.2f;
            creator.root = Add<XdeRigidBody>("Conveyor").gameObject;
            creator.CreateConveyor();

            var rollers = creator.root.GetComponentsInChildren<XdeRigidBodySlidingVelocity>();
            // Five rollers, both ends included; rollers[3] is the one at x 1.75.
            Assert.Equal(5, rollers.Length);
            Assert.True(Vector3.Distance(new Vector3(1.75f, 0.5f, 0), rollers[3].transform.position) < 1e-4f);
            // Each roller is fixed to the conveyor and its surface carries along the line at the desired velocity.
            await m_scene.StartPhysicAsync();
            // The sliding velocity lies along the roller's own z, and the roller's forward is
            // world +x, so its surface carries along the line at 0.2.
            Assert.Equal(new Vector3(0, 0, 0.2f), rollers[3].Component.ClientComponent.velocity);
            Assert.True(Vector3.Distance(Vector3.right, rollers[3].transform.forward) < 1e-4f);
            // The fixed joint ties each roller to the root's rigid body.
            Assert.Same(creator.root.GetComponent<XdeRigidBody>(), rollers[3].GetComponent<XdeFixedJoint>().parentBody);
            await m_scene.StopPhysicAsync();

            // A circular conveyor turning right through 90 degrees on a 1 m radius.
            creator.conveyorType = XdeConveyorCreator.ConveyorType.CIRCULAR;
            creator.circleP0 = start;
            creator.circleRadius = 1;
            // A quarter circle of radius 1 is PI/2 long. PI/8 spacing makes four gaps and five
            // rollers, the last at (2, 0.5, 1) facing +x.
            creator.cylinderDistance = Mathf.PI / 8;
            creator.CreateConveyor();
            rollers = creator.root.GetComponentsInChildren<XdeRigidBodySlidingVelocity>();
            // A count of five after rebuilding shows the linear rollers were removed rather than
            // kept alongside the new ones.
            Assert.Equal(5, rollers.Length);
            Assert.True(Vector3.Distance(new Vector3(2, 0.5f, 1), rollers[4].transform.position) < 1e-4f);
            Assert.True(Vector3.Distance(Vector3.right, rollers[4].transform.forward) < 1e-4f);

            // DestroyConveyor leaves no roller under the root.
            creator.DestroyConveyor();
            Assert.Empty(creator.root.GetComponentsInChildren<XdeRigidBodySlidingVelocity>());
        }
    }
}
