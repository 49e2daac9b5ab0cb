/*
 * Watches socket-layer connection events for a set of named processes and reports the remote
 * endpoints each game keeps using. Callers register names with AddProcess before Start. Start
 * opens a sniffing, receive-only handle and runs two background threads: one rebuilds a
 * PID-to-process map every 3 s, and the other reads TCP or UDP connects, accepts and flow starts,
 * resolves each PID through that map and hands the result to ProcessNetworkEvent. An endpoint is
 * stored and announced only when it is not excluded by address and is seen twice at least 800 ms
 * apart. Stop closes the handle to end the receive thread, and one lock guards the maps the
 * threads share with callers.
 */
using System.Diagnostics;
using System.Net;

namespace PriveVex.Services;

/// <summary>
/// Fallback de captura UDP/TCP independente do ETW. Usa WinDivert apenas em
/// Socket Layer com flag Sniff (nunca retém pacote), associa cada evento ao
/// processo monitorado pelo PID e só registra endpoints remotos observados de
/// forma sustentada.
/// </summary>
public class WinDivertProcessMonitor : IDisposable
{
    /// <summary>
    /// Keys are process names without ".exe", compared case-insensitively. The lock guards this map
    /// and every collection below that the receive and refresh threads share with the callers.
    /// </summary>
    private readonly Dictionary<string, (string GameName, bool Udp, bool Tcp)> _monitoredProcesses = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _monitoredProcessesLock = new object();
    /// <summary>
    /// Endpoints confirmed for each game. A game with no set here is ignored by ProcessNetworkEvent
    /// even while its process runs.
    /// </summary>
    private readonly Dictionary<string, HashSet<(string IP, int Port, string Protocol)>> _detectedEndpointsByGame = new();
    /// <summary>
    /// Time of the first sighting of each endpoint still awaiting confirmation, per game. An entry
    /// is removed once confirmed; otherwise it stays until the game is removed or everything is
    /// cleared.
    /// </summary>
    private readonly Dictionary<string, Dictionary<(string, int, string), DateTime>> _firstSeenByGame = new();
    /// <summary>
    /// Rebuilt from scratch by the refresh thread every 3 s and swapped in whole, then read by the
    /// receive thread, so a PID is unknown until the next refresh.
    /// </summary>
    private Dictionary<int, (string Process, string GameName, bool Udp, bool Tcp)> _pidCache = new();
    private IntPtr _handle = IntPtr.Zero;
    private Thread? _recvThread;
    private Thread? _pidRefreshThread;
    /// <summary>
    /// Volatile because both worker threads poll it to decide when to exit, while Stop clears it
    /// from another thread.
    /// </summary>
    private volatile bool _isMonitoring;
    /// <summary>
    /// A single 30 s log throttle shared by the refresh loop's failures and the per-name
    /// enumeration failures, so a logged failure of one kind can suppress the other.
    /// </summary>
    private long _lastGetProcessesErrorLogTicks;
    /// <summary>
    /// PIDs already announced as found. A process that comes back under a new PID is announced
    /// again.
    /// </summary>
    private readonly HashSet<uint> _processDetectedOnce = new();
    private readonly HashSet<string> _loggedCandidates = new(StringComparer.OrdinalIgnoreCase); // pares (jogo|processo) candidatos já reportados
    private readonly HashSet<string> _relayIps = new(); // IPs de relay ignorados
    private readonly Dictionary<string, int> _consecutiveEmptyByProcess = new(StringComparer.OrdinalIgnoreCase); // iterações seguidas sem o processo
    /// <summary>
    /// Minimum gap in milliseconds between the first sighting of an endpoint and a later one before
    /// the endpoint counts.
    /// </summary>
    private const int MinSustainedMs = 800;
    /// <summary>
    /// Covers addresses starting 0, 10, 127, 169.254, 172.16 to 172.31, 192.168, 224 to 239 and
    /// 255. They are matched as text prefixes on dotted strings, so they only filter IPv4
    /// addresses.
    /// </summary>
    private static readonly string[] IgnoredPrefixes = {
        "0.", "10.", "127.", "169.254.",
        "172.16.", "172.17.", "172.18.", "172.19.", "172.20.", "172.21.", "172.22.", "172.23.",
        "172.24.", "172.25.", "172.26.", "172.27.", "172.28.", "172.29.", "172.30.", "172.31.",
        "192.168.", "224.", "225.", "226.", "227.", "228.", "229.", "230.", "231.", "232.", "233.",
        "234.", "235.", "236.", "237.", "238.", "239.", "255."
    };

    /// <summary>
    /// Arguments are the game name, the process name and the new endpoints. Each call carries one
    /// endpoint and is raised on the receive thread.
    /// </summary>
    public event Action<string, string, List<(string IP, int Port, string Protocol)>>? OnNewEndpointsDetected;
    public event Action<string>? OnLog;
    /// <summary>
    /// Arguments are the game name, a running process name accepted by FuzzyProcessCandidates and
    /// the monitored name that was not found. Raised from the refresh thread.
    /// </summary>
    public event Action<string, string, string>? OnCandidateDetected;

    public bool IsMonitoring => _isMonitoring;

    /// <summary>
    /// Replaces the whole relay set and skips null or empty strings.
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
        // Every ".exe" is removed in any letter case, because process lookup uses the bare name;
        // for example, "Game.EXE" becomes "Game". Registering a name again overwrites its game and
        // protocol flags but keeps endpoints already found for the game.
        var name = processName.Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
        lock (_monitoredProcessesLock)
        {
            _monitoredProcesses[name] = (gameName, udp, tcp);
            if (!_detectedEndpointsByGame.ContainsKey(gameName))
                _detectedEndpointsByGame[gameName] = new HashSet<(string, int, string)>();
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
                if (_monitoredProcesses.Values.Any(p => p.GameName == entry.GameName)) return;
                _detectedEndpointsByGame.Remove(entry.GameName);
                _firstSeenByGame.Remove(entry.GameName);
            }
        }
    }

    /// <summary>
    /// Relay IPs and already-reported candidates are not reset. Emptying the PID cache means no
    /// event matches a process until the next refresh.
    /// </summary>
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

    public List<(string IP, int Port, string Protocol)> GetDetectedEndpoints(string gameName)
    {
        // Returns a copy taken under the lock, so callers can enumerate it while the receive
        // thread adds more. An unknown game gives an empty list.
        lock (_monitoredProcessesLock)
            if (_detectedEndpointsByGame.TryGetValue(gameName, out var endpoints))
                return endpoints.ToList();

        return new List<(string, int, string)>();
    }

    public List<(string IP, int Port, string Protocol)> GetAllDetectedEndpoints()
    {
        // An endpoint found for more than one game appears only once.
        lock (_monitoredProcessesLock)
            return _detectedEndpointsByGame.Values.SelectMany(e => e).Distinct().ToList();
    }

    public bool Start()
    {
        // Calling Start while already running reports success and does nothing. With no process
        // registered, it returns false without opening a handle.
        if (_isMonitoring)
            return true;
        if (_monitoredProcesses.Count == 0)
            return false;

        IntPtr h;
        try
        {
            // The filter "true" takes every socket event, and Sniff with RecvOnly means the handle
            // only observes. A missing DLL returns false without logging; other exceptions are
            // logged first.
            h = WinDivertNative.Open(
                "true",
                WinDivertNative.Layer.Socket,
                0,
                WinDivertNative.OpenFlags.Sniff | WinDivertNative.OpenFlags.RecvOnly);
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (Exception e)
        {
            OnLog?.Invoke($"[MonitorAlt] WinDivertOpen exceção: {e.Message}");
            return false;
        }

        // Both zero and the all-ones value count as a failed open.
        if (h == IntPtr.Zero || h == WinDivertNative.InvalidHandleValue)
            return false;

        // The handle and the flag must be set before the threads start, because RunRecvLoop copies
        // _handle on entry and both loops exit as soon as the flag is false.
        _handle = h;
        _isMonitoring = true;

        _pidRefreshThread = new Thread(() =>
        {
            while (_isMonitoring)
            {
                try
                {
                    RefreshPidCache();
                    // Because the sleep follows the refresh, the first map is built right away.
                    // Interrupt from Stop wakes the sleep with ThreadInterruptedException, which
                    // ends the loop.
                    Thread.Sleep(3000);
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch (Exception e)
                {
                    // Log limitado a uma vez a cada 30s.
                    long now = Environment.TickCount64;
                    if (now - _lastGetProcessesErrorLogTicks > 30_000)
                    {
                        _lastGetProcessesErrorLogTicks = now;
                        OnLog?.Invoke($"[MonitorAlt] ⚠ loop de detecção de processo falhou (erro: {e.GetType().Name}: {e.Message})");
                    }
                }
            }
        })
        { IsBackground = true, Name = "WinDivertMonitor-PidRefresh" };
        _pidRefreshThread.Start();

        _recvThread = new Thread(RunRecvLoop)
        { IsBackground = true, Name = "WinDivertMonitor-Recv" };
        _recvThread.Start();

        OnLog?.Invoke($"[MonitorAlt] WinDivert ativo (fallback do ETW, {_monitoredProcesses.Count} processo(s))");
        return true;
    }

    public void Stop()
    {
        if (!_isMonitoring && _handle == IntPtr.Zero)
            return;

        // Clearing the flag before closing lets the receive loop treat its failing Recv as a stop
        // rather than a transient error. The threads are not joined, so each may finish its
        // current step after Stop returns.
        _isMonitoring = false;
        if (_handle != IntPtr.Zero)
        {
            try { WinDivertNative.Close(_handle); } catch { }
            _handle = IntPtr.Zero; // Close desbloqueia o Recv.
        }
        try { _pidRefreshThread?.Interrupt(); } catch { }
        try { _recvThread?.Interrupt(); } catch { }
        _pidRefreshThread = null;
        _recvThread = null;
        OnLog?.Invoke("[MonitorAlt] WinDivert parado");
    }

    private unsafe void RunRecvLoop()
    {
        var addr = new WinDivertNative.Address();
        // The loop keeps the handle it started with, so a quick Stop and Start that opens a new
        // handle ends this loop instead of leaving it beside the new one.
        var handle = _handle;

        while (_isMonitoring)
        {
            bool ok;
            uint recvLen;
            try
            {
                // A null buffer of length 0 is passed because only the address record, with its
                // PID, ports and addresses, is used.
                ok = WinDivertNative.Recv(handle, null!, 0, out recvLen, ref addr);
            }
            catch (Exception e)
            {
                if (_isMonitoring)
                    OnLog?.Invoke($"[MonitorAlt] Recv exceção: {e.Message}");
                break;
            }

            if (!ok)
            {
                // A failure on the same handle while still running is retried. A stop, or a handle
                // replaced by Stop and Start, ends this loop.
                if (!_isMonitoring || handle != _handle)
                    break;
                continue;
            }

            var evt = addr.GetEventType();
            // Only these three event kinds are kept; binds, listens, closes and reflect events are
            // skipped.
            if (evt != WinDivertNative.EventType.FlowEstablished
                && evt != WinDivertNative.EventType.SocketConnect
                && evt != WinDivertNative.EventType.SocketAccept)
                continue;

            var sock = addr.Socket;
            // 6 and 17 are the IP protocol numbers of TCP and UDP; any other protocol is skipped.
            string? proto = sock.Protocol == 6 ? "TCP" : (sock.Protocol == 17 ? "UDP" : null);
            if (proto == null)
                continue;

            string? ip = ExtractIp(sock.RemoteAddr, addr.IsIPv6);
            if (ip == null)
                continue;

            ProcessNetworkEvent((int)sock.ProcessId, ip, sock.RemotePort, proto);
        }
    }

    /// <summary>
    /// The bytes are copied out of the fixed buffer into a managed array for IPAddress. Any failure
    /// returns null, and the caller drops the event.
    /// </summary>
    private static unsafe string? ExtractIp(byte* addrBytes, bool isIPv6)
    {
        // Os mesmos 16 bytes cobrem IPv4 (primeiros 4 bytes) e IPv6 (os 16 inteiros).
        try
        {
            if (isIPv6)
            {
                var b = new byte[16];
                for (int i = 0; i < 16; i++) b[i] = addrBytes[i];
                return new IPAddress(b).ToString();
            }
            var v4 = new byte[4];
            for (int i = 0; i < 4; i++) v4[i] = addrBytes[i];
            return new IPAddress(v4).ToString();
        }
        catch
        {
            return null;
        }
    }

    private void ProcessNetworkEvent(int pid, string ip, int port, string protocol)
    {
        // Relay and fixed-prefix exclusions run before the lock is taken, so excluded traffic
        // never touches the caches.
        if (string.IsNullOrEmpty(ip) || IsIgnoredIp(ip))
            return;

        string processName, gameName;
        var key = (ip, port, protocol);
        // The caches below are shared with the refresh thread and the callers, so they are read
        // and changed under the lock; the log and the event fire after it.
        lock (_monitoredProcessesLock)
        {
            // A PID missing from the cache, such as a process started since the last 3 s refresh,
            // is dropped. Its later events count once the map includes it.
            if (!_pidCache.TryGetValue(pid, out var entry))
                return;

            (processName, gameName, var enableUdp, var enableTcp) = entry;
            if (protocol == "UDP" && !enableUdp) return;
            if (protocol == "TCP" && !enableTcp) return;

            // The set is gone once every process mapped to the game has been removed, so no new
            // sightings are stored for it.
            if (!_detectedEndpointsByGame.TryGetValue(gameName, out var endpoints))
                return;

            if (endpoints.Contains(key))
                return;

            // Filtro de duração sustentada: a primeira observação arma o sensor,
            // uma nova observação após MinSustainedMs registra o endpoint.
            if (!_firstSeenByGame.TryGetValue(gameName, out var firstSeenMap))
            {
                firstSeenMap = new Dictionary<(string, int, string), DateTime>();
                _firstSeenByGame[gameName] = firstSeenMap;
            }

            var now = DateTime.UtcNow;
            // Example: a sighting at 0 ms stores the time and returns. One at 500 ms is under 800
            // and returns without updating it. One at 900 ms is recorded and its pending time
            // removed, and any later sighting stops at the Contains check. Because the first time
            // is never refreshed, any second sighting 800 ms or more later confirms the endpoint,
            // however late it comes.
            if (!firstSeenMap.TryGetValue(key, out var firstSeen))
            {
                firstSeenMap[key] = now;
                return;
            }
            if ((now - firstSeen).TotalMilliseconds < MinSustainedMs)
                return;

            firstSeenMap.Remove(key);
            endpoints.Add(key);
        }
        OnLog?.Invoke($"[MonitorAlt] {gameName} ({processName}): {protocol} {ip}:{port}");
        // Each call builds a new list for the handlers; the monitor keeps no reference to it.
        OnNewEndpointsDetected?.Invoke(gameName, processName, new List<(string, int, string)> { key });
    }

    private void RefreshPidCache()
    {
        // The map is built locally and swapped in whole at the end, so the receive thread never
        // sees a half-built map. A name whose lookup throws is absent from it until a later
        // refresh succeeds.
        var pidCache = new Dictionary<int, (string Process, string GameName, bool Udp, bool Tcp)>();
        KeyValuePair<string, (string GameName, bool Udp, bool Tcp)>[] monitoredSnapshot;
        // Only a snapshot is taken under the lock, so the slow process enumeration runs without
        // blocking the receive thread or callers.
        lock (_monitoredProcessesLock)
            monitoredSnapshot = _monitoredProcesses.ToArray();
        foreach (var kv in monitoredSnapshot)
        {
            try
            {
                var procs = Process.GetProcessesByName(kv.Key);
                if (procs.Length == 0)
                {
                    // Processo inexistente: log ao completar 5 iterações consecutivas (~15s)
                    // e depois a cada 10 iterações, para não inundar o log.
                    _consecutiveEmptyByProcess.TryGetValue(kv.Key, out int emptyCount);
                    emptyCount++;
                    _consecutiveEmptyByProcess[kv.Key] = emptyCount;
                    // Logs on the 5th, 10th, 20th, 30th and later multiples of 10 empty rounds in
                    // a row. With rounds about 3 s apart, emptyCount * 3 in the message reads 15,
                    // 30, 60 and 90 s.
                    if (emptyCount == 5 || (emptyCount > 5 && emptyCount % 10 == 0))
                    {
                        // Stays -1 in the message when the full process list cannot be read.
                        int totalProcessCount = -1;
                        Process[]? allProcs = null;
                        try
                        {
                            allProcs = Process.GetProcesses();
                            totalProcessCount = allProcs.Length;
                        }
                        catch { }
                        OnLog?.Invoke($"[MonitorAlt] ⚠ '{kv.Key}' não encontrado há {emptyCount * 3}s consecutivos (GetProcessesByName vazio, sem exceção) -- total de processos no sistema agora: {totalProcessCount}");
                        // The candidate search runs only on the 5th empty round. ClearAll does not
                        // reset _loggedCandidates, so a pair reported once stays silenced for the
                        // monitor's lifetime.
                        if (emptyCount == 5)
                        {
                            if (allProcs != null)
                            {
                                foreach (var proc in allProcs)
                                {
                                    try
                                    {
                                        if (FuzzyProcessCandidates.IsFuzzyCandidate(proc.ProcessName, kv.Value.GameName, kv.Key))
                                        {
                                            string candidateKey = $"{kv.Value.GameName}|{proc.ProcessName}";
                                            // Dedup: reportar 1x por par (jogo, nome) único na sessão.
                                            if (_loggedCandidates.Add(candidateKey))
                                                OnCandidateDetected?.Invoke(kv.Value.GameName, proc.ProcessName, kv.Key);
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                        // Every process object from the full listing is disposed, whether or not
                        // it was a candidate.
                        if (allProcs != null)
                        {
                            foreach (var proc in allProcs)
                                try { proc.Dispose(); } catch { }
                        }
                    }
                    continue;
                }

                _consecutiveEmptyByProcess.Remove(kv.Key); // reset: processo reapareceu
                foreach (var proc in procs)
                {
                    uint pidKey = (uint)proc.Id;
                    if (!_processDetectedOnce.Contains(pidKey))
                    {
                        _processDetectedOnce.Add(pidKey);
                        OnLog?.Invoke($"[MonitorAlt] ✓ Processo detectado: {kv.Key}.exe (PID {proc.Id}) - {kv.Value.GameName}");
                    }
                    // Every running instance of the name is mapped, each PID carrying the name,
                    // game and protocol flags registered for it.
                    pidCache[proc.Id] = (kv.Key, kv.Value.GameName, kv.Value.Udp, kv.Value.Tcp);
                    proc.Dispose();
                }
            }
            catch (Exception e)
            {
                // Falha de enumeração de processo por nome; log limitado a uma vez a cada 30s.
                long now = Environment.TickCount64;
                if (now - _lastGetProcessesErrorLogTicks > 30_000)
                {
                    _lastGetProcessesErrorLogTicks = now;
                    OnLog?.Invoke($"[MonitorAlt] ⚠ falha ao enumerar processo '{kv.Key}' (erro: {e.GetType().Name}: {e.Message})");
                }
            }
        }
        lock (_monitoredProcessesLock)
            _pidCache = pidCache;
    }

    private bool IsIgnoredIp(string ip)
    {
        // Relay IPs are read under the lock because SetRelayIps may replace them concurrently. The
        // fixed prefixes need no lock.
        lock (_monitoredProcessesLock)
            if (_relayIps.Contains(ip))
                return true;
        foreach (var prefix in IgnoredPrefixes)
            if (ip.StartsWith(prefix))
                return true;
        return false;
    }

    /// <summary>
    /// Only stops monitoring; registered processes and detected endpoints remain.
    /// </summary>
    public void Dispose() => Stop();
}
