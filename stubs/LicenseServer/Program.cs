// Stand-in for the PrilaRel licence server: it always refuses.
// Usage: dotnet run --project stubs/LicenseServer -- <port>
using LicenseServer;

if (args.Length != 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Использование: LicenseServer <порт>");
    return 2;
}
using var server = new RefusingServer(port);
Console.WriteLine($"Заглушка сервера лицензий (всегда отказывает): http://127.0.0.1:{port}/ — Ctrl+C для остановки.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
