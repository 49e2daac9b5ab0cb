using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Interactivity;
using PriveVex.Services;
using PriveVex.Models;
using System.Net;
using System.Net.Sockets;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Threading;
using System.Text.Json;
using Avalonia.Media;

namespace PriveVex;

public partial class MainWindow : Window
{

    //
    // Login & Admin
    //

    private async Task SyncUserActiveGamesAsync()
    {
        // Sincroniza o estado atual dos jogos otimizados com o backend
        try
        {
            // Without a user UUID there is nothing to address the update to, so the sync is
            // skipped instead of sent.
            if (_userData == null || string.IsNullOrEmpty(_userData.Uuid))
            {
                AddLog("⚠ Sincronização ignorada: usuário não identificado");
                return;
            }

            // Monta lista atual de jogos otimizados
            var currentActiveGames = _games
                .Where(g => g.IsOptimized)
                .Select(g => new ApiService.ActiveGame
                {
                    Uuid = g.Uuid,
                    Name = g.Name
                })
                .OrderBy(g => g.Uuid)
                .ToList();

            // Verifica se mudou em comparação com o que já está no backend
            var backendActiveGames = _userData.ActiveGames?
                .Select(ag => ag.Uuid ?? "")
                .Where(uuid => !string.IsNullOrEmpty(uuid))
                .OrderBy(id => id)
                .ToList() ?? new List<string>();

            // Both sides are sorted by UUID, so comparing the sequences means "same set"
            // regardless of order. Duplicate UUIDs still count, so [a, a] differs from [a].
            var currentIds = currentActiveGames.Select(g => g.Uuid).ToList();
            // Backend entries with a null or empty UUID were already dropped, so blank entries
            // alone never force a resync.
            if (currentIds.Count == backendActiveGames.Count &&
                currentIds.SequenceEqual(backendActiveGames))
            {
                AddLog("✓ Jogos favoritos já estão sincronizados com a nuvem");
                return;
            }

            AddLog($"Sincronizando {currentActiveGames.Count} jogo(s) favorito(s) com a nuvem...");
            // On failure _userData.ActiveGames is not changed, so the next call compares against
            // the old state and tries again.
            if (await _apiService.UpdateUserActiveGamesAsync(_userData.Uuid, currentActiveGames))
            {
                AddLog($"✓ Jogos favoritos sincronizados com a nuvem");
            }
            else
            {
                AddLog($"⚠ Erro ao sincronizar jogos com a nuvem");
            }
        }
        catch (Exception ex)
        {
            AddLog($"⚠ Erro ao sincronizar jogos: {ex.Message}");
        }
    }

    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AddLog("Fazendo logout...");

            // Encerrar sessão Hub no servidor
            if (_authManager != null)
            {
                await _authManager.LogoutAsync();
                AddLog("Sessão encerrada com sucesso");
            }

            // The Hub session is closed before the API tokens are cleared, so LogoutAsync can
            // still authenticate its call.
            _apiService.Logout();

            // Reabre janela de login
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var loginWindow = new LoginWindow(_apiService);
                // Substitui MainWindow pela LoginWindow durante o logout
                if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime classicDesktop)
                {
                    // The login window is made the lifetime's MainWindow before this window
                    // closes, so closing the main window does not end a desktop app whose shutdown
                    // depends on it.
                    classicDesktop.MainWindow = loginWindow;
                }
                loginWindow.Show();

                // Fecha MainWindow de verdade
                _isClosingForReal = true;
                Close();
            });
        }
        catch (Exception ex)
        {
            AddLog($"Erro ao fazer logout: {ex.Message}");
        }
    }

    private async void HubButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Remembers which layout was visible, so the back button returns to that one instead
            // of deciding from _isAdmin again.
            _hubPreviousLayoutWasAdmin = _isAdmin;
            if (AdminLayout != null) AdminLayout.IsVisible = false;
            if (UserLayout != null) UserLayout.IsVisible = false;
            if (HubLayout != null) HubLayout.IsVisible = true;
            _hubViewActive = true;
            AddLog("Abrindo Hub de Jogos...");
            await PopulateHubUI();
        }
        catch (Exception ex)
        {
            AddLog($"Erro ao abrir Hub de Jogos: {ex.Message}");
        }
    }

    private void HubBackButton_Click(object sender, RoutedEventArgs e)
    {
        if (HubLayout != null) HubLayout.IsVisible = false;
        ConfigureLayoutForUser(_hubPreviousLayoutWasAdmin);
        _hubViewActive = false;
    }

    private async Task PopulateHubUI()
    {
        try
        {
            // On failure the list falls back to empty, so the cards below render as an empty hub
            // rather than throwing.
            _gameHubEntries = await _apiService.GetGameHubAsync();
        }
        catch (Exception ex)
        {
            AddLog($"Erro ao buscar Hub de Jogos: {ex.Message}");
            _gameHubEntries = new List<GameHubEntry>();
        }

        // Cards of the current model (MainWindow.GameCards.cs); the older renderer is kept out of the build.
        await Dispatcher.UIThread.InvokeAsync(RebuildHubGameCards);
    }

    private async void HubPlay_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is long hubId
            && _gameHubEntries.FirstOrDefault(h => h.Id == hubId)?.GameName is { Length: > 0 } gameName)
        {
            try
            {
                await _apiService.IncrementGamePlayAsync(gameName);
                AddLog($"✅ Play registrado para '{gameName}' (+1)");
                
                // Re-ramba o Hub UI para atualizar a aba do perfil se relevante
                _ = Dispatcher.UIThread.InvokeAsync(() => RedrawHubCards()); 
            }
            catch (Exception ex)
            {
                AddLog($"⚠️ Erro ao registrar play: {ex.Message}");
            }
        }
    }

    /// <summary>Redesenha os cards do Hub com o estado atual.</summary>
    private Task RedrawHubCards() => RebuildHubGameCards();

    private void HubGoToGame_Click(object sender, RoutedEventArgs e)
    {

        if (sender is Button btn && btn.Tag is string url && !string.IsNullOrEmpty(url))
        {
            try
            {
                string finalUrl = url.Contains("://") ? url : "https://" + url;
                // Only http and https are opened; any other scheme is refused before reaching the
                // shell.
                if (!Uri.TryCreate(finalUrl, UriKind.Absolute, out var finalUri) ||
                    (finalUri.Scheme != Uri.UriSchemeHttp && finalUri.Scheme != Uri.UriSchemeHttps))
                {
                    AddLog($"Erro ao abrir {url}: endereço inválido");
                    return;
                }
                // UseShellExecute hands the URL to the system's default browser.
                Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = finalUri.AbsoluteUri,
                    UseShellExecute = true
                });
                AddLog($"Abrindo {url} no navegador...");
            }
            catch (Exception ex)
            {
                AddLog($"Erro ao abrir {url}: {ex.Message}");
            }
        }
    }

    private async void HubCopyAddress_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string addr && !string.IsNullOrEmpty(addr))
        {
            try
            {
                var clipboard = Application.Current?.ApplicationLifetime switch
                {
                    Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime classic => classic.MainWindow?.Clipboard,
                    Avalonia.Controls.ApplicationLifetimes.ISingleViewApplicationLifetime single => TopLevel.GetTopLevel(single.MainView)?.Clipboard,
                    _ => null
                };

                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(addr);
                    AddLog($"Endereço '{addr}' copiado para a área de transferência.");
                }
                else
                {
                    AddLog($"Erro: Área de transferência não encontrada.");
                }
            }
            catch (Exception ex)
            {
                AddLog($"Erro ao copiar: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Retorna o nome do(s) servidor(es) Hub ativos, para exibir no log do monitor.
    /// </summary>
    private string HubStatusSuffix()
    {
        // Returns an empty string when nothing is active, or when no active id matches a loaded
        // entry, so the log line gets no suffix.
        if (_activeHubEntryIds.Count == 0) return "";
        var names = _gameHubEntries
            .Where(h => _activeHubEntryIds.Contains(h.Id))
            .Select(h => h.ServerName)
            .ToList();
        if (names.Count == 0) return "";
        return $" · Hub: {string.Join(", ", names)}";
    }

    private void UpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AddLog("Abrindo gerenciador de atualizações...");
            var updateWindow = new UpdateWindow();
            updateWindow.Show();
        }
        catch (Exception ex)
        {
            AddLog($"Erro ao abrir gerenciador de atualizações: {ex.Message}");
        }
    }

    private void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://discord.gg/INVITE_CODE",
                UseShellExecute = true
            });
            AddLog("Abrindo Discord de suporte no navegador...");
        }
        catch (Exception ex)
        {
            AddLog($"Erro ao abrir Discord de suporte: {ex.Message}");
        }
    }

    //
    // Updates and Version
    //

    /// <summary>
    /// Atualiza o status da conexão na interface com mensagem, ícone e pings opcionais
    /// </summary>
    private void UpdateConnectionStatus(string message, string icon, bool showPingInfo, int ourServerPing = 0, int dorneTixPing = 0)
    {
        // Status updates are ignored while in the admin layout.
        if (_isAdmin) return;

        // Posted to the UI thread and not awaited, so it is safe to call from background threads.
        // The labels are updated after this method returns.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (ConnectionStatusMessage != null)
                ConnectionStatusMessage.Text = message;

            if (ConnectionStatusIcon != null)
                ConnectionStatusIcon.Text = icon;

            if (PingInfoPanel != null)
                PingInfoPanel.IsVisible = showPingInfo;

            if (showPingInfo)
            {
                // A ping of zero or less (-1 means failed) leaves the previous label text in
                // place.
                if (PingOurServerLabel != null && ourServerPing > 0)
                    PingOurServerLabel.Text = $"{ourServerPing} ms";

                if (PingDorneTixLabel != null && dorneTixPing > 0)
                    PingDorneTixLabel.Text = $"{dorneTixPing} ms";
            }
        });
    }

    /// <summary>
    /// Faz ping em um endereço e retorna o tempo de resposta em ms
    /// </summary>
    private async Task<int> PingAddressAsync(string address, int timeout = 100)
    {
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            // A timeout, or any status other than Success, gives -1. A 0 ms round trip returns 0,
            // which callers testing "> 0" count as no reply.
            var reply = await ping.SendPingAsync(App.ProbeAddress(address), timeout);

            if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                return (int)reply.RoundtripTime;
        }
        catch { }

        return -1;
    }

    /// <summary>
    /// Verifica conectividade com internet usando vários servidores conhecidos
    /// </summary>
    private async Task<bool> CheckInternetConnectivity()
    {
        var testServers = new[]
        {
            "203.0.113.10",
            "1.1.1.1",
            "8.8.8.8"
        };

        foreach (var server in testServers)
        {
            AddLog($"Verificando conectividade com internet ({server})...");
            // Servers are tried in order and the first reply wins.
            var ping = await PingAddressAsync(server, 5000);

            if (ping > 0)
            {
                AddLog($"✓ Internet disponível via {server} (ping: {ping}ms)");
                return true;
            }
            AddLog($"✗ Sem resposta de {server}");
        }

        AddLog("✗ Sem conectividade com internet");
        return false;
    }

    //
    // Process Monitor
    //

    //
    // HELPER METHODS - PROCESS MONITOR
    //

    /// <summary>
    /// Inicia monitoramento de todos os processos dos jogos otimizados.
    /// </summary>
    private void StartProcessMonitoring()
    {
        // Limpar monitoramento anterior
        _processMonitor.ClearAll();
        // Both monitors and the shared endpoint set are cleared before games are registered again,
        // so nothing from an earlier session carries over.
        _windivertMonitor.ClearAll();
        _dynamicDetectedEndpoints.Clear();

        // Monitorar todos os jogos otimizados que tenham processos cadastrados
        var optimizedGames = _games.Where(g => g.IsOptimized).ToList();
        foreach (var game in optimizedGames)
        {
            // A game with no process names is logged and never monitored.
            if (game.ProcessName.Count > 0)
            {
                // Registrar cada processo do jogo separadamente, com os protocolos do jogo
                foreach (var processName in game.ProcessName)
                {
                    _processMonitor.AddProcess(processName, game.Name, game.Udp, game.Tcp);
                    _windivertMonitor.AddProcess(processName, game.Name, game.Udp, game.Tcp);
                }
                var protocolos = new List<string>();
                if (game.Udp) protocolos.Add("UDP");
                if (game.Tcp) protocolos.Add("TCP");
                AddLog($"[Monitor] Monitorando processo(s): {string.Join(", ", game.ProcessName)} ({game.Name}) [{string.Join("+", protocolos)}]");
            }
            else
            {
                AddLog($"[Monitor] ⚠ {game.Name} sem processos configurados - não será monitorado");
            }
        }

        // Iniciar monitoramento principal
        if (_processMonitor.IsMonitoring) _processMonitor.Stop();
        // Running monitors are stopped first, so Start never runs on top of a live loop.
        _processMonitor.Start(2000); // Verificar a cada 2 segundos
        
        // Iniciar monitoramento independente (WinDivert)
        if (_windivertMonitor.IsMonitoring) _windivertMonitor.Stop();
        _windivertMonitor.Start();
    }

    /// <summary>
    /// Para o monitoramento de processos, envia endpoints ao backend e limpa estado.
    /// </summary>
    private async Task StopProcessMonitoringAndReport()
    {
        // Parar timer de relatório periódico
        _reportTimer?.Dispose();
        _reportTimer = null;

        _processMonitor.Stop();
        _windivertMonitor.Stop();

        if (_dynamicDetectedEndpoints.Count > 0)
        {
            AddLog($"[Monitor] Sessão encerrada - {_dynamicDetectedEndpoints.Count} endpoint(s) detectado(s) no total");

            // Enviar endpoints para o backend (apenas os que ainda não estão no servidor)
            try
            {
                // Garantir que o token Hub está sincronizado
                if (_authManager != null)
                {
                    // The token is refreshed and copied into the API service before any report
                    // call.
                    await _authManager.EnsureValidTokenAsync();
                    if (!string.IsNullOrEmpty(_authManager.CurrentSession?.Token))
                    {
                        _apiService.SetTokens(_authManager.CurrentSession.Token, _authManager.CurrentSession.RefreshToken);
                    }
                }

                var optimizedGames = _games.Where(g => g.IsOptimized).ToList();
                foreach (var game in optimizedGames)
                {
                    var rawEndpoints = _processMonitor.GetDetectedEndpoints(game.Name);
                    // Endpoints from both monitors are merged; Union removes tuples that both of
                    // them saw.
                    var allEndpoints = rawEndpoints.Union(_windivertMonitor.GetDetectedEndpoints(game.Name)).ToList();
                    if (allEndpoints.Count == 0) continue;

                    // Filtrar apenas IPs que não estão no servidor
                    var newEndpoints = FilterNewEndpoints(game, allEndpoints);
                    if (newEndpoints.Count > 0)
                    {
                        AddLog($"[Monitor] Enviando {newEndpoints.Count} endpoint(s) novos de {game.Name} ({allEndpoints.Count - newEndpoints.Count} já conhecidos)");
                        await _apiService.ReportDetectedGameIpsAsync(game.Uuid, game.Name, newEndpoints);
                    }
                    else
                    {
                        AddLog($"[Monitor] {game.Name}: {allEndpoints.Count} endpoint(s) já conhecidos, nada a enviar");
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog($"[Monitor] Erro ao enviar endpoints ao servidor: {ex.Message}");
            }
        }

        // Limpar estado deste ciclo
        _dynamicDetectedEndpoints.Clear();
        _processMonitor.ClearAll();
        _windivertMonitor.ClearAll();
    }

    /// <summary>
    /// Callback quando o monitor encontra um processo não cadastrado que parece relacionado a um jogo favoritado
    /// </summary>
    private void OnFuzzyCandidateDetected(string gameName, string candidateProcessName, string registeredProcessName)
    {
        // Apenas loga — NÃO tenta corrigir automaticamente; a correção do
        // sis_game.process_name fica a cargo do admin, depois de confirmar
        // se o candidato é realmente o executável do jogo favoritado.
        AddLogQuiet($"[Monitor] 🔍 candidato não cadastrado pra revisão: processo '{candidateProcessName}' parece relacionado ao jogo favoritado '{gameName}' (cadastrado hoje: '{registeredProcessName}') -- se for o exe certo, corrigir sis_game.process_name no catálogo");
    }

    /// <summary>
    /// Callback quando o monitor detecta endpoints de um jogo.
    /// Adiciona IPs sem rota ao túnel e agenda o relatório ao backend.
    /// </summary>
    private void OnGameEndpointsDetected(string gameName, string processName, List<(string Ip, int Port, string Protocol)> newEndpoints)
    {
        // Verificar quais endpoints já estão no servidor
        var game = _games.FirstOrDefault(g => g.Name == gameName);
        var knownRoutes = game?.GameRoute?.Where(r => r.Active).Select(r => r.IpCidr).ToList() ?? new List<string>();

        // Calcular IPs atuais já com rota adicionada (para não duplicar)
        var currentRouteIps = _multipathRouter?.CurrentRoutes
            .Select(r => r.Substring(0, r.LastIndexOf(':')))
            .ToHashSet() ?? new HashSet<string>();

        // Filtrar endpoints que precisam de rota IMEDIATA: IP não conhecido E sem rota ativa
        var endpointsNeedingRoute = newEndpoints
            .Where(ep => !IsIpCoveredByRoutes(ep.Ip, knownRoutes) && !currentRouteIps.Contains(ep.Ip) && !_dynamicDetectedEndpoints.Contains(ep))
            .ToList();

        // Nothing is new here, so the report timer below is not reset and a steady stream of
        // already-routed packets never postpones the report.
        if (endpointsNeedingRoute.Count == 0)
            return;

        // Marcar todos os novos endpoints como detectados
        foreach (var ep in endpointsNeedingRoute)
            _dynamicDetectedEndpoints.Add(ep);

        // Records when the last new address arrived; the report timer below is restarted from this
        // same moment.
        _lastNewIpTime = DateTime.Now;

        // Adiciona LIVE no túnel (só vale se o túnel já estiver de pé -- o guard
        // de connected e a flag por-IP de "já aplicado" estão dentro do metodo).
        TryAddLiveAllowedIPs(endpointsNeedingRoute.Select(ep => ep.Ip).Distinct());

        // Resetar timer de 1 minuto para reportar ao backend (agrupa IPs novos)
        _reportTimer?.Dispose();
        // One-shot debounce: each new batch discards the pending timer and schedules a single
        // report 60 s later, so a burst of detections produces one call. The callback runs on a
        // thread-pool thread, not the UI thread.
        _reportTimer = new Timer(_ => ReportDetectedIpsToBackend(), null, 60_000, Timeout.Infinite);
    }

    /// <summary>
    /// Adiciona IPs novos no túnel sem reconectar (AllowedIPs do peer e rotas de OS).
    /// Se algo falhar, os IPs entram no próximo reconnect.
    /// </summary>
    private void TryAddLiveAllowedIPs(IEnumerable<string> ips)
    {
        // Só vale se o túnel já estiver de pé -- se não, o próximo reconnect pega.
        if (!connected)
        {
            AddLog($"[LiveRoute] ⚠ ignorado -- connected=false no momento da detecção (túnel ainda não confirmado ativo?)");
            return;
        }

        try
        {
            // Addresses already pushed live are skipped, so repeated detections of the same IP
            // never call AddAllowedIPs twice.
            var fresh = ips.Where(ip => !_liveAppliedAllowedIps.Contains(ip)).ToList();
            if (fresh.Count == 0) return;

            // The adapter is disposed at the end of this method; a fresh one is fetched on every
            // call.
            using var adapter = Tunnel.Service.GetAdapter(configFile);
            if (adapter == null)
            {
                AddLog($"[LiveRoute] ⚠ ignorado -- Tunnel.Service.GetAdapter(\"{configFile}\") retornou null pra {fresh.Count} IP(s) novo(s)");
                return;
            }

            var parsed = new List<(IPAddress ip, byte prefix)>();
            foreach (var s in fresh)
            {
                if (IPAddress.TryParse(s, out var addr))
                {
                    // Each address becomes a single-host entry: /32 for IPv4, /128 for IPv6.
                    var prefix = addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? (byte)128 : (byte)32;
                    parsed.Add((addr, prefix));
                }
            }
            // Strings that fail to parse are dropped silently; this log fires only when every
            // string failed.
            if (parsed.Count == 0)
            {
                AddLog($"[LiveRoute] ⚠ ignorado -- nenhum dos {fresh.Count} IP(s) passou em IPAddress.TryParse: {string.Join(", ", fresh)}");
                return;
            }

            // The OS routes are added only after the peer accepts the AllowedIPs; when this call
            // fails, no route is added and no IP is marked as applied.
            if (adapter.AddAllowedIPs(parsed))
            {
                // Adiciona rotas de OS -- sem elas, mesmo com o AllowedIP do peer no túnel,
                // pacotes pra esse IP saem pela rota atual (default gateway / multi-path)
                // e NÃO passam pelo nosso peer.
                int osRouteCount = 0;
                foreach (var p in parsed)
                {
                    if (adapter.AddRoute(p.ip, p.prefix))
                        osRouteCount++;
                    else
                        AddLog($"[LiveRoute] rota de OS falhou pra {p.ip} — pacote pode sair fora do túnel");
                }
                // Marcar como aplicado ANTES do próximo reconnect zerar a flag.
                foreach (var ip in fresh) _liveAppliedAllowedIps.Add(ip);
                AddLog($"[LiveRoute] +{parsed.Count} IP(s) no túnel sem reconectar ({osRouteCount} rota(s) de OS): {string.Join(", ", parsed.Select(p => p.ip.ToString()))}");
                // The null-forgiving operator assumes the session collector exists whenever the
                // tunnel is connected; a null here is caught by the handler below and logged as an
                // error.
                _sessionCollector!.Log($"LiveRoute add: {string.Join(",", parsed.Select(p => p.ip))} os_routes={osRouteCount}/{parsed.Count}");
            }
            else
            {
                AddLog($"[LiveRoute] AddAllowedIPs falhou pra {parsed.Count} IP(s) — vão entrar no próximo reconnect");
            }
        }
        catch (Exception ex)
        {
            AddLog($"[LiveRoute] erro: {ex.Message}");
        }
    }

    /// <summary>
    /// Verifica se um IP já consta nas rotas conhecidas (ex: "52.11.83.8" ou "52.11.83.8/32")
    /// </summary>
    private static bool IsIpCoveredByRoutes(string ip, List<string> routes)
    {
        foreach (var route in routes)
        {
            if (string.IsNullOrEmpty(route)) continue;
            // A single IpCidr value can hold several entries separated by commas, semicolons or
            // spaces.
            var parts = route.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var cidr = part.Trim();
                // Match exato
                if (cidr == ip + "/32" || cidr == ip)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Filtra endpoints que já estão no servidor (IPs conhecidos + rotas ativas).
    /// Apenas endpoints novos serão enviados ao backend.
    /// </summary>
    private static List<(string Ip, int Port, string Protocol)> FilterNewEndpoints(SisGame game, List<(string Ip, int Port, string Protocol)> endpoints)
    {
        // Se o jogo não tem rotas/IPs cadastrados, tudo é novo
        if (game.GameRoute == null || game.GameRoute.Count == 0)
            return endpoints;

        // Coletar IPs conhecidos das rotas ativas
        var knownIps = new HashSet<string>();
        foreach (var route in game.GameRoute)
        {
            if (string.IsNullOrEmpty(route.IpCidr)) continue;
            // Extrair IP sem prefixo CIDR (ex: "52.11.83.8/32" → "52.11.83.8")
            var parts = route.IpCidr.Split('/');
            var ip = parts[0].Trim();
            if (!string.IsNullOrEmpty(ip))
                knownIps.Add(ip);
        }

        // Retornar apenas endpoints cujo IP ainda não está no servidor
        return endpoints.Where(e => !knownIps.Contains(e.Ip)).ToList();
    }

    /// <summary>
    /// Reporta IPs dinâmicos detectados ao backend (1 minuto após o último IP novo).
    /// Apenas endpoints novos (que não estão no servidor) são enviados.
    /// </summary>
    private void ReportDetectedIpsToBackend()
    {
        // _dynamicDetectedEndpoints only gates the report. What is actually sent comes from the
        // monitors' per-game lists, which may hold endpoints that already had routes.
        if (_dynamicDetectedEndpoints.Count == 0)
            return;

        var optimizedGames = _games.Where(g => g.IsOptimized).ToList();
        foreach (var game in optimizedGames)
        {
            var rawEndpoints = _processMonitor.GetDetectedEndpoints(game.Name);
            var allEndpoints = rawEndpoints.Union(_windivertMonitor.GetDetectedEndpoints(game.Name)).ToList();
            if (allEndpoints.Count == 0) continue;

            var newEndpoints = FilterNewEndpoints(game, allEndpoints);
            if (newEndpoints.Count > 0)
            {
                AddLog($"[Monitor] Enviando {newEndpoints.Count} endpoint(s) novos de {game.Name} ({allEndpoints.Count - newEndpoints.Count} já conhecidos)");
                // Fire-and-forget: failures are not observed here, and the fallback file below is
                // deleted before these calls finish.
                _ = _apiService.ReportDetectedGameIpsAsync(game.Uuid, game.Name, newEndpoints);
            }
            else
            {
                AddLog($"[Monitor] {game.Name}: todos endpoints já conhecidos, nada a enviar");
            }
        }

        // Limpar arquivo de fallback após o relatório
        try
        {
            // Removes the crash fallback even when a report call later fails, so those endpoints
            // are not resent from disk.
            var fallbackPath = Path.Combine(AppContext.BaseDirectory, "Config", "pending_endpoints.json");
            if (File.Exists(fallbackPath)) File.Delete(fallbackPath);
        }
        catch { }
    }

    /// <summary>
    /// Salva endpoints pendentes em arquivo como fallback caso o app caia sem reportar.
    /// </summary>
    private void SavePendingEndpointsToDisk()
    {
        // The file is written only when at least one game has endpoints; an earlier file is
        // otherwise left as it is.
        if (_dynamicDetectedEndpoints.Count == 0) return;

        try
        {
            var optimizedGames = _games.Where(g => g.IsOptimized).ToList();
            var pending = new List<PendingGameEndpoints>();

            foreach (var game in optimizedGames)
            {
                var rawEndpoints = _processMonitor.GetDetectedEndpoints(game.Name);
                var allEndpoints = rawEndpoints.Union<(string Ip, int Port, string Protocol)>(_windivertMonitor.GetDetectedEndpoints(game.Name)).ToList();
                if (allEndpoints.Count == 0) continue;

                pending.Add(new PendingGameEndpoints
                {
                    GameUuid = game.Uuid,
                    GameName = game.Name,
                    Endpoints = allEndpoints.Select(e => new PendingEndpoint
                    {
                        Ip = e.Ip,
                        Port = e.Port,
                        Protocol = e.Protocol
                    }).ToList()
                });
            }

            if (pending.Count > 0)
            {
                var fallbackPath = Path.Combine(AppContext.BaseDirectory, "Config", "pending_endpoints.json");
                var json = JsonSerializer.Serialize(pending);
                // Overwrites any previous file wholesale, with every endpoint per game and no
                // filtering against known routes.
                File.WriteAllText(fallbackPath, json);
            }
        }
        catch { }
    }
}
