// Stands in for UnityEngine.Animator and RuntimeAnimatorController, used by the runtime editor's
// library dialog items: the controller asset and the parameters set on it are kept; no animation
// is played.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class RuntimeAnimatorController : Object { }

    public partial class Animator : Behaviour
    {
        private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// <summary>A stable id for a parameter name (the same name always gives the same id).</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name ?? string.Empty)
                    hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public void SetBool(int id, bool value) => m_bools[id] = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool value) && value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
    }
}
