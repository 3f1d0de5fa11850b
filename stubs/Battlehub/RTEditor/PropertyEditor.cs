// Stand-in for Battlehub.RTEditor.PropertyEditor<T> (Battlehub Runtime Editor): the base of the
// inspector's value editors, written from the suite's calls (Init forms, GetValue(index),
// SetValue, HasMixedValues(), SetInputField, EndEdit, SetState).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;

namespace Battlehub.RTEditor
{
    /// <summary>
    /// Base of the inspector's value editors. An editor is bound to one member (field or
    /// property, usually from Strong.MemberInfo) of one or several targets: it shows the first
    /// target's value, and an edit writes the new value to every target (through commitChanges
    /// when given), then raises onValueChanged and onEndEdit.
    /// </summary>
    public abstract class PropertyEditor<T> : MonoBehaviour
    {
        protected object[] m_targets = new object[0];
        protected MemberInfo m_memberInfo;
        protected string m_placeholder;
        private Action<object, object> m_commitChanges;
        private Action m_onValueChanging;
        private Action m_onValueChanged;
        private Action m_onEndEdit;
        private bool m_isInteractable = true;
        private bool m_hasShown;
        private T m_shown;


        /// <summary>True when the targets do not all hold the same value.</summary>
        public bool HasMixedValues()
        {
            if (m_targets.Length < 2)
                return false;
            T first = GetValue(0);
            return Enumerable.Range(1, m_targets.Length - 1).Any(i => !EqualityComparer<T>.Default.Equals(first, GetValue(i)));
        }

        public void Init(object p_target, MemberInfo p_memberInfo, string placeholder = null, bool p_enableUndo = true)
        {
            Init(p_target, p_target, p_memberInfo, null, placeholder);
        }

        /// <summary>
        /// p_target may be one object or an array/list of objects edited together; p_accessor is
        /// the object (or objects) the member is read from, p_target when null.
        /// </summary>
        public void Init(object p_target, object p_accessor, MemberInfo p_memberInfo, Action<object, object> p_commitChanges = null,
            string placeholder = null, Action p_onValueChanging = null, Action p_onValueChanged = null, Action p_onEndEdit = null, bool p_enableUndo = true)
        {
            m_targets = ToArray(p_accessor ?? p_target);
            m_memberInfo = p_memberInfo;
            m_commitChanges = p_commitChanges;
            m_placeholder = placeholder;
            m_onValueChanging = p_onValueChanging;
            m_onValueChanged = p_onValueChanged;
            m_onEndEdit = p_onEndEdit;
            OnInit();
            Reload(true);
        }

        public void Init<TTarget>(TTarget[] p_targets, Expression<Func<TTarget, T>> p_member, string placeholder = null)
        {
            Init(p_targets, p_targets, Member(p_member), null, placeholder);
        }

        public void Init<TTarget>(TTarget[] p_targets, TTarget[] p_accessors, Expression<Func<TTarget, T>> p_member,
            Action<object, object> p_commitChanges = null, Action p_onValueChanged = null)
        {
            Init(p_targets, p_accessors ?? p_targets, Member(p_member), p_commitChanges, null, null, p_onValueChanged);
        }

        /// <summary>Value of target p_index; a negative index means the first target.</summary>
        public T GetValue(int p_index = -1)
        {
            if (m_memberInfo == null || m_targets.Length == 0)
                return default(T);
            object target = m_targets[p_index < 0 ? 0 : p_index];
            object value = m_memberInfo is PropertyInfo property ? property.GetValue(target, null) : ((FieldInfo)m_memberInfo).GetValue(target);
            return value == null ? default(T) : (T)value;
        }

        /// <summary>Writes p_value to target p_index (every target for -1) and shows it.</summary>
        public void SetValue(T p_value, int p_index = -1)
        {
            m_onValueChanging?.Invoke();
            foreach (object target in p_index < 0 ? m_targets : new[] { m_targets[p_index] })
            {
                if (m_commitChanges != null)
                    m_commitChanges(target, p_value);
                else if (m_memberInfo is PropertyInfo property)
                    property.SetValue(target, p_value, null);
                else if (m_memberInfo is FieldInfo field)
                    field.SetValue(target, p_value);
            }
            m_onValueChanged?.Invoke();
            Reload(true);
        }

        /// <summary>Enables (true) or greys out the editor.</summary>
        public void SetState(bool p_isInteractable)
        {
            m_isInteractable = p_isInteractable;
            SetInteractable(p_isInteractable);
        }

        /// <summary>An edit coming from the UI: written to the targets, then onEndEdit.</summary>
        protected void Edit(T p_value)
        {
            if (!m_isInteractable)
            {
                Reload(true);
                return;
            }
            SetValue(p_value);
            EndEdit(true);
        }

        /// <summary>Ends an edit: onEndEdit runs when the value was committed.</summary>
        protected void EndEdit(bool p_commit)
        {
            if (p_commit)
                m_onEndEdit?.Invoke();
        }

        /// <summary>Follows changes made to the targets elsewhere.</summary>
        protected virtual void Update() => Reload(false);

        protected void Reload(bool p_force)
        {
            if (m_memberInfo == null)
                return;
            T value = GetValue();
            if (!p_force && m_hasShown && EqualityComparer<T>.Default.Equals(value, m_shown))
                return;
            m_hasShown = true;
            m_shown = value;
            SetInputField(value);
        }

        protected virtual void OnInit() { }
        protected abstract void SetInputField(T p_value);
        protected abstract void SetInteractable(bool p_isInteractable);

        private static object[] ToArray(object p_targets)
        {
            if (p_targets is IEnumerable enumerable && !(p_targets is string))
                return enumerable.Cast<object>().ToArray();
            return new[] { p_targets };
        }

        private static MemberInfo Member(LambdaExpression p_expression)
        {
            Expression body = p_expression.Body;
            if (body is UnaryExpression unary && unary.NodeType == ExpressionType.Convert)
                body = unary.Operand;
            return ((MemberExpression)body).Member;
        }
    }
}
