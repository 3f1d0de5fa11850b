// Stands in for UnityEngine.Networking (UnityWebRequest, download/upload handlers): requests really
// run over System.Net.WebRequest (http, https and file URIs) on a worker thread; the operation
// completes in the next frame, which waits for the response.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        public void Dispose() { }
        internal virtual void Complete(UnityWebRequest request) { }
    }
    public sealed partial class DownloadHandlerBuffer : DownloadHandler
    {
    }
    // No audio decoding: the clip carries the file's name only.
    public sealed partial class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string m_Url;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Url = url; }
        public AudioClip audioClip => m_Data == null ? null : AudioClip.Create(Path.GetFileNameWithoutExtension(m_Url), 0, 1, 44100, false);
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public partial class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public sealed partial class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { m_Data = data; } }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET";
        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>();
        Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>();
        Task m_Task;

        public UnityWebRequest() { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => result != Result.InProgress;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public void SetRequestHeader(string name, string value) => m_Headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Task = Task.Run(Run);
            // Frames take no real time here, so the next frame waits for the response (up to the
            // request's timeout, else 100 s) to keep runs deterministic.
            op.m_Ready = () => m_Task.Wait(timeout > 0 ? timeout * 1000 : 100000);
            op.m_OnActivate = () => downloadHandler?.Complete(this);
            Engine.s_Operations.Add(op);
            return op;
        }
        /// <summary>
        /// Only marks the request as failed: the worker's request is not cancelled, whereas Unity's
        /// Abort ends the transfer.
        /// </summary>
        public void Abort() { if (!isDone) { result = Result.ConnectionError; error = "Request aborted"; } }

        void Run()
        {
            try
            {
                var req = WebRequest.Create(url);
                req.Method = method;
                // With timeout 0 the request keeps WebRequest's default of 100 seconds, while in
                // Unity 0 means no timeout.
                if (timeout > 0) req.Timeout = timeout * 1000;
                if (req is HttpWebRequest http)
                    foreach (var h in m_Headers)
                    {
                        if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) http.ContentType = h.Value;
                        else if (string.Equals(h.Key, "Accept", StringComparison.OrdinalIgnoreCase)) http.Accept = h.Value;
                        else if (string.Equals(h.Key, "User-Agent", StringComparison.OrdinalIgnoreCase)) http.UserAgent = h.Value;
                        else http.Headers[h.Key] = h.Value;
                    }
                if (uploadHandler?.data != null && method != kHttpVerbGET)
                {
                    if (req.ContentType == null && uploadHandler.contentType != null) req.ContentType = uploadHandler.contentType;
                    req.ContentLength = uploadHandler.data.Length;
                    using (var s = req.GetRequestStream()) s.Write(uploadHandler.data, 0, uploadHandler.data.Length);
                }
                using (var resp = req.GetResponse())
                {
                    Read(resp);
                    responseCode = resp is HttpWebResponse hr ? (long)hr.StatusCode : 200;
                }
                result = Result.Success;
            }
            catch (WebException e) when (e.Response is HttpWebResponse hr)
            {
                using (hr) { Read(hr); responseCode = (long)hr.StatusCode; error = "HTTP/1.1 " + responseCode + " " + hr.StatusDescription; }
                result = Result.ProtocolError;
            }
            catch (Exception e)
            {
                error = e is WebException we && we.Status == WebExceptionStatus.Timeout ? "Request timeout" : e is FileNotFoundException || e is DirectoryNotFoundException ? "Cannot connect to destination host" : e.Message;
                result = Result.ConnectionError;
            }
        }
        void Read(WebResponse resp)
        {
            var headers = new Dictionary<string, string>();
            foreach (string k in resp.Headers.AllKeys) headers[k] = resp.Headers[k];
            m_ResponseHeaders = headers;
            using (var ms = new MemoryStream())
            {
                resp.GetResponseStream()?.CopyTo(ms);
                if (downloadHandler != null) downloadHandler.m_Data = ms.ToArray();
            }
        }

        /// <summary>
        /// Does nothing: Unity's Dispose releases the native request and by default disposes its
        /// handlers, after which their data cannot be read; here handlers stay readable.
        /// </summary>
        public void Dispose() { }
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
