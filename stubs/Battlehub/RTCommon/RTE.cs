// Stand-in for Battlehub.RTCommon's editor core (Battlehub Runtime Editor): the IRTE service with
// its tools, selection, object events, windows and input, written from the suite's calls. RTEBase
// registers itself as IRTE/IRuntimeEditor in IOC when it wakes; a window knows the pointer is
// over it from its pointer events, and a pointer button pressed over a window makes it the active
// window; its input reads the host's pointer buttons; it knows a text field is focused from the
// scene's TMP_InputFields.
using System;
using System.Collections.Generic;
using System.Linq;
using Battlehub.RTEditor;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Battlehub.RTCommon
{
    public enum RuntimeTool { None, Move, Rotate, Scale, View, Rect, Custom }

    public enum RuntimePivotMode { Center, Pivot, Custom }

    public enum RuntimeWindowType { None, Game, Scene, Hierarchy, Project, Inspector, Console, Custom }

    /// <summary>The active transform tool and pivot settings.</summary>
    public class RuntimeTools
    {
        public RuntimeTool Current { get; set; } = RuntimeTool.Move;
        public object ActiveTool { get; set; }
        public RuntimePivotMode PivotMode { get; set; }
        public Vector3 CustomPivotPosition { get; set; }
        /// <summary>True while the camera is being navigated (tools ignore the pointer then).</summary>
        public bool IsViewing { get; set; }
    }

    /// <summary>The selected scene objects.</summary>
    public class RuntimeSelection
    {
        private GameObject[] m_gameObjects = new GameObject[0];

        public event Action<GameObject[]> SelectionChanged;

        public GameObject[] gameObjects
        {
            get => m_gameObjects;
            set
            {
                GameObject[] old = m_gameObjects;
                m_gameObjects = value ?? new GameObject[0];
                SelectionChanged?.Invoke(old);
            }
        }

    }

    /// <summary>Events about the objects the editor exposes.</summary>
    public class RuntimeObjects
    {
        public event Action<ExposeToEditor, Component> ComponentAdded;

    }

    /// <summary>Pointer buttons as the editor reads them: the host's mouse buttons (0 left, 1 right, 2 middle).</summary>
    public class RuntimeInput
    {
        /// <summary>True in the frame the button was pressed.</summary>
        public bool GetPointerDown(int p_button) => UnityEngine.Input.GetMouseButtonDown(p_button);
    }

    /// <summary>Cursor shapes requested by tools.</summary>
    public class CursorHelper
    {
        public object Owner { get; private set; }
        public Texture2D Texture { get; private set; }

        public void SetCursor(object p_owner, Texture2D p_texture)
        {
            Owner = p_owner;
            Texture = p_texture;
        }

        public void ResetCursor(object p_owner)
        {
            if (Owner == p_owner)
                SetCursor(null, null);
        }
    }

    public interface IRTE
    {
        RuntimeTools Tools { get; }
        RuntimeSelection Selection { get; }
        RuntimeObjects Object { get; }
        RuntimeInput Input { get; }
        CursorHelper CursorHelper { get; }
        RuntimeWindow PointerOverWindow { get; }
        /// <summary>The window last pressed (null before any).</summary>
        RuntimeWindow ActiveWindow { get; }
        bool IsInputFieldFocused { get; }
        event Action<RuntimeWindow> ActiveWindowChanged;
        RuntimeWindow GetWindow(RuntimeWindowType p_type);
        void Delete(GameObject[] p_gameObjects);
        /// <summary>Raised by Delete with the objects it is about to destroy.</summary>
        event Action<GameObject[]> ObjectsDeleted;
    }

    /// <summary>The editor core; windows register with it as they wake.</summary>
    public class RTEBase : MonoBehaviour, IRuntimeEditor
    {
        private readonly List<RuntimeWindow> m_windows = new List<RuntimeWindow>();
        private RuntimeWindow m_activeWindow;

        public RuntimeTools Tools { get; } = new RuntimeTools();
        public RuntimeSelection Selection { get; } = new RuntimeSelection();
        public RuntimeObjects Object { get; } = new RuntimeObjects();
        public RuntimeInput Input { get; } = new RuntimeInput();
        public CursorHelper CursorHelper { get; } = new CursorHelper();
        /// <summary>The registered window the pointer is over (the window's IsPointerOver, which its pointer events set).</summary>
        public RuntimeWindow PointerOverWindow => m_windows.FirstOrDefault(w => w != null && w.IsPointerOver);
        public RuntimeWindow ActiveWindow => m_activeWindow;
        /// <summary>True while a text field of the scene is focused (TMP_InputField.isFocused).</summary>
        public bool IsInputFieldFocused => FindObjectsOfType<TMPro.TMP_InputField>().Any(p_field => p_field.isFocused);

        public event Action<RuntimeWindow> ActiveWindowChanged;
        public event Action<GameObject[]> ObjectsDeleted;
        /// <summary>Raised with the window about to become active, before ActiveWindowChanged.</summary>
        public event Action<RuntimeWindow> ActiveWindowChanging;

        protected virtual void Awake()
        {
            IOC.Register<IRTE>(this);
            IOC.Register<IRuntimeEditor>(this);
        }

        protected virtual void OnDestroy()
        {
            IOC.Unregister<IRTE>(this);
            IOC.Unregister<IRuntimeEditor>(this);
        }

        /// <summary>A pointer button pressed over a window makes it the active one.</summary>
        protected virtual void Update()
        {
            RuntimeWindow window = PointerOverWindow;
            if (window != null && (Input.GetPointerDown(0) || Input.GetPointerDown(1) || Input.GetPointerDown(2)))
                ActivateWindow(window);
        }

        public void RegisterWindow(RuntimeWindow p_window)
        {
            if (!m_windows.Contains(p_window))
                m_windows.Add(p_window);
        }

        public void UnregisterWindow(RuntimeWindow p_window)
        {
            m_windows.Remove(p_window);
            if (m_activeWindow == p_window)
                ActivateWindow(null);
        }

        public RuntimeWindow GetWindow(RuntimeWindowType p_type) => m_windows.FirstOrDefault(w => w.WindowType == p_type);

        public void ActivateWindow(RuntimeWindow p_window)
        {
            if (m_activeWindow == p_window)
                return;
            ActiveWindowChanging?.Invoke(p_window);
            RuntimeWindow previous = m_activeWindow;
            m_activeWindow = p_window;
            if (previous != null)
                previous.Deactivate();
            if (p_window != null)
                p_window.Activate();
            ActiveWindowChanged?.Invoke(p_window);
        }

        /// <summary>Drops the objects from the selection, reports them (ObjectsDeleted), then destroys them.</summary>
        public void Delete(GameObject[] p_gameObjects)
        {
            Selection.gameObjects = Selection.gameObjects.Except(p_gameObjects).ToArray();
            ObjectsDeleted?.Invoke(p_gameObjects);
            foreach (GameObject go in p_gameObjects)
                Destroy(go);
        }
    }

    /// <summary>An editor window (scene view, hierarchy, ...): the pointer is over it between its pointer's enter and exit.</summary>
    public class RuntimeWindow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private RuntimeWindowType m_windowType = RuntimeWindowType.Scene;

        public RuntimeWindowType WindowType
        {
            get => m_windowType;
            set => m_windowType = value;
        }

        public bool IsPointerOver { get; set; }
        public bool IsActive { get; private set; }
        /// <summary>The camera the window shows (none here; a scene window gives its own).</summary>
        public virtual Camera Camera => null;

        protected IRTE Editor => IOC.Resolve<IRTE>();

        private void Awake()
        {
            AwakeOverride();
        }

        protected virtual void AwakeOverride()
        {
            (Editor as RTEBase)?.RegisterWindow(this);
        }

        protected virtual void OnDestroy()
        {
            (Editor as RTEBase)?.UnregisterWindow(this);
        }

        internal void Activate()
        {
            IsActive = true;
            OnActivated();
        }

        internal void Deactivate()
        {
            IsActive = false;
            OnDeactivated();
        }

        protected virtual void OnActivated() { }
        protected virtual void OnDeactivated() { }

        void IPointerEnterHandler.OnPointerEnter(PointerEventData p_eventData) => IsPointerOver = true;
        void IPointerExitHandler.OnPointerExit(PointerEventData p_eventData) => IsPointerOver = false;
    }

    /// <summary>Marks a scene object as editable in the runtime editor.</summary>
    public class ExposeToEditor : MonoBehaviour { }
}

namespace Battlehub.RTEditor
{
    /// <summary>The runtime editor service (IRTE plus the editor's own commands).</summary>
    public interface IRuntimeEditor : Battlehub.RTCommon.IRTE { }
}
