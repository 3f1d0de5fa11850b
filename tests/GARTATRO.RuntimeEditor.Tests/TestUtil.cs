/*
 * Builds test scenes: Set writes a non-public field by reflection, searching the type and its base
 * types in turn, and Child creates a named GameObject under a parent.
 */
using System.Reflection;
using UnityEngine;

namespace GARTATRO.RuntimeEditor.Tests
{
    internal static class TestUtil
    {
        /// <summary>Sets a [SerializeField] the way the engine does when it loads a scene.</summary>
        public static void Set(object p_target, string p_field, object p_value)
        {
            // DeclaredOnly hides inherited private fields, so each base type is searched in turn;
            // a field declared on a base class is found on a later pass.
            for (var type = p_target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(p_field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    field.SetValue(p_target, p_value);
                    return;
                }
            }
            // An unknown field name fails loudly instead of being silently ignored.
            throw new System.MissingFieldException(p_target.GetType().Name, p_field);
        }

        public static GameObject Child(GameObject p_parent, string p_name)
        {
            var go = new GameObject(p_name);
            // With worldPositionStays false, the child keeps an identity local pose under its
            // parent.
            go.transform.SetParent(p_parent.transform, false);
            return go;
        }
    }
}
