/*
 * Sends preformatted JSON strings by HTTP POST to the bound XdeWebService's url followed by
 * resource. Post hands the body to that service's SendPost coroutine. PostHttp builds an
 * HttpWebRequest and waits for the reply on the calling thread, stalling a frame when called from
 * Update. PostHttpAsync does the same with awaited request and response calls. Both HttpWebRequest
 * paths log the reply body, and they log WebException and UriFormatException instead of throwing.
 * Every path reads webservice, so it must be set before a call.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWebServicePost</c> is used to post data to selected webservice instance through preformated JSON string.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde Web Service Post")]
    public class XdeWebServicePost : MonoBehaviour {
        #region PUBLIC

        #region MEMBERS
        /// <summary>
        /// The '<c>XdeWebService</c>' behaviour.
        /// </summary>
        public XdeWebService webservice;

        /// <summary>
        /// The virtual resource identifier (e.g. '/setTags').
        /// </summary>
        public string resource = "/setTags";
        #endregion // MEMBERS

        #region METHODS
        /// <summary>
        /// This method resets the script to an initialized state.
        /// </summary>
        private void Reset()
        {
            // Run by the editor when the component is added or reset, so a poster placed next to
            // its XdeWebService is wired without manual assignment.
            webservice = this.GetComponent<XdeWebService>();
        }

        /// <summary>
        /// This method posts plain http protocol an  JSON data.
        /// </summary>
        /// <param name="json">The JSON data</param>
        public void Post(string json)
        {
            // The coroutine is owned by this behaviour and spreads the request over frames; the
            // response string it yields is not read here.
            StartCoroutine(webservice.SendPost(resource, json));
        }

        /// <summary>
        /// This method posts data using HTTP webrequests.
        /// </summary>
        /// <param name="json">The JSON data.</param>
        public void PostHttp(string json)
        {
            try
            {
                // Plain concatenation: a url without a trailing slash plus the default "/setTags"
                // gives the url followed by "/setTags", and a missing or doubled slash is kept as
                // is.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(webservice.url + resource);

                request.Method = "POST";

                UTF8Encoding encoding = new UTF8Encoding();
                byte[] byteArray = encoding.GetBytes(json);

                // The header must count bytes, not characters: "é" is one character but two UTF-8
                // bytes.
                request.ContentLength = byteArray.Length;
                request.ContentType = "application/json";

                using (Stream dataStream = request.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                }

                long length = 0;
                // GetResponse completes the exchange and blocks until the server answers or the
                // request fails.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    length = response.ContentLength;

                    using (Stream dataStream = response.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(dataStream, Encoding.UTF8);
                        // The reply is prefixed with the local time formatted as
                        // hours_minutes_seconds.
                        Debug.Log(System.DateTime.Now.ToString("HH_mm_ss") + " / " + reader.ReadToEnd());
                    }
                }
            }
            catch (WebException webex)
            {
                // Connection failures and HTTP error statuses arrive here as WebException, so a
                // failed post is only logged.
                Debug.LogError(webex.ToString());
            }
            catch (UriFormatException uriex)
            {
                Debug.LogError(uriex.ToString());
            }
        }

        /// <summary>
        /// Wait-friendly equivalent of <c>PostHttp</c> method.
        /// </summary>
        /// <param name="json">The JSON data.</param>
        public async Task PostHttpAsync(string json)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(webservice.url + resource);

                request.Method = "POST";

                UTF8Encoding encoding = new UTF8Encoding();
                byte[] byteArray = encoding.GetBytes(json);

                request.ContentLength = byteArray.Length;
                request.ContentType = "application/json";

                using (Stream dataStream = await request.GetRequestStreamAsync())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                }

                long length;
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    length = response.ContentLength;

                    using (Stream dataStream = response.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(dataStream, Encoding.UTF8);
                        // Unlike PostHttp, the reply is logged without a time prefix.
                        Debug.Log(reader.ReadToEnd());
                    }
                }
            }
            catch (WebException webex)
            {
                Debug.LogError(webex.ToString());
            }
            catch (UriFormatException uriex)
            {
                Debug.LogError(uriex.ToString());
            }
        }
        #endregion // METHODS

        #endregion // PUBLIC
    }
}
