using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWSDataPoster</c> is the base class of behaviours posting a boolean value as JSON to a webservice.
    /// </summary>
    public abstract class XdeWSDataPoster : MonoBehaviour, IXdePermissionUser
    {
        #region PUBLIC

        #region MEMBERS
        /// <summary>
        /// The '<c>XdeWebServicePost</c>' behaviour used to post data.
        /// </summary>
        public XdeWebServicePost webservicePoster;

        /// <summary>
        /// The name of the topic used as JSON key.
        /// </summary>
        public string topicName = "";

        /// <summary>
        /// True if the JSON content is to be wrapped into { 'data' : '...' }.
        /// </summary>
        public bool wrapInData = true;

        /// <summary>
        /// The client identifier.
        /// </summary>
        [HideInInspector]
        [System.Obsolete]
        public string clientId = "";
        #endregion // MEMBERS

        #region METHODS
        /// <summary>
        /// This method checks whether the permission filter, if any, allows posting.
        /// </summary>
        public bool CheckPermission()
        {
            // With no permission filter on the game object, posting is always allowed.
            bool permission = true;
            if (permissionFilter != null)
            {
                permission = permissionFilter.HasPermission();
            }
            return permission;
        }

        /// <summary>
        /// This method fetches the permission filter of the game object.
        /// </summary>
        public void UpdatePermission()
        {
            // The filter is looked up once here and cached, so a filter added later is ignored
            // until this is called again.
            permissionFilter = this.GetComponent<IXdePermissionFilter>();
        }
        #endregion // METHODS

        #endregion // PUBLIC

        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// The permission filter.
        /// </summary>
        private IXdePermissionFilter permissionFilter;
        #endregion // MEMBERS

        #region METHODS
        /// <summary>
        /// This method initializes the permission filter.
        /// </summary>
        protected virtual void Awake()
        {
            // Subclasses overriding Awake must call the base, or the permission filter is never
            // fetched.
            UpdatePermission();
        }

        /// <summary>
        /// This method builds the JSON content for the given value.
        /// </summary>
        /// <param name="value">The value to post</param>
        protected string JsonContent(bool value)
        {
            // Keys and values are built with escaped quotes so the object can sit inside the
            // string value of the "data" wrapper. Example: topicName "door", value true gives  {
            // \"door\" : true}.
            string content = " { " + ToJson(topicName) + " : " + ToJson(value) + "}";
            if (wrapInData)
            {
                // Wrapped form: { "data" : "  { \"door\" : true}" }, where the inner JSON is a
                // string, not an object.
                return "{ \"data\" : \" " + content + "\" }";
            }
            // Unwrapped, the key uses plain quotes, so the receiver gets a JSON object.
            return " { \"" + topicName + "\" : " + ToJson(value) + "}";
        }

        /// <summary>
        /// This method converts a string to an escaped JSON string.
        /// </summary>
        /// <param name="value">The string</param>
        protected string ToJson(string value)
        {
            // The topic name is inserted as is, so quotes or backslashes in it are not escaped
            // further.
            return "\\\"" + value + "\\\"";
        }

        /// <summary>
        /// This method converts a boolean to JSON.
        /// </summary>
        /// <param name="value">The boolean</param>
        protected string ToJson(bool value)
        {
            return value ? "true" : "false";
        }
        #endregion // METHODS

        #endregion // PRIVATE
    }
}
