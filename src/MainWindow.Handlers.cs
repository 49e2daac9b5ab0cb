using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Tunnel;
using Tunnel.Driver;
using PriveVex.Models;
using PriveVex.Services;
using System.Management;
using System.Diagnostics;
using System.Security.Principal;

namespace PriveVex
{
    public partial class MainWindow
    {
        private async Task SendPendingEndpointsAsync()
        {
            try
            {
                string pendingFile = Path.Combine(AppContext.BaseDirectory, "Config", "pending_endpoints.json");
                if (!File.Exists(pendingFile)) return;

                var json = await File.ReadAllTextAsync(pendingFile);
                var pending = JsonSerializer.Deserialize<List<PendingGameEndpoints>>(json);
                if (pending != null && pending.Count > 0)
                {
                    foreach (var pendingGame in pending)
                    {
                        // Endpoints are compared against known routes only when the game is in the
                        // local list. An unknown game sends all of its endpoints.
                        var endpoints = pendingGame.Endpoints.Select(e => (e.Ip, e.Port, e.Protocol)).ToList();
                        // Filtrar endpoints ja conhecidos
                        var game = _games.FirstOrDefault(g => g.Uuid == pendingGame.GameUuid);
                        if (game != null)
                        {
                            var newEndpoints = FilterNewEndpoints(game, endpoints);
                            if (newEndpoints.Count > 0)
                            {
                                await _apiService.ReportDetectedGameIpsAsync(pendingGame.GameUuid, pendingGame.GameName, newEndpoints);
                                AddLog($"  ✓ {pendingGame.GameName}: {newEndpoints.Count} endpoint(s) novos enviados ({endpoints.Count - newEndpoints.Count} já conhecidos)");
                            }
                            else
                            {
                                AddLog($"  ✓ {pendingGame.GameName}: todos {endpoints.Count} endpoint(s) já conhecidos");
                            }
                        }
                        else
                        {
                            await _apiService.ReportDetectedGameIpsAsync(pendingGame.GameUuid, pendingGame.GameName, endpoints);
                            AddLog($"  ✓ {pendingGame.GameName}: {endpoints.Count} endpoint(s) enviados");
                        }
                    }
                }

                // Deletar arquivo após enviar
                File.Delete(pendingFile);
            }
            catch (Exception ex)
            {
                AddLog($"[Monitor] Erro ao enviar pendentes: {ex.Message}");
            }
        }

        // ==================== Modo Automático ====================

        private void OnAutoModeConnect(List<SisGame> gamesToActivate)
        {
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // An auto detection that arrives during an active session is ignored here; new
                // games during a session are handled by OnAutoModeNewGamesDuringSession.
                if (connected) return;

                // Nova sessão do modo auto: zera a flag de retry do watchdog.
                _autoModeWatchdogRetryUsed = false;

                // Assinatura é obrigatória para conectar.
                if (!hasActiveSubscription)
                {
                    AddLog("[Auto] Conexão bloqueada: assinatura inativa");
                    ShowTrayNotification("DorneTix", "Jogo detectado, mas sua assinatura está inativa. Ative para conectar automaticamente.");
                    return;
                }

                // Respeitar cooldown do bandwidth guard — só libera conexão manual pelo usuário.
                if (_bandwidthGuardCooldownUntil.HasValue && DateTime.UtcNow < _bandwidthGuardCooldownUntil.Value)
                {
                    // Minutes are rounded up, so 30 s left shows as 1min, not 0.
                    var mins = (int)Math.Ceiling((_bandwidthGuardCooldownUntil.Value - DateTime.UtcNow).TotalMinutes);
                    AddLog($"[Auto] Reconexão bloqueada — bandwidth guard ativo por mais {mins}min");
                    ShowTrayNotification("DorneTix", $"Auto reconexão pausada por {mins}min. Feche streams/downloads e conecte manualmente.");
                    return;
                }

                // Refresh API token se necessário
                await RefreshGameManagerToken(false);

                // Ativar apenas os jogos que foram realmente detectados
                var gameNames = new List<string>();
                var gamesNeedingRoutes = new List<SisGame>();

                foreach (var game in gamesToActivate)
                {
                    var localGame = _games.FirstOrDefault(g => g.Uuid == game.Uuid);
                    if (localGame != null)
                    {
                        localGame.IsOptimized = true;
                        gameNames.Add(localGame.Name);

                        // Se o jogo não tem rotas ativas carregadas, buscar rotas
                        var hasRoutes = localGame.GameRoute != null && localGame.GameRoute.Any(r => r.Active);
                        if (!hasRoutes)
                        {
                            gamesNeedingRoutes.Add(localGame);
                        }

                        if (localGame.ProcessName.Count > 0)
                        {
                            foreach (string pn in localGame.ProcessName)
                            {
                                RegisterAutoDetectedProcess(pn, localGame.Name, localGame.Udp, localGame.Tcp);
                            }
                        }
                    }
                }

                // Carregar rotas em paralelo para todos os jogos que precisam
                await Task.WhenAll(gamesNeedingRoutes.Select(LoadGameRoutesWithRetry));

                // Mostrar banner de jogo detectado
                if (DetectedGameLabel != null)
                {
                    DetectedGameLabel.Text = string.Join(", ", gameNames);
                    DetectedGameLabel.IsVisible = true;
                }

                var gameNamesStr = string.Join(", ", gameNames);

                AddLog($"[Auto] Conectando automaticamente — {gameNamesStr}");
                ShowTrayNotification("Jogo detectado", $"{gameNamesStr} — otimizando conexão...");

                // This marks the session as a direct connection, not a hub one, before Connect
                // reads the flag.
                _isHubConnection = false;
                await Connect();
            });
        }

        // Registra o exe no ProcessMonitor + WinDivertMonitor e, se udp=true e o reroute
        // já existir, adiciona o nome à lista de processos rastreados.
        private void RegisterAutoDetectedProcess(string processName, string gameName, bool udp, bool tcp)
        {
            _processMonitor.AddProcess(processName, gameName, udp, tcp);
            _windivertMonitor.AddProcess(processName, gameName, udp, tcp);

            if (udp && _winDivertReroute != null)
            {
                // Discord tem sessão dedicada — nunca entra no reroute do jogo.
                bool discordEntrante = string.Equals(processName, DiscordProcessName, StringComparison.OrdinalIgnoreCase);
                // Discord is still registered with both monitors above; only the game reroute
                // excludes it.
                if (discordEntrante)
                {
                    return;
                }
                _winDivertReroute.AddTrackedProcessName(processName);
            }
        }

        // Instância extra do reroute dedicada ao Discord, criada sob demanda quando Discord
        // e um jogo são detectados juntos. Idempotente: se já existe, no-op.
        private void EnsureDiscordWinDivertInstance()
        {
            // This needs the game reroute to exist already, and it shares that reroute's list of
            // known relays.
            if (_winDivertDiscordReroute != null || _winDivertReroute == null) return;

            AddLog("[WinDivert-reroute] Discord + jogo detectados juntos -- isolando o Discord numa sessão própria (evita competir com o jogo pelo mesmo processamento)");
            _winDivertDiscordReroute = new WinDivertGameReroute(
                msg => AddLog(msg),
                msg => AddLogQuiet(msg),
                _winDivertKnownRelays,
                Array.Empty<string>(),
                false);
            _winDivertDiscordReroute.Start();
        }

        // Watchdog do modo auto: se 1min após conectar nenhum pacote for reroteado e algum
        // jogo otimizado estiver rodando, faz UM retry automático (desconecta+reconecta).
        // Uma vez só por sessão (flag `_autoModeWatchdogRetryUsed`).
        private void StartAutoModeTrafficWatchdog()
        {
            if (!_isAutoMode) return;

            // Any earlier watchdog is cancelled first, so each connection has at most one pending
            // check. A cancel that throws is ignored because a new token replaces it anyway.
            try { _autoModeWatchdogCts?.Cancel(); } catch { }
            _autoModeWatchdogCts = new CancellationTokenSource();
            _ = Task.Run(() => AutoModeTrafficWatchdogAsync(_autoModeWatchdogCts.Token));
        }

        private async Task AutoModeTrafficWatchdogAsync(CancellationToken ct)
        {
            try { await Task.Delay(60000, ct); } catch (TaskCanceledException) { return; }
            // After the one-minute delay the session may already have ended or the retry may have
            // been spent, so each condition is checked again before anything is counted.
            if (ct.IsCancellationRequested || !connected || !_isAutoMode || _autoModeWatchdogRetryUsed)
                return;

            // A missing reroute instance gives -1, which counts as "not zero", so the watchdog
            // only acts when the reroute exists and has moved exactly zero packets.
            int totalReroutedNow = _winDivertReroute?.TotalRerouted ?? -1;
            if (totalReroutedNow != 0)
                return; // houve tráfego otimizado — sessão ok

            // Watchlist = exes dos jogos otimizados (sem .exe).
            var watchlist = _games
                .Where(g => g.IsOptimized)
                .SelectMany(g => g.ProcessName)
                .Select(p => p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? p[..^4] : p)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            bool gameRodando = false;
            foreach (var pn in watchlist)
            {
                try
                {
                    // A lookup that throws for one name is ignored and the next name is tried.
                    // Processes are disposed only on a match, because the loop stops there.
                    var ps = System.Diagnostics.Process.GetProcessesByName(pn);
                    if (ps.Length > 0)
                    {
                        gameRodando = true;
                        foreach (var p in ps) p.Dispose();
                        break;
                    }
                }
                catch { }
            }
            if (!gameRodando)
                return; // ninguém do jogo rodando de fato — ocioso, sem chance de tráfego

            // The flag is set before the UI work is queued, so a second watchdog that wakes up
            // while this reconnect is still running sees it as already used.
            _autoModeWatchdogRetryUsed = true;
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                AddLog("[Auto] ⚠ 1min sem nenhum pacote reroteado com o jogo confirmado rodando -- reconectando automaticamente...");
                // Disconnect runs before Connect, with a one-second pause between them. This lets
                // the previous tunnel finish closing before a new one is set up.
                await Disconnect("auto-retry-sem-trafego");
                await Task.Delay(1000);
                await Connect();
            });
        }

        private void OnAutoModeNewGamesDuringSession(List<SisGame> newGames)
        {
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // Só faz sentido adicionar rotas se a VPN já está conectada
                if (!connected) return;

                var gameNames = new List<string>();
                var gamesNeedingRoutes = new List<SisGame>();

                foreach (var game in newGames)
                {
                    var localGame = _games.FirstOrDefault(g => g.Uuid == game.Uuid);
                    if (localGame != null)
                    {
                        localGame.IsOptimized = true;
                        gameNames.Add(localGame.Name);

                        var needsFetch = localGame.GameRoute == null
                            || !localGame.GameRoute.Any(r => r.Active);
                        if (needsFetch)
                        {
                            gamesNeedingRoutes.Add(localGame);
                        }

                        // Adiciona os ProcessName do novo jogo para monitoramento
                        if (localGame.ProcessName.Count > 0)
                        {
                            foreach (string pn in localGame.ProcessName)
                            {
                                RegisterAutoDetectedProcess(pn, localGame.Name, localGame.Udp, localGame.Tcp);
                            }
                        }
                    }
                }

                // If none of the new games is in the local list, nothing is logged and no routes
                // are loaded.
                if (gameNames.Count == 0) return;

                // Carregar rotas em paralelo para os novos jogos
                await Task.WhenAll(gamesNeedingRoutes.Select(LoadGameRoutesWithRetry));

                AddLog($"[Auto] Adicionado ao monitoramento em andamento: {string.Join(", ", gameNames)}");

                // Atualizar banner de jogos detectados
                if (DetectedGameLabel != null)
                {
                    // The banner lists every optimized game, not just the new ones, so the games
                    // already shown stay visible.
                    DetectedGameLabel.Text = string.Join(", ", _games.Where(g => g.IsOptimized).Select(g => g.Name));
                    DetectedGameLabel.IsVisible = true;
                }
            });
        }

        private void OnAutoModeDisconnect()
        {
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                if (!connected) return;

                AddLog("[Auto] Desconectando automaticamente — jogos fechados");

                // Desconexão automática de modo auto: garantir caminho de reconnect.
                userRequestedDisconnect = false;

                await Disconnect("auto");
            });
        }

        private void GameSearchBox_TextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
        {
            // Sincronizar os dois campos de busca (principal + admin).
            string searchText = (sender as TextBox)?.Text ?? "";
            // Each box is updated only if it is not the sender. The other box gets the text as
            // typed, so its echo changes nothing; only the filter uses the trimmed text.
            if (GameSearchBox != null && GameSearchBox != sender) GameSearchBox.Text = searchText;
            if (GameSearchBoxAdmin != null && GameSearchBoxAdmin != sender) GameSearchBoxAdmin.Text = searchText;
            FilterGamesUI(searchText.Trim());
        }

        private void FilterGamesUI(string searchText)
        {
            // Mesma GameSearchBox filtra os cards no layout ativo (admin ou usuário).
            if ((_isAdmin ? GamesContainerAdmin : GamesContainer) == null) return;

            // Iterar sobre os cards do layout atualmente ativo
            foreach (var kvp in _gameCards)
            {
                string gameUuid = kvp.Key;
                Border gameCard = kvp.Value;

                // Encontrar o jogo na lista correspondente
                var game = _games.Find(g => g.Uuid == gameUuid);
                if (game != null)
                {
                    // Se não tem texto, mostrar tudo
                    if (string.IsNullOrEmpty(searchText))
                    {
                        gameCard.IsVisible = true;
                    }
                    else
                    {
                        // Filtrar (case insensitive)
                        bool matches = game.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase);
                        gameCard.IsVisible = matches;
                    }
                }
            }
        }

        /// <summary>
        /// Inicia o monitoramento de conexão em uma thread de background.
        /// </summary>
        private void StartConnectionMonitoring()
        {
            monitorConnection = true;
            connectionMonitorThread = new Thread(MonitorConnectionLoop);
            connectionMonitorThread.IsBackground = true;
            connectionMonitorThread.Start();
        }

        private void MonitorConnectionLoop()
        {
            // Gateway atual — sincronizado com _relayGateway durante o loop.
            string currentGateway = _relayGateway ?? "10.0.0.100";
            bool isMultipathActive = false;

            // Contador de heartbeats consecutivos que falharam. Só dispara desconexão após
            // pelo menos 3 ticks sem resposta.
            int missedHeartbeats = 0;

            // Cria UdpClient reutilizável durante todo o monitoramento
            UdpClient heartbeatClient = null;

            try
            {
                heartbeatClient = new UdpClient();
                heartbeatClient.Client.ReceiveTimeout = 1000; // 1s timeout

                IPEndPoint heartbeatEp = new IPEndPoint(IPAddress.Parse(currentGateway), 9988);
                byte[] heartbeatData = System.Text.Encoding.UTF8.GetBytes("PING");

                while (monitorConnection && connected)
                {
                    try
                    {
                        // Em swap gracioso, aguarda o fim da janela de graça sem contar falhas.
                        int msUntilGraceEnds = (int)(_swapGraceUntil - DateTime.UtcNow).TotalMilliseconds;
                        if (msUntilGraceEnds > 0)
                        {
                            Thread.Sleep(Math.Min(msUntilGraceEnds, 3000));
                            missedHeartbeats = 0;
                            continue;
                        }

                        isMultipathActive = _multipathRouter != null && _multipathRouter.IsRunning;

                        // Probe do túnel
                        try
                        {
                            // A missing adapter stops the monitor for good. TriggerDisconnect
                            // handles the UI, and the early return skips the 3 s sleep. Errors
                            // from the probe itself are ignored, so the check only acts on a clean
                            // null result.
                            using var adapterProbe = Service.GetAdapter(configFile);
                            if (adapterProbe == null)
                            {
                                // UI marca connected mas o túnel WG sumiu: desconecta.
                                AddLog("⚠ Túnel ausente enquanto UI marca conectado — forçando reconciliação");
                                _sessionCollector.Log("Estado dessincronizado — adapter WG ausente, forçando disconnect");
                                TriggerDisconnect("Túnel perdido — reconecte");
                                return; // monitor encerrado
                            }
                        }
                        catch { }

                        // Sync gateway quando o relay mudou
                        if (!isMultipathActive
                            && _relayGateway != null
                            && _relayGateway != currentGateway
                            && !string.IsNullOrEmpty(_relayGateway))
                        {
                            currentGateway = _relayGateway;
                            heartbeatEp = new IPEndPoint(IPAddress.Parse(currentGateway), 9988);
                            missedHeartbeats = 0;
                            AddLog("[Monitor] gateway sincronizado: " + currentGateway);
                        }

                        bool heartbeatOk = false;
                        int latencyMs = 0;

                        if (isMultipathActive)
                        {
                            try
                            {
                                using var adapter = Service.GetAdapter(configFile);
                                if (adapter != null)
                                {
                                    var peer = adapter.GetConfiguration().Peers?.FirstOrDefault();
                                    if (peer != null && peer.LastHandshake > DateTime.MinValue)
                                    {
                                        // A handshake younger than 180 s counts as alive. Latency
                                        // comes from the active carrier's average RTT, or 0 when
                                        // there is no carrier.
                                        heartbeatOk = (DateTime.UtcNow - peer.LastHandshake).TotalSeconds < 180;
                                        latencyMs = _multiCarrier?.Active != null
                                            ? (int)Math.Round(_multiCarrier.Active.AvgRttMs)
                                            : 0;
                                    }
                                }
                            }
                            catch { }
                        }
                        else
                        {
                            // Caminho UDP: heartbeat para o gateway atual
                            try
                            {
                                var sw = System.Diagnostics.Stopwatch.StartNew();
                                heartbeatClient.Send(heartbeatData, heartbeatData.Length, heartbeatEp);
                                var remoteEp = new IPEndPoint(IPAddress.Any, 0);
                                // The reply content is ignored; any datagram within the 1 s
                                // ReceiveTimeout counts as a hit. A timeout throws SocketException
                                // and leaves heartbeatOk false.
                                var _ = heartbeatClient.Receive(ref remoteEp);
                                sw.Stop();
                                heartbeatOk = true;
                                latencyMs = (int)sw.ElapsedMilliseconds;
                            }
                            catch (System.Net.Sockets.SocketException)
                            {
                                // Single attempt; segundas tentativas ocorrem no rastreio do missedHeartbeats.
                            }
                        }

                        if (heartbeatOk)
                        {
                            // Reset quando houve resposta
                            missedHeartbeats = 0;

                            // Atualiza ping de forma assíncrona
                            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                if (!_isAdmin && PingDorneTixLabel != null)
                                    PingDorneTixLabel.Text = $"{latencyMs} ms";
                            });
                        }
                        else
                        {
                            missedHeartbeats++;

                            // 1º MISS: tenta de novo antes de decidir.
                            if (missedHeartbeats == 1)
                            {
                                var stage1Ok = false;
                                for (int retry = 0; retry < 2 && !stage1Ok; retry++)
                                {
                                    // Em multipath, o sinal usado é o handshake fresco no peer.
                                    if (isMultipathActive)
                                    {
                                        try
                                        {
                                            using var adapter = Service.GetAdapter(configFile);
                                            var peer = adapter?.GetConfiguration().Peers?.FirstOrDefault();
                                            if (peer != null && peer.LastHandshake > DateTime.MinValue)
                                            {
                                                if ((DateTime.UtcNow - peer.LastHandshake).TotalSeconds < 180)
                                                { stage1Ok = true; break; }
                                            }
                                        }
                                        catch { }
                                        // In multipath mode a stale or missing handshake is also
                                        // counted as a miss before the next try.
                                        missedHeartbeats++;
                                        continue;
                                    }
                                    try
                                    {
                                        heartbeatClient.Send(heartbeatData, heartbeatData.Length, heartbeatEp);
                                        var remoteEp = new IPEndPoint(IPAddress.Any, 0);
                                        var _ = heartbeatClient.Receive(ref remoteEp);
                                        stage1Ok = true;
                                    }
                                    catch (System.Net.Sockets.SocketException) { missedHeartbeats++; }
                                }
                                // One good retry clears the whole count, so a single lost packet
                                // never builds toward a disconnect.
                                if (stage1Ok)
                                {
                                    missedHeartbeats = 0;
                                }
                            }

                            // A partir do 3º: verifica gateway/internet e troca de carrier ou desconecta.
                            if (missedHeartbeats >= 3)
                            {
                                AddLog($"⚠ {missedHeartbeats} heartbeats falharam seguidos — verificando gateway...");
                                _sessionCollector.Log($"Heartbeat: {missedHeartbeats} falhas consecutivas");

                                // Testa o gateway via ICMP — o heartbeat UDP pode falhar por
                                // bloqueio de firewall com o servidor OK.
                                if (PingIcmp(currentGateway))
                                {
                                    AddLog($"✓ Falso positivo — gateway OK, resetando monitor");
                                    _sessionCollector.Log("Falso positivo no heartbeat — resetado");
                                    missedHeartbeats = 0;
                                }
                                else
                                {
                                    // Antes de swap/disconnect, verificar se a internet do usuário caiu.
                                    // ICMP externo: se OK, a internet do usuário está funcionando.
                                    bool userInternetOk = PingIcmp(App.ProbeAddress("203.0.113.10"));

                                    if (!userInternetOk)
                                    {
                                        AddLog($"⚠ Internet do usuário parece offline — aguardando reconexão (até 60s)...");
                                        _sessionCollector.Log("Internet do usuário offline — aguardando 60s (sem swap)");
                                        bool userInternetBack = false;
                                        // Polls every 2 s for 60 seconds, with the same step as
                                        // the sleep, and stops early if the session ends.
                                        for (int extra = 0; extra < 60 && (monitorConnection && connected); extra += 2)
                                        {
                                            Thread.Sleep(2000);
                                            bool back = PingIcmp(App.ProbeAddress("203.0.113.10"));
                                            // Com o ICMP externo mudo, o heartbeat UDP do túnel também conta como recuperação.
                                            bool tunnelBack = !back && TryUdpHeartbeatAsync(currentGateway).GetAwaiter().GetResult();
                                            if (back || tunnelBack)
                                            {
                                                AddLog(back ? "✓ Internet do usuário voltou!" : "✓ Túnel respondeu de novo — conexão recuperada");
                                                _sessionCollector.Log(back ? "Internet do usuário voltou" : "Túnel recuperado via heartbeat UDP (ICMP externo ainda mudo)");
                                                userInternetBack = true;
                                                missedHeartbeats = 0;
                                                break;
                                            }
                                        }

                                        // If the session ended while waiting, no disconnect is
                                        // triggered here, so an ending session is not disconnected
                                        // twice.
                                        if (!userInternetBack && monitorConnection && connected)
                                        {
                                            AddLog("✗ Internet não voltou após 60s — desconectando");
                                            _sessionCollector.Log("Desconexão: internet não voltou após 60s");
                                            TriggerDisconnect("Sua internet ficou offline por mais de 1 minuto. Desconectamos o DorneTix.");
                                            return;
                                        }
                                    }
                                    else if (TryAutoSwap())
                                    {
                                        // After a successful swap the heartbeat target follows the
                                        // new relay gateway. If that gateway is null, the current
                                        // one is kept.
                                        currentGateway = _relayGateway ?? currentGateway;
                                        heartbeatEp = new IPEndPoint(IPAddress.Parse(currentGateway), 9988);
                                        missedHeartbeats = 0;
                                        AddLog($"[Monitor] gateway atualizado pra {currentGateway}");
                                    }
                                    else
                                    {
                                        AddLog("✗ Nenhum carrier disponível — desconectando");
                                        _sessionCollector.Log("Desconexão: nenhum carrier disponível");
                                        TriggerDisconnect("Todos os servidores DorneTix estão fora. Desconectamos para não afetar seu jogo.");
                                        return;
                                    }
                                }
                            }
                        }

                        // Sleep 3s entre heartbeats
                        Thread.Sleep(3000);
                    }
                    catch (ThreadInterruptedException)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        AddLog($"Erro no monitoramento: {ex.Message}");
                        // Unexpected errors are logged and the loop goes on after 3 s. Only an
                        // interrupt or a failed condition ends it.
                        Thread.Sleep(3000);
                    }
                }
            }
            finally
            {
                // Sempre libera o UdpClient mesmo se houver crash ou interrupção
                heartbeatClient?.Close();
                heartbeatClient?.Dispose();
            }
        }

        /// <summary>Ping ICMP síncrono ao host (timeout de 500 ms).
        /// </summary>
        private static bool PingIcmp(string ip)
        {
            try
            {
                using var p = new System.Net.NetworkInformation.Ping();
                var r = p.Send(ip, 500);
                return r.Status == System.Net.NetworkInformation.IPStatus.Success;
            }
            catch { return false; }
        }

        /// <summary>Heartbeat UDP único ao gateway informado; true se houve resposta.
        /// </summary>
        private static async Task<bool> TryUdpHeartbeatAsync(string gateway)
        {
            if (string.IsNullOrEmpty(gateway)) return false;

            return await Task.Run(() =>
            {
                try
                {
                    using var hb = new UdpClient();
                    hb.Client.ReceiveTimeout = 1000;
                    var ep = new IPEndPoint(IPAddress.Parse(gateway), 9988);
                    byte[] d = System.Text.Encoding.UTF8.GetBytes("PING");
                    hb.Send(d, d.Length, ep);
                    var r = new IPEndPoint(IPAddress.Any, 0);
                    var _ = hb.Receive(ref r);
                    return true;
                }
                catch { return false; }
            });
        }

        /// <summary>Espera o túnel ficar pronto: rx novo, handshake WG com rx no peer
        /// ou (sem multipath) resposta ao heartbeat UDP.
        ///
        /// onHalfTime: callback aguardado UMA VEZ quando passada metade do timeout.
        /// </summary>
        private async Task<bool> WaitForTunnelReadyAsync(int timeoutMs, Func<Task>? onHalfTime = null)
        {
            DateTime start = DateTime.UtcNow;
            // The tunnel counts as ready on the first sign of life: received bytes growing from
            // this starting value, a completed handshake with received data, or a heartbeat reply.
            ulong initialRx = _currentRxBytes;
            bool halftimeFired = false;
            while ((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs)
            {
                if (_currentRxBytes > initialRx)
                    return true;
                try
                {
                    using var adapter = Service.GetAdapter(configFile);
                    if (adapter != null)
                    {
                        var peer = adapter.GetConfiguration().Peers?.FirstOrDefault();
                        // Handshake WG completo no peer com rx = tunnel pronto.
                        if (peer != null
                            && peer.LastHandshake > DateTime.MinValue
                            && peer.RxBytes > 0)
                            return true;
                    }
                }
                catch { }

                // The UDP heartbeat is used only when multipath is off, because multipath traffic
                // does not go through the single relay gateway.
                bool udpOk = _multipathRouter == null && await TryUdpHeartbeatAsync(_relayGateway);
                if (udpOk) return true;

                // Half-time check: passado o meio do deadline e ainda nada, chama o callback.
                if (!halftimeFired && onHalfTime != null
                    && (DateTime.UtcNow - start).TotalMilliseconds > (timeoutMs / 2))
                {
                    halftimeFired = true;
                    await onHalfTime();
                }

                // The 300 ms pause plus up to 1 s for the heartbeat means one loop can run past
                // timeoutMs by a little more than a second.
                await Task.Delay(300);
            }
            return false;
        }

        /// <summary>
        /// Desconexão disparada por falha de conexão. Desativa o modo automático,
        /// reabilita os botões Conectar, desconecta e mostra o aviso de desconexão
        /// + toast do tray.
        /// </summary>
        private void TriggerDisconnect(string warningMsg)
        {
            // The status is set at once on the calling thread, while the UI reset and the
            // disconnect are queued to the UI thread.
            UpdateStatus("Conexão perdida");

            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // Clearing the flag first stops the monitor loop from starting another heartbeat
                // round while the disconnect is underway.
                monitorConnection = false;

                // Reverte o modo automático para OFF e desbloqueia a seleção manual de jogos.
                if (_isAutoMode)
                {
                    // _syncingAutoToggle is set while the toggles are changed in code. It is
                    // cleared only after both toggles and their linked controls are updated.
                    _syncingAutoToggle = true;
                    _isAutoMode = false;
                    _autoMode.Stop();
                    if (AutoModeToggle != null) AutoModeToggle.IsChecked = false;
                    if (AutoModeToggleAdmin != null) AutoModeToggleAdmin.IsChecked = false;
                    if (AutoModeMessage != null) AutoModeMessage.IsVisible = false;
                    if (AutoModeMessageAdmin != null) AutoModeMessageAdmin.IsVisible = false;
                    SetGamesListDimmed(false);
                    EnableGameOptimizationButtons(true);
                    if (GameSearchBox != null) GameSearchBox.IsVisible = true;
                    if (GameSearchBoxAdmin != null) GameSearchBoxAdmin.IsVisible = true;
                    _syncingAutoToggle = false;
                }

                // Restaura botão Conectar para "pronto"
                if (ConnectButton != null)
                {
                    ConnectButton.IsEnabled = true;
                    // Limpa overrides de cor — reverte pra cor padrão do estilo
                    ConnectButton.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty);
                    ConnectButton.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty);
                }

                if (ConnectButtonAdmin != null)
                {
                    ConnectButtonAdmin.IsEnabled = true;
                    ConnectButtonAdmin.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty);
                    ConnectButtonAdmin.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty);
                }

                // The warning banner is shown after Disconnect finishes, so it appears with the
                // final disconnected state.
                await Disconnect("connection_lost");

                // Aviso de desconexão + toast do tray.
                if (DisconnectWarningBanner != null) DisconnectWarningBanner.IsVisible = true;
                if (DisconnectWarningText != null) DisconnectWarningText.Text = warningMsg;
                ShowTrayNotification("DorneTix desconectou", warningMsg);
            });
        }

        private void StartMultiCarrierManager()
        {
            _ = Task.Run(async () => await StartMultiCarrierManagerAsync());
        }

        /// <summary>
        /// Cria o MultiCarrierManager da sessão: carrega os relays com a credencial do usuário em
        /// cada um, guarda o adapter do túnel para o peer-swap, liga os eventos, marca o carrier
        /// conectado como ativo e inicia o heartbeat. No multipath, a operadora do usuário vem do
        /// HopCounter.
        /// </summary>
        private async Task StartMultiCarrierManagerAsync()
        {
            try
            {
                var userUuid = _authManager?.CurrentSession?.UserUuid;
                if (string.IsNullOrEmpty(userUuid)) return;

                var relays = await _apiService.GetRelaysAsync();
                var chosenIpByName = relays
                    .Where(r => !string.IsNullOrEmpty(r.name) && !string.IsNullOrEmpty(r.ip) && r.PingMs < int.MaxValue)
                    .GroupBy(r => r.name!)
                    .ToDictionary(g => g.Key, g => g.First().ip!);
                var loaded = await Task.WhenAll(relays
                    .Where(r => !string.IsNullOrEmpty(r.id))
                    .Select(r => LoadRelayWithCredentialAsync(r, userUuid, chosenIpByName)));

                var manager = new MultiCarrierManager(AddLogQuiet) { DirectMode = !_useMultipathMode };
                manager.OnCarriersLoaded += carriers => Avalonia.Threading.Dispatcher.UIThread.Post(() => OnMultiCarrierEndpointsChanged(carriers));
                manager.OnSwitchRequested += OnMultiCarrierProactiveSwap;
                manager.OnScoresUpdated += OnCarriersUpdated;
                _multiCarrierAdapter = Service.GetAdapter(configFile);
                _multiCarrier = manager;
                manager.LoadFromRelays(loaded.Where(x => x.Item1 != null && x.Item2 != null));

                var active = manager.Carriers.FirstOrDefault(c => c.Name == _connectedSpName);
                if (active != null) manager.SetActive(active);
                if (_useMultipathMode && _connectedSpName != null) manager.SetMultipathSp(_connectedSpName);
                manager.Start();

                if (_useMultipathMode)
                {
                    await DetectUserCarrierByHopsAsync(manager.Carriers.Where(c => !MultiCarrierManager.IsSpDirectPublic(c.Name)).ToList());
                }
            }
            catch (Exception ex)
            {
                AddLog($"[MultiCarrier] falha ao iniciar: {ex.Message}");
            }
        }
    }
}
