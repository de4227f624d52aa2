// Stand-in for the model hub: `dotnet run --project stubs/ModelServer -- <folder> <port>` serves
// <folder> on http://127.0.0.1:<port>/ until Enter or Ctrl+C. Point the downloads at it with
// HF_ENDPOINT=http://127.0.0.1:<port>.
if (args.Length < 2 || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: ModelServer <folder> <port>");
    return 2;
}

using var server = new ModelServer.FileServer(args[0], port);
server.Start();
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} on http://127.0.0.1:{port}/");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
_ = Task.Run(() => { if (Console.In.ReadLine() is not null) stop.TrySetResult(); });
await stop.Task;
return 0;
