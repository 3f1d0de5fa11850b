/*
 * Builds licence views for tests by reflection. Build creates an inactive GameObject, adds the
 * view, lets a preset set chosen fields, then calls Fill, which makes an object for every
 * serialized field still null, and only then activates the object. Make chooses what to create
 * from the field type: child GameObjects and Transforms, ScriptableObjects, components on new
 * children, empty lists, and [Serializable] classes filled in turn. Start builds a WizardBase and
 * initialises it with a validator. Get reads any field, private or inherited, by name.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using LicenseManager.View;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;

namespace LicenseManager.Tests
{
    /// <summary>
    /// The licence views as the editor's prefabs hold them: e.g. a WizardBase whose serialized
    /// references (controller, activator, their texts, buttons, toggles, fields and configurators)
    /// are each filled with a fresh child object, then started as WizardFactory starts it.
    /// </summary>
    internal static class WizardRig
    {
        /// <summary>
        /// DeclaredOnly makes each GetFields call return the fields of one class only. The loops
        /// over BaseType therefore visit every field exactly once, including private fields of base
        /// classes.
        /// </summary>
        private const BindingFlags FIELDS = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static WizardBase Start(LicenseValidator p_validator)
        {
            var l_wizard = Build<WizardBase>();
            l_wizard.InitService(p_validator);
            // One Host.Step after InitService, so the test sees the wizard after a frame has run.
            Host.Step();
            return l_wizard;
        }

        /// <summary>
        /// A licence view with its references filled (p_preset sets the others first), enabled.
        /// </summary>
        public static T Build<T>(Action<T> p_preset = null) where T : MonoBehaviour
        {
            var l_object = new GameObject(typeof(T).Name);
            l_object.SetActive(false);
            var l_view = l_object.AddComponent<T>();
            // The preset runs before Fill, so the fields it sets are no longer null and are kept
            // rather than replaced.
            p_preset?.Invoke(l_view);
            Fill(l_view, l_object, 0);
            // Activation comes only after every reference is in place.
            l_object.SetActive(true);
            return l_view;
        }

        public static T Get<T>(object p_target, string p_field)
        {
            // Searches from the runtime type up through its base classes. The first class
            // declaring the name wins, so a derived field hides a base field of the same name.
            for (Type l_type = p_target.GetType(); l_type != null; l_type = l_type.BaseType)
            {
                FieldInfo l_field = l_type.GetField(p_field, FIELDS);
                if (l_field != null) return (T)l_field.GetValue(p_target);
            }
            throw new MissingFieldException(p_field);
        }

        private static void Fill(object p_target, GameObject p_owner, int p_depth)
        {
            // Stops at MonoBehaviour so engine base fields are left alone. Only public or
            // [SerializeField] fields are filled, which is what an inspector would hold.
            for (Type l_type = p_target.GetType(); l_type != null && l_type != typeof(MonoBehaviour) && l_type != typeof(object); l_type = l_type.BaseType)
                foreach (FieldInfo l_field in l_type.GetFields(FIELDS).Where(p_field => p_field.IsPublic || p_field.IsDefined(typeof(SerializeField))))
                {
                    object l_value = l_field.GetValue(p_target);
                    // The Equals(null) check also catches Unity objects that report themselves
                    // equal to null without being a null reference.
                    object l_made = l_value == null || l_value.Equals(null) ? Make(l_field.FieldType, p_owner, l_field.Name, p_depth) : l_value;
                    // GetValue returns a boxed copy of a struct. Fill writes into that copy, and
                    // the SetValue below stores it back; without that write the filled fields
                    // would be lost. Only the licence code's own [Serializable] structs are filled
                    // this way.
                    if (l_made != null && l_field.FieldType.IsValueType && !l_field.FieldType.IsPrimitive && !l_field.FieldType.IsEnum &&
                        l_field.FieldType.IsDefined(typeof(SerializableAttribute)) && Own(l_field.FieldType))
                        Fill(l_made, p_owner, p_depth + 1);
                    if (l_made != null) l_field.SetValue(p_target, l_made);
                }
            // A component gets the deserialization signal once all its fields are set, as after a
            // prefab load.
            if (p_target is Component) Host.Deserialized(p_target);
        }

        private static object Make(Type p_type, GameObject p_owner, string p_name, int p_depth)
        {
            // Beyond four nested levels nothing is made and the field stays null. This ends the
            // recursion through types that refer to each other.
            if (p_depth > 4) return null;
            if (p_type == typeof(GameObject)) return Child(p_owner, p_name);
            if (p_type == typeof(Transform)) return Child(p_owner, p_name).transform;
            if (typeof(ScriptableObject).IsAssignableFrom(p_type)) return ScriptableObject.CreateInstance(p_type);
            if (typeof(Component).IsAssignableFrom(p_type))
            {
                // TMP_Text and Graphic are abstract and cannot be added, so TextMeshProUGUI and
                // Image are added in their place.
                Type l_concrete = p_type == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : p_type == typeof(Graphic) ? typeof(Image) : p_type;
                GameObject l_child = Child(p_owner, p_name);
                Component l_component = l_child.AddComponent(l_concrete);
                // Only the licence code's own components are filled in turn, with their new child
                // as the owner of their references.
                if (Own(l_concrete)) Fill(l_component, l_child, p_depth + 1);
                return l_component;
            }
            // Lists start empty, and no elements are made for them.
            if (typeof(IList).IsAssignableFrom(p_type)) return Activator.CreateInstance(p_type);
            // Strings and abstract classes are excluded. Passing true lets Activator use a
            // non-public parameterless constructor.
            if (p_type.IsClass && p_type != typeof(string) && p_type.IsDefined(typeof(SerializableAttribute)) && !p_type.IsAbstract)
            {
                object l_object = Activator.CreateInstance(p_type, true);
                Fill(l_object, p_owner, p_depth + 1);
                return l_object;
            }
            return null;
        }

        // Only the licence views' own references are filled; Unity's UI parts keep their defaults.
        private static bool Own(Type p_type) => p_type.Namespace?.StartsWith("LicenseManager") == true;

        private static GameObject Child(GameObject p_owner, string p_name)
        {
            var l_child = new GameObject(p_name);
            l_child.transform.SetParent(p_owner.transform, false);
            return l_child;
        }
    }
}
