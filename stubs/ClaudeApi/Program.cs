// The stand-in for Claude's API: a small local server on 127.0.0.1, not Claude. It plays the part of the
// Messages API for FensaRia where the real one can't be reached. Start it with the one API key it accepts:
//   dotnet run --project stubs/ClaudeApi -- sk-ant-stub-key [port, 5199 by default]
// and point the program at it with FENSARIA_API_URL=http://127.0.0.1:5199. It stops when its process ends.
using FensaRia.Stubs.ClaudeApi;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: ClaudeApi <api key to accept> [port]");
    return 1;
}

var app = ClaudeApiStub.Create(args[0], args.Length > 1 ? int.Parse(args[1]) : 5199);
await app.StartAsync();
Console.WriteLine("Claude API stand-in listening on " + string.Join(", ", app.Urls));
await app.WaitForShutdownAsync();
return 0;
