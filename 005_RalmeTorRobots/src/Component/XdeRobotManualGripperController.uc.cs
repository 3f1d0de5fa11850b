/*
 * Connects a ManualGripperController behaviour to its XdeManualGripperController client object:
 * Configure sends the open and closed angles once, and each Write pushes the behaviour's current
 * angle when the client object exists.
 */
using RalmeTor.Core.Component;

namespace RalmeTor.Robots.Component
{
    using xde.client.robots;

    internal class UCManualGripperController : UnityComponent<ManualGripperController, XdeManualGripperController>
    {
        public override void Configure()
        {
            m_icc.p_open_value = m_behaviour.openAngle;
            m_icc.p_closed_value = m_behaviour.closeAngle;
        }

        public override void Write()
        {
            if (m_icc != null)
            {
                m_icc.write_position(m_behaviour.currentAngle, false);
            }
        }
    }
}
