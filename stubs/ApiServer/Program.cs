// STAND-IN: stubs/ApiServer is a stand-in of the program's backend (API under /api/v1, update feed,
// game logos, relays' UDP heartbeat, a Minecraft status server for the hub, and Google's sign-in
// endpoints under /google), answering from an in-memory store seeded by seed.json.
// Run: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
using ApiServer;

var url = "http://127.0.0.1:5080";
for (int i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--urls")
        url = args[i + 1];
}

await using var host = ApiServerHost.Start(url);
Console.WriteLine($"[ApiServer] stand-in do backend em {host.Url}");
Console.WriteLine($"[ApiServer]   PRIVEVEX_API_URL={host.Url}/api/v1");
Console.WriteLine($"[ApiServer]   PRIVEVEX_UPDATE_URL={host.Url}");
Console.WriteLine($"[ApiServer]   PRIVEVEX_GOOGLE_OAUTH_URL={host.Url}/google");
Console.WriteLine("[ApiServer] Ctrl+C para parar.");
await host.WaitForShutdownAsync();
