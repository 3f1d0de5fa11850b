// Stands in for Zenject's fluent binder classes (To, From*, As*, WithId, WithArguments, NonLazy).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Zenject
{
    /// <summary>
    /// Unlike Zenject's NonLazyBinder, this one has no NonLazy() method, so none of these binders
    /// can mark a binding for ResolveRoots to build.
    /// </summary>
    public class NonLazyBinder
    {
        internal readonly DiContainer Container;
        internal readonly Binding Binding;
        internal NonLazyBinder(DiContainer container, Binding binding) { Container = container; Binding = binding; }
    }
    public class ArgConditionCopyNonLazyBinder : NonLazyBinder
    {
        internal ArgConditionCopyNonLazyBinder(DiContainer c, Binding b) : base(c, b) { }
    }
    public class ScopeConcreteIdArgConditionCopyNonLazyBinder : ArgConditionCopyNonLazyBinder
    {
        internal ScopeConcreteIdArgConditionCopyNonLazyBinder(DiContainer c, Binding b) : base(c, b) { }
        public ArgConditionCopyNonLazyBinder AsSingle() { Binding.Scope = ScopeTypes.Singleton; return this; }
        public ArgConditionCopyNonLazyBinder AsTransient() { Binding.Scope = ScopeTypes.Transient; return this; }
    }
    public class IdScopeConcreteIdArgConditionCopyNonLazyBinder : ScopeConcreteIdArgConditionCopyNonLazyBinder
    {
        internal IdScopeConcreteIdArgConditionCopyNonLazyBinder(DiContainer c, Binding b) : base(c, b) { }
    }

    public class FromBinder : ScopeConcreteIdArgConditionCopyNonLazyBinder
    {
        internal FromBinder(DiContainer c, Binding b) : base(c, b) { }

        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromInstance(object instance)
        {
            Binding.Instance = instance; Binding.HasInstance = true;
            return this;
        }
    }
    public class FromBinderGeneric<TContract> : FromBinder
    {
        internal FromBinderGeneric(DiContainer c, Binding b) : base(c, b) { }
        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromInstance(TContract instance) => base.FromInstance(instance);
    }

    public class ConcreteBinderGeneric<TContract> : FromBinderGeneric<TContract>
    {
        internal ConcreteBinderGeneric(DiContainer c, Binding b) : base(c, b) { }
    }
    public class ConcreteIdBinderGeneric<TContract> : ConcreteBinderGeneric<TContract>
    {
        internal ConcreteIdBinderGeneric(DiContainer c, Binding b) : base(c, b) { }
    }
}
