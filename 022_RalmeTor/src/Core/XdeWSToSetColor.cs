using RalmeTor.Core.Attributes;
using RalmeTor.Core.Component;
using Zenject;
using System.Collections.Generic;
using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWSToSetColor</c> is used to get its color index from a webservice.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS To SetColor")]
    public class XdeWSToSetColor : XdeWSToInt {

        #region PUBLIC

        #region MEMBERS
        /// <summary>
        /// The available colors.
        /// </summary>
        public List<Color> partColors = new List<Color>();

        /// <summary>
        /// The part to change the color on.
        /// </summary>
        public GameObject part;
        #endregion // MEMBERS

        #region METHODS
        /// <summary>
        /// This method resets the script to its initial state.
        /// </summary>
        public void Reset()
        {
            // Hides the base Reset instead of overriding it, so both references are set here.
            webserviceGetter = this.GetComponent<XdeWebServiceGet>();
            // By default the colour applies to this object and its children.
            part = this.gameObject;
        }
        #endregion // METHODS

        #endregion // PUBLIC

        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// The plugin meshes.
        /// </summary>
        private MeshRenderer[] partMeshes = new MeshRenderer[0];
        
        /// <summary>
        /// The plugin meshes base colors.
        /// </summary>
        private List<List<Color>> partMeshesColors = new List<List<Color>>();

        /// <summary>
        /// The <c>XdeScene</c> behaviour
        /// </summary>
        private XdeScene xdeScene;

        /// <summary>
        /// The old setColor value; -1, an index SetColor refuses, while the original colours show.
        /// </summary>
        private int oldIntState = -1;
        #endregion // MEMBERS

        #region EVENTS
        /// <summary>
        /// This method initializes the behaviour.
        /// </summary>
        private void Awake()
        {
            // A private Awake here; this type defines no Awake to hide.
            xdeScene = XdeScene.Instance;
            xdeScene.SimulationStateChangedEvent += SimulationStateChangedEvent;
            // No index received yet, so the first one received is applied, index 0 too.
            intState = oldIntState;

            // Base colours are captured at Awake, before any index arrives, so Clean can restore
            // them.
            Init();
        }

        /// <summary>
        /// This methods cleans up the behaviour
        /// </summary>
        private void OnDestroy()
        {
            // Unsubscribing keeps the scene singleton from calling a destroyed object.
            xdeScene.SimulationStateChangedEvent -= SimulationStateChangedEvent;
        }
        #endregion // EVENTS

        #region METHODS
        /// <summary>
        /// This method initializes the behaviour.
        /// </summary>
        public void Init()
        {
            if (part == null) part = this.gameObject;
            // Clearing keeps partMeshesColors index-aligned with partMeshes when Init is called
            // again.
            partMeshesColors.Clear();
            // Includes inactive-free children only, the default of GetComponentsInChildren.
            partMeshes = part.GetComponentsInChildren<MeshRenderer>();
            for (int i=0; i<partMeshes.Length; i++)
            {
                partMeshesColors.Add(new List<Color>());
                {
                    for (int j=0; j<partMeshes[i].materials.Length; j++)
                    {
                        // Reading materials instantiates per-renderer copies, so the stored
                        // colours are those copies' colours.
                        partMeshesColors[i].Add(partMeshes[i].materials[j].color);
                    }
                }
            }
        }

        /// <summary>
        /// This method changes color on an managed part.
        /// </summary>
        /// <param name="colorId">The color index</param>
        public bool SetColor(int colorId)
        {
            // An out-of-range index, including negative, changes nothing and returns false.
            if (colorId < 0 || colorId >= partColors.Count) return false;

            for (int i = 0; i < partMeshes.Length; i++)
            {
                // Renderers destroyed since Init are skipped.
                if (partMeshes[i] != null)
                {
                    for (int j = 0; j < partMeshes[i].materials.Length; j++)
                    {
                        partMeshes[i].materials[j].color = partColors[colorId];
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// This method cleans up color modifications.
        /// </summary>
        public void Clean()
        {
            for (int i = 0; i < partMeshes.Length; i++)
            {
                if (partMeshes[i] != null)
                {
                    for (int j = 0; j < partMeshes[i].materials.Length; j++)
                    {
                        // Assumes the material count per renderer is unchanged since Init;
                        // otherwise the index goes out of range.
                        partMeshes[i].materials[j].color = partMeshesColors[i][j];
                    }
                }
            }
        }

        /// <summary>
        /// This method is required to react to the simulation event.
        /// </summary>
        /// <param name="state">The simulation state</param>
        private void SimulationStateChangedEvent(SIMULATION_STATE state)
        {
            // Only a stop restores the original colours; pause and start keep the current colour.
            // Forgetting the index makes the next run apply its first index, even the same one.
            if (state == SIMULATION_STATE.STOPPED)
            {
                Clean();
                intState = oldIntState = -1;
            }
        }

        /// <summary>
        /// This method is called at each frame.
        /// </summary>
        private void Update()
        {
            // Applies only on change, so the same index is not reapplied every frame.
            if (intState != oldIntState)
            {
                // An invalid index restores the original colours rather than keeping the last one.
                if (!SetColor(intState)) Clean();
            }
            oldIntState = intState;
        }
        #endregion // METHODS

        #endregion // PRIVATE
    }
}
