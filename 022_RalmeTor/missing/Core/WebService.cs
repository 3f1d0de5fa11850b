using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RalmeTor.Core.Component;

namespace RalmeTor.Core
{
    /// <summary>A behaviour driven by values read from a web service (XdeWebServiceGet).</summary>
    public abstract class XdeWSComponent : XdeBehaviour
    {
        public abstract xde.client.core.WsComponent WsComponent { get; }
    }

    /// <summary>
    /// Lets its web-service components act only while the service selects this object: the value
    /// at filterPointer, times filterScale plus filterOffset, must equal filterId. With no
    /// filterPointer they always act. Copies of one object get successive ids
    /// (XdeWSTargetDuplicate), so one value picks the copy that follows the service.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS Culler")]
    public class XdeWSCuller : MonoBehaviour
    {
        public XdeWebServiceGet webserviceGetter;
        public int filterId;
        public string filterPointer = "";
        public int filterScale = 1;
        public int filterOffset;
        public List<XdeWSComponent> wsComponents = new List<XdeWSComponent>();

        public bool Passes()
        {
            if (string.IsNullOrEmpty(filterPointer))
                return true;
            return webserviceGetter?.Component != null
                && webserviceGetter.Component.TryGetValue(filterPointer, filterScale, filterOffset, out double v)
                && (int)Math.Round(v) == filterId;
        }

        /// <summary>False when a culler of the component's object lists it and does not pass.</summary>
        public static bool Allows(XdeWSComponent component)
        {
            foreach (var culler in component.GetComponents<XdeWSCuller>())
                if (culler.wsComponents.Contains(component) && !culler.Passes())
                    return false;
            return true;
        }
    }
}

namespace RalmeTor.Core.Component
{
    /// <summary>
    /// Polls url+resource of an XdeWebServiceGet while the simulation runs: each step takes the
    /// answer of the previous request (a JSON document) and sends the next one. Its readers pick
    /// values in the last document with JSON pointers ("/pos", "/parts/2", also "/parts[2]"). A
    /// failed request or an answer that is not JSON is logged (once until the error changes) and
    /// the last good document stays.
    /// </summary>
    public class UCWebServiceGet : UnityComponent<xde.client.core.WebServiceGet, XdeWebServiceGet>
    {
        private UnityWebRequest m_request;
        private string m_lastError;

        public JToken Document { get; private set; }

        public override void Configure()
        {
            Document = null;
            m_icc.p_url = m_behaviour.webservice != null ? m_behaviour.webservice.url + m_behaviour.resource : null;
            Poll();
        }

        /// <summary>Runs before the step's reads, so every reader of a step sees one document.</summary>
        public override void Write() { Poll(); }

        public override void Destroy()
        {
            m_request?.Abort();
            m_request = null;
        }

        private void Poll()
        {
            if (m_request != null)
            {
                if (!m_request.isDone)
                    return;
                string error = m_request.error;
                if (m_request.result == UnityWebRequest.Result.Success)
                {
                    try { Document = JToken.Parse(m_request.downloadHandler.text); }
                    catch (JsonException e) { error = m_icc.p_url + ": " + e.Message; }
                }
                if (error != null && error != m_lastError)
                    Debug.LogError(error, m_behaviour);
                m_lastError = error;
                m_request = null;
            }
            if (m_icc.p_url == null)
                return;
            m_request = UnityWebRequest.Get(m_icc.p_url);
            m_request.SendWebRequest();
        }

        /// <summary>The token at an RFC 6901 pointer ("" is the whole document), null when absent.</summary>
        public JToken Select(string pointer)
        {
            JToken token = Document;
            if (token == null || string.IsNullOrEmpty(pointer))
                return token;
            foreach (string raw in pointer.TrimStart('/').Split('/'))
            {
                string part = raw.Replace("~1", "/").Replace("~0", "~");
                Match m = Regex.Match(part, @"^(.*)\[(\d+)\]$");
                if (m.Success)
                    token = Child(m.Groups[1].Length > 0 ? Child(token, m.Groups[1].Value) : token, m.Groups[2].Value);
                else
                    token = Child(token, part);
                if (token == null)
                    return null;
            }
            return token;
        }

        private static JToken Child(JToken token, string key)
        {
            if (token is JObject o)
                return o[key];
            if (token is JArray a && int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out int i))
                return i < a.Count ? a[i] : null;
            return null;
        }

        /// <summary>The number (true is 1, false 0) at pointer, times scale plus offset.</summary>
        public bool TryGetValue(string pointer, double scale, double offset, out double value)
        {
            value = 0;
            JToken token = Select(pointer);
            if (token == null)
                return false;
            switch (token.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    value = token.Value<double>();
                    break;
                case JTokenType.Boolean:
                    value = token.Value<bool>() ? 1 : 0;
                    break;
                case JTokenType.String when double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed):
                    value = parsed;
                    break;
                default:
                    return false;
            }
            value = value * scale + offset;
            return true;
        }
    }

    /// <summary>Copies the JSON found at each pointer, as text, into extractedData.</summary>
    public class UCWSExtract : UnityComponent<xde.client.core.WSExtract, XdeWSExtract>
    {
        public override void Read()
        {
            var getter = m_behaviour.webserviceGetter?.Component;
            if (getter?.Document == null || m_behaviour.pointers == null)
                return;
            var data = new List<string>();
            foreach (string pointer in m_behaviour.pointers)
            {
                JToken token = getter.Select(pointer);
                data.Add(token == null ? "" : token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None));
            }
            m_behaviour.extractedData = data;
        }
    }

    /// <summary>Base of the unity components that apply a web-service value to the scene each step.</summary>
    public abstract class UCWSComponent<TClient, TBehaviour> : UnityComponent<TClient, TBehaviour>
        where TClient : xde.client.core.WsComponent, new()
        where TBehaviour : XdeWSComponent
    {
        /// <summary>The value at pointer, scaled and offset; false while culled or when the service has none.</summary>
        protected bool TryRead(XdeWebServiceGet getter, string pointer, double scale, double offset, out double value)
        {
            value = 0;
            return getter?.Component != null && !string.IsNullOrEmpty(pointer)
                && XdeWSCuller.Allows(m_behaviour)
                && getter.Component.TryGetValue(pointer, scale, offset, out value);
        }
    }

    public class UCWSToInt : UCWSComponent<xde.client.core.WSToInt, XdeWSToInt>
    {
        public override void Read()
        {
            var b = m_behaviour;
            if (TryRead(b.webserviceGetter, b.intPointer, b.intScale, b.intOffset, out double v))
                b.intState = (int)Math.Round(v);
        }
    }

    public class UCWSToBool : UCWSComponent<xde.client.core.WSToBool, XdeWSToBool>
    {
        public override void Read()
        {
            var b = m_behaviour;
            if (TryRead(b.webserviceGetter, b.boolPointer, b.boolScale, b.boolOffset, out double v))
                b.boolState = (int)Math.Round(v) != 0;
        }
    }

    /// <summary>Sets the PD controller's targets from values in engine units (radians or metres), converted to the
    /// joint's units; positions wrap into [-positionAmplitude, positionAmplitude].</summary>
    public class UCWSToUnitJointController : UCWSComponent<xde.client.core.WSToUnitJointController, XdeWSToUnitJointController>
    {
        public override void Read()
        {
            var b = m_behaviour;
            if (b.controller == null)
                return;
            double scale = b.controller.targetJoint != null ? b.controller.targetJoint.Scale : 1;
            if (TryRead(b.webserviceGetter, b.positionPointer, b.positionScale, b.positionOffset, out double p))
            {
                double a = b.positionAmplitude;
                if (a > 0)
                {
                    p %= a;
                    // The turn of p nearest the joint's current value, so the joint never winds back.
                    var joint = b.controller.targetJoint?.Component;
                    if (b.useNearestPosition && joint != null)
                        p += a * Math.Round((joint.Position / scale - p) / a);
                }
                b.controller.desiredPosition = p * scale;
            }
            if (TryRead(b.webserviceGetter, b.velocityPointer, b.velocityScale, b.velocityOffset, out double v))
                b.controller.desiredVelocity = v * scale;
        }
    }

    public class UCWSToRigidBodySlidingVelocity : UCWSComponent<xde.client.core.WSToRigidBodySlidingVelocity, XdeWSToRigidBodySlidingVelocity>
    {
        public override void Read()
        {
            var b = m_behaviour;
            if (b.rbSlidingVelocity != null && TryRead(b.webserviceGetter, b.velocityPointer, b.velocityScale, b.velocityOffset, out double v))
                b.rbSlidingVelocity.velocity = (float)v;
        }
    }

    /// <summary>Welds the part (value not 0) or frees it (0) when the service's value changes.</summary>
    public class UCWSToWeldableJoint : UCWSComponent<xde.client.core.WSToWeldableJoint, XdeWSToWeldableJoint>
    {
        private bool? m_weld;

        public override void Configure()
        {
            var b = m_behaviour;
            m_weld = null;
            m_icc.p_joint = b.part?.Component?.ClientComponent;
            m_icc.p_parts = b.assemblyParts.ConvertAll(p => p?.Component?.ClientComponent);
            m_icc.p_tolerance = b.partTolerance;
        }

        public override void Read()
        {
            var b = m_behaviour;
            if (!TryRead(b.webserviceGetter, b.partPointer, b.partScale, b.partOffset, out double v))
                return;
            bool weld = (int)Math.Round(v) != 0;
            if (m_weld == weld)
                return;
            m_weld = weld;
            if (weld) b.Weld(); else b.Unweld();
        }

        public async System.Threading.Tasks.Task<bool> Weld() => m_icc != null && await m_icc.call_weldAsync();
        public async System.Threading.Tasks.Task<bool> Unweld() => m_icc != null && await m_icc.call_unweldAsync();
    }

    /// <summary>Grasps the gripper's parts (value not 0) or releases them (0) when the service's value changes.</summary>
    public class UCWSToGraspManipulator : UCWSComponent<xde.client.core.WSToGraspManipulator, XdeWSToGraspManipulator>
    {
        private bool? m_grasp;

        public override void Configure()
        {
            var b = m_behaviour;
            m_grasp = null;
            m_icc.p_gripper = b.gripper?.Component?.ClientComponent;
            m_icc.p_parts = b.gripperParts.ConvertAll(p => p?.Component?.ClientComponent);
            m_icc.p_tolerance = b.gripperTolerance;
            m_icc.p_weld_parts = b.weldParts;
        }

        public override void Read()
        {
            var b = m_behaviour;
            if (!TryRead(b.webserviceGetter, b.gripperPointer, b.gripperScale, b.gripperOffset, out double v))
                return;
            bool grasp = (int)Math.Round(v) != 0;
            if (m_grasp == grasp)
                return;
            m_grasp = grasp;
            if (grasp) b.Grasp(); else b.Ungrasp();
        }

        public async System.Threading.Tasks.Task<bool> Grasp() => m_icc != null && await m_icc.call_graspAsync();
        public async System.Threading.Tasks.Task<bool> Ungrasp() => m_icc != null && await m_icc.call_ungraspAsync();
    }

    /// <summary>Moves the part to partPositions[value] when the service's value changes.</summary>
    public class UCWSToSetPosition : UCWSComponent<xde.client.core.WSToSetPosition, XdeWSToSetPosition>
    {
        private int? m_posId;

        public override void Configure()
        {
            m_posId = null;
            m_icc.p_joint = m_behaviour.part?.Component?.ClientComponent;
        }

        public override void Read()
        {
            var b = m_behaviour;
            if (!TryRead(b.webserviceGetter, b.posPointer, b.posScale, b.posOffset, out double v))
                return;
            int posId = (int)Math.Round(v);
            if (m_posId == posId)
                return;
            m_posId = posId;
            b.SetPosition(posId);
        }

        /// <summary>False for an index outside partPositions or a missing transform.</summary>
        public async System.Threading.Tasks.Task<bool> SetPosition(int posId)
        {
            var positions = m_behaviour.partPositions;
            if (m_icc == null || posId < 0 || posId >= positions.Count || positions[posId] == null)
                return false;
            return await m_icc.call_set_positionAsync(cysario.unity.math.Displacement.FromTransformWorld(positions[posId]));
        }
    }
}
