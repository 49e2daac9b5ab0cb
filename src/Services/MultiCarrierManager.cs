using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PriveVex.Models;

namespace PriveVex.Services
{
    public class MultiCarrierManager
    {
        private const int HeartbeatIntervalMs = 2000;
        private const int ProbeTimeoutMs = 1000;
        private const int UdpHeartbeatPort = 9988;
        private const int SwitchHysteresisMs = 30000;
        private const double SwitchMinScoreDiffMs = 15.0;
        private const int SwapDecisionWindow = 15;         // ticks acumulados
        /// <summary>
        /// Fifteen ticks times 0.75 is 11.25, and the code takes the ceiling, so a challenger needs
        /// 12 wins inside one full window. At the 2s heartbeat a full window takes at least 30s to
        /// fill.
        /// </summary>
        private const double SwapWinRatio = 0.75;          // challenger precisa ganhar 75% (ceil 11.25)

        // Penalidade aplicada aos carriers que não são SP direto na comparação proativa.
        private const double SpDirectPenaltyMs = 43.0;

        /// <summary>
        /// Five ticks times 0.7 gives 3.5, so entry needs 4 wins. Exit happens when wins drop to 1
        /// or fewer, because staying in needs more than 5 times 0.3, which is 1.5.
        /// </summary>
        private const int SpDirectDecisionWindow = 5;     // janela mais curta = entradas/saídas raras
        private const double SpDirectWinRatio = 0.7;      // entrada forte (folga real)
        // Fração mínima de participação no tráfego real pra o SP direto
        // contar como 2ª rota.
        private const double SpDirectRealMinWinShare = 0.05;

        private const int RttHistorySize = 5;
        private const int LossWindowSize = 20;
        private const int DeadThresholdMs = 10000;       // LastSeen older than 10s -> dead
        // Depois de uma troca forçada por morte, fica single-path por 10s.
        private const int SingleRouteCooldownAfterDeathMs = 10000;
        private const int PingPongCooldownMs = 90000;    // don't reselect carrier we just left within 90s
        private readonly System.Action<string> _log;

        private bool _spDirectIncluded = false;

        // Carrier ativo atual.
        private CarrierEndpoint _active = null;
        private CancellationTokenSource _cts;

        // --- Multipath mode ---
        public bool DirectMode { get; set; } = false;
        public const double MultipathDiffThresholdMs = 10.0;

        private const double SameNetworkBonusMs = 15.0;
        public string SameNetworkCarrierName { get; set; }

        /// <summary>
        /// This score is used only to rank MAO carriers. The carrier named in
        /// SameNetworkCarrierName gets a 15ms head start, so a reading of 40 ranks as 25. Dead
        /// carriers keep double.MaxValue, which stops the subtraction from making them look alive
        /// again.
        /// </summary>
        private double MaoSelectionScore(CarrierEndpoint c)
        {
            if (c.Score < double.MaxValue && c.Name == SameNetworkCarrierName) return c.Score - SameNetworkBonusMs;
            return c.Score;
        }

        public const double LossForceDedupPct = 5.0;

        // Evento emitido quando o ranking muda: (prev, newBest)
        public event Action<CarrierEndpoint, CarrierEndpoint> OnSwitchRequested;
        public event Action<List<CarrierEndpoint>> OnScoresUpdated;
        public event Action<List<CarrierEndpoint>> OnCarriersLoaded;

        private List<CarrierEndpoint> _carriers = new();
        private Dictionary<string, Queue<double>> _rttHistory = new();
        private Dictionary<string, int> _lossWindow = new(); // count of lost probes in current window
        // The probes of a round update both histories in parallel, and a reload rebuilds them.
        private readonly object _historyLock = new();
        private readonly Queue<string> _swapWinHistory = new();
        // Janela separada para a decisão do SP direto como 2ª rota.
        private readonly Queue<bool> _spDirectWinHistory = new();
        private DateTime _lastSwitchAt = DateTime.MinValue;
        private readonly Dictionary<string, DateTime> _blockedReturnDirection = new();
        private DateTime _forceSingleRouteUntil = DateTime.MinValue; // single-path temporário após troca forçada
        private readonly Dictionary<string, DateTime> _forcedDeadUntil = new(); // TESTE MANUAL: forçar carrier a parecer morto

        private CarrierEndpoint _lastMultipathSp = null;
        private CarrierEndpoint _lastMaoCarrier = null;
        private readonly Queue<string> _maoWinHistory = new();

        /// <summary>
        /// A null logger is replaced with a no-op, so every _log call below can run without a null
        /// check.
        /// </summary>
        public MultiCarrierManager(Action<string> log)
        {
            _log = log ?? (s => { });
        }

        public IReadOnlyList<CarrierEndpoint> Carriers => _carriers;

        /// <summary>
        /// The carrier list is replaced as a whole, never edited in place. The heartbeat loop only
        /// reads a snapshot of _carriers, so a reload in the middle of a probe round does not
        /// change the list being iterated. RTT and loss history are keyed by Name. Two relays that
        /// resolve to the same name share one history entry, and relays without a public IP are
        /// left out.
        /// </summary>
        public void LoadFromRelays(IEnumerable<(Relay relay, UserCredential cred)> relayCredentials)
        {
            var list = new List<CarrierEndpoint>();
            foreach (var (r, u) in relayCredentials)
            {
                if (string.IsNullOrEmpty(r.publicIp)) { _log($"[MultiCarrier] skip {r.name}: sem IP público"); continue; }
                list.Add(new CarrierEndpoint {
                    Name = r.name ?? r.uuid ?? "?",
                    Isp = r.isp ?? "",
                    PublicKey = r.publicKey ?? "",
                    ClientPrivKey = u?.privateKey ?? "",
                    PublicIpv4 = r.publicIp,
                    ChosenIp = r.ChosenEndpointIp,
                    PrivateIp = r.privateIp?.Split('/')[0] ?? "",
                    Port = r.port ?? 51820,
                    PortProxy = r.portProxy,
                    ZenraliaMultipathPortAkm = r.portAkm,
                    ZenraliaMultipathPortOrcsp = r.portOrcsp,
                    IsLocal = r.region != null && r.region.ToUpper().Contains("MAO"),
                    Server = r.server,
                });
            }
            // The histories must be rebuilt here. UpdateProbe skips a carrier with no entry, such
            // as one from a probe round still in flight over the old list.
            _carriers = list;
            lock (_historyLock)
            {
                _rttHistory.Clear();
                _lossWindow.Clear();
                foreach (var c in _carriers) { _rttHistory[c.Name] = new Queue<double>(); _lossWindow[c.Name] = 0; }
            }
            _log($"[MultiCarrier] {_carriers.Count} carriers carregados: {string.Join(", ", _carriers.Select(c => c.Name))}");
            OnCarriersLoaded?.Invoke(_carriers);
        }

        public CarrierEndpoint Active => _active;
        public void SetActive(CarrierEndpoint c) { _active = c; }

        /// <summary>Bloqueia a volta de toName para fromName durante PingPongCooldownMs.</summary>
        public void BlockReturnDirection(string fromName, string toName)
        {
            if (string.IsNullOrEmpty(fromName)) return;
            // The key is stored reversed as "to->from", which is the same orientation
            // IsReturnBlocked and MaybeSwitch look up. Blocking A to B therefore blocks the move
            // from B back to A.
            _blockedReturnDirection[$"{toName}->{fromName}"] = DateTime.UtcNow;
        }
        public bool IsReturnBlocked(string fromName, string toName)
        {
            if (string.IsNullOrEmpty(fromName)) return false;
            if (_blockedReturnDirection.TryGetValue($"{fromName}->{toName}", out var t))
                return (DateTime.UtcNow - t).TotalMilliseconds < PingPongCooldownMs;
            return false;
        }

        public void Start()
        {
            // The previous loop is cancelled before a new one starts, so calling Start twice does
            // not leave two loops probing in parallel.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _ = Task.Run(() => HeartbeatLoopAsync(token));
            _log("[MultiCarrier] iniciado");
        }
        public void Stop() { _cts?.Cancel(); _log("[MultiCarrier] parado"); }

        // --- Heartbeat loop (Task, 2s) ---
        private async Task HeartbeatLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Proteção: se _carriers for nulo ou vazio, aguarda e tenta de novo sem crashar.
                    var snapshot = _carriers;
                    if (snapshot == null || snapshot.Count == 0)
                    {
                        try { await Task.Delay(HeartbeatIntervalMs, ct); } catch { }
                        continue;
                    }

                    var tasks = snapshot.Select(c => ProbeOneAsync(c, ct)).ToArray();
                    // Every carrier is probed in parallel, so one round takes about ProbeTimeoutMs
                    // however many carriers there are. Scores are computed only after all probes
                    // finish.
                    await Task.WhenAll(tasks);
                    if (ct.IsCancellationRequested) break;
                    ComputeScores();
                    OnScoresUpdated?.Invoke(snapshot);
                    MaybeSwitch();
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) {
                    // Nunca deixa o loop morrer
                    if (ct.IsCancellationRequested) break;
                    _log("[MultiCarrier] erro no loop: " + ex.Message);
                }
                // The delay is awaited after the round, so the real period is about 2s plus the
                // probe time, up to roughly 3s per tick.
                try { await Task.Delay(HeartbeatIntervalMs, ct); } catch { }
            }
        }

        private async Task ProbeOneAsync(CarrierEndpoint c, CancellationToken ct)
        {
            // Usa ChosenIp, senão o IP público.
            var probeIp = c.ChosenIp ?? c.PublicIpv4;
            if (string.IsNullOrEmpty(probeIp)) return;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool ok = false;
            double rtt = -1;
            try
            {
                // Probe minimalista: envia 1 byte em UDP:9988 e espera resposta em 1s.
                using (var udp = new UdpClient(probeIp.Contains(":") ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork))
                {
                    udp.Client.ReceiveTimeout = ProbeTimeoutMs;
                    udp.Client.SendTimeout = ProbeTimeoutMs;
                    var remote = new IPEndPoint(IPAddress.Parse(probeIp), UdpHeartbeatPort);
                    var payload = new byte[] { 0x50 }; // 'P' = ping
                    await udp.SendAsync(payload, payload.Length, remote);
                    var recvTask = udp.ReceiveAsync();
                    var timeout = Task.Delay(ProbeTimeoutMs, ct);
                    // The timeout task follows the cancellation token, so stopping the manager
                    // ends a pending probe early. A socket error or a parse error in the code
                    // below counts as a lost probe.
                    var done = await Task.WhenAny(recvTask, timeout);
                    if (done == recvTask && !recvTask.IsFaulted)
                    {
                        _ = recvTask.Result;
                        // The measured RTT includes the send call and the socket setup, not only
                        // the time on the wire.
                        rtt = sw.Elapsed.TotalMilliseconds;
                        ok = true;
                    }
                }
            }
            catch { /* unreachable */ }

            UpdateProbe(c, ok, rtt);
        }

        /// <summary>
        /// RTT is the mean of the last 5 successful replies. Loss is a counter clamped to 0..20:
        /// each failure adds 1 and each success removes 1. For example, 4 net failures give
        /// 100*4/20 = 20% loss.
        /// </summary>
        private void UpdateProbe(CarrierEndpoint c, bool success, double rtt)
        {
            lock (_historyLock)
            {
                if (!_rttHistory.TryGetValue(c.Name, out var hist)) return;
                if (success)
                {
                    if (hist.Count >= RttHistorySize) hist.Dequeue();
                    hist.Enqueue(rtt);
                    c.AvgRttMs = hist.Average();
                    c.LastSeenUtc = DateTime.UtcNow;
                    // Decay loss when success
                    _lossWindow[c.Name] = Math.Max(0, _lossWindow[c.Name] - 1);
                }
                else
                {
                    _lossWindow[c.Name] = Math.Min(LossWindowSize, _lossWindow[c.Name] + 1);
                }
                // Loss is recomputed on every probe. A carrier with no history still produces a valid
                // percentage.
                c.LossPct = 100.0 * _lossWindow[c.Name] / LossWindowSize;
            }
        }

        /// <summary>
        /// Score is avg RTT + LossPct*100. For example, 30ms with 10% loss scores 30 + 1000 = 1030.
        /// Dead carriers score double.MaxValue, and every comparison elsewhere relies on that
        /// sentinel.
        /// </summary>
        private void ComputeScores()
        {
            var now = DateTime.UtcNow;
            // DEAD: sem heartbeat há >10s OU teste force-dead ativo.
            foreach (var c in _carriers)
            {
                // A carrier that never answered keeps the default LastSeenUtc, so it counts as
                // dead from the start.
                bool heartbeatDead = (now - c.LastSeenUtc).TotalMilliseconds > DeadThresholdMs;
                // TESTE: carrier forçado a parecer morto por N ms
                bool forceDead = _forcedDeadUntil.TryGetValue(c.Name, out var until) && now < until;
                if (heartbeatDead || c.AvgRttMs < 0 || forceDead)
                    c.Score = double.MaxValue; // dead
                else
                    c.Score = (c.AvgRttMs) + c.LossPct * 100; // penaliza loss: 50% loss = +5000ms
            }
        }

        /// <summary>
        /// Define qual SP é o relay pro multipath (lastMultipathSp).
        /// </summary>
        public void SetMultipathSp(string spName)
        {
            _lastMultipathSp = _carriers.FirstOrDefault(c => c.Name == spName);
            if (_lastMultipathSp != null) _log($"[MultiCarrier] SP sticky inicializado: {_lastMultipathSp.Name}");
        }

        public string CurrentMultipathSpName => _lastMultipathSp?.Name;

        /// <summary>
        /// Define MAO ativo externamente.
        /// </summary>
        public void ForceSetMaoCarrier(CarrierEndpoint mao)
        {
            _lastMaoCarrier = mao;
            _maoWinHistory.Clear();
            _log($"[MultiCarrier] MAO forçado: {mao.Name}");
        }

        /// <summary>
        /// TESTE MANUAL: força um carrier por nome a parecer MORTO durante durationMs.
        /// </summary>
        public bool ForceKillCarrier(string name, int durationMs = 4000)
        {
            var c = _carriers.FirstOrDefault(x => x.Name == name);
            if (c == null) return false;
            _forcedDeadUntil[name] = DateTime.UtcNow.AddMilliseconds(durationMs);
            _log($"[MultiCarrier] TESTE: {c.Name} forçado como morto por {durationMs}ms");
            return true;
        }

        /// <summary>
        /// Calcula as rotas multipath:
        /// Rota 1 = MAO ativo pareado com o SP relay;
        /// Rota 2 = SP direto (se vencer a janela de decisão) ou um MAO alternativo.
        /// </summary>
        private CarrierEndpoint _lastAltMaoCarrier = null;
        private readonly Queue<string> _altMaoWinHistory = new(); // janela de ticks pra troca entre ALTs
        private readonly Queue<bool> _altMaoIncludeHistory = new(); // janela 5 ticks, include ALT na lista
        private const int AltMaoIncludeWindowTicks = 5;
        private bool _altMaoIncluded = false;

        /// <summary>
        /// The method returns 0, 1 or 2 endpoint strings. Route 1 is always the MAO, or the SP
        /// alone when no MAO pairs with it. It also changes sticky state: the SP relay, the active
        /// MAO, the alt MAO and their decision windows. For that reason it should be called once
        /// per tick.
        /// </summary>
        public List<string> ComputeMultipathRoutes(CarrierEndpoint activeRelay, Func<string, (bool present, double winShare, long samples)> getRealHealth = null, Func<string, bool> isRouteStalled = null, double maxDiffMs = 10.0, bool allRoutesCircuitOpen = false)
        {
            // Circuit breaker honrado.
            if (allRoutesCircuitOpen && _lastMultipathSp != null) _lastMultipathSp.Score = double.MaxValue;
            var routes = new List<string>();

            // === SP relay ===
            var spRelay = _lastMultipathSp;
            var wantedSpSticky = spRelay != null;
            // Se o SP ainda está vivo, mantém (sticky). Se DEAD, troca pra outro SP vivo.
            if (spRelay == null || spRelay.Score == double.MaxValue) {
                var bestSp = _carriers.Where(c => IsSpDirect(c.Name) && c.Score < double.MaxValue)
                                      .OrderBy(c => c.Score).FirstOrDefault();
                if (spRelay == null || spRelay.Score >= double.MaxValue || bestSp == null || bestSp.Name == spRelay.Name
                    || (spRelay.Score - bestSp.Score) >= MultipathDiffThresholdMs)
                {
                    if (wantedSpSticky && bestSp != null && bestSp.Name != spRelay.Name)
                    {
                        _log($"[Multipath] SP morto ({spRelay.Name}), troca → {bestSp.Name} — fica single-path (só MAO) por {SingleRouteCooldownAfterDeathMs/1000}s");
                        // After a forced SP change, the second route is suppressed for 10s. This
                        // gives the new pair time to settle before extra paths are added.
                        _forceSingleRouteUntil = DateTime.UtcNow.AddMilliseconds(SingleRouteCooldownAfterDeathMs);
                    }
                    spRelay = bestSp;
                }
                if (spRelay != null) _lastMultipathSp = spRelay; // sticky: SP só mudará quando o atual ficar DEAD
            }
            if (spRelay == null) return routes;

            // === ROTA 1: MAO pareado com o SP relay ===
            if (_lastMaoCarrier != null && _lastMaoCarrier.Score < double.MaxValue)
            {
                var ep = _lastMaoCarrier.ZenraliaMultipathEndpointFor(spRelay.Name);
                if (ep != null)
                {
                    // STALL EXPLÍCITO: heartbeat ok mas endpoint travado.
                    if (isRouteStalled?.Invoke(ep) == true)
                    {
                        // Se o tráfego real ainda flui (winShare>=5%), ignora o stall.
                        (bool present, double winShare, long samples)? realMao = getRealHealth != null ? getRealHealth(ep) : null;
                        // The stall signal is overruled when real traffic still carries at least
                        // 5% share. This avoids dropping a route that only lost its heartbeat.
                        if (realMao.HasValue && realMao.Value.present && realMao.Value.winShare >= 0.05)
                        {
                            _log($"[Multipath] MAO stall ignorado: {_lastMaoCarrier.Name} heartbeat mudo mas tráfego real ok (winShare={realMao.Value.winShare:P0}/{realMao.Value.samples}amostras)");
                        }
                        else
                        {
                            _log($"[Multipath] MAO stall real: {_lastMaoCarrier.Name} sem tráfego apesar do ping ok — força troca");
                            // Marking the score dead sends this MAO into the death branch below in
                            // this same call, where it is replaced at once, bypassing the 15-tick
                            // window.
                            _lastMaoCarrier.Score = double.MaxValue;
                        }
                    }
                }
            }
            var bestMao = _carriers
                .Where(c => !IsSpDirect(c.Name)
                    && c.Score < double.MaxValue
                    && c.ZenraliaMultipathEndpointFor(spRelay.Name) != null
                    && isRouteStalled?.Invoke(c.ZenraliaMultipathEndpointFor(spRelay.Name)) != true)
                .OrderBy(c => MaoSelectionScore(c))
                .FirstOrDefault();

            if (_lastMaoCarrier == null) _lastMaoCarrier = bestMao;
            else if (_lastMaoCarrier.Score >= double.MaxValue && bestMao != null)
            {
                _log($"[Multipath] MAO morto ({_lastMaoCarrier.Name}), troca → {bestMao.Name} — fica single-path (só MAO) por {SingleRouteCooldownAfterDeathMs/1000}s");
                _lastMaoCarrier = bestMao;
                _maoWinHistory.Clear();
                _forceSingleRouteUntil = DateTime.UtcNow.AddMilliseconds(SingleRouteCooldownAfterDeathMs);
            }
            else if (bestMao != null && bestMao.Name != _lastMaoCarrier.Name)
            {
                var diffBeforeSwap = MaoSelectionScore(_lastMaoCarrier) - MaoSelectionScore(bestMao);
                var wonByMargin = diffBeforeSwap >= MultipathDiffThresholdMs;
                // Ticks where the gap is under 10ms, or where a different candidate leads, count
                // as null and push the swap further away. So 12 of the last 15 ticks must favour
                // the same MAO before it replaces the active one.
                _maoWinHistory.Enqueue(wonByMargin ? bestMao.Name : null);
                while (_maoWinHistory.Count > SwapDecisionWindow) _maoWinHistory.Dequeue();
                if (_maoWinHistory.Count >= SwapDecisionWindow)
                {
                    var winsCount = _maoWinHistory.Count(n => n == bestMao.Name);
                    var winThreshold = (int)Math.Ceiling(SwapDecisionWindow * SwapWinRatio);
                    if (winsCount >= winThreshold)
                    {
                        _log($"[Multipath] MAO swap: {_lastMaoCarrier.Name} → {bestMao.Name} [{winsCount}/{SwapDecisionWindow} ticks]");
                        _lastMaoCarrier = bestMao;
                        _maoWinHistory.Clear();
                    }
                }
            }
            else { _maoWinHistory.Enqueue(null); while (_maoWinHistory.Count > SwapDecisionWindow) _maoWinHistory.Dequeue(); }

            var activeMao = _lastMaoCarrier ?? bestMao;
            var mao1Ep = activeMao?.ZenraliaMultipathEndpointFor(spRelay.Name);
            if (mao1Ep == null)
            {
                var spOnlyEp = spRelay.EndpointForMultipath; // only SP puro without dict MAO
                if (!string.IsNullOrEmpty(spOnlyEp))
                    routes.Add(spOnlyEp);
                return routes;
            }
            routes.Add(mao1Ep);

            // During the cooldown all second-route state is reset. When the cooldown ends, the
            // SP-direct and alt-MAO decisions start again from empty windows.
            if (DateTime.UtcNow < _forceSingleRouteUntil)
            {
                _spDirectWinHistory.Clear();
                _spDirectIncluded = false;
                _lastAltMaoCarrier = null;
                _altMaoWinHistory.Clear();
                _altMaoIncludeHistory.Clear();
                _altMaoIncluded = false;
                return routes;
            }

            // SP direto como 2ª rota: compete contra o MAO ativo na janela de decisão.
            // Com prova de tráfego real decide pela participação; sem ela, pelo score.
            var spDirectEp = spRelay.EndpointForMultipath;
            if (spDirectEp != null && spRelay.Score < double.MaxValue)
            {
                // The MAO is penalised by 43ms and given another 10ms of slack. With the MAO at
                // 50, for example, the SP wins the tick whenever its score is below 103. Real
                // traffic share, when available, decides the tick instead of scores.
                double maoScoreWithPenalty = activeMao.Score + SpDirectPenaltyMs;
                (bool present, double winShare, long samples)? realHealthSp = getRealHealth != null ? getRealHealth(spDirectEp) : null;
                bool winNow = realHealthSp.HasValue && realHealthSp.Value.present
                              ? realHealthSp.Value.winShare >= SpDirectRealMinWinShare
                              : spRelay.Score < maoScoreWithPenalty + MultipathDiffThresholdMs;
                // BLOQUEIO: endpoint SP estagnado
                if (isRouteStalled?.Invoke(spDirectEp) == true) winNow = false;

                _spDirectWinHistory.Enqueue(winNow);
                while (_spDirectWinHistory.Count > SpDirectDecisionWindow) _spDirectWinHistory.Dequeue();
                if (_spDirectWinHistory.Count < SpDirectDecisionWindow)
                {
                    // Until 5 ticks have accumulated, inclusion follows each single tick. An early
                    // flip can therefore still come in or out on every tick.
                    _spDirectIncluded = winNow; // sem histórico suficiente, segue o win do tick
                }
                else
                {
                    int spWins = _spDirectWinHistory.Count(w => w);
                    // Entrada exige SpDirectWinRatio de vitórias; saída quando as vitórias caem abaixo da margem complementar.
                    bool wantInclude = _spDirectIncluded
                        ? spWins > SpDirectDecisionWindow * (1 - SpDirectWinRatio)
                        : spWins >= SpDirectDecisionWindow * SpDirectWinRatio;
                    if (wantInclude != _spDirectIncluded)
                    {
                        string Fonte = realHealthSp.HasValue && realHealthSp.Value.present ? $"real winShare={realHealthSp.Value.winShare:P0}/{realHealthSp.Value.samples}amostras" : "heartbeat";
                        _log($"[Multipath] SP direto {(wantInclude ? "entra" : "sai")} como 2ª rota [{spWins}/{SpDirectDecisionWindow} ticks, fonte={Fonte}]");
                        _spDirectIncluded = wantInclude;
                    }
                }
                if (_spDirectIncluded) routes.Add(spDirectEp);
            }
            else
            {
                _spDirectWinHistory.Clear();
                _spDirectIncluded = false;
            }

            // Rota 2: MAO alternativo
            if (!_spDirectIncluded)
            {
                // The stall check on the existing alt only marks it dead. Replacement happens in
                // the reset block further down.
                var altMao = _lastAltMaoCarrier;
                if (altMao != null && altMao.Score < double.MaxValue)
                {
                    var altEp = altMao.ZenraliaMultipathEndpointFor(spRelay.Name);
                    if (altEp != null && isRouteStalled?.Invoke(altEp) == true)
                    {
                        (bool present, double winShare, long samples)? realAlt = getRealHealth != null ? getRealHealth(altEp) : null;
                        if (realAlt.HasValue && realAlt.Value.present && realAlt.Value.winShare >= 0.05)
                        {
                            _log($"[Multipath] alt-MAO stall ignorado: {altMao.Name} heartbeat mudo mas tráfego real ok (winShare={realAlt.Value.winShare:P0}/{realAlt.Value.samples}amostras)");
                        }
                        else
                        {
                            _log($"[Multipath] alt-MAO stall real: {altMao.Name} sem tráfego apesar do ping ok — força troca");
                            altMao.Score = double.MaxValue;
                        }
                    }
                }

                // Score é RTT real + perda.
                var maoPool = _carriers
                    .Where(c => !IsSpDirect(c.Name)
                        && c.Name != activeMao.Name
                        && c.Score < double.MaxValue
                        && c.ZenraliaMultipathEndpointFor(spRelay.Name) != null
                        && isRouteStalled?.Invoke(c.ZenraliaMultipathEndpointFor(spRelay.Name)) != true)
                    .OrderBy(c => MaoSelectionScore(c))
                    .ToList();

                // A 2ª rota prefere um MAO de server diferente da ROTA 1; só cai pro
                // mesmo server quando não há MAO de outro server disponível.
                var mao2Pref = maoPool
                    .Where(c => !string.IsNullOrEmpty(c.Server)
                             && !string.IsNullOrEmpty(activeMao.Server)
                             && !string.Equals(c.Server, activeMao.Server, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault()
                  ?? maoPool.FirstOrDefault(); // fallback (nenhum de outro server disponível)
                // The alt is dropped when it is dead or has become the route-1 MAO. Its window
                // resets so a new alt starts fresh.
                if (_lastAltMaoCarrier != null && (_lastAltMaoCarrier.Score >= double.MaxValue || string.Equals(_lastAltMaoCarrier.Name, activeMao.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    _lastAltMaoCarrier = null;
                    _altMaoWinHistory.Clear();
                }
                if (_lastAltMaoCarrier == null)
                {
                    _lastAltMaoCarrier = mao2Pref;
                }
                else if (mao2Pref != null && _lastAltMaoCarrier != null && mao2Pref.Name != _lastAltMaoCarrier.Name)
                {
                    var diffBeforeSwap = MaoSelectionScore(_lastAltMaoCarrier) - MaoSelectionScore(mao2Pref);
                    var wonByMargin = diffBeforeSwap >= MultipathDiffThresholdMs;
                    _altMaoWinHistory.Enqueue(wonByMargin ? mao2Pref.Name : null);
                    while (_altMaoWinHistory.Count > SwapDecisionWindow) _altMaoWinHistory.Dequeue();
                    if (_altMaoWinHistory.Count >= SwapDecisionWindow &&
                        _altMaoWinHistory.Count(n => n == mao2Pref.Name) >= (int)Math.Ceiling(SwapDecisionWindow * SwapWinRatio))
                    {
                        _lastAltMaoCarrier = mao2Pref;
                        _altMaoWinHistory.Clear();
                    }
                }
                var altMaoCarrier = _lastAltMaoCarrier;
                var altMaoMultipathEp = altMaoCarrier?.ZenraliaMultipathEndpointFor(spRelay.Name);
                if (altMaoMultipathEp != null)
                {
                    // Only true is ever enqueued, so once the window is full the ratio test always
                    // passes. Inclusion effectively depends only on the alt having an endpoint.
                    _altMaoIncludeHistory.Enqueue(true);
                    while (_altMaoIncludeHistory.Count > AltMaoIncludeWindowTicks) _altMaoIncludeHistory.Dequeue();
                    bool wasAltIncluded = _altMaoIncluded;
                    _altMaoIncluded = _altMaoIncludeHistory.Count < AltMaoIncludeWindowTicks
                        || _altMaoIncludeHistory.Count(w => w == true) >= (int)Math.Ceiling(AltMaoIncludeWindowTicks * SpDirectWinRatio);
                    if (_altMaoIncluded && !wasAltIncluded)
                        _log($"[Multipath] fallback MAO1+MAO2: Route 2 = {altMaoCarrier.Name} (server={altMaoCarrier.Server}, Route 1 = {activeMao.Name}/{activeMao.Server})");
                    if (_altMaoIncluded)
                        routes.Add(altMaoMultipathEp);
                }
                else
                {
                    _altMaoIncludeHistory.Clear();
                    _altMaoIncluded = false;
                }
            }
            else
            {
                _lastAltMaoCarrier = null;
                _altMaoWinHistory.Clear();
                _altMaoIncludeHistory.Clear();
                _altMaoIncluded = false;
            }

            return routes;
        }

        /// <summary>
        /// Detecta degradação GLOBAL: todos os carriers vivos >80ms.
        /// Nesse caso não vale a pena cycles de troca (pingpong) — tudo tá ruim.
        /// </summary>
        public bool IsGlobalDegradation()
        {
            // Only live carriers count. When all are dead this reports no degradation, so
            // MaybeSwitch still runs its normal path.
            var alive = _carriers.Where(c => c.Score < double.MaxValue).ToList();
            if (alive.Count == 0) return false;
            return alive.Min(c => c.Score) > 80;
        }

        /// <summary>
        /// Score usado na decisão proativa: carriers que não são SP direto recebem
        /// SpDirectPenaltyMs; em DirectMode o SP direto recebe MultipathDiffThresholdMs.
        /// </summary>
        private double ProactiveScore(CarrierEndpoint c)
        {
            // ProactiveScore biases the ranking toward SP-direct carriers by 43ms. In DirectMode
            // that bias shrinks to 33ms because SP carriers get +10.
            if (c.Score >= double.MaxValue) return c.Score; // dead sempre maximo
            bool isSp = IsSpDirect(c.Name);
            double adjusted = isSp ? c.Score : c.Score + SpDirectPenaltyMs;
            if (DirectMode && isSp) adjusted += MultipathDiffThresholdMs;
            return adjusted;
        }

        /// <summary>
        /// Resolve o SP relay pareado a partir do carrier (SP direto retorna ele mesmo; MAO retorna lastMultipathSp
        /// ou o SP vivo com melhor score).
        /// </summary>
        public CarrierEndpoint ResolveSpRelay(CarrierEndpoint carrier)
        {
            if (carrier == null) return null;
            if (IsSpDirect(carrier.Name)) return carrier;
            if (_lastMultipathSp != null && _lastMultipathSp.Score < double.MaxValue) return _lastMultipathSp;
            // Last sticky SP morto → escolhe o próximo SP vivo com melhor score
            return _carriers.Where(c => IsSpDirect(c.Name) && c.Score < double.MaxValue).OrderBy(c => c.Score).FirstOrDefault();
        }

        /// <summary>Expõe IsSpDirect pra UI.</summary>
        public static bool IsSpDirectPublic(string name) => IsSpDirect(name);

        /// <summary>SP direto = carriers cujo nome contém "akm-relay" ou "orcsp".</summary>
        private static bool IsSpDirect(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var n = name.ToLowerInvariant();
            return n.Contains("akm-relay") || n.Contains("orcsp");
        }

        private void MaybeSwitch()
        {
            // Switching depends on SetActive having been called. Until then no ticks are recorded
            // at all.
            if (_active == null) return;
            // Degradação global: troca vira ping-pong sem ganho. Registra tick e continua.
            if (IsGlobalDegradation()) { RecordTickWinner(null); return; }
            // Histerese: não troca dentro de SwitchHysteresisMs do último switch.
            if ((DateTime.UtcNow - _lastSwitchAt).TotalMilliseconds < SwitchHysteresisMs) return;

            var now = DateTime.UtcNow;

            // Limpa blocos expirados
            foreach (var k in _blockedReturnDirection.Where(kv => (now - kv.Value).TotalMilliseconds >= PingPongCooldownMs).Select(kv => kv.Key).ToList())
                _blockedReturnDirection.Remove(k);

            // Multipath: SP relay é o anchor; DirectMode usa o ativo
            var currentActive = (DirectMode || _lastMultipathSp == null) ? _active : _lastMultipathSp;
            // Score proativo: todos os vivos, ordenados (excluindo blocked-by-cooldown)
            var ordered = _carriers
                .Where(c => DirectMode || IsSpDirect(c.Name))
                .Where(c => c.Score < double.MaxValue)
                .Where(c => !_blockedReturnDirection.ContainsKey($"{currentActive.Name}->{c.Name}"))
                .OrderBy(c => ProactiveScore(c))
                .ToList();
            if (ordered.Count == 0) { RecordTickWinner(null); return; }
            var topChallenger = ordered.First();

            // Vencedor deste tick: challenger precisa ganhar >= SwitchMinScoreDiffMs no ProactiveScore
            var currentP = ProactiveScore(currentActive);
            var topChallengerP = ProactiveScore(topChallenger);
            bool isSame = (topChallenger.Name == currentActive.Name);
            // The challenger must lead by at least 15ms in proactive score. A tie or a smaller gap
            // records null for the tick.
            var wonByMargin = (currentP - topChallengerP) >= SwitchMinScoreDiffMs;
            string winner = (!isSame && wonByMargin) ? topChallenger.Name : null; // null = sem challenger convincente neste tick
            RecordTickWinner(winner);

            // Janela incompleta = sem troca (proteção anti-ping-pong no começo).
            if (_swapWinHistory.Count < SwapDecisionWindow) return;

            // Conta vitórias de cada challenger na janela.
            var winCounts = _swapWinHistory.Where(n => n != null).GroupBy(n => n).Select(g => new { Name = g.Key, Wins = g.Count() }).ToList();
            if (winCounts.Count == 0) return;
            var leader = winCounts.OrderByDescending(x => x.Wins).First();
            double minWins = Math.Ceiling(SwapDecisionWindow * SwapWinRatio);
            // Wins are counted for each name, not summed, so 12 wins split between two challengers
            // do not trigger a switch.
            if (leader.Wins < minWins) return;

            // Challenger chegou no limite — dispara a troca.
            var confirmed = _carriers.FirstOrDefault(c => c.Name == leader.Name);
            if (confirmed == null || confirmed.Name == currentActive.Name) return;
            _log($"[MultiCarrier] switch decidido: {currentActive.Name}(p_score={currentP:F0}) -> {confirmed.Name}(p_score={ProactiveScore(confirmed):F0}) [{leader.Wins}/{SwapDecisionWindow} ticks]");
            _lastSwitchAt = DateTime.UtcNow;
            // The return from the new carrier to the old one is blocked for 90s, on top of the 30s
            // hysteresis.
            _blockedReturnDirection[$"{confirmed.Name}->{currentActive.Name}"] = DateTime.UtcNow;
            _swapWinHistory.Clear();
            // The manager does not set _active itself. The handler is expected to call SetActive,
            // otherwise later ticks keep comparing against the old carrier.
            OnSwitchRequested?.Invoke(currentActive, confirmed);
        }

        /// <summary>
        /// Registra o vencedor deste tick (challenger que passou o limite,
        /// ou null se sem challenger convincente). Mantém só os últimos
        /// <see cref="SwapDecisionWindow"/> ticks.
        /// </summary>
        private void RecordTickWinner(string winner)
        {
            _swapWinHistory.Enqueue(winner);
            while (_swapWinHistory.Count > SwapDecisionWindow) _swapWinHistory.Dequeue();
        }

        /// <summary>Converte o IP do relay pra IPEndPoint. null se IP ausente ou inválido.</summary>
        public static IPEndPoint BuildEndpoint(CarrierEndpoint c)
        {
            // The same IP precedence as the probe applies, but the tunnel port is used instead of
            // the heartbeat port.
            var ipStr = c.ChosenIp ?? c.PublicIpv4;
            if (string.IsNullOrEmpty(ipStr)) return null;
            try { return new IPEndPoint(IPAddress.Parse(ipStr), c.Port); }
            catch { return null; }
        }

        public static byte[] PubKeyBytes(CarrierEndpoint c)
        {
            try { return Convert.FromBase64String(c.PublicKey); }
            catch { return null; }
        }

        public static byte[] ClientPrivKeyBytes(CarrierEndpoint c)
        {
            if (string.IsNullOrEmpty(c.ClientPrivKey)) return null;
            try { return Convert.FromBase64String(c.ClientPrivKey); } catch { return null; }
        }
    }
}
