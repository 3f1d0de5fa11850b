using RalmeTor.Core.Attributes;
using RalmeTor.Core.Component;
using xde.client.core;
using Zenject;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace RalmeTor.Core {

    /// <summary>
    /// Class <c>XdeWSToSetPosition</c> is used to set the position from a webservice.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS To SetPosition")]
    public class XdeWSToSetPosition : XdeWSComponent {

        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// The unity component of this class.
        /// </summary>
        [Inject]
        private UCWSToSetPosition m_component;
        #endregion // MEMBERS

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
        /// The available positions.
        /// </summary>
        public List<Transform> partPositions = new List<Transform>();

        /// <summary>
        /// The webservice getter.
        /// </summary>
        public XdeWebServiceGet webserviceGetter;

        /// <summary>
        /// The part to move.
        /// </summary>
        public XdeWeldableJoint part;

        /// <summary>
        /// The position pointer.
        /// </summary>
        public string posPointer = "";

        /// <summary>
        /// The position scale.
        /// </summary>
        public double posScale = 1.0;

        /// <summary>
        /// The position offset.
        /// </summary>
        public double posOffset = 0.0;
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
        internal UCWSToSetPosition Component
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
            // Both references come from the same game object; a missing component leaves the field
            // null.
            webserviceGetter = this.GetComponent<XdeWebServiceGet>();
            part = this.GetComponent<XdeWeldableJoint>();
        }

        /// <summary>
        /// This method sets the position.
        /// </summary>
        /// <param name="posId">The position index.</param>
        public async void SetPosition(int posId)
        {
            // Fire-and-forget; the result and any exception are not seen by the caller.
            await SetPositionAsync(posId);
        }

        /// <summary>
        /// Wait-friendly equivalent of <c>SetPosition</c> method.
        /// </summary>
        /// <param name="posId">The position index.</param>
        public async Task<bool> SetPositionAsync(int posId)
        {
            // Returns true without moving anything when the component is not injected; the index
            // range is checked there, not here.
            return m_component == null || await m_component.SetPosition(posId);
        }
        #endregion // METHODS

        #endregion // PUBLIC
    }
}
