using System.Net;

namespace RemoteEnet.Core;

/// <summary>Antwort des ZGW auf die DoIP Vehicle Identification: Absender, VIN (falls lesbar), Rohdaten als Hex.</summary>
public sealed record ZgwInfo(IPAddress Address, string? Vin, string Hex);
