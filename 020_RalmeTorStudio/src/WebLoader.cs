/*
 * Turns UnityWebRequest coroutines into awaitable tasks: each async method starts a coroutine and
 * polls a busy flag with Task.Yield until the coroutine clears it. CheckWebRequestAsync downloads
 * raw bytes into WebData. FetchWebFilesAsync downloads the text at webAddress and scans it for
 * names ending in a given extension, storing their full addresses in WebFiles. Both methods report
 * success through the one shared webRequestIsValid flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Threading.Tasks;

namespace RalmeTor.Studio
{
    public class WebLoader : MonoBehaviour
    {
        public string webAddress = "";

        private bool isCheckingWebRequest = false;
        private bool webRequestIsValid = false;
        private bool isFetchingWebFiles = false;

        /// <summary>
        /// Holds the last successful download; a failed request leaves the previous bytes in place.
        /// </summary>
        byte[] webData = new byte[0];
        List<string> webFiles = new List<string>();

        public byte[] WebData
        {
            get { return webData; }
        }

        public List<string> WebFiles
        {
            // Returns a copy, so callers cannot change the stored list.
            get { return new List<string>(webFiles); }
        }

        public async Task<bool> CheckWebRequestAsync(string uri)
        {
            // StartCoroutine runs the coroutine up to its first yield at once, which sets the busy
            // flag before the loop tests it.
            StartCoroutine(CheckWebRequestCoroutine(uri));
            while(isCheckingWebRequest)
            {
                // Task.Yield hands control back so the coroutine can advance between checks.
                await Task.Yield();
            }

            return webRequestIsValid;
        }

        private IEnumerator CheckWebRequestCoroutine(string uri)
        {
            isCheckingWebRequest = true;
            webRequestIsValid = false;
            using (UnityWebRequest webRequest = UnityWebRequest.Get(uri))
            {
                yield return webRequest.SendWebRequest();

                webRequestIsValid = (webRequest.result == UnityWebRequest.Result.Success);
                if (webRequestIsValid)
                {
                    webData = webRequest.downloadHandler.data;
                }
            }
            isCheckingWebRequest = false;
        }

        public async void FechWebFiles(string extension)
        {
            // Awaits the fetch but returns nothing; callers read the results from WebFiles
            // afterwards.
            await FetchWebFilesAsync(extension);
        }

        public async Task<bool> FetchWebFilesAsync(string extension)
        {
            StartCoroutine(FetchWebFilesCoroutine(webAddress, extension));
            while (isFetchingWebFiles)
            {
                await Task.Yield();
            }

            return webRequestIsValid;
        }

        private IEnumerator FetchWebFilesCoroutine(string uri, string extension)
        {
            isFetchingWebFiles = true;
            webRequestIsValid = false;
            webFiles.Clear();

            // A null or empty address ends with no files and with webRequestIsValid left false.
            if (!String.IsNullOrEmpty(uri))
            {
                using (UnityWebRequest webRequest = UnityWebRequest.Get(uri))
                {
                    yield return webRequest.SendWebRequest();

                    webRequestIsValid = (webRequest.result == UnityWebRequest.Result.Success);
                    if (!webRequestIsValid)
                    {
                        Debug.Log("Web request error: " + webRequest.error);
                    }
                    else
                    {
                        Debug.Log("Web request success");
                        string data = webRequest.downloadHandler.text;
                        List<string> files = FetchFiles(data, extension);
                        for (int a = 0; a < files.Count; a++)
                        {
                            // Each name becomes an absolute address by prefixing the listing's
                            // address and a slash.
                            webFiles.Add(uri + "/" + files[a]);
                        }
                    }

                }
            }
            isFetchingWebFiles = false;
        }

        private List<string> FetchFiles(string data, string extension)
        {
            List<string> files = new List<string>();

            // Each match of the extension yields the name that ends there. For the data
            // href="maps/a.png">a.png< and the extension .png, the first match gives a.png (the
            // walk stops at the slash). The second gives a.png again (the walk stops at the
            // closing bracket), and the Contains test drops that duplicate.
            int index = data.IndexOf(extension, 0);
            while (index != -1)
            {
                int firstCharId = GetFirstCharId(data, index);
                string file = data.Substring(firstCharId, index - firstCharId + extension.Length);
                if (!files.Contains(file))
                {
                    files.Add(file);
                }
                // The search resumes after the current match, so the same occurrence is not found
                // again.
                index = data.IndexOf(extension, index + extension.Length);
            }

            return files;
        }

        private int GetFirstCharId(string data, int lastId)
        {
            int index = lastId;

            // Walks back from the extension's first character to the nearest space, quote, angle
            // bracket or slash; if it reaches the start of the string, the name starts at 0.
            while ((index >= 0)
                && (data[index] != ' ') && (data[index] != '"')
                && (data[index] != '<') && (data[index] != '>') && (data[index] != '/') && (data[index] != '\\')) { index--; }

            return (index + 1);
        }
    }
}
