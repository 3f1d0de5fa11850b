/*
 * Connects a CortexBridge behaviour to its XdeCortexBridge client object and copies the
 * behaviour's timeout_ms into p_timeout_ms on Configure.
 */
using xde.client.robots;
using RalmeTor.Core.Component;

namespace RalmeTor.Robots.Component
{
    internal class UCCortexBridge : UnityComponent<CortexBridge, XdeCortexBridge>
    {
        public override void Configure()
        {
            m_icc.p_timeout_ms = m_behaviour.timeout_ms;
        }
    }
}
