using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using RalmeTor.Core;
using RalmeTor.Studio.UI;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Mode = RalmeTor.Studio.ApplicationManager.ApplicationMode;

namespace RalmeTor.Studio.Tests
{
    /// <summary>
    /// The web-service popups against a service on this machine: an HTTP listener on a free loopback
    /// port, whose address is typed in WebServicePopup. It answers /topics with a topic list and any
    /// other GET with Answer, and keeps every request.
    /// </summary>
    [Collection("Unity host")]
    public class WebServiceTests : StudioStart
    {
        readonly HttpListener listener = new HttpListener();
        readonly List<string> requests = new List<string>();
        readonly string url;
        volatile string answer = "{}";

        public WebServiceTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { return; } // closed
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (requests) requests.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body);
                    byte[] bytes = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/topics" ? "[\"/vel\",\"/pos\",\"/color\"]" : answer);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public override void Dispose()
        {
            listener.Close();
            base.Dispose();
        }

        string[] Requests(string start) { lock (requests) return requests.Where(r => r.StartsWith(start)).ToArray(); }

        /// <summary>WebServicePopup: the service's address, the resource its getter reads and the one its poster posts to.</summary>
        void SetService(string get, string post = "")
        {
            var popup = Open<WebServicePopup>("PreparationMenu");
            Type(popup, "WebService/URL", url);
            Type(popup, "WebService/Get", get);
            Type(popup, "WebService/Post", post);
            Click(popup, "CloseButton");
        }

        // WebServicePopup: the topic list loaded from the service's address (its load button, the field naming a URL);
        // WebServiceCommandsPopup: a command's URL typed (OnSetWSURL) and sent (its send button)
        [Fact]
        public void TopicsAreLoadedAndACommandIsSent()
        {
            Start(Mode.PREPARATION);
            SetService("/state");
            var popup = Open<WebServicePopup>("PreparationMenu");
            Type(popup, "WebService/Topics", url + "/topics");
            Click(popup, "WebService/Topics/LoadButton");
            var load = Text(popup, "WebService/Topics/LoadButton");
            Assert.True(Until(() => load.text != "Loading", 500));
            Assert.Equal(" OK ", load.text);
            Assert.Equal(new[] { "/color", "/pos", "/vel" }, Find<WebserviceManager>().topics);

            var commands = Open<WebServiceCommandsPopup>("PreparationMenu");
            Type(commands, "Commands/Command1/Url", url + "/cmd/start");
            Click(commands, "Commands/Command1/SendButton");
            var warning = Text(commands, "WarningMessage");
            Assert.True(Until(() => warning.text != "", 500));
            Assert.Equal("Web request success.", warning.text);
            Assert.Single(Requests("GET /cmd/start"));
        }

        // A hinged arm with a PD controller (ControllerPopup), driven by the service's /pos and /vel (WebServiceControllerPopup,
        // scale 1, offset 0: radians, as the engine takes them) and publishing whether it is above a trigger
        // (WebServiceJointPublisherPopup): in Simulation the answer 0.6 reaches the engine's PD as 0.6 rad (34.38 degrees
        // at the PD) and the arm's state (at 0, above -1) is posted to the poster's resource; the answer 10.1 reaches it
        // wrapped by one turn, 3.8168 rad
        [Fact]
        public void HingeControllerFollowsTheServiceAndJointPublisherPostsTheArmsState()
        {
            Start(Mode.PREPARATION);
            var (_, arm) = HingedParts();
            SetService("/joint", "/tags");
            var controller = Open<ControllerPopup>("PreparationMenu");
            Click(controller, "Controller/ControllerNone/AddButton");
            Click(controller, "CloseButton");
            var popup = Open<WebServiceControllerPopup>("PreparationMenu");
            Click(popup, "Controller/ControllerNone/AddButton");
            Type(popup, "Controller/ControllerValid/PositionControl/Pointer/Value", "/pos");
            Type(popup, "Controller/ControllerValid/VelocityControl/Pointer/Value", "/vel");
            Click(popup, "CloseButton");
            var publisher = Open<WebServiceJointPublisherPopup>("PreparationMenu");
            Click(publisher, "Publisher/None/AddButton");
            Type(publisher, "Publisher/Valid/Topic/Value", "armUp");
            Type(publisher, "Publisher/Valid/Trigger/Value", "-1");
            Click(publisher, "CloseButton");
            answer = "{\"pos\": 0.6, \"vel\": 0}";
            StartSimulation();

            var pd = arm.GetComponent<XdeUnitJointPDController>();
            var client = Client<xde.client.core.UnitJointPDController, XdeUnitJointPDController>(pd);
            Assert.True(Until(() => client.desired_position != 0, 3000));
            Assert.Equal(0.6, client.desired_position, 6);
            Assert.Equal(34.38, pd.desiredPosition, 2);
            Assert.Contains("POST /tags { \"data\" : \"  { \\\"armUp\\\" : true}\" }", Requests("POST"));
            answer = "{\"pos\": 10.1, \"vel\": 0}";
            Assert.True(Until(() => client.desired_position != 0.6, 3000));
            Assert.Equal(10.1 - 2 * Math.PI, client.desired_position, 6);
        }

        // WebServiceJointPublisherPopup's data prefix unticked on a hinged arm: in Simulation the poster's resource gets
        // the arm's state as a JSON object keyed by the topic, which the service parses
        [Fact]
        public void UnwrappedJointPublisherPostsAJsonObject()
        {
            Start(Mode.PREPARATION);
            HingedParts();
            SetService("/joint", "/tags");
            var publisher = Open<WebServiceJointPublisherPopup>("PreparationMenu");
            Click(publisher, "Publisher/None/AddButton");
            Type(publisher, "Publisher/Valid/Topic/Value", "armUp");
            Click(publisher, "Publisher/Valid/DataPrefix");
            Click(publisher, "CloseButton");
            StartSimulation();

            Assert.True(Until(() => Requests("POST /tags").Any(), 500));
            byte[] body = Encoding.UTF8.GetBytes(Requests("POST /tags ").Last().Substring("POST /tags ".Length));
            var json = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(body, XmlDictionaryReaderQuotas.Max));
            Assert.Equal("false", json.Element("armUp").Value);
        }

        // WebServiceJointPublisherPopup's add button on a hinged arm, its trigger typed -1 then 0,5 (a decimal comma) -> the
        // comma is refused and the trigger stays -1
        [Fact]
        public void JointPublisherRefusesADecimalCommaInItsTrigger()
        {
            Start(Mode.PREPARATION);
            HingedParts();
            var popup = Open<WebServiceJointPublisherPopup>("PreparationMenu");
            Click(popup, "Publisher/None/AddButton");
            Type(popup, "Publisher/Valid/Trigger/Value", "-1");
            Type(popup, "Publisher/Valid/Trigger/Value", "0,5");
            Assert.Equal(-1, WebserviceManager.GetPartWSJointPublisherPositionTriggerValue(Find<ObjectManager>().CurrentTarget));
        }

        // WebServiceRaycastPublisherPopup's add button on a cube, its direction's x typed 0.5 then 0,5 (a decimal comma)
        // -> the comma is refused and x stays 0.5
        [Fact]
        public void RaycastPublisherRefusesADecimalCommaInItsDirection()
        {
            Start(Mode.PREPARATION);
            Primitive(PrimitiveType.Cube);
            var popup = Open<WebServiceRaycastPublisherPopup>("PreparationMenu");
            Click(popup, "Publisher/None/AddButton");
            Type(popup, "Publisher/Valid/DirX/Value", "0.5");
            Type(popup, "Publisher/Valid/DirX/Value", "0,5");
            Assert.Equal(0.5f, WebserviceManager.GetPartWSRaycastPublisherRaycastDirection(Find<ObjectManager>().CurrentTarget).x);
        }

        // A mobile cube coloured by the service (WebServiceSetColorPopup: /color, its colours green and red) and duplicated
        // twice (WebServiceDuplicatePopup): entering Simulation makes the copies, each reading its own element of /color;
        // after [1, 1, 1] then [1, 0, 1] the copies show red and green, the first copy's own colour
        [Fact]
        public void DuplicatesEachShowTheirOwnColour()
        {
            Start(Mode.PREPARATION);
            SetService("/state");
            var part = Primitive(PrimitiveType.Cube);
            Physicalize(KinematicsManager.PartType.MOBILE);
            var color = Open<WebServiceSetColorPopup>("PreparationMenu");
            Click(color, "Controller/ControllerNone/AddButton");
            Type(color, "Controller/ControllerValid/ColorControl/Pointer/Value", "/color");
            Click(color, "CloseButton");
            var duplicate = Open<WebServiceDuplicatePopup>("PreparationMenu");
            Click(duplicate, "Duplicate/DuplicateNone/AddButton");
            Type(duplicate, "Duplicate/DuplicateValid/NumCopies/Value", "2");
            Click(duplicate, "CloseButton");
            answer = "{\"color\": [1, 1, 1]}";
            StartSimulation();

            var copies = part.GetComponent<XdeWSTargetDuplicate>().targetCopies.Select(c => c.GetComponent<MeshRenderer>()).ToArray();
            Assert.Equal(2, copies.Length);
            Assert.True(Until(() => copies.All(c => c.materials[0].color == Color.red), 3000));
            answer = "{\"color\": [1, 0, 1]}";
            Assert.True(Until(() => copies[0].materials[0].color == Color.green, 3000));
            Host.Step(5);
            Assert.Equal(new[] { Color.red, Color.green, Color.red }, new[] { part.GetComponent<MeshRenderer>() }.Concat(copies).Select(r => r.materials[0].color));
        }

        // WebServiceSetColorPopup's second colour row typed as (0, 0.5, 1, 1), its 0..1 channels: in Simulation the
        // service's /color answering 1 gives the cube that colour
        [Fact]
        public void ATypedColourRowIsTheColourThePartTakes()
        {
            Start(Mode.PREPARATION);
            SetService("/state");
            var part = Primitive(PrimitiveType.Cube);
            var color = Open<WebServiceSetColorPopup>("PreparationMenu");
            Click(color, "Controller/ControllerNone/AddButton");
            Type(color, "Controller/ControllerValid/ColorControl/Pointer/Value", "/color");
            foreach (var (channel, value) in new[] { ("R", "0"), ("G", "0.5"), ("B", "1"), ("A", "1") })
                Type(color, "Controller/ControllerValid/Color/Color1/Color" + channel + "/Value", value);
            Click(color, "CloseButton");
            answer = "{\"color\": 1}";
            StartSimulation();

            var renderer = part.GetComponent<MeshRenderer>();
            Assert.True(Until(() => renderer.materials[0].color == new Color(0, 0.5f, 1, 1), 1000), "colour " + renderer.materials[0].color);
        }
    }
}
