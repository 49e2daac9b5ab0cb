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
        // Members of another program, kept out of the build (see README): nothing in this program calls them.
        private string ConfigurationName => this._profileManager.CurrentProfileName;

        /// <summary>
        /// Writes the version under mappoolconfigversion and keeps every other key already in the
        /// profile's mappool_local_config.json. Any failure, such as invalid JSON or a write error,
        /// is logged and leaves the file as it was.
        /// </summary>
        private void SaveMappoolConfigVersion(string version)
        {
            try
            {
                var configPath = Path.Combine(this._profileManager.CurrentProfilePath, "mappool_local_config.json");
                var data = new Dictionary<string, object>();
                if (File.Exists(configPath))
                {
                    // Values are read as JsonElement so they are written back unchanged, whatever
                    // their JSON type. A file holding the literal null deserializes to null, and
                    // the save starts from an empty object.
                    var existing = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(configPath));
                    if (existing != null)
                    {
                        foreach (var kv in existing)
                            data[kv.Key] = kv.Value;
                    }
                }
                data["mappoolconfigversion"] = version;
                var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(configPath, json);
                log.Write($"$MainWindow - SaveMappoolConfigVersion: {version} salvo em {configPath}");
            }
            catch (Exception ex)
            {
                log.Write($"$MainWindow - SaveMappoolConfigVersion error: {ex.Message}");
            }
        }

        /// <summary>
        /// Cria uma conta de teste/convidado via API e conecta automaticamente.
        /// </summary>
        private async void CreateTestAccount()
        {
            // Returns at once while a connection is already in progress.
            if (this._isConnecting) return;

            // Both connect buttons stay disabled for the whole call; this method never re-enables
            // them.
            if (this.ConnectButton != null)
                this.ConnectButton.IsEnabled = false;

            if (this.ConnectButtonAdmin != null)
                this.ConnectButtonAdmin.IsEnabled = false;

            this.UpdateStatus("Loading...");
            this.UpdateConnectionStatus("Criando conta temporária...", "⏳", false, 0, 0);

            var authResponse = await AuthService.CreateTestAccountAsync();

            // Any failure ends the process once the user closes the dialog, with no retry path.
            if (authResponse == null || !authResponse.success)
            {
                this.log.Write($"$MainWindow - CreateTestAccount error: {authResponse?.message}");

                Dispatcher.UIThread.Post(async () =>
                {
                    var msgToShow = authResponse?.message;

                    // A missing or empty server message falls back to a fixed text.
                    if (string.IsNullOrEmpty(msgToShow))
                        msgToShow = "Erro desconhecido. Tente novamente mais tarde. (DorneTix)";

                    var messageBox = new MessageBoxWindow(
                    "Erro",
                    msgToShow
                    );

                    await messageBox.ShowDialog(this);
                    Environment.Exit(0);

                });
                return;
            }

            // Credentials are saved and set on the auth manager before ApiService is built from
            // the same session.
            new AuthService().SaveCredentials(authResponse.session);

            this._authManager.CurrentSession = authResponse.session;

            this.captchaPanel.IsVisible = false;
            this.mainPanel.IsVisible = true;

            await Task.Delay(300);

            this.UpdateStatus("Conta temporária criada com sucesso.");

            this._apiService = new ApiService(authResponse.session);

            // Refresh token periodically
            StartCookieRefreshTimer();

            // Load and show left menu (sidebar) e conecta
            await LoadUserDataAndInitializeAsync();
            // Auto-connect is posted to the dispatcher, so it runs after user data has loaded and
            // this method has returned.
            this.Dispatcher.Post(async () => { await this.AutoConnectDefault("Botão Criar Conta"); });
        }

        private void AddLog(string message)
        {
            // The timestamp is taken on the calling thread, so it shows when the message was
            // logged, not when the UI displays it.
            var timestamp = DateTime.Now.ToString("HH:mm:ss");

            this.Dispatcher.Post(() =>
            {
                // Each call replaces the text, so only the latest message stays visible.
                ConnectionLog.Text = $"[{timestamp}] {message}";
            });
        }

        private async void LogoutBtn(Button btn)
        {
            if (!await this.ConfirmActionAsync("Deseja realmente encerrar a sessão atual?"))
                return;

            // Read before Logout, so the tokens sent to LogoutAsync belong to the session being
            // ended.
            var session = this._authManager.CurrentSession;

            // Local credentials are cleared before the network logout, so a slow or failing logout
            // still leaves nothing stored.
            new AuthService().ClearCredentials();
            this._authManager.Logout();

            await AuthService.LogoutAsync(session?.Cookies?.RefreshToken, session?.IdToken);

            // Panels are only shown, never hidden, depending on which credential files still
            // exist.
            if (File.Exists(MainWindow.testAccountFile)) this.captchaPanel.IsVisible = true;
            if (File.Exists(AuthManager.CredentialsFile)) this.mainPanel.IsVisible = true;
        }

        /// <summary>
        /// Same steps as LogoutBtn(Button), without the confirmation prompt.
        /// </summary>
        private async void LogoutBtn()
        {
            var session = this._authManager.CurrentSession;

            new AuthService().ClearCredentials();
            this._authManager.Logout();

            await AuthService.LogoutAsync(session?.Cookies?.RefreshToken, session?.IdToken);

            if (File.Exists(MainWindow.testAccountFile)) this.captchaPanel.IsVisible = true;
            if (File.Exists(AuthManager.CredentialsFile)) this.mainPanel.IsVisible = true;
        }

        /// <summary>
        /// Returns true whenever the process starts and exits, whatever its exit code. It returns
        /// false only when starting throws or yields null.
        /// </summary>
        private bool CheckTunnelServiceExists()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo psi = Mihomo.CreateProcessStart(["quit"]);
                System.Diagnostics.Process? process = System.Diagnostics.Process.Start(psi);
                if (process == null)
                    throw new Exception("Failed to start sc.exe");
                process.WaitForExit();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool CheckExistingTunnel()
        {
            try
            {
                // The service name is WireGuardTunnel$ followed by the profile name, so profile
                // "Main" queries "WireGuardTunnel$Main". sc query exits with 0 only when that
                // service exists.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "sc",
                    Arguments = $"query WireGuardTunnel${ConfigurationName}",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };

                // Output is redirected but never read; only the exit code matters.
                using var process = System.Diagnostics.Process.Start(psi);
                if (process == null)
                    throw new Exception("Failed to start sc.exe");
                process.WaitForExit();

                return process.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        private async System.Threading.Tasks.Task SyncWithExistingTunnel()
        {
            // Busca relays e determina qual é o configurado (outer/baseline + credential).
            // O SP será descoberto dinamicamente pelo parse do config (ver SyncWithExistingTunnel abaixo).
            var relays = await this._apiService.GetRelaysAsync();
            // On a match the relay and credential are adopted and the UI switches to connected.
            // Every early return leaves connected and the buttons untouched.
            Relay? deducedConfiguredRelay = null;
            UserCredential? deducedConfiguredCredential = null;
            bool multipathExisting = false;

            if (relays != null && relays.Count > 0)
            {
                foreach (var resumedRelay in relays)
                {
                    var fullRelay = await this._apiService.GetRelayByIdAsync(resumedRelay.id);
                    if (fullRelay?.publicKey != null && fullRelay.port.HasValue)
                    {
                        // Detecta multipath existente
                        var nameComp = fullRelay.name?.ToLowerInvariant() ?? "";
                        if (nameComp.Contains("orcsp") || nameComp.Contains("akm-relay"))
                        {
                            multipathExisting = true;
                            this.AddLog("Túnel existente é multipath (SP relay detectado)");
                            // SP-named relays are never matched in this loop. They only mark the
                            // tunnel as multipath and are looked up again in the endpoint scan
                            // further down.
                            continue;
                        }

                        var credential = await this._apiService.GetUserCredentialAsync(
                            fullRelay.uuid,
                            this._authManager.CurrentSession!.UserUuid!);

                        if (credential?.publicKey != null && credential.privateKey != null)
                        {
                            try
                            {
                                var testConfig = await this.generateNewConfig(fullRelay, credential);

                                // Compara baseline (endpoint sem pool-override) com o túnel ativo
                                // quando multipath, ou endpoint normal quando direto
                                string configToCompare = multipathExisting
                                    ? (await this.generateNewConfig(fullRelay, credential, "127.0.0.1:51830"))
                                    : testConfig;

                                var cleanActiveConfig = this.RunWireGuardDump(true);
                                var cleanTestConfig = configToCompare.Replace("\r\n", "\n").Trim();

                                if (cleanActiveConfig != null && this.NormalizeConfigForComparison(cleanActiveConfig) == this.NormalizeConfigForComparison(cleanTestConfig))
                                {
                                    this.AddLog($"Túnel ativo corresponde a: {fullRelay.name} (multipath={multipathExisting})");
                                    deducedConfiguredRelay = fullRelay;
                                    deducedConfiguredCredential = credential;
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                this.log.Write($"$MainWindow - Erro ao sincronizar: {ex.Message}");
                            }
                        }
                    }
                }

                // Only reached with a non-empty relay list. No match and no SP relay means the
                // config file is deleted and nothing is reattached. A null or empty list skips
                // this and returns at the check below, leaving the file alone.
                if (deducedConfiguredRelay == null && !multipathExisting)
                {
                    this.AddLog("Túnel existente não corresponde a nenhum relay conhecido - removendo");
                    try { System.IO.File.Delete(this.configFile); } catch { }
                    return;
                }
            }

            if (deducedConfiguredRelay == null)
            {
                this.AddLog("Não foi possível identificar o relay do túnel existente");
                return;
            }

            // Descobre SP dinamicamente pelo endpoint ativo no tunnel (compara com SPs disponíveis)
            Relay? spRelay = null;
            UserCredential? spCred = null;
            try
            {
                var activeConfig = this.RunWireGuardDump(true);
                if (activeConfig != null && relays != null)
                {
                    foreach (var resumedRelay in relays)
                    {
                        var candidateRelay = await this._apiService.GetRelayByIdAsync(resumedRelay.id);
                        if (candidateRelay == null) continue;
                        var candName = candidateRelay.name?.ToLowerInvariant() ?? "";
                        var isSpCand = candName.Contains("orcsp") || candName.Contains("akm-relay");
                        if (!isSpCand) continue;

                        var candEndpoint = (candidateRelay.ChosenEndpointIp ?? candidateRelay.publicIp) + ":" +
                                           (candidateRelay.portAkm ?? 0);
                        // Also requires multipathExisting, so a direct tunnel never gets an
                        // spRelay, even if an SP endpoint appears in the dump text.
                        if (activeConfig.Contains(candEndpoint) && multipathExisting)
                        {
                            spRelay = candidateRelay;
                            spCred = await this._apiService.GetUserCredentialAsync(
                                candidateRelay.uuid,
                                this._authManager.CurrentSession!.UserUuid!);
                            this.AddLog($"SP descoberto no tunnel ativo via parse: {spRelay.name}");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.log.WriteAsync("MainWindow", $"[MULTIPATH] Erro ao descobrir SP via parse: {ex.Message}");
            }

            // The relay is non-null from here on, because both guards above return when none was
            // deduced.
            this._selectedRelay = deducedConfiguredRelay;
            this._currentUserCredential = deducedConfiguredCredential;

            // Capture relay IP
            var privateIp = this._selectedRelay.privateIp?.Split('/')[0];
            this._relayGateway = privateIp ?? this._selectedRelay.publicIp ?? "10.0.0.100";

            if (multipathExisting)
            {
                // Multipath existente: reidrata MultipathRouterService do estado real
                // (rotas das netsh existem, VPS relays rodando).
                this.AddLog("[Multipath] Reconectando ao túnel multipath existente");
                InitModeStateBeforeReconnect();
                // Limpa pool.conf obsoleta do servico anterior (VPS pode ter mudado, IPs novos)
                try { System.IO.File.Delete(Path.Combine(CommonFolder, "pool.conf")); } catch { }
                // O endpoint do primeiro peer vem com porta; roteamos so o IP puro
                // (MapTunnelEndpointToIp).
                var activeDump = RunWireGuardDump(true);
                if (activeDump != null)
                {
                    var rawInner = ExtractFirstPeerEndpointIp(activeDump);
                    if (!string.IsNullOrEmpty(rawInner))
                        _activeInnerTunnelIp = MapTunnelEndpointToIp(rawInner);
                }
                // activeMao is null when there is no death monitor, and is passed on as is.
                var activeMao = this._wgDeathMonitor?.GetLastActiveRelayIp();
                await this.ReconnectToExistingMultipathAsync(activeMao);
            }
            else
            {
                // Conexão direta existente: guarda SP destino pra próximas trocas
                this._connectedSpName = this._selectedRelay?.name;
                this._connectedSpRelay = this._selectedRelay;
                this._connectedSpCredential = deducedConfiguredCredential;
                this.AddLog("[Direto] Reconectando sem multipath");
            }

            // Set before WinDivert starts, because the current value is passed into StartAsync.
            this.connected = true;
            if (this._winDivertSettings?.AutoStartWinDivertOnLaunch == true)
            {
                this.AddLog("[WD] Started on launch (winDivertAutoOnLaunch)");
                await this._winDivertLauncher.StartAsync(GetWinDivertExecutable(),
                    this.connected, this._middlewareManager.IsProcessRunning);
            }
            else
            {
                this.AddLog("[WD] HC test chart waiting (winDivertAutoOnLaunch=false)");
            }
            this.UpdateTrayStatus();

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

            if (this.UpdateRoutesButton != null)
                this.UpdateRoutesButton.IsEnabled = true;
            if (this.UpdateRoutesButtonAdmin != null)
                this.UpdateRoutesButtonAdmin.IsEnabled = true;

            this.EnableGameOptimizationButtons(true);

            // spRelay is only set on the multipath path, so the label names both SP and outer
            // relay only there.
            var activeLabel = spRelay != null
                ? $"{spRelay.name} via {this._selectedRelay.name} (multipath)"
                : $"{this._selectedRelay.name} (direto)";
            this.UpdateStatus($"Conectado - {activeLabel}");
            this.UpdateConnectionStatus("Conectado!", "✓", true, 0, 0);

            // Wire engine reattach se ja estava ligado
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

            this.StartSessionPersistTimer();
            this.StartHeartbeatTimer();
            this.StartWinDivertStatsLoop();

            // Sync active games (tooltip says which ones use DorneTix)
            await SyncUserActiveGamesAsync();
        }

        /// <summary>
        /// Errors are only logged, so the caller is never told whether the quit took effect.
        /// </summary>
        private void CleanupExistingTunnel()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo psi = Mihomo.CreateProcessStart(["quit"]);

                using var process = System.Diagnostics.Process.Start(psi);
                if (process == null)
                    throw new Exception("Failed to initialize sc.exe to stop service");
                // Waits at most 5 seconds and leaves the process running if it has not exited.
                process.WaitForExit(5000);
            }
            catch (Exception ex)
            {
                this.log.Write($"$MainWindow - CleanupExistingTunnel error: {ex.Message}");
            }
        }

        /// <summary>
        /// Garante que a conexão anterior esteja limpa antes de iniciar uma nova.
        /// Processa cleanup de forma SÍNCRONA e aguarda conclusão completa antes de retornar.
        /// </summary>
        private async Task EnsurePreviousConnectionCleanedAsync()
        {
            // Errors never escape, so the caller continues as if cleanup succeeded. The call takes
            // at least 2 seconds even when nothing was running.
            try
            {
                this.AddLog("Garantindo limpeza da conexão anterior (SÍNCRONO)...");

                // Parar heartbeat para evitar conflitos
                this._heartbeatTimer?.Stop();
                this._heartbeatTimer = null;

                // Parar process monitoring
                this._processMonitorTimer?.Stop();
                this._processMonitorTimer = null;

                // Remover serviço do túnel anterior com força bruta
                try
                {
                    this.AddLog("Removendo serviço de túnel...");
                    var psi = Mihomo.CreateProcessStart(["quit"]);
                    using var process = System.Diagnostics.Process.Start(psi);
                    // If the process cannot start, the wait is skipped and the success message is
                    // logged anyway.
                    if (process != null) await process.WaitForExitAsync();
                    this.AddLog("✓ Serviço removido");
                }
                catch (Exception ex)
                {
                    this.AddLog($"⚠ Aviso ao remover serviço: {ex.Message}");
                }

                // Aguardar que o Windows libere os recursos do serviço
                this.AddLog("Aguardando liberação de recursos...");
                await Task.Delay(2000);

                // Aguardar processos wireguard terminarem
                var timeoutMs = GetTunnelCleanupTimeoutMs;
                var elapsedMs = 0;
                while (elapsedMs < timeoutMs)
                {
                    var wgProcesses = System.Diagnostics.Process.GetProcessesByName("wireguard");
                    if (wgProcesses.Length == 0)
                    {
                        break;
                    }

                    await Task.Delay(500);
                    elapsedMs += 500;
                }

                // Limpar arquivo de configuração anterior se existir
                try
                {
                    if (System.IO.File.Exists(this.configFile))
                    {
                        System.IO.File.Delete(this.configFile);
                        this.AddLog("✓ Config anterior removido");
                    }
                }
                catch (Exception ex)
                {
                    this.AddLog($"⚠ Aviso ao remover config: {ex.Message}");
                }

                this.AddLog("✓ Cleanup concluído");
            }
            catch (Exception ex)
            {
                this.AddLog($"✗ Erro crítico ao limpar conexão: {ex.Message}");
                this.log.Write($"$MainWindow - EnsurePreviousConnectionCleanedAsync error: {ex.Message}");
            }
        }

        private void DownloadAndInstallIpHelper()
        {
            // Replaces this.parser, which DisplayIpHelperResults reads later.
            this.parser = new IpHelperModel();
            var relayIps = this.parser.GetActiveRelayIps();
            foreach (var ip in relayIps)
            {
                var outboundRoutes = NetworkStatisticsMonitor.GetActiveRoutes(ip.OutboundRouteIp);
                var inboundRoutes = NetworkStatisticsMonitor.GetActiveRoutes(ip.InboundRouteIp);
            }
        }

        private void DisplayIpHelperResults()
        {
            // Nothing is listed until a parser holding data has been loaded.
            if (this.parser == null || !this.parser.HasData)
            {
                this.AddLog("Nenhum dado carregado do iphlpsvc");
                return;
            }

            this.AddLog($"=== {this.parser.GetRelayCount()} Active Relay Connections Found ===");

            var relayIps = this.parser.GetActiveRelayIps();
            foreach (var ip in relayIps)
            {
                var outboundRoutes = NetworkStatisticsMonitor.GetActiveRoutes(ip.OutboundRouteIp);
                var inboundRoutes = NetworkStatisticsMonitor.GetActiveRoutes(ip.InboundRouteIp);

                this.AddLog($"Relay {ip.RelayIndex}:");

                if (outboundRoutes.Count > 0)
                    this.AddLog($"  Outbound: {string.Join(", ", outboundRoutes)}");
                else
                    this.AddLog("  Outbound: No active routes");

                if (inboundRoutes.Count > 0)
                    this.AddLog($"  Inbound: {string.Join(", ", inboundRoutes)}");
                else
                    this.AddLog("  Inbound: No active routes");
            }
        }

        private void UpdateStatus(string text)
        {
            // While connected every status gets the prefix unless it already contains "Conectado",
            // so "Loading..." becomes "Conectado - Loading...".
            if (this.connected && !text.Contains("Conectado"))
                text = "Conectado - " + text;

            Dispatcher.UIThread.Post(() =>
            {
                this.statusText.Text = text;
            });
        }

        private void CheckWindowsVersion()
        {
            try
            {
                var version = Environment.OSVersion.Version;
                var build = version.Build;

                this.AddLog($"Versão do Windows: {Environment.OSVersion.VersionString}");

                // Build 22000 and up shows the badge as Windows 11 and 10240 to 21999 as Windows
                // 10; anything lower hides it.
                if (build >= 22000) // Windows 11 uses build 22000+
                {
                    // Windows 11
                    if (this.winBadge != null)
                        this.winBadge.IsVisible = true;
                    if (!File.Exists(@"C:\Windows\Boot\PCAT\bootmgr.efi"))
                    {
                        this.AddLog("Abortando ajuste de horario PCAT");
                    }

                    this.AddLog("Windows 11 detectado - ajustando horário...");
                }
                else if (build >= 10240) // Windows 10
                {
                    // Windows 10
                    if (this.winBadge != null)
                        this.winBadge.IsVisible = true;
                    this.AddLog("Windows 10 detectado");
                }
                else
                {
                    // Windows 7 or older
                    if (this.winBadge != null)
                        this.winBadge.IsVisible = false;
                    this.AddLog($"Versão antiga do Windows detectada (Build {build})");
                }
            }
            catch (Exception ex)
            {
                this.AddLog($"Erro ao verificar versão: {ex.Message}");
            }
        }

        /// <summary>
        /// Dumps the configuration of an install/tunnel.
        /// </summary>
        /// <param name="stripped">If true, it will erase sensitive information from the output (keys), keeping only Endpoint/Address/DNS lines</param>
        /// <returns>WireGuard Install's configuration</returns>
        private string? RunWireGuardDump(bool stripped)
        {
            // With stripped true, only Endpoint, Address and DNS lines survive verbatim. Key lines
            // keep their name but lose the value, and all other lines are dropped. Any failure
            // returns null, which callers check before comparing.
            try
            {
                var processInfo = Mihomo.CreateProcessStart(["/dumpsettings", ConfigurationName]);

                using var process = System.Diagnostics.Process.Start(processInfo);
                if (process == null)
                    throw new Exception("Failed to initialize sc.exe to get config");
                process.WaitForExit();

                if (!stripped)
                    return process.StandardOutput.ReadToEnd();

                var keptLines = new List<string>();
                // Lines are split on \n only, so a trailing \r stays on each kept line.
                foreach (var line in (process.StandardOutput ?? throw new Exception()).ReadToEnd().Split(["\n"], StringSplitOptions.RemoveEmptyEntries))
                {
                    // PresharedKey is matched anywhere in a line, the other keys only at its
                    // start. "PresharedKey = abc" becomes "PresharedKey = <ERASED>".
                    if (line.Contains("PresharedKey"))
                        keptLines.Add(line.Split(['='])[0] + "= <ERASED>");
                    if (line.StartsWith("PublicKey"))
                        keptLines.Add(line.Split(['='])[0] + "= <ERASED>");
                    if (line.StartsWith("PrivateKey"))
                        keptLines.Add(line.Split(['='])[0] + "= <ERASED>");
                    if (line.StartsWith("Endpoint"))
                        keptLines.Add(line);
                    if (line.StartsWith("Address"))
                        keptLines.Add(line);
                    if (line.StartsWith("DNS"))
                        keptLines.Add(line);
                }

                return string.Join("\n", keptLines);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false whenever either side is null, empty or whitespace, so two blank values are
        /// never the same target.
        /// </summary>
        private static bool IsSamePingTarget(string? existingIp, string? newIp)
        {
            if (string.IsNullOrWhiteSpace(existingIp) || string.IsNullOrWhiteSpace(newIp))
                return false;

            // A stored value that is not an IP, such as a hostname, is compared as text, trimmed
            // and case-insensitive. A stored IP against a new value that does not parse gives
            // false.
            if (!IPAddress.TryParse(existingIp.Trim(), out var existingAddress))
                return string.Equals(existingIp.Trim(), newIp.Trim(), StringComparison.OrdinalIgnoreCase);

            if (!IPAddress.TryParse(newIp.Trim(), out var candidateAddress))
                return false;

            if (existingAddress.IsIPv4MappedToIPv6)
                existingAddress = existingAddress.MapToIPv4();

            if (candidateAddress.IsIPv4MappedToIPv6)
                candidateAddress = candidateAddress.MapToIPv4();

            if (existingAddress.Equals(candidateAddress))
                return true;

            var existingBytes = existingAddress.GetAddressBytes();
            var candidateBytes = candidateAddress.GetAddressBytes();

            if (existingBytes.Length != candidateBytes.Length)
                return false;

            if (existingBytes.Length == 4)
            {
                for (var i = 0; i < 3; i++)
                {
                    if (existingBytes[i] != candidateBytes[i])
                        return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Normaliza uma configuração WireGuard para comparação, removendo campos dinâmicos
        /// </summary>
        private string NormalizeConfigForComparison(string config)
        {
            // Drops key material, Address, DNS, AllowedIPs, comment lines and lines beginning with
            // Keepalive; a PersistentKeepalive line begins differently and is kept. The result is
            // sorted, so line order no longer affects the comparison.
            var lines = config.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => !string.IsNullOrEmpty(l) &&
                           !l.StartsWith("PrivateKey") &&
                           !l.StartsWith("PublicKey") &&
                           !l.StartsWith("PresharedKey") &&
                           !l.StartsWith("Keepalive") &&
                           !l.StartsWith("AllowedIPs") &&
                           !l.StartsWith("Address") &&
                           !l.StartsWith("DNS") &&
                           !l.StartsWith("//"))
                .OrderBy(l => l)
                .ToList();

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Recebe o texto bruto do `wg show ... dump` e retorna a lista de
        /// linhas que representam peers. Separado de <see cref="ParsePeersFromDump"/>
        /// pra ser trivialmente unidade‑testável (sem I/O) e reusável pelo
        /// monitor de troca de relay de SP.
        /// </summary>
        /// <remarks>
        /// Ignora linhas vazias e a primeira linha, que é a linha da interface
        /// local no formato de `dump` do WireGuard (columns: private‑key,
        /// public‑key, listen‑port, fwmark). Peers começam a partir da segunda.
        /// </remarks>
        internal static List<string> ParsePeerLines(string? dumpText)
        {
            var peers = new List<string>();
            // Null or empty input yields an empty list, never null.
            if (string.IsNullOrEmpty(dumpText))
                return peers;

            // Splitting on both \r and \n with empty entries removed handles CRLF and LF alike:
            // "iface\r\npeerA\r\npeerB" yields two peers.
            var lines = dumpText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            peers.AddRange(lines.Skip(1));
            return peers;
        }

        /// <summary>
        /// Constructs the peers available on an active WireGuard configuration.
        /// </summary>
        /// <param name="dumpText">WireGuard Configuration</param>
        /// <returns>A list of WireGuard peer lines</returns>
        private List<string> ParsePeersFromDump(string? dumpText)
        {
            return ParsePeerLines(dumpText);
        }

        /// <summary>
        /// Extrai o Endpoint IPv4 do primeiro peer do tunnel ativo. Shape canonico:
        /// so temos 1 peer de backhaul (relay MAO atual), entao o primeiro
        /// peer do dump e' o inner endpoint.
        /// </summary>
        /// <returns>IP string (sem porta), ou null se nenhum peer encontrado</returns>
        internal static string? ExtractFirstPeerEndpointIp(string? dumpText)
        {
            var peerLines = ParsePeerLines(dumpText);
            if (peerLines.Count == 0)
                return null;

            var ep = Win32UdxInterfaceParser.ExtractEndpointIpFromPeerLine(peerLines[0]);
            // An empty endpoint is reported as null, so callers need only one check.
            return string.IsNullOrEmpty(ep) ? null : ep;
        }

        // ===== Mappool OTA version check & update =====

        private const string InstalledMappoolVersionKey = "installedmappoolversion";
        private string? _installedMappoolVersion;
        private DateTime _lastMappoolOtaCheck = DateTime.MinValue;

        /// <summary>
        /// Badge outcomes: null on any error or empty remote version; the remote version when an
        /// update or an unknown install is seen; cleared only on an exact match.
        /// </summary>
        private async Task CheckMappoolVersionAsync(bool force = false)
        {
            const int RateLimitMinutes = 5;
            var now = DateTime.UtcNow;
            // The timestamp is set before the request, so a failed check still blocks the next one
            // for 5 minutes unless force is true. The MinValue start value means the first call
            // always runs.
            if (!force && (now - _lastMappoolOtaCheck).TotalMinutes < RateLimitMinutes)
            {
                log.WriteAsync("MainWindow", $"[OTA-VERSION] Rate-limit active — skipping sidebar check (last check: {(int)(now - _lastMappoolOtaCheck).TotalSeconds}s ago).");
                return;
            }
            _lastMappoolOtaCheck = now;
            log.WriteAsync("MainWindow", $"[OTA-VERSION] CheckMappoolVersionAsync starting (force={force})");
            try
            {
                var versionInfo = await MappoolApiService.GetVersionAsync();
                if (versionInfo == null || string.IsNullOrEmpty(versionInfo.Version))
                {
                    log.WriteAsync("MainWindow", "[OTA-VERSION] version info returned null or empty - cannot check.");
                    UpdateMappoolBadge(null);
                    return;
                }

                // The URL is cached for RunMappoolUpdateAsync, which refuses to run while it is
                // empty.
                _mappoolDownloadUrl = versionInfo.DownloadUrl;
                log.WriteAsync("MainWindow", $"[OTA-VERSION] remote version={versionInfo.Version}");

                var localConfigPath = Path.Combine(this._profileManager.CurrentProfilePath, "mappool_local_config.json");
                if (!File.Exists(localConfigPath))
                {
                    log.WriteAsync("MainWindow", $"[OTA-VERSION] Config file not found: {localConfigPath} — showing orange badge (new file na versao {versionInfo.Version}).");
                    UpdateMappoolBadge(versionInfo.Version);
                    return;
                }

                Dictionary<string, object>? localConfig;
                try
                {
                    var configText = await File.ReadAllTextAsync(localConfigPath);
                    localConfig = JsonSerializer.Deserialize<Dictionary<string, object>>(configText);
                }
                catch (Exception ex)
                {
                    log.WriteAsync("MainWindow", $"[OTA-VERSION] Cannot read config: {ex.Message}");
                    UpdateMappoolBadge(versionInfo.Version);
                    return;
                }

                string? installedVersion = null;
                // Reads installedmappoolversion, which is a different key from the
                // mappoolconfigversion written by SaveMappoolConfigVersion and
                // RunMappoolUpdateAsync.
                if (localConfig != null &&
                    localConfig.TryGetValue(MainWindow.InstalledMappoolVersionKey, out var installedVal))
                {
                    // Deserializing to object yields JsonElement values. Only a JSON string is
                    // unwrapped; other kinds fall back to ToString, so a number 7 becomes "7".
                    installedVersion = installedVal is JsonElement je && je.ValueKind == JsonValueKind.String
                        ? je.GetString() : installedVal?.ToString();

                    if (!string.IsNullOrWhiteSpace(installedVersion))
                    {
                        // Compared trimmed and case-insensitive, so " V7.3.2" matches "v7.3.2".
                        if (string.Equals(installedVersion.Trim(), versionInfo.Version.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            log.WriteAsync("MainWindow", $"[OTA-VERSION] ✅ UP_TO_DATE — installed {installedVersion}, remote {versionInfo.Version}. Badge hidden.");
                            _installedMappoolVersion = installedVersion;
                            ClearMappoolBadge();
                        }
                        else
                        {
                            log.WriteAsync("MainWindow", $"[OTA-VERSION] ⬆️ UPDATE AVAILABLE — installed {installedVersion}, remote {versionInfo.Version}. Showing update badge.");
                            _installedMappoolVersion = installedVersion;
                            UpdateMappoolBadge(versionInfo.Version);
                        }
                        return;
                    }
                }

                // Reached when the key is absent or blank. As with a missing file, the badge is
                // shown with the remote version.
                log.WriteAsync("MainWindow", $"[OTA-VERSION] installedmappoolversion not found in config (legado) - showing green badge.");
                UpdateMappoolBadge(versionInfo.Version);
            }
            catch (Exception ex)
            {
                log.WriteAsync("MainWindow", $"[OTA-VERSION] CheckMappoolVersionAsync error: {ex.Message}");
                UpdateMappoolBadge(null);
            }
        }

        private bool _mappoolUpdateInProgress;
        private string? _mappoolDownloadUrl;
        // Armed by the first ButtonDown on LauncherMappoolButton and consumed by
        // its ButtonUp, so the file picker only opens when BOTH halves of the
        // press land on the badge — see AttachLauncherMappoolButtonEvents.
        private bool _launcherMappoolPressArmed;

        /// <summary>
        /// Steps run in a fixed order: back up the local config, download, extract to temp, capture
        /// preserve data, copy into MappoolDestDir, restore the config, stamp the version, reload
        /// the middleware, then restart. Each failing step logs, removes what it created in temp
        /// and resets the badge to null before returning.
        /// </summary>
        private async Task RunMappoolUpdateAsync()
        {
            // The flag keeps a second trigger from starting a parallel download into the same
            // destination.
            if (_mappoolUpdateInProgress) { log.WriteAsync("MainWindow", "[OTA-UPDATE] Update already in progress, skipping."); return; }
            _mappoolUpdateInProgress = true;
            log.WriteAsync("MainWindow", "[OTA-UPDATE] Starting mappool update...");

            UpdateMappoolBadge(null, "SyncingLoading");
            try
            {
                if (string.IsNullOrEmpty(_mappoolDownloadUrl))
                {
                    log.WriteAsync("MainWindow", "[OTA-UPDATE] DownloadUrl is empty — cannot download ZIP.");
                    UpdateMappoolBadge(null);
                    return;
                }

                log.WriteAsync("MainWindow", $"[OTA-UPDATE] Downloading ZIP from: {_mappoolDownloadUrl}");

                var localConfigPath = Path.Combine(this._profileManager.CurrentProfilePath, "mappool_local_config.json");
                string? localConfigBackup = null;
                log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG] localConfigPath='{localConfigPath}', ProfilePath='{this._profileManager.CurrentProfilePath}', AppDataFolder='{this.AppDataFolder}', CommonFolder='{MainWindow.CommonFolder}'");
                // The backup is read before any file is touched, because the copy from the ZIP may
                // overwrite mappool_local_config.json.
                if (File.Exists(localConfigPath))
                {
                    localConfigBackup = await File.ReadAllTextAsync(localConfigPath);
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG] Backup captured: {localConfigBackup.Length} bytes");
                }
                else if (Directory.Exists(this._profileManager.CurrentProfilePath))
                {
                    // When the file is missing, recovery tries UTF-8 and then UTF-16 LE. The first
                    // encoding that yields JSON wins and is written back as UTF-8 without a BOM.
                    foreach (Encoding encoding in new[] { Encoding.UTF8, Encoding.Unicode })
                    {
                        if (!TryExtractLocalConfigJson(this._profileManager.CurrentProfilePath, encoding, out var extractedJson, out var method))
                            continue;

                        File.WriteAllText(localConfigPath, extractedJson, new UTF8Encoding(false));
                        localConfigBackup = extractedJson;
                        log.WriteAsync("MainWindow", $"[OTA-UPDATE] Recovered local config from embedded text via {method}: {localConfigBackup.Length} bytes");
                        break;
                    }
                }

                // A new GUID in each temp name keeps two runs, or leftovers from an interrupted
                // one, from sharing a file.
                var tempZip = Path.Combine(Path.GetTempPath(), $"dornetix_mappool_update_{Guid.NewGuid():N}.zip");

                try
                {
                    using var downloadClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                    var response = await downloadClient.GetAsync(_mappoolDownloadUrl);
                    response.EnsureSuccessStatusCode();

                    // Without a Content-Length header totalBytes is 0 and the percentage stays 0,
                    // though the byte count is still logged.
                    var totalBytes = response.Content.Headers.ContentLength ?? 0L;
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE] Download started. Content-Length={totalBytes} bytes ({totalBytes / 1024.0 / 1024.0:F1} MB)");

                    await using var stream = await response.Content.ReadAsStreamAsync();
                    await using var fileStream = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None);

                    var buffer = new byte[81920];
                    long totalRead = 0;
                    int bytesRead;
                    var lastProgressLog = 0L;

                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        totalRead += bytesRead;
                        // Progress is logged about once per MiB, roughly every 13 reads of the
                        // 81920-byte buffer. For example, 3 MiB of 12 MiB logs 25%.
                        if (totalRead - lastProgressLog >= 1024L * 1024L)
                        {
                            var pct = totalBytes > 0 ? (totalRead * 100 / totalBytes) : 0;
                            log.WriteAsync("MainWindow", $"[OTA-UPDATE] Download progress: {totalRead / 1024.0 / 1024.0:F1} MB / {totalBytes / 1024.0 / 1024.0:F1} MB ({pct}%)");
                            lastProgressLog = totalRead;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE] Download failed: {ex.Message}");
                    // The partial ZIP is deleted, so a failed download leaves nothing behind in
                    // the temp folder.
                    try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
                    UpdateMappoolBadge(null);
                    return;
                }

                log.WriteAsync("MainWindow", $"[OTA-UPDATE] ZIP downloaded, size: {new FileInfo(tempZip).Length} bytes");

                var tempDir = Path.Combine(Path.GetTempPath(), $"dornetix_mappool_extract_{Guid.NewGuid():N}");

                log.WriteAsync("MainWindow", $"[OTA-UPDATE] >>> zipFile(exists={File.Exists(tempZip)},size={new FileInfo(tempZip).Length}), tempDir='{tempDir}', preserving '{MainWindow.MappoolVersionFile}', '{MainWindow.MappoolShortNamesFile}' + local config");

                Directory.CreateDirectory(tempDir);
                log.WriteAsync("MainWindow", $"[OTA-UPDATE] Extracting ZIP to temp: {tempDir}");

                try
                {
                    System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, tempDir, overwriteFiles: true);
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE] Extraction complete. Files: {string.Join(", ", Directory.GetFiles(tempDir, "*", SearchOption.TopDirectoryOnly).Select(Path.GetFileName))}");
                }
                catch (Exception ex)
                {
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE] Extraction failed: {ex.Message}");
                    try { File.Delete(tempZip); } catch { }
                    try { Directory.Delete(tempDir, true); } catch { }
                    UpdateMappoolBadge(null);
                    return;
                }

                MappoolPreserveData? preserveData = null;
                log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG] Before preserve: localConfigBackup is {(localConfigBackup != null ? "NOT NULL (" + localConfigBackup.Length + " bytes)" : "NULL")}");
                try
                {
                    preserveData = MappoolUpdateService.CaptureSingleFile(
                        this._profileManager.CurrentProfilePath,
                        MainWindow.mappoolDestination);
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG] After preserve: preserveData.LocalConfigJson is {(preserveData.LocalConfigJson != null ? "NOT NULL (" + preserveData.LocalConfigJson.Length + " bytes)" : "NULL")}");
                    if (preserveData.LocalConfigJson != null && localConfigBackup != null)
                    {
                        log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG] Local config file ({preserveData.LocalConfigJson.Length} bytes) > backup ({localConfigBackup.Length} bytes) — preserving local file");
                    }
                }
                catch (Exception ex)
                {
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE] Preserve warning: {ex.Message}");
                }

                log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG] Before copy: localConfigBackup is {(localConfigBackup != null ? "NOT NULL (" + localConfigBackup.Length + " bytes)" : "NULL")}");
                try
                {
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG-COPY] ENTER TRY — tempDir='{tempDir}', destDir='{MappoolDestDir}', CommonFolder='{MainWindow.CommonFolder}'");
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG-COPY] tempDir exists={Directory.Exists(tempDir)}, destDir exists={Directory.Exists(MappoolDestDir)}");
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG-COPY] Files in tempDir: {(Directory.Exists(tempDir) ? string.Join(", ", Directory.GetFiles(tempDir, "*", SearchOption.TopDirectoryOnly).Select(Path.GetFileName)) : "NO DIR")}");

                    log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG-COPY] >>> CALLING MappoolContentSync.CopyMappoolFolderToPath('{tempDir}', '{MappoolDestDir}')");
                    MappoolContentSync.CopyMappoolFolderToPath(tempDir, MappoolDestDir);
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG-COPY] >>> MappoolContentSync.CopyMappoolFolderToPath returned successfully");

                    log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG-COPY] After copy — destDir exists={Directory.Exists(MappoolDestDir)}");
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG-COPY] Files in destDir after copy: {(Directory.Exists(MappoolDestDir) ? string.Join(", ", Directory.GetFiles(MappoolDestDir, "*", SearchOption.TopDirectoryOnly).Select(Path.GetFileName)) : "NO DIR")}");

                    // Verifica se local_config existe na destDir apos a copia
                    // (se nao esta la, significa que a ZIP a sobrescreveu e o preserve falhou)
                    var destLocalConfigCheck = Path.Combine(MappoolDestDir, "mappool_local_config.json");
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG-COPY] Local config exists in destDir after copy: {File.Exists(destLocalConfigCheck)}");

                    // Se o preserve falhou e temos backup do local config, forca restore
                    if (localConfigBackup != null)
                    {
                        try
                        {
                            // When a backup exists it is always written over whatever the copy
                            // left, so the user's config wins over the one shipped in the ZIP.
                            File.WriteAllText(destLocalConfigCheck, localConfigBackup);
                            log.WriteAsync("MainWindow", $"[OTA-UPDATE] Forced local config restore: {localConfigBackup.Length} bytes written to {destLocalConfigCheck}");
                        }
                        catch (Exception ex)
                        {
                            log.WriteAsync("MainWindow", $"[OTA-UPDATE] Forced local config restore warning: {ex.Message}");
                        }
                    }
                    else if (!File.Exists(destLocalConfigCheck))
                    {
                        // No backup and no file: create minimal config
                        var minimalConfig = JsonSerializer.Serialize(new { mappoolconfigversion = _mappoolDownloadUrl ?? "unknown" }, new JsonSerializerOptions { WriteIndented = true });
                        File.WriteAllText(destLocalConfigCheck, minimalConfig);
                        log.WriteAsync("MainWindow", $"[OTA-UPDATE] Created minimal local config (no backup): {destLocalConfigCheck}");
                    }
                }
                catch (Exception ex)
                {
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE] Copy failed: {ex.Message}");
                    try { Directory.Delete(tempDir, true); } catch { }
                    UpdateMappoolBadge(null);
                    return;
                }

                try { File.Delete(tempZip); } catch { }
                try { Directory.Delete(tempDir, true); } catch { }

                // Garante local_config preservado (se algo tiver escrito por cima)
                var localConfigToRestore = preserveData?.LocalConfigJson ?? localConfigBackup;
                if (localConfigToRestore != null)
                {
                    // Restauramos o conteudo preservado em todos os casos.
                    await File.WriteAllTextAsync(localConfigPath, localConfigToRestore);
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE] Local config restored: {localConfigToRestore.Length} bytes");
                }

                log.WriteAsync("MainWindow", "[OTA-UPDATE-NATIVE] Called ExtractToDirectory(overwriteFiles=true)");

                log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG] Final: localConfigBackup is {(localConfigBackup != null ? "NOT NULL (" + localConfigBackup.Length + " bytes)" : "NULL")}");
                var localConfigPathFinal = Path.Combine(MappoolDestDir, "mappool_local_config.json");
                log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG] Final local config path: {localConfigPathFinal}");
                log.WriteAsync("MainWindow", $"[OTA-UPDATE-DEBUG] Final local config exists: {File.Exists(localConfigPathFinal)}");

                // Resolve a versao extraida:
                // 1. Raiz: {"version": "v7.2.2", ...}
                // 2. mappool_local_config.json → mappoolconfigversion (tag exata, autoritativa)
                // 3. config.json[ActiveMappoolVersion].Version
                // 4. Fallback: _mappoolDownloadUrl (filename da URL, ex: R8-v7.3.2-x)
                string? extractedVersion = MappoolContentSync.ResolveMappoolVersionFromExtractedPath(MappoolDestDir, _mappoolDownloadUrl);
                // Raw inner version e' o que vai no mappool_local_config.json (sem prefixo R8-/v).
                string rawInnerVersion = MappoolContentSync.ReadVersionFromLocalConfigDiskRaw(MappoolDestDir)
                    ?? MappoolContentSync.NormalizeMappoolVersion(_mappoolDownloadUrl, "");

                // Escreve a versao nova junto com a escrita final do config.
                if (!string.IsNullOrEmpty(rawInnerVersion))
                {
                    try
                    {
                        // A missing file is treated as an empty object, so the version can still
                        // be stamped.
                        var json = File.Exists(localConfigPathFinal)
                            ? await File.ReadAllTextAsync(localConfigPathFinal)
                            : "{}";
                        var config = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
                        // Compared as serialized JSON text: 7.3.2 becomes "\"7.3.2\"" and is
                        // matched against GetRawText. The file is rewritten only when the value
                        // actually differs.
                        var value = JsonSerializer.Serialize(rawInnerVersion);
                        bool changed = !config!.TryGetValue("mappoolconfigversion", out var existing)
                            || existing.GetRawText() != value;

                        if (changed)
                        {
                            config["mappoolconfigversion"] = JsonSerializer.SerializeToElement(rawInnerVersion);
                            await File.WriteAllTextAsync(localConfigPathFinal, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
                            log.WriteAsync("MainWindow", $"[OTA-VERSION] mappool_local_config.json updated — mappoolconfigversion={rawInnerVersion}");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WriteAsync("MainWindow", $"[OTA-VERSION] mappool_local_config.json write failed: {ex.Message}");
                    }
                }
                log.WriteAsync("MainWindow", $"[OTA-UPDATE] Extracted version: version={extractedVersion ?? "N/A"}, targetMappoolVersion={rawInnerVersion ?? "N/A"}");

                try
                {
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE] Reloading profiles via IPC (inline)...");
                    // Each middleware command has its own try, so one failure does not stop the
                    // next. The order is reload, GetState, update_mods, then reload_skins.
                    if (MainWindow.middlewareService?.IsRunning == true)
                    {
                        var reloadResp = await middlewareService.SendCommandAsync(this.websocketPort, MappoolConstants.SysReload);
                        log.WriteAsync("MainWindow", $"[OTA-UPDATE] sys.reload response: {reloadResp}");
                        // Depois de 250ms enviamos GetState para forcar a sincronizacao
                        // da vista com a resposta de sys.reload.
                        try
                        {
                            await Task.Delay(250);
                            var stateResp = await middlewareService.SendCommandAsync(this.websocketPort, MappoolConstants.GetState);
                            // Only the first 64 characters of the GetState reply go to the log.
                            log.WriteAsync("MainWindow", $"[OTA-UPDATE] sys.reload_skins post-reload GetState response: {(stateResp != null ? stateResp.Substring(0, Math.Min(stateResp.Length, 64)) + "..." : "(null)")}");
                        }
                        catch (Exception retryEx)
                        {
                            log.WriteAsync("MainWindow", $"[OTA-UPDATE] GetState post-reload failed (ignorUptodate): {retryEx.Message}");
                        }
                        // sys.update_mods: recarrega background/mod apos update do mappool
                        try
                        {
                            var updateModsResp = await middlewareService.SendCommandAsync(this.websocketPort, MappoolConstants.SysUpdateMods);
                            log.WriteAsync("MainWindow", $"[OTA-UPDATE] sys.update_mods response: {updateModsResp}");
                        }
                        catch (Exception updEx)
                        {
                            log.WriteAsync("MainWindow", $"[OTA-UPDATE] sys.update_mods post-OTA failed: {updEx.Message}");
                        }
                        // sys.reload_skins: recarrega skins com palette/version atualizadas
                        try
                        {
                            var skinResp = await middlewareService.SendCommandAsync(this.websocketPort, MappoolConstants.SysReloadSkins);
                            log.WriteAsync("MainWindow", $"[OTA-UPDATE] sys.reload_skins response: {skinResp}");
                        }
                        catch (Exception skinEx)
                        {
                            log.WriteAsync("MainWindow", $"[OTA-UPDATE] sys.reload_skins post-OTA failed: {skinEx.Message}");
                        }
                    }
                    else
                    {
                        log.WriteAsync("MainWindow", $"[OTA-UPDATE] Middleware not running — skipping profile reload.");
                    }
                }
                catch (Exception reloadEx)
                {
                    log.WriteAsync("MainWindow", $"[OTA-UPDATE] Profile reload failed: {reloadEx.Message}");
                }

                // Oculta badge imediatamente — update concluido.
                _installedMappoolVersion = extractedVersion;
                _mappoolUpdateInProgress = false;
                ClearMappoolBadge();
                log.WriteAsync("MainWindow", $"[OTA-UPDATE] Update completed. Badge hidden. New version: {extractedVersion ?? "unknown"} (backgrounded post-refresh)");

                // Reload background via middleware
                if (MainWindow.middlewareService?.IsRunning == true)
                {
                    try
                    {
                        var ok = await MainWindow.middlewareService.ReloadBackgroundAsync(
                            this._currentAccountShortName, this._profileManager.CurrentProfileName, MainWindow.CommonFolder);
                        log.WriteAsync("MainWindow", $"[MAPPOOL-BACKGROUND-RELOAD] {(ok ? "OK" : "FAILED")}");
                    }
                    catch (Exception bgEx)
                    {
                        log.WriteAsync("MainWindow", $"[MAPPOOL-BACKGROUND-RELOAD] EXCEPTION: {bgEx.Message}");
                    }
                }

                // Hard restart em background
                _ = Task.Run(async () =>
                {
                    // Runs on the thread pool without being awaited. The update method returns
                    // first, and any restart failure is only logged.
                    try { await RunToHardRestartAsync(); }
                    catch (Exception restartEx)
                    { log.WriteAsync("MainWindow", $"[OTA-UPDATE] Background RunToHardRestartAsync failed: {restartEx.Message}"); }
                });
            }
            catch (Exception ex)
            {
                log.WriteAsync("MainWindow", $"[OTA-UPDATE] Unexpected error: {ex.Message}");
                _mappoolUpdateInProgress = false;
                // On an unexpected error the badge falls back to the last known installed version
                // rather than to null.
                UpdateMappoolBadge(_installedMappoolVersion);
            }
        }

        /// <summary>
        /// Extracts every entry of an in-memory ZIP under destDir, overwriting files. Entries named
        /// mappoolDestination are skipped and go through preserveData instead. temporaryKeepMeta is
        /// only logged here.
        /// </summary>
        private void ExtractFromEmbeddedZip(byte[] zipSource, string destDir, bool temporaryKeepMeta, bool preserveFeatured, MappoolPreserveData? preserveData)
        {
            log.WriteAsync("MainWindow", $"[MAPPOOL-EXTRACT] Extracting embedded mappool ({zipSource.Length} bytes) to {destDir} [keepMeta={temporaryKeepMeta}, preserveFeatured={preserveFeatured}]");

            if (!Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            using var ms = new MemoryStream(zipSource);
            using var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read);

            foreach (var entry in archive.Entries)
            {
                // The match is on the entry's file name alone, so a file with that name is skipped
                // in any folder of the archive.
                if (entry.Name == MainWindow.mappoolDestination) continue;

                var fullPath = Path.Combine(destDir, entry.FullName);

                var dir = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Folder entries have an empty Name; for those only the directory is created.
                if (!string.IsNullOrEmpty(entry.Name))
                {
                    entry.ExtractToFile(fullPath, overwrite: true);
                    log.WriteAsync("MainWindow", $"[MAPPOOL-EXTRACT] Extracted: {entry.FullName}");
                }
            }

            // Preservação do .featured (embedded zip)
            if (preserveFeatured)
            {
                // Featured restore runs after extraction, so the ZIP cannot overwrite the restored
                // file.
                try { FeaturedFileManager.CopyFromUserProfile(this._profileManager.CurrentProfileName); }
                catch (Exception ex) { log.WriteAsync("MainWindow", $"[MAPPOOL-EXTRACT-FEATURED] Restore exception (embedded): {ex.Message}"); }
            }

            var localConfigPath = Path.Combine(destDir, "mappool_local_config.json");
            if (preserveData != null)
            {
                // Se o preserve trouxe um local_config maior que o que veio do ZIP (o local precede),
                // usa o dele — evita mascarar personalizações feitas pelo usuário num dir de staging.
                var isStagingDir = destDir == Path.Combine(this._profileManager.CurrentProfilePath, "downloads");
                if (isStagingDir && preserveData.LocalConfigExists)
                {
                    var freshLocalConfig = File.Exists(localConfigPath) ? File.ReadAllText(localConfigPath) : string.Empty;
                    // When the preserved JSON is longer than the freshly extracted file, it is
                    // dropped before RestoreSingleFile runs. For example, 900 preserved bytes
                    // against a 200-byte extracted file sets it to null.
                    if (preserveData.LocalConfigJson!.Length > freshLocalConfig.Length)
                    {
                        log.WriteAsync("MainWindow", $"[MAPPOOL-EXTRACT] Local config ZIP ed. ausente ({freshLocalConfig.Length}B) — local precede: {preserveData.LocalConfigJson.Length}B, skip restore");
                        preserveData.LocalConfigJson = null;
                    }
                }
                MappoolUpdateService.RestoreSingleFile(destDir, preserveData, MainWindow.mappoolDestination);
            }
        }

        /// <summary>
        /// Errors are only logged, so a failed restore never stops the caller.
        /// </summary>
        private void RestoreMappoolMetaFromBackup()
        {
            try
            {
                var destPath = Path.Combine(CommonFolder, MainWindow.mappoolDestination);
                var stagingPath = Path.Combine(CommonFolder, "assets", "mappool", MainWindow.mappoolDestination);
                MappoolUpdateService.RestoreMetaFromBackup(destPath, stagingPath);
                log.WriteAsync("MainWindow", $"[MAPPOOL-META] Action picker meta preserved at {destPath}");
            }
            catch (Exception ex)
            {
                log.WriteAsync("MainWindow", $"[MAPPOOL-META] RestoreMappoolMetaFromBackup warning: {ex.Message}");
            }
        }

        /// <summary>
        /// Verifica se a configuração do túnel está corrompida.
        /// Detecta shapes incompativeis:
        ///   - PublicKey/PrivateKey/Endpoint duplicados (multi-linha)
        ///   - [Peer] duplicado
        ///   - Config em disco sem Address interno
        /// Retorna true se o túnel foi corrompido.
        /// </summary>
        private bool ConfigurationHasDuplicateKeys(System.Diagnostics.Process process)
        {
            // Le a config bruta (nao normalizada) — normalize apaga duplicados.
            try
            {
                // Any failure, including a dump process that cannot start, counts as not
                // corrupted.
                var dumpInfo = Mihomo.CreateProcessStart(["/dumpsettings", ConfigurationName]);
                using var dump = System.Diagnostics.Process.Start(dumpInfo);
                if (dump == null) return false;
                // Waits at most 3 seconds; ReadToEnd then blocks until the process closes its
                // output.
                dump.WaitForExit(3000);
                var rawDump = dump.StandardOutput.ReadToEnd();

                // Counts are case-insensitive. Up to two of each key is tolerated; only a third
                // PublicKey, PrivateKey or Endpoint counts as a duplicate.
                var pkCount = System.Text.RegularExpressions.Regex.Matches(rawDump, @"PublicKey\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
                var skCount = System.Text.RegularExpressions.Regex.Matches(rawDump, @"PrivateKey\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
                var epCount = System.Text.RegularExpressions.Regex.Matches(rawDump, @"Endpoint\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;

                // Detecta [Peer] duplicado. Normal: 1 [Peer]. >=2 = corrupted.
                var peerCount = System.Text.RegularExpressions.Regex.Matches(rawDump, @"\[Peer\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
                // The peer count decides on its own. A single [Peer] moves on to the disk check.
                if (peerCount >= 2)
                    return true;

                // Le o conf do DISCO (o dump nao traz a linha Address): sem Address inner
                // o adapter nao sobe.
                if (!string.IsNullOrEmpty(configFile) && File.Exists(configFile))
                {
                    // A disk config without the inner address marks the tunnel corrupted even when
                    // the dump looks fine. With no config file this check is skipped.
                    if (!DiskConfigHasInnerAddress(File.ReadAllText(configFile)))
                        return true;
                }

                // Duplicados em PublicKey/PrivateKey/Endpoint
                return pkCount > 2 || skCount > 2 || epCount > 2;
            }
            catch
            {
                return false;
            }
        }

        private void CreateConfigurationFile(string filePath, string serverEndpoint, string clientPrivateKey,
            string serverPublicKey, string clientIP, string dns, string cidr, string? presharedKey)
        {
            var lines = new List<string>
        {
            "[Interface]",
            $"PrivateKey = {clientPrivateKey}",
            $"Address = {clientIP}/{cidr}",
            $"DNS = {dns}",
            "MTU = 1380",
            "",
            "[Peer]",
            $"PublicKey = {serverPublicKey}"
        };

            // PresharedKey is written only when non-empty, and stays in the [Peer] section after
            // PublicKey.
            if (!string.IsNullOrEmpty(presharedKey))
            {
                lines.Add($"PresharedKey = {presharedKey}");
            }

            lines.AddRange([
                "AllowedIPs = 0.0.0.0/0, ::/0",
            $"Endpoint = {serverEndpoint}",
            "PersistentKeepalive = 25"
            ]);

            System.IO.File.WriteAllLines(filePath, lines);
        }
    }
}
