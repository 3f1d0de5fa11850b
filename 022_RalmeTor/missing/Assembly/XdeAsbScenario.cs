using System.Collections.Generic;
using UnityEngine;

namespace RalmeTor.Assembly
{
    /// <summary>
    /// An assembly scenario: runs its steps in dependency order. Once initialised (and enabled),
    /// every fixed update activates the steps whose dependencies are completed; when all enabled steps are
    /// completed the scenario is solved, and starts again when loop is set. A completed step stays
    /// active (a looping one may go on) until the scenario stops. Being a step itself,
    /// a scenario can be a step of another one. Its visual guides (the XdeAsbVisualGuide
    /// components beside it) show the active steps.
    /// </summary>
    [AddComponentMenu("XDE/Assembly/Xde Asb Scenario")]
    public class XdeAsbScenario : XdeAsbStep
    {
        public List<XdeAsbStep> steps = new List<XdeAsbStep>();
        /// <summary>Take the steps from the children (hierarchy order) when initialised.</summary>
        public bool setStepsFromHierarchy = true;
        public bool loop;
        /// <summary>Initialise again after a reset.</summary>
        public bool activateAfterReset = true;

        /// <summary>Completed steps, in the order they completed: going back undoes the last ones.</summary>
        private readonly List<XdeAsbStep> m_done = new List<XdeAsbStep>();

        protected override void FixedUpdate()
        {
            Advance();
        }

        /// <summary>Enables the scenario and starts it.</summary>
        public override void Activate(bool delayed = false)
        {
            enabled = true;
            Initialise();
        }

        /// <summary>
        /// Takes the steps (from the children when setStepsFromHierarchy) and rebuilds the guides;
        /// an enabled scenario (active at start) then runs: the steps ready to run are activated.
        /// </summary>
        public void Initialise()
        {
            if (setStepsFromHierarchy)
            {
                steps.Clear();
                foreach (XdeAsbStep step in GetComponentsInChildren<XdeAsbStep>())
                    if (step != this && (step is XdeAsbScenario ? step.transform.parent?.GetComponentInParent<XdeAsbScenario>() : step.GetComponentInParent<XdeAsbScenario>()) == this)
                        steps.Add(step);
            }
            InitialiseVisualHelpers();
            if (!enabled)
                return;
            base.Activate();
            Advance();
        }

        /// <summary>Stops every step and removes what the guides show; the steps keep their progress.</summary>
        public override void Deactivate()
        {
            foreach (XdeAsbStep step in steps)
                if (step != null)
                    step.Deactivate();
            base.Deactivate();
            foreach (XdeAsbVisualGuide guide in GetComponents<XdeAsbVisualGuide>())
                guide.Clear();
        }

        /// <summary>Undoes every step, last completed first, and starts again when activateAfterReset.</summary>
        public override void Reinitialise()
        {
            for (int i = m_done.Count - 1; i >= 0; i--)
                if (m_done[i] != null)
                    m_done[i].Reinitialise();
            m_done.Clear();
            foreach (XdeAsbStep step in steps)
                if (step != null)
                    step.Reinitialise();
            base.Reinitialise();
            if (activateAfterReset)
                Initialise();
        }

        /// <summary>Solves the running steps, so the next ones start.</summary>
        public void GoToNextStep()
        {
            foreach (XdeAsbStep step in Running())
                step.Solve();
            Advance();
        }

        /// <summary>Undoes the running steps and the nbStepBack last completed ones, which then run again.</summary>
        public void GoToPreviousStep(int nbStepBack = 1)
        {
            foreach (XdeAsbStep step in Running())
                step.Reinitialise();
            for (int i = 0; i < nbStepBack && m_done.Count > 0; i++)
            {
                XdeAsbStep last = m_done[m_done.Count - 1];
                m_done.RemoveAt(m_done.Count - 1);
                last.Reinitialise();
            }
            isCompleted = false;
            Advance();
        }

        /// <summary>Undoes the completed steps back to step (included), which then runs again.</summary>
        public void GoBackTo(XdeAsbStep step)
        {
            int index = m_done.IndexOf(step);
            GoToPreviousStep(index < 0 ? 0 : m_done.Count - index);
        }

        /// <summary>The active steps not completed yet.</summary>
        public List<XdeAsbStep> Running()
        {
            return steps.FindAll(s => s != null && s.enabled && s.IsActive && !s.IsCompleted);
        }

        public void InitialiseVisualHelpers()
        {
            foreach (XdeAsbVisualGuide guide in GetComponents<XdeAsbVisualGuide>())
                guide.Initialise(this);
        }

        public void ActivateVisualHelpers()
        {
            foreach (XdeAsbVisualGuide guide in GetComponents<XdeAsbVisualGuide>())
                guide.enabled = true;
        }

        public void DeactivateVisualHelpers()
        {
            foreach (XdeAsbVisualGuide guide in GetComponents<XdeAsbVisualGuide>())
                guide.enabled = false;
        }

        /// <summary>Records completed steps, activates the ready ones, and solves (or loops) the scenario when all are done.</summary>
        private void Advance()
        {
            if (!isActive || isCompleted)
                return;
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (XdeAsbStep step in steps.ToArray())
                {
                    if (step == null || !step.enabled)
                        continue;
                    if (step.IsCompleted)
                    {
                        if (!m_done.Contains(step))
                            m_done.Add(step);
                    }
                    else if (!step.IsActive && step.DependenciesCompleted)
                    {
                        step.Activate();
                        changed = true;
                    }
                }
            }
            if (steps.TrueForAll(s => s == null || !s.enabled || s.IsCompleted))
            {
                Solve();
                if (loop)
                {
                    bool reactivate = activateAfterReset;
                    activateAfterReset = true;
                    Reinitialise();
                    activateAfterReset = reactivate;
                }
            }
        }
    }
}
