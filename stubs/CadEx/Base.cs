// Stand-in for the CAD Exchanger SDK's base types (cadex.Base_*): strings, exceptions and the
// progress status with its observers and nested scopes.
using System;
using System.Collections.Generic;

namespace cadex
{
    public class Base_UTF16String
    {
        private readonly string m_value;
        public Base_UTF16String(string p_value) { m_value = p_value ?? string.Empty; }
        public bool IsEmpty() => m_value.Length == 0;
        public override string ToString() => m_value;
    }

    public class Base_Exception : Exception
    {
        public Base_Exception(string p_message) : base(p_message) { }
    }

    /// <summary>Progress from 0 to 100, raised to the registered observers; can be canceled.</summary>
    public class Base_ProgressStatus
    {
        public abstract class Observer
        {
            /// <summary>Statuses this observer is registered with.</summary>
            protected readonly List<Base_ProgressStatus> Statuses = new List<Base_ProgressStatus>();
            internal void Attach(Base_ProgressStatus p_status) { lock (Statuses) Statuses.Add(p_status); }
            internal void Detach(Base_ProgressStatus p_status) { lock (Statuses) Statuses.Remove(p_status); }
            public virtual void ChangedValue(Base_ProgressStatus p_status) { }
            public virtual void Completed(Base_ProgressStatus p_status) { }
            /// <summary>Lets observers be notified from any thread (the stand-in always does).</summary>
            public void SetAllNotifyingThreads() { }
        }

        private readonly List<Observer> m_observers = new List<Observer>();
        private volatile bool m_canceled;
        private float m_value;

        public float Value() => m_value;
        public bool WasCanceled() => m_canceled;

        public void Register(Observer p_observer)
        {
            lock (m_observers) m_observers.Add(p_observer);
            p_observer.Attach(this);
        }

        public void Unregister(Observer p_observer)
        {
            lock (m_observers) m_observers.Remove(p_observer);
            p_observer.Detach(this);
        }

        public void Cancel() { m_canceled = true; }

        internal void SetValue(float p_value)
        {
            p_value = Math.Max(0f, Math.Min(100f, p_value));
            if (p_value == m_value) return;
            m_value = p_value;
            foreach (var l_observer in Observers())
            {
                l_observer.ChangedValue(this);
                if (m_value >= 100f) l_observer.Completed(this);
            }
        }

        private Observer[] Observers() { lock (m_observers) return m_observers.ToArray(); }
    }

    /// <summary>
    /// A share of the progress: a scope opened on a status takes p_weight of its 0..100 range (the
    /// rest when negative); a scope opened on a scope takes p_weight units of that scope's range.
    /// Disposing a scope completes its share.
    /// </summary>
    public class Base_ProgressScope : IDisposable
    {
        private readonly Base_ProgressStatus m_status;
        private readonly Base_ProgressScope m_parent;
        private readonly float m_weight;
        private readonly float m_start;
        private readonly float m_span;
        private float m_min;
        private float m_max = 1f;
        private float m_position;
        private bool m_disposed;

        public Base_ProgressScope(Base_ProgressStatus p_status, float p_weight = -1)
        {
            m_status = p_status;
            m_weight = p_weight;
            m_start = p_status.Value();
            m_span = p_weight < 0 ? 100f - m_start : Math.Min(p_weight, 100f - m_start);
        }

        public Base_ProgressScope(Base_ProgressScope p_parent, float p_weight = -1)
        {
            m_status = p_parent.m_status;
            m_parent = p_parent;
            float l_units = p_weight < 0 ? p_parent.m_max - p_parent.m_position : p_weight;
            m_weight = l_units;
            m_start = p_parent.Absolute(p_parent.m_position);
            m_span = p_parent.Absolute(p_parent.m_position + l_units) - m_start;
        }

        public void SetRange(float p_min, float p_max)
        {
            m_min = p_min;
            m_max = p_max > p_min ? p_max : p_min + 1f;
            m_position = p_min;
        }

        private float Absolute(float p_position)
        {
            float l_fraction = (Math.Min(p_position, m_max) - m_min) / (m_max - m_min);
            return m_start + m_span * Math.Max(0f, l_fraction);
        }

        private void Advance(float p_units)
        {
            m_position += p_units;
            m_status.SetValue(Absolute(m_position));
        }

        public void Dispose()
        {
            if (m_disposed) return;
            m_disposed = true;
            if (m_parent != null) m_parent.Advance(m_weight);
            else m_status.SetValue(m_start + m_span);
        }
    }
}
