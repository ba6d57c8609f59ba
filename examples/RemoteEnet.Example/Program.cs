// Beispiel: die Client-Seite, wie sie ein PC mit ENET-Kabel am Auto ausführt.
using System.Net;
using RemoteEnet.Core;

var adapter = AdapterDetector.FindLinkLocal(AdapterDetector.GetIPv4Adapters());
if (adapter == null) { Console.WriteLine("Kein Link-Local-Adapter (169.254.x.x) – ENET-Kabel gesteckt?"); return; }

// DoIP Vehicle Identification an den Subnetz-Broadcast des Adapters (Link-Local = /16)
var zgw = await DoIpDiscovery.DiscoverAsync(adapter.Address, IPAddress.Parse("169.254.255.255"), 13400, 3000, default);
if (zgw == null) { Console.WriteLine($"Kein ZGW antwortet an {adapter.Name} ({adapter.Address})"); return; }

using var cts = new CancellationTokenSource();
using var logServer = new LogServer(6901);
logServer.Start(cts.Token);
void Log(string line) { Console.WriteLine(line); logServer.Publish(line); }

var relay = new RelayClient { EnetAddress = adapter.Address, ZgwAddress = zgw.Address };
var vin = zgw.Vin ?? "";
var vehicle = VehicleDecoder.Decode(vin, []);
var announcer = new Announcer { AdapterIp = adapter.Address.ToString() };
announcer.SetVehicle(vin, vehicle.ModelName, vehicle.IStufe, vehicle.IStufeWerk, vehicle.Baudatum, vehicle.Typ);
announcer.Start();

var backhaul = new HttpBackhaul { Log = Log };
backhaul.Start(adapter.Address);
var control = new ControlListener(new DirectLinkClient { Log = Log, Relay = () => relay }, backhaul, Log);
control.Start(IPAddress.Any, announcer.ControlPort);

Log($"Client bereit: ZGW {zgw.Address}, VIN {vin} ({vehicle.ModelCode} {vehicle.ModelName}), Log-Port {logServer.Port}. Enter beendet.");
Console.ReadLine();
control.Stop();
backhaul.Stop();
announcer.Stop();
