/*
 * Switches the main window between manual and automatic connection modes and keeps the connect
 * controls in step with the user's subscription status. AutoMode_Toggled keeps both toggle
 * switches in sync, ends any manual session, locks the manual controls, gives the game catalog to
 * AutoModeService, moves the window to the tray and saves the choice locally and on the server
 * without waiting for either. Turning the mode off stops the service and restores the controls
 * according to whether a session is still connected. CheckSubscriptionStatusAsync reads a
 * three-state answer from the API, updates the shared hasActiveSubscription flag, and starts or
 * stops the recheck timer that calls it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.NetworkInformation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using PriveVex.Models;
using PriveVex.Services;
using TrayIcon = Avalonia.Controls.TrayIcon;
using Avalonia.Controls.ApplicationLifetimes;

namespace PriveVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Detection service owned by the window; in this code it is only started and stopped by
        /// AutoMode_Toggled.
        /// </summary>
        private readonly AutoModeService _autoMode = new();
        /// <summary>
        /// Current mode, read from whichever toggle raised the event; it drives the other toggle,
        /// both messages and the branch taken below.
        /// </summary>
        private bool _isAutoMode = false;
        /// <summary>Evita recursão ao sincronizar os dois ToggleSwitch (AutoModeToggle e AutoModeToggleAdmin).</summary>
        private bool _syncingAutoToggle = false;

        private async void AutoMode_Toggled(object? sender, RoutedEventArgs e)
        {
            // Setting IsChecked on the other toggle below raises this handler again, and this
            // guard makes that nested call return at once, so it does not disconnect twice or
            // restart the service.
            if (_syncingAutoToggle) return;
            // A sender that is not a ToggleSwitch gives false here, so it turns auto mode off.
            _isAutoMode = (sender as ToggleSwitch)?.IsChecked == true;
            _syncingAutoToggle = true;
            // The sender is skipped because it already shows the new value; only the twin switch
            // needs updating.
            if (AutoModeToggle != null && AutoModeToggle != sender)
                AutoModeToggle.IsChecked = _isAutoMode;
            if (AutoModeToggleAdmin != null && AutoModeToggleAdmin != sender)
                AutoModeToggleAdmin.IsChecked = _isAutoMode;
            // Cleared before the first await, so later clicks by the user are handled normally.
            _syncingAutoToggle = false;

            if (AutoModeMessage != null)
                AutoModeMessage.IsVisible = _isAutoMode;
            if (AutoModeMessageAdmin != null)
                AutoModeMessageAdmin.IsVisible = _isAutoMode;

            if (_isAutoMode)
            {
                // Se estiver conectado manualmente, desconectar primeiro
                if (connected)
                {
                    AddLog("[Auto] Desconectando pra ativar o modo automático...");
                    // Awaited so that the manual session has ended before the buttons are locked
                    // and detection starts.
                    await Disconnect("modo automático");
                }

                // Desabilitar botão de conectar manual (mostra AUTO)
                var gray = new SolidColorBrush(Color.Parse("#C1CBD1"));
                // The button shows AUTO and is disabled, so the user cannot start a manual
                // connection while the service controls connections; the admin copy gets the same
                // treatment.
                if (ConnectButton != null)
                {
                    ConnectButton.IsEnabled = false;
                    ConnectButton.Background = gray;
                    ConnectButton.Content = "AUTO";
                    ConnectButton.Foreground = new SolidColorBrush(Color.Parse("#666666"));
                }
                if (ConnectButtonAdmin != null)
                {
                    ConnectButtonAdmin.IsEnabled = false;
                    ConnectButtonAdmin.Background = gray;
                    ConnectButtonAdmin.Content = "AUTO";
                    ConnectButtonAdmin.Foreground = new SolidColorBrush(Color.Parse("#666666"));
                }

                // Desabilitar drivers e lista de jogos
                EnableGameOptimizationButtons(false);
                // Game list and optimization buttons stay dimmed and disabled for as long as auto
                // mode is on.
                SetGamesListDimmed(true);

                // Esconder legenda e campo de busca enquanto auto-mode está ativo
                if (GamesLegend != null) GamesLegend.IsVisible = false;
                if (GamesLegendAdmin != null) GamesLegendAdmin.IsVisible = false;
                if (GameSearchBox != null) GameSearchBox.IsVisible = false;
                if (GameSearchBoxAdmin != null) GameSearchBoxAdmin.IsVisible = false;

                // Mostrar status do auto mode
                UpdateConnectionStatus("Aguardando jogo...", "🔍", false);
                // Clears any game name left from an earlier detection; the label stays hidden
                // until a game is found.
                if (DetectedGameLabel != null)
                {
                    DetectedGameLabel.Text = "";
                    DetectedGameLabel.IsVisible = false;
                }

                // Esconder aviso do banner (não é relevante no modo auto)
                if (DisconnectWarningBanner != null)
                    DisconnectWarningBanner.IsVisible = false;

                // Injeta catálogo de jogos e inicia o serviço de detecção automática
                _autoMode.SetGameCatalog(_games);
                // The catalog is set before Start so the service has the game list from its first
                // check onward.
                _autoMode.Start(5000);

                AddLog("[Auto] Modo automático ativado — aguardando detecção de jogo...");

                // Fechar UI e rodar só na bandeja
                ShowInTaskbar = false;
                // With ShowInTaskbar off and the window hidden, the app can only be reached from
                // the tray icon, as the notification text tells the user.
                Hide();
                UpdateTrayStatus();
                ShowTrayNotification("DorneTix", "Modo automático ativo — aguardando jogo. Para desligar, clique com o botão direito no ícone da bandeja.");

                // Salvar no _userData e servidor
                if (_userData != null)
                {
                    _userData.AutoMode = true;
                    // Fire-and-forget: the handler does not wait for the server or the local save,
                    // and their failures are not seen here.
                    _ = _apiService.UpdateAutoModeAsync(_userData.Uuid, true);
                    if (_authManager != null)
                        _ = _authManager.UpdateUserDataAsync(_userData);
                }
            }
            else
            {
                // Stops detection first, so that the service does not act while the controls are
                // being restored.
                _autoMode.Stop();
                UpdateTrayStatus();

                // Restaurar estado normal
                if (connected)
                {
                    // A session that is still connected keeps running, so the button becomes
                    // DESCONECTAR; in this branch the game options stay disabled and the list
                    // stays dimmed.
                    if (ConnectButton != null)
                    {
                        ConnectButton.IsEnabled = true;
                        ConnectButton.Content = "DESCONECTAR";
                    }
                    if (ConnectButtonAdmin != null)
                    {
                        ConnectButtonAdmin.IsEnabled = true;
                        ConnectButtonAdmin.Content = "DESCONECTAR";
                    }
                }
                else
                {
                    if (ConnectButton != null)
                    {
                        ConnectButton.IsEnabled = true;
                        // ClearValue removes the gray brushes set when auto mode was enabled, so
                        // the style of the "primary" class supplies the colors again.
                        ConnectButton.ClearValue(BackgroundProperty);
                        ConnectButton.ClearValue(ForegroundProperty);
                        ConnectButton.Content = "CONECTAR";
                        ConnectButton.Classes.Remove("connected");
                        // The Contains check stops "primary" from being added twice when the mode
                        // is toggled repeatedly.
                        if (!ConnectButton.Classes.Contains("primary"))
                            ConnectButton.Classes.Add("primary");
                    }
                    if (ConnectButtonAdmin != null)
                    {
                        ConnectButtonAdmin.IsEnabled = true;
                        ConnectButtonAdmin.ClearValue(BackgroundProperty);
                        ConnectButtonAdmin.ClearValue(ForegroundProperty);
                        ConnectButtonAdmin.Content = "CONECTAR";
                        ConnectButtonAdmin.Classes.Remove("connected");
                        if (!ConnectButtonAdmin.Classes.Contains("primary"))
                            ConnectButtonAdmin.Classes.Add("primary");
                    }

                    // Reabilitar drivers
                    EnableGameOptimizationButtons(true);
                    SetGamesListDimmed(false);

                    // Reexibir campo de busca
                    if (GameSearchBox != null) GameSearchBox.IsVisible = true;
                    if (GameSearchBoxAdmin != null) GameSearchBoxAdmin.IsVisible = true;

                    // Status goes back to the idle text only when no session is connected.
                    UpdateConnectionStatus("Pronto para conectar", "⏸", false);
                    if (DetectedGameLabel != null) DetectedGameLabel.IsVisible = false;
                }

                AddLog(connected ? "[Auto] Modo automático desativado -- sessão atual continua conectada" : "[Auto] Modo automático desativado");

                // Salvar no _userData e servidor
                if (_userData != null)
                {
                    _userData.AutoMode = false;
                    // The stored value mirrors the enable path, so local data and server agree on
                    // false.
                    _ = _apiService.UpdateAutoModeAsync(_userData.Uuid, false);
                    if (_authManager != null)
                        _ = _authManager.UpdateUserDataAsync(_userData);
                }
            }
        }

        // Verifica se o usuário ainda tem uma assinatura ativa
        private async Task CheckSubscriptionStatusAsync(bool silencioso = false)
        {
            // When silencioso is true, routine log lines are skipped and the UI is touched only
            // when the status actually changes.
            try
            {
                if (!silencioso)
                    AddLog("Verificando status de assinatura...");

                // The result has three states: true for active, false for inactive, and null when
                // the server could not confirm either way.
                var subscriptionResult = await _apiService.VerifySubscriptionAsync();

                // null = não conseguiu confirmar (servidor fora/instável) — não derruba a assinatura,
                // só agenda nova tentativa.
                if (subscriptionResult == null)
                {
                    if (!silencioso)
                        AddLog("⚠ Não foi possível verificar a assinatura agora — nova tentativa em 1 min");

                    // Se está bloqueado, mantém o bloqueio até confirmar
                    if (!hasActiveSubscription)
                    {
                        // UI changes go through Dispatcher.UIThread so they run on the UI thread
                        // whatever thread continues after the await.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (ConnectButton != null) ConnectButton.IsEnabled = false;
                            if (ConnectButtonAdmin != null) ConnectButtonAdmin.IsEnabled = false;
                            UpdateStatus("Verificando assinatura...");
                        });
                    }

                    // On null, hasActiveSubscription keeps its previous value and only the recheck
                    // timer is started, so an outage does not cancel an active subscription.
                    StartSubscriptionRecheckTimer();
                    return;
                }

                // The previous value is kept so that a change of state can be detected below.
                var wasActive = hasActiveSubscription;
                hasActiveSubscription = subscriptionResult.Value;

                // For example, wasActive false and result true logs the activation, stops the
                // timer and updates the UI even on a silent check.
                if (hasActiveSubscription && !wasActive)
                {
                    AddLog("✓ Assinatura ativada! Você já pode conectar.");
                }

                // Controlar timer: para se tem assinatura, sobe se não tem
                if (hasActiveSubscription)
                    StopSubscriptionRecheckTimer();
                else
                    StartSubscriptionRecheckTimer();

                // Só atualiza UI se o status mudou OU não é check silencioso
                if (!silencioso || hasActiveSubscription != wasActive)
                {
                    // For example, a silent check that goes from true to true skips this block,
                    // while a non-silent check always runs it.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (hasActiveSubscription)
                        {
                            AddLog("✓ Assinatura ativa confirmada");
                            if (SubscriptionAlert != null)
                                SubscriptionAlert.IsVisible = false;
                            if (SubscriptionAlertAdmin != null)
                                SubscriptionAlertAdmin.IsVisible = false;

                            // The argument matches whether the subscription alert is shown: false
                            // here, true in the inactive and error paths.
                            AdjustGamesContainerHeight(false);

                            if (ConnectButton != null)
                                ConnectButton.IsEnabled = true;
                            if (ConnectButtonAdmin != null)
                                ConnectButtonAdmin.IsEnabled = true;
                            // The route buttons are enabled only in this branch; the inactive and
                            // error paths leave them as they are.
                            if (UpdateRoutesButton != null)
                                UpdateRoutesButton.IsEnabled = true;
                            if (UpdateRoutesButtonAdmin != null)
                                UpdateRoutesButtonAdmin.IsEnabled = true;
                        }
                        else
                        {
                            AddLog("⚠ Assinatura inativa - Conexão bloqueada");
                            if (SubscriptionAlert != null)
                                SubscriptionAlert.IsVisible = true;
                            if (SubscriptionAlertAdmin != null)
                                SubscriptionAlertAdmin.IsVisible = true;

                            AdjustGamesContainerHeight(true);

                            if (ConnectButton != null)
                                ConnectButton.IsEnabled = false;
                            if (ConnectButtonAdmin != null)
                                ConnectButtonAdmin.IsEnabled = false;
                            // The status text tells the user why both connect buttons have just
                            // been disabled.
                            UpdateStatus("Assinatura necessária");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception from the API call or the UI update ends up here.
                AddLog("Erro ao verificar assinatura: " + ex.Message);
                // The timer keeps retrying after errors just as it does after a null result.
                StartSubscriptionRecheckTimer();

                // Em caso de erro, bloqueia conexão
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The UI is locked as if the subscription were inactive, but
                    // hasActiveSubscription itself is not changed in this path.
                    if (SubscriptionAlert != null)
                        SubscriptionAlert.IsVisible = true;
                    if (SubscriptionAlertAdmin != null)
                        SubscriptionAlertAdmin.IsVisible = true;

                    // Ajustar altura do games-container
                    AdjustGamesContainerHeight(true);

                    if (ConnectButton != null)
                        ConnectButton.IsEnabled = false;
                    if (ConnectButtonAdmin != null)
                        ConnectButtonAdmin.IsEnabled = false;
                });
            }
        }
    }
}
