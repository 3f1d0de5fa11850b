// Stands in for XDE networking's proxy description (network.ProxyData), its connection settings
// asset (ConnectionSettings) and the client's QUIT request to the engine server.
using System.Threading.Tasks;
using UnityEngine;

namespace XdeNetwork
{
    public static class network
    {
        public class ProxyData
        {
            public string address = "";
            public int port;
            public string user = "";
            public string password = "";

            /// <summary>The proxy's URL, with the user and password when a user is set.</summary>
            public string AuthenticatedUrl =>
                "http://" + (string.IsNullOrEmpty(user) ? "" : System.Uri.EscapeDataString(user) + ":" + System.Uri.EscapeDataString(password ?? "") + "@") + address + ":" + port;
        }
    }

    /// <summary>Where and how a client reaches the engine server (router or LAN server, proxy, TLS).</summary>
    public class ConnectionSettings : ScriptableObject
    {
        public string serverAddress;
        public int serverPort;
        public string serverRealm;
        public string location;
        public string proxyAddress;
        public string proxyPassword;
        public int proxyPort;
        public string proxyUser;
        public bool useWss;
        public bool trustAllCertificates;

        /// <summary>The client description's connection holds these settings.</summary>
        public static implicit operator ConnectionDescription(ConnectionSettings s) => s == null ? null : new ConnectionDescription
        {
            serverAddress = s.serverAddress, serverPort = s.serverPort, serverRealm = s.serverRealm,
            location = s.location, useWss = s.useWss, trustAllCertificates = s.trustAllCertificates,
        };
    }

    public static class XsmClientQuit
    {
        /// <summary>Asks the engine server to quit; the stand-in has no server, so nothing is sent.</summary>
        public static Task QUITAsync(this XsmClient client) => Task.CompletedTask;
    }
}
