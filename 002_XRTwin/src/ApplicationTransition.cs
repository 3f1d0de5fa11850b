/*
 * Defines the transitions between application modes. Each subclass either does extra work in
 * OnProcessInternal before handing off to the base processing, or tightens Evaluate with an extra
 * condition. ToSimulationTransition adds a caller-supplied predicate, so the two transitions into
 * simulation need both the targeting check and that predicate to pass.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using XRTwin.AppLogic.Scene.Cameras;

namespace XRTwin
{
    /// <summary>
    /// A transition with no behavior beyond the base; the machine uses it directly for launcher to
    /// reporting.
    /// </summary>
    public class ApplicationTransition : BaseTransition<ApplicationState>
    {
        public ApplicationTransition(ApplicationState p_origin, ApplicationState p_target, IsTargetedHandler p_isTargetedFunc) : base(p_origin, p_target, p_isTargetedFunc)
        {
        }
    }

    public class SimulationToDesignTransition : ApplicationTransition
    {
        private readonly XRApplication m_application;

        public SimulationToDesignTransition(ApplicationState p_origin, ApplicationState p_target, IsTargetedHandler p_isTargetedFunc, XRApplication p_application) : base(p_origin, p_target, p_isTargetedFunc)
        {
            m_application = p_application;
        }

        protected override Task OnProcessInternal()
        {
            // The design selection is cleared before the base processing runs.
            m_application.DataModel.Selection.ClearSelection();
            return base.OnProcessInternal();

        }
    }

    /// <summary>
    /// Its override only delegates to the base. DesignToLauncherTransition extends it.
    /// </summary>
    public class ToLauncherTransition : ApplicationTransition
    {
        public ToLauncherTransition(ApplicationState p_origin, ApplicationState p_target, IsTargetedHandler p_isTargetedFunc) : base(p_origin, p_target, p_isTargetedFunc)
        {
        }
        protected override Task OnProcessInternal()
        {
            return base.OnProcessInternal();

        }

    }

    public class LauncherToDesignTransition : ApplicationTransition
    {
        private readonly XRApplication m_application;
        private readonly XRTwin.Data.ResourceController m_resourceController;

        public LauncherToDesignTransition(ApplicationState p_origin, ApplicationState p_target, IsTargetedHandler p_isTargetedFunc, XRApplication p_application, XRTwin.Data.ResourceController p_resourceController) : base(p_origin, p_target, p_isTargetedFunc)
        {
            m_application = p_application;
            m_resourceController = p_resourceController;
        }

        /// <summary>
        /// Add default layout while launching a project
        /// </summary>
        /// <returns></returns>
        protected override Task OnProcessInternal()
        {
            // The default window layout is applied, then the resource loaders are initialized, and
            // both happen before the base processing.
            m_application.WindowManager.SetDefaultLayout();
            m_resourceController.InitializeLoaders();
            return base.OnProcessInternal();

        }
    }

    /// <summary>
    /// Returning from design to the launcher also calls UnsubscribeEvent on the resource
    /// controller.
    /// </summary>
    public class DesignToLauncherTransition : ToLauncherTransition
    {
        private readonly XRTwin.Data.ResourceController m_resourceController;

        public DesignToLauncherTransition(ApplicationState p_origin, ApplicationState p_target, IsTargetedHandler p_isTargetedFunc, XRTwin.Data.ResourceController p_resourceController) : base(p_origin, p_target, p_isTargetedFunc)
        {
            m_resourceController = p_resourceController;
        }

        protected override Task OnProcessInternal()
        {
            m_resourceController.UnsubscribeEvent();
            return base.OnProcessInternal();

        }
    }
    /// <summary>
    /// Gates entry into simulation on an injected readiness predicate.
    /// </summary>
    public class ToSimulationTransition : ApplicationTransition
    {
        private readonly Func<bool> m_canStartSimulationFunc;

        public ToSimulationTransition(ApplicationState p_origin, ApplicationState p_target, IsTargetedHandler p_isTargetedFunc, Func<bool> p_canStartSimulationFunc) : base(p_origin, p_target, p_isTargetedFunc)
        {
            m_canStartSimulationFunc = p_canStartSimulationFunc;
        }

        public override bool Evaluate()
        {
            // Because && short-circuits, the predicate is invoked only when the base evaluation
            // passes. Example: base true and predicate false gives false, so the mode does not
            // change.
            return base.Evaluate() && m_canStartSimulationFunc.Invoke();
        }
    }

    public class DesignToSimulationTransition : ToSimulationTransition
    {
        protected readonly XRApplication m_application;

        public DesignToSimulationTransition(ApplicationState p_origin, ApplicationState p_target, IsTargetedHandler p_isTargetedFunc, XRApplication p_application, Func<bool> p_canStartSimulationFunc) : base(p_origin, p_target, p_isTargetedFunc, p_canStartSimulationFunc)
        {
            m_application = p_application;
        }

        protected override Task OnProcessInternal()
        {
            // Clears the selection before the transition into simulation completes.
            m_application.DataModel.Selection.ClearSelection();
            return base.OnProcessInternal();
        }
    }

    public class LauncherToSimulationTransition : ToSimulationTransition
    {
        protected readonly XRApplication m_application;

        public LauncherToSimulationTransition(ApplicationState p_origin, ApplicationState p_target, IsTargetedHandler p_isTargetedFunc, XRApplication p_application, Func<bool> p_canStartSimulationFunc) : base(p_origin, p_target, p_isTargetedFunc, p_canStartSimulationFunc)
        {
            m_application = p_application;
        }

        protected override Task OnProcessInternal()
        {
            // Applies the default window layout like launcher-to-design, but does not initialize
            // the resource loaders.
            m_application.WindowManager.SetDefaultLayout();
            return base.OnProcessInternal();
        }
    }
}
