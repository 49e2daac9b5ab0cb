using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Threading;
using Microsoft.Win32;
using System.Security.Principal;
using PriveVex.Models;
using Avalonia.Platform;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Management;
using Velopack;

namespace PriveVex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tears down the tunnel and all traffic monitoring, then puts the buttons and status back into
    /// the auto-mode or manual-connect state. The reason is passed on unchanged to
    /// SubmitSessionLog.
    /// </summary>
    private async Task Disconnect(string reason)
{
    // Flags are cleared before any await, so the game toggle accepts changes as soon as disconnect
    // starts, even while the tunnel is still being removed.
    _isConnecting = false;
    AddLog("Desconectando...");
    UpdateStatus("Desconectando...");
    UpdateConnectionStatus("Desconectado", "⏸", false);
    connected = false;

    // Parar WinDivert (teste)
    _winDivertReroute?.Stop();

    // Parar WinDivert (teste) - Discord
    _winDivertDiscordReroute?.Stop();
    // Only the Discord test instance is dropped here; the other WinDivert fields are stopped but
    // kept.
    _winDivertDiscordReroute = null;
    
    // Parar WinDivert (outros jogos)
    _winDivertProcessMonitor?.Stop();

    // Parar loop de stats do WinDivert
    StopWinDivertStatsLoop();

    // Cancelar watchdog do modo automático
    try { _autoModeWatchdogCts?.Cancel(); } catch { }

    // Parar monitor multi-carrier (se estiver rodando)
    StopMultiCarrierManager();

    // Limpar estado de SP conectado
    _connectedSpName = null;
    _connectedSpRelay = null;
    _connectedSpCredential = null;

    // Parar monitoramento de processos e WinDivert monitor
    _processMonitor.Stop();
    _windivertMonitor.Stop();

    _liveAppliedAllowedIps.Clear();
    monitorConnection = false;
    
    // Desabilitar botões durante desconexão para evitar cliques múltiplos
    if (ConnectButton != null) ConnectButton.IsEnabled = false;
    // They stay disabled until the finally block, so a second click cannot start a parallel
    // disconnect.
    if (ConnectButtonAdmin != null) ConnectButtonAdmin.IsEnabled = false;
    
    try
    {
        // Removing the service and deleting the files block, so they run off the UI thread. Each
        // step has its own try, so a failed removal still lets the config and log files be
        // deleted.
        await Task.Run(() =>
        {
            try
            {
                // Remove o túnel (que para o serviço nas versões novas)
                Tunnel.Service.Remove(configFile, wait: true);
                AddLog("✓ Túnel WireGuard removido");
            }
            catch (Exception ex)
            {
                // Se já foi removido ou erro, apenas loga e continua
                AddLog($"⚠ Aviso ao remover túnel: {ex.Message}");
            }
            
            // Limpa arquivos temporários
            try
            {
                // Deleting only after Remove means the service is no longer holding the config
                // file.
                if (File.Exists(configFile))
                {
                    File.Delete(configFile);
                }
            }
            catch { }
            
            try
            {
                if (File.Exists(logFile))
                {
                    File.Delete(logFile);
                }
            }
            catch { }
        });

        // Zerar contadores de transferência e estado visual de conexão
        updateTransferTitle(0, 0);
        if (ConnectButton != null) ConnectButton.Classes.Remove("connected");
        if (ConnectButtonAdmin != null) ConnectButtonAdmin.Classes.Remove("connected");
        
        // Set again after the await because the flag is also cleared up front. This keeps it false
        // after the background work finishes.
        connected = false;
        _relayGateway = null;
        _autoMode.SetConnectionState(false); // Notifica que desconectou
        UpdateTrayStatus();
        AddLog("Conexão encerrada");

        // Se modo automático está ativo, volta para o estado de "aguardando jogo"
        if (_isAutoMode)
        {
            var autoColor = new SolidColorBrush(Color.Parse("#C1CBD1"));
            if (ConnectButton != null)
            {
                ConnectButton.Content = "AUTO";
                // In auto mode the button is disabled here, and the finally block below keeps it
                // so.
                ConnectButton.IsEnabled = false; // Desabilita manual em auto mode
                ConnectButton.Background = autoColor;
                ConnectButton.Foreground = new SolidColorBrush(Color.Parse("#666666"));
            }
            if (ConnectButtonAdmin != null)
            {
                ConnectButtonAdmin.Content = "AUTO";
                ConnectButtonAdmin.IsEnabled = false;
                ConnectButtonAdmin.Background = autoColor;
                ConnectButtonAdmin.Foreground = new SolidColorBrush(Color.Parse("#666666"));
            }
            UpdateStatus("Modo automático ativo");
            UpdateConnectionStatus("Aguardando jogo...", "🔍", false);
            if (DetectedGameLabel != null) DetectedGameLabel.IsVisible = false;
        }
        else
        {
            if (ConnectButton != null)
            {
                ConnectButton.Content = "CONECTAR";
                // Clearing the local values lets the "primary" style class paint the button again
                // instead of the auto-mode colours.
                ConnectButton.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty);
                ConnectButton.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty);
                if (!ConnectButton.Classes.Contains("primary"))
                    ConnectButton.Classes.Add("primary");
            }
            if (ConnectButtonAdmin != null)
            {
                ConnectButtonAdmin.Content = "CONECTAR";
                ConnectButtonAdmin.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty);
                ConnectButtonAdmin.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty);
                if (!ConnectButtonAdmin.Classes.Contains("primary"))
                    ConnectButtonAdmin.Classes.Add("primary");
            }
            UpdateStatus("Pronto para conectar");
            UpdateConnectionStatus("Pronto para conectar", "⏸", false);
        }

        // Relatório de sessão para o admin + reset do contador em memória
        await StopProcessMonitoringAndReport();
        await SubmitSessionLog(reason);
        
        // Reabilita botões de Aprimorar jogos após desconexão bem-sucedida
        EnableGameOptimizationButtons(true);
        
        // Atualiza hub UI se estiver aberto para mostrar estado de enabled
        if (_hubViewActive)
        {
            await PopulateHubUI();
        }
        
        // Atualiza visualmente os cards de jogos
        UpdateGameCardsOpacity(false);

        // Retorna legenda para estado normal (sem fade)
        if (GamesLegend != null) GamesLegend.IsVisible = false;
        if (GamesLegendAdmin != null) GamesLegendAdmin.IsVisible = false;
    }
    catch (Exception ex)
    {
        // An exception in any step of the try block ends up here, including the UI and report
        // steps after the tunnel was already removed.
        AddLog($"Erro ao desconectar: {ex.Message}");
        UpdateStatus("Erro ao desconectar");
        
        // Tenta remover mesmo com erro
        try
        {
            // A non-waiting retry. Its failure is ignored so the finally block still runs.
            Tunnel.Service.Remove(configFile, false);
        }
        catch { }
    }
    finally
    {
        // Reabilita botões (o de conectar só fora do modo automático)
        if (ConnectButton != null) ConnectButton.IsEnabled = !_isAutoMode;
        if (ConnectButtonAdmin != null) ConnectButtonAdmin.IsEnabled = !_isAutoMode;
        if (UpdateRoutesButton != null) UpdateRoutesButton.IsEnabled = true;
        if (UpdateRoutesButtonAdmin != null) UpdateRoutesButtonAdmin.IsEnabled = true;
    }
}

    /// <summary>
    /// async void because it is an event handler. Exceptions from the awaited call are not observed
    /// by any caller.
    /// </summary>
    private async void ToggleGameOptimization(object? sender, RoutedEventArgs e)
{
    // Bloqueia mudanças em jogos enquanto estiver conectado ou tentando conectar
    if (connected || _isConnecting)
    {
        AddLog("⚠ Desconecte para mudar os seus jogos favoritos");
        UpdateStatus("Desconecte para alterar jogos");
        return;
    }

    // The button's Tag must carry the game UUID as a string; any other sender or tag is silently
    // ignored.
    if (sender is not Button button ||
        button.Tag is not string gameUuid)
        return;

    // Busca o SisGame pelo UUID
    var game = _games.Find(g => g.Uuid == gameUuid);
    if (game == null)
    {
        AddLog($"Erro: Jogo com UUID '{gameUuid}' não encontrado");
        return;
    }

    // Toggle and persist to SisGame
    await ToggleGameOptimizationAsync(button, game);
}
}
