// Stand-in services program entry: dotnet run --project stubs/services -- [--data DIR] [--port N]
// (dotnet run starts in stubs/services, so the default data folder is ../data).
using Brararia.Stubs;

var data = Path.Combine("..", "data");
var port = 8443;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--data") data = args[i + 1];
    else if (args[i] == "--port") port = int.Parse(args[i + 1]);
}
await using var standIn = await StandIn.StartAsync(data, port);
Console.WriteLine($"Stand-in services on https://127.0.0.1:{standIn.Port}/ for {string.Join(", ", StandIn.Hosts)}; Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
