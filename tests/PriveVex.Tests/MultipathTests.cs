using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PriveVex.Models;
using PriveVex.Services;

namespace PriveVex.Tests;

/// <summary>Multipath router, multi-carrier manager (routes, swaps) and the admin test tools.</summary>
public class MultipathTests
{
    // Os dois SP relays do seed: nome, IP, chave pública e a porta do MAO (wg-mao-1) pareada com ele.
    private static readonly (string Name, string Ip, string Key, string MaoRoute)[] SpRelays =
    {
        ("wg-orcsp1", "127.0.0.3", "2JQVgficjEc9Q+O7ezhS1bsXI5Bl9OHtCa9MgYEnWtc=", "127.0.0.2:51822"),
        ("wg-akm-relay", "127.0.0.4", "wwO8PTIu9mM16a8OOMKA3jXrSvWXGo2zPE6CqroITfs=", "127.0.0.2:51821"),
    };

    [AvaloniaFact]
    public async Task Multipath_user_connects_through_the_router_and_the_peer_follows_the_live_sp_relay()
    {
        await using var backend = await TestSetup.FreshBackend();
        backend.Store.SetSubscriptionActive("multipath@example.test", true);
        var user = backend.Store.FindUserByEmail("multipath@example.test")!;
        var window = await TestSetup.SignIn("multipath@example.test", "senha-multipath");
        var log = window.FindControl<TextBox>("LogBox")!;
        await TestSetup.WaitUntil(() => window.FindControl<Grid>("AdminLayout")!.IsVisible && (log.Text ?? "").Contains("Você já pode conectar"));
        TestSetup.Click(window.FindControl<Button>("ConnectButtonAdmin")!);

        // O gerenciador carrega os três relays: cada um ganha um → e um ☠ no painel de teste.
        var panel = window.FindControl<WrapPanel>("TestSwitchButtonsPanel")!;
        await TestSetup.WaitUntil(() => panel.Children.Count == 6, 60000);
        var buttons = panel.Children.OfType<Button>().ToList();
        Assert.Equal(new[] { "→ Loopback MAO", "☠ Loopback MAO", "→ Loopback SP (cloud)", "☠ Loopback SP (cloud)", "→ Loopback SP 2 (cloud)", "☠ Loopback SP 2 (cloud)" },
            buttons.Select(b => (string)b.Content!));
        Assert.False(window.FindControl<TextBlock>("TestSwitchEmptyHint")!.IsVisible);

        // O túnel fala com o roteador local; o roteador manda pelo MAO pareado com o SP e pelo SP direto.
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, MultipathRouterService.LISTEN_PORT), Peer(window).Endpoint);
        var x = SpRelays.Single(s => s.Key == PeerKey(window));
        var y = SpRelays.Single(s => s != x);
        await TestSetup.WaitUntil(() => Routes(window).SequenceEqual(new[] { x.MaoRoute, x.Ip + ":51830" }));
        await TestSetup.WaitUntil(() => user.LastMultiCarrierHeartbeat is { SpRelay: var sp, MaoCarrier: "wg-mao-1" } && sp == x.Name);

        // "Degradar rota" simula perda na última rota do roteador.
        var degraded = Field<MultipathRouterService>(window, "_multipathRouter").CurrentRoutes[^1];
        TestSetup.Click(window.FindControl<Button>("TestDegradeRouteButton")!);
        await TestSetup.WaitUntil(() => log.Text!.Contains("[TestDegrade] degradando " + degraded));

        // O relay MAO para de responder: o heartbeat por rota marca a rota dele morta e o cálculo
        // de rotas a trata como travada.
        backend.Store.SetRelayAnswering("127.0.0.2", false);
        await TestSetup.WaitUntil(() => QuietLog(window).Any(l => l.Contains("[RouteHeartbeat] " + x.MaoRoute + " morta")), 15000);
        await TestSetup.WaitUntil(() => QuietLog(window).Any(l => l.Contains("[Multipath] MAO stall real: wg-mao-1")), 10000);
        backend.Store.SetRelayAnswering("127.0.0.2", true);
        await TestSetup.WaitUntil(() => QuietLog(window).Any(l => l.Contains("[RouteHeartbeat] " + x.MaoRoute + " voltou a responder")), 10000);

        // O SP relay para de responder: o SP morre no gerenciador e o peer do túnel passa para a
        // chave do outro SP, que o roteador alcança pelo MAO.
        backend.Store.SetRelayAnswering(x.Ip, false);
        await TestSetup.WaitUntil(() => PeerKey(window) == y.Key, 30000);
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, MultipathRouterService.LISTEN_PORT), Peer(window).Endpoint);
        await TestSetup.WaitUntil(() => Routes(window).SequenceEqual(new[] { y.MaoRoute }));
        await TestSetup.WaitUntil(() => user.LastMultiCarrierHeartbeat is { SpRelay: var sp, MaoCarrier: "wg-mao-1" } && sp == y.Name);

        // Volta o SP; ☠ no SP atual faz o failover de volta; → num SP troca para esse SP e o
        // informa ao servidor.
        backend.Store.SetRelayAnswering(x.Ip, true);
        await TestSetup.WaitUntil(() => Carrier(window, x.Name).Score < double.MaxValue);
        TestSetup.Click(buttons.Single(b => (string)b.Tag! == y.Name && ((string)b.Content!).StartsWith("☠")));
        await TestSetup.WaitUntil(() => PeerKey(window) == x.Key, 15000);
        TestSetup.Click(buttons.Single(b => (string)b.Tag! == x.Name && ((string)b.Content!).StartsWith("→")));
        await TestSetup.WaitUntil(() => user.SpRelay != null);
        Assert.Equal(SpRelays.Single(s => s.Key == PeerKey(window)).Name, user.SpRelay);

        TestSetup.Click(window.FindControl<Button>("ConnectButtonAdmin")!);
        await TestSetup.WaitUntil(() => (string?)window.FindControl<Button>("ConnectButtonAdmin")!.Content == "CONECTAR");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Direct_tunnel_swaps_its_peer_to_a_live_relay_when_the_connected_relay_stops_answering()
    {
        await using var backend = await TestSetup.FreshBackend();
        backend.Store.SetSubscriptionActive("admin@example.test", true);
        var user = backend.Store.FindUserByEmail("admin@example.test")!;
        user.Seed.UseWinDivert = false; // the tunnel path
        var window = await TestSetup.SignIn("admin@example.test", "senha-admin");
        var log = window.FindControl<TextBox>("LogBox")!;
        await TestSetup.WaitUntil(() => (log.Text ?? "").Contains("Você já pode conectar"));
        TestSetup.Click(window.FindControl<Button>("ConnectButtonAdmin")!);
        await TestSetup.WaitUntil(() => window.FindControl<WrapPanel>("TestSwitchButtonsPanel")!.Children.Count == 6, 60000);

        // Sem multipath o peer é o próprio relay; calado, ele perde cada tick do gerenciador e,
        // com a janela cheia, o swap proativo (TryAutoSwap) leva o peer a outro relay vivo.
        var first = Peer(window).Endpoint!;
        backend.Store.SetRelayAnswering(first.Address.ToString(), false);
        await TestSetup.WaitUntil(() => !Peer(window).Endpoint!.Equals(first), 150000);
        var now = Peer(window);
        var relay = backend.Store.Relays.Single(r => r.PublicIp == now.Endpoint!.Address.ToString());
        Assert.Equal(51820, now.Endpoint!.Port);
        Assert.Equal(relay.PublicKey, Convert.ToBase64String(now.PublicKey));
        await TestSetup.WaitUntil(() => log.Text!.Contains("[AutoSwap] ✓ swap pra " + relay.Name));
        await TestSetup.WaitUntil(() => user.LastMultiCarrierHeartbeat?.SpRelay == relay.Name);

        TestSetup.Click(window.FindControl<Button>("ConnectButtonAdmin")!);
        await TestSetup.WaitUntil(() => (string?)window.FindControl<Button>("ConnectButtonAdmin")!.Content == "CONECTAR");
        window.Close();
    }

    [Fact]
    public async Task Router_frames_each_datagram_to_every_route_strips_replies_and_drops_repeated_handshakes()
    {
        var lines = new ConcurrentQueue<string>();
        var router = new MultipathRouterService(lines.Enqueue);
        using var routeV4 = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var routeV6 = new UdpClient(new IPEndPoint(IPAddress.IPv6Loopback, 0));
        using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var v4 = "127.0.0.1:" + ((IPEndPoint)routeV4.Client.LocalEndPoint!).Port;
        var v6 = "[::1]:" + ((IPEndPoint)routeV6.Client.LocalEndPoint!).Port;
        Assert.True(await router.StartAsync(new List<string> { v4, v6 }));
        try
        {
            Assert.Equal(new[] { v4, v6 }, router.CurrentRoutes);

            // Subida: 0xAA, sequência de 4 bytes big-endian (1ª = 1), 0x55 e o datagrama do jogo.
            await game.SendAsync(new byte[] { 4, 9, 9 }, 3, new IPEndPoint(IPAddress.Loopback, MultipathRouterService.LISTEN_PORT));
            var up4 = await Receive(routeV4);
            var up6 = await Receive(routeV6);
            Assert.Equal(new byte[] { 0xAA, 0, 0, 0, 1, 0x55, 4, 9, 9 }, up4.Buffer);
            Assert.Equal(up4.Buffer, up6.Buffer);

            // Descida: o cabeçalho sai antes de chegar ao jogo; o mesmo handshake pelas duas rotas chega uma vez.
            var handshake = new byte[] { 0xAA, 0, 0, 0, 7, 0x55, 2, 5, 5 };
            await routeV4.SendAsync(handshake, handshake.Length, up4.RemoteEndPoint);
            Assert.Equal(new byte[] { 2, 5, 5 }, (await Receive(game)).Buffer);
            await routeV6.SendAsync(handshake, handshake.Length, up6.RemoteEndPoint);
            var data = new byte[] { 0xAA, 0, 0, 0, 8, 0x55, 4, 6 };
            await routeV6.SendAsync(data, data.Length, up6.RemoteEndPoint);
            Assert.Equal(new byte[] { 4, 6 }, (await Receive(game)).Buffer);
            // A mesma seq pela outra rota é cópia: só a seguinte chega ao jogo.
            await routeV4.SendAsync(data, data.Length, up4.RemoteEndPoint);
            var next = new byte[] { 0xAA, 0, 0, 0, 9, 0x55, 4, 7 };
            await routeV4.SendAsync(next, next.Length, up4.RemoteEndPoint);
            Assert.Equal(new byte[] { 4, 7 }, (await Receive(game)).Buffer);

            // Consultas pela rota IPv6 escrita como o resto do programa escreve ("[ip]:porta").
            Assert.Equal(2, router.GetRecentArrivals(v6));
            Assert.True(router.SimulateRouteLoss(v6, 1, 1000, 100));
        }
        finally
        {
            router.Stop();
        }
        Assert.Contains(lines, l => l.StartsWith("[Multipath] stats sessao: enviados=1"));
        Assert.Contains(lines, l => l == $"[Multipath]   {v4}: recv=2 dup=1");
        Assert.Contains(lines, l => l == $"[Multipath]   {v6}: recv=1 dup=1");
    }

    [Fact]
    public void Routes_pair_the_best_mao_with_the_sp_and_move_only_after_a_full_window_or_a_death()
    {
        var manager = Manager(("mao-a", "10.0.0.1", 30), ("mao-b", "10.0.0.2", 45), ("wg-orcsp1", "10.0.0.3", 12), ("wg-akm-relay", "10.0.0.4", 14));
        manager.SetMultipathSp("wg-orcsp1");
        List<string> Tick() => manager.ComputeMultipathRoutes(manager.Carriers[2]);

        // Rota 1 = melhor MAO pela porta orcsp; rota 2 = SP direto (porta proxy).
        Assert.Equal(new[] { "10.0.0.1:7002", "10.0.0.3:7100" }, Tick());

        // Um MAO 15 pontos melhor só assume depois de vencer 12 de 15 ticks (a janela cheia).
        manager.Carriers[1].Score = 15;
        for (int i = 1; i < 15; i++) Assert.Equal("10.0.0.1:7002", Tick()[0]);
        Assert.Equal(new[] { "10.0.0.2:7002", "10.0.0.3:7100" }, Tick());

        // MAO morto: troca na hora e fica só com uma rota durante o resfriamento.
        manager.Carriers[1].Score = double.MaxValue;
        Assert.Equal(new[] { "10.0.0.1:7002" }, Tick());

        // SP morto: o outro SP assume e a rota do MAO passa para a porta akm.
        manager.Carriers[2].Score = double.MaxValue;
        Assert.Equal(new[] { "10.0.0.1:7001" }, Tick());
        Assert.Equal("wg-akm-relay", manager.CurrentMultipathSpName);

        manager.Carriers[3].Score = double.MaxValue;
        Assert.Empty(Tick());
    }

    [Fact]
    public async Task Proactive_swap_needs_a_15ms_lead_in_12_of_15_heartbeat_ticks()
    {
        // Sem IP os carriers não são sondados: o score sai só do RTT/perda dados aqui, a cada tick.
        var clear = Manager(("mao-a", "10.0.0.1", 0), ("mao-b", "10.0.0.2", 0));
        var close = Manager(("mao-a", "10.0.0.1", 0), ("mao-b", "10.0.0.2", 0));
        var results = new List<(int Ticks, string From, string To)>[2];
        int k = 0;
        foreach (var (manager, challengerRtt) in new[] { (clear, 20.0), (close, 50.0) })
        {
            var switches = results[k++] = new List<(int, string, string)>();
            int ticks = 0;
            manager.OnScoresUpdated += _ => ticks++;
            manager.OnSwitchRequested += (from, to) => switches.Add((ticks, from.Name, to.Name));
            manager.DirectMode = true;
            foreach (var c in manager.Carriers)
            {
                c.PublicIpv4 = "";
                c.LossPct = 0;
                c.LastSeenUtc = DateTime.UtcNow.AddHours(1);
                c.AvgRttMs = c.Name == "mao-b" ? challengerRtt : 60;
            }
            manager.SetActive(manager.Carriers[0]);
            manager.Start();
        }
        try
        {
            await TestSetup.WaitUntil(() => results[0].Count > 0, 45000);
            Assert.Equal((15, "mao-a", "mao-b"), results[0].Single());
            Assert.Empty(results[1]);
        }
        finally
        {
            clear.Stop();
            close.Stop();
        }
    }

    private static MultiCarrierManager Manager(params (string Name, string Ip, double Score)[] carriers)
    {
        var manager = new MultiCarrierManager(_ => { });
        manager.LoadFromRelays(carriers.Select(c => (new Relay
        {
            name = c.Name, publicIp = c.Ip, port = 51820, region = c.Name.StartsWith("mao") ? "MAO" : "SP",
            portAkm = 7001, portOrcsp = 7002, portProxy = c.Name.StartsWith("mao") ? null : 7100, server = c.Name,
        }, new UserCredential { privateKey = "" })));
        foreach (var (c, set) in manager.Carriers.Zip(carriers)) c.Score = set.Score;
        return manager;
    }

    private static async Task<UdpReceiveResult> Receive(UdpClient socket)
    {
        using var timeout = new CancellationTokenSource(5000);
        return await socket.ReceiveAsync(timeout.Token);
    }

    private static T Field<T>(MainWindow window, string name) =>
        (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;

    private static Tunnel.Driver.Adapter.Peer Peer(MainWindow window)
    {
        var configFile = (string)typeof(MainWindow).GetProperty("configFile", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        using var adapter = Tunnel.Service.GetAdapter(configFile)!;
        return adapter.GetConfiguration().Peers[0];
    }

    private static string PeerKey(MainWindow window) => Convert.ToBase64String(Peer(window).PublicKey);

    /// <summary>As rotas do roteador, em ordem (ele as guarda na ordem em que entraram).</summary>
    private static IEnumerable<string> Routes(MainWindow window) => Field<MultipathRouterService>(window, "_multipathRouter").CurrentRoutes.Order();

    private static CarrierEndpoint Carrier(MainWindow window, string name) =>
        Field<MultiCarrierManager>(window, "_multiCarrier").Carriers.Single(c => c.Name == name);

    /// <summary>Linhas do log da sessão, inclusive as que não aparecem no LogBox.</summary>
    private static List<string> QuietLog(MainWindow window) => Field<SessionCollector>(window, "_sessionCollector").BuildPayload("test").Logs;
}
