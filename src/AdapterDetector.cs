using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RemoteEnet.Core;

public sealed record AdapterInfo(string Name, string Description, IPAddress Address, PhysicalAddress Mac);

public static class AdapterDetector
{
    public static List<AdapterInfo> GetIPv4Adapters()
    {
        var results = new List<AdapterInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var props = nic.GetIPProperties();
            foreach (var address in props.UnicastAddresses)
            {
                if (address.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                results.Add(new AdapterInfo(nic.Name, nic.Description, address.Address, nic.GetPhysicalAddress()));
            }
        }
        return results;
    }

    public static AdapterInfo? FindLinkLocal(IEnumerable<AdapterInfo> adapters) => adapters.FirstOrDefault(a =>
    {
        var bytes = a.Address.GetAddressBytes();
        return bytes is { Length: >= 2 } && bytes[0] == 169 && bytes[1] == 254;
    });

    public static AdapterInfo? FindByFirstOctet(IEnumerable<AdapterInfo> adapters, byte firstOctet)
        => adapters.FirstOrDefault(a => a.Address.GetAddressBytes()[0] == firstOctet);
}
