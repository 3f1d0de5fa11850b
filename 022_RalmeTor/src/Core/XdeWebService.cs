using System.Collections;
using System.Text;
using UnityEngine.Networking;
using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWebService</c> contains informations about remote webservice instance.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde Web Service")]
    public class XdeWebService : MonoBehaviour {
        #region PUBLIC

        #region MEMBERS
        /// <summary>
        /// The URL of the webservice instance.
        /// </summary>
        public string url;
        #endregion // MEMBERS

        #region METHODS

        /// <summary>
        /// This method sends a HTTP POST request to the webservice instance.
        /// </summary>
        /// <param name="resource">The address of the virtual resource</param>
        /// <param name="body">The data that will be contained in the body of the request</param>
        /// <param name="contentType">The type of data</param>
        public IEnumerator SendPost(string resource, string body, string contentType = "application/json")
        {
            // Prepare request body
            UnityWebRequest       www       = new UnityWebRequest(url+resource, "POST");
            // The body is sent as UTF-8.
            byte[]                bodyRaw   = Encoding.UTF8.GetBytes(body);

            www.uploadHandler               = new UploadHandlerRaw(bodyRaw);
            www.downloadHandler             = new DownloadHandlerBuffer();

            // The content type defaults to JSON but can be set by the caller.
            www.SetRequestHeader("Content-type", contentType);

            // Send request and read response
            yield return www.SendWebRequest();

            // Errors are only logged; execution goes on and yields the body anyway.
            if(www.isNetworkError || www.isHttpError) 
            {
				Debug.LogError(www.error);
            }

            byte[] bytes = www.downloadHandler.data;
            // The response is decoded as ASCII, so non-ASCII bytes turn into '?'.
            string data  = System.Text.Encoding.ASCII.GetString(bytes);

            // The response text is the coroutine's last yielded value; StartCoroutine callers do
            // not receive it.
            yield return data;
        }
        #endregion // METHODS

        #endregion // PUBLIC
    }
}
