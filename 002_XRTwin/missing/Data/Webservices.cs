// XRTwin's own data-model code, missing from the first commit: the webservice features of an
// entity. Each WS_* feature has a behaviour holding its saved values (the topic it reads or posts,
// scales, targets...); the entity's subscriber and publisher handlers expose them to the
// WS*Component inspectors, and WebserviceExtensionBuilder exports them.
using System;
using System.Collections.Generic;
using System.Reflection;
using RalmeTor.Core;
using RalmeTor.Core.Collision.Monitoring;
using RalmeTor.Studio;
using UnityEngine;

namespace XRTwin.Data
{
    public abstract partial class Behaviour
    {
        /// <summary>
        /// Maps each WS_* feature to its behaviour class. Any other feature falls through the
        /// switch and leaves p_behaviour as passed in.
        /// </summary>
        static partial void CreateWebserviceBehaviour(Feature p_feature, ref Behaviour p_behaviour)
        {
            switch (p_feature)
            {
                case Feature.WS_CONTROLLER: p_behaviour = new WSControllerBehaviour(p_feature); break;
                case Feature.WS_GRIPPER: p_behaviour = new WSGripperBehaviour(p_feature); break;
                case Feature.WS_SENSOR: p_behaviour = new WSSensorBehaviour(p_feature); break;
                case Feature.WS_SETCOLOR: p_behaviour = new WSSetColorBehaviour(p_feature); break;
                case Feature.WS_TRIGGER: p_behaviour = new WSTriggerBehaviour(p_feature); break;
                case Feature.WS_CONVEYOR: p_behaviour = new WSConveyorBehaviour(p_feature); break;
                case Feature.WS_ASSEMBLY: p_behaviour = new WSAssemblyBehaviour(p_feature); break;
                case Feature.WS_SETPOSITION: p_behaviour = new WSSetPositionBehaviour(p_feature); break;
                case Feature.WS_COLLIDER: p_behaviour = new WSColliderBehaviour(p_feature); break;
            }
        }
    }

    /// <summary>The values of a webservice feature are its public fields; copies copy them (target lists too).</summary>
    [Serializable]
    public abstract class WSBehaviour : Behaviour
    {
        protected WSBehaviour(Feature p_feature) : base(p_feature) { }

        public override void Copy(Behaviour p_behaviour)
        {
            // Copying requires the exact same runtime type, so a null or a different WS behaviour,
            // even a sibling class, is ignored and nothing changes.
            if (p_behaviour == null || p_behaviour.GetType() != GetType())
                return;
            // Works by reflection over the runtime type's public instance fields. These include
            // public instance fields inherited from Behaviour, so adding a public field to a WS
            // class makes it copied with no further code. Properties and non-public fields are not
            // copied.
            foreach (FieldInfo l_field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object l_value = l_field.GetValue(p_behaviour);
                // A List<string> is replaced by a new list, so editing one behaviour's targets
                // never changes the other's. The other field types here are value types or
                // immutable strings, so assigning them directly also leaves the two independent.
                l_field.SetValue(this, l_value is List<string> l_list ? new List<string>(l_list) : l_value);
            }
        }

        public override Behaviour Clone()
        {
            // MemberwiseClone gives a shallow copy of the same runtime type whose target lists are
            // still shared with this one. Calling Copy then swaps each list for a fresh one, and
            // the type check passes because both types match.
            Behaviour l_clone = (Behaviour)MemberwiseClone();
            l_clone.Copy(this);
            return l_clone;
        }
    }

    /// <summary>Drives a joint from a position topic and a velocity topic.</summary>
    [Serializable]
    public class WSControllerBehaviour : WSBehaviour
    {
        /// <summary>
        /// The scales start at 1, so a topic value passes through unchanged until a scale is set.
        /// </summary>
        public string positionTopic = string.Empty;
        public float positionScale = 1f;
        public string velocityTopic = string.Empty;
        public float velocityScale = 1f;
        public WSControllerBehaviour(Feature p_feature) : base(p_feature) { }
    }

    /// <summary>A gripper grasping its target objects when its topic says so.</summary>
    [Serializable]
    public class WSGripperBehaviour : WSBehaviour
    {
        public string Topic = string.Empty;
        /// <summary>
        /// The tolerance defaults to 0.01. Targets are held by object name, not by reference.
        /// </summary>
        public float Tolerance = 0.01f;
        public List<string> Targets = new List<string>();
        public WSGripperBehaviour(Feature p_feature) : base(p_feature) { }
    }

    /// <summary>A ray sensor of the given length posting what it hits.</summary>
    [Serializable]
    public class WSSensorBehaviour : WSBehaviour
    {
        public string Topic = string.Empty;
        public float Length = 1f;
        public WSSensorBehaviour(Feature p_feature) : base(p_feature) { }
    }

    /// <summary>Colours the object by its boolean topic.</summary>
    [Serializable]
    public class WSSetColorBehaviour : WSBehaviour
    {
        public string Topic = string.Empty;
        /// <summary>
        /// The two colours default to green for true and red for false, the same values the
        /// subscriber's colour getters fall back to.
        /// </summary>
        public Color TrueColor = Color.green;
        public Color FalseColor = Color.red;
        public WSSetColorBehaviour(Feature p_feature) : base(p_feature) { }
    }

    /// <summary>Posts when the joint value crosses TriggerValue, within the joint's range.</summary>
    [Serializable]
    public class WSTriggerBehaviour : WSBehaviour
    {
        public string Topic = string.Empty;
        public float TriggerValue;
        public float MinValue;
        /// <summary>
        /// MinValue and MaxValue give the range that the publisher's TriggerValue setter clamps
        /// into: 0 to 1 unless they are changed.
        /// </summary>
        public float MaxValue = 1f;
        public WSTriggerBehaviour(Feature p_feature) : base(p_feature) { }
    }

    /// <summary>Moves what lies on the object along Direction at the topic's velocity.</summary>
    [Serializable]
    public class WSConveyorBehaviour : WSBehaviour
    {
        public string Topic = string.Empty;
        public float Velocity;
        /// <summary>
        /// Direction defaults to Vector3.forward. A new conveyor starts with velocity, offset and
        /// scale at 0, 0 and 1.
        /// </summary>
        public Vector3 Direction = Vector3.forward;
        public float Scale = 1f;
        public float Offset;
        public WSConveyorBehaviour(Feature p_feature) : base(p_feature) { }
    }

    /// <summary>Assembles its target objects on the object when its topic says so.</summary>
    [Serializable]
    public class WSAssemblyBehaviour : WSBehaviour
    {
        public string Topic = string.Empty;
        public float Scale = 1f;
        public float Offset;
        public float Tolerance = 0.01f;
        public List<string> Targets = new List<string>();
        public WSAssemblyBehaviour(Feature p_feature) : base(p_feature) { }
    }

    /// <summary>Places the object between two targets by its topic's value.</summary>
    [Serializable]
    public class WSSetPositionBehaviour : WSBehaviour
    {
        public string Topic = string.Empty;
        public float Scale = 1f;
        public float Offset;
        public string Target0 = string.Empty;
        public string Target1 = string.Empty;
        public WSSetPositionBehaviour(Feature p_feature) : base(p_feature) { }
    }

    /// <summary>Posts whether the object touches its targets.</summary>
    [Serializable]
    public class WSColliderBehaviour : WSBehaviour
    {
        public string Topic = string.Empty;
        public bool Display;
        /// <summary>
        /// The collision monitor mode defaults to ANY_BODY.
        /// </summary>
        public XdeBodyCollisionMonitor.MonitorMode Mode = XdeBodyCollisionMonitor.MonitorMode.ANY_BODY;
        public List<string> Targets = new List<string>();
        public WSColliderBehaviour(Feature p_feature) : base(p_feature) { }
    }

    /// <summary>A list of target objects (by name) a webservice feature acts on.</summary>
    internal static class WSTargets
    {
        /// <summary>
        /// Joins the names one per line. For example, ["Box", "Pin"] gives "Box\nPin", and a null
        /// list gives an empty string.
        /// </summary>
        public static string AsText(List<string> p_targets) => p_targets == null ? string.Empty : string.Join("\n", p_targets);

        /// <summary>
        /// Stores the object's name, not the transform. A null list, a null target or a name
        /// already present is skipped, so two objects both named "Box" give one entry. p_changed
        /// fires only when a name was actually added.
        /// </summary>
        public static void Add(List<string> p_targets, Transform p_target, Action p_changed)
        {
            if (p_targets == null || p_target == null || p_targets.Contains(p_target.name))
                return;
            p_targets.Add(p_target.name);
            p_changed?.Invoke();
        }

        /// <summary>
        /// An index outside 0..Count-1 is ignored and no event is raised.
        /// </summary>
        public static void RemoveAt(List<string> p_targets, int p_index, Action p_changed)
        {
            if (p_targets == null || p_index < 0 || p_index >= p_targets.Count)
                return;
            p_targets.RemoveAt(p_index);
            p_changed?.Invoke();
        }

        /// <summary>
        /// Unlike Add and RemoveAt, this always invokes p_changed, even when the list is null or
        /// already empty.
        /// </summary>
        public static void Clear(List<string> p_targets, Action p_changed)
        {
            p_targets?.Clear();
            p_changed?.Invoke();
        }

        /// <summary>
        /// Resolves the name through GameObject.Find at call time, so a renamed or inactive object,
        /// or a null or empty name, yields null. When several objects share the name, the result is
        /// whichever one Unity finds.
        /// </summary>
        public static Transform Find(string p_name) => string.IsNullOrEmpty(p_name) ? null : GameObject.Find(p_name)?.transform;
    }

    public partial class NetworkSubscriberHandler
    {
        /// <summary>
        /// Raised through the WSTargets helpers whenever a name is added, removed or cleared, so
        /// views of the target lists can refresh.
        /// </summary>
        public event Action AssemblyTargetsChanged;
        public event Action GripperTargetsChanged;

        /// <summary>
        /// Returns null when the entity lacks the feature. The getters below then fall back through
        /// ?. and ?? to fixed defaults, such as a scale of 1 or an empty topic.
        /// </summary>
        private T Get<T>(Feature p_feature) where T : Behaviour => m_entity.TryGetBehaviour(p_feature, out T l_behaviour) ? l_behaviour : null;
        private WSControllerBehaviour Controller => Get<WSControllerBehaviour>(Feature.WS_CONTROLLER);
        private WSGripperBehaviour Gripper => Get<WSGripperBehaviour>(Feature.WS_GRIPPER);
        private WSSetColorBehaviour SetColor => Get<WSSetColorBehaviour>(Feature.WS_SETCOLOR);
        private WSConveyorBehaviour Conveyor => Get<WSConveyorBehaviour>(Feature.WS_CONVEYOR);
        private WSAssemblyBehaviour Assembly => Get<WSAssemblyBehaviour>(Feature.WS_ASSEMBLY);
        private WSSetPositionBehaviour SetPosition => Get<WSSetPositionBehaviour>(Feature.WS_SETPOSITION);

        /// <summary>
        /// Each setter writes the behaviour directly, so it needs the feature to exist. Each then
        /// calls SyncWithData, so any single edit re-applies every WS feature of the entity to the
        /// part.
        /// </summary>
        public string ControllerPositionPointer { get => Controller?.positionTopic; set { Controller.positionTopic = value; SyncWithData(); } }
        public float ControllerPositionScale { get => Controller?.positionScale ?? 1f; set { Controller.positionScale = value; SyncWithData(); } }
        public string ControllerVelocityPointer { get => Controller?.velocityTopic; set { Controller.velocityTopic = value; SyncWithData(); } }
        public float ControllerVelocityScale { get => Controller?.velocityScale ?? 1f; set { Controller.velocityScale = value; SyncWithData(); } }
        /// <summary>The units the two scales were chosen by; only the scales are saved.</summary>
        public XRTwin.Utilities.UnitType ControllerPositionUnit { get; set; } = XRTwin.Utilities.UnitType.CUSTOM;
        public XRTwin.Utilities.UnitType ControllerVelocityUnit { get; set; } = XRTwin.Utilities.UnitType.CUSTOM;

        public string GripperPointer { get => Gripper?.Topic; set { Gripper.Topic = value; SyncWithData(); } }
        public float GripperTolerance { get => Gripper?.Tolerance ?? 0f; set { Gripper.Tolerance = value; SyncWithData(); } }
        /// <summary>Setting a target adds it to the gripper's targets; it reads as none.</summary>
        public Transform GripperTarget { get => null; set { WSTargets.Add(Gripper?.Targets, value, GripperTargetsChanged); SyncWithData(); } }
        /// <summary>
        /// With the feature present, this returns the saved list itself, so edits through it change
        /// the data without raising GripperTargetsChanged or syncing. Without the feature, each
        /// call returns a new empty list.
        /// </summary>
        public List<string> GripperTargets => Gripper?.Targets ?? new List<string>();
        public string GripperTargetList => WSTargets.AsText(Gripper?.Targets);
        /// <summary>
        /// Removal and the resync happen in order, so the part's gripper parts are rebuilt from the
        /// shortened name list.
        /// </summary>
        public void GripperRemoveTarget(int p_index) { WSTargets.RemoveAt(Gripper?.Targets, p_index, GripperTargetsChanged); SyncWithData(); }
        public void GripperClearTargets() { WSTargets.Clear(Gripper?.Targets, GripperTargetsChanged); SyncWithData(); }

        public string ColorPointer { get => SetColor?.Topic; set { SetColor.Topic = value; SyncWithData(); } }
        public Color TrueColorValue { get => SetColor?.TrueColor ?? Color.green; set { SetColor.TrueColor = value; SyncWithData(); } }
        public Color FalseColorValue { get => SetColor?.FalseColor ?? Color.red; set { SetColor.FalseColor = value; SyncWithData(); } }

        public string ConveyorPointer { get => Conveyor?.Topic; set { Conveyor.Topic = value; SyncWithData(); } }
        public float ConveyorVelocity { get => Conveyor?.Velocity ?? 0f; set { Conveyor.Velocity = value; SyncWithData(); } }
        public Vector3 ConveyorDirection { get => Conveyor?.Direction ?? Vector3.forward; set { Conveyor.Direction = value; SyncWithData(); } }
        public float ConveyorScale { get => Conveyor?.Scale ?? 1f; set { Conveyor.Scale = value; SyncWithData(); } }
        public float ConveyorOffset { get => Conveyor?.Offset ?? 0f; set { Conveyor.Offset = value; SyncWithData(); } }

        public string AssemblyPointer { get => Assembly?.Topic; set { Assembly.Topic = value; SyncWithData(); } }
        public float AssemblyScale { get => Assembly?.Scale ?? 1f; set { Assembly.Scale = value; SyncWithData(); } }
        public float AssemblyOffset { get => Assembly?.Offset ?? 0f; set { Assembly.Offset = value; SyncWithData(); } }
        public float AssemblyTolerance { get => Assembly?.Tolerance ?? 0f; set { Assembly.Tolerance = value; SyncWithData(); } }
        /// <summary>Setting a target adds it to the assembly's targets; it reads as none.</summary>
        public Transform AssemblyTarget { get => null; set { WSTargets.Add(Assembly?.Targets, value, AssemblyTargetsChanged); SyncWithData(); } }
        public List<string> AssemblyTargets => Assembly?.Targets ?? new List<string>();
        public string AssemblyTargetList => WSTargets.AsText(Assembly?.Targets);
        public void AssemblyRemoveTarget(int p_index) { WSTargets.RemoveAt(Assembly?.Targets, p_index, AssemblyTargetsChanged); SyncWithData(); }
        public void AssemblyClearTargets() { WSTargets.Clear(Assembly?.Targets, AssemblyTargetsChanged); SyncWithData(); }

        public string SetPositionPointer { get => SetPosition?.Topic; set { SetPosition.Topic = value; SyncWithData(); } }
        public float SetPositionScale { get => SetPosition?.Scale ?? 1f; set { SetPosition.Scale = value; SyncWithData(); } }
        public float SetPositionOffset { get => SetPosition?.Offset ?? 0f; set { SetPosition.Offset = value; SyncWithData(); } }
        /// <summary>
        /// Both endpoint targets are stored as names and looked up again on every get. A null
        /// transform stores an empty string, which then reads back as null.
        /// </summary>
        public Transform SetPositionTarget0 { get => WSTargets.Find(SetPosition?.Target0); set { SetPosition.Target0 = value != null ? value.name : string.Empty; SyncWithData(); } }
        public Transform SetPositionTarget1 { get => WSTargets.Find(SetPosition?.Target1); set { SetPosition.Target1 = value != null ? value.name : string.Empty; SyncWithData(); } }

        /// <summary>
        /// Puts on the scene part the web-service readers of the entity's WS_* features, fed by the
        /// scene's XdeWebServiceGet, and gives them the saved values (as ActuatorHandler does with
        /// the joint controller). A reader whose part lacks what it drives (joint controller,
        /// sliding velocity, weldable joint, rigid body) is not added.
        /// </summary>
        public void SyncWithData()
        {
            // The part is read once, so every reader below is added to the same transform.
            Transform l_part = m_transformHandler.Transform;
            // The local function searches the scene for the XdeWebServiceGet each time a reader is
            // added, rather than once per sync.
            XdeWebServiceGet Getter() => UnityEngine.Object.FindAnyObjectByType<XdeWebServiceGet>();
            // The values are applied when AddWSControllerToTarget returns true or, failing that,
            // when the part already passes IsPartValid for a joint controller. IsPartValid is
            // evaluated only when the add returns false.
            if (Controller != null && (WebserviceManager.AddWSControllerToTarget(l_part, Getter()) || WebserviceManager.IsPartValid<XdeWSToUnitJointController>(l_part)))
            {
                WebserviceManager.SetTargetWSControllerPositionPointer(l_part, Controller.positionTopic);
                WebserviceManager.SetTargetWSControllerPositionScale(l_part, Controller.positionScale);
                WebserviceManager.SetTargetWSControllerVelocityPointer(l_part, Controller.velocityTopic);
                WebserviceManager.SetTargetWSControllerVelocityScale(l_part, Controller.velocityScale);
            }
            if (Gripper != null)
            {
                // Unlike the controller, the gripper reader's return value is not checked, so its
                // values are always set.
                WebserviceManager.AddWSGripperToTarget(l_part, Getter());
                WebserviceManager.SetTargetWSGripperPointer(l_part, Gripper.Topic);
                WebserviceManager.SetTargetWSGripperTolerance(l_part, Gripper.Tolerance);
                // The part's list is cleared and rebuilt from the saved names on every sync, so it
                // mirrors their order. A name that cannot be found is passed on as null.
                WebserviceManager.ClearTargetWSGripperParts(l_part);
                Gripper.Targets.ForEach(p_name => WebserviceManager.AddTargetWSGripperPart(l_part, WSTargets.Find(p_name)));
            }
            if (SetColor != null)
            {
                WebserviceManager.AddWSSetColorToTarget(l_part, Getter());
                WebserviceManager.SetTargetWSSetColorPointer(l_part, SetColor.Topic);
                // The colour index is the topic's value: 0 false, 1 true.
                WebserviceManager.SetTargetWSSetColorColor(l_part, 0, SetColor.FalseColor);
                WebserviceManager.SetTargetWSSetColorColor(l_part, 1, SetColor.TrueColor);
            }
            if (Conveyor != null)
            {
                // The conveyor is served by the sliding controller: its topic becomes the velocity
                // pointer, with Scale and Offset applied.
                WebserviceManager.AddWSSlidingControllerToTarget(l_part, Getter());
                WebserviceManager.SetTargetWSSlidingControllerVelocityPointer(l_part, Conveyor.Topic);
                WebserviceManager.SetTargetWSSlidingControllerVelocityScale(l_part, Conveyor.Scale);
                WebserviceManager.SetTargetWSSlidingControllerVelocityOffset(l_part, Conveyor.Offset);
            }
            if (Assembly != null)
            {
                WebserviceManager.AddWSAssemblyToTarget(l_part, Getter());
                WebserviceManager.SetTargetWSAssemblyPointer(l_part, Assembly.Topic);
                WebserviceManager.SetTargetWSAssemblyScale(l_part, Assembly.Scale);
                WebserviceManager.SetTargetWSAssemblyOffset(l_part, Assembly.Offset);
                WebserviceManager.SetTargetWSAssemblyTolerance(l_part, Assembly.Tolerance);
                WebserviceManager.ClearTargetWSAssemblyParts(l_part);
                // Rebuilt from the names on every sync, as for the gripper.
                Assembly.Targets.ForEach(p_name => WebserviceManager.AddTargetWSAssemblyPart(l_part, WSTargets.Find(p_name)));
            }
            if (SetPosition != null)
            {
                WebserviceManager.AddWSSPToTarget(l_part, Getter());
                WebserviceManager.SetTargetWSSPPointer(l_part, SetPosition.Topic);
                WebserviceManager.SetTargetWSSPScale(l_part, SetPosition.Scale);
                WebserviceManager.SetTargetWSSPOffset(l_part, SetPosition.Offset);
                // After the clear, target 0 is added before target 1, so they take the first and
                // second positions. Each is resolved by name at this moment.
                WebserviceManager.ClearTargetWSSPPositions(l_part);
                WebserviceManager.AddTargetWSSPPosition(l_part, SetPositionTarget0);
                WebserviceManager.AddTargetWSSPPosition(l_part, SetPositionTarget1);
            }
        }
    }

    public partial class NetworkPublisherHandler
    {
        /// <summary>
        /// Raised by the WSTargets helpers when the collider's target names change.
        /// </summary>
        public event Action ColliderTargets2Changed;

        /// <summary>
        /// Returns null when the entity lacks the feature. The getters below fall back to fixed
        /// defaults in that case.
        /// </summary>
        private T Get<T>(Feature p_feature) where T : Behaviour => m_entity.TryGetBehaviour(p_feature, out T l_behaviour) ? l_behaviour : null;
        private WSSensorBehaviour Sensor => Get<WSSensorBehaviour>(Feature.WS_SENSOR);
        private WSTriggerBehaviour Trigger => Get<WSTriggerBehaviour>(Feature.WS_TRIGGER);
        private WSColliderBehaviour Collider => Get<WSColliderBehaviour>(Feature.WS_COLLIDER);

        public string SensorPointer { get => Sensor?.Topic; set { Sensor.Topic = value; SyncWithData(); } }
        public float SensorLength { get => Sensor?.Length ?? 0f; set { Sensor.Length = value; SyncWithData(); } }

        public string TriggerPointer { get => Trigger?.Topic; set { Trigger.Topic = value; SyncWithData(); } }
        /// <summary>
        /// Clamps into the saved range before storing. With the default 0..1, setting 1.5 stores 1
        /// and setting -0.2 stores 0.
        /// </summary>
        public float TriggerValue { get => Trigger?.TriggerValue ?? 0f; set { Trigger.TriggerValue = Mathf.Clamp(value, TriggerMinValue, TriggerMaxValue); SyncWithData(); } }
        /// <summary>
        /// Both bounds are read-only here, so the clamp range comes only from the saved behaviour.
        /// </summary>
        public float TriggerMinValue => Trigger?.MinValue ?? 0f;
        public float TriggerMaxValue => Trigger?.MaxValue ?? 1f;

        public string ColliderPointer { get => Collider?.Topic; set { Collider.Topic = value; SyncWithData(); } }
        public bool ColliderDisplay { get => Collider?.Display ?? false; set { Collider.Display = value; SyncWithData(); } }
        public XdeBodyCollisionMonitor.MonitorMode ColliderMode { get => Collider?.Mode ?? XdeBodyCollisionMonitor.MonitorMode.ANY_BODY; set { Collider.Mode = value; SyncWithData(); } }
        /// <summary>Setting a target adds it to the collider's targets; it reads as none.</summary>
        public Transform ColliderTarget2 { get => null; set { WSTargets.Add(Collider?.Targets, value, ColliderTargets2Changed); SyncWithData(); } }
        /// <summary>
        /// With the feature present, this returns the saved list itself, so direct edits skip the
        /// event and the resync.
        /// </summary>
        public List<string> ColliderTargets2 => Collider?.Targets ?? new List<string>();
        public string ColliderTarget2List => WSTargets.AsText(Collider?.Targets);
        public void ColliderRemoveTarget2(int p_index) { WSTargets.RemoveAt(Collider?.Targets, p_index, ColliderTargets2Changed); SyncWithData(); }
        public void ColliderClearTargets2() { WSTargets.Clear(Collider?.Targets, ColliderTargets2Changed); SyncWithData(); }

        /// <summary>
        /// Puts on the scene part the web-service publishers of the entity's WS_* features, posting
        /// through the scene's XdeWebServicePost, with the saved values. The trigger needs the
        /// part's joint, the collider publisher its collider monitor.
        /// </summary>
        public void SyncWithData()
        {
            Transform l_part = m_transformHandler.Transform;
            // Like the subscriber's getter, this searches the scene afresh for each publisher
            // added.
            XdeWebServicePost Poster() => UnityEngine.Object.FindAnyObjectByType<XdeWebServicePost>();
            if (Sensor != null)
            {
                WebserviceManager.AddWSRaycastPublisherToTarget(l_part, Poster());
                // The raycast publisher gets the topic and the ray length. A new sensor's length
                // is 1.
                WebserviceManager.SetTargetWSRaycastPublisherTopicName(l_part, Sensor.Topic);
                WebserviceManager.SetTargetWSRaycastPublisherRaycastLength(l_part, Sensor.Length);
            }
            if (Trigger != null)
            {
                WebserviceManager.AddWSJointPublisherToTarget(l_part, Poster());
                WebserviceManager.SetTargetWSJointPublisherTopicName(l_part, Trigger.Topic);
                // Only the topic and the clamped trigger value reach the joint publisher. The min
                // and max bounds stay in the data for the clamp.
                WebserviceManager.SetTargetWSJointPublisherTriggerValue(l_part, Trigger.TriggerValue);
            }
            if (Collider != null)
            {
                WebserviceManager.AddWSColliderPublisherToTarget(l_part, Poster());
                // Only the topic is passed to the collider publisher here.
                WebserviceManager.SetTargetWSColliderPublisherTopicName(l_part, Collider.Topic);
            }
        }
    }
}
