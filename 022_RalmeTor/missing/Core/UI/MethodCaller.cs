using System;
using System.Reflection;
using UnityEngine;
using cysario.unity.math;

namespace RalmeTor.Core.UI
{
    /// <summary>
    /// A stored call: targetMethod of targetComponent on targetObject, with no argument or with
    /// the one field a_&lt;type&gt; of arg_type, the argument's assembly-qualified type name (its
    /// type, "Vector3", "Int32", "Boolean", "String", "Single" or "Displacement", is the name
    /// before the first comma, after the namespace).
    /// </summary>
    [Serializable]
    public class MethodCaller
    {
        public GameObject targetObject;
        public UnityEngine.Component targetComponent;
        public string targetMethod;
        public string arg_type = "";

        public Vector3 a_Vector3;
        public int a_Int32;
        public bool a_Boolean;
        public string a_String = "";
        public float a_Single;
        public Displacement a_Displacement;

        public void Call()
        {
            if (targetComponent == null || string.IsNullOrEmpty(targetMethod))
                return;
            object[] args = new object[0];
            Type[] types = Type.EmptyTypes;
            if (!string.IsNullOrEmpty(arg_type))
            {
                string type = arg_type.Split(',')[0];
                FieldInfo arg = GetType().GetField("a_" + type.Substring(type.LastIndexOf('.') + 1));
                args = new[] { arg.GetValue(this) };
                types = new[] { arg.FieldType };
            }
            MethodInfo method = targetComponent.GetType().GetMethod(targetMethod, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, types, null);
            if (method == null)
                Debug.LogError("[" + targetObject?.name + "] no method " + targetMethod + "(" + arg_type + ") on " + targetComponent.GetType().Name);
            else
                method.Invoke(targetComponent, args);
        }

        public override string ToString() => (targetComponent != null ? targetComponent.GetType().Name : "null") + "." + targetMethod + "(" + arg_type + ")";
    }
}
