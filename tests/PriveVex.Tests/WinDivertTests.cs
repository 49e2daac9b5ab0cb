using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PriveVex.Services;

namespace PriveVex.Tests;

public class WinDivertTests
{
    private const string Admin = "admin@example.test";
    private const string SleepArenaUuid = "32d6a82b-3ae1-49e3-8a79-250ecdd4abbf";

    [AvaloniaFact]
    public async Task Admin_connects_in_WinDivert_mode_sees_the_relay_pings_and_disconnect_stops_the_reroute()
    {
        await using var backend = await TestSetup.FreshBackend();
        // Turned on before sign-in, so the window opens with an active subscription.
        backend.Store.SetSubscriptionActive(Admin, true);
        var window = await TestSetup.SignIn(Admin, "senha-admin");

        // A lista de relays do scorer vira o painel WinDivert no início: ☠ / 🔒 / ✕ por relay.
        var panel = window.FindControl<WrapPanel>("WinDivertTestButtonsPanel")!;
        // Each relay has three buttons (☠, 🔒, ✕), so 9 children means three relays.
        await TestSetup.WaitUntil(() => panel.Children.Count == 9);
        Assert.Contains(panel.Children, c => c is Button { Content: "☠ wg-mao-1" });

        var connect = window.FindControl<Button>("ConnectButtonAdmin")!;
        await TestSetup.WaitUntil(() => connect.IsEnabled);
        TestSetup.Click(connect);
        await TestSetup.WaitUntil(() => connect.Content as string == "DESCONECTAR");
        var status = window.FindControl<TextBlock>("StatusLabel")!;
        await TestSetup.WaitUntil(() => status.Text == "Status: Conectado");
        var log = window.FindControl<TextBox>("LogBox")!;
        Assert.Contains("[Modo] WinDivert", log.Text);

        // Ping do RelayScorer contra os relays stand-in (UDP 9988) e contadores de tráfego do reroute.
        var ping = window.FindControl<TextBlock>("PingDorneTixLabel")!;
        // Allows up to 15 s for the first probe to answer.
        await TestSetup.WaitUntil(() => ping.Text != "-- ms", 15000);
        Assert.Matches(@"^\d+ ms$", ping.Text);
        var upload = window.FindControl<TextBlock>("UploadLabel")!;
        // Either decimal separator is accepted, since the rate text depends on the culture.
        await TestSetup.WaitUntil(() => upload.Text is "0.00 MB/s" or "0,00 MB/s");

        TestSetup.Click(connect);
        await TestSetup.WaitUntil(() => connect.Content as string == "CONECTAR");
        await TestSetup.WaitUntil(() => log.Text!.Contains("[WinDivert-reroute] Parado."));
        // The stats loop stops: the caption goes back to "Status" and the rate gives way to the zeroed counter.
        var caption = window.FindControl<TextBlock>("UploadCaption")!;
        await TestSetup.WaitUntil(() => caption.Text == "Status" && !upload.Text!.Contains("MB/s"), 5000);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Admin_panel_kills_isolates_removes_and_adds_back_a_relay()
    {
        await using var backend = await TestSetup.FreshBackend();
        var window = await TestSetup.SignIn(Admin, "senha-admin");
        var panel = window.FindControl<WrapPanel>("WinDivertTestButtonsPanel")!;
        var combo = window.FindControl<ComboBox>("WinDivertAddRelayCombo")!;
        var log = window.FindControl<TextBox>("LogBox")!;
        // O reroute inicia no construtor e de novo com os favoritos marcados: espera os dois.
        await TestSetup.WaitUntil(() => Regex.Matches(log.Text ?? "", "catálogo auto-detected|nenhum jogo UDP").Count == 2);
        Assert.Equal(9, panel.Children.Count);
        // With every relay already in the panel, nothing is left to add.
        Assert.Empty((IEnumerable)combo.ItemsSource!);
        Button Find(string content) => panel.Children.OfType<Button>().Single(b => b.Content as string == content);

        TestSetup.Click(Find("☠ wg-mao-1"));
        TestSetup.Click(Find("🔒 wg-mao-1"));
        TestSetup.Click(window.FindControl<Button>("WinDivertClearIsolationButton")!);
        await TestSetup.WaitUntil(() => log.Text!.Contains("isolamento de perna cancelado"));
        Assert.Contains("TESTE: 127.0.0.2 marcado como morto por 4000ms", log.Text);
        Assert.Contains("TESTE: rota forçada SÓ 127.0.0.2 por 30000ms", log.Text);

        TestSetup.Click(panel.Children.OfType<Button>().Single(b => b.Content as string == "✕" && b.Tag as string == "127.0.0.4"));
        Assert.Equal(6, panel.Children.Count);
        Assert.Equal("wg-akm-relay", combo.SelectedItem?.ToString());

        TestSetup.Click(window.FindControl<Button>("WinDivertAddRelayButton")!);
        // Adding it back restores the three buttons and empties the list again.
        Assert.Equal(9, panel.Children.Count);
        Assert.Contains(panel.Children, c => c is Button { Content: "☠ wg-akm-relay" });
        Assert.Empty((IEnumerable)combo.ItemsSource!);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Endpoints_left_pending_by_the_last_run_are_reported_at_start()
    {
        await using var backend = await TestSetup.FreshBackend();
        // The file goes into Config under the test binaries' folder, where the start reads it.
        var pendingFile = Path.Combine(AppContext.BaseDirectory, "Config", "pending_endpoints.json");
        Directory.CreateDirectory(Path.GetDirectoryName(pendingFile)!);
        File.WriteAllText(pendingFile, "[{\"GameUuid\":\"" + SleepArenaUuid + "\",\"GameName\":\"Sleep Arena\"," +
            "\"Endpoints\":[{\"Ip\":\"198.51.100.7\",\"Port\":27015,\"Protocol\":\"UDP\"}]}]");
        try
        {
            var window = await TestSetup.SignIn("jogador@example.test", "senha-jogador");
            // The file is removed once its endpoints have been reported.
            await TestSetup.WaitUntil(() => !File.Exists(pendingFile));
            var game = await new GameService().GetGameByUuidAsync(SleepArenaUuid, true);
            // A single endpoint becomes a /32 route flagged as auto-detected.
            Assert.Contains(game!.GameRoute, r => r.IpCidr == "198.51.100.7/32" && r.AutoDetected);
            window.Close();
        }
        finally
        {
            // The file is also deleted here in case an assertion fails before the app consumes it.
            File.Delete(pendingFile);
        }
    }

    [Fact]
    public void Monitors_keep_watching_a_game_when_one_of_its_two_processes_is_removed()
    {
        // Este processo faz de jogo; o outro processo do mesmo jogo sai da lista.
        var etw = new ProcessNetworkMonitor();
        var divert = new WinDivertProcessMonitor();
        // The running test process plays the game's process, so the PID lookup finds a live
        // process.
        etw.AddProcess(Process.GetCurrentProcess().ProcessName, "Sleep Arena");
        etw.AddProcess("sleeparena-helper", "Sleep Arena");
        // Removing one of a game's two processes must not stop the watch on that game.
        etw.RemoveProcess("sleeparena-helper");
        divert.AddProcess(Process.GetCurrentProcess().ProcessName, "Sleep Arena");
        divert.AddProcess("sleeparena-helper", "Sleep Arena");
        divert.RemoveProcess("sleeparena-helper");

        // Sem ETW nem captura aqui: a leitura dos PIDs e dois eventos, o segundo após 800 ms, vão direto.
        var monitors = new object[] { etw, divert };
        // The private methods are called directly, since no capture runs in this test.
        foreach (var m in monitors) CallMonitor(m, "RefreshPidCache");
        foreach (var m in monitors) CallMonitor(m, "ProcessNetworkEvent", Environment.ProcessId, "198.51.100.7", 27015, "UDP");
        // 900 ms puts the second event past the 800 ms it must come after.
        Thread.Sleep(900);
        foreach (var m in monitors) CallMonitor(m, "ProcessNetworkEvent", Environment.ProcessId, "198.51.100.7", 27015, "UDP");
        // Two sightings of the same endpoint still give a single entry.
        Assert.Equal(("198.51.100.7", 27015, "UDP"), etw.GetDetectedEndpoints("Sleep Arena").Single());
        Assert.Equal(("198.51.100.7", 27015, "UDP"), divert.GetDetectedEndpoints("Sleep Arena").Single());
    }

    [Fact]
    public async Task Scorer_routes_through_the_answering_relay_and_falls_back_to_the_whole_pool_when_none_answers()
    {
        await using var backend = await TestSetup.FreshBackend();
        var relays = new (string, string, string?, int?, int?)[] { ("127.0.0.2", "wg-mao-1", "MAO", 30, 45), ("127.0.0.3", "wg-orcsp1", "SP", null, null) };

        backend.Store.SetRelayAnswering("127.0.0.2", false);
        // Only the relay that answers is kept active.
        Assert.Equal(new[] { "127.0.0.3" }, await ActiveHostsAfterFirstProbe(relays));

        backend.Store.SetRelayAnswering("127.0.0.3", false);
        // With no relay answering, the whole pool is used in the order given.
        Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, await ActiveHostsAfterFirstProbe(relays));
    }

    [Fact]
    public void Reroute_packets_round_trip_through_build_parse_wrap_and_encryption()
    {
        var payload = Encoding.ASCII.GetBytes("estado do jogo");
        uint server = Ipv4("198.51.100.7"), client = Ipv4("192.168.0.10");
        var packet = (byte[])Call("BuildFakeInboundPacket", server, (ushort)27015, client, (ushort)50000, payload)!;

        // Slots 2 to 7 receive the out values, because reflection writes by-ref results back into
        // the argument array.
        var parsed = new object?[] { packet, (uint)packet.Length, null, null, null, null, null, null };
        Assert.True((bool)Call("TryParseIpv4Udp", parsed)!);
        // The payload starts at offset 28: a 20-byte IPv4 header plus an 8-byte UDP header.
        Assert.Equal(new object?[] { server, (ushort)27015, client, (ushort)50000, 28, payload.Length }, parsed[2..]);

        var reroute = new WinDivertGameReroute(_ => { }, _ => { }, new[] { ("127.0.0.2", 51900, "wg-mao-1", "MAO", (int?)null, (int?)null) }, new[] { "sleep" });
        var wrapped = (byte[])Call("WrapForRelay", reroute, server, (ushort)27015, packet, 28, payload.Length)!;
        // The wrapped packet starts with the server's address and port in network order. 27015 is
        // 0x6987, so it is written as 0x69, 0x87.
        Assert.Equal(new byte[] { 198, 51, 100, 7, 0x69, 0x87 }, wrapped[..6]);
        Assert.Equal(payload, wrapped[12..]);

        var sealedBytes = (byte[])Call("EncryptForRelay", wrapped)!;
        Assert.Equal(wrapped, (byte[]?)Call("DecryptFromRelay", sealedBytes, sealedBytes.Length));
        // Flipping one bit of the sealed bytes must make decryption fail.
        sealedBytes[20] ^= 1;
        Assert.Null(Call("DecryptFromRelay", sealedBytes, sealedBytes.Length));
        // A length cut to 27 bytes is refused as well.
        Assert.Null(Call("DecryptFromRelay", sealedBytes, 27));

        packet[9] = 6; // TCP não é reroteado
        // Byte 9 is the IPv4 protocol field, and 6 means TCP. Passed inline, the out values are
        // dropped.
        Assert.False((bool)Call("TryParseIpv4Udp", packet, (uint)packet.Length, null, null, null, null, null, null)!);
    }

    private static async Task<List<string>> ActiveHostsAfterFirstProbe((string, string, string?, int?, int?)[] relays)
    {
        var scorer = new RelayScorer(_ => { }, relays);
        scorer.Start();
        // Waits up to 5 s for the first probe round before the active hosts are read.
        await scorer.WaitForFirstProbeAsync(5000);
        scorer.Stop();
        return scorer.GetActiveRelayHosts();
    }

    private static void CallMonitor(object monitor, string name, params object[] args) =>
        monitor.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(monitor, args);

    /// <summary>
    /// The bytes come in network order and keep that order in the uint's memory, matching how a
    /// packet holds the address.
    /// </summary>
    private static uint Ipv4(string ip) => BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes());

    /// <summary>Membros privados do reroute (sem caminho público: o stand-in do driver não captura pacotes).</summary>
    private static object? Call(string name, params object?[] args)
    {
        var method = typeof(WinDivertGameReroute).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!;
        // Instance methods take their target object as the first argument.
        return method.IsStatic ? method.Invoke(null, args) : method.Invoke(args[0], args[1..]);
    }
}
