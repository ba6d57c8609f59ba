using System.Net;

namespace RemoteEnet.Core;

/// <summary>Gefundener Remote-Client (enet-client)</summary>
public sealed record AnnounceInfo(
    string Id, IPAddress Host, int Port,
    string Vin, string Modell, string Istufe, string IstufeWerk, string Baudatum, string Typ,
    bool Busy, bool Relay, string Zgw, string Km, string Spannung, string Pad, string Akku,
    string Name = "", bool ZgwLive = true, bool RelayBusy = false, bool FlashActive = false,
    int RateKbps = 0, int RatePeak = 0, int FramesFwd = 0, int FramesDel = 0,
    string Enet = "", string Mode = "", string IdentHex = "", string IdentDoip = "",
    long AppBuild = 0, bool AppBeta = false, string AppOs = "");
