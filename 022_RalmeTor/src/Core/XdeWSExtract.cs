using RalmeTor.Core.Attributes;
using RalmeTor.Core.Component;
using Zenject;
using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWSExtract</c> is used to extract json sub-data as string.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS Extract")]
    public class XdeWSExtract : XdeBehaviour {

        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// The unity component of this class.
        /// </summary>
        [Inject]
        private UCWSExtract m_component;
        #endregion // MEMBERS

        #region METHODS
        /// <summary>
        /// This method is required to register the behaviour.
        /// </summary>
        [Inject]
        void Register()
        {
            // Registration happens only when the object is active and enabled in the hierarchy, so
            // a disabled extractor is never handed to its unity component.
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
        /// List of pointers for JSON to string conversion.
        /// </summary>
        public System.Collections.Generic.List<string> pointers;

        /// <summary>
        /// List of extracted data.
        /// </summary>
        [ReadOnly]public System.Collections.Generic.List<string> extractedData;
        #endregion // MEMBERS

        #region METHODS
        /// <summary>
        /// This method returns the unity component.
        /// </summary>
        public override IUnityComponent UnityComponent
        {
            // Exposes the injected component through the common interface; it is null until
            // injection has run.
            get { return m_component; }
        }

        internal UCWSExtract Component
        {
            get { return m_component; }
        }

        /// <summary>
        /// This method resets the script to its initial state.
        /// </summary>
        public void Reset()
        {
            // Called by the editor on reset; picks up a getter only if one sits on the same game
            // object, otherwise leaves null.
            webserviceGetter = this.GetComponent<XdeWebServiceGet>();
        }
        #endregion // METHODS

        #endregion // PUBLIC
    }
}
