// Stands in for UnityEngine.ScriptableObject: data assets created with CreateInstance (Awake/OnEnable run).
using System;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Created();
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        internal void Created()
        {
            Engine.s_Assets.Add(this);
            EmptySerializedLists(this, typeof(ScriptableObject));
            Invoke("Awake"); Invoke("OnEnable");
        }
        // As Unity's serializer does for a new instance (script or asset): a serialized list field
        // (public or [SerializeField]) is an empty list, never null.
        internal static void EmptySerializedLists(object target, Type stop)
        {
            // Only List<T> fields are filled here. Unity's serializer also gives a null serialized
            // array field an empty array.
            for (Type t = target.GetType(); t != null && t != stop; t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>) && f.GetValue(target) == null)
                        f.SetValue(target, Activator.CreateInstance(f.FieldType));
        }
        internal override void DestroyNow() { Invoke("OnDisable"); Invoke("OnDestroy"); base.DestroyNow(); }
        void Invoke(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }
}
