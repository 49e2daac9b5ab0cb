/*
 * Handles the window's side of losing and regaining a connection, plus helpers for relays,
 * carriers and server status. HandleUnexpectedDisconnectAsync stops monitoring, turns auto mode
 * off, restores both connect buttons, awaits Disconnect and then shows the warning banner and a
 * tray notice. AttemptReconnection either connects after a short pause or waits with growing
 * intervals until internet returns or the user cancels. The carrier helpers pick the nearest
 * carrier by hop count, throttle score logging and send a heartbeat naming the active route on
 * each carrier update.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using PriveVex.Models;
using PriveVex.Services;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using Image = Avalonia.Controls.Image;

namespace PriveVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Active carrier name as of the last score log; OnCarriersUpdated compares against it to
        /// log at once when the active carrier changes.
        /// </summary>
        private string? _lastActiveCarrierName;
        /// <summary>
        /// UTC time of the last score log; its default value lies far in the past, so the first
        /// OnCarriersUpdated call is always due to log.
        /// </summary>
        private DateTime _lastCarrierScoreLogAt;

        /// <summary>
        /// Buttons are restored before Disconnect is awaited, while the banner and tray notice
        /// appear only after it completes.
        /// </summary>
        private async Task HandleUnexpectedDisconnectAsync(string warningMsg)
        {
            // Para o monitor pra não ficar tentando reconectar sozinho depois da desconexão.
            monitorConnection = false;
            // _autoMode is stopped directly here, and the checkboxes are only unchecked to match.
            if (_isAutoMode)
            {
                // _syncingAutoToggle stays true across every toggle and visibility write in this
                // block and is cleared only at its end.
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

            // Devolve ambos os botões (painel normal e admin) ao estado original.
            if (ConnectButton != null)
            {
                ConnectButton.IsEnabled = true;
                // ClearValue drops the locally set colors so the button falls back to its styled
                // defaults.
                ConnectButton.ClearValue(Button.BackgroundProperty);
                ConnectButton.ClearValue(Button.ForegroundProperty);
            }
            if (ConnectButtonAdmin != null)
            {
                ConnectButtonAdmin.IsEnabled = true;
                ConnectButtonAdmin.ClearValue(Button.BackgroundProperty);
                ConnectButtonAdmin.ClearValue(Button.ForegroundProperty);
            }

            // Executa o disconnect e depois mostra o banner de aviso embutido na tela,
            // além da notificação na bandeja do sistema.
            await Disconnect("connection_lost");
            if (DisconnectWarningBanner != null) DisconnectWarningBanner.IsVisible = true;
            if (DisconnectWarningText != null) DisconnectWarningText.Text = warningMsg;

            ShowTrayNotification("DorneTix desconectou", warningMsg);
        }

        private async Task AttemptReconnection()
        {
            AddLog("🔄 Iniciando processo de reconexão automática...");
            // Route updates stay disabled during reconnection; within this method they are enabled
            // again only on the user-cancel path.
            if (UpdateRoutesButton != null) UpdateRoutesButton.IsEnabled = false;
            if (UpdateRoutesButtonAdmin != null) UpdateRoutesButtonAdmin.IsEnabled = false;
            // Chooses between connecting after a 2-second pause or entering a wait loop that polls
            // for internet.
            var hasInternet = await CheckInternetConnectivity();
            if (hasInternet)
            {
                AddLog("✓ Internet disponível - Tentando conectar...");
                UpdateStatus("Reconectando...");
                if (ConnectButton != null)
                {
                    ConnectButton.Content = "RECONECTANDO...";
                    ConnectButton.IsEnabled = false;
                }
                if (ConnectButtonAdmin != null)
                {
                    ConnectButtonAdmin.Content = "RECONECTANDO...";
                    ConnectButtonAdmin.IsEnabled = false;
                }
                await Task.Delay(2000);
                await Connect();
            }
            else
            {
                AddLog("⏸ Sem internet detectada - Entrando em modo de espera");
                UpdateStatus("Aguardando internet...");
                // While waiting, both buttons stay enabled with a warning class and read
                // DESCONECTAR; the loop itself reacts only to userRequestedDisconnect.
                if (ConnectButton != null)
                {
                    ConnectButton.Content = "DESCONECTAR";
                    ConnectButton.IsEnabled = true;
                    ConnectButton.Classes.Add("warning");
                }
                if (ConnectButtonAdmin != null)
                {
                    ConnectButtonAdmin.Content = "DESCONECTAR";
                    ConnectButtonAdmin.IsEnabled = true;
                    ConnectButtonAdmin.Classes.Add("warning");
                }
                // Wait times in seconds between internet checks. Each pass uses the next entry,
                // and once the list runs out the last entry repeats for as long as the loop runs.
                // For example, the first wait is 15s, the second 30s, then 45s, 60s and
                // 90s.
                int[] intervaloEscalonado = new[] { 15, 30, 45, 60, 90 };
                int tentativaSemInternet = 0;
                // Leaves only by returning after a successful check or once
                // userRequestedDisconnect is true.
                while (!userRequestedDisconnect)
                {
                    // The post-increment reads the old count, so pass 1 uses index 0 and pass 6 or
                    // later uses Math.Min(5, 4) = 4, the last interval.
                    int intervaloAtual = Math.Min(tentativaSemInternet++, intervaloEscalonado.Length - 1);
                    int segundosRestantes = intervaloEscalonado[intervaloAtual];
                    AddLog($"⏳ Aguardando {segundosRestantes}s antes de verificar internet novamente...");
                    // Counts down one second at a time so a cancel is noticed within about a
                    // second and the status shows the remaining seconds.
                    while (segundosRestantes > 0)
                    {
                        if (userRequestedDisconnect)
                        {
                            AddLog("❌ Reconexão cancelada pelo usuário");
                            break;
                        }
                        UpdateStatus($"Sem internet - Verificando em {segundosRestantes}s...");
                        await Task.Delay(1000);
                        segundosRestantes--;
                    }
                    // The inner break leaves only the countdown; this check stops the outer loop
                    // before another connectivity check.
                    if (userRequestedDisconnect) break;
                    // tentativaSemInternet was already incremented, so the first check is logged
                    // as #1.
                    AddLog($"🔍 Verificando conectividade (tentativa #{tentativaSemInternet})...");
                    var internetDisponivel = await CheckInternetConnectivity();
                    if (internetDisponivel)
                    {
                        AddLog("✓ Internet restaurada - Tentando conectar...");
                        UpdateStatus("Conectando...");
                        if (ConnectButton != null)
                        {
                            ConnectButton.Content = "CONECTANDO...";
                            ConnectButton.IsEnabled = false;
                            // Removing the warning class undoes the marker added when the wait
                            // began.
                            ConnectButton.Classes.Remove("warning");
                        }
                        if (ConnectButtonAdmin != null)
                        {
                            ConnectButtonAdmin.Content = "CONECTANDO...";
                            ConnectButtonAdmin.IsEnabled = false;
                            ConnectButtonAdmin.Classes.Remove("warning");
                        }
                        await Task.Delay(2000);
                        await Connect();
                        return;
                    }
                    else
                    {
                        AddLog("✗ Ainda sem internet - Aguardando próximo ciclo...");
                    }
                }
                // Reached only after cancellation, since the loop otherwise exits through return;
                // resets both buttons to CONECTAR and re-enables route and game optimization
                // buttons.
                if (userRequestedDisconnect)
                {
                    AddLog("Reconexão cancelada pelo usuário");
                    UpdateStatus("Pronto para conectar");
                    if (ConnectButton != null)
                    {
                        ConnectButton.Content = "CONECTAR";
                        ConnectButton.IsEnabled = true;
                        ConnectButton.Classes.Remove("warning");
                    }
                    if (ConnectButtonAdmin != null)
                    {
                        ConnectButtonAdmin.Content = "CONECTAR";
                        ConnectButtonAdmin.IsEnabled = true;
                        ConnectButtonAdmin.Classes.Remove("warning");
                    }
                    if (UpdateRoutesButton != null) UpdateRoutesButton.IsEnabled = true;
                    if (UpdateRoutesButtonAdmin != null) UpdateRoutesButtonAdmin.IsEnabled = true;
                    EnableGameOptimizationButtons(true);
                }
            }
        }

        /// <summary>Mostra no rótulo o resultado da consulta de status do servidor do jogo.</summary>
        private void ShowServerStatusResult(TextBlock statusLabel, Task<MinecraftServerStatus> t)
        {
            // t.Result is read on the calling thread before posting, so it blocks if t is still
            // running and throws if t faulted; only the label write goes to the UI thread.
            var result = t.Result;
            Dispatcher.UIThread.Post(() =>
            {
                // A null result means no reply; otherwise, for 3 of 20 players at 45 ms and a
                // blank Version, the text is "🟢 3/20 jogador(es) · 45ms", with " · " and the
                // version added only when Version has text.
                statusLabel.Text = result == null
                    ? "🔴 Sem resposta do servidor"
                    : $"🟢 {result.PlayersOnline}/{result.PlayersMax} jogador(es) · {result.LatencyMs}ms{(string.IsNullOrWhiteSpace(result.Version) ? "" : " · " + result.Version)}";
            });
        }

        /// <summary>Carrega o relay completo e a credencial do usuário, aplicando o IP escolhido por nome.</summary>
        private async Task<(Relay, UserCredential)> LoadRelayWithCredentialAsync(RelayResumed r, string userUuid, Dictionary<string, string> chosenIpByName)
        {
            // Relay and credential are fetched one after the other, both by r.id; the credential
            // is requested even when fullRelay is null, so either tuple item may be null.
            var fullRelay = await _apiService.GetRelayByIdAsync(r.id);
            var credential = await _apiService.GetUserCredentialAsync(r.id, userUuid);
            // chosenIpByName is keyed by relay name; a null name is looked up as "", and a relay
            // with no entry keeps its ChosenEndpointIp.
            if (fullRelay != null && chosenIpByName.TryGetValue(fullRelay.name ?? "", out var chosenIp))
            {
                fullRelay.ChosenEndpointIp = chosenIp;
            }
            return (fullRelay, credential);
        }

        /// <summary>Conta os saltos até cada operadora candidata e marca a mais próxima como a do usuário.</summary>
        private async Task DetectUserCarrierByHopsAsync(List<CarrierEndpoint> maoCandidatesForHopDetect)
        {
            try
            {
                string? bestName = null;
                string? bestHost = null;
                // Starts at int.MaxValue so the first carrier with a hop count always becomes the
                // best.
                int bestHops = int.MaxValue;
                foreach (var carrier in maoCandidatesForHopDetect)
                {
                    // Carriers are probed one at a time, so the total time is the sum of all
                    // probes; ConfigureAwait(false) means the logs and setter calls that follow
                    // may run off the UI thread.
                    var hops = await HopCounter.CountHopsAsync(carrier.PublicIpv4).ConfigureAwait(false);
                    if (hops.HasValue)
                    {
                        AddLogQuiet($"[HopDetect] {carrier.Name}: {hops.Value} saltos");
                        // Strict less-than keeps the earliest carrier on ties: hops A=7, B=5, C=5
                        // picks B. Carriers with no count are skipped.
                        if (hops.Value < bestHops)
                        {
                            bestHops = hops.Value;
                            bestName = carrier.Name;
                            bestHost = carrier.PublicIpv4;
                        }
                    }
                }

                // If no carrier answered, bestName stays null and nothing is set; each target is
                // updated only if its own object exists, and any exception is swallowed.
                if (bestName != null && _multiCarrier != null)
                {
                    _multiCarrier.SameNetworkCarrierName = bestName;
                    AddLog($"[HopDetect] operadora provável do usuário: {bestName} ({bestHops} saltos)");
                }
                if (bestHost != null && _winDivertReroute != null)
                {
                    _winDivertReroute.SetSameNetworkHost(bestHost);
                    AddLog($"[HopDetect] MAO provável do usuário: {bestName} ({bestHops} saltos)");
                }
            }
            catch { }
        }

        /// <summary>Atualização das operadoras: registra os scores e envia o heartbeat da rota ativa.</summary>
        private void OnCarriersUpdated(List<CarrierEndpoint> carriers)
        {
            var activeName = _multiCarrier.Active?.Name;
            bool activeChanged = activeName != _lastActiveCarrierName;
            // Logs when the active carrier changed or at least 15 s passed; both tracking fields
            // are refreshed only when it logs.
            bool logDue = (DateTime.UtcNow - _lastCarrierScoreLogAt).TotalSeconds >= 15;
            if (activeChanged || logDue)
            {
                // Carriers with Score equal to double.MaxValue are left out and the rest are
                // sorted best first, giving e.g. "A=12ms | B=30ms".
                var scores = string.Join(" | ", carriers
                    .Where(c => c.Score < double.MaxValue)
                    .OrderBy(c => c.Score)
                    .Select(c => $"{c.Isp}={c.AvgRttMs:F0}ms"));
                if (!string.IsNullOrEmpty(scores))
                {
                    AddLog("[MultiCarrier] " + scores);
                }
                _lastCarrierScoreLogAt = DateTime.UtcNow;
                _lastActiveCarrierName = activeName;
            }

            // Runs on every update, before the heartbeat branch reads _lastMultipathRoutes.
            UpdateMultipathRoutes();
            if (_useMultipathMode)
            {
                // In multipath mode the heartbeat names the SP relay resolved for the active
                // carrier and the MAO carrier found from the last routes (null if none matches);
                // nothing is sent when no SP name resolves.
                var spName = _multiCarrier.ResolveSpRelay(_multiCarrier.Active)?.Name;
                if (!string.IsNullOrEmpty(spName))
                {
                    var maoEndpoint = GetMaoRouteEndpoint(_lastMultipathRoutes);
                    var maoName = maoEndpoint != null ? GetCarrierNameByEndpoint(maoEndpoint) : null;
                    SendMultipathHeartbeat(spName, maoName);
                }
            }
            else
            {
                // Otherwise only the active carrier's name is sent with no MAO name, and nothing
                // is sent when there is no active carrier.
                var activeNow = _multiCarrier.Active?.Name;
                if (!string.IsNullOrEmpty(activeNow))
                {
                    SendMultipathHeartbeat(activeNow, null);
                }
            }
        }

        /// <summary>
        /// True for an SP direct public carrier other than currentSp, compared by Name, whose score
        /// is below double.MaxValue.
        /// </summary>
        private static bool IsOtherUsableSpDirect(CarrierEndpoint c, CarrierEndpoint currentSp)
        {
            return MultiCarrierManager.IsSpDirectPublic(c.Name) && c.Name != currentSp.Name && c.Score < double.MaxValue;
        }

        /// <summary>Busca o relay da operadora de destino e a credencial do usuário nele.</summary>
        private async Task RefreshConnectedSpRelayAsync(CarrierEndpoint targetSp)
        {
            try
            {
                // Takes the first relay whose name equals targetSp.Name exactly; with no match or
                // a null list the stored relay and credential stay as they were.
                var relays = await _apiService.GetRelaysAsync();
                var match = relays?.FirstOrDefault(r => r.name == targetSp.Name);
                if (match != null)
                {
                    // _connectedSpRelay is assigned before the credential call, so if that call
                    // throws the relay is new but the credential is still the previous one. The
                    // credential lookup uses the relay's uuid and "" when there is no session.
                    _connectedSpRelay = await _apiService.GetRelayByIdAsync(match.id);
                    _connectedSpCredential = await _apiService.GetUserCredentialAsync(_connectedSpRelay.uuid, _authManager?.CurrentSession?.UserUuid ?? "");
                }
            }
            catch { }
        }

        private void ShowConnectedPing(int newPing)
        {
            // The status line shows the ping in milliseconds followed by HubStatusSuffix();
            // UpdateConnectionStatus gets the same ping and a fixed 0.
            UpdateStatus($"Conectado - DorneTix Server ({newPing}ms){HubStatusSuffix()}");
            UpdateConnectionStatus("Conectado!", "✓", true, newPing, 0);
        }
    }
}
