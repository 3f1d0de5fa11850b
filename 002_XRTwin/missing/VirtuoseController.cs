// XRTwin's own device code, missing from the first commit: the configuration of a Haption
// Virtuose arm (VirtuoseConfig), read from and written to the XML files the device inspector
// loads and saves, and the test whether an arm answers at an address ("ip" or "ip#port").
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Xml.Serialization;
using UnityEngine;

namespace XRTwin
{
    public class VirtuoseController
    {
        /// <summary>Port tried when the address names none.</summary>
        public const int DEFAULT_PORT = 5000;
        private const int CONNECTION_TIMEOUT_MS = 2000;

        /// <summary>The settings of one arm (a value: copied by =, compared field by field); -1 leaves a button unmapped.</summary>
        [Serializable]
        public struct VirtuoseConfig
        {
            public VirtuoseConfig() { }
            public string address = "";
            public Vector3 baseFrame = Vector3.zero;
            public double translationFactor = 1;
            public float clawMin;
            public float clawMax;
            public int clawPlusButton = -1;
            public int clawMinusButton = -1;
            public int triggerSource;
            public int triggerIndex;
            public double virtuoseForceFactor = 1;
            public double controlFactor = 1;
            public bool controlTranslationActive;
            public double controlRadius = 0.1;
            public bool controlRotationActive;
            public double controlAngle = 30;
            public double kt, bt, kr, br;
            public int attachButton = -1;
            public int detachButton = -1;
            public int lockButton = -1;
        }

        private static readonly XmlSerializer s_serializer = new XmlSerializer(typeof(VirtuoseConfig));

        /// <summary>The file each device's configuration was last loaded from or saved to.</summary>
        private readonly Dictionary<int, string> m_files = new Dictionary<int, string>();
        private string m_lastLoadedFile;

        /// <summary>False (and an empty config) when the file is missing or not a configuration.</summary>
        public bool LoadVirtuoseConfigurationFile(string p_path, out VirtuoseConfig p_virtuoseConfig)
        {
            p_virtuoseConfig = default;
            if (string.IsNullOrEmpty(p_path) || !File.Exists(p_path))
                return false;
            try
            {
                using (var l_stream = File.OpenRead(p_path))
                    p_virtuoseConfig = (VirtuoseConfig)s_serializer.Deserialize(l_stream);
            }
            catch (InvalidOperationException l_exception)
            {
                Debug.LogWarning($"[VirtuoseController] {p_path} is not a Virtuose configuration: {l_exception.Message}");
                return false;
            }
            m_lastLoadedFile = p_path;
            return true;
        }

        /// <summary>Writes the configuration; without a path, over the file this device's configuration came from.</summary>
        public void SaveVirtuoseConfigurationFile(int p_index, VirtuoseConfig p_virtuoseConfig, string p_path = null)
        {
            if (p_path == null && !m_files.TryGetValue(p_index, out p_path))
                p_path = m_lastLoadedFile;
            if (string.IsNullOrEmpty(p_path))
                return;
            using (var l_stream = File.Create(p_path))
                s_serializer.Serialize(l_stream, p_virtuoseConfig);
            m_files[p_index] = p_path;
        }

        /// <summary>True when something accepts a connection at the address within two seconds.</summary>
        public bool TestVirtuoseConnection(string p_address)
        {
            if (string.IsNullOrWhiteSpace(p_address))
                return false;
            string[] l_parts = p_address.Split('#');
            int l_port = DEFAULT_PORT;
            if (l_parts.Length > 1 && !int.TryParse(l_parts[1], out l_port))
                return false;
            try
            {
                using (var l_client = new TcpClient())
                {
                    var l_connect = l_client.ConnectAsync(l_parts[0], l_port);
                    return l_connect.Wait(CONNECTION_TIMEOUT_MS) && l_client.Connected;
                }
            }
            catch (Exception l_exception) when (l_exception is SocketException || l_exception is AggregateException || l_exception is ArgumentException)
            {
                return false;
            }
        }
    }
}
