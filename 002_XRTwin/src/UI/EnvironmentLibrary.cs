using System;
using System.Collections.Generic;
using System.Linq;
using Interact;
using LS.Utility.Data;
using LS.XRSuite.UI;
using UnityEngine;

namespace XRTwin.UI
{
    /// <inheritdoc />
    /// <remarks>
    /// Addable to the runtime editor's object catalog (RuntimeEditor -> Resources -> resources -> ObjectCatalog).
    /// </remarks>
    [CreateAssetMenu(fileName = "EnvironmentLibrary", menuName = "XRTwin/Library/Environments", order = 1)]
    public class EnvironmentLibrary : Library
    {
        /// <summary>
        /// A single selectable environment; the identifier is what dialogs and items pass around.
        /// </summary>
        [Serializable]
        public class Environment
        {
            /// <summary>
            /// Unique identifier of this Environment.
            /// </summary>
            public ushort identifier;

            /// <summary>
            /// Scene to load to replace the current scene.
            /// </summary>
            [Scene]
            public string Scene;

            /// <summary>
            /// Center of the scene; used for calibration.
            /// </summary>
            public Vector3 Center;

            /// <summary>
            /// Scene size; used for calibration.
            /// </summary>
            public Vector3 Size;
        }

        /// <summary>
        /// Parameters for each available Environment.
        /// </summary>
        [SerializeField]
        List<Environment> m_environments;

        /// <summary>
        /// Name of a tag used for marking objects as always selectable.
        /// </summary>
        [SerializeField]
        string m_selectionFilterTag;

        /// <summary>
        /// Parameters for each available Environment.
        /// </summary>
        public IEnumerable<Environment> Environments
        {
            get { return m_environments;  }
        }
        /// <summary>
        /// Name of a tag used for marking objects as always selectable.
        /// </summary>
        public string SelectionFilterTag
        {
            get { return m_selectionFilterTag; }
        }

        /// <summary>
        /// Register a new available Environment.
        /// </summary>
        /// <returns>The newly created Environment.</returns>
        public Environment CreateEnvironment()
        {
            var l_env = new Environment() { identifier = GenerateIdentifier() };
            m_environments.Add(l_env);
            return l_env;
        }

        /// <summary>
        /// Remove all Environment not loaded from asset.
        /// </summary>
        public void CleanEnvironment()
        {
            // Items beyond the asset's LibraryItem count are treated as added at runtime and
            // removed. This throws if there are fewer environments than items.
            var l_countBase = LibraryItem.Count();
            var l_envToDelete = m_environments.Count() - l_countBase;
            m_environments.RemoveRange(l_countBase, l_envToDelete);
        }


        /// <summary>
        /// Find an Environment by its identifier.
        /// </summary>
        /// <param name="p_identifier">Unique identifier of the requested <see cref="Environment"/></param>
        /// <returns>Parameters for that Environment.</returns>
        public Environment GetEnvironment(ushort p_identifier)
        {
            // Returns null when no environment has this identifier.
            return m_environments.Find((p_element) => p_element.identifier.Equals(p_identifier));
        }

        /// <summary>
        /// Generate a unique identifier for a new Environment.
        /// </summary>
        private ushort GenerateIdentifier()
        {
            var l_random = new System.Random();
            // Identifiers fall in 1 to 64999, so 0 is never generated; the loop retries until it
            // finds an identifier no existing environment uses.
            var l_id = (ushort)l_random.Next(1, 65000);
            while (m_environments.Any((p_env) => p_env.identifier == l_id))
            {
                l_id = (ushort)l_random.Next(1,65000);
            }
            return l_id;
        }
    }
}
