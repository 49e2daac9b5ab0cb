/*
 * Runs one connection attempt from the button press to a connected or reset UI, and reports its
 * start and outcome to the API service under an attempt UUID. If this is not a hub connection and
 * the general WinDivert mode applies, it starts the WinDivert rerouter without any tunnel and
 * returns early. Otherwise it fetches the relays, picks the best responsive one (or the best one
 * in a hub's required region), adds up to two backups, and tries each in turn. Each try loads the
 * full relay, gets credentials, writes a tunnel config, installs the tunnel service and waits for
 * a handshake; on a route conflict or timeout it tears the tunnel down and moves to the next
 * relay. Fields such as _selectedRelay, _relayGateway, _multipathRouter and _currentAttemptUuid
 * carry state between these steps and the rest of the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using PriveVex.Models;
using PriveVex.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Timers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using Velopack;

namespace PriveVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Inicia a conexão: modo WinDivert geral ou túnel ao melhor relay (direto ou multipath),
        /// tentando os servidores de backup quando um falha.
        /// </summary>
        private async Task Connect()
        {
            // Marks the attempt as in progress. The tunnel path clears this flag in its finally
            // block, while the WinDivert path clears it itself, both on success and on a failed
            // start.
            this._isConnecting = true;
            this.AddLog("Iniciando conexão...");
            this.UpdateStatus("Preparando conexão...");
            // Start time for the durationMs sent with every FinishConnectionAttemptAsync call
            // below, whether the result is success, failure or early exit.
            this._attemptStartedAt = DateTime.UtcNow;

            try
            {
                var version = typeof(MainWindow).Assembly.GetName().Version;
                var appVersion = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "unknown";
                // Registering the attempt is best-effort. If the call throws, no assignment
                // happens and the connection goes ahead without a new attempt UUID. _selectedRelay
                // may still be null here, in which case a null name is sent.
                this._currentAttemptUuid = await this._apiService.StartConnectionAttemptAsync(this._selectedRelay?.name, appVersion);
            }
            catch
            {
            }

            // Because of short-circuit evaluation, hub connections always take the tunnel path,
            // and ShouldUseWinDivertGeneralAsync is awaited only when _isHubConnection is false.
            if (!this._isHubConnection && await this.ShouldUseWinDivertGeneralAsync())
            {
                // The session collector is labelled "WinDivert" with a null gateway, since this
                // mode has no relay tunnel whose gateway it could use.
                this._sessionCollector.Start("WinDivert", null);
                this.AddLog("[WinDivert] Conexão geral — sem túnel WireGuard, tráfego do jogo vai pelo WinDivert.");

                // A pending WinDivert initialisation task is awaited so that StartAsync below runs
                // after it. Any failure of that task is swallowed, and the start is still
                // attempted.
                if (this._winDivertInitTask != null)
                {
                    try
                    {
                        await this._winDivertInitTask;
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // Takes the lowest exitPingMs among the relays that report one. For exit pings
                    // 38, null and 25 the result is 25. DefaultIfEmpty(-1) keeps Min from throwing
                    // on an empty sequence, and the check below then skips the call. If fetching
                    // the relays fails, the backhaul ping is left unset and the connection still
                    // continues.
                    var pingRelays = await this._apiService.GetRelaysAsync();
                    var bestExitPing = pingRelays
                        .Where(r => r.exitPingMs.HasValue)
                        .Select(r => r.exitPingMs.Value)
                        .DefaultIfEmpty(-1)
                        .Min();
                    if (bestExitPing > 0)
                        this._winDivertReroute?.SetSpBackhaulPingMs(bestExitPing);
                }
                catch
                {
                }

                try
                {
                    if (this._winDivertReroute != null)
                        await this._winDivertReroute.StartAsync();
                }
                catch (Exception ex)
                {
                    // This path has no finally of its own: a failed start must end the attempt here.
                    this._isConnecting = false;
                    this.AddLog("✗ Erro na conexão: " + ex.Message);
                    return;
                }

                // The process monitor and the auto-mode traffic watchdog start only after the
                // rerouter's StartAsync has returned without throwing.
                this._winDivertProcessMonitor?.Start(2000);
                this.StartAutoModeTrafficWatchdog();

                // Converts the rerouter's (name, IPv4) tuples into CarrierEndpoint items, using an
                // empty list when the rerouter is null. Carrier detection by hops runs
                // fire-and-forget on the thread pool, so Connect does not wait for it and does not
                // observe its exceptions.
                var maoCandidatesForHopDetect = (this._winDivertReroute?.GetMaoCandidateHosts() ?? new List<(string, string)>())
                    .Select(c => new CarrierEndpoint { Name = c.Item1, PublicIpv4 = c.Item2 }).ToList();
                _ = Task.Run(() => this.DetectUserCarrierByHopsAsync(maoCandidatesForHopDetect));

                // The connected flag is set before _isConnecting is cleared and auto mode is told
                // the new state. The tray reads the state after these assignments.
                this.connected = true;
                this._isConnecting = false;
                this._autoMode.SetConnectionState(true);
                this.UpdateTrayStatus();

                // The regular and admin connect buttons are updated identically throughout. Each
                // is null-checked because either control may be absent from the loaded layout.
                if (this.ConnectButton != null)
                {
                    this.ConnectButton.Content = "DESCONECTAR";
                    this.ConnectButton.Classes.Add("connected");
                    this.ConnectButton.IsEnabled = true;
                }

                if (this.ConnectButtonAdmin != null)
                {
                    this.ConnectButtonAdmin.Content = "DESCONECTAR";
                    this.ConnectButtonAdmin.Classes.Add("connected");
                    this.ConnectButtonAdmin.IsEnabled = true;
                }

                // In this mode the route-update buttons stay enabled while connected. The tunnel
                // path further down disables them on success.
                if (this.UpdateRoutesButton != null)
                    this.UpdateRoutesButton.IsEnabled = true;
                if (this.UpdateRoutesButtonAdmin != null)
                    this.UpdateRoutesButtonAdmin.IsEnabled = true;

                this.EnableGameOptimizationButtons(true);
                this.UpdateStatus("Conectado");
                this.UpdateConnectionStatus("Conectado!", "✓", true, 0, 0);

                // Both handlers post their label updates through the UI dispatcher instead of
                // touching the controls from the thread that raised the event. The estimated ping
                // goes to PingOurServerLabel, the same label that the tunnel path feeds from the
                // session collector's national ping.
                if (_winDivertReroute != null)
                {
                    _winDivertReroute.OnRelayPingUpdated += ms => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (PingDorneTixLabel != null) PingDorneTixLabel.Text = $"{ms} ms";
                    });
                    _winDivertReroute.OnEstimatedPingUpdated += ms => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (PingOurServerLabel != null) PingOurServerLabel.Text = $"{ms} ms";
                    });
                }

                // The persist and heartbeat timers start in both modes, but the WinDivert stats
                // loop starts only here.
                this.StartSessionPersistTimer();
                this.StartHeartbeatTimer();
                this.StartWinDivertStatsLoop();

                await SyncUserActiveGamesAsync();
                return;
            }

            // An existing tunnel is removed before a new one is built. The 2-second pause runs
            // between that removal and the reconfiguration below. A failed removal only logs a
            // warning, and the connection goes on.
            if (this.CheckExistingTunnel())
            {
                this.AddLog("Tentando sincronizar com túnel existente...");
                try
                {
                    this.AddLog("Limpando túnel anterior...");
                    Tunnel.Service.Remove(this.configFile, false);
                    await Task.Delay(2000);
                    this.AddLog("✓ Túnel anterior removido");
                }
                catch (Exception ex)
                {
                    this.AddLog("⚠ Aviso ao limpar túnel: " + ex.Message);
                }
            }

            // The connect and route buttons are disabled while a route is chosen. They are enabled
            // again by ResetConnectButtonsAfterFailure, by the catch block or by the finally
            // block.
            if (this.DisconnectWarningBanner != null)
                this.DisconnectWarningBanner.IsVisible = false;

            if (this.ConnectButton != null)
            {
                this.ConnectButton.IsEnabled = false;
                this.ConnectButton.Content = "ESCOLHENDO MELHOR ROTA...";
            }

            if (this.ConnectButtonAdmin != null)
            {
                this.ConnectButtonAdmin.IsEnabled = false;
                this.ConnectButtonAdmin.Content = "ESCOLHENDO MELHOR ROTA...";
            }

            if (this.UpdateRoutesButton != null)
                this.UpdateRoutesButton.IsEnabled = false;
            if (this.UpdateRoutesButtonAdmin != null)
                this.UpdateRoutesButtonAdmin.IsEnabled = false;

            this.EnableGameOptimizationButtons(false);

            // Everything from here on runs inside try/catch/finally. Early returns still pass
            // through finally, which re-enables the connect buttons and reports any attempt that
            // no other path has finished as EARLY_EXIT.
            try
            {
                this.AddLog("Buscando servidores disponíveis...");
                var relays = await this._apiService.GetRelaysAsync();

                // A null or empty relay list ends the attempt before any ping is measured.
                if (relays == null || relays.Count == 0)
                {
                    this.AddLog("✗ Nenhum servidor disponível");
                    this.UpdateStatus("Erro: Sem servidores");
                    this.ResetConnectButtonsAfterFailure();
                    return;
                }

                this.AddLog($"Encontrados {relays.Count} servidor(es) disponível(is)");

                // The multipath preference comes from user data and defaults to direct mode when
                // _userData is null. A hub's required region can switch it off below, for this
                // connection only.
                bool useMultipath = this._userData?.UseMultipath ?? false;
                this._useMultipathMode = useMultipath;
                this.AddLog(useMultipath ? "[Modo] Multipath (proxy MAO+SP)" : "[Modo] Direto (WG ao relay)");

                this.UpdateStatus("Escolhendo melhor rota...");
                var bestResumedRelay = await this._relayPingService.FindBestRelayAsync(relays, this._apiService, this.AddLog, false);

                // A null result ends the whole attempt, so no backup relay is tried in this case.
                if (bestResumedRelay == null)
                {
                    this.AddLog("✗ Não foi possível encontrar um servidor responsivo");
                    this.UpdateStatus("Erro: Servidores não respondem");
                    this.ResetConnectButtonsAfterFailure();
                    return;
                }

                // The required region is the first non-empty RequiredRegion among the active hub
                // entries. With no active entries, or none that set a region, it stays null and
                // the region override below is skipped.
                var requiredRegion = this._gameHubEntries
                    .Where(h => this._activeHubEntryIds.Contains(h.Id))
                    .Select(h => h.RequiredRegion)
                    .FirstOrDefault(r => !string.IsNullOrEmpty(r));

                if (!string.IsNullOrEmpty(requiredRegion))
                {
                    // Keeps only reachable relays in the required region, cheapest first. Example:
                    // the generic best is relay A in "rj" at 12 ms, and relays B at 30 ms and C at
                    // 45 ms are in region "SP" with "sp" required. Then B replaces A even though A
                    // has a lower ping.
                    var regionRelays = relays
                        .Where(r => this.IsRelayInRequiredRegion(r, requiredRegion))
                        .OrderBy(r => r.PingMs)
                        .ToList();

                    if (regionRelays.Count > 0)
                    {
                        var regionBest = regionRelays[0];
                        // This is a reference comparison. The override is logged only when it
                        // actually changes the chosen relay, but the assignment below runs either
                        // way.
                        if (regionBest != bestResumedRelay)
                        {
                            this.AddLog($"Hub: servidor exige região '{requiredRegion}' — ignorando escolha por menor ping genérico ({bestResumedRelay.name}: {bestResumedRelay.PingMs}ms), forçando {regionBest.name} ({regionBest.PingMs}ms)");
                        }
                        bestResumedRelay = regionBest;
                    }
                    else
                    {
                        this.AddLog($"⚠ Hub: nenhum relay da região '{requiredRegion}' respondeu ao ping — seguindo com {bestResumedRelay.name} (redirect do Hub pode não funcionar direito)");
                    }

                    // Multipath is turned off for region-forced connections in both the local
                    // variable and the field. The rest of this method reads the local variable,
                    // and other code reads the field.
                    if (useMultipath)
                    {
                        this.AddLog("Hub: servidor exige região '" + requiredRegion + "' — desligando multipath pra essa conexão (evita ida-e-volta Manaus→SP→Manaus, conecta direto no relay forçado)");
                        useMultipath = false;
                        this._useMultipathMode = false;
                    }
                }

                // The chosen relay goes first, followed by up to two reachable backups ordered by
                // ping; with a required region, the backups must be in it too. With pings of 18
                // (chosen), 22, 35 and 60 ms, the order is 18, 22, 35. The list is also kept in
                // _lastKnownFallbackRelays.
                var candidates = new List<RelayResumed> { bestResumedRelay };
                var fallbacks = relays
                    .Where(r => this.IsFallbackRelay(r, bestResumedRelay, requiredRegion))
                    .OrderBy(r => r.PingMs)
                    .Take(2)
                    .ToList();
                candidates.AddRange(fallbacks);
                this._lastKnownFallbackRelays = candidates;

                this.AddLog($"✓ {candidates.Count} servidor(es) disponível(is) para tentativa de conexão");
                this.AddLog("Ordem de tentativa:");
                for (int i = 0; i < candidates.Count; i++)
                {
                    var listed = candidates[i];
                    var label = i == 0 ? "🎯 Principal" : $"🔄 Backup #{i}";
                    this.AddLog($"  {label}: {listed.name ?? listed.id} ({listed.PingMs}ms)");
                }

                // lastFailureReason keeps only the most recent route-conflict or handshake-timeout
                // reason. It is sent with the AllRelaysFailed report if no candidate connects.
                bool connectedOk = false;
                int attempt = 0;
                string? lastFailureReason = null;

                foreach (var candidate in candidates)
                {
                    // attempt also counts candidates that are skipped by continue. So the checks
                    // attempt == 1 and attempt < candidates.Count refer to the position in the
                    // list, not to the number of tunnels actually installed.
                    attempt++;
                    var attemptSuffix = attempt == 1 ? "" : $" (tentativa #{attempt})";
                    this.AddLog("Carregando configuração completa de " + (candidate.name ?? candidate.id) + "..." + attemptSuffix);
                    this.UpdateStatus("Carregando configuração...");

                    if (string.IsNullOrEmpty(candidate.id))
                    {
                        this.AddLog("✗ Servidor " + (candidate.name ?? candidate.id) + " não possui ID válido, tentando próximo...");
                        continue;
                    }

                    // _selectedRelay is replaced by the full record of each candidate in turn, and
                    // a null fetch skips that candidate. The resumed ping and the chosen endpoint
                    // IP are copied onto the record because status text, endpoints and the gateway
                    // are later read from it.
                    this._selectedRelay = await this._apiService.GetRelayByIdAsync(candidate.id);
                    if (this._selectedRelay == null)
                    {
                        this.AddLog("✗ Não foi possível obter configuração de " + (candidate.name ?? candidate.id) + ", tentando próximo...");
                        continue;
                    }

                    this._selectedRelay.PingMs = candidate.PingMs;
                    this._selectedRelay.ChosenEndpointIp = candidate.ip;

                    // Relay names containing "akm-relay" or "orcsp" count as SP relays.
                    // Credentials are required for SP relays in either mode, and for every relay
                    // in direct mode. A non-SP relay in multipath mode needs only a public IP.
                    var relayName = this._selectedRelay.name?.ToLowerInvariant() ?? "";
                    bool isSpRelay = relayName.Contains("akm-relay") || relayName.Contains("orcsp");
                    bool needsCredential = isSpRelay || !useMultipath;

                    // A relay that needs credentials must have a public key, public IP, port, DNS
                    // and CIDR. If any one is missing, the next candidate is tried.
                    if (needsCredential &&
                        (string.IsNullOrEmpty(this._selectedRelay.publicKey) ||
                         string.IsNullOrEmpty(this._selectedRelay.publicIp) ||
                         !this._selectedRelay.port.HasValue ||
                         string.IsNullOrEmpty(this._selectedRelay.dns) ||
                         string.IsNullOrEmpty(this._selectedRelay.cidr)))
                    {
                        this.AddLog("✗ Relay " + (candidate.name ?? candidate.id) + " incompleto, tentando próximo...");
                        continue;
                    }

                    if (!needsCredential && string.IsNullOrEmpty(this._selectedRelay.publicIp))
                    {
                        this.AddLog("✗ Proxy relay " + (candidate.name ?? candidate.id) + " sem IP público, tentando próximo...");
                        continue;
                    }

                    // Sets a provisional gateway. A privateIp of the form host/prefix yields just
                    // host; without one, publicIp is used, and then a fixed literal. The gateway
                    // is computed again once the tunnel is installed.
                    this._relayGateway = string.IsNullOrEmpty(this._selectedRelay.privateIp)
                        ? (this._selectedRelay.publicIp ?? "10.0.0.100")
                        : this._selectedRelay.privateIp.Split('/')[0];
                    this.AddLog("Gateway do relay: " + this._relayGateway);

                    // A missing session or user UUID aborts the whole attempt with return instead
                    // of continue. Every credential fetch below needs the user UUID, so no other
                    // candidate could succeed.
                    if (this._authManager?.CurrentSession == null || string.IsNullOrEmpty(this._authManager.CurrentSession.UserUuid))
                    {
                        this.AddLog("✗ Usuário não identificado");
                        this.UpdateStatus("Erro: Sessão inválida");
                        this.ResetConnectButtonsAfterFailure();
                        return;
                    }

                    UserCredential? credential = null;
                    if (needsCredential)
                    {
                        this.AddLog("Obtendo credenciais do usuário...");
                        credential = await this._apiService.GetUserCredentialAsync(this._selectedRelay.uuid, this._authManager.CurrentSession.UserUuid);
                        // A usable credential must have a public key, a private key and
                        // userLocalIp. Missing any of them moves on to the next candidate.
                        if (credential == null || string.IsNullOrEmpty(credential.publicKey) ||
                            string.IsNullOrEmpty(credential.privateKey) || string.IsNullOrEmpty(credential.userLocalIp))
                        {
                            this.AddLog("✗ Credenciais indisponíveis para " + candidate.name + ", tentando próximo...");
                            continue;
                        }
                        this.AddLog("✓ Credenciais obtidas - IP Local: " + credential.userLocalIp);
                    }
                    else
                    {
                        this.AddLog("Relay proxy " + this._selectedRelay.name + " — credential via SP (multipath)");
                    }

                    // In multipath mode this stays null for a non-SP proxy relay. The SP
                    // credential is then stored in _connectedSpCredential instead.
                    this._currentUserCredential = credential;

                    // Game routes are prepared only on the first candidate. The game-manager token
                    // is refreshed once, then routes are loaded concurrently for every optimized
                    // game that has no route or no active route.
                    if (attempt == 1)
                    {
                        var optimizedGames = this._games.Where(g => g.IsOptimized).ToList();
                        if (optimizedGames.Count > 0)
                        {
                            this.AddLog($"Verificando rotas de {optimizedGames.Count} jogo(s) favorito(s)...");
                            await this.RefreshGameManagerToken(false);
                            await Task.WhenAll(optimizedGames
                                .Where(g => g.GameRoute == null || !g.GameRoute.Any(r => r.Active))
                                .ToList()
                                .Select(g => this.LoadGameRoutesWithRetry(g)));
                        }
                    }

                    this.AddLog("Conectando via " + (this._selectedRelay.name ?? this._selectedRelay.uuid) + "...");
                    this.UpdateStatus("Conectando...");
                    this.UpdateConnectionStatus("Conectando...", "⏳", false, 0, 0);

                    if (this.ConnectButton != null)
                        this.ConnectButton.Content = "CONECTANDO...";
                    if (this.ConnectButtonAdmin != null)
                        this.ConnectButtonAdmin.Content = "CONECTANDO...";

                    // Shows the selected relay's ping as soon as the candidate is accepted, before
                    // any tunnel exists.
                    this.UpdateConnectionStatus($"Servidor Regional: {this._selectedRelay.PingMs}ms", "⏳", true, this._selectedRelay.PingMs, 0);

                    // This is the relay that gets restarted during the handshake wait: the SP
                    // relay in multipath mode, or the selected relay in direct mode.
                    string? restartRelayUuid = null;

                    if (useMultipath)
                    {
                        // The SP relay is chosen independently of the candidate: it must be
                        // reachable, have an id and have an SP marker in its name, and the one
                        // with the lowest ping wins. It can be the candidate itself.
                        var bestSp = relays
                            .Where(r => r.PingMs < int.MaxValue && !string.IsNullOrEmpty(r.id))
                            .Where(r =>
                            {
                                var spName = r.name?.ToLowerInvariant() ?? "";
                                return spName.Contains("akm-relay") || spName.Contains("orcsp");
                            })
                            .OrderBy(r => r.PingMs)
                            .FirstOrDefault();

                        Relay? spRelay = null;
                        UserCredential? spCredential = null;

                        if (bestSp != null)
                        {
                            spRelay = await this._apiService.GetRelayByIdAsync(bestSp.id);
                            if (spRelay != null)
                            {
                                spRelay.ChosenEndpointIp = bestSp.ip;
                                spCredential = await this._apiService.GetUserCredentialAsync(spRelay.uuid, this._authManager.CurrentSession.UserUuid);
                            }
                        }

                        // A missing SP relay or SP credential breaks out of the loop, so no backup
                        // is tried. connectedOk stays false, and the code falls through to the
                        // reconnection below.
                        if (spRelay == null || spCredential == null)
                        {
                            this.AddLog("SP relay indisponivel — abortando conexao");
                            break;
                        }

                        // The _connectedSp* fields record the peer the tunnel config is built for.
                        // In multipath mode that is the SP relay, not the local candidate.
                        this._connectedSpName = spRelay.name;
                        this._connectedSpRelay = spRelay;
                        this._connectedSpCredential = spCredential;
                        this.AddLog("[Multipath] SP destino=" + spRelay.name + ", relay local=" + this._selectedRelay.name);

                        // The tunnel name is rotated before each config is generated. The config
                        // targets the SP relay with MultipathRouterService.LOOPBACK_ENDPOINT as
                        // its endpoint argument, while the direct branch passes null.
                        this.RotateTunnelName();
                        var config = await this.generateNewConfig(spRelay, spCredential, MultipathRouterService.LOOPBACK_ENDPOINT);
                        // The config is written as UTF-8 to configFile, the same path that
                        // Tunnel.Service.Add and Remove use afterwards.
                        await File.WriteAllBytesAsync(this.configFile, Encoding.UTF8.GetBytes(config));

                        // The baseline ping is measured before the tunnel is installed and kept
                        // until the session collector receives it after success. Stale tunnels are
                        // cleaned up, then the code waits for their adapters to go (5000 passed as
                        // the limit), then stale endpoint routes are flushed, all before Add.
                        this._pendingBaselinePing = await this.MeasureBaselinePingAsync();
                        await Task.Run(() => this.CleanupStaleTunnels());
                        await this.WaitForStaleAdaptersGoneAsync(5000);
                        await this.FlushStaleRelayEndpointRoutesAsync();

                        // Router endpoints, part one: the local relay's port is portOrcsp when the
                        // SP name contains "orcsp", otherwise portAkm. The entry is left out when
                        // that port is missing.
                        var endpoints = new List<string>();
                        var localEndpointIp = this._selectedRelay.ChosenEndpointIp ?? this._selectedRelay.publicIp;
                        var localPort = (spRelay.name?.ToLowerInvariant() ?? "").Contains("orcsp")
                            ? this._selectedRelay.portOrcsp
                            : this._selectedRelay.portAkm;
                        if (localPort.HasValue)
                            endpoints.Add(MainWindow.FormatEndpoint(localEndpointIp, localPort.Value));

                        if (spRelay.portProxy.HasValue)
                        {
                            // The SP proxy endpoint is added only when the SP ping is below the
                            // local effective ping plus 10. With the selected relay at 20 ms the
                            // effective value is 63, so SP at 70 ms is added (70 < 73) and SP at
                            // 80 ms is dropped. An unreachable local relay uses 5, giving 48.
                            double maoEffectivePing = (this._selectedRelay.PingMs < int.MaxValue ? this._selectedRelay.PingMs : 5) + 43;
                            int spPing = bestSp?.PingMs ?? int.MaxValue;
                            if (spPing < maoEffectivePing + 10d)
                            {
                                var spEndpointIp = spRelay.ChosenEndpointIp ?? spRelay.publicIp;
                                endpoints.Add(MainWindow.FormatEndpoint(spEndpointIp, spRelay.portProxy.Value));
                            }
                            else
                            {
                                this.AddLog($"[Multipath] SP direto descartado (SP={spPing}ms > MAO effective={maoEffectivePing:F0}ms + 10ms)");
                            }
                        }

                        // A new router is created for each candidate. If it fails to start, the
                        // field is nulled and the loop breaks without trying any backup.
                        this._multipathRouter = new MultipathRouterService(this.AddLog, this.AddLogQuiet);
                        if (!await this._multipathRouter.StartAsync(endpoints))
                        {
                            this.AddLog("[Multipath] falha ao iniciar — abortando");
                            this._multipathRouter = null;
                            break;
                        }

                        // The route heartbeat service is created and started only in multipath
                        // mode.
                        this._routeHeartbeat = new RouteHeartbeatService(this.AddLogQuiet);
                        this._routeHeartbeat.Start();
                        restartRelayUuid = spRelay.uuid;
                    }
                    else
                    {
                        if (credential == null)
                        {
                            this.AddLog("✗ Credencial não disponível para conexão direta");
                            break;
                        }

                        // In direct mode the selected relay is both the tunnel peer and the
                        // recorded SP, with the candidate's own credential.
                        this._connectedSpName = this._selectedRelay.name;
                        this._connectedSpRelay = this._selectedRelay;
                        this._connectedSpCredential = credential;
                        this.AddLog($"[Direto] SP={this._selectedRelay.name} ({this._selectedRelay.ChosenEndpointIp ?? this._selectedRelay.publicIp})");

                        this.RotateTunnelName();
                        var config = await this.generateNewConfig(this._selectedRelay, credential, null);
                        await File.WriteAllBytesAsync(this.configFile, Encoding.UTF8.GetBytes(config));

                        this._pendingBaselinePing = await this.MeasureBaselinePingAsync();
                        await Task.Run(() => this.CleanupStaleTunnels());
                        await this.WaitForStaleAdaptersGoneAsync(5000);
                        await this.FlushStaleRelayEndpointRoutesAsync();

                        restartRelayUuid = this._selectedRelay.uuid;
                    }

                    // The tunnel service is installed on the thread pool. The route-conflict check
                    // reads the log only after the 1500 ms pause that follows.
                    await Task.Run(() => Tunnel.Service.Add(this.configFile, true));
                    await Task.Delay(1500);

                    // On a route conflict, the router is stopped and the tunnel is removed (any
                    // removal error is ignored). Unlike the timeout case, the next candidate
                    // starts without the 2-second pause.
                    if (this.HasRouteConflictInLog())
                    {
                        lastFailureReason = "route_conflict (" + (candidate.name ?? candidate.id) + ")";
                        this.AddLog("⚠ Conflito de rotas em " + (candidate.name ?? candidate.id) + " — pulando pro próximo relay...");
                        this._multipathRouter?.Stop();
                        this._multipathRouter = null;
                        try
                        {
                            Tunnel.Service.Remove(this.configFile, false);
                        }
                        catch
                        {
                        }

                        if (attempt < candidates.Count)
                        {
                            this.AddLog($"🔄 Tentando próximo servidor ({attempt + 1}/{candidates.Count})...");
                            continue;
                        }

                        this.AddLog($"✗ Todos os {candidates.Count} servidores falharam com conflito de rotas");
                        break;
                    }

                    // The gateway is recomputed for heartbeats. Direct mode uses the host part of
                    // privateIp, else publicIp, with no literal fallback. Multipath mode uses the
                    // local relay's chosen endpoint or its public IP.
                    if (!useMultipath)
                    {
                        this._relayGateway = !string.IsNullOrEmpty(this._selectedRelay.privateIp)
                            ? this._selectedRelay.privateIp.Split('/')[0]
                            : this._selectedRelay.publicIp;
                    }
                    else
                    {
                        this._relayGateway = this._selectedRelay.ChosenEndpointIp ?? this._selectedRelay.publicIp;
                    }

                    this.AddLog($"[{(useMultipath ? "Multipath" : "Direto")}] heartbeat via: {this._relayGateway} ({this._selectedRelay.name})");
                    this.AddLog("Conectando ao servidor (gateway: " + this._relayGateway + ")...");
                    this.UpdateConnectionStatus("Conectando ao servidor...", "🔄", true, this._selectedRelay.PingMs, 0);

                    // The restart callback captures restartRelayUuid, so a restart during the
                    // 15000 wait targets the relay chosen in the branch above.
                    bool tunnelReady = await this.WaitForTunnelReadyAsync(15000, () => this.RestartRelayAsync(restartRelayUuid));
                    if (tunnelReady)
                        this.AddLog("✓ Conexão VPN estabelecida");

                    // On a handshake timeout, the router and tunnel are torn down and the reason
                    // is recorded. The code waits 2 seconds before the next candidate, or breaks
                    // after the last one.
                    if (!tunnelReady)
                    {
                        lastFailureReason = "handshake_timeout (" + (candidate.name ?? candidate.id) + ")";
                        this.AddLog("✗ Falha ao conectar em " + (candidate.name ?? candidate.id));
                        this._multipathRouter?.Stop();
                        this._multipathRouter = null;
                        try
                        {
                            Tunnel.Service.Remove(this.configFile, false);
                            this.AddLog("Túnel removido, preparando próxima tentativa...");
                        }
                        catch (Exception removeEx)
                        {
                            this.AddLog("⚠ Aviso ao remover túnel: " + removeEx.Message);
                        }

                        if (attempt < candidates.Count)
                        {
                            this.AddLog($"🔄 Tentando próximo servidor ({attempt + 1}/{candidates.Count})...");
                            await Task.Delay(2000);
                            continue;
                        }

                        this.AddLog($"✗ Todos os {candidates.Count} servidores falharam");
                        break;
                    }

                    // The first candidate whose tunnel comes up ends the loop. Its router's
                    // current routes are logged when multipath is active.
                    connectedOk = true;
                    this.AddLog("✓ Conectado: relay=" + candidate.name + ", SP=" + this._connectedSpName);
                    if (this._multipathRouter != null)
                    {
                        var routes = this._multipathRouter.CurrentRoutes;
                        this.AddLog($"✓ Multipath: {routes.Count} rota(s) [{string.Join(", ", routes)}]");
                    }
                    break;
                }

                if (!connectedOk)
                {
                    this.AddLog("✗ Falha ao conectar em todos os servidores disponíveis");
                    // The UUID is cleared before the fire-and-forget report so that the finally
                    // block does not report the same attempt again as EARLY_EXIT.
                    if (this._currentAttemptUuid != null)
                    {
                        var attemptUuid = this._currentAttemptUuid;
                        this._currentAttemptUuid = null;
                        _ = this._apiService.FinishConnectionAttemptAsync(attemptUuid, "FAILED", "AllRelaysFailed",
                            $"{candidates.Count} relay(s) tentados — último motivo: {lastFailureReason ?? "desconhecido"}",
                            (long)(DateTime.UtcNow - this._attemptStartedAt).TotalMilliseconds, null, null);
                    }

                    // Reconnection is awaited inside the try block, so an exception from it
                    // reaches the catch block below.
                    await this.AttemptReconnection();
                    return;
                }

                this.connected = true;
                this.UpdateTrayStatus();

                if (this.ConnectButton != null)
                {
                    this.ConnectButton.Content = "DESCONECTAR";
                    this.ConnectButton.Classes.Add("connected");
                }

                if (this.ConnectButtonAdmin != null)
                {
                    this.ConnectButtonAdmin.Content = "DESCONECTAR";
                    this.ConnectButtonAdmin.Classes.Add("connected");
                }

                // In the tunnel path, route updates stay disabled while connected. The connect
                // buttons themselves are re-enabled by the finally block.
                if (this.UpdateRoutesButton != null)
                    this.UpdateRoutesButton.IsEnabled = false;
                if (this.UpdateRoutesButtonAdmin != null)
                    this.UpdateRoutesButtonAdmin.IsEnabled = false;

                this.AddLog("✓ Conexão estabelecida via " + (this._selectedRelay.name ?? this._selectedRelay.uuid));
                this.UpdateStatus($"Conectado - DorneTix Server ({this._selectedRelay.PingMs}ms){this.HubStatusSuffix()}");

                // Internet latency is checked against a second fixed address when the first
                // returns zero or less. If both fail, the status shows 0.
                int internetPing = await this.PingAddressAsync("1.1.1.1", 2000);
                if (internetPing <= 0)
                    internetPing = await this.PingAddressAsync("8.8.8.8", 2000);

                this.UpdateConnectionStatus("Conectado!", "✓", true, internetPing > 0 ? internetPing : 0, 0);
                this.StartMultiCarrierManager();

                await SyncUserActiveGamesAsync();

                this.StartProcessMonitoring();
                this._autoMode.SetConnectionState(true);
                this.StartConnectionMonitoring();

                // The national ping handler posts its update through the UI dispatcher. The
                // collector is then started with the relay name and the recomputed gateway, and
                // receives the baseline measured before the tunnel was installed.
                this._sessionCollector.OnPingNacionalUpdated += ms => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (PingOurServerLabel != null) PingOurServerLabel.Text = $"{ms} ms";
                });
                this._sessionCollector.Start(this._selectedRelay.name ?? this._selectedRelay.uuid, this._relayGateway);
                this._sessionCollector.SetBaselinePing(this._pendingBaselinePing);

                this.StartSessionPersistTimer();
                this.StartHeartbeatTimer();

                // The session log is created before the attempt is finished so that its UUID can
                // be sent with the SUCCESS report. If creating it fails, the UUID stays null and
                // the report is still sent.
                this._currentSessionLogUuid = null;
                try
                {
                    var version = typeof(MainWindow).Assembly.GetName().Version;
                    var appVersion = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "unknown";
                    this._currentSessionLogUuid = await this._apiService.CreateSessionLogAsync(this._sessionCollector.BuildPayload(appVersion));
                }
                catch
                {
                }

                if (this._currentAttemptUuid != null)
                {
                    var attemptUuid = this._currentAttemptUuid;
                    this._currentAttemptUuid = null;
                    var durationMs = (long)(DateTime.UtcNow - this._attemptStartedAt).TotalMilliseconds;
                    _ = this._apiService.FinishConnectionAttemptAsync(attemptUuid, "SUCCESS", null, null, durationMs, null, this._currentSessionLogUuid);
                }

                // Clears the pending baseline and the receive and bandwidth samples, so the new
                // session's measurements start from zero at _sessionConnectedAt.
                this._pendingBaselinePing = null;
                this._lastSeenRxBytes = 0;
                this._lastRxSampleBytes = 0;
                this._sessionConnectedAt = DateTime.UtcNow;
                this._bandwidthMbpsSamples.Clear();

                // While connected, the game-optimization buttons are disabled and the game cards
                // switch to their connected opacity.
                this.EnableGameOptimizationButtons(false);
                this.UpdateGameCardsOpacity(true);

                if (this.GamesLegend != null)
                    this.GamesLegend.IsVisible = true;
                if (this.GamesLegendAdmin != null)
                    this.GamesLegendAdmin.IsVisible = true;
            }
            catch (Exception ex)
            {
                // Any exception reports the exception's type name and message as the failure,
                // removes the tunnel, and deletes the config and log files while ignoring delete
                // errors. Button labels go back to AUTO or CONECTAR depending on _isAutoMode.
                this.log.Write(ex.Message);
                this.AddLog("✗ Erro na conexão: " + ex.Message);
                this.UpdateStatus("Erro na conexão");

                if (this._currentAttemptUuid != null)
                {
                    var attemptUuid = this._currentAttemptUuid;
                    this._currentAttemptUuid = null;
                    _ = this._apiService.FinishConnectionAttemptAsync(attemptUuid, "FAILED", ex.GetType().Name, ex.Message,
                        (long)(DateTime.UtcNow - this._attemptStartedAt).TotalMilliseconds, null, null);
                }

                try
                {
                    this.AddLog("Limpando túnel após erro...");
                    Tunnel.Service.Remove(this.configFile, false);
                }
                catch (Exception cleanupEx)
                {
                    this.AddLog("⚠ Aviso ao limpar túnel: " + cleanupEx.Message);
                }

                try
                {
                    if (File.Exists(this.configFile))
                        File.Delete(this.configFile);
                }
                catch
                {
                }

                try
                {
                    if (File.Exists(MainWindow.logFile))
                        File.Delete(MainWindow.logFile);
                }
                catch
                {
                }

                if (this.ConnectButton != null)
                {
                    this.ConnectButton.Content = this._isAutoMode ? "AUTO" : "CONECTAR";
                    this.ConnectButton.Classes.Remove("connected");
                }

                if (this.ConnectButtonAdmin != null)
                {
                    this.ConnectButtonAdmin.Content = this._isAutoMode ? "AUTO" : "CONECTAR";
                    this.ConnectButtonAdmin.Classes.Remove("connected");
                }

                if (this.UpdateRoutesButton != null)
                    this.UpdateRoutesButton.IsEnabled = true;
                if (this.UpdateRoutesButtonAdmin != null)
                    this.UpdateRoutesButtonAdmin.IsEnabled = true;

                this.EnableGameOptimizationButtons(true);
            }
            finally
            {
                // This runs on every exit of the tunnel path, including early returns and after
                // the catch block. It clears the in-progress flag and re-enables both connect
                // buttons.
                this._isConnecting = false;

                if (this.ConnectButton != null)
                    this.ConnectButton.IsEnabled = true;
                if (this.ConnectButtonAdmin != null)
                    this.ConnectButtonAdmin.IsEnabled = true;

                // Reports EARLY_EXIT only when no earlier path has already finished and cleared
                // the UUID, for example after the returns for no relays, no responsive relay or an
                // invalid session.
                if (this._currentAttemptUuid != null)
                {
                    var attemptUuid = this._currentAttemptUuid;
                    this._currentAttemptUuid = null;
                    _ = this._apiService.FinishConnectionAttemptAsync(attemptUuid, "FAILED", "EARLY_EXIT", "Connect() encerrou sem concluir a conexão",
                        (long)(DateTime.UtcNow - this._attemptStartedAt).TotalMilliseconds, null, null);
                }
            }
        }

        /// <summary>Relay da região exigida pelo Hub que respondeu ao ping.</summary>
        private bool IsRelayInRequiredRegion(RelayResumed relay, string requiredRegion)
        {
            // A relay matches when it is reachable, meaning its PingMs is below int.MaxValue, and
            // its region equals the required one ignoring case. A null region never matches.
            return relay.PingMs < int.MaxValue && string.Equals(relay.region, requiredRegion, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Backup: outro relay que respondeu ao ping, na região exigida pelo Hub quando houver.</summary>
        private bool IsFallbackRelay(RelayResumed relay, RelayResumed best, string? requiredRegion)
        {
            // Excludes the chosen relay by reference and any unreachable relay. The region clause
            // applies only when a region is required.
            return relay != best && relay.PingMs < int.MaxValue
                && (string.IsNullOrEmpty(requiredRegion) || this.IsRelayInRequiredRegion(relay, requiredRegion));
        }

        /// <summary>Metade do prazo sem handshake: sobe de novo o túnel ao relay com o mesmo config.</summary>
        private async Task RestartRelayAsync(string? relayUuid)
        {
            // Removes and re-adds the tunnel with the same config file on the thread pool. A
            // failure is only logged, and the caller's handshake wait goes on.
            this.AddLog($"⟳ Relay {relayUuid} sem resposta na metade do prazo — reiniciando o túnel...");
            try
            {
                await Task.Run(() =>
                {
                    Tunnel.Service.Remove(this.configFile, false);
                    Tunnel.Service.Add(this.configFile, true);
                });
            }
            catch (Exception ex)
            {
                this.AddLog("⚠ Falha ao reiniciar o túnel: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores the CONECTAR labels no matter the auto mode, and enables the connect and route
        /// buttons. It does not change the connected class or the game-optimization buttons.
        /// </summary>
        private void ResetConnectButtonsAfterFailure()
        {
            if (this.ConnectButton != null)
            {
                this.ConnectButton.Content = "CONECTAR";
                this.ConnectButton.IsEnabled = true;
            }

            if (this.ConnectButtonAdmin != null)
            {
                this.ConnectButtonAdmin.Content = "CONECTAR";
                this.ConnectButtonAdmin.IsEnabled = true;
            }

            if (this.UpdateRoutesButton != null)
                this.UpdateRoutesButton.IsEnabled = true;
            if (this.UpdateRoutesButtonAdmin != null)
                this.UpdateRoutesButtonAdmin.IsEnabled = true;
        }
    }
}
