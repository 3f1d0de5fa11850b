// Stands in for the XDE engine's client components (xde.client.*): proxies of engine-side
// objects. Plain stand-in: properties and written values are kept in memory, reads return the
// last written state, and every engine call completes at once.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using xde_types;

namespace xde.client
{
    /// <summary>The client's plugin registry; plugins named here are loaded by the engine process.</summary>
    public static class XdeClient
    {
        public static readonly List<string> BasePlugins = new List<string>();

        public static void AddBasePlugin(string name)
        {
            if (!BasePlugins.Contains(name)) BasePlugins.Add(name);
        }
    }
}

namespace xde.client.core
{
    /// <summary>Base of every client component: the engine-side object's id.</summary>
    public abstract class ClientComponent
    {
        static int s_nextId;
        readonly int m_id = Interlocked.Increment(ref s_nextId);

        public int getId() => m_id;
    }

    /// <summary>Base of the web-service client components.</summary>
    public abstract class WsComponent : ClientComponent { }
}

namespace xde.client.robots
{
    using xde.client.core;

    public static class PluginFactory
    {
        public const string pluginName = "xde_robots";
    }

    /// <summary>A robot: the joints of its degrees of freedom, in order.</summary>
    public class Robot : ClientComponent
    {
        public List<Joint> p_joints = new List<Joint>();
    }

    public class RobotMove : ClientComponent
    {
        public List<Robot> robots = new List<Robot>();
        bool m_moving;

        public void read_moving(ref bool moving) => moving = m_moving;

        /// <summary>Starts a joint move; returns 0 (accepted). The stand-in engine does not move.</summary>
        public Task<int> call_moveJ_durationAsync(vector_double q, double duration) => Task.FromResult(0);
        public Task<int> call_moveJ_velocityAsync(vector_double q, double acceleration, double velocity) => Task.FromResult(0);
        public Task call_abort_motionAsync() { m_moving = false; return Task.CompletedTask; }
    }

    public class RobotPDController : ClientComponent
    {
        public Robot robot;
        public vector_double p_proportional_gain = new vector_double();
        public vector_double p_derived_gain = new vector_double();
        public vector_bool p_enable_at_start = new vector_bool();
        public vector_double desired_state = new vector_double();
        public vector_double desired_velocity = new vector_double();
        public vector_bool enabled = new vector_bool();

        public Task call_set_gainsAsync(vector_double proportional, vector_double derived)
        {
            p_proportional_gain = proportional;
            p_derived_gain = derived;
            return Task.CompletedTask;
        }

        public void write_desired_state(vector_double v, bool immediate) => desired_state = v;
        public void write_desired_velocity(vector_double v, bool immediate) => desired_velocity = v;
        public Task call_enableAsync(vector_bool v) { enabled = v; return Task.CompletedTask; }
    }

    public class RobotPositionMonitor : ClientComponent
    {
        public Robot robot;
        public vector_double position = new vector_double();

        /// <summary>The robot's joint values (engine units), in dof order; position, once written, stands for them.</summary>
        public void read_position(ref vector_double v)
        {
            if (position.data.Count > 0 || robot == null)
            {
                v = position;
                return;
            }
            v = new vector_double();
            foreach (var j in robot.p_joints)
                v.data.Add(j.position);
        }
    }

    public class RobotVelocityMonitor : ClientComponent
    {
        public Robot robot;
        public vector_double velocity = new vector_double();
        public void read_velocity(ref vector_double v) => v = velocity;
    }

    public class RobotSimpleController : ClientComponent
    {
        public Robot core;
        public Robot gripper;
        public ClientComponent gripper_controller;
        public bool p_connect_at_startup;
        public int gripperId = -1, gripperControllerId = -1;
        public bool gripperLocked, started;

        public Task<bool> call_set_gripperAsync(int id) { gripperId = id; return Task.FromResult(true); }
        public Task<bool> call_set_gripper_controllerAsync(int id) { gripperControllerId = id; return Task.FromResult(true); }
        public Task<bool> call_lock_gripperAsync() { gripperLocked = true; return Task.FromResult(true); }
        public Task<bool> call_unlock_gripperAsync() { gripperLocked = false; return Task.FromResult(true); }
        public Task<bool> call_startAsync() { started = true; return Task.FromResult(true); }
        public Task<bool> call_stopAsync() { started = false; return Task.FromResult(true); }
    }

    public class CortexBridge : ClientComponent
    {
        public int p_timeout_ms;
    }

    public class ManualGripperController : ClientComponent
    {
        public double p_open_value;
        public double p_closed_value;
        public double position;
        public void write_position(double v, bool immediate) => position = v;
    }
}

namespace xde.client.eflexible
{
    using xde.client.core;

    public partial class WireInteraction : ClientComponent
    {
        public bool enabled = true;
        public double restLength, minimumBreakingForce;

        public Task call_initSlackVariableAsync() => Task.CompletedTask;
        public Task call_setEnabledAsync(bool v) { enabled = v; return Task.CompletedTask; }
        public Task call_setRestLengthAsync(double v) { restLength = v; return Task.CompletedTask; }
        public Task call_setMinimumBreakingForceAsync(double v) { minimumBreakingForce = v; return Task.CompletedTask; }
    }

    public partial class WireInteractionStretcher : WireInteraction { }
}
