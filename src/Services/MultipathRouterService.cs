using System;
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriveVex.Services;

public class MultipathRouterService
{
    [System.Runtime.InteropServices.DllImport("avrt.dll", SetLastError = true)]
    private static extern nint AvSetMmThreadCharacteristics(string TaskName, ref uint TaskIndex);

    [System.Runtime.InteropServices.DllImport("avrt.dll", SetLastError = true)]
    private static extern bool AvRevertMmThreadCharacteristics(nint AvrtHandle);

    private static void TryBoostCurrentThread()
    {
        // The flag is per thread and is set only on success, so a thread where the call fails
        // tries again on every packet.
        if (_threadAlreadyBoosted) return;
        try
        {
            // "Games" é o perfil MMCSS mais alto acessível sem privilégio de
            // sistema.
            uint taskIndex = 0;
            var handle = AvSetMmThreadCharacteristics("Games", ref taskIndex);
            if (handle != nint.Zero) _threadAlreadyBoosted = true;
        }
        catch { /* falha silenciosa — nunca cair o repasse por isto */ }
    }

    // Total de pacotes recebidos em TODAS as rotas desde a última consulta.
    // Vira 0 sem tráfego.
    public long GetTotalRecentArrivals()
    {
        RouteOut[] snapshot;
        lock (_routesLock) { snapshot = _routes.ToArray(); }
        long sum = 0;
        foreach (var r in snapshot)
            sum += Interlocked.Read(ref r.RecvCount) + Interlocked.Read(ref r.RecvDup);
        // Exchange stores the new sum and returns the old one, so each call consumes the delta.
        // Example: old 1000, new 1250 gives 250. Two independent callers would split the arrivals
        // between them.
        long previous = Interlocked.Exchange(ref _lastTotalArrivalsSnapshot, sum);
        // The result is clamped so a sum that shrinks never reports negative arrivals.
        return Math.Max(0L, sum - previous);
    }

    // Delta de pacotes recebidos (recv + dup) desde a última chamada, por rota
    // (destino). Uma rota com contador ainda mexendo é definição prática de
    // "repasse rodando".
    public long GetRecentArrivals(string destination)
    {
        RouteOut? route;
        // Routes are looked up by their display string, not by the IPEndPoint.
        lock (_routesLock) { route = _routes.FirstOrDefault(r => r.DisplayDestination == destination); }
        if (route == null) return 0;
        long now = Interlocked.Read(ref route.RecvCount) + Interlocked.Read(ref route.RecvDup);
        // StallLastTotal is a per-route baseline used only here. It is separate from the health
        // baselines, so the two readers do not disturb each other.
        long previous = Interlocked.Exchange(ref route.StallLastTotal, now);
        return Math.Max(0L, now - previous);
    }

    public bool IsRunning
    {
        get
        {
            if (_loopback == null) return false;
            var cts = _cts;
            return cts != null && !cts.IsCancellationRequested;
        }
    }

    // (enviados pelo jogo, recebidos em todas as rotas)
    public (long, long) GetStats()
    {
        RouteOut[] snapshot;
        lock (_routesLock) { snapshot = _routes.ToArray(); }
        long recv = 0;
        foreach (var r in snapshot)
            recv += Interlocked.Read(ref r.RecvCount);
        return (Interlocked.Read(ref _totalSent), recv);
    }

    public IReadOnlyList<string> CurrentRoutes
    {
        get
        {
            lock (_routesLock)
            {
                // A copy is returned, so later route updates do not change what the caller holds.
                return _routes.Select(r => r.DisplayDestination).ToArray();
            }
        }
    }

    // Teste: descarta rajadas de pacotes recebidos numa rota durante durationMs.
    public bool SimulateRouteLoss(string destination, int burstSize, int intervalMs, int durationMs)
    {
        RouteOut? route;
        lock (_routesLock) { route = _routes.FirstOrDefault(r => r.DisplayDestination == destination); }
        if (route == null) return false;
        // Burst size and interval are forced to at least 1. A durationMs of zero or less puts the
        // end time in the past, so nothing is dropped.
        route.SimulatedBurstSize = Math.Max(1, burstSize);
        route.SimulatedBurstIntervalMs = Math.Max(1, intervalMs);
        route.SimulatedBurstRemaining = 0;
        // The first matching packet starts a burst right away.
        route.SimulatedNextBurstAt = DateTime.UtcNow;
        route.SimulatedDropUntil = DateTime.UtcNow.AddMilliseconds(durationMs);
        _log($"[Multipath] TESTE: simulando rajadas de {route.SimulatedBurstSize} pacotes a cada {route.SimulatedBurstIntervalMs}ms em {destination} por {durationMs}ms");
        return true;
    }

    public const int LISTEN_PORT = 51830;
    public const string LOOPBACK_ENDPOINT = "127.0.0.1:51830";

    // Buffers de socket aumentados pra sobreviver jitter e bursts de pacote.
    // Buffer não tem latência — só capacidade.
    private const int SOCKET_BUFFER_BYTES = 8 * 1024 * 1024; // 8MB
    private const int RECV_BUFFER_BYTES = 65536;             // 64KB (maior datagrama UDP)

    // Drenagem de uma rota que saiu da lista antes de fechar o socket.
    private const int RouteRemovalGraceMs = 3000;

    // Circuit breaker por rota: gaps com >= CircuitBreakerMinMissed seqs
    // perdidos, CircuitBreakerGapThreshold vezes dentro de CircuitBreakerWindowMs,
    // pausam o repasse da rota por CircuitBreakerCooldownMs.
    private const int CircuitBreakerMinMissed = 8;
    private const int CircuitBreakerGapThreshold = 3;
    private const int CircuitBreakerWindowMs = 4000;
    private const int CircuitBreakerCooldownMs = 4000;

    private Socket? _loopback;
    private Task? _loopbackTask;
    private IPEndPoint? _lastClientEndpoint;
    private readonly object _routesLock = new();
    private readonly object _circuitDecisionLock = new();
    private List<RouteOut> _routes = new();

    private CancellationTokenSource? _cts;
    private long _totalSent;
    private long _totalDedup;

    // Janela de dedup por seq (a mesma seq chega por todas as rotas) em
    // dupla-buffer: quando _current passa de RECV_SEQ_WINDOW entradas vira
    // _previous e um novo _current começa, evitando crescimento de memória.
    private const int RECV_SEQ_WINDOW = 4096;
    private Dictionary<uint, long> _recvSeqCurrent = new();
    private Dictionary<uint, long> _recvSeqPrevious = new();
    private readonly object _recvSeqLock = new();

    // Janela de dedup para pacotes de controle: FNV-1a hash do payload +
    // janela de 64 entradas suprime cópias repetidas do mesmo pacote.
    // Mesma estrutura dupla-buffer do recv-seq dedup.
    private const int CONTROL_DEDUP_WINDOW = 64;
    private readonly Dictionary<long, byte> _controlDedupCurrent = new();
    private readonly Dictionary<long, byte> _controlDedupPrevious = new();
    private readonly object _controlDedupLock = new();

    // Diagnóstico: conta pacotes lentos no caminho de envio.
    private int _slowUpstreamPacketCount;
    private const double SlowUpstreamPacketThresholdMs = 5.0;

    // Seq em todo pacote multiplexado (1 byte magic + 4 bytes seq BE + 1 byte
    // magic). O magic bytes (0xAA...0x55) reduz chance de colisão com pacotes
    // que por acaso começam com algo parecido.
    private const byte SEQ_MAGIC_HEAD = 0xAA;
    private const byte SEQ_MAGIC_TAIL = 0x55;
    private const int SEQ_HEADER_SIZE = 6;          // 1 + 4 + 1
    /// <summary>
    /// Interlocked.Increment wraps from uint.MaxValue to 0.
    /// </summary>
    private uint _sendSeq;                          // monotonic, wraps em uint.MaxValue

    // Jitter entre paths. Mede o inter-path arrival delta via EWMA
    // (α = 1/16) e usa o resultado como janela de espera do reorder buffer:
    // wait = clamp(ewma × 3, 5–80ms).
    private const double JITTER_EWMA_GAIN = 0.0625;   // α = 1/16
    private const double REORDER_WAIT_SAFETY_FACTOR = 3.0;
    private const int REORDER_WAIT_MIN_MS = 5;
    private const int REORDER_WAIT_MAX_MS = 80;

    // Detecção de gap: quando o receiver vê seq pulado, conta + loga
    // pra diagnóstico.
    private uint _nextExpectedSeq;
    private long _totalGaps;
    private long _totalMissedSeqs;
    // Gaps maiores que este valor são ignorados: o sender pode resetar o
    // contador e o receiver veria um salto enorme sem info útil.
    private const uint MAX_SANE_GAP = 1000;

    // Gap logging tem rate-limit simples baseado em tempo (>500ms entre logs).
    private long _lastGapLogTicks;
    private const int GAP_LOG_MIN_INTERVAL_MS = 500;

    // Snapshot do total de arrivals, alimentado por GetTotalRecentArrivals.
    private long _lastTotalArrivalsSnapshot;

    // Reorder buffer desativado: RouteRecvLoop encaminha os pacotes na ordem
    // em que chegam.
    private const bool ENABLE_REORDER_BUFFER = false;
    private const int REORDER_MAX_BUFFER = 64;
    private readonly Dictionary<uint, byte[]> _reorderBuffer = new();
    private readonly object _reorderLock = new();
    private bool _nextExpectedSeqValid;
    private System.Threading.Timer? _reorderTimer;
    private long _totalStaleDropped;
    private long _totalReordered;

    // Jitter EWMA (ms com decimais) para cálculo da janela de espera do reorder
    // buffer. Inicializado em 20ms (fallback seguro antes do primeiro sample).
    private readonly object _jitterLock = new();
    /// <summary>
    /// Starting at 20 ms means the wait before the first sample is 60 ms.
    /// </summary>
    private double _interPathJitterEwmaMs = 20.0;
    private readonly System.Action<string> _log;
    // Trilha silenciosa: vai pro log da sessão mas NÃO aparece no feed de
    // eventos da UI.
    private readonly System.Action<string> _logQuiet;

    public MultipathRouterService(System.Action<string> logCallback, System.Action<string>? quietLogCallback = null)
    {
        // A null callback becomes a no-op. Quiet messages fall back to the main log so they are
        // never lost.
        _log = logCallback ?? (_ => { });
        _logQuiet = quietLogCallback ?? _log;
    }

    // Por thread: o thread vira "Games" na 1ª execução e nunca regride.
    [System.ThreadStatic]
    private static bool _threadAlreadyBoosted;

    public System.Threading.Tasks.Task<bool> StartAsync(List<string> routes)
    {
        // When already running, only the route list is replaced and the call reports success.
        if (IsRunning) { UpdateRoutes(routes); return System.Threading.Tasks.Task.FromResult(true); }
        if (routes == null || routes.Count == 0) { _log("[Multipath] StartAsync sem rotas — abortando"); return System.Threading.Tasks.Task.FromResult(false); }
        try
        {
            _cts = new CancellationTokenSource();
            // The port is fixed. If binding fails, the catch below calls Stop and returns false.
            _loopback = CreateDualStackSocket(LISTEN_PORT);
            _log($"[Multipath] loopback bind 0.0.0.0:{LISTEN_PORT} (dual-stack)");

            UpdateRoutes(routes);

            _loopbackTask = Task.Run(() => LoopbackRecvLoop(_cts.Token));
            _log($"[Multipath] iniciado ({_routes.Count} paths)");
            return System.Threading.Tasks.Task.FromResult(true);
        }
        catch (System.Exception ex)
        {
            _log("[Multipath] falha StartAsync: " + ex.Message);
            Stop();
            return System.Threading.Tasks.Task.FromResult(false);
        }
    }

    public void UpdateRoutes(List<string> newRoutes)
    {
        if (newRoutes == null) newRoutes = new List<string>();
        var desired = new List<IPEndPoint>();
        foreach (var r in newRoutes)
        {
            if (string.IsNullOrWhiteSpace(r)) continue;
            if (IPEndPoint.TryParse(r.Trim(), out var ep)) desired.Add(NormalizeForDualStack(ep));
            else _log("[Multipath] route invalida ignorada: " + r);
        }

        lock (_routesLock)
        {
            var keep = new HashSet<IPEndPoint>(desired);
            // A route that reappears while draining has its delay cancelled. The drain task then
            // returns through OperationCanceledException without closing the socket or removing
            // the route.
            foreach (var r in _routes.Where(r => keep.Contains(r.Destination) && r.RemovalCts != null))
            {
                try { r.RemovalCts!.Cancel(); } catch { }
                r.RemovalCts = null;
                _log($"[Multipath] {r.DisplayDestination} voltou -- cancela drenagem, mantém");
            }

            var existing = new HashSet<IPEndPoint>(_routes.Select(r => r.Destination));
            foreach (var dest in desired.Where(d => !existing.Contains(d)))
            {
                // Cada rota binda em sender port 0 (SO escolhe porta efêmera).
                var sock = CreateDualStackSocket(port: 0);
                TryApplyDscpMarking(sock);
                var cts = new CancellationTokenSource();
                var routeIdx = _routes.Count;
                var r = new RouteOut(dest, sock, cts, routeIdx);
                _routes.Add(r);
                // Each route gets its own receive loop, ended through its own Cts.
                Task.Run(() => RouteRecvLoop(r, cts.Token));
                _log($"[Multipath] + {r.DisplayDestination}");
            }

            // Rota saindo da lista → drenagem curta antes de fechar. Se voltar
            // à lista dentro do prazo, a drenagem é cancelada.
            foreach (var old in _routes.Where(r => !keep.Contains(r.Destination) && r.RemovalCts == null).ToList())
            {
                old.RemovalCts = new CancellationTokenSource();
                var token = old.RemovalCts.Token;
                _log($"[Multipath] {old.DisplayDestination} sai -- drena {RouteRemovalGraceMs}ms antes de fechar");
                _ = Task.Run(async () =>
                {
                    try { await Task.Delay(RouteRemovalGraceMs, token); }
                    catch (System.OperationCanceledException) { return; }
                    // The route is checked again because Stop may have cleared and closed
                    // everything during the delay.
                    lock (_routesLock)
                    {
                        if (_routes.Contains(old))
                        {
                            try { old.Cts.Cancel(); } catch { }
                            try { old.OutSocket.Close(); } catch { }
                            _routes.Remove(old);
                            // O snapshot do total perde a parte da rota que saiu, senão a soma menor lê zero.
                            Interlocked.Add(ref _lastTotalArrivalsSnapshot, -(Interlocked.Read(ref old.RecvCount) + Interlocked.Read(ref old.RecvDup)));
                            _log($"[Multipath] - {old.DisplayDestination} (drenagem concluída)");
                        }
                    }
                });
            }
        }
    }

    public void Stop()
    {
        try
        {
            // Cancelling first makes the loops treat the exceptions from the socket closes below
            // as shutdown and exit, instead of logging them.
            _cts?.Cancel();
            // Stats are logged before the route list is cleared, because LogSessionStats returns
            // early when there are no routes.
            LogSessionStats();
            lock (_routesLock)
            {
                foreach (var r in _routes)
                {
                    try { r.Cts.Cancel(); } catch { }
                    try { r.OutSocket.Close(); } catch { }
                }
                _routes.Clear();
            }

            // Reset do estado do receiver: sender reinicia em seq=0 a cada
            // sessão, então os dictionaries de seq dedup, o nextExpectedSeq e
            // o jitter EWMA precisam zerar — senão a próxima sessão vê seqs
            // da sessão anterior como dup.
            lock (_recvSeqLock)
            {
                _recvSeqCurrent.Clear();
                _recvSeqPrevious.Clear();
            }
            lock (_controlDedupLock)
            {
                _controlDedupCurrent.Clear();
                _controlDedupPrevious.Clear();
            }
            lock (_reorderLock)
            {
                _reorderBuffer.Clear();
                _nextExpectedSeqValid = false;
                _reorderTimer?.Dispose();
                _reorderTimer = null;
            }
            lock (_jitterLock) { _interPathJitterEwmaMs = 20.0; }
            // After the reset, the next session's first packet carries seq 1 again.
            _sendSeq = 0;
            Interlocked.Exchange(ref _lastTotalArrivalsSnapshot, 0);

            try { _loopback?.Close(); } catch { }
            // This waits at most 300 ms and only for the loopback loop. The route loops stop
            // through their own tokens and closed sockets.
            try { _loopbackTask?.Wait(TimeSpan.FromMilliseconds(300)); } catch { }
            _loopbackTask = null;
            _loopback = null;
            _cts = null;
            _lastClientEndpoint = null;
            _log("[Multipath] parado");
        }
        catch (System.Exception ex) { _log("[Multipath] erro stop: " + ex.Message); }
    }

    /// Loop principal: recebe do jogo no loopback e manda pra TODAS as rotas.
    /// O endpoint do jogo é guardado pra que as respostas das rotas voltem
    /// pelo mesmo loopback.
    private async Task LoopbackRecvLoop(CancellationToken ct)
    {
        var buffer = new byte[RECV_BUFFER_BYTES];
        // The address is IPv6Any to match the dual-mode socket. ReceiveFromAsync reports the real
        // sender in the result.
        EndPoint anyEp = new IPEndPoint(IPAddress.IPv6Any, 0);
        while (!ct.IsCancellationRequested && _loopback != null)
        {
            try
            {
                var result = await _loopback.ReceiveFromAsync(new System.ArraySegment<byte>(buffer), SocketFlags.None, anyEp).ConfigureAwait(false);

                // Após o await, o continuation roda em outro thread do pool.
                // Eleva ESTE thread (o que processa os pacotes do jogo) pro perfil
                // "Games".
                TryBoostCurrentThread();
                long arrivalTimestamp = Stopwatch.GetTimestamp();

                // Captura o endpoint do jogo pra devolver as respostas das rotas.
                // Só o próprio PC (loopback) fala com esta porta; datagramas de
                // outras origens são ignorados.
                var remoteEp = (IPEndPoint?)result.RemoteEndPoint;
                // Datagrams from outside loopback are dropped before the client endpoint is
                // updated. Only a local sender can become the target for replies.
                if (remoteEp == null || !IsLoopbackAddress(remoteEp.Address)) continue;
                // The last local sender wins: replies from every route go to whichever loopback
                // endpoint sent most recently.
                _lastClientEndpoint = remoteEp;

                RouteOut[] snapshot;
                // The list is copied under the lock so the sends below run without holding it.
                lock (_routesLock) { snapshot = _routes.ToArray(); }
                long snapshotTimestamp = Stopwatch.GetTimestamp();
                // This is counted even when there are no routes to send to.
                Interlocked.Increment(ref _totalSent);

                var size = result.ReceivedBytes;
                // The seq is incremented before use, so the first packet of a session carries seq
                // 1. Every route gets the same seq so the receiving side can discard the extra
                // copies.
                uint seq = Interlocked.Increment(ref _sendSeq);
                int totalSize = size + SEQ_HEADER_SIZE;

                // Manda o MESMO pacote (com seq) pra todas as rotas; o seq vai
                // sempre, mesmo com só 1 rota. O buffer alugado volta pro pool
                // no continuation do envio.
                foreach (var r in snapshot)
                {
                    // ArrayPool: buffer reutilizado entre pacotes em vez de new byte[]
                    // por rota por pacote.
                    byte[] copy = ArrayPool<byte>.Shared.Rent(totalSize);
                    copy[0] = SEQ_MAGIC_HEAD;
                    // The seq is written big-endian. For example, 0x01020304 becomes bytes 01 02
                    // 03 04 in positions 1 to 4.
                    copy[1] = (byte)(seq >> 24);
                    copy[2] = (byte)(seq >> 16);
                    copy[3] = (byte)(seq >> 8);
                    copy[4] = (byte)(seq);
                    copy[5] = SEQ_MAGIC_TAIL;
                    // Copia o payload recebido (`size` bytes) logo após o header.
                    System.Buffer.BlockCopy(buffer, 0, copy, SEQ_HEADER_SIZE, size);
                    var segment = new System.ArraySegment<byte>(copy, 0, totalSize);
                    try
                    {
                        var writeTask = r.OutSocket.SendToAsync(segment, SocketFlags.None, r.Destination);
                        // Return no ContinueWith para SO ter tempo de enviar antes de
                        // reaproveitar; mesma estrutura do receiver.
                        _ = writeTask.ContinueWith(_ => ArrayPool<byte>.Shared.Return(copy, clearArray: false),
                            TaskContinuationOptions.ExecuteSynchronously);
                    }
                    catch (System.Exception ex)
                    {
                        // If the send throws synchronously, no continuation was attached. The
                        // buffer has to go back to the pool here or it would never be returned.
                        ArrayPool<byte>.Shared.Return(copy, clearArray: false);
                        _log("[Multipath] send " + r.DisplayDestination + ": " + ex.Message);
                    }
                }

                long sendLoopEnd = Stopwatch.GetTimestamp();
                // Ticks are converted to milliseconds. With a Frequency of 10,000,000, a delta of
                // 60,000 ticks is 6 ms, which is above the 5 ms threshold.
                double snapshotMs = (snapshotTimestamp - arrivalTimestamp) * 1000.0 / Stopwatch.Frequency;
                double sendMs = (sendLoopEnd - snapshotTimestamp) * 1000.0 / Stopwatch.Frequency;
                double totalMs = snapshotMs + sendMs;
                if (totalMs > SlowUpstreamPacketThresholdMs)
                {
                    int eventN = Interlocked.Increment(ref _slowUpstreamPacketCount);
                    _logQuiet($"[Multipath] ⏱ pacote lento UPSTREAM: total={totalMs:F2}ms (snapshot={snapshotMs:F2} build_send={sendMs:F2}) rotas={snapshot.Length} — ocorrência #{eventN}");
                }
            }
            catch (ObjectDisposedException) { break; }
            catch (System.OperationCanceledException) { break; }
            catch (SocketException) { if (ct.IsCancellationRequested) break; }
            catch (System.Exception ex)
            {
                if (ct.IsCancellationRequested) break;
                _log("[Multipath] LoopbackRecvLoop: " + ex.Message);
            }
        }
    }

    /// Cada rota: recv → dedup → encaminha pro endpoint local do jogo via loopback.
    private async Task RouteRecvLoop(RouteOut route, CancellationToken ct)
    {
        var buffer = new byte[RECV_BUFFER_BYTES];
        EndPoint anyEp = new IPEndPoint(IPAddress.IPv6Any, 0);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await route.OutSocket.ReceiveFromAsync(new System.ArraySegment<byte>(buffer), SocketFlags.None, anyEp).ConfigureAwait(false);

                // Após await, continuation chega noutro thread do pool — reforça perfil "Games".
                TryBoostCurrentThread();

                // Endpoint do jogo (capturado em LoopbackRecvLoop quando o jogo mandou
                // pacote). Se null, descarta.
                var clientEp = _lastClientEndpoint;
                var loopback = _loopback;
                // Replies that arrive before the game has sent anything are dropped without
                // touching any counter.
                if (clientEp == null || loopback == null) continue;

                // Simulação sintética de rajadas de perda (SimulateRouteLoss).
                if (DateTime.UtcNow < route.SimulatedDropUntil)
                {
                    var nowDrop = DateTime.UtcNow;
                    if (route.SimulatedBurstRemaining > 0)
                    {
                        route.SimulatedBurstRemaining--;
                        continue;
                    }
                    else if (nowDrop >= route.SimulatedNextBurstAt)
                    {
                        route.SimulatedNextBurstAt = nowDrop.AddMilliseconds(route.SimulatedBurstIntervalMs);
                        // The current packet is the first one dropped in the burst, so the count
                        // left is size - 1. With a burst size of 3, this packet and the next two
                        // are dropped.
                        route.SimulatedBurstRemaining = route.SimulatedBurstSize - 1;
                        continue;
                    }
                }

                var recvSize = result.ReceivedBytes;
                var baseOffset = 0;
                var effectiveSize = recvSize;

                // Detecta header de seq multiplexado: magics 0xAA...0x55 +
                // 4-byte seq BE + min 1 byte de payload.
                bool hasSeqHeader = recvSize > SEQ_HEADER_SIZE
                    && buffer[0] == SEQ_MAGIC_HEAD
                    && buffer[5] == SEQ_MAGIC_TAIL;
                if (hasSeqHeader)
                {
                    uint seq = ((uint)buffer[1] << 24) | ((uint)buffer[2] << 16)
                             | ((uint)buffer[3] << 8) | ((uint)buffer[4]);
                    long now = Environment.TickCount64;

                    // Dedup: double-buffer dictionary (current/previous).
                    lock (_recvSeqLock)
                    {
                        // The check and the insert share one lock, so when two routes deliver the
                        // same seq at once, exactly one copy is forwarded and every other copy
                        // counts as a duplicate.
                        if (_recvSeqCurrent.TryGetValue(seq, out var firstArrival) ||
                            _recvSeqPrevious.TryGetValue(seq, out firstArrival))
                        {
                            Interlocked.Increment(ref _totalDedup);
                            Interlocked.Increment(ref route.RecvDup);
                            // The jitter sample is the time since the first copy of this seq
                            // arrived on any route. For example, a first copy at tick 100 and this
                            // copy at tick 112 give a 12 ms sample.
                            UpdateInterPathJitter(now - firstArrival);
                            continue;
                        }
                        _recvSeqCurrent[seq] = now;
                        // When the current map passes 4096 entries it becomes the previous map and
                        // the old previous map is dropped. At least the last 4097 seqs are
                        // therefore always remembered. A copy that arrives after its seq has
                        // rolled out of both maps is forwarded again.
                        if (_recvSeqCurrent.Count > RECV_SEQ_WINDOW)
                        {
                            _recvSeqPrevious = _recvSeqCurrent;
                            _recvSeqCurrent = new Dictionary<uint, long>();
                        }
                    }

                    // Gap detection: seq atual maior que o anterior +1 indica perda.
                    if (route.LastRecvSeqValid && seq > route.LastRecvSeq + 1)
                    {
                        // Example: last 100 and seq 105 give missed = 4.
                        uint missed = seq - route.LastRecvSeq - 1;
                        if (missed <= MAX_SANE_GAP)
                        {
                            Interlocked.Add(ref _totalMissedSeqs, missed);
                            Interlocked.Increment(ref _totalGaps);
                            // Rate-limit no log; o agregado fica nas stats da sessão.
                            if (TryClaimGapLogSlot())
                                _logQuiet($"[Multipath] gap: seq {route.LastRecvSeq}→{seq} (missed={missed}) via {route.DisplayDestination}");

                            // Circuit breaker por caminho: só gaps grandes contam.
                            if (missed >= CircuitBreakerMinMissed)
                                RegisterCircuitBreakerGap(route);
                        }
                    }
                    // The last seq is updated even after a gap above MAX_SANE_GAP, so the route
                    // resynchronizes to the new numbering.
                    route.LastRecvSeq = seq;
                    route.LastRecvSeqValid = true;

                    // Strip header antes de encaminhar pro loopback.
                    baseOffset = SEQ_HEADER_SIZE;
                    effectiveSize = recvSize - SEQ_HEADER_SIZE;
                }

                // The count is taken before the circuit check, so a paused route still adds to
                // arrivals and health.
                Interlocked.Increment(ref route.RecvCount);

                // Rota em quarentena temporária (circuit breaker): fica fora do
                // repasse até o prazo expirar.
                if (DateTime.UtcNow < route.CircuitOpenUntil) continue;

                // Pacotes de controle (primeiro byte 1, 2 ou 3) passam pelo dedup
                // por hash FNV-1a do payload.
                if (effectiveSize >= 1 && buffer[baseOffset] is 1 or 2 or 3
                    && IsDuplicateControlPacket(buffer, baseOffset, effectiveSize))
                {
                    continue;
                }

                int payloadSize = effectiveSize;
                byte[] copy = ArrayPool<byte>.Shared.Rent(payloadSize);
                System.Buffer.BlockCopy(buffer, baseOffset, copy, 0, payloadSize);
                var segment = new System.ArraySegment<byte>(copy, 0, payloadSize);
                try
                {
                    // Return atrasado no continuation (mesmo pattern do sender).
                    var sendTask = loopback.SendToAsync(segment, SocketFlags.None, clientEp);
                    _ = sendTask.ContinueWith(_ => ArrayPool<byte>.Shared.Return(copy, clearArray: false),
                        TaskContinuationOptions.ExecuteSynchronously);
                }
                catch (System.Exception ex)
                {
                    ArrayPool<byte>.Shared.Return(copy, clearArray: false);
                    _log($"[Multipath:{route.DisplayDestination}] send: {ex.Message}");
                }
            }
            catch (ObjectDisposedException) { break; }
            catch (System.OperationCanceledException) { break; }
            catch (SocketException) { if (ct.IsCancellationRequested) break; }
            catch (System.Exception ex)
            {
                if (ct.IsCancellationRequested) break;
                _log($"[Multipath:{route.DisplayDestination}] recv: {ex.Message}");
            }
        }
    }

    // ---------------
    // Deduplicação de pacote de controle: FNV-1a hash + janela de 64 entradas.
    // Estrutura igual ao recv-seq dedup: _current recebe inserts novos; quando
    // estoura 64 entradas o _current vira o _previous e o _current é limpo.
    private bool IsDuplicateControlPacket(byte[] buffer, int offset, int size)
    {
        long h = Fnv1aHash(buffer, offset, size);
        lock (_controlDedupLock)
        {
            // Two different payloads with the same 64-bit hash are treated as duplicates.
            if (_controlDedupCurrent.ContainsKey(h) || _controlDedupPrevious.ContainsKey(h))
                return true;
            _controlDedupCurrent[h] = 0;
            // Past 64 entries the current map is copied into previous and then cleared. The maps
            // are readonly, so they cannot be swapped the way the seq maps are.
            if (_controlDedupCurrent.Count > CONTROL_DEDUP_WINDOW)
            {
                _controlDedupPrevious.Clear();
                foreach (var kv in _controlDedupCurrent)
                    _controlDedupPrevious[kv.Key] = kv.Value;
                _controlDedupCurrent.Clear();
            }
            return false;
        }
    }

    private static long Fnv1aHash(byte[] buffer, int offset, int size)
    {
        // These are the 64-bit FNV-1a offset basis and prime. The multiplication relies on
        // unsigned wraparound.
        ulong hash = 14695981039346656037UL;
        for (int i = 0; i < size; i++)
        {
            hash ^= buffer[offset + i];
            hash *= 1099511628211UL;
        }
        // The cast only reinterprets the 64 bits as a signed key.
        return unchecked((long)hash);
    }

    // ---------------
    // Entrega em ordem (reorder buffer)
    // Arrival com seq que é exatamente o esperado é entregue imediatamente.
    // Arrival com seq futuro (gap) é gravado no buffer e aguarda o gap seq.
    // Arrival com seq stale (< esperado) é descartado.
    // Timer dispara após a janela de espera e libera a partir do menor seq
    // no buffer.
    private void HandleOrderedArrival(uint seq, byte[] payload, Socket loopback, IPEndPoint clientEp)
    {
        List<byte[]>? toDeliver = null;
        lock (_reorderLock)
        {
            if (!_nextExpectedSeqValid)
            {
                _nextExpectedSeq = seq;
                _nextExpectedSeqValid = true;
            }

            // The signed difference handles wraparound. With expected 0xFFFFFFFE and seq 1, diff
            // is 3, a future seq rather than a stale one.
            int diff = unchecked((int)(seq - _nextExpectedSeq));
            if (diff < 0)
            {
                // Stale: chegou tarde demais, já entregou o sucessor.
                Interlocked.Increment(ref _totalStaleDropped);
                return;
            }
            if (diff > 0 && seq != _nextExpectedSeq && !_reorderBuffer.ContainsKey(seq))
            {
                if (_reorderBuffer.Count >= REORDER_MAX_BUFFER)
                {
                    // Defensivo: buffer cheio → avança o "esperado" pro menor
                    // seq visto.
                    AdvanceToSmallestBuffered_NoLock(out toDeliver);
                    return;
                }

                _reorderBuffer[seq] = payload;
                Interlocked.Increment(ref _totalReordered);
                ArmReorderTimer_NoLock(loopback, clientEp);
                return;
            }

            // Entrega e drena consecutivos do buffer.
            toDeliver = new List<byte[]> { payload };
            _nextExpectedSeq++;
            while (_reorderBuffer.TryGetValue(_nextExpectedSeq, out var next))
            {
                _reorderBuffer.Remove(_nextExpectedSeq);
                toDeliver.Add(next);
                _nextExpectedSeq++;
            }
            if (_reorderBuffer.Count == 0)
                DisarmReorderTimer_NoLock();
        }

        if (toDeliver != null)
        {
            foreach (var p in toDeliver)
                DeliverNow(p, loopback, clientEp);
        }
    }

    // Avança o "esperado" pro menor seq visto no buffer e drena tudo que for consecutivo
    // a partir daí.
    private void AdvanceToSmallestBuffered_NoLock(out List<byte[]>? toDeliver)
    {
        toDeliver = new List<byte[]>();
        if (_reorderBuffer.Count == 0) return;
        uint minSeq = _reorderBuffer.Keys.Min();
        if (unchecked((int)(minSeq - _nextExpectedSeq)) > 0)
        {
            // Não conta como stale: pode ter sido regressão de seq do sender.
            Interlocked.Add(ref _totalStaleDropped, 0);
        }
        _nextExpectedSeq = minSeq;
        while (_reorderBuffer.TryGetValue(_nextExpectedSeq, out var p))
        {
            _reorderBuffer.Remove(_nextExpectedSeq);
            toDeliver.Add(p);
            _nextExpectedSeq++;
        }
    }

    // ---------------
    // Jitter adaptativo (EWMA): mede a diferença de arrival entre paths para
    // ajustar a janela de espera do reorder buffer (e telemetria).
    private void UpdateInterPathJitter(long deltaMs)
    {
        if (deltaMs < 0) return;
        lock (_jitterLock)
        {
            // EWMA with gain 1/16. Example: ewma 20 and a sample of 36 give 20 + 16/16 = 21.
            _interPathJitterEwmaMs += (deltaMs - _interPathJitterEwmaMs) * JITTER_EWMA_GAIN;
        }
    }

    private int CurrentReorderWaitMs()
    {
        double ewma;
        lock (_jitterLock) { ewma = _interPathJitterEwmaMs; }
        // Examples: ewma 20 gives 60 ms, ewma 1 gives 3 clamped up to 5, and ewma 40 gives 120
        // clamped down to 80.
        return (int)Math.Clamp(ewma * REORDER_WAIT_SAFETY_FACTOR, REORDER_WAIT_MIN_MS, REORDER_WAIT_MAX_MS);
    }

    // ---------------
    // Reorder timer
    private void ArmReorderTimer_NoLock(Socket loopback, IPEndPoint clientEp)
    {
        _reorderTimer ??= new System.Threading.Timer(_ =>
        {
            ReorderTimeout(loopback, clientEp);
        }, null, CurrentReorderWaitMs(), Timeout.Infinite);
    }

    private void DisarmReorderTimer_NoLock()
    {
        _reorderTimer?.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private void ReorderTimeout(Socket loopback, IPEndPoint clientEp)
    {
        List<byte[]>? toDeliver = null;
        lock (_reorderLock)
        {
            // The timer can fire after the buffer has already drained, so an empty buffer is not
            // an error.
            if (_reorderBuffer.Count == 0) return;
            // Timer disparou porque o gap não veio a tempo. Avança pro menor
            // seq buffered e drena tudo que for consecutivo a ele. O resto
            // fica no buffer aguardando o próximo disparo.
            AdvanceToSmallestBuffered_NoLock(out toDeliver);
            if (_reorderBuffer.Count > 0)
                _reorderTimer?.Change(CurrentReorderWaitMs(), Timeout.Infinite);
        }

        if (toDeliver != null)
        {
            foreach (var p in toDeliver)
                DeliverNow(p, loopback, clientEp);
        }
    }

    private void DeliverNow(byte[] payload, Socket loopback, IPEndPoint clientEp)
    {
        var segment = new System.ArraySegment<byte>(payload, 0, payload.Length);
        try
        {
            // Fire-and-forget.
            loopback.SendToAsync(segment, SocketFlags.None, clientEp);
        }
        catch (System.Exception ex) { _log("[Multipath] deliver: " + ex.Message); }
    }

    // Rate-limit global: evita log de gap em massa quando várias rotas
    // sofrem perda ao mesmo tempo.
    private bool TryClaimGapLogSlot()
    {
        long now = Environment.TickCount64;
        long lastSlot = Interlocked.Read(ref _lastGapLogTicks);
        // Elapsed time is measured in milliseconds. CompareExchange lets only one of several
        // concurrent callers claim the slot.
        if (now - lastSlot < GAP_LOG_MIN_INTERVAL_MS) return false;
        return Interlocked.CompareExchange(ref _lastGapLogTicks, now, lastSlot) == lastSlot;
    }

    // Gaps pesados repetidos numa rota dentro da janela abrem um circuit
    // breaker temporário nela, desde que exista outra rota saudável pra
    // cobrir a entrega.
    private void RegisterCircuitBreakerGap(RouteOut route)
    {
        RouteOut[] snapshotRoutes;
        lock (_routesLock) { snapshotRoutes = _routes.ToArray(); }
        // With one route or none, a route is never paused.
        if (snapshotRoutes.Length <= 1) return;

        var now = DateTime.UtcNow;
        // One lock covers all routes, so two routes cannot both see each other as healthy and open
        // at the same moment.
        lock (_circuitDecisionLock)
        {
            // The window is fixed, not sliding. It restarts at the first big gap seen more than
            // 4000 ms after the previous window began.
            if (now - route.GapWindowStart > TimeSpan.FromMilliseconds(CircuitBreakerWindowMs))
            {
                route.GapWindowStart = now;
                route.RecentBigGaps = 0;
            }
            route.RecentBigGaps++;
            // A route opens only after its third big gap in the window, and big gaps that arrive
            // while it is already open are still counted.
            if (route.RecentBigGaps < CircuitBreakerGapThreshold || now < route.CircuitOpenUntil)
                return;
            var anyHealthy = snapshotRoutes.Any(r => !ReferenceEquals(r, route) && now >= r.CircuitOpenUntil);
            if (!anyHealthy)
            {
                // Nenhuma outra rota disponível: não pausa esta.
                route.RecentBigGaps = 0;
                return;
            }
            route.CircuitOpenUntil = now.AddMilliseconds(CircuitBreakerCooldownMs);
            route.RecentBigGaps = 0;
            _logQuiet($"[Multipath] {route.DisplayDestination} circuit-breaker ABERTO por {CircuitBreakerCooldownMs}ms — rajada de perda pesada sustentada, pausando repasse (outra rota cobre a entrega)");
        }
    }

    // True quando todas as rotas estão com circuit breaker aberto.
    public bool AllRoutesCircuitOpen()
    {
        RouteOut[] snapshotRoutes;
        lock (_routesLock) { snapshotRoutes = _routes.ToArray(); }
        // An empty list returns false here, because All over an empty array would return true.
        if (snapshotRoutes.Length == 0) return false;
        var now = DateTime.UtcNow;
        return snapshotRoutes.All(r => now < r.CircuitOpenUntil);
    }

    public void LogSessionStats()
    {
        RouteOut[] snapshot;
        lock (_routesLock) { snapshot = _routes.ToArray(); }
        if (snapshot.Length == 0) return;
        var sent = Interlocked.Read(ref _totalSent);
        var dedup = Interlocked.Read(ref _totalDedup);
        var gaps = Interlocked.Read(ref _totalGaps);
        var missed = Interlocked.Read(ref _totalMissedSeqs);
        var reordered = Interlocked.Read(ref _totalReordered);
        var staleDropped = Interlocked.Read(ref _totalStaleDropped);
        double jitter;
        lock (_jitterLock) { jitter = _interPathJitterEwmaMs; }
        _log($"[Multipath] stats sessao: enviados={sent} dedup={dedup} gaps={gaps} missed={missed} reordered={reordered} stale_dropped={staleDropped} jitter_ewma={jitter:F1}ms reorder_wait={CurrentReorderWaitMs()}ms");
        foreach (var r in snapshot)
        {
            var recv = Interlocked.Read(ref r.RecvCount);
            var dup = Interlocked.Read(ref r.RecvDup);
            _log($"[Multipath]   {r.DisplayDestination}: recv={recv} dup={dup}");
        }
    }

    // Mínimo de amostras (recv + dup) desde a última leitura pra medir a saúde.
    private const int MIN_REAL_HEALTH_SAMPLES = 8;

    // Taxa de vitória real de um caminho desde a última chamada: fração dos
    // pacotes da rota que chegaram primeiro (recv) sobre o total (recv + dup).
    public bool TryGetRealRouteHealth(string destination, out double winShare, out long samples)
    {
        winShare = 0;
        samples = 0;
        RouteOut? route;
        lock (_routesLock) { route = _routes.FirstOrDefault(r => r.DisplayDestination == destination); }
        if (route == null) return false;

        long now = Interlocked.Read(ref route.RecvCount);
        long nowDup = Interlocked.Read(ref route.RecvDup);
        long deltaRecv = now - route.HealthLastRecv;
        long deltaDup = nowDup - route.HealthLastDup;
        route.HealthLastRecv = now;
        route.HealthLastDup = nowDup;
        long deltaTotal = deltaRecv + deltaDup;
        // Below 8 samples the method returns false, but the baselines have already moved, so those
        // samples are used up. Example: 30 recv and 10 dup give winShare 0.75.
        if (deltaTotal < MIN_REAL_HEALTH_SAMPLES) return false;
        samples = deltaTotal;
        // The share is first-arrival wins over all arrivals for this route since the previous
        // call.
        winShare = (double)deltaRecv / deltaTotal;
        return true;
    }

    private sealed class RouteOut
    {
        public IPEndPoint Destination { get; }
        public Socket OutSocket { get; }
        public CancellationTokenSource Cts { get; }
        public string DisplayDestination { get; }
        public long RecvCount;
        public long RecvDup;
        public long HealthLastRecv;
        public long HealthLastDup;
        public long StallLastTotal;
        public uint LastRecvSeq;
        public bool LastRecvSeqValid;
        // Drenagem pendente quando a rota saiu da lista; null = rota ativa.
        public CancellationTokenSource? RemovalCts;
        // Circuit breaker local.
        public int RecentBigGaps;
        /// <summary>
        /// MinValue means the circuit has never opened.
        /// </summary>
        public DateTime CircuitOpenUntil = DateTime.MinValue;
        public DateTime GapWindowStart = DateTime.MinValue;
        // Simulação sintética de perda (SimulateRouteLoss).
        public int SimulatedBurstSize;                       // 0 = off
        public int SimulatedBurstIntervalMs;                 // 0 = off
        public int SimulatedBurstRemaining;                  // contador runtime da rajada atual
        public DateTime SimulatedNextBurstAt = DateTime.MinValue;
        public DateTime SimulatedDropUntil = DateTime.MinValue;
        public RouteOut(IPEndPoint dest, Socket sock, CancellationTokenSource cts, int index)
        {
            Destination = dest;
            OutSocket = sock;
            Cts = cts;
            // Log visual: converte IPv4-mapeado de volta pra notation IPv4 clássica.
            // Sem isso, `10.253.0.9` viraria `::ffff:10.253.0.9` no painel.
            var ipDisplay = dest.Address;
            if (ipDisplay.IsIPv4MappedToIPv6) ipDisplay = ipDisplay.MapToIPv4();
            DisplayDestination = new IPEndPoint(ipDisplay, dest.Port).ToString();
        }
    }

    private static Socket CreateDualStackSocket(int port)
    {
        var sock = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);

        // SO_REUSEADDR.
        try { sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); } catch { }

        // DualMode: aceita IPv4 e IPv6 na mesma porta. O jogo fala IPv4 via
        // loopback, e pacotes chegam como IPv4-mapeado-IPv6 (::ffff:127.0.0.1).
        try { sock.DualMode = true; } catch { }
        // IPv6Any with DualMode listens on every interface, not only loopback. This is why
        // LoopbackRecvLoop checks the sender's address.
        sock.Bind(new IPEndPoint(IPAddress.IPv6Any, port));

        try
        {
            // The OS may cap or reject these sizes, in which case its default stays.
            sock.ReceiveBufferSize = SOCKET_BUFFER_BYTES;
            sock.SendBufferSize = SOCKET_BUFFER_BYTES;
        }
        catch { /* mantém o default do SO se não aceitar */ }
        return sock;
    }

    // DSCP EF (0xB8): marca os pacotes de saída com prioridade máxima
    // (IPv4 TOS e IPv6 traffic class).
    private const byte DscpExpeditedForwarding = 0xB8;

    private static void TryApplyDscpMarking(Socket s)
    {
        int dscpByte = DscpExpeditedForwarding;
        try { s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, dscpByte); } catch { }
        try { s.SetSocketOption(SocketOptionLevel.IPv6, (SocketOptionName)39, dscpByte); } catch { }
    }

    // Loopback em IPv4, IPv6 ou IPv4-mapeado-IPv6 (::ffff:127.0.0.1).
    private static bool IsLoopbackAddress(IPAddress address)
    {
        // A mapped address is converted first so the IPv4 loopback check applies to it.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return IPAddress.IsLoopback(address);
    }

    // Normaliza IPv4 (ex.: 10.253.0.9:51830) para IPv4-mapeado-IPv6, já que o
    // socket é IPv6 DualMode.
    private static IPEndPoint NormalizeForDualStack(IPEndPoint ep)
    {
        if (ep.AddressFamily != AddressFamily.InterNetwork) return ep;
        return new IPEndPoint(ep.Address.MapToIPv6(), ep.Port);
    }
}
