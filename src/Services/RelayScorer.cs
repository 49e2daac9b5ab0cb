using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PriveVex.Services;

// Reflete no RELAY POOL do app qual relay esta respondendo (heartbeat UDP 9988)
// e quais relays entram na rota: cada relay recebe um probe de 1 byte, RTT medio
// dos ultimos probes + janela de perda viram o score.
//
// THREAD SAFETY: _relays é List<RelayState> trocada inteira. AddRelay/RemoveRelay
// usam volatile write pra trocar a lista inteira -- callers em threads
// diferentes nunca veem state inconsistente.
public class RelayScorer
{
    private const int HeartbeatIntervalMs    = 5000;
    private const int ProbeTimeoutMs         = 1000;
    private const int UdpHeartbeatPort       = 9988;
    private const int RttHistorySize         = 5;
    private const int LossWindowSize         = 20;
    private const int DeadThresholdMs        = 25000;
    private const int RecentTroubleThresholdMs = 10000;
    // Secundario entra na rota se o score efetivo dele ficar ate este valor acima do MAO.
    private const double SecondaryCompetitiveThresholdMs = 15.0;
    private const int LogIntervalMs          = 60000;
    // Histerese de troca de MAO: só troca se o candidato ganhar folgado E de forma sustentada.
    private const double MaoSwitchDiffThresholdMs = 10.0;
    private const int MaoSwitchWindowTicks        = 15;
    private const double MaoSwitchWinRatio        = 0.75;
    // Backhaul assumido quando o relay nao informa o backhaul orcsp.
    private const int UnknownBackhaulPenaltyMs    = 1000;
    private const double SameNetworkBonusMs        = 15;

    private static bool IsSpDirect(string region) =>
        region.ToLowerInvariant().Contains("paulo");

    // Timestamp do ultimo log do LogScores (rate-limit interno).
    private DateTime _lastLogUtc = DateTime.MinValue;

    private readonly Action<string> _log;
    private volatile List<RelayState> _relays;
    private readonly ConcurrentDictionary<string, Queue<double>> _rttHistory = new();
    private readonly ConcurrentDictionary<string, int> _lossWindow = new();
    private CancellationTokenSource? _cts;
    private readonly bool _singlePathOnly;
    // Histórico para MAO hysteresis.
    private RelayState? _lastMaoHost;
    private readonly Queue<string?> _maoWinHistory = new(); // non-null quando tick foi win
    // Histórico para o caminho SP hysteresis.
    private RelayState? _lastSpHost;
    private readonly Queue<string?> _spWinHistory = new();
    // The heartbeat loop and RemoveRelay (caller's thread) both change the MAO/SP hysteresis state.
    private readonly object _hysteresisLock = new();

    // GetActiveRelayHosts -> cached do heartbeat (atualiza a cada probe).
    // WaitForFirstProbeAsync bloqueia ate _cachedActiveHosts
    // tornar nao-vazio ou timeout.
    private volatile List<string> _cachedActiveHosts = new();
    private volatile TaskCompletionSource<bool> _firstProbeDone = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private sealed class RelayState
    {
        public string Host = "";
        public string Name = "";
        public string Region = "";
        public IPEndPoint HeartbeatEndpoint = null!;
        public double AvgRttMs = -1;
        public double LossPct = 0;
        public double Score = double.MaxValue;
        public DateTime LastSeenUtc = DateTime.MinValue;
        public int BackhaulAkmMs;
        public int BackhaulOrcsp1Ms;
    }

    public RelayScorer(Action<string> log, IEnumerable<(string host, string name, string? region, int? bhAkm, int? bhOrcsp1)> relays, bool allowMultiLeg = false)
    {
        _log = log;
        // Multi-leg routing is off by default, so callers get one relay unless they ask for more.
        _singlePathOnly = !allowMultiLeg;
        _relays = relays.Select(r => new RelayState
        {
            Host = r.host,
            Name = r.name,
            Region = r.region ?? "",
            HeartbeatEndpoint = new IPEndPoint(IPAddress.Parse(r.host), UdpHeartbeatPort),
            BackhaulAkmMs   = r.bhAkm   ?? 0,
            BackhaulOrcsp1Ms = r.bhOrcsp1 ?? UnknownBackhaulPenaltyMs,
        }).ToList();
        foreach (var r in _relays)
        {
            _rttHistory[r.Host] = new Queue<double>();
            _lossWindow[r.Host] = 0;
        }
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        // A fresh TCS per Start lets WaitForFirstProbeAsync block again after a restart. It runs
        // continuations asynchronously so waiters are not resumed on the heartbeat loop thread.
        _firstProbeDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = HeartbeatLoopAsync(_cts.Token);
        _log("[RelayScorer] iniciado — heartbeat 9988 pra escolher relays ativos no fan-out");
    }

    // Bloqueia ate o primeiro probe completar (ou timeout).
    public async Task WaitForFirstProbeAsync(int timeoutMs)
    {
        // This returns at once once any tick has produced hosts. Otherwise it waits up to
        // timeoutMs without throwing, and the caller must check the list itself.
        if (_cachedActiveHosts.Count > 0) return;
        try { await Task.WhenAny(_firstProbeDone.Task, Task.Delay(timeoutMs)).ConfigureAwait(false); }
        catch { /* timeout, app cai no fallback */ }
    }

    // TESTE: forca RelayScorer a retornar SO o relay escolhido por durationMs.
    private volatile string? _forcedOnlyHost = null;
    private DateTime _forcedOnlyUntil = DateTime.MinValue;
    // TESTE: forceKill -- simula relay morto forcando score=MaxValue p/
    // durationMs, depois deixa o heartbeat real retomar.
    private readonly ConcurrentDictionary<string, DateTime> _forcedDeadUntil = new();
    public bool ForceOnlyRelay(string hostOrName, int durationMs = 30000)
    {
        var st = _relays.FirstOrDefault(r => r.Host == hostOrName || r.Name == hostOrName);
        if (st == null) return false;
        _forcedOnlyHost = st.Host;
        _forcedOnlyUntil = DateTime.UtcNow.AddMilliseconds(durationMs);
        _log($"[RelayScorer] TESTE: rota forçada SÓ {st.Name}({st.Host}) por {durationMs}ms");
        return true;
    }
    public void ClearForcedOnlyRelay()
    {
        // Only the expiry is reset, so the forced-only check fails from now on even though
        // _forcedOnlyHost keeps its value.
        _forcedOnlyUntil = DateTime.MinValue;
    }
    public bool ForceKillRelay(string hostOrName, int durationMs = 4000)
    {
        var st = _relays.FirstOrDefault(r => r.Host == hostOrName || r.Name == hostOrName);
        if (st == null) return false;
        _forcedDeadUntil[st.Host] = DateTime.UtcNow.AddMilliseconds(durationMs);
        _log($"[RelayScorer] TESTE: {st.Name}({st.Host}) forçado como morto por {durationMs}ms");
        return true;
    }

    public List<(string name, string host)> GetRelayList()
        => _relays.Select(r => (r.Name, r.Host)).ToList();

    // Relays candidatos a MAO -- todos exceto os de regiao SP.
    public List<(string name, string host)> GetMaoCandidateHosts()
        => _relays.Where(r => !IsSpDirect(r.Region)).Select(r => (r.Name, r.Host)).ToList();

    // Adiciona IP ao pool ATIVO do scorer em runtime. IP novo entra no pool com score
    // medido pelo proximo heartbeat 9988.
    public bool AddRelay(string host, string name, string region = "")
    {
        if (_relays.Any(r => r.Host == host)) { _log($"[RelayScorer] TESTE: {host} já existe no pool, ignorando"); return false; }
        IPEndPoint endpoint;
        try { endpoint = new IPEndPoint(IPAddress.Parse(host), UdpHeartbeatPort); }
        catch (FormatException) { _log($"[RelayScorer] TESTE: '{host}' não é um IP válido"); return false; }

        _rttHistory[host] = new Queue<double>();
        _lossWindow[host] = 0;
        var newState = new RelayState
        {
            Host = host,
            Name = name,
            Region = region,
            HeartbeatEndpoint = endpoint,
        };
        _relays = new List<RelayState>(_relays) { newState };
        _log($"[RelayScorer] TESTE: {name}({host}) adicionado ao pool -- entra no fan-out assim que o heartbeat medir score (até {HeartbeatIntervalMs}ms)");
        return true;
    }

    // Remove IP do pool ativo.
    public bool RemoveRelay(string hostOrName)
    {
        var st = _relays.FirstOrDefault(r => r.Host == hostOrName || r.Name == hostOrName);
        if (st == null) return false;
        // The filtered list is written as a new list so that readers iterating the old one are not
        // disturbed.
        _relays = _relays.Where(r => r.Host != st.Host).ToList();
        _rttHistory.TryRemove(st.Host, out _);
        _lossWindow.TryRemove(st.Host, out _);
        _forcedDeadUntil.TryRemove(st.Host, out _);
        lock (_hysteresisLock)
        {
            // Se for o MAO atualmente selecionado, limpa o estado de race + histórico pra recomputar no próximo probe.
            if (_lastMaoHost?.Host == st.Host) { _lastMaoHost = null; _maoWinHistory.Clear(); }
            // Estado do caminho SP tb.
            if (_lastSpHost?.Host == st.Host) { _lastSpHost = null; _spWinHistory.Clear(); }
        }
        _log($"[RelayScorer] TESTE: {st.Name}({st.Host}) removido do pool de vez");
        return true;
    }

    public void Stop() => _cts?.Cancel();

    public List<string> GetActiveRelayHosts() => _cachedActiveHosts;

    // Com menos de 2 hosts ativos, completa com o relay vivo de melhor score
    // que ainda nao esta na rota.
    public List<string> GetActiveRelayHostsWithEmergencyBackup()
    {
        var current = _cachedActiveHosts;
        // Teste forçado: se um relay esta forçado, retorna só ele.
        if (_forcedOnlyHost != null && DateTime.UtcNow < _forcedOnlyUntil)
            return current;

        // With two or more hosts no backup is added; otherwise one live relay not already in the
        // route is appended.
        if (current.Count >= 2) return current;
        var alive = _relays.Where(r => r.Score < double.MaxValue && !current.Contains(r.Host)).ToList();
        var backup = alive.OrderBy(r => r.Score).FirstOrDefault();
        return backup == null ? current : new List<string>(current) { backup.Host };
    }

    // Sinaliza se o caminho SP atual eh orcsp (2) ou akm-relay (1); 0 se desconhecido.
    public byte GetCurrentSpFlavorByte()
    {
        var nm = _lastSpHost?.Name?.ToLowerInvariant();
        if (string.IsNullOrEmpty(nm)) return 0;
        if (nm.Contains("orcsp")) return 2;
        if (nm.Contains("akm-relay")) return 1;
        return 0;
    }

    // Regra de escolha dos relays ativos:
    //   - force_only ativo -> so o relay forcado.
    //   - nenhum relay vivo -> todos os relays do pool.
    //   - single-path -> so o relay vivo de menor score.
    //   - multi-path -> MAO (com histerese) + secundario quando competitivo
    //     ou quando o MAO nao responde recentemente.
    private List<string> RecomputeActiveHosts()
    {
        var alive = _relays.Where(r => r.Score < double.MaxValue).ToList();

        // TESTE FORCE_ONLY: override soberano enquanto valido.
        if (_forcedOnlyHost != null && DateTime.UtcNow < _forcedOnlyUntil)
            return new List<string> { _forcedOnlyHost };

        // When nothing is alive the whole pool is returned, so traffic still goes out everywhere
        // instead of to no relay.
        if (alive.Count == 0)
            return _relays.Select(r => r.Host).ToList();

        if (_singlePathOnly)
        {
            return new List<string> { alive.OrderBy(r => r.Score).First().Host };
        }

        var edgeCandidates = alive.Where(r => !IsSpDirect(r.Region)).ToList();
        var maoCandidates = alive.Where(r => !IsSpDirect(r.Region)).ToList();
        var bestMao  = maoCandidates.OrderBy(MaoSelectionScore).FirstOrDefault();

        // Sticky MAO: preserva _lastMaoHost enquanto o candidato nao vencer
        // por MaoSwitchDiffThresholdMs na maioria da janela de ticks.
        if (_lastMaoHost == null || _lastMaoHost.Score >= double.MaxValue)
        {
            _lastMaoHost = bestMao;
            _maoWinHistory.Clear();
        }
        else if (bestMao != null && bestMao.Host != _lastMaoHost.Host)
        {
            var advantage = MaoSelectionScore(_lastMaoHost) - MaoSelectionScore(bestMao);
            // A tick counts as a win only when this same bestMao beat the sticky MAO by at least
            // MaoSwitchDiffThresholdMs. Entries for other hosts or nulls fill the window but do
            // not count toward this candidate.
            _maoWinHistory.Enqueue(advantage >= MaoSwitchDiffThresholdMs ? bestMao.Host : null);
            while (_maoWinHistory.Count > MaoSwitchWindowTicks) _maoWinHistory.Dequeue();
            if (_maoWinHistory.Count >= MaoSwitchWindowTicks)
            {
                var winCount = _maoWinHistory.Count(h => h == bestMao.Host);
                // With a window of 15 ticks and a ratio of 0.75, the candidate must win at least
                // ceil(11.25) = 12 of the last 15 ticks by 10 ms or more.
                if (winCount >= (int)Math.Ceiling(MaoSwitchWindowTicks * MaoSwitchWinRatio))
                {
                    _log($"[RelayScorer] MAO swap: {_lastMaoHost.Name} -> {bestMao.Name} [{winCount}/{MaoSwitchWindowTicks} ticks]");
                    _lastMaoHost = bestMao;
                    _maoWinHistory.Clear();
                }
            }
        }
        else
        {
            // When the best candidate is the sticky MAO itself, a null is pushed so that older
            // wins age out and a streak must be sustained.
            _maoWinHistory.Enqueue(null);
            while (_maoWinHistory.Count > MaoSwitchWindowTicks) _maoWinHistory.Dequeue();
        }

        var activeMao = _lastMaoHost ?? bestMao;
        var result = new List<string>();
        if (activeMao != null) result.Add(activeMao.Host);

        // Melhor score de saida: o proprio edge SP (se vivo) ou um candidato + backhaul.
        double BestEgressScore(RelayState? direct, Func<RelayState, int> backhaul)
        {
            // The SP edge's own score counts only while that edge is alive; otherwise only
            // candidate + backhaul paths can give a finite result.
            var best = direct != null && alive.Contains(direct) ? direct.Score : double.MaxValue;
            foreach (var other in edgeCandidates)
            {
                // Example: a candidate scoring 30 with BackhaulOrcsp1Ms missing adds the 1000 ms
                // default, giving 1030, so relays without that backhaul rarely win the orcsp path.
                var eff = other.Score + backhaul(other);
                if (eff < best) best = eff;
            }
            return best;
        }

        var bestAkmEdge  = _relays.FirstOrDefault(r => IsSpDirect(r.Region) && r.Name.ToLowerInvariant().Contains("akm-relay"));
        var bestOrcsEdge = _relays.FirstOrDefault(r => IsSpDirect(r.Region) && r.Name.ToLowerInvariant().Contains("orcsp"));
        var akmScore  = BestEgressScore(bestAkmEdge, r => r.BackhaulAkmMs);
        var orcsScore = BestEgressScore(bestOrcsEdge, r => r.BackhaulOrcsp1Ms);
        // On a tie akm wins. If both are MaxValue, bestSpEdge is cleared below.
        bool useAkm = akmScore <= orcsScore;
        RelayState? bestSpEdge = useAkm ? bestAkmEdge : bestOrcsEdge;
        double bestSpEgress = useAkm ? akmScore : orcsScore;
        // No finite egress means no usable SP path. A null here resets the SP hysteresis on the
        // next tick through the first branch.
        if (bestSpEgress >= double.MaxValue)
        {
            bestSpEdge = null;
        }

        // Hysteresis no caminho SP evita ping-pong.
        if (_lastSpHost == null || _lastSpHost.Score >= double.MaxValue)
        {
            _lastSpHost = bestSpEdge;
            _spWinHistory.Clear();
        }
        else if (bestSpEdge != null && bestSpEdge.Host != _lastSpHost.Host)
        {
            // The sticky SP host is judged by the egress score of its own flavour, akm-relay or
            // orcsp, which may come from an edge candidate plus backhaul, not by its own Score
            // alone.
            var lastEff    = _lastSpHost.Name.ToLowerInvariant().Contains("akm-relay") ? akmScore : orcsScore;
            var advantage  = lastEff - bestSpEgress;
            _spWinHistory.Enqueue(advantage >= MaoSwitchDiffThresholdMs ? bestSpEdge.Host : null);
            while (_spWinHistory.Count > MaoSwitchWindowTicks) _spWinHistory.Dequeue();
            if (_spWinHistory.Count >= MaoSwitchWindowTicks)
            {
                var winCount = _spWinHistory.Count(h => h == bestSpEdge.Host);
                if (winCount >= (int)Math.Ceiling(MaoSwitchWindowTicks * MaoSwitchWinRatio))
                {
                    _log($"[RelayScorer] SP swap: {_lastSpHost.Name} -> {bestSpEdge.Name} [{winCount}/{MaoSwitchWindowTicks} ticks]");
                    _lastSpHost = bestSpEdge;
                    _spWinHistory.Clear();
                }
            }
        }
        else
        {
            _spWinHistory.Enqueue(null);
            while (_spWinHistory.Count > MaoSwitchWindowTicks) _spWinHistory.Dequeue();
        }

        // Secundario: melhor relay vivo fora o MAO, pelo score efetivo.
        var secondary = alive.Where(r => activeMao == null || r.Host != activeMao.Host).OrderBy(EffectiveScore).FirstOrDefault();
        if (secondary != null)
        {
            bool maoStale = activeMao == null || (DateTime.UtcNow - activeMao.LastSeenUtc).TotalMilliseconds > RecentTroubleThresholdMs;
            // A secondary is added when its effective score, which includes SP backhaul for non-SP
            // relays, is within 15 ms of the MAO, or when the MAO has not answered for more than
            // 10 s.
            bool competitive = activeMao == null || EffectiveScore(secondary) - EffectiveScore(activeMao) <= SecondaryCompetitiveThresholdMs;
            if (maoStale || competitive)
                result.Add(secondary.Host);
        }

        return result;
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        // Pre-warm 1x p/ "priming" a primeira syscall UDP recv.
        await WarmUpProbeStackAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // _relays is read once per tick. A list swapped in by AddRelay or RemoveRelay is
                // picked up on the next tick.
                var tasks = _relays.Select(r => ProbeOneAsync(r, ct)).ToArray();
                await Task.WhenAll(tasks);
                if (ct.IsCancellationRequested) break;
                ComputeScores();
                // Scores must be computed before the active hosts, because RecomputeActiveHosts
                // reads Score and hysteresis state from this tick.
                lock (_hysteresisLock)
                    _cachedActiveHosts = RecomputeActiveHosts();
                // TrySetResult is needed because the TCS is set on every tick after the first. It
                // fires even when the active list is the full pool after all probes failed.
                _firstProbeDone.TrySetResult(true);
                UpdateEstimatedPing();
                LogScores();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log($"[RelayScorer] erro no loop: {ex.Message}"); }
            try { await Task.Delay(HeartbeatIntervalMs, ct); }
            catch { /* cancel */ }
        }
    }

    private async Task WarmUpProbeStackAsync(CancellationToken ct)
    {
        // Probe única p/ priming do stack UDP antes do primeiro batch de heartbeat.
        try
        {
            var firstRelay = _relays.FirstOrDefault()?.HeartbeatEndpoint;
            if (firstRelay == null) return;
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Client.SendTimeout = 200;
            udp.Client.ReceiveTimeout = 200;
            var payload = new byte[] { (byte)'W' };
            await udp.SendAsync(payload, payload.Length, firstRelay);
            try { await Task.WhenAny(udp.ReceiveAsync(), Task.Delay(200, ct)); }
            catch { /* no-op no priming, sem bug se falhar */ }
        }
        catch { /* no-op warmup falhou, real heartbeats cuidam */ }
    }

    private async Task ProbeOneAsync(RelayState r, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        bool ok = false;
        double rtt = -1;
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork); // fresh socket p/ cada heartbeat
            udp.Client.ReceiveTimeout = ProbeTimeoutMs;
            udp.Client.SendTimeout = ProbeTimeoutMs;

            var payload = new byte[] { (byte)'P' };
            // Send errors, such as an unreachable host, fall to the catch and are recorded as a
            // loss.
            await udp.SendAsync(payload, payload.Length, r.HeartbeatEndpoint);

            var recvTask = udp.ReceiveAsync();
            var timeoutTask = Task.Delay(ProbeTimeoutMs, ct);
            var winner = await Task.WhenAny(recvTask, timeoutTask);

            // The RTT includes time to create the socket and send, since the stopwatch starts
            // before the socket exists.
            if (winner == recvTask && !recvTask.IsFaulted)
            {
                _ = recvTask.Result;
                rtt = sw.Elapsed.TotalMilliseconds;
                // Any datagram received on this socket counts as a reply; the contents are not
                // checked.
                ok = true;
            }
        }
        catch { /* timeout/structure error */ }

        UpdateProbe(r, ok, rtt);
    }

    private void UpdateProbe(RelayState r, bool success, double rtt)
    {
        // A relay removed while its probe was in flight has no history left and is skipped.
        if (!_rttHistory.TryGetValue(r.Host, out var hist)) return;
        if (success)
        {
            if (hist.Count >= RttHistorySize) hist.Dequeue();
            hist.Enqueue(rtt);
            // AvgRttMs averages only the last RttHistorySize (5) successful probes; failed probes
            // never enter the history, so the average does not rise on timeouts, only LossPct
            // does.
            r.AvgRttMs = hist.Average();
            r.LastSeenUtc = DateTime.UtcNow;

            // Recovery is gradual: after a burst of losses the relay keeps a loss penalty for as
            // many successful probes as there were failures.
            _lossWindow[r.Host] = Math.Max(0, _lossWindow[r.Host] - 1);
        }
        else
        {
            // The loss counter is a leaky bucket, not a sliding window: each failure adds 1
            // (capped at LossWindowSize) and each success removes 1. So 20 straight failures need
            // 20 successes to return to 0% loss.
            _lossWindow[r.Host] = Math.Min(LossWindowSize, _lossWindow[r.Host] + 1);
        }
        r.LossPct = 100.0 * _lossWindow[r.Host] / LossWindowSize;
    }

    private void ComputeScores()
    {
        var now = DateTime.UtcNow;
        foreach (var r in _relays)
        {
            // A relay never seen keeps LastSeenUtc = MinValue and is dead from the first tick. A
            // seen relay counts as dead after 25 s without replies, which is 5 heartbeat
            // intervals.
            var dead = (now - r.LastSeenUtc).TotalMilliseconds > DeadThresholdMs;
            bool forced = _forcedDeadUntil.TryGetValue(r.Host, out var until) && now < until;
            // A success is enough to revive a relay: Score is finite once AvgRttMs >= 0 and the
            // relay was seen within DeadThresholdMs. Loss weighs 100 ms per percent, so one missed
            // probe (5%) adds 500 ms. Example: 40 ms avg with 2 misses in the window gives 40 +
            // 10*100 = 1040.
            r.Score = (dead || forced || r.AvgRttMs < 0) ? double.MaxValue : r.AvgRttMs + r.LossPct * 100;
        }
    }

    public int? SpBackhaulPingMs { get; set; }

    // Disparado a cada heartbeat com o ping estimado (relay + backhaul).
    public event Action<int>? OnEstimatedPingUpdated;
    public string? SameNetworkHost { get; set; }

    // Disparado a cada heartbeat com o menor RTT entre os relays ativos.
    public event Action<int>? OnRelayPingUpdated;

    private void UpdateEstimatedPing()
    {
        var current = _cachedActiveHosts;
        if (current.Count == 0) return;

        double? lowestRttPing = null;
        double? estimatedPing = null;
        foreach (var host in current)
        {
            var relay = _relays.FirstOrDefault(x => x.Host == host);
            if (relay == null || relay.AvgRttMs < 0) continue;
            // This reports the lowest RTT among the active hosts; it is not tied to the selected
            // MAO.
            if (lowestRttPing == null || relay.AvgRttMs < lowestRttPing)
                lowestRttPing = relay.AvgRttMs;
            // SP-region relays take no backhaul. For other relays the backhaul is added; for
            // example a 20 ms relay with SpBackhaulPingMs = 12 gives 32.
            var estimated = relay.AvgRttMs + (IsSpDirect(relay.Region) ? 0 : (SpBackhaulPingMs ?? 0));
            if (estimatedPing == null || estimated < estimatedPing)
                estimatedPing = estimated;
        }
        if (lowestRttPing != null) OnRelayPingUpdated?.Invoke((int)Math.Round(lowestRttPing.Value));
        if (estimatedPing != null) OnEstimatedPingUpdated?.Invoke((int)Math.Round(estimatedPing.Value));
    }

    // Score de selecao do MAO: bonus para o relay do mesmo provedor (SameNetworkHost).
    private double MaoSelectionScore(RelayState r) =>
        r.Score < double.MaxValue && r.Host == SameNetworkHost ? r.Score - SameNetworkBonusMs : r.Score;
    // Score efetivo: relays fora de SP somam o backhaul SP.
    private double EffectiveScore(RelayState r) =>
        r.Score >= double.MaxValue ? double.MaxValue : r.Score + (IsSpDirect(r.Region) ? 0 : (SpBackhaulPingMs ?? 0));

    private void LogScores()
    {
        // Rate-limit interno: loga no maximo a cada LogIntervalMs.
        var nowUtcLog = DateTime.UtcNow;
        // The first call always logs, because _lastLogUtc starts at MinValue.
        if ((nowUtcLog - _lastLogUtc).TotalMilliseconds < LogIntervalMs) return;
        _lastLogUtc = nowUtcLog;

        // Marca quais sao relay ATIVO na rota.
        var active = new HashSet<string>(GetActiveRelayHosts());
        var labels = _relays.Select(r =>
        {
            var score = r.Score >= double.MaxValue ? "morto" : $"{r.Score:F0}ms";
            var mark = active.Contains(r.Host) ? "*" : "";
            return $"{r.Name}({r.Host})={score}{mark}";
        });
        _log($"[RelayScorer] {string.Join(" | ", labels)} (* = ativo na rota, {active.Count}/{_relays.Count})");
    }
}
