// Stands in for UnityEngine.Object: base of engine objects, with Unity's "fake null" after Destroy,
// Instantiate (clones a hierarchy and its components), Destroy and FindObject(s)OfType.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        static int s_NextId;
        int m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId);
        bool _destroyed;
        // Engine state is kept in private fields behind internal properties: reflection over a derived
        // type's fields sees only that type's own fields, as in Unity where this state is native.
        internal bool m_Destroyed { get => _destroyed; set => _destroyed = value; }
        string m_Name;

        /// <summary>
        /// Reading name on a destroyed object still returns the stored name in this stub. Unity
        /// instead throws a MissingReferenceException.
        /// </summary>
        public virtual string name { get => m_Name ?? ""; set => m_Name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Copy of a non-GameObject object (assets: meshes, materials, ScriptableObjects...).
        internal virtual Object CloneObject()
        {
            var c = (Object)MemberwiseClone();
            c.m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId);
            return c;
        }
        internal virtual void DestroyNow() { m_Destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, false, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            // With no delay and outside a frame, this stub destroys the object at once. Unity
            // always defers Destroy until after the current update loop.
            if (t > 0f || Engine.InFrame) Engine.ScheduleDestroy(obj, Time.time + t);
            else Engine.DestroyObject(obj);
        }
        public static void DestroyImmediate(Object obj) => Engine.DestroyObject(obj);
        /// <summary>
        /// This stub ignores allowDestroyingAssets and destroys assets either way. Unity refuses to
        /// destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyObject(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // For an object below the root, this stub moves its whole root hierarchy. Unity
            // accepts only root GameObjects, or components on them, and logs a warning otherwise.
            if (go != null) go.transform.root.gameObject.MoveToScene(SceneManagement.SceneData.DontDestroy);
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => Engine.FindAll(type, includeInactive).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
}
