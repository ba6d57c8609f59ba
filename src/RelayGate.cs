using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace RemoteEnet.Core;

/// <summary>Hält die Operator-Verbindungen laufender Direktlinks mit ihrer Absenderadresse.</summary>
public sealed class RelayGate
{
    readonly ConcurrentDictionary<TcpClient, IPAddress> _ops = new();

    public void Register(TcpClient op, IPAddress from) => _ops[op] = from;

    public void Unregister(TcpClient op) => _ops.TryRemove(op, out _);
}
