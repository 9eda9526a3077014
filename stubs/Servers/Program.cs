// Command line of the server stand-ins: dotnet run --project stubs/Servers -- <kind> --port N [options].
using Dallavel.Stubs.Servers;

if (args.Length == 0 || args[0] is "-h" or "--help")
{
    Console.WriteLine("usage: <chat|license|files|aws|dashscope> [--port N] [--root DIR] [--cut-after BYTES] [--model NAME]... [--max-chars N] [--fail-task MESSAGE]");
    return args.Length == 0 ? 2 : 0;
}
int port = 0;
var options = new StubOptions();
var models = new List<string>();
for (var i = 1; i < args.Length; i++)
{
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
    switch (args[i])
    {
        case "--port": port = int.Parse(Next()); break;
        case "--root": options = options with { Root = Path.GetFullPath(Next()) }; break;
        case "--cut-after": options = options with { CutAfter = long.Parse(Next()) }; break;
        case "--model": models.Add(Next()); break;
        case "--max-chars": options = options with { MaxChars = int.Parse(Next()) }; break;
        case "--fail-task": options = options with { FailTask = Next() }; break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}
if (models.Count > 0) options = options with { Models = models };
using var server = StubServer.Start(args[0], port, options);
Console.WriteLine($"{args[0]} stand-in listening on {server.BaseUrl}");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
await done.Task;
return 0;
