using RalmeTor.Core.Attributes;
using RalmeTor.Core.Component;
using xde.client.core;
using Zenject;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWSToWeldableJoint</c> is used to weld/unweld to another piece from a webservice.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS To WeldableJoint")]
    public class XdeWSToWeldableJoint : XdeWSComponent {

        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// The unity component of this class.
        /// </summary>
        [Inject]
        private UCWSToWeldableJoint m_component;
        #endregion

        #region METHODS
        /// <summary>
        /// This method is required to register the behaviour.
        /// </summary>
        [Inject]
        void Register()
        {
            // Registered only when enabled in the hierarchy at injection time.
            if (EnabledInHierarchy(this))
            {
                m_component.RegisterBehaviour(this);
            }
        }
        #endregion // METHODS

        #endregion // PRIVATE

        #region PUBLIC

        #region MEMBERS
        /// <summary>
        /// The assembly parts.
        /// </summary>
        public List<XdeRigidBody> assemblyParts = new List<XdeRigidBody>();

        /// <summary>
        /// The tolerance on the welding operation.
        /// </summary>
        public float partTolerance = 0.1f;

        /// <summary>
        /// The webservice getter.
        /// </summary>
        public XdeWebServiceGet webserviceGetter;

        /// <summary>
        /// The part to weld.
        /// </summary>
        public XdeWeldableJoint part;

        /// <summary>
        /// The part pointer.
        /// </summary>
        public string partPointer = "";

        /// <summary>
        /// The part scale.
        /// </summary>
        public double partScale = 1.0;

        /// <summary>
        /// The position offset.
        /// </summary>
        public double partOffset = 0.0;
        #endregion // MEMBERS

        #region PROPERTIES
        /// <summary>
        /// This method returns the unity component.
        /// </summary>
        public override IUnityComponent UnityComponent
        {
            // Null until Zenject has injected the component.
            get { return m_component; }
        }

        /// <summary>
        /// Internal typed access to the concrete component.
        /// </summary>
        internal UCWSToWeldableJoint Component
        {
            get { return m_component; }
        }

        /// <summary>
        /// This method returns the client component.
        /// </summary>
        public override WsComponent WsComponent
        {
            // Reading this before injection throws, because m_component is null.
            get { return m_component.ClientComponent; }
        }
        #endregion // PROPERTIES

        #region METHODS
        /// <summary>
        /// This method resets the script to its initial state.
        /// </summary>
        public void Reset()
        {
            // The getter and the joint to weld are taken from this game object.
            webserviceGetter = this.GetComponent<XdeWebServiceGet>();
            // Null if the object carries no weldable joint.
            part = this.GetComponent<XdeWeldableJoint>();
        }

        /// <summary>
        /// This method welds the object.
        /// </summary>
        public async void Weld()
        {
            // Fire-and-forget; the caller cannot observe failure.
            await WeldAsync();
        }

        /// <summary>
        /// Wait-friendly equivalent of <c>Weld</c> method.
        /// </summary>
        public async Task<bool> WeldAsync()
        {
            // Returns true without welding when the component is not injected.
            return m_component == null || await m_component.Weld();
        }

        /// <summary>
        /// This method unwelds the object.
        /// </summary>
        public async void Unweld()
        {
            // Fire-and-forget wrapper around UnweldAsync.
            await UnweldAsync();
        }

        /// <summary>
        /// Wait-friendly equivalent of <c>Unweld</c> method.
        /// </summary>
        public async Task<bool> UnweldAsync()
        {
            // Returns true without unwelding when the component is not injected.
            return m_component == null || await m_component.Unweld();
        }
        #endregion // METHODS

        #endregion // PUBLIC
    }
}
