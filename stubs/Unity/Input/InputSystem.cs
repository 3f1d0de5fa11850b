// Stands in for Unity's Input System package (UnityEngine.InputSystem: action assets, maps and actions,
// binding composites, the UI input module) and XR input (UnityEngine.XR devices and settings,
// UnityEngine.XR.Management, XR Interaction Toolkit's UI module). An action's bindings are added
// (AddBinding, AddCompositeBinding(...).With(part, path)) and erased (ChangeBinding(i).Erase()) as the
// package takes them. An enabled action reads them at the start of each frame from the host's keyboard
// and mouse (UnityEngine.Input: keys and buttons held or pressed in the frame, the pointer's movement
// over the frame, the wheel): paths <Keyboard>/alt, ctrl, shift (either side), upArrow, downArrow,
// leftArrow, rightArrow, <Mouse>/leftButton, middleButton (buttons read 1 or 0), <Mouse>/delta or
// <Pointer>/delta, scroll/y; composites OneModifier (its Binding's value while its Modifier is held,
// the order they were pressed in not checked) and 2DVector (Up/Down/Left/Right buttons, a normalized
// Vector2); other composites read nothing. Of several bindings the largest value counts. It raises
// started and performed when its value leaves rest, performed when a value changes, canceled when it
// returns to rest (or the action is disabled). No XR device is ever connected.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }
    public enum InputActionType { Value, Button, PassThrough }


    public sealed partial class InputAction : IDisposable
    {
        object m_Value;
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        /// <summary>
        /// The type argument is dropped, so all actions behave alike, while the Input System
        /// processes Value, Button and PassThrough actions differently.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null) { this.name = name; if (binding != null) this.AddBinding(binding); }
        public string name { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; }
        public event Action<CallbackContext> started, performed, canceled;
        public void Enable() { enabled = true; phase = InputActionPhase.Waiting; if (!InputSystem.s_Enabled.Contains(this)) InputSystem.s_Enabled.Add(this); }
        public void Disable() { enabled = false; InputSystem.s_Enabled.Remove(this); Set(null); phase = InputActionPhase.Disabled; }
        /// <summary>
        /// A value of another type gives default here, while the Input System throws
        /// InvalidOperationException when TValue doesn't match the control's value type.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct => m_Value is TValue v ? v : default;
        /// <summary>
        /// Only a float above 0.5 or a true bool counts, so a Vector2 value is never pressed,
        /// whereas the Input System compares any control's magnitude with the press point.
        /// </summary>
        public bool IsPressed() => m_Value is float f ? f > 0.5f : m_Value is bool b && b;
        public IReadOnlyList<InputBinding> bindings => m_Bindings;
        public void Dispose() { }

        // The frame's value: the largest of the bindings' values (a composite's read from its parts).
        internal void Update() => Set(Enumerable.Range(0, m_Bindings.Count).Where(i => !m_Bindings[i].isPartOfComposite).Select(Read)
            .OrderByDescending(InputSystem.Magnitude).FirstOrDefault(v => InputSystem.Magnitude(v) > 0f));
        object Read(int index)
        {
            if (!m_Bindings[index].isComposite) return InputSystem.Control(m_Bindings[index].path);
            var parts = m_Bindings.Skip(index + 1).TakeWhile(b => b.isPartOfComposite).ToList();
            float Part(string name) => parts.Where(b => b.name == name).Select(b => InputSystem.Magnitude(InputSystem.Control(b.path))).DefaultIfEmpty().Max();
            switch (m_Bindings[index].path)
            {
                case "OneModifier": return Part("Modifier") > 0f ? parts.Where(b => b.name == "Binding").Select(b => InputSystem.Control(b.path)).FirstOrDefault() : null;
                case "2DVector": return new Vector2(Part("Right") - Part("Left"), Part("Up") - Part("Down")).normalized;
                default: return null;
            }
        }
        void Set(object value)
        {
            if (Equals(value, m_Value)) return;
            bool wasRest = m_Value == null;
            m_Value = value;
            if (wasRest) { phase = InputActionPhase.Started; Raise(started); }
            if (value != null) { phase = InputActionPhase.Performed; Raise(performed); }
            else { phase = InputActionPhase.Canceled; Raise(canceled); phase = InputActionPhase.Waiting; }
        }
        // A callback's exception is logged, as the Input System does.
        void Raise(Action<CallbackContext> callbacks)
        {
            try { callbacks?.Invoke(new CallbackContext(this)); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public partial struct CallbackContext
        {
            readonly InputAction m_Action;
            internal CallbackContext(InputAction action) { m_Action = action; }
            public TValue ReadValue<TValue>() where TValue : struct => m_Action != null ? m_Action.ReadValue<TValue>() : default;
        }
    }

    // A binding: a control's path, a composite (path its name) or one of the composite's parts after it.
    public partial struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
    }

    public static partial class InputActionSetupExtensions
    {
        public static BindingSyntax AddBinding(this InputAction action, string path) { action.m_Bindings.Add(new InputBinding { path = path }); return new BindingSyntax(action, action.m_Bindings.Count - 1); }
        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite) { action.m_Bindings.Add(new InputBinding { path = composite, isComposite = true }); return new CompositeSyntax(action); }
        public static BindingSyntax ChangeBinding(this InputAction action, int index) => new BindingSyntax(action, index);

        public partial struct BindingSyntax
        {
            readonly InputAction m_Action; readonly int m_Index;
            internal BindingSyntax(InputAction action, int index) { m_Action = action; m_Index = index; }
            // Removes the binding, and a composite's parts with it.
            public void Erase()
            {
                var b = m_Action.m_Bindings;
                int count = b[m_Index].isComposite ? 1 + b.Skip(m_Index + 1).TakeWhile(x => x.isPartOfComposite).Count() : 1;
                b.RemoveRange(m_Index, count);
            }
        }
        public partial struct CompositeSyntax
        {
            readonly InputAction m_Action;
            internal CompositeSyntax(InputAction action) { m_Action = action; }
            public CompositeSyntax With(string name, string binding) { m_Action.m_Bindings.Add(new InputBinding { name = name, path = binding, isPartOfComposite = true }); return this; }
        }
    }

    public sealed partial class InputActionMap : IDisposable, IEnumerable<InputAction>
    {
        readonly List<InputAction> m_Actions = new List<InputAction>();
        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null) { var a = new InputAction(name, type, binding) { actionMap = this }; m_Actions.Add(a); return a; }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Matched by name only, ignoring case, while the Input System also finds an action by
            // its id.
            var a = m_Actions.FirstOrDefault(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in '" + name + "'");
            return a;
        }
        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }
        public void Dispose() { }
        public IEnumerator<InputAction> GetEnumerator() => m_Actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        readonly List<InputActionMap> m_Maps = new List<InputActionMap>();
        public InputActionMap AddActionMap(string name) { var m = new InputActionMap(name) { asset = this }; m_Maps.Add(m); return m; }
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            // Only names match here, not the map ids the Input System also accepts.
            var m = m_Maps.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (m == null && throwIfNotFound) throw new ArgumentException("Cannot find action map '" + nameOrId + "' in '" + name + "'");
            return m;
        }
        // "Map/Action" or an action name searched in every map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            var a = slash > 0 ? FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1))
                : m_Maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(x => x != null);
            if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in '" + name + "'");
            return a;
        }
        public void Enable() { foreach (var m in m_Maps) m.Enable(); }
        public void Disable() { foreach (var m in m_Maps) m.Disable(); }
        public IEnumerator<InputAction> GetEnumerator() => m_Maps.SelectMany(m => m).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class InputBindingComposite
    {
        public abstract object ReadValueAsObject(ref InputBindingCompositeContext context);
        public virtual float EvaluateMagnitude(ref InputBindingCompositeContext context) => -1f;
    }
    public abstract partial class InputBindingComposite<TValue> : InputBindingComposite where TValue : struct
    {
        public abstract TValue ReadValue(ref InputBindingCompositeContext context);
        public override object ReadValueAsObject(ref InputBindingCompositeContext context) => ReadValue(ref context);
    }
    // The parts of a composite read their controls' values from here; no control is bound.
    public partial struct InputBindingCompositeContext
    {
        public TValue ReadValue<TValue>(int partNumber) where TValue : struct => default;
        public TValue ReadValue<TValue, TComparer>(int partNumber) where TValue : struct where TComparer : IComparer<TValue> => default;
        public bool ReadValueAsButton(int partNumber) => false;
    }

    public static partial class InputSystem
    {
        internal static readonly Dictionary<string, Type> s_Composites = new Dictionary<string, Type>();
        /// <summary>
        /// The type is only recorded and no action ever creates it, so a registered composite reads
        /// nothing, whereas the Input System instantiates it and calls its ReadValue.
        /// </summary>
        public static void RegisterBindingComposite<T>(string name = null) => s_Composites[name ?? typeof(T).Name.Replace("Composite", "")] = typeof(T);

        internal static readonly List<InputAction> s_Enabled = new List<InputAction>();
        // Called by the frame loop before the frame's scripts run.
        internal static void Update() { foreach (var a in s_Enabled.ToArray()) if (a.enabled) a.Update(); }

        internal static float Magnitude(object value) => value is float f ? Math.Abs(f) : value is Vector2 v ? v.magnitude : 0f;
        // A control path's value (null for a control the stand-in does not read).
        internal static object Control(string path)
        {
            string control = path.Substring(path.IndexOf('/') + 1);
            switch (control)
            {
                case "leftButton": return Key(KeyCode.Mouse0);
                case "middleButton": return Key(KeyCode.Mouse2);
                case "delta": return (Vector2)Input.s_Delta;
                case "scroll/y": return Input.mouseScrollDelta.y;
                case "upArrow": return Key(KeyCode.UpArrow);
                case "downArrow": return Key(KeyCode.DownArrow);
                case "leftArrow": return Key(KeyCode.LeftArrow);
                case "rightArrow": return Key(KeyCode.RightArrow);
                case "alt": return Math.Max(Key(KeyCode.LeftAlt), Key(KeyCode.RightAlt));
                case "ctrl": return Math.Max(Key(KeyCode.LeftControl), Key(KeyCode.RightControl));
                case "shift": return Math.Max(Key(KeyCode.LeftShift), Key(KeyCode.RightShift));
                default: return null;
            }
        }
        static float Key(KeyCode key) => Input.GetKey(key) || Input.GetKeyDown(key) ? 1f : 0f;
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class InputControlAttribute : Attribute
    {
        public string layout { get; set; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public partial struct Vector2MagnitudeComparer : IComparer<Vector2>
    {
        public int Compare(Vector2 x, Vector2 y) => x.sqrMagnitude.CompareTo(y.sqrMagnitude);
    }
}

namespace UnityEngine.InputSystem.UI
{
    public partial class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule
    {
    }
}

namespace UnityEngine.XR
{
    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0, HeadMounted = 1, Camera = 2, HeldInHand = 4, HandTracking = 8, EyeTracking = 16, TrackedDevice = 32,
        Controller = 64, TrackingReference = 128, Left = 256, Right = 512, Simulated6DOF = 1024
    }
    public partial struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string usageName) { }
    }
    public static partial class CommonUsages
    {
        public static InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static InputFeatureUsage<Vector2> primary2DAxis = new InputFeatureUsage<Vector2>("Primary2DAxis");
        public static InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
    }
    public partial struct InputDevice
    {
        public bool isValid => false;
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) { value = false; return false; }
        public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) { value = default; return false; }
    }
    public static partial class InputDevices
    {
        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desiredCharacteristics, List<InputDevice> inputDevices) => inputDevices.Clear();
    }
    public static partial class XRSettings
    {
        public static int eyeTextureWidth => 0;
    }
    public enum XRMirrorViewBlitMode { Default = 0, LeftEye = -1, RightEye = -2, SideBySide = -3, SideBySideOcclusionMesh = -4, Distort = -5, None = -6 }
    public partial interface ISubsystem { void Start(); }
    public partial class XRDisplaySubsystem : ISubsystem
    {
        public bool running { get; private set; }
        public void Start() => running = true;
        /// <summary>
        /// The mode is stored and never read, so nothing changes, unlike Unity, which uses it when
        /// copying the eye textures to the game view.
        /// </summary>
        public void SetPreferredMirrorBlitMode(XRMirrorViewBlitMode blitMode) => m_Mode = (int)blitMode;
        int m_Mode;
    }
}

namespace UnityEngine.XR.Management
{
    public abstract partial class XRLoader : ScriptableObject
    {
        /// <summary>
        /// Always null, while XR Management's loaders return the subsystem they have loaded.
        /// </summary>
        public virtual T GetLoadedSubsystem<T>() where T : class, UnityEngine.XR.ISubsystem => null;
    }
    // No XR runtime is present: initialising finds no loader, so activeLoader stays null.
    public sealed partial class XRManagerSettings : ScriptableObject
    {
        public XRLoader activeLoader { get; private set; }
        public bool isInitializationComplete { get; private set; }
        public void InitializeLoaderSync() { activeLoader = null; isInitializationComplete = true; }
        public void StartSubsystems() { }
        public void StopSubsystems() { }
        public void DeinitializeLoader() { activeLoader = null; isInitializationComplete = false; }
    }
    public sealed partial class XRGeneralSettings : ScriptableObject
    {
        static XRGeneralSettings s_Instance;
        /// <summary>
        /// Created on first use, so it is never null, where XR Management's Instance returns the
        /// project's settings asset and can be null when none is set up.
        /// </summary>
        public static XRGeneralSettings Instance => s_Instance != null ? s_Instance : (s_Instance = CreateInstance<XRGeneralSettings>());
        XRManagerSettings m_Manager;
        public XRManagerSettings Manager { get => m_Manager != null ? m_Manager : (m_Manager = CreateInstance<XRManagerSettings>()); set => m_Manager = value; }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.UI
{
    public partial class XRUIInputModule : UnityEngine.EventSystems.BaseInputModule { }
}

namespace Unity.XR.CoreUtils.Collections
{
}
