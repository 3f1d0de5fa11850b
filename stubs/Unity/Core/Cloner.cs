// Stands in for Unity's Instantiate: clones a GameObject tree (or an asset) by copying the fields Unity
// serializes (public or [SerializeField]; in the stand-in's own components every field not marked
// [NonSerialized]) and remapping references to objects inside the clone (in serializable classes and
// structs too). Other fields keep the values the new component's constructor gives them, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly s_Self = typeof(Cloner).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                Object copy = original.CloneObject();
                if (original is ScriptableObject) { CopyFields(original, copy, new Dictionary<object, object>()); AfterDeserialize(copy, 0); }
                copy.name = original.name + "(Clone)";
                (copy as ScriptableObject)?.Created();
                return copy;
            }

            var map = new Dictionary<object, object>();
            var holder = new SceneData { Name = "", Building = true };
            var saved = SceneData.Loading;
            SceneData.Loading = holder;
            GameObject root;
            try { root = CloneTree(go, map); }
            finally { SceneData.Loading = saved; }
            foreach (var kv in map) if (kv.Key is Component c) ((Component)kv.Value).CopyNative(c, v => CopyNativeValue(v, map));
            // Fields are read straight from the original, and OnBeforeSerialize is never called on
            // it here, whereas Unity's Instantiate serializes the original first and so calls
            // OnBeforeSerialize on it before the copy is made.
            foreach (var kv in map) if (kv.Key is Component c && !(c is Transform)) CopyFields(c, kv.Value, map);
            foreach (var kv in map) if (kv.Value is Component c && !(c is Transform)) AfterDeserialize(c, 0);

            Transform src = go.transform, t = root.transform;
            root.name = go.name + "(Clone)";
            if (parent != null) { t.m_Parent = parent; parent.m_Children.Add(t); }
            // With worldStays only the world position and rotation are carried over, and the local
            // scale is copied unchanged; Unity's instantiateInWorldSpace also keeps the world
            // scale, so under a scaled parent the clone's size differs from Unity.
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            else if (parent != null && worldStays) { t.position = src.position; t.rotation = src.rotation; }
            root.MoveToScene(parent != null ? parent.gameObject.m_Scene : SceneData.ForNewObject);
            Engine.StartTree(root);
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var dst = new GameObject(src.name) { tag = src.tag, layer = src.layer, isStatic = src.isStatic };
            dst.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = dst;
            foreach (var c in src.m_Components)
            {
                if (c.m_Destroyed) continue;
                Component n;
                if (c is Transform st)
                {
                    if (st.GetType() != typeof(Transform)) dst.ReplaceTransform((Transform)Activator.CreateInstance(st.GetType(), true));
                    n = dst.transform;
                    dst.transform.localPosition = st.localPosition; dst.transform.localRotation = st.localRotation; dst.transform.localScale = st.localScale;
                    if (st.GetType() != typeof(Transform)) CopyFields(st, n, map);
                }
                else
                {
                    n = (Component)Activator.CreateInstance(c.GetType(), true);
                    dst.Attach(n);
                    if (c is Behaviour b) ((Behaviour)n).m_Enabled = b.m_Enabled;
                }
                map[c] = n;
            }
            foreach (var child in src.transform.m_Children)
            {
                if (child.m_Destroyed) continue;
                var cc = CloneTree(child.gameObject, map);
                cc.transform.m_Parent = dst.transform;
                dst.transform.m_Children.Add(cc.transform);
            }
            return dst;
        }

        // Engine-held values: references into the clone are remapped, arrays copied, the rest shared
        // (renderers' materials, a filter's mesh) or, for runtime-only tables, left out.
        static object CopyNativeValue(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) n.SetValue(CopyNativeValue(a.GetValue(i), map), i);
                    return n;
                case IDictionary _: return null;
                default: return v;
            }
        }

        // Calls ISerializationCallbackReceiver.OnAfterDeserialize on o and on the serializable
        // objects held in its fields (nested ones first).
        internal static void AfterDeserialize(object o, int depth)
        {
            if (o == null || depth > 10) return;
            for (Type t = o.GetType(); !StopAt(t); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsNotSerialized || f.FieldType.IsValueType || typeof(Object).IsAssignableFrom(f.FieldType) || f.FieldType == typeof(string)) continue;
                    object v = f.GetValue(o);
                    if (v is System.Collections.IEnumerable items && !(v is string)) { foreach (var item in items) if (item != null && !(item is Object) && !item.GetType().IsValueType && item.GetType().IsSerializable) AfterDeserialize(item, depth + 1); }
                    else if (v != null && !(v is Object) && v.GetType().IsSerializable && !(v.GetType().Namespace ?? "").StartsWith("System")) AfterDeserialize(v, depth + 1);
                }
            (o as ISerializationCallbackReceiver)?.OnAfterDeserialize();
        }

        static bool StopAt(Type t) => t == null || t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject);

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            for (Type t = src.GetType(); !StopAt(t); t = t.BaseType)
            {
                bool own = t.Assembly == s_Self;
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsLiteral || (f.IsInitOnly && !own) || f.IsNotSerialized) continue;
                    if (!own && !f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    object v = f.GetValue(src);
                    if (TryCopy(v, map, depth, own, out object copy)) f.SetValue(dst, copy);
                }
            }
        }

        static bool TryCopy(object v, Dictionary<object, object> map, int depth, bool own, out object copy)
        {
            copy = v;
            switch (v)
            {
                case null: return true;
                case Object o: copy = map.TryGetValue(o, out var m) ? m : o; return true;
                case string _: return true;
                case Delegate _: return false;
            }
            Type type = v.GetType();
            // A serializable struct of the project (a panel's widgets) has its references remapped too.
            if (type.IsValueType && (type.IsPrimitive || type.IsEnum || own || type.Assembly == s_Self || !type.IsSerializable || (type.Namespace ?? "").StartsWith("System"))) return true;
            if (depth > 10) return false;
            if (v is Array a)
            {
                var n = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) if (TryCopy(a.GetValue(i), map, depth + 1, own, out var e)) n.SetValue(e, i);
                copy = n; return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v) n.Add(TryCopy(item, map, depth + 1, own, out var e) ? e : null);
                copy = n; return true;
            }
            if (type.IsSerializable && !(type.Namespace ?? "").StartsWith("System"))
            {
                object n = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : FormatterServices.GetUninitializedObject(type);
                CopyFields(v, n, map, depth + 1);
                copy = n; return true;
            }
            return false;
        }
    }
}
