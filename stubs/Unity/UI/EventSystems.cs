// Stands in for UnityEngine.EventSystems: UIBehaviour, EventSystem (current, selection), event data
// and handler interfaces, ExecuteEvents (the host sends pointer events with it). No raycasting: the
// host's pointer events reach the current event system first, as its input module sends them. With
// an enabled input module beside it, a press deselects the selected object unless the press is on it
// (a pointer down event on an object, or the host's mouse button pressed over the object the pointer
// last entered, or over nothing), as Unity's input modules do.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public partial class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        public static EventSystem current { get { s_Systems.RemoveAll(e => e == null); return s_Systems.Count > 0 ? s_Systems[0] : null; } set { if (value != null) { s_Systems.Remove(value); s_Systems.Insert(0, value); } } }
        public GameObject currentSelectedGameObject { get; private set; }
        public bool alreadySelecting { get; private set; }
        GameObject m_PointerOver;

        protected override void OnEnable() { s_Systems.Add(this); }
        protected override void OnDisable() { s_Systems.Remove(this); }
        void Update() { if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)) Press(m_PointerOver); }

        internal void OnPointerEvent<T>(GameObject target)
        {
            if (typeof(T) == typeof(IPointerEnterHandler)) m_PointerOver = target;
            else if (typeof(T) == typeof(IPointerExitHandler) && m_PointerOver == target) m_PointerOver = null;
            else if (typeof(T) == typeof(IPointerDownHandler)) Press(target);
        }
        // A press on pressed (null: on nothing) keeps the selection only where it selects: the first object up its parents with a select handler.
        void Press(GameObject pressed)
        {
            if (!(GetComponent<BaseInputModule>() is BaseInputModule m) || !m.isActiveAndEnabled) return;
            Transform t = pressed != null ? pressed.transform : null;
            while (t != null && !t.GetComponents<Component>().Any(c => c is ISelectHandler && (!(c is Behaviour b) || b.isActiveAndEnabled))) t = t.parent;
            if ((t != null ? t.gameObject : null) != currentSelectedGameObject) SetSelectedGameObject(null);
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting || selected == currentSelectedGameObject) return;
            alreadySelecting = true;
            ExecuteEvents.Execute(currentSelectedGameObject, pointer, ExecuteEvents.deselectHandler);
            currentSelectedGameObject = selected;
            ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            alreadySelecting = false;
        }
    }

    public abstract partial class BaseInputModule : UIBehaviour { }

    public abstract partial class AbstractEventData
    {
        protected bool m_Used;
        public virtual void Use() => m_Used = true;
        public virtual void Reset() => m_Used = false;
    }
    public partial class BaseEventData : AbstractEventData
    {
        /// <summary>
        /// The event system argument is dropped; Unity's BaseEventData keeps it and reaches the
        /// input module and selected object through it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }
    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public List<GameObject> hovered = new List<GameObject>();
        public int clickCount { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerDrag { get; set; }
    }

    public partial interface IEventSystemHandler { }
    public partial interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public partial interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public partial interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public partial interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public partial interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public partial interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public partial interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public partial interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public partial interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public partial interface ISubmitHandler : IEventSystemHandler { }

    public static partial class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<ISelectHandler> selectHandler => (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler => (h, d) => h.OnDeselect(d);

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) return false;
            // Unity's Execute only calls the handlers. Here a pointer event also tells the current
            // event system which object the pointer entered, left or pressed, which stands in for
            // its input module.
            if (eventData is PointerEventData) EventSystem.current?.OnPointerEvent<T>(target);
            bool any = false;
            foreach (var c in target.GetComponents<Component>())
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled))
                {
                    any = true;
                    try { functor(h, eventData); } catch (Exception e) { Debug.LogException(e); }
                }
            return any;
        }
    }
}
