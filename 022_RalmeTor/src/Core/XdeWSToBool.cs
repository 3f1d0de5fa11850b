using RalmeTor.Core.Attributes;
using RalmeTor.Core.Component;
using xde.client.core;
using Zenject;
using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWSToBool</c> is used to receive integer to convert to bool by comparing to zero data from a webservice through provided URL. Its content is bound to the "int" subscription.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS To Bool")]
    public class XdeWSToBool : XdeWSComponent {

        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// The unity component of this class.
        /// </summary>
        [Inject]
        private UCWSToBool m_component;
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
        /// The webservice getter.
        /// </summary>
        public XdeWebServiceGet webserviceGetter;

        /// <summary>
        /// The intereger pointer.
        /// </summary>
        public string boolPointer = "";

        /// <summary>
        /// The integer scale.
        /// </summary>
        public double boolScale = 1.0;

        /// <summary>
        /// The integer offset.
        /// </summary>
        public double boolOffset = 0.0;

        /// <summary>
        /// The boolean state.
        /// </summary>
        [ReadOnly]public bool boolState;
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
        /// Internal access to the concrete component for code in the same assembly.
        /// </summary>
        internal UCWSToBool Component
        {
            get { return m_component; }
        }

        /// <summary>
        /// This method returns the client component.
        /// </summary>
        public override WsComponent WsComponent
        {
            // The client component comes from the unity component, so reading this before
            // injection throws on null.
            get { return m_component.ClientComponent; }
        }
        #endregion // PROPERTIES

        #region METHODS
        /// <summary>
        /// This method resets the script to its initial state.
        /// </summary>
        public void Reset()
        {
            // Editor reset picks up a getter on the same game object only, and leaves null if
            // there is none.
            webserviceGetter = this.GetComponent<XdeWebServiceGet>();
        }
        #endregion // METHODS

        #endregion // PUBLIC
    }
}
