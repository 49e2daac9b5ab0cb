using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System;
using System.IO;
using System.Net.NetworkInformation;

using Avalonia.Interactivity;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Media;
using Velopack;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using PriveVex.Models;
using PriveVex.Services;
using Microsoft.Toolkit.Uwp.Notifications;

using System.Management;

namespace PriveVex;

public partial class MainWindow : Window
{
    private void tailTransfer()
    {
        Tunnel.Driver.Adapter? adapter = null;

        while (threadsRunning)
        {
            // Inner loop: keeps retrying every 2 s while the service throws. It exits as soon as
            // the call no longer throws, even when not connected; in that case adapter stays null
            // and the outer else branch waits 1 s.
            if (adapter == null)
            {
                while (threadsRunning)
                {
                    try
                    {
                        if (connected) adapter = Tunnel.Service.GetAdapter(configFile);
                    }
                    catch
                    {
                        // Service.exe ainda inicializando ou config corrompida
                        // mid-handshake. Aguarda 2s antes de retentar (evita CPU spin).
                        try { System.Threading.Thread.Sleep(2000); } catch { }
                        continue;
                    }
                    break;
                }
            }

            if (adapter != null)
            {
                try
                {
                    ulong rx = 0, tx = 0;
                    // GetConfiguration pode congelar quando o adapter está num estado
                    // inconsistente. Wrap com Task.Wait(timeout) — se trava, descarta
                    // o adapter e força re-acquire no próximo loop.
                    var currentAdapter = adapter;
                    // GetConfiguration runs on a pool thread so that a stuck driver call cannot
                    // block this loop. If it hangs, that pool thread stays blocked; only the wait
                    // below gives up.
                    var configTask = Task.Run(() => currentAdapter.GetConfiguration());
                    // If the wait fails, the adapter reference is dropped without Dispose, because
                    // a Dispose call could hang on the same stuck driver.
                    if (!configTask.Wait(GetConfigurationTimeoutMs))
                    {
                        // O travamento pode aparecer em qualquer fase de desconexão.
                        // Fora de uma sessão monitorada só descarta o adapter.
                        if (!monitorConnection)
                        {
                            adapter = null;
                            continue;
                        }
                        AddLog($"⚠ Driver WireGuard não respondeu em {GetConfigurationTimeoutMs}ms (GetConfiguration) — pode estar travado, forçando reconexão");
                        _sessionCollector.Log($"Driver não respondeu (GetConfiguration timeout {GetConfigurationTimeoutMs}ms) — forçando reconexão");
                        adapter = null;
                        TriggerDisconnect("O driver de rede não respondeu a tempo. Desconectamos para você reconectar.");
                        continue;
                    }
                    Tunnel.Driver.Adapter.Interface iface = configTask.Result;
                    DateTime latest = DateTime.MinValue;
                    foreach (Tunnel.Driver.Adapter.Peer peer in iface.Peers)
                    {
                        // Totals are summed over every peer, and the newest handshake across all
                        // peers is the one tracked.
                        rx += peer.RxBytes; tx += peer.TxBytes;
                        if (peer.LastHandshake > latest) latest = peer.LastHandshake;
                    }

                    // Detecta instabilidade: handshake refeito prematuramente
                    // (sinal de drops na Starlink, link flappando)
                    if (_lastKnownHandshakeUtc.HasValue && latest > _lastKnownHandshakeUtc.Value)
                    {
                        // roamAge is the gap between two handshakes seen in a row. Example:
                        // handshakes at 10:00:00 and 10:01:20 give 80 s, which is under 100 s and
                        // gets logged.
                        var roamAge = latest - _lastKnownHandshakeUtc.Value;
                        // handshake normal a cada 120-180s; se renovou em < 100s, foi drop
                        if (roamAge.TotalSeconds < 100 && (DateTime.UtcNow - _lastInstabilityLogUtc) > InstabilityLogCooldown)
                        {
                            AddLog($"⚠ handshake refeito após só {roamAge.TotalSeconds:F0}s (esperado ~120-180s) — possível perda/instabilidade real");
                            _lastInstabilityLogUtc = DateTime.UtcNow;
                        }
                    }
                    // MinValue means no peer has done a handshake yet; storing it would make the
                    // next real handshake look like an instant renewal.
                    if (latest > DateTime.MinValue) _lastKnownHandshakeUtc = latest;

                    // Persiste o último total bom, para manter o resumo mesmo
                    // se rx/tx zerar na desconexão.
                    if (rx > _lastSeenRxBytes) _lastSeenRxBytes = rx;

                    // Atualiza contadores atuais pra ping-based disconnect detectar idle
                    _currentRxBytes = rx;
                    _currentTxBytes = tx;

                    // Atualiza stats coletadas pra SessionReporter
                    _sessionCollector.UpdateStats((long)rx, (long)tx);

                    Dispatcher.UIThread.InvokeAsync(() => {
                        updateTransferTitle(rx, tx);
                    });

                    // Bandwidth guard: DorneTix é pra jogos, não streaming/download.
                    // Se RX passar de 7 Mbps em média sustentada
                    // por BandwidthGuardWindowSeconds, desconecta + cooldown.
                    if (_lastRxSampleBytes > 0 && rx >= _lastRxSampleBytes)
                    {
                        // Samples are taken about once per second (the loop sleeps 1000 ms), so
                        // the byte delta is treated as bytes per second; dividing by 125000
                        // (1,000,000 bits / 8) gives Mbps. Example: a 1,250,000-byte delta is 10
                        // Mbps.
                        var deltaMbps = (rx - _lastRxSampleBytes) / 125000.0; // bytes/s → Mbps
                        _bandwidthMbpsSamples.Enqueue(deltaMbps);
                        while (_bandwidthMbpsSamples.Count > BandwidthGuardWindowSeconds)
                            _bandwidthMbpsSamples.Dequeue();

                        // The average is only taken once the queue holds a full window, so a short
                        // burst right after the first samples cannot trigger a disconnect on its
                        // own.
                        if (_bandwidthMbpsSamples.Count >= BandwidthGuardWindowSeconds)
                        {
                            // Aqueceu: precisa estar conectado há > 15s pra confiar
                            var sessionAge = (DateTime.UtcNow - _sessionConnectedAt).TotalSeconds;
                            // The guard stays off for the first 15 seconds of a session, even with
                            // a full window, so the initial handshake and setup traffic are never
                            // judged.
                            if (sessionAge > BandwidthGuardGraceSeconds)
                            {
                                var avg = _bandwidthMbpsSamples.Average();
                                if (avg > BandwidthGuardMbpsThreshold)
                                {
                                    AddLog($"⚠ Uso de banda incompatível com jogo: {avg:F1} Mbps média em {BandwidthGuardWindowSeconds}s → desconectando");
                                    _sessionCollector.Log($"Bandwidth guard: avg={avg:F1}Mbps threshold=7Mbps");
                                    // The 10-minute cooldown is stored here and enforced
                                    // elsewhere; this loop only sets it.
                                    _bandwidthGuardCooldownUntil = DateTime.UtcNow.AddMinutes(BandwidthGuardCooldownMinutes);
                                    TriggerDisconnect($"Uso incompatível com jogo detectado ({avg:F0} Mbps). O DorneTix é para jogos — desative streams/downloads e reconecte manualmente.");
                                    // Clearing the queue after a trip makes sure the next session
                                    // starts a fresh window and the old high readings are never
                                    // averaged again.
                                    _bandwidthMbpsSamples.Clear();
                                }
                            }
                        }
                    }
                    // The sample baseline is updated on every pass, including passes where the
                    // counter went down, so the next delta is measured from the new lower value.
                    _lastRxSampleBytes = rx;

                    // Sync ativo: reinjeta rotas da tabela que o driver WG destruiu
                    if (_multipathRouter != null && _multipathRouter.IsRunning && _routeHeartbeat != null)
                    {
                        // Routes are synced every pass while the multipath router runs, so routes
                        // the driver removed come back within about one second.
                        _routeHeartbeat.SyncActiveRoutes(_multipathRouter.CurrentRoutes);
                    }

                    Thread.Sleep(1000);
                }
                catch
                {
                    // peer.TxBytes etc. podem falhar com driver mid-reset
                    // (espelho defensivo do desconectar resiliente).
                    try { adapter?.Dispose(); } catch { }
                    adapter = null;
                }
            }
            else
            {
                // Sem adapter (desconectado): aguarda antes de verificar de novo.
                try { Thread.Sleep(1000); } catch { }
            }

        }

        // Final release once threadsRunning is false. The loop is stopped by the Interrupt/Join in
        // MainWindow_Closing, and the empty catches around Sleep absorb that interrupt.
        try { adapter?.Dispose(); } catch { }
    }

    /// <summary>
    /// Mede RTT do baseline (BR sem VPN) — usa apenas 3 pings consecutivos.
    /// Retorna mediana ms ou null se falhar (não-fatal pra fluxo de conexão).
    /// </summary>
    private async Task<int?> MeasureBaselinePingAsync()
    {
        try
        {
            var samples = new List<int>();
            using (var p = new System.Net.NetworkInformation.Ping())
            {
                // Three pings at 2000 ms each make the worst case about 6 seconds before this
                // returns.
                for (int i = 0; i < 3; i++)
                {
                    var reply = await p.SendPingAsync(App.ProbeAddress(BaselinePingTarget), 2000);
                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                        samples.Add((int)reply.RoundtripTime);
                }
                if (samples.Count == 0) return null;
                samples.Sort();
                // Failed replies are left out, so the median comes from 1 to 3 samples. With 2
                // samples, index 1 picks the higher one. Example: [30, 45] returns 45.
                return samples[samples.Count / 2]; // mediana
            }
        }
        catch { return null; }
    }

    // ─── Limpeza de Túneis ───
    private void CleanupAllWireGuardTunnels()
    {
        try
        {
            AddLog("Limpando túneis WireGuard órfãos...");

            try
            {
                // Remove o serviço
                Tunnel.Service.Remove(configFile, false);
                AddLog("✓ Túnel principal removido");
            }
            catch (Exception ex)
            {
                // Ignora erros se o túnel não existe
                if (!ex.Message.Contains("1060") && !ex.Message.Contains("1062"))
                {
                    AddLog($"Aviso ao remover túnel: {ex.Message}");
                }
            }
            
            // Remove arquivo de log
            try
            {
                if (File.Exists(logFile))
                    File.Delete(logFile);
            }
            catch { }
            
            // Remove arquivo de config
            try
            {
                if (File.Exists(configFile))
                    File.Delete(configFile);
            }
            catch { }
        }
        catch (Exception ex)
        {
            AddLog($"Erro na limpeza de túneis: {ex.Message}");
        }
    }
    private void Application_ApplicationExit(object? sender, EventArgs e)
    {
        // Limpa túneis ao fechar o aplicativo
        CleanupAllWireGuardTunnels();
    }

    private async void MainWindow_Opened(object? sender, EventArgs e)
    {
        // Avalonia chama Opened toda vez que a janela recebe foco após hide/show.
        // Sem guard, ao reabrir da bandeja todos os serviços de legenda,
        // polling thread e subscription checks recomeçavam do zero.
        if (_openedOnce) return;
        _openedOnce = true;

        // Limpa túneis órfãos de sessões anteriores
        AddLog("Verificando túneis órfãos...");
        // Stale tunnels are removed first and the route flush is started without waiting, so it
        // can run alongside the main-tunnel removal below.
        CleanupStaleTunnels();
        // Remove rotas residuais de sessões anteriores.
        _ = FlushOrphanedDornetixRoutesAsync();

        try
        {
            Tunnel.Service.Remove(configFile, false);
            AddLog("✓ Túnel órfão removido");
        }
        catch (Exception ex)
        {
            if (!ex.Message.Contains("1060") && !ex.Message.Contains("1062"))
            {
                AddLog($"Aviso: {ex.Message}");
            }
        }

        // Threads are started only while still Unstarted. A Thread object cannot be restarted, and
        // Start on one that already ran would throw.
        if (!threadsRunning)
        {
            threadsRunning = true;
            if (logPrintingThread.ThreadState == System.Threading.ThreadState.Unstarted)
                logPrintingThread.Start();
            if (transferUpdateThread.ThreadState == System.Threading.ThreadState.Unstarted)
                transferUpdateThread.Start();
        }

        // Validação da assinatura no startup.
        await CheckSubscriptionStatusAsync(false);
    }

    private void SetupTrayIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "favicon.ico");
            WindowIcon? winIcon = null;
            if (File.Exists(iconPath))
                winIcon = new WindowIcon(iconPath);
            else
                winIcon = this.Icon;

            _trayIcon = new TrayIcon
            {
                Icon = winIcon,
                ToolTipText = "DorneTix - Desconectado",
                IsVisible = true,
            };
            _trayIcon.Clicked += (s, e) =>
            {
                ShowInTaskbar = true;
                this.Show();
                WindowState = WindowState.Normal;
                this.Activate();
            };
            RebuildTrayMenu();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[Tray] Erro ao criar tray icon: {ex.Message}");
        }
    }

    private void RebuildTrayMenu()
    {
        if (_trayIcon == null) return;

        var menu = new NativeMenu();

        // Status no topo
        string statusText;
        if (connected && _selectedRelay != null)
            statusText = $"Conectado — {_selectedRelay.name ?? "Relay"} ({_selectedRelay.PingMs}ms)";
        else if (_isAutoMode)
            statusText = $"Modo Automático — aguardando jogo...";
        else
            statusText = "Desconectado";

        var statusItem = new NativeMenuItem(statusText) { IsEnabled = false };
        menu.Items.Add(statusItem);
        menu.Items.Add(new NativeMenuItemSeparator());

        // Games status
        var activeGames = _games.Where(g => g.IsOptimized).ToList();

        if (activeGames.Count > 0)
        {
            var gamesHeader = new NativeMenuItem("Jogos Ativos") { IsEnabled = false };
            menu.Items.Add(gamesHeader);

            foreach (var game in activeGames)
            {
                var gameStatus = connected ? $"  ● {game.Name}" : $"  ○ {game.Name}";
                var gameItem = new NativeMenuItem(gameStatus) { IsEnabled = false };
                menu.Items.Add(gameItem);
            }
            menu.Items.Add(new NativeMenuItemSeparator());
        }

        // Modo Automático toggle (exibe apenas se está ativo)
        if (_isAutoMode)
        {
            var autoModeItem = new NativeMenuItem("Desligar modo automático");
            autoModeItem.Click += (s, e) =>
            {
                // Unchecking the toggle on the UI thread lets its own handler turn off auto mode,
                // so the tray has no second code path for it.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (AutoModeToggle != null)
                        AutoModeToggle.IsChecked = false;
                    else if (AutoModeToggleAdmin != null)
                        AutoModeToggleAdmin.IsChecked = false;
                });
            };
            menu.Items.Add(autoModeItem);
            menu.Items.Add(new NativeMenuItemSeparator());
        }

        // Conectar/Desconectar (oculto quando modo automático ativo)
        if (!_isAutoMode)
        {
            // The item is kept in a field, and it is replaced each time the menu is rebuilt.
            _trayConnectItem = new NativeMenuItem(connected ? "Desconectar" : "Conectar");
            _trayConnectItem.Click += (s, e) =>
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Raising the button's Click reuses the connect/disconnect handler, so the
                    // tray follows the same flow as the button.
                    if (ConnectButton != null)
                        ConnectButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    else if (ConnectButtonAdmin != null)
                        ConnectButtonAdmin.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                });
            };
            menu.Items.Add(_trayConnectItem);
        }

        // Abrir
        var openItem = new NativeMenuItem("Abrir DorneTix");
        openItem.Click += (s, e) =>
        {
            ShowInTaskbar = true;
            this.Show();
            WindowState = WindowState.Normal;
            this.Activate();
        };
        menu.Items.Add(openItem);
        menu.Items.Add(new NativeMenuItemSeparator());

        // Sair — sem confirmação ao fechar a bandeja
        var quitItem = new NativeMenuItem("Sair");
        quitItem.Click += (s, e) =>
        {
            // Setting this flag before Close makes MainWindow_Closing skip the hide-to-tray branch
            // and shut down for real.
            _isClosingForReal = true;
            this.Close();
        };
        menu.Items.Add(quitItem);

        _trayIcon.Menu = menu;
    }

    private void UpdateTrayStatus()
    {
        if (_trayIcon == null) return;

        var activeGameNames = _games.Where(g => g.IsOptimized).Select(g => g.Name).ToList();

        // Tooltip
        if (connected)
        {
            var relayName = _selectedRelay?.name ?? "Relay";
            var gamesList = activeGameNames.Count > 0 ? "\n" + string.Join(", ", activeGameNames) : "";
            _trayIcon.ToolTipText = $"DorneTix — Conectado ({relayName}){gamesList}";
        }
        else if (_isAutoMode)
            _trayIcon.ToolTipText = "DorneTix — Modo Automático";
        else
            _trayIcon.ToolTipText = "DorneTix — Desconectado";

        // Rebuild menu to reflect current state
        RebuildTrayMenu();
    }

    private void ShowTrayNotification(string title, string message)
    {
        try
        {
            // Fora do Windows o WinRT falha ao iniciar, e o objeto meio criado derruba o processo
            // depois, no finalizador (fora deste try/catch): a falha é levantada aqui antes.
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("notificações do Windows indisponíveis neste sistema");

            var logoTexto = Path.Combine(AppContext.BaseDirectory, "Assets", "dornetixLogotexto.png");

            var builder = new ToastContentBuilder()
                .AddText(title)
                .AddText(message)
                .SetToastDuration(ToastDuration.Short);

            if (File.Exists(logoTexto))
                builder.AddAppLogoOverride(new Uri(logoTexto), ToastGenericAppLogoCrop.Circle);

            builder.AddAudio(new ToastAudio { Silent = true });
            builder.Show();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Toast] Erro na notificação: {ex.Message}");
        }
    }

    public void CheckMinimizedStart(string[] args)
    {
        if (args.Contains("--minimized"))
        {
            // Se há uma atualização pendente, abre a janela para o usuário aplicar
            if (App.HasPendingUpdate)
            {
                AddLog("Atualização disponível — abrindo janela");
                return;
            }
            this.WindowState = WindowState.Minimized;
            this.ShowInTaskbar = false;
            // Hide is posted at Background priority so it runs after the window has finished
            // opening; hiding earlier could be undone by the show.
            Dispatcher.UIThread.Post(() =>
            {
                this.Hide();
            }, DispatcherPriority.Background);
        }
    }

    private void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Se conectado ou modo automático, minimiza pra bandeja em vez de fechar
        if ((connected || _isAutoMode) && !_isClosingForReal)
        {
            e.Cancel = true;
            ShowInTaskbar = false;
            this.Hide();

            var msg = connected ? "Conexão ativa — minimizado na bandeja" : "Modo automático ativo em segundo plano";
            ShowTrayNotification("DorneTix", msg);
            return;
        }

        // Para o timer de revalidação ANTES de signalar dispose das threads.
        // Evita que um callback recém-disparado tente acessar UI fora de Dispatcher
        // (Dispatcher.UIThread.InvokeAsync em CheckSubscriptionStatus depois do Close).
        StopSubscriptionRecheckTimer();

        // Close normal / Quit do tray
        threadsRunning = false;
        monitorConnection = false;
        // Interrupt wakes threads out of Sleep so Join does not wait a full sleep period; the
        // loops then exit on threadsRunning being false.
        logPrintingThread.Interrupt();
        transferUpdateThread.Interrupt();
        connectionMonitorThread?.Interrupt();
        try { logPrintingThread.Join(); } catch { }
        try { transferUpdateThread.Join(); } catch { }
        try { connectionMonitorThread?.Join(); } catch { }

        // Libera o timer do daily report (senão Timer.OnTick dispara em app morto)
        _reportTimer?.Dispose();

        // Para os monitors
        _processMonitor.Stop();
        _windivertMonitor.Stop();
        _winDivertReroute?.Stop();
        _winDivertDiscordReroute?.Stop();
        _winDivertProcessMonitor?.Stop();

        // Para AutoModeController
        _autoMode.Stop();

        // Destrói tray
        if (_trayIcon != null)
        {
            _trayIcon.IsVisible = false;
            _trayIcon.Dispose();
        }

        // Endpoints are saved before the tunnel cleanup, and the IP report runs before the
        // monitors are disposed, because the report still uses the monitors' data.
        SavePendingEndpointsToDisk();
        CleanupAllWireGuardTunnels();
        try { ReportDetectedIpsToBackend(); } catch { }

        // Agora sim a fila async de relatório está consolidada — libera os monitors.
        _processMonitor.Dispose();
        _windivertMonitor.Dispose();

        // Para o serviço do driver WinDivert ao fechar o app.
        try
        {
            if (WinDivertNative.StopService(3))
                AddLogQuiet("[WinDivert] serviço do driver parado ao fechar o app");
        }
        catch (Exception ex)
        {
            AddLogQuiet($"[WinDivert] ⚠ não consegui parar o serviço do driver ao fechar ({ex.Message}) -- não é fatal, só fica registrado pra próxima abertura do Windows/reboot");
        }
    }

    private static string formatBytes(ulong bytes)
    {
        decimal dLen = bytes;
        string postFix = "";
        foreach (var unit in new[] { "B", "KiB", "MiB", "GiB", "TiB" })
        {
            postFix = unit;
            // Divides by 1024 until the value is below 1024 or the units run out. Example:
            // 1,572,864 bytes gives "1.5 MiB"; anything past TiB stays in TiB.
            if (dLen < 1024M) break;
            dLen /= 1024;
        }
        return string.Format("{0:0.##} {1}", dLen, postFix);
    }

    private void ConfigureLayoutForUser(bool isAdmin)
    {
        _isAdmin = isAdmin;

        if (isAdmin)
        {
            // Mostra layout admin completo
            if (AdminLayout != null) AdminLayout.IsVisible = true;
            if (UserLayout != null) UserLayout.IsVisible = false;
        }
        else
        {
            // Mostra layout usuário simplificado
            if (AdminLayout != null) AdminLayout.IsVisible = false;
            if (UserLayout != null) UserLayout.IsVisible = true;
        }
    }

    private void updateTransferTitle(ulong rx, ulong tx)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Admin view
            if (UploadLabel != null)   UploadLabel.Text = formatBytes(tx);
            if (DownloadLabel != null) DownloadLabel.Text = formatBytes(rx);

            // User view
            if (UploadLabelUser != null)   UploadLabelUser.Text = formatBytes(tx);
            if (DownloadLabelUser != null) DownloadLabelUser.Text = formatBytes(rx);
        });
    }

    /// <summary>
    /// Loop em background que lê os contadores do WinDivert (captura + injeção)
    /// e atualiza os cards de upload/download na UI a cada 250ms.
    /// </summary>
    private void StartWinDivertStatsLoop()
    {
        // Any earlier loop is cancelled first, so two loops never write the same labels.
        _winDivertStatsCts?.Cancel();
        _winDivertStatsCts = new CancellationTokenSource();
        var ct = _winDivertStatsCts.Token;

        // Captions estáticos.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            var blue = new SolidColorBrush(Color.FromRgb(0x2a, 0x5f, 0xd0));
            var red  = new SolidColorBrush(Color.FromRgb(0xd0, 0x2a, 0x3f));

            // Admin
            if (UploadCaption != null)   { UploadCaption.Text = "↑ Upload";   UploadCaption.Foreground = blue;  }
            if (DownloadCaption != null) { DownloadCaption.Text = "↓ Download"; DownloadCaption.Foreground = red; }

            // User
            if (UploadCaptionUser != null)   { UploadCaptionUser.Text = "↑ Upload";   UploadCaptionUser.Foreground = blue;  }
            if (DownloadCaptionUser != null) { DownloadCaptionUser.Text = "↓ Download"; DownloadCaptionUser.Foreground = red; }
        });

        _ = Task.Run(async () =>
        {
            // Diff acumulador pra calcular bytes/s a cada 250ms (o primeiro tick só toma a base:
            // os contadores já vêm somando desde o início do reroute).
            ulong? prevBytesIn  = null;
            ulong? prevBytesOut = null;

            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(250, ct); } catch (TaskCanceledException) { break; }

                if (_windivertCapture == null || _windivertInject == null) continue;
                var captureSnap = _windivertCapture.LastSnapshot;
                var injectSnap  = _windivertInject.LastSnapshot;

                // Soma entrada (capture) + saída (inject) — útil pra ver fluxo bidir.
                ulong bytesIn  = captureSnap.bytesIn  + injectSnap.bytesIn;
                ulong bytesOut = captureSnap.bytesOut + injectSnap.bytesOut;

                // A delta over 250 ms times 4 gives bytes per second, and dividing by 1024² gives
                // MB/s. Example: 262,144 bytes in 250 ms gives 1.00 MB/s. If the counters restart
                // lower, the unsigned subtraction wraps around.
                double upRate   = ((bytesOut - (prevBytesOut ?? bytesOut)) * 4) / (1024.0 * 1024.0);   // MB/s sai (250ms ×4 = 1s)
                double downRate = ((bytesIn  - (prevBytesIn ?? bytesIn))  * 4) / (1024.0 * 1024.0);   // MB/s chega
                prevBytesIn  = bytesIn;
                prevBytesOut = bytesOut;

                var upText   = $"{upRate:F2} MB/s";
                var downText = $"{downRate:F2} MB/s";
                // Verde forte: passou de ~0.01 MB/s (10 KB/s) — humano vê "tá fluindo".
                // Abaixo disso é ruído de outros processos, fica cinza neutro.
                // Pincéis imutáveis: este loop roda fora da thread de UI.
                const double ACTIVITY_THRESHOLD = 0.01;
                var active   = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.FromRgb(0x2e, 0x7d, 0x32)); // forest green activity
                var ambient  = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.FromRgb(0x6e, 0x6e, 0x75)); // muted graphite at idle
                var upBrush   = upRate   > ACTIVITY_THRESHOLD ? active : ambient;
                var downBrush = downRate > ACTIVITY_THRESHOLD ? active : ambient;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (UploadLabel   != null) UploadLabel.Text   = upText;
                    if (DownloadLabel != null) DownloadLabel.Text = downText;
                    if (UploadLabelUser   != null) UploadLabelUser.Text   = upText;
                    if (DownloadLabelUser != null) DownloadLabelUser.Text = downText;
                    if (UploadCaption   != null) UploadCaption.Foreground   = upBrush;
                    if (DownloadCaption != null) DownloadCaption.Foreground = downBrush;
                    if (UploadCaptionUser   != null) UploadCaptionUser.Foreground   = upBrush;
                    if (DownloadCaptionUser != null) DownloadCaptionUser.Foreground = downBrush;
                });
            }
        }, ct);
    }

    private void ResetStatsPanelToIdle()
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Volta Captions ao texto neutro de idle (Desconectado vira status principal).
            if (UploadCaption != null)   UploadCaption.Text = "Status";
            if (DownloadCaption != null) DownloadCaption.Text = "";
            if (UploadCaptionUser != null)   UploadCaptionUser.Text = "Status";
            if (DownloadCaptionUser != null) DownloadCaptionUser.Text = "";

            if (UploadLabel != null)     UploadLabel.Text = "Desconectado";
            if (DownloadLabel != null)   DownloadLabel.Text = "";
            if (UploadLabelUser != null) UploadLabelUser.Text = "Desconectado";
            if (DownloadLabelUser != null) DownloadLabelUser.Text = "";
        });
    }

    private void StopWinDivertStatsLoop()
    {
        _winDivertStatsCts?.Cancel();
        // The token source is cancelled but not disposed.
        _winDivertStatsCts = null;
        ResetStatsPanelToIdle();
    }

    private List<string> NormalizeIpCidr(string ipCidr)
    {
        var result = new List<string>();

        if (string.IsNullOrWhiteSpace(ipCidr))
            return result;

        // Aceita múltiplas entradas (ex: "203.0.113.10, 203.0.113.0/24")
        var parts = ipCidr.Split(
            new[] { ',', ';', ' ' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries
        );

        foreach (var p in parts)
        {
            var ip = p.Trim();

            if (string.IsNullOrEmpty(ip))
                continue;

            // An entry without a slash is treated as one host: /32 for IPv4, /128 for IPv6 (an
            // address with a colon).
            if (!ip.Contains("/"))
            {
                // IP simples → /32 (IPv4) ou /128 (IPv6)
                ip += ip.Contains(':') ? "/128" : "/32";
            }
            else
            {
                // Valida se o formato X.X.X.X/Y é válido
                var arr = ip.Split('/');
                // Only the slash count is checked. Entries with bad octets or prefixes still pass
                // and are added.
                if (arr.Length != 2)
                    continue; // inválido mas seguimos processando os outros
            }

            result.Add(ip);
        }

        return result;
    }
    /// <summary>
    /// Resolve os AllowedIPs a gravar no .conf. Quando o backend devolveu desiredIPs
    /// (peerIp, serverIP, ...), usa somente eles — filtra defaultAllowedIPs para excluir
    /// 0.0.0.0/0 (rota default global do servidor, incompatível com gateway XRAY).
    /// Só cai em GetSubscriptionAllowedIPsAsync (defaultAllowedIPs) quando desiredIPs está vazio.
    /// </summary>
    private async Task<List<string>> GetAllowedIPsForConfig(Relay relay)
    {
        if (relay.desiredIPs != null && relay.desiredIPs.Any())
        {
            var raw = string.Join(",", relay.desiredIPs.Where(ip => !string.IsNullOrWhiteSpace(ip)));
            var normalized = NormalizeIpCidr(raw).Where(ip => ip != "0.0.0.0/0").ToList();
            if (normalized.Any())
            {
                AddLog($"Subscription AllowedIps (desiredIPs): {string.Join(", ", normalized)}");
                return normalized;
            }
            AddLog($"⚠ desiredIPs filtrados produziram lista vazia ou 0.0.0.0/0 — fallback");
        }
        else
        {
            AddLog($"⚠ desiredIPs nulo/vazio no backend — fallback pra GetSubscriptionAllowedIPsAsync");
        }

        var fallbackList = new List<string>();
        var subscriptionIPs = await _apiService.GetSubscriptionAllowedIPsAsync();
        if (subscriptionIPs.Success && subscriptionIPs.AllowedIPs != null)
        {
            fallbackList = NormalizeIpCidr(subscriptionIPs.AllowedIPs).Where(ip => ip != "0.0.0.0/0").ToList();
            // NUNCA adiciona Endpoint — muda o destino no roteamento e causa loop
        }

        // When the fallback call fails, the result is an empty list, and the caller gets no
        // AllowedIPs.
        return fallbackList;
    }

    /// <summary>
    /// Avança o contador de sequência e recalcula o caminho do config file.
    /// Chamado no início de cada ciclo de conexão para que o novo túnel
    /// derive um adapter name único e previsível.
    /// </summary>
    private void RotateTunnelName()
    {
        // Each connection gets a new name (dornetix-1, dornetix-2, ...), so a new adapter never
        // has the same name as one Windows is still removing.
        _tunnelSeq++;
        _activeConfigFile = Path.Combine(userDirectory, $"dornetix-{_tunnelSeq}.conf");
    }

    /// <summary>
    /// Remove services e configs de túneis de conexões antigas, preservando o
    /// alvo da conexão recém-criada (_activeConfigFile).
    /// Derivado de desconexões que não foram concluídas até o fim.
    /// </summary>
    private void CleanupStaleTunnels()
    {
        try
        {
            var currentName = Path.GetFileNameWithoutExtension(_activeConfigFile);
            // The bare "dornetix" name is always included, so the single-name tunnel is removed
            // along with the numbered ones.
            var allKnown = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "dornetix" };

            // Descobre todos os configs do formato dornetix-N.conf existentes no disco
            try
            {
                foreach (var f in Directory.GetFiles(userDirectory, "dornetix*.conf"))
                    allKnown.Add(Path.GetFileNameWithoutExtension(f));
            }
            catch { }

            foreach (var tunnelName in allKnown)
            {
                // Only the current tunnel is kept; every other known tunnel is removed without
                // waiting.
                if (tunnelName == currentName) continue;

                var configPath = Path.Combine(userDirectory, tunnelName + ".conf");
                try { Tunnel.Service.Remove(configPath, false); } catch { }
                try { if (File.Exists(configPath)) File.Delete(configPath); } catch { }
            }
        }
        catch (Exception ex)
        {
            AddLog("Aviso na limpeza de túneis antigos: " + ex.Message);
        }
    }

    /// <summary>
    /// Aguarda até o timeout pelo sumiço de todos os adapters dornetix* exceto
    /// o que está prestes a subir. Sem isso, chamar Service.Install enquanto o
    /// Windows ainda remove o adapter anterior pode causar conflito.
    /// </summary>
    private async Task WaitForStaleAdaptersGoneAsync(int timeoutMs)
    {
        var activeName = Path.GetFileNameWithoutExtension(_activeConfigFile).ToLowerInvariant();
        var sw = System.Diagnostics.Stopwatch.StartNew();

        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                bool anyStale = System.Net.NetworkInformation.NetworkInterface
                    .GetAllNetworkInterfaces()
                    .Any(ni => ni.Name.StartsWith("dornetix", StringComparison.OrdinalIgnoreCase)
                            && !ni.Name.Equals(activeName, StringComparison.OrdinalIgnoreCase));

                if (!anyStale) return;  // limpeza pronta → pode instalar
            }
            catch { return; }

            // The list is checked every 200 ms, so a timeout of T ms means at most about T/200
            // checks.
            await Task.Delay(200);
        }

        AddLog("⚠ Adapter anterior não sumiu no timeout — continuando mesmo assim");
    }

    /// <summary>
    /// Executa o script PowerShell repetidamente até não haver mais rotas dornetix*
    /// para remover (no máximo 15 ciclos).
    /// </summary>
    private async Task FlushOrphanedDornetixRoutesAsync()
    {
        try
        {
            var script =
                "\r\n" +
                "$ErrorActionPreference = 'SilentlyContinue'\r\n" +
                "$stale = Get-NetRoute -InterfaceAlias 'dornetix*' -ErrorAction SilentlyContinue\r\n" +
                "$count = ($stale | Measure-Object).Count\r\n" +
                "Write-Output $count\r\n" +
                "if ($count -gt 0) { $stale | Remove-NetRoute -Confirm:$false -ErrorAction SilentlyContinue }\r\n";
            int totalRemoved = 0;
            int attempts = 0;
            const int maxAttempts = 15;

            // Loop até limpar TODAS as rotas órfãs
            while (attempts < maxAttempts)
            {
                attempts++;
                // The script writes out the route count before it removes them, so the loop stops
                // only when a pass finds zero. Fifteen passes with 500 ms pauses caps this at
                // about 7 s plus the script runs.
                var cleanedThisAttempt = RunOrphanCountAndFlush(script);

                if (cleanedThisAttempt == 0)
                {
                    if (totalRemoved > 0)
                        AddLog($"[Cleanup] ✓ {totalRemoved} rotas órfãs removidas ({attempts} ciclos)");
                    else
                        AddLog("[Cleanup] nenhuma rota órfã encontrada");
                    return;
                }

                totalRemoved += cleanedThisAttempt;
                AddLog($"[Cleanup] removendo {cleanedThisAttempt} rotas órfãs (ciclo {attempts})...");

                // Delay curto entre tentativas
                await Task.Delay(500);
            }

            AddLog($"[Cleanup] ⚠ timeout — {totalRemoved} removidas mas podem restar mais");
        }
        catch (Exception ex)
        {
            AddLog($"[Cleanup] aviso ao limpar rotas: {ex.Message}");
        }
    }

    /// <summary>
    /// Remove rotas IPv6 residuais: /128 para os IPs públicos IPv6 dos relays,
    /// rotas IPv6 de interfaces que não existem mais e rotas em adapters dornetix-*.
    /// </summary>
    private async Task FlushStaleRelayEndpointRoutesAsync()
    {
        try
        {
            var relayIpv6s = new List<string>();
            try
            {
                var relays = await _apiService.GetRelaysAsync();
                var withFile = relays.Where(r => !string.IsNullOrEmpty(r.id));
                foreach (var r in withFile)
                {
                    var full = await _apiService.GetRelayByIdAsync(r.id);
                    // Only relays whose publicIp parses as IPv6 are added; IPv4 relays are skipped
                    // here.
                    if (full != null && !string.IsNullOrEmpty(full.publicIp) && full.publicIp.Contains(':')
                        && IPAddress.TryParse(full.publicIp, out var parsedIp)
                        && parsedIp.AddressFamily == AddressFamily.InterNetworkV6)
                        relayIpv6s.Add(parsedIp.ToString());
                }
            }
            catch (Exception ex) { AddLog($"[Cleanup v6] aviso fetch relays: {ex.Message}"); }

            // Addresses come from IPAddress.ToString, so they hold only hex digits, colons and
            // dots and cannot close the quoted PowerShell string.
            var relayIpv6Array = relayIpv6s.Count > 0
                ? "@('" + string.Join("','", relayIpv6s) + "')"
                : "@()";

            var script =
                "\r\n" +
                "$ErrorActionPreference = 'SilentlyContinue'\r\n" +
                $"$relayIps = {relayIpv6Array}\r\n" +
                "$removed = 0\r\n" +
                "# (a) /128 IPv6 pra IPs conhecidos dos nossos relays (em qq interface)\r\n" +
                "foreach ($ip in $relayIps) {\r\n" +
                "    $r = Get-NetRoute -DestinationPrefix \"$ip/128\" -ErrorAction SilentlyContinue\r\n" +
                "    foreach ($x in $r) {\r\n" +
                "        Remove-NetRoute -InputObject $x -Confirm:$false -ErrorAction SilentlyContinue\r\n" +
                "        $removed++\r\n" +
                "    }\r\n" +
                "}\r\n" +
                "# (b) rotas IPv6 com InterfaceIndex que nao corresponde a interface existente (loopback e ocultas incluidas)\r\n" +
                "$validIdx = @((Get-NetIPInterface -AddressFamily IPv6 -ErrorAction SilentlyContinue).InterfaceIndex)\r\n" +
                "$orphans = Get-NetRoute -AddressFamily IPv6 -ErrorAction SilentlyContinue |\r\n" +
                "    Where-Object { $_.InterfaceIndex -ne $null -and $_.InterfaceIndex -notin $validIdx }\r\n" +
                "foreach ($o in $orphans) {\r\n" +
                "    Remove-NetRoute -InputObject $o -Confirm:$false -ErrorAction SilentlyContinue\r\n" +
                "    $removed++\r\n" +
                "}\r\n" +
                "# (c) rotas IPv4/IPv6 em adapters dornetix-* orfaos (AllowedIPs de sessao anterior)\r\n" +
                "$zenraliaAdapters = Get-NetRoute -ErrorAction SilentlyContinue |\r\n" +
                "    Where-Object { $_.InterfaceAlias -like 'dornetix-*' }\r\n" +
                "foreach ($t in $zenraliaAdapters) {\r\n" +
                "    Remove-NetRoute -InputObject $t -Confirm:$false -ErrorAction SilentlyContinue\r\n" +
                "    $removed++\r\n" +
                "}\r\n" +
                "Write-Output $removed\r\n";

            // Removal count is written out at the end, after the removals, unlike the count
            // written before removal in the IPv4 script.
            var removedCount = RunOrphanCountAndFlush(script);

            if (removedCount > 0)
                AddLog($"[Cleanup v6] ✓ {removedCount} rota(s) IPv6 órfã(s) removida(s) (relays={relayIpv6s.Count})");
            else
                AddLog($"[Cleanup v6] nenhuma rota IPv6 órfã (relays verificados={relayIpv6s.Count})");
        }
        catch (Exception ex)
        {
            AddLog($"[Cleanup v6] aviso: {ex.Message}");
        }
    }
}
