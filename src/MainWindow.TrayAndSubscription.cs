/*
 * Handles the window's tray, pipe-command, startup, subscription and carrier-test events, and
 * keeps the UI in step with them. Events that can arrive off the UI thread (pipe commands and ping
 * updates) are marshalled through Dispatcher.UIThread. Pipe commands and the tray reuse the
 * existing controls rather than separate logic. A disable command unchecks a toggle, and a connect
 * command raises a Click event on a connect button. The subscription check runs in two steps:
 * MostrarVerificandoAssinatura locks both connect buttons, then ProcessarResultadoAssinatura reads
 * hasActiveSubscription to unlock them or show the alerts. Carrier test buttons are rebuilt from
 * _multiCarrier.Carriers whenever the endpoint list changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PriveVex.Models;
using PriveVex.Services;

namespace PriveVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both paths sit under the application's base directory, not a per-user profile;
        /// CleanupTunnel deletes the log file along with the tunnel config.
        /// </summary>
        private static readonly string userDirectory = Path.Combine(AppContext.BaseDirectory, "Config");
        private static readonly string logFile = Path.Combine(userDirectory, "log.bin");
        private static readonly TimeSpan InstabilityLogCooldown = TimeSpan.FromSeconds(5);

        /// <summary>
        /// These wrappers route instability, rescue and patcher messages into the window log; only
        /// the quiet instability variant goes through AddLogQuiet.
        /// </summary>
        private void LogInstabilityMessage(string msg) => AddLog(msg);
        private void LogInstabilityQuiet(string msg) => AddLogQuiet(msg);
        private void LogRescueMessage(string msg) => AddLog(msg);
        private void LogPatcherMessage(string msg) => AddLog(msg);

        // ── Evento: usuário clicou no checkbox "Iniciar com Windows" ──

        private void StartWithWindowsCheckBox_Changed(object? sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true treats an indeterminate (null)
            // state as off; the same value drives both the startup registration and the saved
            // Minimized flag.
            bool minimized = StartWithWindowsCheckBox?.IsChecked == true;
            StartupService.SetStartupEnabled(minimized);

            if (_userData != null)
            {
                _userData.Minimized = minimized;
                // Both calls are discarded without await, so the UI does not wait and any failure
                // is not observed here; the local _userData is already updated first.
                _ = _apiService.UpdateMinimizedAsync(_userData.Uuid, minimized);
                _ = _authManager?.UpdateUserDataAsync(_userData);
            }
        }

        // ── Evento: comando "disable" do Named Pipe ──

        private void OnDisableRequested(object? sender, EventArgs e)
        {
            // The pipe event can be raised off the UI thread, so the toggle change is posted to
            // the dispatcher. Only one toggle is cleared: the admin one is used only when the
            // standard one is null.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (AutoModeToggle != null) AutoModeToggle.IsChecked = false;
                else if (AutoModeToggleAdmin != null) AutoModeToggleAdmin.IsChecked = false;
            });
        }

        // ── Evento: comando "connect" do Named Pipe (silencioso) ──

        private void OnConnectRequested(object? sender, EventArgs e)
        {
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Raising Button.ClickEvent runs the button's normal click handler, so a pipe
                // "connect" follows exactly the same path as a user click.
                if (ConnectButton != null)
                    ConnectButton.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
                else if (ConnectButtonAdmin != null)
                    ConnectButtonAdmin.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            });
        }

        /// <summary>Conecta automaticamente.</summary>
        private void TryAutoConnect()
        {
            // Unlike OnConnectRequested this does not dispatch, so callers must already be on the
            // UI thread.
            if (ConnectButton != null)
                ConnectButton.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
            else if (ConnectButtonAdmin != null)
                ConnectButtonAdmin.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        }

        private void OnTrayOpenRequested(object? sender, EventArgs e)
        {
            // The window is put back in the taskbar and shown. It is restored from minimized
            // before Activate, so focus lands on a visible, normal-sized window.
            ShowInTaskbar = true;
            Show();
            WindowState = Avalonia.Controls.WindowState.Normal;
            Activate();
        }

        private void OnTrayQuitRequested(object? sender, EventArgs e)
        {
            // The flag is set before Close() so that anything checking it during closing sees a
            // real quit from the tray.
            _isClosingForReal = true;
            Close();
        }

        // ── Sistema de Assinatura ──

        private void MostrarVerificandoAssinatura()
        {
            // Both connect buttons stay disabled until ProcessarResultadoAssinatura re-enables
            // them, and it does so only when the subscription is active.
            if (ConnectButton != null)
                ConnectButton.IsEnabled = false;
            if (ConnectButtonAdmin != null)
                ConnectButtonAdmin.IsEnabled = false;

            UpdateStatus("Verificando assinatura...");
        }

        private void ProcessarResultadoAssinatura()
        {
            if (hasActiveSubscription)
            {
                AddLog("✓ Assinatura ativa confirmada");

                // Atualizar UI - esconder alertas
                if (SubscriptionAlert != null)
                    SubscriptionAlert.IsVisible = false;
                if (SubscriptionAlertAdmin != null)
                    SubscriptionAlertAdmin.IsVisible = false;

                // Restaurar container de jogos ao tamanho normal
                AdjustGamesContainerHeight(alertVisible: false);

                // Habilitar botões
                if (ConnectButton != null)
                    ConnectButton.IsEnabled = true;
                if (ConnectButtonAdmin != null)
                    ConnectButtonAdmin.IsEnabled = true;

                if (UpdateRoutesButton != null)
                    UpdateRoutesButton.IsEnabled = true;
                if (UpdateRoutesButtonAdmin != null)
                    UpdateRoutesButtonAdmin.IsEnabled = true;
            }
            else
            {
                // The inactive branch shows the alerts, shrinks the games container and disables
                // connecting, but leaves the update-routes buttons in whatever state they already
                // had.
                AddLog("⚠ Assinatura inativa - Conexão bloqueada");

                // Atualizar UI - mostrar alertas
                if (SubscriptionAlert != null)
                    SubscriptionAlert.IsVisible = true;
                if (SubscriptionAlertAdmin != null)
                    SubscriptionAlertAdmin.IsVisible = true;

                // Ajustar altura do container de jogos para alerta aparecer sem cobrir
                AdjustGamesContainerHeight(alertVisible: true);

                // Desabilitar botão de conexão
                if (ConnectButton != null)
                    ConnectButton.IsEnabled = false;
                if (ConnectButtonAdmin != null)
                    ConnectButtonAdmin.IsEnabled = false;

                UpdateStatus("Assinatura necessária");
            }
        }

        /// <summary>
        /// Mostra alertas de assinatura inativa sem tentar conectar.
        /// </summary>
        private void MostrarAlertaAssinaturaInativa()
        {
            // This does the same UI work as the inactive branch of ProcessarResultadoAssinatura,
            // without writing a log line or a status message.
            if (SubscriptionAlert != null)
                SubscriptionAlert.IsVisible = true;
            if (SubscriptionAlertAdmin != null)
                SubscriptionAlertAdmin.IsVisible = true;

            AdjustGamesContainerHeight(alertVisible: true);

            if (ConnectButton != null)
                ConnectButton.IsEnabled = false;
            if (ConnectButtonAdmin != null)
                ConnectButtonAdmin.IsEnabled = false;
        }

        private void UpdatePingUi(int ms)
        {
            // Ping results may come from a background task, so label updates are posted to the UI
            // thread. The null check covers a layout where the label is absent.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (PingDorneTixLabel != null)
                    PingDorneTixLabel.Text = $"{ms} ms";
            });
        }

        private void UpdatePingOurServerUi(int ms)
        {
            // This writes the same label, in the same way, as UpdateServerPingLabel.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (PingOurServerLabel != null)
                    PingOurServerLabel.Text = $"{ms} ms";
            });
        }

        // ── Hub game eligibility ──

        private bool IsHubEntryEligible(PriveVex.Models.GameHubEntry h)
        {
            // A hub entry is eligible only if its Id appears in _activeHubEntryIds; no other field
            // of the entry is checked.
            return _activeHubEntryIds.Contains(h.Id);
        }

        private void AddTunnelService()
        {
            Tunnel.Service.Add(configFile, true);
        }

        private void UpdateServerPingLabel(int ms)
        {
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (PingOurServerLabel != null)
                    PingOurServerLabel.Text = $"{ms} ms";
            });
        }

        // ── Cleanup ──
        private void CleanupTunnel()
        {
            try
            {
                // A failed tunnel removal is only logged and does not stop the file deletions that
                // follow.
                Tunnel.Service.Remove(configFile, true);
                AddLog("✓ Túnel WireGuard removido");
            }
            catch (Exception ex) { AddLog($"⚠ Aviso ao remover túnel: {ex.Message}"); }

            // Each delete has its own empty catch, so a locked config file cannot prevent the log
            // file from being removed, and neither can make cleanup throw.
            try { if (File.Exists(configFile)) File.Delete(configFile); } catch { }
            try { if (File.Exists(logFile)) File.Delete(logFile); } catch { }
        }

        // ══════════════════════════════════════════════════════════════════════
        // MULTICARRIER — BOTOES MANUAIS DE TESTE + HOOKS DE INTEGRACAO
        // ══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Regenera os botões de teste manual de swap entre carriers.
        /// </summary>
        private void OnMultiCarrierEndpointsChanged(System.Collections.Generic.List<Models.CarrierEndpoint> carriers)
        {
            // The carriers argument is ignored; the rebuild reads the current list from
            // _multiCarrier instead.
            RebuildTestSwitchButtons();
        }

        /// <summary>
        /// Swap proativo entre carriers. Delega ao TryAutoSwap.
        /// </summary>
        private void OnMultiCarrierProactiveSwap(PriveVex.Models.CarrierEndpoint from,
                                                 PriveVex.Models.CarrierEndpoint to)
        {
            AddLog($"[MultiCarrier] swap proativo: {from.Name}→{to.Name} (score diff suficiente)");
            _sessionCollector.Log($"AutoSwap proativo: {from.Name} → {to.Name}");

            // TryAutoSwap is started on the thread pool and not awaited, so the caller returns
            // right after logging.
            _ = Task.Run(() => TryAutoSwap());
        }

        private void RebuildTestSwitchButtons()
        {
            // The panel is cleared first so that repeated rebuilds never leave duplicate buttons.
            // A missing or empty carrier list shows only the hint.
            TestSwitchButtonsPanel.Children.Clear();
            if (_multiCarrier == null || _multiCarrier.Carriers.Count == 0)
            {
                if (TestSwitchEmptyHint != null) TestSwitchEmptyHint.IsVisible = true;
                return;
            }
            if (TestSwitchEmptyHint != null) TestSwitchEmptyHint.IsVisible = false;

            foreach (var carrier in _multiCarrier.Carriers)
            {
                // The label prefers Isp and falls back to Name. Example: Name "c1", Isp empty and
                // IsLocal false gives the labels "→ c1 (cloud)" and "☠ c1 (cloud)".
                var isp = string.IsNullOrEmpty(carrier.Isp) ? carrier.Name : carrier.Isp;
                if (!carrier.IsLocal) isp += " (cloud)";

                var btn = new Button
                {
                    Content = $"→ {isp}",
                    FontSize = 10,
                    Padding = new Avalonia.Thickness(6, 4),
                    Margin = new Avalonia.Thickness(0, 0, 4, 4),
                    Tag = carrier.Name
                };
                // The handler reads the carrier key back from Tag, not from the label, so the ISP
                // text and " (cloud)" suffix never reach TestForceSwitchAsync.
                btn.Click += async (s, e) =>
                {
                    if (s is Button b && b.Tag is string name)
                        await TestForceSwitchAsync(name, 10);
                };
                TestSwitchButtonsPanel.Children.Add(btn);

                // Botão KILL via ForceKill
                var killBtn = new Button
                {
                    Content = $"☠ {isp}",
                    FontSize = 10,
                    Padding = new Avalonia.Thickness(6, 4),
                    Margin = new Avalonia.Thickness(0, 0, 8, 4),
                    Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#4A1010")),
                    Tag = carrier.Name
                };
                // Each carrier gets a switch button and a kill button side by side. The kill
                // button passes the same Tag name to ForceKillCarrier and does nothing when
                // _multiCarrier is null.
                killBtn.Click += (s, e) =>
                {
                    if (s is Button b && b.Tag is string name)
                        _multiCarrier?.ForceKillCarrier(name, 4000);
                };
                TestSwitchButtonsPanel.Children.Add(killBtn);
            }
        }

        private void OnTestKillCarrierClick(object? sender, RoutedEventArgs e)
        {
            // This handler is for buttons that are not built in code and follows the same Tag
            // convention: a non-string Tag is ignored.
            if (sender is Button btn && btn.Tag is string name)
                _multiCarrier?.ForceKillCarrier(name, 4000);
        }
    }
}
