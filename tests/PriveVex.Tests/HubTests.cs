using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using ApiServer;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using PriveVex.Services;

namespace PriveVex.Tests;

public class HubTests
{
    [AvaloniaFact]
    public async Task Hub_lists_the_entries_copies_an_address_and_back_returns_to_the_games()
    {
        await using var backend = await TestSetup.FreshBackend();
        // A real start runs under the desktop lifetime, whose main window's clipboard HubCopyAddress_Click takes;
        // the headless test app has no lifetime and its setter refuses one after start-up.
        var lifetimeField = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        using var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // The lifetime is set before sign-in, so the window becomes its MainWindow, as checked
        // below.
        lifetimeField.SetValue(Application.Current, lifetime);
        try
        {
            var window = await OpenHub("jogador@example.test", "senha-jogador");
            Assert.Same(window, lifetime.MainWindow);
            var hub = window.FindControl<StackPanel>("HubGamesContainer")!;
            Assert.False(window.FindControl<Grid>("UserLayout")!.IsVisible);
            Assert.Equal(new[] { "Block Craft — Servidor Local", "Sleep Arena — Arena Pública" }, hub.Children.Select(c => Texts((Border)c)[0]));
            // The private entry hides its address and, while not connected, its live status.
            Assert.Equal(new[] { "Acesso somente via DorneTix", "Conecte pra ver status ao vivo" }, Texts((Border)hub.Children[0])[1..]);
            // The public entry shows its address and has no status line.
            Assert.Equal(new[] { "127.0.3.10:27015" }, Texts((Border)hub.Children[1])[1..]);

            TestSetup.Click(ButtonOf((Border)hub.Children[0], "COPIAR IP"));
            await TestSetup.WaitUntil(() => window.FindControl<TextBox>("LogBox")!.Text!.Contains("copiado"));
            // The copied address is the private entry's hidden one, not anything the card shows.
            Assert.Equal("127.0.0.1:25565", await window.Clipboard!.GetTextAsync());

            TestSetup.Click(window.FindControl<Button>("HubBackButton")!);
            Assert.False(window.FindControl<Grid>("HubLayout")!.IsVisible);
            Assert.True(window.FindControl<Grid>("UserLayout")!.IsVisible);
            window.Close();
        }
        finally
        {
            // Restored in finally, so later tests run without a lifetime, as the headless app
            // does.
            lifetimeField.SetValue(Application.Current, null);
        }
    }

    [AvaloniaFact]
    public async Task Join_without_a_paid_subscription_counts_the_play_and_stops_at_the_gate()
    {
        await using var backend = await TestSetup.FreshBackend();
        var window = await OpenHub("jogador@example.test", "senha-jogador");
        var hub = window.FindControl<StackPanel>("HubGamesContainer")!;
        var log = window.FindControl<TextBox>("LogBox")!;

        // Children[1] is the public entry, Sleep Arena.
        TestSetup.Click(ButtonOf((Border)hub.Children[1], "JOGAR"));
        await TestSetup.WaitUntil(() => log.Text!.Contains("Conexão bloqueada: Assinatura inativa") && log.Text.Contains("Play registrado para 'Sleep Arena'"));
        await TestSetup.WaitUntil(() => window.FindControl<Border>("SubscriptionAlert")!.IsVisible);
        Assert.Equal("Status: Assinatura necessária", window.FindControl<TextBlock>("StatusLabel")!.Text);
        Assert.True(window.FindControl<Grid>("HubLayout")!.IsVisible);
        // The gate stops the join before any connection starts, and the view stays on the hub.
        Assert.DoesNotContain("Iniciando conexão", log.Text);
        // The click was counted: the next play of that user is the second.
        Assert.Equal(2, backend.Store.IncrementPlay(backend.Store.FindUserByEmail("jogador@example.test")!, "Sleep Arena"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Join_with_a_subscription_connects_in_the_required_region_and_shows_the_live_status()
    {
        await using var backend = await TestSetup.FreshBackend();
        backend.Store.SetSubscriptionActive("jogador@example.test", true);
        var window = await OpenHub("jogador@example.test", "senha-jogador");
        var log = window.FindControl<TextBox>("LogBox")!;
        await TestSetup.WaitUntil(() => log.Text!.Contains("Assinatura ativa confirmada"));
        var hub = window.FindControl<StackPanel>("HubGamesContainer")!;

        // Children[0] is the private entry, Block Craft.
        TestSetup.Click(ButtonOf((Border)hub.Children[0], "CONECTAR"));
        await TestSetup.WaitUntil(() => log.Text!.Contains("Conexão estabelecida"), 60000);
        Assert.Contains("Região: MAO", log.Text);
        Assert.True(window.FindControl<Grid>("UserLayout")!.IsVisible);
        // The hub's game (codename "mobalegends" in the stand-in's data) was switched on before connecting.
        Assert.Contains("active", GameListTests.ToggleOf(GameListTests.CardOf(window.FindControl<StackPanel>("GamesContainer")!, "Block Craft")).Classes);

        TestSetup.Click(window.FindControl<Button>("HubButton")!);
        // The status line turns green only after the hub is rebuilt while connected.
        await TestSetup.WaitUntil(() => hub.Children.Count == 2 && Texts((Border)hub.Children[0]).Last().StartsWith("🟢"));
        Assert.Matches(@"^🟢 3/20 jogador\(es\) · \d+ms · 1\.21$", Texts((Border)hub.Children[0]).Last());
        Assert.Equal("CONECTADO", ButtonOf((Border)hub.Children[0], "CONECTADO").Content);

        TestSetup.Click(window.FindControl<Button>("HubBackButton")!);
        TestSetup.Click(window.FindControl<Button>("ConnectButton")!);
        await TestSetup.WaitUntil(() => log.Text!.Contains("Conexão encerrada"), 60000);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Minecraft_status_reads_both_description_forms_and_gives_null_when_refused()
    {
        // The stand-in's seeded server answers with a {"text": ...} description.
        await using var backend = await TestSetup.FreshBackend();
        var status = new MinecraftStatusService();
        var seeded = await status.QueryAsync("127.0.0.1", 25565);
        Assert.NotNull(seeded);
        Assert.Equal((3, 20, "1.21", "Servidor de teste local"), (seeded.PlayersOnline, seeded.PlayersMax, seeded.Version, seeded.Motd));

        // A server whose description is a plain string.
        var port = FreePort();
        using (var plain = new MinecraftStatusListener(new MinecraftSeed
               { Port = port, VersionName = "1.8.9", PlayersOnline = 0, PlayersMax = 5, Description = JsonSerializer.SerializeToElement("Só texto") }))
        {
            plain.Start();
            var answer = await status.QueryAsync("127.0.0.1", port);
            Assert.NotNull(answer);
            Assert.Equal((0, 5, "1.8.9", "Só texto"), (answer.PlayersOnline, answer.PlayersMax, answer.Version, answer.Motd));
        }

        // The listener is disposed and the port refuses connections, and QueryAsync gives null
        // instead of throwing.
        Assert.Null(await status.QueryAsync("127.0.0.1", port));
    }

    private static async Task<MainWindow> OpenHub(string email, string password)
    {
        var window = await TestSetup.SignIn(email, password);
        await TestSetup.WaitUntil(() => window.FindControl<StackPanel>("GamesContainer")!.Children.Count == 3);
        TestSetup.Click(window.FindControl<Button>("HubButton")!);
        var hub = window.FindControl<StackPanel>("HubGamesContainer")!;
        await TestSetup.WaitUntil(() => hub.Children.Count == 2);
        Assert.True(window.FindControl<Grid>("HubLayout")!.IsVisible);
        return window;
    }

    /// <summary>The card's texts: title, subtitle and, for a private entry, its status line.</summary>
    private static string[] Texts(Border card) =>
        ((Grid)card.Child!).Children.OfType<StackPanel>().First().Children.OfType<TextBlock>().Select(t => t.Text!).ToArray();

    /// <summary>
    /// The last StackPanel holds the card's buttons; Single throws if no button, or more than one,
    /// has this text.
    /// </summary>
    private static Button ButtonOf(Border card, string content) =>
        ((Grid)card.Child!).Children.OfType<StackPanel>().Last().Children.OfType<Button>().Single(b => (string)b.Content! == content);

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port. It is released at once so the listener can bind it,
        // though another process could take it in between.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
