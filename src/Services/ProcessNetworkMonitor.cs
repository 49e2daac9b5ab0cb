using System.Net.Sockets;
using System.Diagnostics;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace PriveVex.Services;

/// <summary>
/// Monitora processos de jogos e detecta em tempo real os IPs:portas com que eles trocam pacotes UDP/TCP.
/// Usa ETW (Event Tracing for Windows) para captura eficiente sem polling.
/// </summary>
public class ProcessNetworkMonitor : IDisposable
{
    private readonly Dictionary<string, (string gameName, bool udp, bool tcp)> _monitoredProcesses = new(StringComparer.OrdinalIgnoreCase);
    // Guards every collection below that the tracing and refresh threads share with the callers.
    private readonly object _monitoredProcessesLock = new();
    private readonly Dictionary<string, HashSet<(string ip, int port, string protocol)>> _detectedEndpointsByGame = new();
    private readonly Dictionary<string, Dictionary<(string ip, int port, string protocol), DateTime>> _firstSeenByGame = new();
    private Dictionary<int, (string processName, string gameName, bool udp, bool tcp)> _pidCache = new();
    private DateTime _lastPidRefresh = DateTime.MinValue;
    private readonly HashSet<uint> _processDetectedOnce = new();
    private readonly HashSet<string> _loggedCandidates = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _relayIps = new();
    // Contador de GetProcessesByName vazio POR processo, em ticks de 3s (só em memória -- não persiste entre
    // runs). Zerado quando o processo volta a aparecer. O aviso é logado no 5º tick e depois a cada
    // 10 ticks, para não floodar o log em caso de ausência real e legítima (jogo fechado).
    private readonly Dictionary<string, int> _consecutiveEmptyByProcess = new(StringComparer.OrdinalIgnoreCase);

    public event Action<string, string, List<(string ip, int port, string protocol)>>? OnNewEndpointsDetected;
    public event Action<string>? OnLog;
    // Disparado uma vez por (gameName, processName candidato) quando GetProcessesByName não encontrou
    // o processo alvo -- ver FuzzyProcessCandidates.
    public event Action<string, string, string>? OnCandidateDetected;

    /// <summary>
    /// This replaces the whole relay list. Null and empty entries are skipped.
    /// </summary>
    public void SetRelayIps(IEnumerable<string> ips)
    {
        lock (_monitoredProcessesLock)
        {
            _relayIps.Clear();
            foreach (var ip in ips.Where(i => !string.IsNullOrEmpty(i)))
                _relayIps.Add(ip);
        }
    }

    public void AddProcess(string processName, string gameName, bool udp = true, bool tcp = false)
    {
        // The ".exe" suffix is stripped because GetProcessesByName expects the name without an
        // extension. Monitored names are compared case-insensitively.
        var name = processName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
        lock (_monitoredProcessesLock)
        {
            _monitoredProcesses[name] = (gameName, udp, tcp);
            // Creating the endpoint set here is required: ProcessNetworkEvent ignores any game that
            // has no set.
            if (!_detectedEndpointsByGame.ContainsKey(gameName))
                _detectedEndpointsByGame[gameName] = new HashSet<(string ip, int port, string protocol)>();
        }
    }

    public void RemoveProcess(string processName)
    {
        var name = processName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
        lock (_monitoredProcessesLock)
        {
            if (_monitoredProcesses.TryGetValue(name, out var entry))
            {
                _monitoredProcesses.Remove(name);
                // The game's endpoints stay while another monitored process still maps to it.
                if (_monitoredProcesses.Values.Any(p => p.gameName == entry.gameName)) return;
                _detectedEndpointsByGame.Remove(entry.gameName);
                _firstSeenByGame.Remove(entry.gameName);
            }
        }
    }

    public void ClearAll()
    {
        lock (_monitoredProcessesLock)
        {
            _monitoredProcesses.Clear();
            _detectedEndpointsByGame.Clear();
            _firstSeenByGame.Clear();
            _pidCache.Clear();
        }
        _processDetectedOnce.Clear();
        _consecutiveEmptyByProcess.Clear();
    }

    public List<(string ip, int port, string protocol)> GetDetectedEndpoints(string gameName)
    {
        // A copy is returned, so callers can enumerate it while new endpoints are being added.
        lock (_monitoredProcessesLock)
            if (_detectedEndpointsByGame.TryGetValue(gameName, out var endpoints))
                return endpoints.ToList();
        return new List<(string ip, int port, string protocol)>();
    }

    public List<(string ip, int port, string protocol)> GetAllDetectedEndpoints()
    {
        // Distinct merges endpoints that were seen under more than one game.
        lock (_monitoredProcessesLock)
            return _detectedEndpointsByGame.Values.SelectMany(e => e).Distinct().ToList();
    }

    public bool IsMonitoring => _isMonitoring;
    private volatile bool _isMonitoring;
    private TraceEventSession? _etwSession;
    private Thread? _etwThread;
    private Thread? _pidRefreshThread;
    private long _lastGetProcessesErrorLogTicks;

    // Por quanto tempo um endpoint (ip:porta) tem que aparecer de forma contínua antes de ser confirmado como
    // gameplay e persistido. Endpoints que aparecem e somem antes disso nunca são salvos -- ver
    // ProcessNetworkEvent.
    private const int MinSustainedMs = 800;

    public void Start(int pollIntervalMs = 2000)
    {
        if (_isMonitoring) return;
        // Start does nothing with an empty process list. Processes added later need a fresh Start
        // once one exists.
        if (_monitoredProcesses.Count == 0) return;

        _isMonitoring = true;
        _pidRefreshThread = new Thread(() =>
        {
            while (_isMonitoring)
            {
                try
                {
                    RefreshPidCache();
                    Thread.Sleep(3000); // Atualiza cache de PIDs periodicamente
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    var now = Environment.TickCount64;
                    // Both this catch and the one in RefreshPidCache share one timestamp, so all
                    // enumeration errors together log at most once every 30 s.
                    if (now - _lastGetProcessesErrorLogTicks > 30_000)
                    {
                        _lastGetProcessesErrorLogTicks = now;
                        OnLog?.Invoke($"[Monitor] ⚠ loop de detecção de processo falhou (erro: {ex.GetType().Name}: {ex.Message})");
                    }
                }
            }
        })
        { IsBackground = true, Name = "PidRefresh" };
        _pidRefreshThread.Start();

        _etwThread = new Thread(RunEtwSession)
        {
            IsBackground = true,
            Name = "ProcessNetworkMonitor-ETW"
        };
        _etwThread.Start();
        OnLog?.Invoke($"Monitoramento de processos iniciado ({_monitoredProcesses.Count} processo(s)) - ETW ativo");
    }

    public void Stop()
    {
        // The flag is cleared first so the refresh loop and the ETW handlers stop acting before
        // the session is torn down.
        _isMonitoring = false;
        try { _etwSession?.Stop(); } catch { }
        try { _etwSession?.Dispose(); } catch { }
        _etwSession = null;
        try { _pidRefreshThread?.Interrupt(); } catch { }
        try { _etwThread?.Interrupt(); } catch { }
        _pidRefreshThread = null;
        _etwThread = null;
        OnLog?.Invoke("Monitoramento de processos parado");
    }

    private void RunEtwSession()
    {
        try
        {
            // Para sessão anterior se existir
            try
            {
                var existingSession = TraceEventSession.GetActiveSession(KernelTraceEventParser.KernelSessionName);
                if (existingSession != null)
                {
                    OnLog?.Invoke("[Monitor] Parando sessão ETW anterior...");
                    existingSession.Stop();
                }
            }
            catch { }

            // The kernel session name is shared across the system, so any session still running
            // under it is stopped first. Creating it otherwise fails.
            using var session = new TraceEventSession(KernelTraceEventParser.KernelSessionName, TraceEventSessionOptions.Create);
            _etwSession = session;
            // A Stop that came before the session was stored could not stop it; returning here
            // disposes the session, which stops it.
            if (!_isMonitoring) return;

            // Habilita provedor de rede do kernel
            session.EnableKernelProvider(
                KernelTraceEventParser.Keywords.NetworkTCPIP,
                KernelTraceEventParser.Keywords.None);

            OnLog?.Invoke("[Monitor] ETW iniciado - capturando tráfego de rede...");

            var source = session.Source;

            // UDP Send (sem conexão) - jogos de tiro usam isso
            source.Kernel.UdpIpSend += data =>
            {
                // The handlers check the flag because events already buffered can still arrive
                // after Stop.
                if (!_isMonitoring) return;
                ProcessNetworkEvent(data.ProcessID, data.daddr.ToString(), data.dport, "UDP");
            };

            // UDP Receive - capturar tráfego bidirecional
            source.Kernel.UdpIpRecv += data =>
            {
                if (!_isMonitoring) return;
                ProcessNetworkEvent(data.ProcessID, data.saddr.ToString(), data.sport, "UDP");
            };

            // TCP Send (com conexão) - protocolo TCP comum
            source.Kernel.TcpIpSend += data =>
            {
                if (!_isMonitoring) return;
                ProcessNetworkEvent(data.ProcessID, data.daddr.ToString(), data.dport, "TCP");
            };

            // TCP Receive - capturar tráfego bidirecional
            source.Kernel.TcpIpRecv += data =>
            {
                if (!_isMonitoring) return;
                ProcessNetworkEvent(data.ProcessID, data.saddr.ToString(), data.sport, "TCP");
            };

            // Processa eventos bloqueante até a sessão ser parada
            source.Process();
        }
        catch (Exception ex)
        {
            // Errors raised because Stop tore the session down are expected, so they are logged
            // only while monitoring is still meant to be active.
            if (_isMonitoring)
                OnLog?.Invoke($"[Monitor] ETW erro: {ex.Message}");
        }
    }

    private void ProcessNetworkEvent(int pid, string ip, int port, string protocol = "UDP")
    {
        // Relay addresses and private, loopback, link-local, multicast and broadcast prefixes are
        // dropped before any lookup. Only public peers can ever become endpoints.
        if (string.IsNullOrEmpty(ip) || IsIgnoredIp(ip)) return;

        string procName, gameName;
        var endpoint = (ip, port, protocol);
        // The caches below are shared with the refresh thread and the callers, so they are read
        // and changed under the lock; the log and the event fire after it.
        lock (_monitoredProcessesLock)
        {
            // Verifica se o PID pertence a um processo monitorado (cache rápido)
            if (!_pidCache.TryGetValue(pid, out var match)) return;

            (procName, gameName, var udpEnabled, var tcpEnabled) = match;

            // Verifica se o protocolo é permitido para este processo
            if (protocol == "UDP" && !udpEnabled) return;
            if (protocol == "TCP" && !tcpEnabled) return;

            if (!_detectedEndpointsByGame.TryGetValue(gameName, out var endpoints)) return;

            if (endpoints.Contains(endpoint)) return;

            // Persistência mínima: não confirma um endpoint até ele aparecer de forma contínua por
            // MinSustainedMs -- endpoints que aparecem e somem antes disso nunca passam daqui.
            if (!_firstSeenByGame.TryGetValue(gameName, out var firstSeen))
            {
                firstSeen = new Dictionary<(string ip, int port, string protocol), DateTime>();
                _firstSeenByGame[gameName] = firstSeen;
            }

            var now = DateTime.UtcNow;
            if (!firstSeen.TryGetValue(endpoint, out var seenAt))
            {
                firstSeen[endpoint] = now;
                return;
            }

            // Confirmation needs a second event for the same endpoint at least 800 ms after the first.
            // An endpoint seen only once is never confirmed, and its first-seen entry stays until the
            // game is removed or cleared. Example: the first packet at t=0 and the next at t=500 ms
            // leave it pending; one at t=900 ms confirms it.
            if ((now - seenAt).TotalMilliseconds < MinSustainedMs) return;

            // Removing the pending entry before adding to the confirmed set keeps each endpoint in
            // only one of the two collections. The Contains check above then stops any repeat log or
            // event for it.
            firstSeen.Remove(endpoint);
            endpoints.Add(endpoint);
        }
        OnLog?.Invoke($"[Monitor] {gameName} ({procName}): {protocol} {ip}:{port}");

        OnNewEndpointsDetected?.Invoke(gameName, procName, new List<(string ip, int port, string protocol)> { endpoint });
    }

    private void RefreshPidCache()
    {
        // The cache is rebuilt aside and swapped in at the end, so events handled during the
        // rebuild still find their PID. Exited processes leave the cache this way.
        var pidCache = new Dictionary<int, (string processName, string gameName, bool udp, bool tcp)>();
        // Cópia curta do dicionário sob lock em vez de segurar o lock durante o trabalho lento por tick.
        KeyValuePair<string, (string gameName, bool udp, bool tcp)>[] snapshot;
        lock (_monitoredProcessesLock)
        {
            snapshot = _monitoredProcesses.ToArray();
        }
        foreach (var kvp in snapshot)
        {
            try
            {
                var processes = Process.GetProcessesByName(kvp.Key);
                if (processes.Length == 0)
                {
                    _consecutiveEmptyByProcess.TryGetValue(kvp.Key, out var emptyCount);
                    emptyCount++;
                    _consecutiveEmptyByProcess[kvp.Key] = emptyCount;
                    // Ticks are 3 s apart, so the warning fires at 15 s of absence, then at 30 s,
                    // 60 s, 90 s and so on. The candidate scan below runs only at the 5th tick,
                    // once per absence streak.
                    if (emptyCount == 5 || (emptyCount > 5 && emptyCount % 10 == 0))
                    {
                        // Além de reportar a ausência, lista (uma vez) todo processo do sistema cujo nome
                        // bate aproximado com o alvo -- ver FuzzyProcessCandidates.
                        int totalSystemProcs = -1;
                        Process[]? allSystemProcesses = null;
                        try
                        {
                            allSystemProcesses = Process.GetProcesses();
                            totalSystemProcs = allSystemProcesses.Length;
                        }
                        catch { }
                        OnLog?.Invoke($"[Monitor] ⚠ '{kvp.Key}' não encontrado há {emptyCount * 3}s consecutivos (GetProcessesByName vazio, sem exceção) -- total de processos no sistema agora: {totalSystemProcs}");
                        if (emptyCount == 5 && allSystemProcesses != null)
                        {
                            foreach (var proc in allSystemProcesses)
                            {
                                try
                                {
                                    if (FuzzyProcessCandidates.IsFuzzyCandidate(proc.ProcessName, kvp.Value.gameName, kvp.Key))
                                    {
                                        // The key joins the game and candidate names, so each pair
                                        // is reported at most once for the object's lifetime.
                                        // ClearAll does not reset this set.
                                        var scanKey = kvp.Value.gameName + "|" + proc.ProcessName;
                                        if (_loggedCandidates.Add(scanKey))
                                            OnCandidateDetected?.Invoke(kvp.Value.gameName, proc.ProcessName, kvp.Key);
                                    }
                                }
                                catch { }
                            }
                        }
                        // Every process from GetProcesses is disposed here, including those
                        // already matched as candidates, because only their names were kept.
                        if (allSystemProcesses != null)
                            foreach (var p in allSystemProcesses)
                                try { p.Dispose(); } catch { }
                    }
                }
                else
                {
                    // Voltou a aparecer: zera a contagem pra não reportar um problema transitório que já se resolveu.
                    _consecutiveEmptyByProcess.Remove(kvp.Key);
                }
                foreach (var p in processes)
                {
                    // This set of seen PIDs is only ever added to until ClearAll, so the
                    // "detected" line is logged once per PID, even if the game restarts under the
                    // same PID.
                    var pidUint = (uint)p.Id;
                    if (!_processDetectedOnce.Contains(pidUint))
                    {
                        _processDetectedOnce.Add(pidUint);
                        OnLog?.Invoke($"[Monitor] ✓ Processo detectado: {kvp.Key}.exe (PID {p.Id}) - {kvp.Value.gameName}");
                    }
                    // Several processes can share a name, and each PID gets its own entry. If two
                    // monitored names resolve to the same PID, the later snapshot entry wins.
                    pidCache[p.Id] = (kvp.Key, kvp.Value.gameName, kvp.Value.udp, kvp.Value.tcp);
                    p.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Throttle: esse loop roda a cada 3s; um erro de permissão (usuário sem privilégios para ler o jogo)
                // bateria em todos os ticks. Deduplica para no máximo 1/30s (mesmo padrão do outro try/catch do arquivo).
                var now = Environment.TickCount64;
                if (now - _lastGetProcessesErrorLogTicks > 30_000)
                {
                    _lastGetProcessesErrorLogTicks = now;
                    OnLog?.Invoke($"[Monitor] ⚠ falha ao enumerar processo '{kvp.Key}' (erro: {ex.GetType().Name}: {ex.Message})");
                }
            }
        }
        lock (_monitoredProcessesLock)
            _pidCache = pidCache;
    }

    /// <summary>
    /// These are textual prefixes on the dotted IPv4 string. "10." matches only addresses that
    /// begin with 10, since StartsWith checks the start of the string.
    /// </summary>
    private static readonly string[] IgnoredPrefixes = new[]
    {
        "0.", "10.", "127.", "169.254.", "172.16.", "172.17.", "172.18.", "172.19.", "172.20.",
        "172.21.", "172.22.", "172.23.", "172.24.", "172.25.", "172.26.", "172.27.", "172.28.",
        "172.29.", "172.30.", "172.31.", "192.168.", "224.", "225.", "226.", "227.", "228.", "229.",
        "230.", "231.", "232.", "233.", "234.", "235.", "236.", "237.", "238.", "239.", "255."
    };

    private bool IsIgnoredIp(string ip)
    {
        // Relay IPs are matched by exact string, so the format must be the same as the
        // IPAddress.ToString output produced by the ETW handlers.
        lock (_monitoredProcessesLock)
            if (_relayIps.Contains(ip)) return true;
        foreach (var prefix in IgnoredPrefixes)
            if (ip.StartsWith(prefix)) return true;
        return false;
    }

    public void Dispose()
    {
        Stop();
    }
}
