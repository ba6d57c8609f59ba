using System.Net;

namespace RemoteEnet.Core;

/// <summary>Relay-Zustand des Clients, den der Direktlink liest.</summary>
public sealed class RelayClient
{
    public IPAddress? EnetAddress { get; set; }
    public IPAddress? ZgwAddress { get; set; }
    public bool IcomMode { get; set; }
}
