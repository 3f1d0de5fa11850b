// Stands in for Zenject's fluent binder classes (To, From*, As*, WithId, WithArguments, NonLazy).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Zenject
{
    public class NonLazyBinder
    {
        internal readonly DiContainer Container;
        internal readonly Binding Binding;
        internal NonLazyBinder(DiContainer container, Binding binding) { Container = container; Binding = binding; }
        public void NonLazy() => Binding.NonLazy = true;
        public void Lazy() => Binding.NonLazy = false;
    }
    public class ArgConditionCopyNonLazyBinder : NonLazyBinder
    {
        internal ArgConditionCopyNonLazyBinder(DiContainer c, Binding b) : base(c, b) { }
        // Arguments handed to the concrete type's constructor and [Inject] members before resolving.
        public ArgConditionCopyNonLazyBinder WithArguments(params object[] args)
        {
            var type = Binding.Concrete ?? Binding.Contracts[0];
            Binding.Factory = ctx => ctx.Container.Instantiate(type, args);
            return this;
        }
    }
    public class ScopeConcreteIdArgConditionCopyNonLazyBinder : ArgConditionCopyNonLazyBinder
    {
        internal ScopeConcreteIdArgConditionCopyNonLazyBinder(DiContainer c, Binding b) : base(c, b) { }
        public ArgConditionCopyNonLazyBinder AsSingle() { Binding.Scope = ScopeTypes.Singleton; return this; }
        public ArgConditionCopyNonLazyBinder AsTransient() { Binding.Scope = ScopeTypes.Transient; return this; }
        public ArgConditionCopyNonLazyBinder AsCached() { Binding.Scope = ScopeTypes.Cached; return this; }
    }
    public class IdScopeConcreteIdArgConditionCopyNonLazyBinder : ScopeConcreteIdArgConditionCopyNonLazyBinder
    {
        internal IdScopeConcreteIdArgConditionCopyNonLazyBinder(DiContainer c, Binding b) : base(c, b) { }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder WithId(object id) { Binding.Id = id; return this; }
    }

    public class FromBinder : ScopeConcreteIdArgConditionCopyNonLazyBinder
    {
        internal FromBinder(DiContainer c, Binding b) : base(c, b) { }
        Type Concrete => Binding.Concrete ?? Binding.Contracts[0];

        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromNew() { Binding.Factory = null; return this; }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromInstance(object instance)
        {
            Binding.Instance = instance; Binding.HasInstance = true;
            return this;
        }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromResolve() { var t = Concrete; Binding.Factory = ctx => ctx.Container.Resolve(t); return this; }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromResolve(object subIdentifier) { var t = Concrete; Binding.Factory = ctx => ctx.Container.ResolveId(t, subIdentifier); return this; }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromComponentInHierarchy(bool includeInactive = true)
        {
            var t = Concrete;
            Binding.Factory = ctx => Object.FindObjectOfType(t, includeInactive) ?? throw new ZenjectException("Could not find component '" + t + "' in the hierarchy.");
            return this;
        }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromComponentsInHierarchy(bool includeInactive = true) => FromComponentInHierarchy(includeInactive);
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromComponentOn(GameObject gameObject) { var t = Concrete; Binding.Factory = ctx => gameObject.GetComponent(t); return this; }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromComponentInChildren(bool includeInactive = true) => FromComponentInHierarchy(includeInactive);
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromNewComponentOn(GameObject gameObject) { var t = Concrete; Binding.Factory = ctx => ctx.Container.InstantiateComponent(t, gameObject); return this; }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromNewComponentOnNewGameObject() { var t = Concrete; Binding.Factory = ctx => ctx.Container.Instantiate(t); return this; }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromComponentInNewPrefab(Object prefab) { var t = Concrete; Binding.Factory = ctx => ctx.Container.InstantiatePrefab(prefab).GetComponentInChildren(t, true); return this; }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromComponentInNewPrefabResource(string path) { var t = Concrete; Binding.Factory = ctx => ctx.Container.InstantiatePrefabResource(path).GetComponentInChildren(t, true); return this; }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromResource(string path) { var t = Concrete; Binding.Factory = ctx => Resources.Load(path, t); return this; }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromScriptableObjectResource(string path) => FromResource(path);
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromMethodUntyped(Func<InjectContext, object> method) { Binding.Factory = method; return this; }
    }
    public class FromBinderNonGeneric : FromBinder { internal FromBinderNonGeneric(DiContainer c, Binding b) : base(c, b) { } }
    public class FromBinderGeneric<TContract> : FromBinder
    {
        internal FromBinderGeneric(DiContainer c, Binding b) : base(c, b) { }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromInstance(TContract instance) => base.FromInstance(instance);
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromMethod(Func<TContract> method) { Binding.Factory = ctx => method(); return this; }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromMethod(Func<InjectContext, TContract> method) { Binding.Factory = ctx => method(ctx); return this; }
    }

    public class ConcreteBinderNonGeneric : FromBinderNonGeneric
    {
        internal ConcreteBinderNonGeneric(DiContainer c, Binding b) : base(c, b) { }
        public FromBinderNonGeneric To<TConcrete>() => To(typeof(TConcrete));
        public FromBinderNonGeneric To(params Type[] concreteTypes) { Binding.Concrete = concreteTypes[0]; return this; }
        public FromBinderNonGeneric ToSelf() => this;
    }
    public class ConcreteIdBinderNonGeneric : ConcreteBinderNonGeneric
    {
        internal ConcreteIdBinderNonGeneric(DiContainer c, Binding b) : base(c, b) { }
        public ConcreteBinderNonGeneric WithId(object id) { Binding.Id = id; return this; }
    }
    public class ConcreteBinderGeneric<TContract> : FromBinderGeneric<TContract>
    {
        internal ConcreteBinderGeneric(DiContainer c, Binding b) : base(c, b) { }
        public FromBinderGeneric<TConcrete> To<TConcrete>() where TConcrete : TContract { Binding.Concrete = typeof(TConcrete); return new FromBinderGeneric<TConcrete>(Container, Binding); }
        public FromBinderNonGeneric To(params Type[] concreteTypes) { Binding.Concrete = concreteTypes[0]; return new FromBinderNonGeneric(Container, Binding); }
        public FromBinderGeneric<TContract> ToSelf() => this;
    }
    public class ConcreteIdBinderGeneric<TContract> : ConcreteBinderGeneric<TContract>
    {
        internal ConcreteIdBinderGeneric(DiContainer c, Binding b) : base(c, b) { }
        public ConcreteBinderGeneric<TContract> WithId(object id) { Binding.Id = id; return this; }
    }
}
