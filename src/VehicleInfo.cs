namespace RemoteEnet.Core;

/// <summary>Dekodierte Fahrzeugdaten: Baudatum und I-Stufe Werk aus der ältesten, I-Stufe aus der neuesten I-Stufe.</summary>
public sealed record VehicleInfo(string Vin, string Typ, string ModelCode, string ModelName,
    string Baudatum, string IStufeWerk, string IStufe);
