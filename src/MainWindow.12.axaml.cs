using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading.Tasks;
using PriveVex.Helpers;
using PriveVex.Models;

namespace PriveVex
{
    public partial class MainWindow : Window
    {
        // ================================================================
        // HUB DE JOGOS
        // ================================================================

        private async Task<List<string>> BuildWireGuardAllowedIpsAsync(Relay relay)
        {
            var allowedIps = new List<string>();

            string relayGatewayIp = !string.IsNullOrEmpty(relay.privateIp)
                ? relay.privateIp.Split('/')[0]
                : "10.0.0.100";

            allowedIps.Add($"{relayGatewayIp}/32");
            AddLog($"Gateway do relay (AllowedIP): {relayGatewayIp}/32");

            // Multipath: adiciona os IPs privados dos relays conhecidos.
            if (_useMultipathMode)
            {
                allowedIps.Add("10.99.0.1/32"); // Zenralia (relay principal)
                allowedIps.Add("10.30.0.1/32"); // RJ
                allowedIps.Add("10.40.0.1/32"); // SP
                allowedIps.Add("10.50.0.1/32"); // Miami
                allowedIps.Add("10.20.0.1/32"); // EU
            }

            // Adiciona gateways de TODOS os relays como AllowedIP extra (peer-swap fast)
            try
            {
                var allRelays = await _apiService.GetRelaysAsync();
                // Relays run in parallel; the fetched credentials are never used, and each task
                // returns the relay itself. A failure in any one task faults WhenAll and lands in
                // the catch below, so no extra gateway is added at all.
                var allResults = await Task.WhenAll(allRelays
                    .Where(r => r.IsAuthenticated)
                    .Select(async r =>
                    {
                        var creds = await _credentialService.GetCredentialsForRelayAsync(r.Relay.id);
                        return r.Relay;
                    })
                    .ToList());
                var resolvedRelays = allResults
                    .Where(o => o != null && !string.IsNullOrEmpty(o.privateIp));

                foreach (var r in resolvedRelays)
                {
                    var extraGw = r.privateIp.Split('/')[0];
                    var extraIpEntry = $"{extraGw}/32";
                    if (!allowedIps.Contains(extraIpEntry))
                    {
                        allowedIps.Add(extraIpEntry);
                        AddLog($"Gateway extra (peer-swap): {extraIpEntry} ({r.name})");
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog($"Aviso: falha buscar gateways extras: {ex.Message}");
            }

            var testIps = new List<string>
            {
                "1.1.1.1/32"
            };

            allowedIps.AddRange(testIps);
            AddLog($"IP de referência: 1.1.1.1/32 (para ping nacional)");

            var enabledGames = _games.Where(g => g.IsOptimized).ToList();

            if (enabledGames.Count > 0)
            {
                // The token is refreshed before any route loads so that the parallel loads below
                // all use the same token.
                await RefreshGameManagerToken();

                // Games that already have at least one active route are skipped, so only games
                // without usable routes are fetched again. The loop below reads GameRoute
                // afterwards, so it must wait for these loads to finish.
                var gameTasks = enabledGames
                    .Where(g => g.GameRoute == null || !g.GameRoute.Any(r => r.Active))
                    .ToList()
                    .Select(g => LoadGameRoutesWithRetry(g));
                await Task.WhenAll(gameTasks);

                AddLog($"Adicionando rotas de {enabledGames.Count} jogo(s) ativo(s):");

                int gamesAdded = 0;
                int totalRoutes = 0;

                foreach (var game in enabledGames)
                {
                    if (game.GameRoute == null || game.GameRoute.Count == 0)
                        continue;

                    foreach (var route in game.GameRoute.Where(r => r.Active))
                    {
                        if (string.IsNullOrEmpty(route.IpCidr))
                            continue;

                        // Normaliza múltiplas entradas (CSV/JSON-array)
                        var normalized = NormalizeIpCidr(route.IpCidr);
                        foreach (var ipCidr in normalized)
                        {
                            if (allowedIps.Contains(ipCidr)) continue;

                            allowedIps.Add(ipCidr);
                            totalRoutes++;

                            // Only the first 10 new routes across all games are logged. The
                            // summary below reports the rest, so totalRoutes keeps counting past
                            // 10.
                            if (gamesAdded < 10)
                            {
                                AddLog($"  • {game.Name}: {ipCidr} ({route.Hostname})");
                                gamesAdded++;
                            }
                        }
                    }
                }

                if (totalRoutes > 10)
                {
                    AddLog($"  ... e mais {totalRoutes - 10} rota(s) aplicadas");
                }
            }
            else
            {
                AddLog("Nenhum jogo ativo - apenas relay configurado");
            }

            // === Rotas do Hub de Jogos (servidor privado) ===
            if (_activeHubEntryIds.Count > 0)
            {
                foreach (var hubEntry in _gameHubEntries.Where(h => _activeHubEntryIds.Contains(h.Id)))
                {
                    // AllowedIP do hub privado
                    if (!string.IsNullOrEmpty(hubEntry.PrivateIpCidr))
                    {
                        foreach (var ipCidr in NormalizeIpCidr(hubEntry.PrivateIpCidr))
                        {
                            if (allowedIps.Contains(ipCidr)) continue;
                            allowedIps.Add(ipCidr);
                            AddLog($"  • Hub {hubEntry.ServerName}: {ipCidr} (privado)");
                        }
                    }

                    // Skip se hub é somente privado
                    if (hubEntry.PrivateOnly) continue;

                    // Endpoints públicos do hub; sem lista, usa o endereço de conexão.
                    var endpoints = (hubEntry.Endpoints != null && hubEntry.Endpoints.Count > 0)
                        ? hubEntry.Endpoints
                        : new List<GameHubEndpoint>
                        {
                            new GameHubEndpoint
                            {
                                PublicAddress = hubEntry.ConnectAddress,
                                SkipRedirectRelay = hubEntry.SkipRedirectRelay
                            }
                        };

                    foreach (var ep in endpoints)
                    {
                        if (string.IsNullOrEmpty(ep.PublicAddress)) continue;

                        // Skip se target == relay atual
                        if (!string.IsNullOrEmpty(ep.SkipRedirectRelay) &&
                            relay.name?.ToLowerInvariant().Contains(ep.SkipRedirectRelay.ToLowerInvariant()) == true)
                        {
                            AddLog($"  • Hub {hubEntry.ServerName}: pulando {ep.PublicAddress} (relay atual já é {ep.SkipRedirectRelay})");
                            continue;
                        }

                        try
                        {
                            // The text before the first ':' is taken as the host, so
                            // "play.example:19132" resolves "play.example". A bracketed IPv6
                            // literal would be cut at its first colon.
                            var host = ep.PublicAddress.Split(':')[0];
                            var addrs = await Dns.GetHostAddressesAsync(host);
                            // Only IPv4 results are kept, each as a /32. A DNS failure is logged
                            // per endpoint and does not stop the other endpoints or hubs.
                            foreach (var addr in addrs.Where(a => a.AddressFamily == AddressFamily.InterNetwork))
                            {
                                var entry = $"{addr}/32";
                                if (!allowedIps.Contains(entry))
                                {
                                    allowedIps.Add(entry);
                                    AddLog($"  • Hub {hubEntry.ServerName}: {entry} (público, {host})");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AddLog($"  • Hub {hubEntry.ServerName}: falha ao resolver {ep.PublicAddress}: {ex.Message}");
                        }
                    }
                }
            }

            // Dedup final preservando ordem de inserção
            var seenIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dedupedIps = new List<string>();
            foreach (var ip in allowedIps)
            {
                if (seenIps.Add(ip)) dedupedIps.Add(ip);
            }
            if (dedupedIps.Count < allowedIps.Count)
            {
                AddLog($"[Dedup] {allowedIps.Count - dedupedIps.Count} rotas duplicadas removidas");
            }

            return dedupedIps;
        }

        private async void OnCopyCommandClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            // The command to copy comes from the button's Tag. A non-string or empty Tag does
            // nothing.
            if (btn.Tag is not string command || string.IsNullOrEmpty(command)) return;

            try
            {
                var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(this);
                // The clipboard can be missing when the window has no top level; nothing is copied
                // then, and nothing is logged.
                if (topLevel?.Clipboard is { } clipboard)
                {
                    await clipboard.SetTextAsync(command);
                    AddLog($"Copiado: {command} — cole em Multijogador → Adicionar Servidor");
                }
            }
            catch (Exception ex)
            {
                AddLog($"Erro ao copiar {command}: {ex.Message}");
            }
        }

        private async void OnHubServerButtonClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.Tag is not long hubId) return;

            var hub = _gameHubEntries.FirstOrDefault(h => h.Id == hubId);
            if (hub == null) return;

            // Hub routes are built only when the tunnel is set up, so the user must disconnect
            // first before switching servers.
            if (connected)
            {
                AddLog("⚠ Desconecte para trocar de servidor no Hub de Jogos");
                UpdateStatus("Desconecte para trocar de servidor no Hub");
                return;
            }

            if (!hasActiveSubscription)
            {
                AddLog("⚠ Conexão bloqueada: Assinatura inativa");
                await CheckSubscriptionStatus();
                return;
            }

            // This runs before Connect so that BuildWireGuardAllowedIpsAsync sees the hub when it
            // adds its private and public routes. Entries are never removed here, so earlier hubs
            // stay active.
            _activeHubEntryIds.Add(hub.Id);

            var mobaGame = _games.Find(g => g.Codename == "mobalegends");
            // The game's optimization is turned on and saved before connecting, so that its routes
            // are also included in the allowed list.
            if (mobaGame != null && !mobaGame.IsOptimized)
            {
                mobaGame.IsOptimized = true;
                await _gameManager.UpdateGameOptimizationAsync(mobaGame.Uuid, true);
                await PopulateGamesUI();
            }

            AddLog($"Hub: {hub.ServerName} ativado, conectando...");

            if (HubLayout != null) HubLayout.IsVisible = false;
            ConfigureLayoutForUser(_hubPreviousLayoutWasAdmin);
            _hubViewActive = false;

            // These flags are reset before Connect so the new connection is treated as a hub
            // connection that the user requested.
            userRequestedDisconnect = false;
            _isHubConnection = true;
            await Connect();
        }
    }
}
