using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using ApiServer;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PriveVex.Models;

namespace PriveVex.Tests;

/// <summary>
/// CONECTAR / DESCONECTAR through a relay on the WireGuard path (the plain seeded user has
/// useWinDivert=false), the subscription gate in front of it, the connection monitor and the
/// reconnection wait, with the stand-in backend, relays and tunnel.
/// </summary>
public class ConnectTests
{
    private const string Player = "jogador@example.test";
    private const string PlayerPassword = "senha-jogador";
    private static readonly string[] RelayIps = { "127.0.0.2", "127.0.0.3", "127.0.0.4" };

    [AvaloniaFact]
    public async Task Unpaid_user_sees_the_subscription_alert_with_CONECTAR_disabled_and_the_recheck_running()
    {
        await using var backend = await TestSetup.FreshBackend();
        var window = await TestSetup.SignIn(Player, PlayerPassword);
        var log = window.FindControl<TextBox>("LogBox")!;

        await TestSetup.WaitUntil(() => window.FindControl<Border>("SubscriptionAlert")!.IsVisible);
        Assert.False(window.FindControl<Button>("ConnectButton")!.IsEnabled);
        await TestSetup.WaitUntil(() => Has(log, "Vou continuar verificando sua assinatura a cada 1 minuto"));
        Assert.Equal("Status: Assinatura necessária", window.FindControl<TextBlock>("StatusLabel")!.Text);

        // ASSINAR AGORA hands the client-area link to the OS; this machine has no browser opener.
        TestSetup.Click(window.FindControl<Button>("SubscribeButton")!);
        await TestSetup.WaitUntil(() => Has(log, "Erro ao abrir navegador") || Has(log, "Abrindo página de assinatura"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task CONECTAR_brings_the_tunnel_up_to_the_chosen_relay_and_DESCONECTAR_takes_it_down()
    {
        await using var backend = await TestSetup.FreshBackend();
        var window = await SignInPaid(backend);
        var connect = window.FindControl<Button>("ConnectButton")!;
        // Recording starts before the click, so every state the button passes through is captured.
        var texts = ButtonTexts(connect);

        TestSetup.Click(connect);
        await TestSetup.WaitUntil(() => connect.Content as string == "DESCONECTAR");
        // The exact sequence is checked, so any skipped or extra button state fails here.
        Assert.Equal(new[] { "ESCOLHENDO MELHOR ROTA...", "CONECTANDO...", "DESCONECTAR" }, texts);

        // The config the program wrote and what the tunnel stand-in made of it.
        var configPath = Field<string>(window, "_activeConfigFile");
        Assert.Matches(@"[/\\]Config[/\\]dornetix-\d+\.conf$", configPath);
        var relayName = Field<Relay>(window, "_selectedRelay").name;
        var relay = backend.Store.Relays.Single(r => r.Name == relayName);
        var user = backend.Store.FindUserByEmail(Player)!;
        // This is the credential the backend issued for this user and relay; the written config
        // must carry its private key and local address.
        var credential = StoreList<CredentialRecord>(backend.Store, "_credentials")
            .Single(c => c.RelayUuid == relay.Uuid && c.UserUuid == user.Seed.Uuid);
        using (var adapter = Tunnel.Service.GetAdapter(configPath)!)
        {
            var peer = Assert.Single(adapter.GetConfiguration().Peers);
            // The endpoint is the relay's public IP on the WireGuard port, and the key is the
            // relay's base64 key decoded to bytes.
            Assert.Equal(new IPEndPoint(IPAddress.Parse(relay.PublicIp), 51820), peer.Endpoint);
            Assert.Equal(Convert.FromBase64String(relay.PublicKey!), peer.PublicKey);
            Assert.Equal(new[] { (IPAddress.Parse("127.0.1.0"), (byte)24) }, peer.AllowedIPs);
        }
        var config = File.ReadAllText(configPath);
        Assert.Contains("PrivateKey = " + credential.PrivateKey, config);
        Assert.Contains("Address = " + credential.UserLocalIp, config);

        // Status card, pings (monitor heartbeat to the relay's private IP, national ping), traffic.
        Assert.Equal(relay.PrivateIp!.Split('/')[0], Field<string>(window, "_relayGateway"));
        await TestSetup.WaitUntil(() => window.FindControl<TextBlock>("ConnectionStatusMessage")!.Text == "Conectado!");
        await TestSetup.WaitUntil(() => IsMs(window, "PingDorneTixLabel") && IsMs(window, "PingOurServerLabel"));
        await TestSetup.WaitUntil(() => window.FindControl<TextBlock>("DownloadLabelUser")!.Text is { Length: > 0 } and not "0 B");
        Assert.StartsWith("Status: Conectado - DorneTix Server", window.FindControl<TextBlock>("StatusLabel")!.Text);

        // The session log is created at once; its heartbeat timer ticks every 15 s.
        var session = Assert.Single(StoreList<SessionLogRecord>(backend.Store, "_sessionLogs"));
        // The 25 s wait covers one 15 s heartbeat tick with margin.
        await TestSetup.WaitUntil(() => session.Heartbeats.Count > 0, 25000);
        var attempt = Assert.Single(StoreList<ConnectionAttemptRecord>(backend.Store, "_attempts"));
        await TestSetup.WaitUntil(() => attempt.Status == "SUCCESS");
        // The attempt is linked to the session log created for it.
        Assert.Equal(session.Uuid, attempt.SessionLogUuid);

        TestSetup.Click(connect);
        await TestSetup.WaitUntil(() => connect.Content as string == "CONECTAR" && connect.IsEnabled);
        await TestSetup.WaitUntil(() => session.Payload.GetProperty("disconnectReason").GetString() == "manual");
        // DESCONECTAR removes both the adapter and the config file.
        Assert.Null(Tunnel.Service.GetAdapter(configPath));
        Assert.False(File.Exists(configPath));
        Assert.Equal(relayName, session.Payload.GetProperty("relayName").GetString());
        Assert.True(session.Payload.GetProperty("rxBytes").GetInt64() > 0);
        Assert.Equal("Status: Pronto para conectar", window.FindControl<TextBlock>("StatusLabel")!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Silent_relays_are_caught_by_the_monitor_which_disconnects_with_the_warning_banner()
    {
        await using var backend = await TestSetup.FreshBackend();
        var window = await SignInPaid(backend);
        var connect = window.FindControl<Button>("ConnectButton")!;
        var log = window.FindControl<TextBox>("LogBox")!;
        TestSetup.Click(connect);
        await TestSetup.WaitUntil(() => connect.Content as string == "DESCONECTAR");

        foreach (var ip in RelayIps)
            backend.Store.SetRelayAnswering(ip, false);
        // Three missed heartbeats, then the ICMP check of the gateway. Every 127.x address answers
        // ICMP on this machine, so the relay's private IP still answers: the code's "false positive".
        await TestSetup.WaitUntil(() => Has(log, "3 heartbeats falharam seguidos"));
        await TestSetup.WaitUntil(() => Has(log, "Falso positivo — gateway OK"));
        Assert.False(window.FindControl<Border>("DisconnectWarningBanner")!.IsVisible);

        // A dead relay's private address answers neither UDP nor ICMP: the gateway moves to an
        // address with no route here, once the multi-carrier manager has marked every relay dead
        // (no swap target), and the probe host (PRIVEVEX_PROBE_HOST) says the user's internet is up.
        var carriers = Field<Services.MultiCarrierManager>(window, "_multiCarrier");
        await TestSetup.WaitUntil(() => carriers.Carriers.All(c => c.Score == double.MaxValue));
        SetField(window, "_relayGateway", "192.0.2.1");
        await TestSetup.WaitUntil(() => window.FindControl<Border>("DisconnectWarningBanner")!.IsVisible);
        Assert.Equal("Todos os servidores DorneTix estão fora. Desconectamos para não afetar seu jogo.",
            window.FindControl<TextBlock>("DisconnectWarningText")!.Text);
        await TestSetup.WaitUntil(() => connect.Content as string == "CONECTAR" && connect.IsEnabled);
        var session = Assert.Single(StoreList<SessionLogRecord>(backend.Store, "_sessionLogs"));
        // The reason recorded here differs from the "manual" one a DESCONECTAR click records.
        await TestSetup.WaitUntil(() => session.Payload.GetProperty("disconnectReason").GetString() == "connection_lost");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Failed_handshake_ends_in_the_reconnection_wait_which_DESCONECTAR_cancels()
    {
        await using var backend = await TestSetup.FreshBackend();
        var window = await SignInPaid(backend);
        var connect = window.FindControl<Button>("ConnectButton")!;
        var log = window.FindControl<TextBox>("LogBox")!;
        // Only the MAO relay answers the relay pings; it goes silent once it is chosen.
        backend.Store.SetRelayAnswering("127.0.0.3", false);
        backend.Store.SetRelayAnswering("127.0.0.4", false);
        connect.PropertyChanged += (_, e) =>
        {
            // Once CONECTANDO shows, the chosen relay goes silent too, so the choice succeeds but
            // the handshake fails.
            if (e.Property == ContentControl.ContentProperty && connect.Content as string == "CONECTANDO...")
                backend.Store.SetRelayAnswering("127.0.0.2", false);
        };

        TestSetup.Click(connect);
        await TestSetup.WaitUntil(() => Has(log, "✗ Todos os 1 servidores falharam"), 45000);
        var attempt = Assert.Single(StoreList<ConnectionAttemptRecord>(backend.Store, "_attempts"));
        await TestSetup.WaitUntil(() => attempt.Status == "FAILED");
        Assert.Equal("AllRelaysFailed", attempt.ErrorCode);

        // The internet probe answers in under 1 ms here, which the code counts as no reply: the
        // reconnection goes to its waiting loop, with DESCONECTAR to leave it.
        await TestSetup.WaitUntil(() => Has(log, "Sem internet detectada - Entrando em modo de espera"));
        // During the wait the button stays DESCONECTAR and enabled, so the wait can be cancelled.
        Assert.Equal("DESCONECTAR", connect.Content);
        Assert.True(connect.IsEnabled);
        await TestSetup.WaitUntil(() => window.FindControl<TextBlock>("StatusLabel")!.Text!.StartsWith("Status: Sem internet - Verificando em"));

        TestSetup.Click(connect);
        await TestSetup.WaitUntil(() => Has(log, "Reconexão cancelada pelo usuário"));
        await TestSetup.WaitUntil(() => connect.Content as string == "CONECTAR" && connect.IsEnabled);
        // A single connection start: the waiting loop started no further attempt before the
        // cancel.
        Assert.Equal(1, Regex.Matches(log.Text!, "Iniciando conexão").Count);
        // The private flag is cleared as well, not just the button text.
        Assert.False((bool)Field<object>(window, "connected"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Kernel_anticheat_favourite_takes_the_WireGuard_path_over_the_WinDivert_setting()
    {
        await using var backend = await TestSetup.FreshBackend();
        var user = backend.Store.FindUserByEmail(Player)!;
        // This setting alone would choose WinDivert, so the kernel anti-cheat favourite has to
        // override it.
        user.Seed.UseWinDivert = true;
        backend.Store.SetActiveGames(user, new[] { "20bc4a42-02a8-4280-bf87-3a33caf7f060" }); // Guarded Strike
        var window = await SignInPaid(backend);
        var connect = window.FindControl<Button>("ConnectButton")!;
        var log = window.FindControl<TextBox>("LogBox")!;

        TestSetup.Click(connect);
        await TestSetup.WaitUntil(() => connect.Content as string == "DESCONECTAR");
        Assert.Contains("[Modo] Guarded Strike bloqueia driver de kernel -- usando WireGuard", log.Text);
        // A WireGuard adapter exists for the config that was written.
        Assert.NotNull(Tunnel.Service.GetAdapter(Field<string>(window, "_activeConfigFile")));

        TestSetup.Click(connect);
        await TestSetup.WaitUntil(() => connect.Content as string == "CONECTAR" && connect.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Session_log_the_backend_could_not_take_is_sent_at_the_next_sign_in()
    {
        // There is no await using here, because this backend is disposed partway through the test.
        var first = await TestSetup.FreshBackend();
        var window = await SignInPaid(first);
        var connect = window.FindControl<Button>("ConnectButton")!;
        TestSetup.Click(connect);
        await TestSetup.WaitUntil(() => connect.Content as string == "DESCONECTAR");

        // With the backend gone before DESCONECTAR, the session log upload fails and the log is
        // kept locally.
        await first.DisposeAsync();
        TestSetup.Click(connect);
        await TestSetup.WaitUntil(() => Has(window.FindControl<TextBox>("LogBox")!, "Envio falhou — log de sessao salvo"));
        await TestSetup.WaitUntil(() => connect.Content as string == "CONECTAR" && connect.IsEnabled);
        window.Close();

        // A new backend on the same URL, so the client reaches it at the next sign-in without
        // other changes.
        await using var second = await Task.Run(() => ApiServerHost.Start(TestSetup.BackendUrl));
        window = await TestSetup.SignIn(Player, PlayerPassword);
        await TestSetup.WaitUntil(() => StoreList<SessionLogRecord>(second.Store, "_sessionLogs").Any(s =>
            s.Submitted && s.Payload.GetProperty("disconnectReason").GetString() == "manual"));
        window.Close();
    }

    private static async Task<MainWindow> SignInPaid(ApiServerHost backend)
    {
        backend.Store.SetSubscriptionActive(Player, true);
        var window = await TestSetup.SignIn(Player, PlayerPassword);
        var log = window.FindControl<TextBox>("LogBox")!;
        // Waiting for the paid status to be confirmed, so the tests click CONECTAR only after the
        // subscription check has passed.
        await TestSetup.WaitUntil(() => Has(log, "Assinatura ativa confirmada"));
        return window;
    }

    private static List<string> ButtonTexts(Button button)
    {
        var texts = new List<string>();
        // The handler stays attached, so the list keeps growing with every later content change.
        button.PropertyChanged += (_, e) =>
        {
            if (e.Property == ContentControl.ContentProperty && button.Content is string text)
                texts.Add(text);
        };
        return texts;
    }

    private static bool Has(TextBox log, string text) => log.Text?.Contains(text) == true;

    /// <summary>
    /// Matches only a whole number followed by " ms", so any placeholder text fails.
    /// </summary>
    private static bool IsMs(Window window, string label) =>
        Regex.IsMatch(window.FindControl<TextBlock>(label)!.Text ?? "", @"^\d+ ms$");

    /// <summary>
    /// A wrong field name throws here through the null-forgiving GetField, so a rename fails the
    /// test at once.
    /// </summary>
    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Finds only instance fields that are not public.
    /// </summary>
    private static void SetField(object owner, string name, object value) =>
        owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(owner, value);

    /// <summary>A snapshot of what the backend stand-in recorded (its private lists and maps).</summary>
    private static List<T> StoreList<T>(ApiStore store, string field)
    {
        var value = typeof(ApiStore).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(store)!;
        // The list is copied under the store's own lock, so it is never read while the backend
        // writes to it. The records are not copied, so later changes to a record, such as its
        // Payload, are still seen.
        lock (typeof(ApiStore).GetField("_gate", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(store)!)
            return value is Dictionary<string, T> map ? map.Values.ToList() : ((List<T>)value).ToList();
    }
}
