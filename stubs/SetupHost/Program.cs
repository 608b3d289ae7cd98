// The stand-in host's start: `dotnet run --project stubs/SetupHost [--package DIR] [--cache DIR]`,
// then commands on standard input (a button's number or text, or width N).
using ZenvoVio.StreamDeck.Setup.Host;

var package = Path.Combine(AppContext.BaseDirectory, "package");
var cache = Path.Combine(Path.GetTempPath(), "ZenvoVioSetupHost", "cache");
for (var index = 0; index + 1 < args.Length; index += 2)
{
    if (args[index] == "--package") package = args[index + 1];
    else if (args[index] == "--cache") cache = args[index + 1];
}

var host = new SetupHost(Console.Out, package, cache);
Console.Write(host.Screen());
while (Console.ReadLine() is { } command)
{
    host.Run(command);
    Console.Write(host.Screen());
}
