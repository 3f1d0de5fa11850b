/*
 * Pushes a wrench into the XdeControlEfforts slot chosen by extWrenchId, placing that slot's frame
 * at a local position first if the slot exists. Update does this every frame, but only while the
 * XdeScene simulation is running. On disable, the vertical force is set to zero and the wrench is
 * pushed once more, so the effort stops even though Update no longer runs. The sole sizes map to
 * fixed pairs of dimensions.
 */
using UnityEngine;
using System.Collections.Generic;
using RalmeTor.Core;
using RalmeTor.Control;

namespace RalmeTor.Studio
{
    public class MoticonExternalWrench : MonoBehaviour
    {
        public enum MoticonSoleSize
        {
            SIZE_1 = 0,
            SIZE_2,
            SIZE_3,
            SIZE_4,
            SIZE_5,
            SIZE_6,
            SIZE_7,
            SIZE_8,
            SIZE_9
        };

        /// <summary>
        /// sole dimension
        /// </summary>
        private Dictionary<MoticonSoleSize, System.Tuple<float, float>> soleDimensions = new Dictionary<MoticonSoleSize, System.Tuple<float, float>>()
        {
            { MoticonSoleSize.SIZE_1, new System.Tuple<float, float>(0.2149f, 0.0802f) },
            { MoticonSoleSize.SIZE_2, new System.Tuple<float, float>(0.2256f, 0.0834f) },
            { MoticonSoleSize.SIZE_3, new System.Tuple<float, float>(0.2368f, 0.0867f) },
            { MoticonSoleSize.SIZE_4, new System.Tuple<float, float>(0.2486f, 0.0902f) },
            { MoticonSoleSize.SIZE_5, new System.Tuple<float, float>(0.2611f, 0.0938f) },
            { MoticonSoleSize.SIZE_6, new System.Tuple<float, float>(0.2742f, 0.0975f) },
            { MoticonSoleSize.SIZE_7, new System.Tuple<float, float>(0.288f, 0.1014f) },
            { MoticonSoleSize.SIZE_8, new System.Tuple<float, float>(0.3024f, 0.1055f) },
            {MoticonSoleSize.SIZE_9, new System.Tuple<float, float>(0.3175f, 0.1097f) }
        };

        public MoticonSoleSize soleSize;
        public XdeControlEfforts efforts;
        public int extWrenchId;

        /// <summary>
        /// Every force and torque component starts at zero.
        /// </summary>
        private cysario.unity.math.Wrench wrench = new cysario.unity.math.Wrench(0f, 0f, 0f, 0f, 0f, 0f);
        private Vector3 wrenchLocalPos = Vector3.zero;
        private XdeScene xdeScene;

        private void Awake()
        {
            // Update reads xdeScene without a null check, so the scene must contain an XdeScene.
            xdeScene = FindObjectOfType<XdeScene>();
        }

        private void OnDisable()
        {
            // Update stops running once the component is disabled, so this call is the only way
            // the zeroed force reaches efforts.
            wrench.force.y = 0;
            ApplyWrench();
        }

        private void Update()
        {
            if (xdeScene.SimulationState != SIMULATION_STATE.RUNNING) { return; }

            ApplyWrench();
        }

        private void ApplyWrench()
        {
            // An index past the end of extWrench skips the frame update, but SetWext is still
            // called with that index.
            if (extWrenchId < efforts.extWrench.Count)
            {
                efforts.extWrench[extWrenchId].frame.localPosition = wrenchLocalPos;
            }
            efforts.SetWext(extWrenchId, wrench);
        }
    }
}
