// Starts the stand-ins for Seldazo's outside servers (see StubServer.cs) on 127.0.0.1:
//   dotnet run --project stubs/Seldazo.Stubs -- --port 5080
// and prints the address and the settings that point the program at it. Ctrl+C stops it.

using Seldazo.Stubs;

var port = args.Length >= 2 && args[0] == "--port" ? int.Parse(args[1]) : 5080;
using var server = new StubServer();
server.Start(port);
Console.WriteLine($"Seldazo stand-ins listening on {server.Url}");
Console.WriteLine($"  licence, cloud backup, update: SELDAZO_LICENSE_URL={server.Url}/api.php");
Console.WriteLine($"  Egyptian tax authority (e-invoice page): EtaApiUrl={server.Url}  EtaIdUrl={server.Url}");
Console.WriteLine($"  signing office (e-invoice page): OnlineSignUrl={server.Url}  OnlineSignKey={server.SignerKey}");
Console.WriteLine("Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
