// Stands in for Zenject's contexts and installers: MonoInstaller, SceneContext (on Awake it
// installs its installers and injects the scene's MonoBehaviours), ProjectContext, and the
// IInitializable/ITickable/ILateTickable/IFixedTickable interfaces run by the scene context.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Zenject
{
    public interface IInstaller { }
    public interface IInitializable { void Initialize(); }
    public interface ITickable { void Tick(); }
    public interface ILateTickable { void LateTick(); }
    public interface IFixedTickable { void FixedTick(); }

    public abstract class InstallerBase : IInstaller
    {
        [Inject] protected DiContainer Container { get; set; }
        public virtual bool IsEnabled => true;
        public abstract void InstallBindings();
    }

    public class MonoInstallerBase : MonoBehaviour, IInstaller
    {
        [Inject] protected DiContainer Container { get; set; }
        public virtual void Start() { }
        public virtual void InstallBindings() => throw new NotImplementedException();
    }
    public class MonoInstaller : MonoInstallerBase { }
    public class ScriptableObjectInstaller : ScriptableObject, IInstaller
    {
        [Inject] protected DiContainer Container { get; set; }
        public virtual bool IsEnabled => true;
        public virtual void InstallBindings() => throw new NotImplementedException();
    }

    public abstract class Context : MonoBehaviour
    {
        [SerializeField] List<MonoInstaller> _monoInstallers = new List<MonoInstaller>();
        [SerializeField] List<ScriptableObjectInstaller> _scriptableObjectInstallers = new List<ScriptableObjectInstaller>();
        readonly List<InstallerBase> _normalInstallers = new List<InstallerBase>();
        public DiContainer Container { get; protected set; }
        public IEnumerable<MonoInstaller> Installers { get => _monoInstallers; set => _monoInstallers = value.ToList(); }

        // Installers listed on the context, or else the MonoInstallers on its GameObject and children.
        protected void InstallInstallers()
        {
            var mono = _monoInstallers.Where(i => i != null).ToList();
            if (mono.Count == 0) mono = GetComponentsInChildren<MonoInstaller>(true).ToList();
            foreach (var i in _normalInstallers) { Container.Inject(i); i.InstallBindings(); }
            foreach (var i in _scriptableObjectInstallers.Where(i => i != null)) { Container.Inject(i); i.InstallBindings(); }
            foreach (var i in mono) { Container.Inject(i); i.InstallBindings(); }
        }
    }

    public class ProjectContext : Context
    {
        static ProjectContext s_Instance;
        public static bool HasInstance => s_Instance != null;
        public static ProjectContext Instance
        {
            // Zenject first loads a ProjectContext prefab from Resources, but this stub always
            // makes a bare GameObject with no installers. AddComponent runs Awake at once, so
            // Container is set before the getter returns.
            get
            {
                if (s_Instance == null)
                {
                    var go = new GameObject("ProjectContext");
                    s_Instance = go.AddComponent<ProjectContext>();
                    DontDestroyOnLoad(go);
                }
                return s_Instance;
            }
        }
        void Awake()
        {
            if (s_Instance != null && s_Instance != this) return;
            s_Instance = this;
            Container = new DiContainer();
            Container.Bind<Context>().FromInstance(this);
            InstallInstallers();
            Container.ResolveRoots();
        }
    }

    [DefaultExecutionOrder(-9999)]
    public class SceneContext : Context
    {
        public static Action<DiContainer> ExtraBindingsInstallMethod;
        public bool autoRun = true;
        public bool ParentNewObjectsUnderSceneContext;
        public bool HasInstalled { get; private set; }
        public bool HasResolved { get; private set; }
        public event Action PreInstall, PostInstall, PreResolve, PostResolve;
        List<object> m_Managed = new List<object>();

        void Awake() { if (autoRun) Run(); }

        public void Run() { Install(); Resolve(); }

        public void Install()
        {
            if (HasInstalled) return;
            HasInstalled = true;
            Container = new DiContainer(ProjectContext.Instance.Container);
            if (ParentNewObjectsUnderSceneContext) Container.DefaultParent = transform;
            Container.Bind<Context>().FromInstance(this);
            Container.Bind<SceneContext>().FromInstance(this);
            PreInstall?.Invoke();
            InstallInstallers();
            ExtraBindingsInstallMethod?.Invoke(Container);
            PostInstall?.Invoke();
        }

        public void Resolve()
        {
            if (HasResolved) return;
            HasResolved = true;
            PreResolve?.Invoke();
            foreach (var root in gameObject.scene.GetRootGameObjects())
                foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(mb is Context) && !(mb is MonoInstallerBase)) Container.Inject(mb);
            Container.FlushInjectQueue();
            Container.ResolveRoots();
            // Zenject's managers take only the scene container's own bindings, but this ResolveAll
            // also walks the parent. So project-level ITickable or IInitializable bindings run
            // here, once per SceneContext, while ProjectContext itself never ticks them.
            m_Managed = Container.ResolveAll<IInitializable>().Cast<object>().Concat(Container.ResolveAll<ITickable>())
                .Concat(Container.ResolveAll<ILateTickable>()).Concat(Container.ResolveAll<IFixedTickable>()).Concat(Container.ResolveAll<IDisposable>()).Distinct().ToList();
            PostResolve?.Invoke();
        }

        void Start() { foreach (var i in m_Managed.OfType<IInitializable>()) i.Initialize(); }
        void Update() { foreach (var t in m_Managed.OfType<ITickable>()) t.Tick(); }
        void LateUpdate() { foreach (var t in m_Managed.OfType<ILateTickable>()) t.LateTick(); }
        void FixedUpdate() { foreach (var t in m_Managed.OfType<IFixedTickable>()) t.FixedTick(); }
        void OnDestroy() { foreach (var d in m_Managed.OfType<IDisposable>()) d.Dispose(); }
    }

}
