using System;
using System.Linq.Expressions;
using System.Reflection;
using TMPro;
using Battlehub.RTEditor;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Editor of an object reference (a Transform, a scene entity, ...). It shows the referenced
    /// object's name; clicking it calls focusOnClick with the object; its picker button asks the
    /// application for a pick (PickerModeChanged), and the picked entity, accepted by
    /// GetObjectType and turned into the member's value by LoadObject, is written to the targets;
    /// so is the entity of a hierarchy row dropped on it.
    /// </summary>
    public class ObjectEditor : PropertyEditor<object>, IDropHandler
    {
        [SerializeField] private TMP_Text m_label = null;
        [SerializeField] private Button m_focusButton = null;
        [SerializeField] private Toggle m_pickerToggle = null;

        private Action<object> m_focusOnClick;
        private bool m_isPicking;

        /// <summary>Turns a picked object into the value to set for a member of the given type.</summary>
        public Func<object, Type, UnityEngine.Object> LoadObject;
        /// <summary>Type the picked object gives for a member of the given type; null refuses it.</summary>
        public Func<object, Type, Type> GetObjectType;
        public event Action<bool> PickerModeChanged;

        public Type MemberType => m_memberInfo is PropertyInfo property ? property.PropertyType : (m_memberInfo as FieldInfo)?.FieldType;

        private void Awake()
        {
            if (m_focusButton != null)
                m_focusButton.onClick.AddListener(Focus);
            if (m_pickerToggle != null)
                m_pickerToggle.onValueChanged.AddListener(SetPicking);
        }

        public void Init(object p_target, MemberInfo p_memberInfo, string placeholder = null, Action<object> focusOnClick = null)
        {
            m_focusOnClick = focusOnClick;
            base.Init(p_target, p_target, p_memberInfo, null, placeholder);
        }

        public void Init<TTarget>(TTarget[] p_targets, Expression<Func<TTarget, object>> p_member, string placeholder = null, Action<object> focusOnClick = null)
        {
            m_focusOnClick = focusOnClick;
            base.Init(p_targets, p_member, placeholder);
        }

        public void Focus() => m_focusOnClick?.Invoke(GetValue());

        public void DeactivatePicker() => SetPicking(false);

        /// <summary>Sets the picked entity as value when it is accepted; ends the pick either way.</summary>
        public void PickEntity(object p_entity)
        {
            Type memberType = MemberType;
            Type type = GetObjectType != null ? GetObjectType(p_entity, memberType) : p_entity?.GetType();
            if (type != null)
            {
                object value = LoadObject != null ? LoadObject(p_entity, type) : p_entity;
                if (value != null && memberType.IsInstanceOfType(value))
                    Edit(value);
            }
            DeactivatePicker();
        }

        public void OnDrop(PointerEventData p_eventData)
        {
            AbstractTreeViewItem row = p_eventData.pointerDrag != null ? p_eventData.pointerDrag.GetComponent<AbstractTreeViewItem>() : null;
            if (row != null)
                PickEntity(row.Item);
        }

        private void SetPicking(bool p_isPicking)
        {
            if (m_isPicking == p_isPicking)
                return;
            m_isPicking = p_isPicking;
            if (m_pickerToggle != null)
                m_pickerToggle.SetIsOnWithoutNotify(p_isPicking);
            PickerModeChanged?.Invoke(p_isPicking);
        }

        protected override void SetInputField(object p_value)
        {
            if (m_label == null)
                return;
            if (p_value is UnityEngine.Object unityObject)
                m_label.text = unityObject ? unityObject.name : "None";
            else
                m_label.text = p_value?.ToString() ?? (string.IsNullOrEmpty(m_placeholder) ? "None" : m_placeholder);
        }

        protected override void SetInteractable(bool p_isInteractable)
        {
            if (!p_isInteractable)
                DeactivatePicker();
            if (m_pickerToggle != null)
                m_pickerToggle.interactable = p_isInteractable;
        }
    }
}
