// Stands in for Unity Relay (Unity.Services.Relay, RelayService.Instance), the online service through
// which a host's session is joined by a join code instead of an address. No service here: a host's
// allocation is a free port on loopback (its session listens there), its join code six random
// capitals or digits written as an entry in a registry folder shared by the processes of this
// machine (<temp>/xrtwin-relay/<code>, holding the port); a joiner gets the host's endpoint for the
// code, or a RelayServiceException if no session has it. The entry goes away once the host's
// session that started after it stops (the scene's NetworkManager no longer listening), or failed to start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Netcode;

namespace Unity.Services.Relay
{
    public class RelayServer
    {
        public string IpV4;
        public int Port;
    }

    public class Allocation
    {
        public Guid AllocationId;
        public RelayServer RelayServer;
    }

    public class JoinAllocation
    {
        public RelayServer RelayServer;
    }

    public class RelayServiceException : Exception
    {
        public RelayServiceException(string p_message) : base(p_message) { }
    }

    public class RelayService
    {
        private static readonly string s_registry = Path.Combine(Path.GetTempPath(), "xrtwin-relay");
        private static readonly Random s_random = new Random();
        private readonly Dictionary<Guid, int> m_ports = new Dictionary<Guid, int>();

        public static RelayService Instance { get; } = new RelayService();

        /// <summary>A free port on loopback for the host's session.</summary>
        public Task<Allocation> CreateAllocationAsync()
        {
            var l_listener = new TcpListener(IPAddress.Loopback, 0);
            l_listener.Start();
            int l_port = ((IPEndPoint)l_listener.LocalEndpoint).Port;
            l_listener.Stop();
            var l_allocation = new Allocation { AllocationId = Guid.NewGuid(), RelayServer = new RelayServer { IpV4 = IPAddress.Loopback.ToString(), Port = l_port } };
            m_ports[l_allocation.AllocationId] = l_port;
            return Task.FromResult(l_allocation);
        }

        /// <summary>The allocation's code, entered in the registry until the host's session stops.</summary>
        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            string l_code = new string(Enumerable.Range(0, 6).Select(p_index => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[s_random.Next(32)]).ToArray());
            string l_entry = Path.Combine(s_registry, l_code);
            Directory.CreateDirectory(s_registry);
            File.WriteAllText(l_entry, m_ports[allocationId].ToString());
            NetworkManager l_manager = NetworkManager.Singleton;
            int l_hosts = l_manager.HostsStarted;
            Task.Run(async () =>
            {
                while (l_manager.HostsStarted == l_hosts) await Task.Delay(100);
                while (l_manager.IsListening && l_manager.HostsStarted == l_hosts + 1) await Task.Delay(100);
                File.Delete(l_entry);
            });
            return Task.FromResult(l_code);
        }

        /// <summary>The endpoint of the host's session that has joinCode.</summary>
        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            string l_entry = Path.Combine(s_registry, joinCode);
            if (!File.Exists(l_entry))
                throw new RelayServiceException($"No allocation has the join code {joinCode}.");
            return Task.FromResult(new JoinAllocation { RelayServer = new RelayServer { IpV4 = IPAddress.Loopback.ToString(), Port = int.Parse(File.ReadAllText(l_entry)) } });
        }
    }
}
