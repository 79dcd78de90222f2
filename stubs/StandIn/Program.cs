// Starts the stand-in server by hand, for trying the program against it:
//   dotnet run --project stubs/StandIn -- http://127.0.0.1:5199
using CylaVan.StandIn;

var server = await StandInServer.StartAsync(args.Length > 0 ? args[0] : "http://127.0.0.1:5199");
Console.WriteLine($"Stand-in server on {server.BaseUrl}; Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
