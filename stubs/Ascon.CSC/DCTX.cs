// Replaces the maker's CSC library Ascon.CSC.DCTX: only the members FakeAgent calls.
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Ascon.CSC.Common;
using Ascon.CSC.Grpc;
using Google.Protobuf.WellKnownTypes;
using Proto;

namespace Ascon.CSC.DCTX
{
    public class AgentSettings
    {
        public string MonitorHost { get; set; } = string.Empty;
    }

    public static class AgentSettingsService
    {
        public const int MonitorPort = 7180;

        public static AgentSettings AgentSettings { get; } = new();

        // This machine's local address on the route to the monitor; empty when the monitor can't be resolved
        public static string IPAddress
        {
            get
            {
                try
                {
                    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    socket.Connect(AgentSettings.MonitorHost, MonitorPort);
                    return ((System.Net.IPEndPoint)socket.LocalEndPoint!).Address.ToString();
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public static PID MonitorPID(string id) => PID.FromAddress($"{AgentSettings.MonitorHost}:{MonitorPort}", id);
    }

    public static class DCTXCommon
    {
        // Stable 32-bit hash (FNV-1a) of the product list: the same list gives the same hash in any process
        public static int GetHashCodeProducts32(this INSTALLED_PRODUCTS products)
        {
            var hash = 2166136261;
            foreach (var item in products.Items)
            {
                foreach (var b in Encoding.UTF8.GetBytes($"{item.Name}\n{item.Version}\n"))
                    hash = (hash ^ b) * 16777619;
            }
            return unchecked((int)hash);
        }

        public static class Collector
        {
            // Reads this machine's network interfaces; the first up, non-loopback IPv4 address becomes CommonData.IPAddress
            public static NETS_SETTINGS GetNET_SETTINGS()
            {
                var result = new NETS_SETTINGS { HostName = NetworkFunctions.GetHostName() };
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    foreach (var address in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;
                        result.Items.Add(new NET_SETTINGS { Name = nic.Name, Address = address.Address.ToString(), ObtainedAt = Timestamp.FromDateTime(DateTime.UtcNow) });
                    }
                }
                CommonData.IPAddress = result.Items.FirstOrDefault()?.Address ?? CommonData.IPAddress;
                return result;
            }
        }
    }

    // The agent's last task, reported in REGISTER.ShortInfo
    public class LastTaskInfo
    {
        public int LastState { get; set; }
        public string LastTaskId { get; set; } = string.Empty;
        public bool IsBusy { get; set; }
    }

    public class ShortInfoWrapper
    {
        private readonly LastTaskInfo _info = new();

        public void SetPropertyByName(string name, object value)
        {
            lock (_info)
                typeof(LastTaskInfo).GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.SetValue(_info, value);
        }

        public string GetShortInfo()
        {
            lock (_info)
                return JsonSerializer.Serialize(_info);
        }
    }
}

namespace Ascon.CSC.DCTX.Executers
{
    // A command that ended with a warning
    public class WarningException(string message) : Exception(message);
}
