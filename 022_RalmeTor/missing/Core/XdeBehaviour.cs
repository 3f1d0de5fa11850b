using UnityEngine;
using RalmeTor.Core.Component;

namespace RalmeTor.Core
{
    /// <summary>
    /// A behaviour simulated by the engine. Zenject injects its unity component, then its
    /// [Inject] Register method hands the behaviour to that component when it is enabled.
    /// </summary>
    public abstract class XdeBehaviour : MonoBehaviour
    {
        public abstract IUnityComponent UnityComponent { get; }

        /// <summary>True when the behaviour exists, is enabled and its GameObject is active in the hierarchy.</summary>
        public static bool EnabledInHierarchy(MonoBehaviour behaviour)
        {
            return behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
        }
    }

    /// <summary>Grants or refuses its GameObject's behaviours the right to drive the simulation (e.g. only the owning client).</summary>
    public interface IXdePermissionFilter
    {
        bool HasPermission();
    }

    /// <summary>A behaviour that asks its GameObject's IXdePermissionFilter before acting.</summary>
    public interface IXdePermissionUser
    {
        bool CheckPermission();
        void UpdatePermission();
    }

    /// <summary>A behaviour whose state can be restored from a recorded state.</summary>
    public interface IXdeStateLoader
    {
        bool ApplyState(object o, bool apply_velocity);
        int ApplySerializedState(byte[] src, int offset, bool apply_velocity);
    }

    /// <summary>Marks a field as shown but not editable in the inspector.</summary>
    public class ReadOnlyAttribute : PropertyAttribute
    {
    }
}
