// Stands in for Zenject's DiContainer and binding syntax: Bind/To/From*/As*/WithId/NonLazy,
// Resolve*, Instantiate*, Inject ([Inject] fields, properties and methods; constructor arguments).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Parameter)]
    public class InjectAttribute : Attribute
    {
        /// <summary>
        /// Zenject's InjectAttribute also has a Source setting; there is none here, so every lookup
        /// walks up through all parent containers.
        /// </summary>
        public bool Optional { get; set; }
        public object Id { get; set; }
    }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter)]
    public class InjectOptionalAttribute : InjectAttribute { public InjectOptionalAttribute() { Optional = true; } }
    public enum ScopeTypes { Unset, Transient, Singleton, Cached }

    public class ZenjectException : Exception { public ZenjectException(string message) : base(message) { } }

    internal sealed class Binding
    {
        public Type[] Contracts;
        public object Id;
        public Type Concrete;
        public Func<InjectContext, object> Factory;
        public ScopeTypes Scope = ScopeTypes.Unset;
        public bool NonLazy, HasInstance;
        public object Instance;
    }

    public class InjectContext
    {
        public DiContainer Container { get; internal set; }
        public Type MemberType { get; internal set; }
        public object Identifier { get; internal set; }
        public object ObjectInstance { get; internal set; }
        public Type ObjectType { get; internal set; }
    }

    public class DiContainer
    {
        readonly List<Binding> m_Bindings = new List<Binding>();
        readonly List<object> m_InjectQueue = new List<object>();
        readonly HashSet<Type> m_Resolving = new HashSet<Type>();
        // Singletons are shared by concrete type across the bindings of one container.
        readonly Dictionary<Type, object> m_Singletons = new Dictionary<Type, object>();

        public DiContainer() { BindInstance(this); }
        public DiContainer(DiContainer parent) : this() { ParentContainer = parent; }
        public DiContainer ParentContainer { get; }
        public Transform DefaultParent { get; set; }

        // ---- binding ----------------------------------------------------------------------------
        internal Binding NewBinding(Type[] contracts) { var b = new Binding { Contracts = contracts }; m_Bindings.Add(b); return b; }
        public ConcreteIdBinderGeneric<T> Bind<T>() => new ConcreteIdBinderGeneric<T>(this, NewBinding(new[] { typeof(T) }));
        public IdScopeConcreteIdArgConditionCopyNonLazyBinder BindInstance<T>(T instance)
        {
            var b = NewBinding(new[] { typeof(T) }); b.Instance = instance; b.HasInstance = true; b.Scope = ScopeTypes.Singleton;
            return new IdScopeConcreteIdArgConditionCopyNonLazyBinder(this, b);
        }

        // Runs the NonLazy bindings (Zenject resolves them when the context starts).
        public void ResolveRoots()
        {
            foreach (var b in m_Bindings.Where(b => b.NonLazy).ToArray()) Produce(b, new InjectContext { Container = this, MemberType = b.Contracts[0] });
        }

        // ---- resolving --------------------------------------------------------------------------
        IEnumerable<Binding> Matches(Type t, object id) => m_Bindings.Where(b => Equals(b.Id, id) && b.Contracts.Contains(t));

        public List<T> ResolveAll<T>() => ResolveAll(typeof(T)).Cast<T>().ToList();
        public IList ResolveAll(Type type)
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
            for (var c = this; c != null; c = c.ParentContainer)
                foreach (var b in c.Matches(type, null).ToArray()) list.Add(c.Produce(b, new InjectContext { Container = c, MemberType = type }));
            return list;
        }

        bool TryResolveCore(Type type, object id, object target, out object result)
        {
            result = null;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && id == null)
            {
                result = ResolveAll(type.GetGenericArguments()[0]);
                return true;
            }
            for (var c = this; c != null; c = c.ParentContainer)
            {
                var matches = c.Matches(type, id).ToList();
                if (matches.Count > 1) throw new ZenjectException("Found multiple matches when only one was expected for type '" + type + "'.");
                if (matches.Count == 1)
                {
                    result = c.Produce(matches[0], new InjectContext { Container = this, MemberType = type, Identifier = id, ObjectInstance = target, ObjectType = target?.GetType() });
                    return true;
                }
            }
            return false;
        }

        object Produce(Binding b, InjectContext ctx)
        {
            if (b.HasInstance) return b.Instance;
            Type concrete = b.Concrete ?? b.Contracts[0];
            if (b.Scope == ScopeTypes.Singleton && b.Factory == null && m_Singletons.TryGetValue(concrete, out var single)) { b.Instance = single; b.HasInstance = true; return single; }
            object o = b.Factory != null ? b.Factory(ctx) : Instantiate(concrete);
            if (b.Scope == ScopeTypes.Singleton || b.Scope == ScopeTypes.Cached)
            {
                b.Instance = o; b.HasInstance = true;
                if (b.Scope == ScopeTypes.Singleton && b.Factory == null) m_Singletons[concrete] = o;
            }
            return o;
        }

        public object Instantiate(Type type) => Instantiate(type, new object[0]);
        public object Instantiate(Type type, IEnumerable<object> extraArgs)
        {
            // As in Zenject, each matching argument is removed once it is used. Leftover arguments
            // are silently dropped here, whereas Zenject throws on unused ones.
            var args = extraArgs.ToList();
            // Zenject refuses to create a Component through Instantiate and demands
            // InstantiateComponent or a prefab; this stub instead makes a new GameObject named
            // after the type and adds the component there.
            if (typeof(Component).IsAssignableFrom(type)) return InstantiateComponentOnNewGameObject(type, type.Name, args);
            if (typeof(ScriptableObject).IsAssignableFrom(type)) { var so = ScriptableObject.CreateInstance(type); Inject(so, args); return so; }
            if (!m_Resolving.Add(type)) throw new ZenjectException("Found circular dependency when creating type '" + type + "'.");
            try
            {
                var ctors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                ConstructorInfo ctor = ctors.FirstOrDefault(c => c.IsDefined(typeof(InjectAttribute), true))
                    ?? ctors.Where(c => c.IsPublic).OrderBy(c => c.GetParameters().Length).FirstOrDefault()
                    ?? ctors.OrderBy(c => c.GetParameters().Length).FirstOrDefault();
                object o = ctor == null ? Activator.CreateInstance(type) : ctor.Invoke(ctor.GetParameters().Select(p => ArgFor(p, args, null)).ToArray());
                Inject(o, args);
                return o;
            }
            finally { m_Resolving.Remove(type); }
        }

        object ArgFor(ParameterInfo p, List<object> extra, object target)
        {
            int i = extra.FindIndex(a => a != null && p.ParameterType.IsInstanceOfType(a));
            if (i >= 0) { object a = extra[i]; extra.RemoveAt(i); return a; }
            var attr = p.GetCustomAttribute<InjectAttribute>();
            if (TryResolveCore(p.ParameterType, attr?.Id, target, out object r)) return r;
            if (attr != null && attr.Optional || p.HasDefaultValue) return p.HasDefaultValue ? p.DefaultValue : null;
            throw new ZenjectException("Unable to resolve '" + p.ParameterType + "' while building object with type '" + p.Member.DeclaringType + "'.");
        }

        public void Inject(object injectable) => Inject(injectable, new object[0]);
        // Fields and properties first, then [Inject] methods, base classes first, as Zenject does.
        public void Inject(object injectable, IEnumerable<object> extraArgs)
        {
            var args = extraArgs.ToList();
            var types = new List<Type>();
            for (Type t = injectable.GetType(); t != null && t != typeof(object) && t != typeof(MonoBehaviour); t = t.BaseType) types.Insert(0, t);
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var t in types)
            {
                foreach (var f in t.GetFields(F))
                {
                    var a = f.GetCustomAttribute<InjectAttribute>();
                    if (a != null) f.SetValue(injectable, Value(f.FieldType, a, args, injectable, f.Name));
                }
                foreach (var p in t.GetProperties(F))
                {
                    var a = p.GetCustomAttribute<InjectAttribute>();
                    if (a == null) continue;
                    var setter = p.GetSetMethod(true);
                    object v = Value(p.PropertyType, a, args, injectable, p.Name);
                    if (setter != null) setter.Invoke(injectable, new[] { v });
                    else t.GetField("<" + p.Name + ">k__BackingField", F)?.SetValue(injectable, v);
                }
            }
            foreach (var t in types)
                foreach (var m in t.GetMethods(F).Where(m => m.IsDefined(typeof(InjectAttribute), true)))
                {
                    object r = m.Invoke(injectable, m.GetParameters().Select(p => ArgFor(p, args, injectable)).ToArray());
                    if (r is IEnumerator e && injectable is MonoBehaviour mb && mb.isActiveAndEnabled) mb.StartCoroutine(e);
                }
        }
        object Value(Type type, InjectAttribute a, List<object> extra, object target, string member)
        {
            int i = extra.FindIndex(x => x != null && type.IsInstanceOfType(x));
            if (i >= 0) { object x = extra[i]; extra.RemoveAt(i); return x; }
            if (TryResolveCore(type, a.Id, target, out object r)) return r;
            if (a.Optional) return type.IsValueType ? Activator.CreateInstance(type) : null;
            throw new ZenjectException("Unable to resolve '" + type + "' while injecting into '" + target.GetType() + "." + member + "'.");
        }

        /// <summary>
        /// Nothing in this stub ever adds to m_InjectQueue, so this always does nothing; Zenject
        /// fills its queue through QueueForInject.
        /// </summary>
        public void FlushInjectQueue() { var q = m_InjectQueue.ToArray(); m_InjectQueue.Clear(); foreach (var o in q) Inject(o); }

        public void InjectGameObject(GameObject gameObject)
        {
            foreach (var mb in gameObject.GetComponentsInChildren<MonoBehaviour>(true)) Inject(mb);
        }

        // Clones the prefab inactive, injects the clone, then activates it, so [Inject] runs before Awake.
        public GameObject InstantiatePrefab(Object prefab) => InstantiatePrefab(prefab, DefaultParent);
        public GameObject InstantiatePrefab(Object prefab, Transform parentTransform) => InstantiatePrefab(prefab, parentTransform, null, null);
        GameObject InstantiatePrefab(Object prefab, Transform parent, Vector3? position, Quaternion? rotation)
        {
            GameObject source = prefab as GameObject ?? (prefab as Component)?.gameObject;
            bool wasActive = source.activeSelf;
            source.SetActive(false);
            GameObject clone;
            try
            {
                clone = position.HasValue ? Object.Instantiate(source, position.Value, rotation.Value, parent) : Object.Instantiate(source, parent, false);
            }
            finally { source.SetActive(wasActive); }
            InjectGameObject(clone);
            if (wasActive) clone.SetActive(true);
            return clone;
        }

        public Component InstantiateComponent(Type componentType, GameObject gameObject, IEnumerable<object> extraArgs)
        {
            var c = gameObject.AddComponent(componentType);
            Inject(c, extraArgs);
            return c;
        }
        Component InstantiateComponentOnNewGameObject(Type type, string name, IEnumerable<object> extraArgs)
        {
            var go = new GameObject(name);
            if (DefaultParent != null) go.transform.SetParent(DefaultParent, false);
            return InstantiateComponent(type, go, extraArgs);
        }
    }
}
