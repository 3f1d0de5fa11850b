using RalmeTor.Core.Attributes;
using RalmeTor.Core.Component;
using xde.client.core;
using Zenject;
using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWebServiceGet</c> is used to get data from a remote webservice.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde Web Service Get")]
    public class XdeWebServiceGet : XdeBehaviour {
        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// The unity component of this class.
        /// </summary>
        [Inject]
        private UCWebServiceGet m_component;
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
        /// The bound '<c>XdeWebService</c> behaviour.
        /// </summary>
        public XdeWebService webservice;

        /// <summary>
        /// The resource identifier (e.g. '/Int') this '<c>XdeWebService</c> serves.
        /// </summary>
        public string resource;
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
        internal UCWebServiceGet Component
        {
            get { return m_component; }
        }
        #endregion // PROPERTIES

        #endregion // PUBLIC
    }
}
