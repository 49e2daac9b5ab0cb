/*
 * Runs the main window's session work: it connects and disconnects the tunnel from the connect
 * button, rebuilds the tunnel config when game routes change, keeps the auth token in step across
 * the auth manager, API service and game manager, and reports session logs. Session logs follow
 * one lifecycle. StartSessionPersistTimer saves a snapshot locally every minute and creates or
 * updates a server record whose id is kept in _currentSessionLogUuid. StartHeartbeatTimer pings
 * that record every 15 seconds, and SubmitSessionLog stops both timers and sends the final
 * payload, leaving unsent snapshots for FlushPendingSessionLogsAsync. Log lines go through AddLog,
 * and UI changes are marshalled to the UI thread through the dispatcher.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;
using PriveVex.Models;
using PriveVex.Services;
using Tunnel;
using Tunnel.Driver;
using Velopack;
using Velopack.Sources;

namespace PriveVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Pipes the given script to PowerShell through standard input ("-Command -" reads the
        /// commands from stdin) and returns the integer the script prints. Closing stdin marks the
        /// end of the script, and the wait is capped at 10 seconds. A failed start, any exception,
        /// or output that is not a single integer all give 0, so a caller cannot tell a count of
        /// zero from a failure.
        /// </summary>
        private int RunOrphanCountAndFlush(string script)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -Command -",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                using var proc = Process.Start(psi);
                if (proc == null) return 0;
                proc.StandardInput.Write(script);
                proc.StandardInput.Close();
                proc.WaitForExit(10_000);
                // Output such as " 3\r\n" trims to "3" and parses to 3, while text with anything
                // beside the number makes TryParse fail and yields 0.
                var output = proc.StandardOutput.ReadToEnd().Trim();
                return int.TryParse(output, out var r) ? r : 0;
            }
            catch { return 0; }
        }

        private void DiagnoseConflictingRoutes()
        {
            // Diag usado após falha de rota: lista rotas 10.x e 1.1.1.1/32 via Get-NetRoute.
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"Get-NetRoute | Where-Object { $_.DestinationPrefix -like '10.*' -or $_.DestinationPrefix -eq '1.1.1.1/32' } | Select-Object DestinationPrefix, InterfaceAlias, InterfaceIndex, NextHop | Format-Table -AutoSize | Out-String -Width 200\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                using var proc = Process.Start(psi);
                if (proc == null) return;
                // Stderr is drained in the background and stdout read before the wait, so a long
                // listing cannot fill a pipe and leave the process blocked on it.
                proc.BeginErrorReadLine();
                var output = proc.StandardOutput.ReadToEnd().Trim();
                proc.WaitForExit(5000);
                if (string.IsNullOrEmpty(output))
                {
                    AddLog("[Diag] nenhuma rota 10.x ou 1.1.1.1 encontrada na tabela");
                }
                else
                {
                    // Splitting on '\n' leaves the '\r' of each Windows line ending in place, and
                    // the TrimEnd below removes it before logging.
                    var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    AddLog($"[Diag] {lines.Length} rota(s) potencialmente conflitantes:");
                    // At most 20 lines are logged, and the rest are summed up in one line.
                    foreach (var line in lines.Take(20))
                    {
                        AddLog("[Diag] " + line.TrimEnd());
                    }
                    if (lines.Length > 20)
                    {
                        // With 27 lines, 20 are logged one by one and this line reports the other
                        // 7.
                        AddLog($"[Diag] ... e mais {lines.Length - 20} rota(s)");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors end up in the log only; the caller never sees an exception from this
                // diagnostic.
                AddLog($"[Diag] erro: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true when any of the last 20 lines of the shared ring log contains either of two
        /// text markers, compared case-insensitively. Any exception while reading the log gives
        /// false, so a read error looks like no conflict.
        /// </summary>
        private bool HasRouteConflictInLog()
        {
            // Lê o tail do log direto do ring compartilhado com o Tunnel.
            try
            {
                // Starting from CursorAll reads the whole shared ring, and only the last 20 lines
                // are checked.
                uint cursor = Tunnel.Ringlogger.CursorAll;
                var logLines = log.FollowFromCursor(ref cursor)
                    .TakeLast(20);
                return logLines.Any(l => l.Contains("unable to set routes", StringComparison.OrdinalIgnoreCase)
                                      || l.Contains("O objeto", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        private static string FormatEndpoint(string ip, int port) =>
            ip.Contains(':') ? $"[{ip}]:{port}" : $"{ip}:{port}";

        /// <summary>
        /// Refreshes the GameManager's auth token.
        /// </summary>
        private async Task<bool> RefreshGameManagerToken(bool forceRefresh = false)
        {
            // Without a session there is nothing to refresh, so this returns false before the lock
            // is taken.
            if (_authManager == null || _authManager.CurrentSession == null)
                return false;

            // Unless a refresh is forced, sync GameManager with ApiService's current token.
            if (!forceRefresh)
            {
                // The non-forced path makes no server call. It copies ApiService's token, or the
                // session token when ApiService has none, into GameManager and returns true. Only
                // when both are empty does it fall through to a real refresh.
                var apiTokenSync = _apiService.GetAuthToken() ?? _authManager.CurrentSession.Token;
                if (!string.IsNullOrEmpty(apiTokenSync))
                {
                    _gameManager.SetAuthToken(apiTokenSync);
                    return true;
                }
            }

            // The semaphore serializes refreshes so that several callers, such as route loads for
            // several games, do not each send a refresh request. The finally block releases it on
            // every return path.
            await _tokenRefreshLock.WaitAsync();
            try
            {
                // Dentro do lock: revalida — se outro caller acabou de forçar refresh
                // dos mesmos tokens, apenas reaplica o token já válido em vez de
                // chamar o refresh de novo.
                if ((DateTime.UtcNow - _lastForcedTokenRefreshAt).TotalSeconds < 5)
                {
                    var recent = _apiService.GetAuthToken();
                    if (!string.IsNullOrEmpty(recent))
                    {
                        _gameManager.SetAuthToken(recent);
                        return true;
                    }
                }
                // Without a refresh token the method returns false silently; the expiry message
                // below is not shown in this case.
                var refreshToken = _authManager.CurrentSession.RefreshToken;
                if (string.IsNullOrEmpty(refreshToken))
                    return false;

                var refreshResult = await _apiService.RefreshTokenAsync(refreshToken);

                if (refreshResult.IsSuccess && !string.IsNullOrEmpty(refreshResult.Token))
                {
                    // On success the new token is written to all three holders: the session,
                    // GameManager and ApiService. If the response has no new refresh token, the
                    // old one is kept. The timestamp opens the 5-second window checked above, so a
                    // caller that waited on the lock and gets in 2 seconds later reuses this
                    // token.
                    _authManager.CurrentSession.Token = refreshResult.Token;
                    _authManager.CurrentSession.RefreshToken = refreshResult.RefreshToken ?? refreshToken;
                    _gameManager.SetAuthToken(refreshResult.Token);
                    _apiService.SetTokens(refreshResult.Token, _authManager.CurrentSession.RefreshToken);
                    _lastForcedTokenRefreshAt = DateTime.UtcNow;

                    return true;
                }

                // A failed response, or one without a token, is treated as an expired session. The
                // user is told both in the log and by a tray notification.
                AddLog("⚠ Sessão expirada. Faça login novamente.");
                ShowTrayNotification("DorneTix", "Sua sessão expirou. Abra o app e faça login novamente.");
                return false;
            }
            finally
            {
                _tokenRefreshLock.Release();
            }
        }

        /// <summary>
        /// Makes at most two attempts to load a game's routes, with a forced token refresh between
        /// them when the first attempt finds no routes or throws. Loaded routes replace
        /// game.GameRoute. If both attempts fail, the game keeps whatever routes it already had and
        /// only a log line records the failure.
        /// </summary>
        private async Task LoadGameRoutesWithRetry(PriveVex.Models.SisGame game)
        {
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    var loadedGame = await _gameManager.LoadGameWithRoutesAsync(game.Uuid);
                    // A null game, a null route list and an empty list all count as a failed
                    // attempt.
                    if (loadedGame?.GameRoute != null && loadedGame.GameRoute.Count > 0)
                    {
                        game.GameRoute = loadedGame.GameRoute;
                        // The logged count includes only active routes, while the check above
                        // accepts any non-empty list.
                        AddLog($"  ✓ {game.GameRoute.Count(r => r.Active)} rota(s) carregada(s) para {game.Name}");
                        break;
                    }

                    if (attempt == 1)
                    {
                        AddLog($"  ⚠ Não foi possível carregar rotas para {game.Name}, renovando token...");
                        await RefreshGameManagerToken(forceRefresh: true);
                        // Retry immediately after forced refresh.
                        continue;
                    }

                    AddLog($"  ⚠ Nenhuma rota encontrada para {game.Name}");
                }
                catch (Exception ex)
                {
                    if (attempt == 1)
                    {
                        AddLog($"  ⚠ Falha ao carregar rotas de {game.Name}, renovando token...");
                        // No continue is needed here: the catch ends the first iteration and the
                        // loop goes on to attempt 2.
                        await RefreshGameManagerToken(forceRefresh: true);
                    }
                    else
                    {
                        AddLog($"  ⚠ Erro ao carregar rotas de {game.Name}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Ends the session log. It freezes the collector with the reason and the final byte
        /// counters, stops the persist and heartbeat timers so no new ticks start, and saves the
        /// final payload locally. It then sends the payload to the server, preferring to update the
        /// record created during the session.
        /// </summary>
        private async Task SubmitSessionLog(string reason)
        {
            try
            {
                _sessionCollector.Stop(reason, (long)_currentRxBytes, (long)_currentTxBytes);
                StopSessionPersistTimer();
                StopHeartbeatTimer();

                var ver = typeof(MainWindow).Assembly.GetName().Version;
                var appVer = ver != null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "unknown";
                var payload = _sessionCollector.BuildPayload(appVer);

                // The snapshot is saved before any network call, so a failed send still leaves the
                // payload on disk.
                _sessionPersister.PersistSnapshot(payload);

                AddLog("Enviando log de sessao (" + reason + ")...");

                bool ok;
                // If the persist timer already created a server record, that record is updated. If
                // the update fails, the payload is submitted as a new log instead.
                if (!string.IsNullOrEmpty(_currentSessionLogUuid))
                {
                    ok = await _apiService.UpdateSessionLogAsync(_currentSessionLogUuid, payload);
                    if (!ok)
                        ok = await _apiService.SubmitSessionLogAsync(payload, null);
                }
                else
                {
                    ok = await _apiService.SubmitSessionLogAsync(payload, null);
                }
                // The record id is cleared whatever the result, so the next session's persist
                // timer creates a new record rather than updating this one.
                _currentSessionLogUuid = null;

                if (ok)
                {
                    // Only a confirmed send marks the saved snapshot as sent; otherwise it stays
                    // pending for the next flush.
                    _sessionPersister.MarkSent();
                }
                else
                {
                    AddLog("Envio falhou — log de sessao salvo, sera reenviado na proxima inicializacao");
                }
            }
            catch (Exception ex)
            {
                // An exception after PersistSnapshot skips MarkSent, so the snapshot stays
                // unmarked just as it would after a failed send.
                AddLog("Erro ao enviar log de sessao: " + ex.Message);
            }
        }

        /// <summary>
        /// Begins a persisted session. One minute after the call, and every minute after that, it
        /// builds a payload, saves it locally, and mirrors it to the server in the background. The
        /// first tick creates the server record and stores its id. Later ticks update that record,
        /// and a failed update creates a new record whose id replaces the old one.
        /// </summary>
        private void StartSessionPersistTimer()
        {
            _sessionPersister.BeginSession();

            // Disposing any earlier timer keeps a repeated call from leaving two persist timers
            // running.
            _sessionPersistTimer?.Dispose();
            _sessionPersistTimer = new Timer(_ =>
            {
                try
                {
                    var ver = typeof(MainWindow).Assembly.GetName().Version;
                    var appVer = ver != null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "unknown";
                    var payload = _sessionCollector.BuildPayload(appVer);
                    _sessionPersister.PersistSnapshot(payload);

                    // The network work runs fire-and-forget on the thread pool, so the timer
                    // callback returns right after the local save. Exceptions from the server
                    // calls are swallowed, and the next tick tries again.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(_currentSessionLogUuid))
                            {
                                // This id is what the heartbeat timer and SubmitSessionLog read to
                                // address the server record.
                                _currentSessionLogUuid = await _apiService.CreateSessionLogAsync(payload);
                            }
                            else if (!await _apiService.UpdateSessionLogAsync(_currentSessionLogUuid, payload))
                            {
                                _currentSessionLogUuid = await _apiService.CreateSessionLogAsync(payload);
                            }
                        }
                        catch { }
                    });
                }
                catch { }
            }, null, 60000, 60000);
        }

        /// <summary>
        /// Disposing stops future ticks, and clearing the field lets StartSessionPersistTimer
        /// create a new timer later.
        /// </summary>
        private void StopSessionPersistTimer()
        {
            _sessionPersistTimer?.Dispose();
            _sessionPersistTimer = null;
        }

        /// <summary>
        /// Every 15 seconds, starting 15 seconds after the call, sends the latest national and
        /// server ping values for the current session record. Ticks are skipped while no record id
        /// is stored, so no heartbeat goes out before the persist timer has created a record.
        /// </summary>
        private void StartHeartbeatTimer()
        {
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = new Timer(_ =>
            {
                if (string.IsNullOrEmpty(_currentSessionLogUuid))
                    return;
                // The id and both ping values are captured before the background task starts, so
                // the call uses one consistent set even if the fields change meanwhile.
                var uuid = _currentSessionLogUuid;
                var pingNacional = _sessionCollector.LastPingNacional;
                var pingDornetix = _sessionCollector.LastPingDornetix;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _apiService.HeartbeatSessionLogAsync(uuid, pingNacional, pingDornetix);
                    }
                    catch { }
                });
            }, null, 15000, 15000);
        }

        private void StopHeartbeatTimer()
        {
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
        }

        /// <summary>
        /// Passes each pending snapshot to the persister's flush, which sends it with
        /// SubmitSessionLogAsync; the callback logs why a send failed, under the [Persister] tag.
        /// If the whole flush fails, the error is logged and swallowed so the caller continues.
        /// </summary>
        private async Task FlushPendingSessionLogsAsync()
        {
            try
            {
                await _sessionPersister.FlushPendingAsync(async payload =>
                    await _apiService.SubmitSessionLogAsync(payload, m => AddLog($"[Persister] motivo: {m}")));
            }
            catch (Exception ex)
            {
                AddLog($"[Persister] erro no flush inicial: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the WireGuard config text for a relay and the user's credential. The allowed IPs
        /// come from GetAllowedIPsForConfig. The endpoint is the given override if there is one,
        /// otherwise the relay's chosen IP (or its public IP when none was chosen) plus the relay's
        /// port, which must then be non-null.
        /// </summary>
        private async Task<string> generateNewConfig(
            PriveVex.Models.Relay relay,
            PriveVex.Models.UserCredential userCredential,
            string? endpointOverride = null)
        {
            log.Write($"Generating config for relay: {relay.name ?? relay.uuid}");

            var allowedIPsList = await GetAllowedIPsForConfig(relay);

            var endpoint = endpointOverride
                ?? FormatEndpoint(relay.ChosenEndpointIp ?? relay.publicIp, relay.port!.Value);

            var config = new WireGuardConfig
            {
                PrivateKey = userCredential.privateKey,
                PublicKey = userCredential.publicKey,
                ServerPublicKey = relay.publicKey,
                Endpoint = endpoint,
                Address = userCredential.userLocalIp,
                DNS = relay.dns,
                AllowedIPs = allowedIPsList.ToArray(),
                MTU = 1380
            };
            
            // Keys are logged cut to at most 20 characters; Math.Min keeps Substring in range when
            // a key is shorter.
            AddLog($"Cliente PublicKey: {userCredential.publicKey.Substring(0, Math.Min(20, userCredential.publicKey.Length))}...");
            AddLog($"Cliente Local IP: {userCredential.userLocalIp}");
            AddLog($"Servidor: {endpoint}");
            AddLog($"Servidor PublicKey: {relay.publicKey.Substring(0, Math.Min(20, relay.publicKey.Length))}...");
            AddLog($"DNS: {relay.dns}");
            AddLog($"Região: {relay.region ?? "N/A"}");
            AddLog($"Total de AllowedIPs: {allowedIPsList.Count}");
            
            return config.ToString();
        }

        /// <summary>
        /// Starts a silent subscription check every minute, with the first check one minute after
        /// the call. A call while the timer exists does nothing, so only one recheck timer runs
        /// until StopSubscriptionRecheckTimer clears the field.
        /// </summary>
        private void StartSubscriptionRecheckTimer()
        {
            if (_subscriptionRecheckTimer != null)
                return;

            AddLog("Vou continuar verificando sua assinatura a cada 1 minuto...");

            _subscriptionRecheckTimer = new Timer(async _ =>
            {
                // The async lambda returns to the timer at its first await, so the timer cannot
                // stop a slow check from overlapping the next tick; this flag skips any tick that
                // arrives while a check is still running.
                if (_subscriptionRecheckRunning)
                    return;
                _subscriptionRecheckRunning = true;
                try
                {
                    await CheckSubscriptionStatusAsync(silencioso: true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MainWindow] Recheck de assinatura falhou: {ex.Message}");
                }
                finally
                {
                    _subscriptionRecheckRunning = false;
                }
            }, null, 60000, 60000);
        }

        private void StopSubscriptionRecheckTimer()
        {
            _subscriptionRecheckTimer?.Dispose();
            _subscriptionRecheckTimer = null;
        }

        /// <summary>
        /// Shrinks the scroll area around the game list while an alert is shown. In the admin
        /// layout it goes from 300 to 160, and in the user layout from 400 to 260. Only the layout
        /// that matches _isAdmin is changed, and a container without a ScrollViewer parent is left
        /// as it is.
        /// </summary>
        private void AdjustGamesContainerHeight(bool alertVisible)
        {
            if (_isAdmin)
            {
                var adminScroll = GamesContainerAdmin?.Parent as ScrollViewer;
                if (adminScroll != null)
                    adminScroll.Height = alertVisible ? 160 : 300;
            }
            if (!_isAdmin)
            {
                var userScroll = GamesContainer?.Parent as ScrollViewer;
                if (userScroll != null)
                    userScroll.Height = alertVisible ? 260 : 400;
            }
        }

        /// <summary>
        /// Opens the customer-area page in the default browser. UseShellExecute hands the address
        /// to the shell, and a failure is logged instead of thrown.
        /// </summary>
        private void SubscribeButton_Click(object? sender, RoutedEventArgs? e)
        {
            try
            {
                // Abrir o link da área do cliente
                var psi = new ProcessStartInfo
                {
                    FileName = "https://dornetix.example/cliente-area",
                    UseShellExecute = true
                };
                Process.Start(psi);
                
                AddLog("Abrindo página de assinatura no navegador...");
            }
            catch (Exception ex)
            {
                AddLog($"Erro ao abrir navegador: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles the single connect button in three states: while connected it disconnects, while
        /// connecting it ends the reconnect wait, and when idle it connects. Without an active
        /// subscription, a click only triggers a fresh status check.
        /// </summary>
        private async void ConnectButton_Click(object? sender, RoutedEventArgs e)
        {
            // Não permitir conectar se não tem assinatura ativa
            if (!hasActiveSubscription)
            {
                AddLog("⚠ Conexão bloqueada: Assinatura inativa");
                await CheckSubscriptionStatusAsync();
                return;
            }

            if (connected)
            {
                // Marca intenção de disconnect do usuário.
                userRequestedDisconnect = true;
                // Se auto mode está ativo, desativa e re-habilita a lista
                if (_isAutoMode)
                {
                    // Auto mode is turned off before Disconnect runs, restoring the toggles,
                    // messages, game list and search boxes in both layouts. _syncingAutoToggle
                    // stays true for the whole span of these changes.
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
                    AddLog("[Auto] Modo automático desativado pelo usuário");
                }
                await Disconnect("manual");
            }
            else if (_isConnecting)
            {
                // Sem conexão, o botão só fica clicável ("DESCONECTAR") na espera da reconexão
                // automática: o clique encerra essa espera.
                userRequestedDisconnect = true;
            }
            else
            {
                // A fresh connect clears the earlier disconnect intent and the hub flag before
                // Connect runs.
                userRequestedDisconnect = false;
                _isHubConnection = false;
                await Connect();
            }
        }

        /// <summary>
        /// Returns true when an adapter for configFile already exists and logs that an active
        /// tunnel was found. The adapter is only probed and is disposed right away; a missing
        /// adapter or any exception returns false.
        /// </summary>
        private bool CheckExistingTunnel()
        {
            try
            {
                using var adapter = Tunnel.Service.GetAdapter(configFile);
                if (adapter != null)
                {
                    AddLog("⚠ Túnel ativo detectado! Sincronizando interface...");
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// async void is needed to match the event-handler signature; the work and its error
        /// handling are in UpdateWireGuardConfigAsync.
        /// </summary>
        private async void UpdateRoutesButton_Click(object? sender, RoutedEventArgs e) => await UpdateWireGuardConfigAsync();

        /// <summary>
        /// Applies changed game routes by tearing down the running tunnel and starting a new one
        /// with a fresh config. The steps run in a fixed order: keep the old config name, rotate to
        /// a new name, remove the old service, clean stale tunnels, write the new config, and add
        /// the tunnel. Whether or not the readiness wait succeeds, the connection is reported as
        /// up; only the log line differs.
        /// </summary>
        private async Task UpdateWireGuardConfigAsync()
        {
            // Only a live connection with a known relay and credential can be rebuilt; otherwise
            // the method returns without doing anything.
            if (!connected || _connectedSpRelay == null || _connectedSpCredential == null)
                return;

            AddLog("Reconectando com novas rotas de jogo...");
            UpdateStatus("Reconectando...");

            UpdateConnectionStatus("Reconectando ao servidor...", "🔄", true, _selectedRelay.PingMs, 0);

            try
            {
                // The old name is captured before RotateTunnelName, so the old tunnel, not the new
                // one, is the one removed.
                var previousConfig = _activeConfigFile;
                RotateTunnelName();

                try
                {
                    await Task.Run(() =>
                    {
                        // The blocking service calls run on the thread pool so the click handler's
                        // thread is not held while they run.
                        Tunnel.Service.Remove(previousConfig, false);
                    });
                }
                catch { /* previous driver may already be gone */ }

                await Task.Run(() => CleanupStaleTunnels());

                // The relay and credential are checked again after the awaits above. If either is
                // now null, the method logs and returns with the old tunnel already removed and no
                // new one started.
                if (_connectedSpRelay != null && _connectedSpCredential != null)
                {
                    // While a multipath router exists, the tunnel endpoint is the router's
                    // loopback endpoint instead of the relay's address.
                    var endpointOverride = _multipathRouter != null ? MultipathRouterService.LOOPBACK_ENDPOINT : null;
                    var config = await generateNewConfig(_connectedSpRelay, _connectedSpCredential, endpointOverride);
                    // Encoding.UTF8.GetBytes emits no byte-order mark, so the file holds only the
                    // config text.
                    await File.WriteAllBytesAsync(configFile, Encoding.UTF8.GetBytes(config));
                }
                else
                {
                    AddLog("⚠ SP relay não disponível pra reconexão");
                    return;
                }

                // Inicia o túnel com a nova config
                await Task.Run(() =>
                {
                    Tunnel.Service.Add(configFile, true);
                });

                // The wait is limited to 10 seconds; on timeout the status still reads connected
                // and only the log message changes.
                if (await WaitForTunnelReadyAsync(10000, null))
                {
                    AddLog("✓ Reconexão estabelecida");
                    UpdateConnectionStatus("Conectado!", "✓", true, _selectedRelay.PingMs, 0);
                    UpdateStatus($"Conectado - DorneTix Server ({_selectedRelay.PingMs}ms){HubStatusSuffix()}");
                }
                else
                {
                    AddLog("⚠ Reconexão concluída, aguardando resposta do servidor...");
                    UpdateConnectionStatus("Conectado!", "✓", true, _selectedRelay.PingMs, 0);
                    UpdateStatus($"Conectado - DorneTix Server ({_selectedRelay.PingMs}ms){HubStatusSuffix()}");
                }
            }
            catch (Exception ex)
            {
                AddLog($"✗ Erro ao reconectar: {ex.Message}");
                UpdateStatus("Erro ao reconectar");
                UpdateConnectionStatus("Erro na reconexão", "⚠", true, _selectedRelay.PingMs, 0);
            }
        }

        /// <summary>
        /// Sets the status label on the UI thread and colors it by substring. Text containing
        /// "Conectado" is green; connecting, disconnecting and no-internet text is yellow; "Erro"
        /// is red; anything else is green. The tests run in order, so "Erro ao reconectar" is red
        /// while "Conectado - ..." is green.
        /// </summary>
        private void UpdateStatus(string status)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                StatusLabel.Text = $"Status: {status}";

                if (status.Contains("Conectado"))
                {
                    StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(100, 200, 100));
                }
                else if (status.Contains("Conectando") || status.Contains("Desconectando") || status.Contains("Sem internet"))
                {
                    StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 0));
                }
                else if (status.Contains("Erro"))
                {
                    StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(255, 100, 100));
                }
                else
                {
                    StatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(100, 200, 100));
                }
            });
        }

        /// <summary>
        /// Records the message in the session collector at once. Then, on the UI thread, it appends
        /// the message with an HH:mm:ss local timestamp to the log box and moves the caret to the
        /// end so the newest line stays in view.
        /// </summary>
        private void AddLog(string message)
        {
            _sessionCollector.Log(message);

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                var timestamp = DateTime.Now.ToString("HH:mm:ss");
                var updated = LogBox.Text + $"[{timestamp}] {message}\n";
                // Evita crescimento ilimitado do LogBox. Trunca por caracteres.
                if (updated.Length > LogBoxMaxChars)
                {
                    // The cut moves forward to the next newline so no partial line is kept. For
                    // example, with a limit of 100 and 130 characters of text, excess is 30 and
                    // the text starts after the first newline at index 30 or later. If there is no
                    // such newline, exactly 30 characters are dropped.
                    var excess = updated.Length - LogBoxMaxChars;
                    var nl = updated.IndexOf('\n', excess);
                    updated = nl >= 0 ? updated.Substring(nl + 1) : updated.Substring(excess);
                }
                LogBox.Text = updated;
                LogBox.CaretIndex = LogBox.Text.Length;
            });
        }

        /// <summary>
        /// Writes to the session collector only, so the message reaches the session log without
        /// showing in the log box.
        /// </summary>
        private void AddLogQuiet(string message)
        {
            _sessionCollector.Log(message);
        }

        /// <summary>
        /// Flips a game's favorite state by updating the model, the toggle's look and the server.
        /// When it turns a game on and the game has no routes, it first refreshes the app token and
        /// loads the routes. The button is disabled for the whole operation. The finally block
        /// always rebuilds the cards and the tray status, and re-enables the button and restarts
        /// the reroute setup only while not connected.
        /// </summary>
        private async Task ToggleGameOptimizationAsync(Button toggleButton, PriveVex.Models.SisGame game)
        {
            toggleButton.IsEnabled = false;
            try
            {
                // Content is now a Border (container) with inner Border (knob).
                var toggleBorder = toggleButton.Content as Border;
                var toggleKnob = toggleBorder?.Child as Border;

                if (game.IsOptimized)
                {
                    game.IsOptimized = false;
                    toggleButton.Classes.Remove("active");
                    if (toggleBorder != null)
                        toggleBorder.Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
                    if (toggleKnob != null)
                        toggleKnob.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                    AddLog($"{game.Name}: Removido dos favoritos");
                    // The local state and visuals change before the server call, so if the call
                    // throws, the finally block still rebuilds the cards from the changed state.
                    await _gameManager.UpdateGameOptimizationAsync(game.Uuid, false);
                }
                else
                {
                    game.IsOptimized = true;
                    toggleButton.Classes.Add("active");
                    // Knob slides right.
                    if (toggleBorder != null)
                        toggleBorder.Background = new SolidColorBrush(Color.FromRgb(48, 144, 161));
                    if (toggleKnob != null)
                        toggleKnob.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;

                    if (game.GameRoute == null || game.GameRoute.Count == 0)
                    {
                        AddLog($"Carregando rotas de {game.Name}...");
                        // Refresh application-layer user session before API calls that require app JWT.
                        if (_authManager != null)
                        {
                            await _authManager.EnsureValidTokenAsync();
                            var authToken = _authManager.CurrentSession?.Token;
                            if (!string.IsNullOrEmpty(authToken))
                                _gameManager.SetAuthToken(authToken);
                        }
                        var loadedGame = await _gameManager.LoadGameWithRoutesAsync(game.Uuid);
                        // Routes are replaced on any non-null list, an empty one included, unlike
                        // in LoadGameRoutesWithRetry.
                        if (loadedGame != null && loadedGame.GameRoute != null)
                        {
                            game.GameRoute = loadedGame.GameRoute;
                            AddLog($"{loadedGame.GameRoute.Count} rota(s) carregada(s)");
                        }
                    }
                    AddLog($"{game.Name}: Adicionado aos favoritos");
                    await _gameManager.UpdateGameOptimizationAsync(game.Uuid, true);
                }
            }
            finally
            {
                await RebuildGameCards();
                UpdateTrayStatus();
                // While connected the button stays disabled after the toggle;
                // EnableGameOptimizationButtons controls it instead.
                if (!connected)
                    toggleButton.IsEnabled = true;

                // Dispatch WinDivert only when not connected.
                if (!connected)
                    _winDivertInitTask = InitWinDivertGameRerouteAsync();
            }
        }

        /// <summary>
        /// Lets a left-button press on the custom header drag the window.
        /// </summary>
        private void Header_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        /// <summary>
        /// Dims the game list by opacity alone, 0.4 when dimmed and 1.0 otherwise, while the outer
        /// cards stay at full opacity. For each layout, the container's ScrollViewer parent is
        /// dimmed when there is one, otherwise the container itself, so the effect is applied once
        /// per layout.
        /// </summary>
        private void SetGamesListDimmed(bool dimmed)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                double opacity = dimmed ? 0.4 : 1.0;
                // Apenas opacidade — sem disabled state.
                if (GamesCardUser != null)
                    GamesCardUser.Opacity = 1.0;
                if (GamesCardAdmin != null)
                    GamesCardAdmin.Opacity = 1.0;
                var scrollUser = GamesContainer?.Parent as ScrollViewer;
                if (scrollUser != null) scrollUser.Opacity = opacity;
                else if (GamesContainer != null) GamesContainer.Opacity = opacity;
                var scrollAdmin = GamesContainerAdmin?.Parent as ScrollViewer;
                if (scrollAdmin != null) scrollAdmin.Opacity = opacity;
                else if (GamesContainerAdmin != null) GamesContainerAdmin.Opacity = opacity;
                if (GamesLegend != null) GamesLegend.Opacity = opacity;
                if (GamesLegendAdmin != null) GamesLegendAdmin.Opacity = opacity;
            });
        }

        /// <summary>
        /// Enables or disables every game toggle on the UI thread. It switches the cursor between
        /// hand and arrow and turns hit testing on the border and knob on or off. Each border's
        /// color is recomputed from IsOptimized of the game found through the button's Tag uuid,
        /// and its opacity is reset to full. Toggles whose game is not in _games keep their border
        /// unchanged.
        /// </summary>
        private void EnableGameOptimizationButtons(bool enabled)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var kvp in _gameButtons)
                {
                    var btn = kvp.Value;
                    btn.IsEnabled = enabled;
                    btn.Cursor = enabled ? new Avalonia.Input.Cursor(StandardCursorType.Hand) : new Avalonia.Input.Cursor(StandardCursorType.Arrow);
                    var toggleBorder = btn.Content as Border;
                    if (toggleBorder != null)
                    {
                        var gameUuid = btn.Tag as string;
                        var game = _games.Find(g => g.Uuid == gameUuid);
                        if (game != null)
                        {
                            toggleBorder.Background = game.IsOptimized
                                ? new SolidColorBrush(Color.FromRgb(48, 144, 161))
                                : new SolidColorBrush(Color.FromRgb(80, 80, 80));
                            toggleBorder.Opacity = 1.0;
                            toggleBorder.Cursor = enabled ? new Avalonia.Input.Cursor(StandardCursorType.Hand) : new Avalonia.Input.Cursor(StandardCursorType.Arrow);
                            toggleBorder.IsHitTestVisible = enabled;
                            var toggleKnob = toggleBorder.Child as Border;
                            if (toggleKnob != null)
                                toggleKnob.IsHitTestVisible = enabled;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// While connected, favorite game cards stay at full opacity and all others drop to half;
        /// when disconnected, every card returns to full. Cards whose uuid has no game in _games
        /// are left unchanged.
        /// </summary>
        private void UpdateGameCardsOpacity(bool isConnected)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var kvp in _gameCards)
                {
                    var gameUuid = kvp.Key;
                    var card = kvp.Value;

                    var game = _games.Find(g => g.Uuid == gameUuid);
                    if (game != null)
                    {
                        if (isConnected)
                        {
                            card.Opacity = game.IsOptimized ? 1.0 : 0.5;
                        }
                        else
                        {
                            card.Opacity = 1.0;
                        }
                    }
                }
            });
        }
    }
}
