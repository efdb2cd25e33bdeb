// Runs the Firestore stand-in: dotnet run --project stubs/Firestore -- <port> <downloads-folder>
using GSPROController.Stubs;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: Firestore <port> <downloads-folder>");
    return 2;
}

using var server = new FirestoreStandIn(port, Path.GetFullPath(args[1]));
server.Start();
Console.WriteLine($"Firestore stand-in on http://127.0.0.1:{port}, downloads from {Path.GetFullPath(args[1])}");
Console.WriteLine($"Point the app at it with FIRESTORE_EMULATOR_HOST=127.0.0.1:{port}. Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
