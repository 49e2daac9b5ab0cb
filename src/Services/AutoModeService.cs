using System.Collections.Concurrent;
using System.Diagnostics;
using PriveVex.Models;

namespace PriveVex.Services;

/// <summary>
/// Monitora processos do Windows e detecta quando jogos SiS estão rodando.
/// Quando detecta um jogo, dispara evento para conectar automaticamente.
/// Quando todos os jogos fecham, dispara evento para desconectar.
/// </summary>
public class AutoModeService : IDisposable
{
    private readonly List<SisGame> _gameCatalog = new();
    private Thread? _scanThread;
    private volatile bool _isScanning;
    private int _scanIntervalMs = 5000; // 5 segundos
    private bool _isConnected = false;
    private volatile bool _isConnecting = false; // Guard contra múltiplas conexões paralelas
    private readonly HashSet<string> _detectedGames = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _detectedSecondary = new(StringComparer.OrdinalIgnoreCase);

    // Processos de apps secundários (Discord, TeamSpeak, etc) que não devem ser
    // tratados como "jogo". Se o único processo vivo do catálogo for um desses,
    // a sessão termina normalmente.
    private static readonly HashSet<string> SecondaryProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // Discord — todos os branches oficiais
        "discord",
        "discordcanary",
        "discordptb",
        // TeamSpeak 3
        "teamspeak",
        "ts3client_win64",
        // Mumble (VoIP open-source)
        "mumble"
    };

    /// <summary>Chamado quando um jogo é detectado e o app deve conectar</summary>
    public event Action<List<SisGame>>? OnShouldConnect;

    /// <summary>Chamado quando um jogo extra é detectado durante uma sessão ativa (jogo adicional iniciado depois da conexão)</summary>
    public event Action<List<SisGame>>? OnNewGamesDuringSession;

    /// <summary>Chamado quando todos os jogos fecharam e deve desconectar</summary>
    public event Action? OnShouldDisconnect;

    /// <summary>Chamado com mensagens de log do modo automático</summary>
    public event Action<string>? OnLog;

    /// <summary>Se o scan está ativo</summary>
    public bool IsScanning => _isScanning;

    /// <summary>Se está conectado</summary>
    public bool IsConnected => _isConnected;

    /// <summary>
    /// Define o catálogo de jogos que será monitorado.
    /// </summary>
    public void SetGameCatalog(List<SisGame> games)
    {
        _gameCatalog.Clear();
        // Games with no process names could never match a scan, so they are dropped here.
        _gameCatalog.AddRange(games.Where(g => g.ProcessName.Count > 0));
    }

    /// <summary>
    /// Inicia o monitoramento de processos.
    /// </summary>
    public void Start(int scanIntervalMs = 5000)
    {
        if (_isScanning) return;
        // An empty catalog starts no thread, so IsScanning stays false.
        if (_gameCatalog.Count == 0)
        {
            OnLog?.Invoke("[Auto] Nenhum jogo com processos no catálogo");
            return;
        }

        _isScanning = true;
        _scanIntervalMs = scanIntervalMs;
        _scanThread = new Thread(ScanLoop) { IsBackground = true, Name = "AutoModeScanner" };
        _scanThread.Start();

        OnLog?.Invoke($"[Auto] Modo automático ativado — monitorando {_gameCatalog.Count} jogo(s)");
    }

    /// <summary>
    /// Para o monitoramento.
    /// </summary>
    public void Stop()
    {
        _isScanning = false;
        // Interrupt wakes the thread from its wait and Join lets a scan in progress finish, so the
        // sets below are not cleared under it nor refilled after the reset.
        try { _scanThread?.Interrupt(); _scanThread?.Join(); } catch { }
        _scanThread = null;
        // Cleared so a restart treats every running game as new and can fire connect again.
        _detectedGames.Clear();
        _detectedSecondary.Clear();
        OnLog?.Invoke("[Auto] Modo automático desativado");
    }

    /// <summary>
    /// Notifica o serviço que a conexão foi estabelecida (ou desconectada).
    /// SEMPRE libera o guard _isConnecting para permitir novas tentativas.
    /// </summary>
    public void SetConnectionState(bool connected)
    {
        _isConnected = connected;
        _isConnecting = false; // Sempre libera, conecta ou falhou
    }

    private void ScanLoop()
    {
        while (_isScanning)
        {
            try
            {
                ScanProcesses();
                // Sleep sits inside the try so Interrupt from Stop wakes the loop and ends it at
                // once instead of after the interval.
                Thread.Sleep(_scanIntervalMs);
            }
            catch (ThreadInterruptedException)
            {
                break;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"[Auto] Erro no scan: {ex.Message}");
                // A scan that throws waits 10 s instead of the normal interval before retrying; Stop's
                // Interrupt ends this wait and the loop too.
                try { Thread.Sleep(10000); } // Espera mais em caso de erro
                catch (ThreadInterruptedException) { break; }
            }
        }
    }

    private void ScanProcesses()
    {
        // Obtém lista de processos em execução
        var runningProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    runningProcesses.Add(proc.ProcessName);
                }
                catch { }
                finally { proc.Dispose(); }
            }
        }
        catch
        {
            // A failed process listing skips the scan without touching the detected state, so one
            // bad read cannot look like every game closing.
            return;
        }

        // Verifica quais jogos estão rodando
        var currentGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var currentSecondary = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // apps secundários detectados

        foreach (var game in _gameCatalog)
        {
            foreach (var procName in game.ProcessName)
            {
                // Catalog names may carry ".exe" while Process.ProcessName never does; a name like
                // "game.exe" or "Game.EXE" becomes "game" and is matched case-insensitively.
                var nameWithoutExt = procName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
                if (runningProcesses.Contains(nameWithoutExt))
                {
                    // Se é um app secundário (Discord, etc), registra mas não conta como "jogo"
                    if (IsSecondaryApp(nameWithoutExt))
                    {
                        currentSecondary.Add(game.Name);
                        // Break after the first hit so one game is counted once however many of
                        // its processes run.
                        break;
                    }

                    // É um jogo real — conecta normalmente
                    currentGames.Add(game.Name);
                    break;
                }
            }
        }

        // Compara com o estado anterior
        var hadGames = _detectedGames.Count > 0;
        var hasGames = currentGames.Count > 0;

        // Connect fires only when no connection exists and none is in flight; _isConnecting stays
        // true until SetConnectionState is called, so a caller that never reports back blocks
        // every later connect attempt.
        if (hasGames && !_isConnected && !_isConnecting)
        {
            // Jogo detectado pela primeira vez
            _isConnecting = true; // Guard contra múltiplos threads conectarem simultaneamente
            var newGames = currentGames.Except(_detectedGames).ToList();
            if (newGames.Count > 0)
            {
                foreach (var g in newGames)
                    OnLog?.Invoke($"[Auto] Jogo detectado: {g}");
            }

            // Se há apps secundários rodando, loga
            if (currentSecondary.Count > 0)
            {
                foreach (var s in currentSecondary)
                    OnLog?.Invoke($"[Auto] App secundário incluído: {s}");
            }

            // Exige pelo menos 1 jogo real (não conta só Discord)
            var gamesToConnect = _gameCatalog
                .Where(g => currentGames.Contains(g.Name) || currentSecondary.Contains(g.Name))
                .ToList();
            OnShouldConnect?.Invoke(gamesToConnect);
        }
        else if (!hasGames && hadGames && _isConnected)
        {
            // Jogos fecharam mas app ainda conectado — desconecta
            OnLog?.Invoke($"[Auto] Todos os jogos fecharam — desconectando");

            // Logar quais apps secundários ainda estão abertos (contexto)
            if (currentSecondary.Count > 0)
            {
                OnLog?.Invoke($"[Auto] App(s) secundário(s) ainda aberto(s): {string.Join(", ", currentSecondary)} — desconectando mesmo assim");
            }

            OnShouldDisconnect?.Invoke();
        }
        else if (hasGames && _isConnected)
        {
            // Verifica se novos jogos apareceram durante a sessão (ex: usuário abriu outro jogo depois)
            var newGames = currentGames.Except(_detectedGames).ToList();
            if (newGames.Count > 0)
            {
                foreach (var g in newGames)
                    OnLog?.Invoke($"[Auto] Novo jogo detectado durante sessão: {g}");

                // Dispara evento para adicionar novos jogos ao catálogo
                var newSisGames = _gameCatalog.Where(g => newGames.Contains(g.Name)).ToList();
                if (newSisGames.Count > 0)
                    OnNewGamesDuringSession?.Invoke(newSisGames);
            }
        }

        // Atualiza estado; a connect still in flight keeps the games it was fired for, so their
        // closing before the connection is reported still disconnects once it is up.
        if (hasGames || !_isConnecting)
        {
            _detectedGames.Clear();
            foreach (var g in currentGames) _detectedGames.Add(g);
        }
        _detectedSecondary.Clear();
        foreach (var s in currentSecondary) _detectedSecondary.Add(s);
    }

    private static bool IsSecondaryApp(string processName)
    {
        return SecondaryProcessNames.Contains(processName);
    }

    public void Dispose()
    {
        Stop();
    }
}
