using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;

namespace PriveVex.Services;

// Coleta UMA sessão de conexão pro log de sessão enviado ao backend:
// início/fim, relay, gateway, motivo da desconexão, tráfego, as linhas de log
// (com horário, limitadas) e os pings.
//
// Os pings são medidos pelo próprio coletor enquanto a sessão está ativa:
//   - Ping Nacional: ICMP pro mesmo alvo do baseline (BR sem VPN) medido antes
//     de conectar, então os dois números são comparáveis.
//   - Ping DorneTix: heartbeat UDP "PING" na porta 9988 do gateway do relay
//     (mesma troca do MonitorConnectionLoop). Sem gateway (WinDivert), fica null.
//
// THREAD SAFETY: Log/UpdateStats chegam de várias threads (UI, monitor, timers);
// todo estado fica sob _lock. O evento é disparado fora do lock.
public class SessionCollector
{
    // Mesmo alvo do baseline (MainWindow.BaselinePingTarget), via App.ProbeAddress.
    private const string PingNacionalTarget = "155.133.227.1";
    private const int PingIntervalMs = 5000;
    // 2000 ms como no MeasureBaselinePingAsync.
    private const int IcmpTimeoutMs = 2000;
    private const int UdpHeartbeatPort = 9988;
    // 1 s como o ReceiveTimeout do heartbeat no MonitorConnectionLoop.
    private const int UdpHeartbeatTimeoutMs = 1000;
    // Limite de linhas de log guardadas; as mais antigas saem primeiro.
    private const int MaxLogLines = 1000;

    private readonly object _lock = new();

    private bool _running;
    private string? _relayName;
    private string? _gateway;
    private DateTime? _startedAtUtc;
    private DateTime? _endedAtUtc;
    private string? _disconnectReason;
    private long _rxBytes;
    private long _txBytes;
    private int? _baselinePing;

    // Linhas da sessão atual (congeladas no Stop até o próximo Start).
    private Queue<string> _sessionLines = new();
    // Linhas que chegam fora de sessão (preparo da conexão, entre sessões):
    // entram na próxima sessão no Start.
    private Queue<string> _pendingLines = new();

    private int? _lastPingNacional;
    private int? _lastPingDornetix;
    private long _pingNacionalSum;
    private int _pingNacionalCount;
    private long _pingDornetixSum;
    private int _pingDornetixCount;

    private CancellationTokenSource? _pingCts;

    /// <summary>Último Ping Nacional (ms); null sem resposta ou fora de sessão.</summary>
    public int? LastPingNacional
    {
        get { lock (_lock) { return _lastPingNacional; } }
    }

    /// <summary>Último Ping DorneTix (ms); null sem resposta, sem gateway ou fora de sessão.</summary>
    public int? LastPingDornetix
    {
        get { lock (_lock) { return _lastPingDornetix; } }
    }

    /// <summary>Disparado (thread de background) a cada Ping Nacional respondido, em ms.</summary>
    public event Action<int>? OnPingNacionalUpdated;

    /// <summary>
    /// Abre uma sessão nova. As linhas logadas desde o fim da sessão anterior (o preparo desta
    /// conexão) passam a fazer parte dela. O loop de ping começa na hora.
    /// </summary>
    public void Start(string? relayName, string? gateway)
    {
        CancellationTokenSource cts;
        string? gatewayForLoop;
        lock (_lock)
        {
            _pingCts?.Cancel();

            if (!_running)
            {
                _sessionLines = _pendingLines;
                _pendingLines = new Queue<string>();
            }

            _running = true;
            ResetSession(relayName, string.IsNullOrWhiteSpace(gateway) ? null : gateway, DateTime.UtcNow);
            _endedAtUtc = null;
            _disconnectReason = null;

            AppendLine(_sessionLines, $"Sessão iniciada: relay={relayName ?? "?"} gateway={_gateway ?? "-"}");

            cts = new CancellationTokenSource();
            _pingCts = cts;
            gatewayForLoop = _gateway;
        }

        _ = Task.Run(() => PingLoopAsync(gatewayForLoop, cts.Token));
    }

    /// <summary>
    /// Fecha a sessão com o motivo e os contadores finais. Os dados ficam congelados para o
    /// BuildPayload até o próximo Start. Sem sessão aberta, registra um fechamento só com as
    /// linhas pendentes, para não reaproveitar a sessão já fechada.
    /// </summary>
    public void Stop(string? reason, long rxBytes, long txBytes)
    {
        lock (_lock)
        {
            _pingCts?.Cancel();
            _pingCts = null;

            var now = DateTime.UtcNow;
            if (!_running)
            {
                _sessionLines = _pendingLines;
                _pendingLines = new Queue<string>();
                ResetSession(null, null, now);
            }

            _running = false;
            _endedAtUtc = now;
            _disconnectReason = reason;
            // Os contadores do túnel podem zerar na desconexão; fica o maior total visto.
            _rxBytes = Math.Max(_rxBytes, rxBytes);
            _txBytes = Math.Max(_txBytes, txBytes);

            AppendLine(_sessionLines, $"Sessão encerrada: {reason ?? "-"} rx={_rxBytes} tx={_txBytes}");
        }
    }

    // Zera os dados de sessão (chamado sob _lock).
    private void ResetSession(string? relayName, string? gateway, DateTime startedAtUtc)
    {
        _relayName = relayName;
        _gateway = gateway;
        _startedAtUtc = startedAtUtc;
        _rxBytes = 0;
        _txBytes = 0;
        _baselinePing = null;
        _lastPingNacional = null;
        _lastPingDornetix = null;
        _pingNacionalSum = 0;
        _pingNacionalCount = 0;
        _pingDornetixSum = 0;
        _pingDornetixCount = 0;
    }

    /// <summary>Snapshot da sessão (aberta ou fechada) pro backend e pro persister.</summary>
    public SessionLogPayload BuildPayload(string appVersion)
    {
        lock (_lock)
        {
            var started = _startedAtUtc ?? DateTime.UtcNow;
            var end = _endedAtUtc ?? DateTime.UtcNow;
            return new SessionLogPayload
            {
                AppVersion = appVersion,
                RelayName = _relayName,
                Gateway = _gateway,
                StartedAt = started,
                EndedAt = _endedAtUtc,
                DurationSeconds = (long)Math.Max(0, (end - started).TotalSeconds),
                DisconnectReason = _disconnectReason,
                RxBytes = _rxBytes,
                TxBytes = _txBytes,
                BaselinePing = _baselinePing,
                PingNacional = _lastPingNacional,
                PingDornetix = _lastPingDornetix,
                AvgPingNacional = _pingNacionalCount > 0 ? (int)(_pingNacionalSum / _pingNacionalCount) : null,
                AvgPingDornetix = _pingDornetixCount > 0 ? (int)(_pingDornetixSum / _pingDornetixCount) : null,
                Logs = _sessionLines.ToList(),
            };
        }
    }

    /// <summary>Guarda uma linha com horário (UTC). Fora de sessão, vai pra próxima sessão.</summary>
    public void Log(string line)
    {
        lock (_lock)
        {
            AppendLine(_running ? _sessionLines : _pendingLines, line);
        }
    }

    /// <summary>Contadores atuais do túnel (bytes recebidos/enviados).</summary>
    public void UpdateStats(long rxBytes, long txBytes)
    {
        lock (_lock)
        {
            if (!_running) return;
            _rxBytes = rxBytes;
            _txBytes = txBytes;
        }
    }

    /// <summary>Ping do baseline (sem VPN) medido antes de conectar; null se falhou.</summary>
    public void SetBaselinePing(int? baselinePingMs)
    {
        lock (_lock)
        {
            _baselinePing = baselinePingMs;
            if (_running)
                AppendLine(_sessionLines, $"Baseline ping: {(baselinePingMs.HasValue ? baselinePingMs + "ms" : "sem resposta")}");
        }
    }

    private static void AppendLine(Queue<string> lines, string line)
    {
        lines.Enqueue($"[{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ}] {line}");
        while (lines.Count > MaxLogLines) lines.Dequeue();
    }

    // --- Loop de ping (Task, 5s) ---
    private async Task PingLoopAsync(string? gateway, CancellationToken ct)
    {
        var nacionalTarget = App.ProbeAddress(PingNacionalTarget);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // As duas medidas correm em paralelo; a rodada leva no máximo IcmpTimeoutMs.
                var nacionalTask = PingIcmpAsync(nacionalTarget);
                var dornetixTask = gateway != null
                    ? PingUdpHeartbeatAsync(gateway, ct)
                    : Task.FromResult<int?>(null);
                await Task.WhenAll(nacionalTask, dornetixTask);

                int? nacional = nacionalTask.Result;
                int? dornetix = dornetixTask.Result;
                lock (_lock)
                {
                    // Um loop cancelado (Stop ou novo Start) não escreve na sessão seguinte.
                    if (ct.IsCancellationRequested) break;
                    _lastPingNacional = nacional;
                    _lastPingDornetix = dornetix;
                    if (nacional.HasValue) { _pingNacionalSum += nacional.Value; _pingNacionalCount++; }
                    if (dornetix.HasValue) { _pingDornetixSum += dornetix.Value; _pingDornetixCount++; }
                }

                if (nacional.HasValue)
                {
                    try { OnPingNacionalUpdated?.Invoke(nacional.Value); } catch { }
                }
            }
            catch (OperationCanceledException) { break; }
            catch { /* nunca deixa o loop morrer */ }

            try { await Task.Delay(PingIntervalMs, ct); } catch { break; }
        }
    }

    private static async Task<int?> PingIcmpAsync(string target)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(target, IcmpTimeoutMs);
            return reply.Status == IPStatus.Success ? (int)reply.RoundtripTime : null;
        }
        catch { return null; }
    }

    // Heartbeat UDP: "PING" pra gateway:9988; qualquer resposta dentro de 1 s conta.
    private static async Task<int?> PingUdpHeartbeatAsync(string gateway, CancellationToken ct)
    {
        try
        {
            if (!IPAddress.TryParse(gateway, out var ip)) return null;
            using var udp = new UdpClient(ip.AddressFamily);
            var payload = Encoding.UTF8.GetBytes("PING");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(UdpHeartbeatTimeoutMs);

            var sw = Stopwatch.StartNew();
            await udp.SendAsync(payload, payload.Length, new IPEndPoint(ip, UdpHeartbeatPort));
            await udp.ReceiveAsync(timeout.Token);
            sw.Stop();
            return (int)sw.ElapsedMilliseconds;
        }
        catch { return null; }
    }
}

/// <summary>
/// Log de uma sessão de conexão, como enviado ao backend (criar/atualizar/enviar) e guardado em
/// disco pelo SessionLogPersister. Datas em UTC; pings em ms (null = sem resposta).
/// </summary>
public class SessionLogPayload
{
    [JsonPropertyName("appVersion")]
    public string? AppVersion { get; set; }

    [JsonPropertyName("relayName")]
    public string? RelayName { get; set; }

    [JsonPropertyName("gateway")]
    public string? Gateway { get; set; }

    [JsonPropertyName("startedAt")]
    public DateTime StartedAt { get; set; }

    /// <summary>Null enquanto a sessão está aberta.</summary>
    [JsonPropertyName("endedAt")]
    public DateTime? EndedAt { get; set; }

    [JsonPropertyName("durationSeconds")]
    public long DurationSeconds { get; set; }

    [JsonPropertyName("disconnectReason")]
    public string? DisconnectReason { get; set; }

    [JsonPropertyName("rxBytes")]
    public long RxBytes { get; set; }

    [JsonPropertyName("txBytes")]
    public long TxBytes { get; set; }

    [JsonPropertyName("baselinePing")]
    public int? BaselinePing { get; set; }

    [JsonPropertyName("pingNacional")]
    public int? PingNacional { get; set; }

    [JsonPropertyName("pingDornetix")]
    public int? PingDornetix { get; set; }

    [JsonPropertyName("avgPingNacional")]
    public int? AvgPingNacional { get; set; }

    [JsonPropertyName("avgPingDornetix")]
    public int? AvgPingDornetix { get; set; }

    [JsonPropertyName("logs")]
    public List<string> Logs { get; set; } = new();
}
