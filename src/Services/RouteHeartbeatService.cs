using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PriveVex.Services;

// Heartbeat por ROTA do multipath: cada rota ativa ("ip:porta" do relay) tem o
// relay sondado com o heartbeat UDP de sempre ("PING" em ip:9988, resposta em
// até 1s). Depois de DeadAfterConsecutiveMisses falhas seguidas a rota fica
// MORTA até voltar a responder.
//
// IsCorrelatedDeath: a morte veio junto com a da maioria dos relays das rotas
// (começaram a falhar dentro de CorrelatedDeathWindowMs) -- é o link do próprio
// usuário que caiu, não um relay; trocar de rota não adianta.
//
// THREAD SAFETY: SyncActiveRoutes (thread de stats), IsRouteDead/IsCorrelatedDeath
// (UpdateMultipathRoutes) e o loop leem/escrevem _routes sob _lock.
public class RouteHeartbeatService
{
    private const int ProbeIntervalMs = 1000;
    private const int ProbeTimeoutMs = 1000;
    private const int UdpHeartbeatPort = 9988;
    // 3 falhas seguidas, como o MonitorConnectionLoop.
    private const int DeadAfterConsecutiveMisses = 3;
    // Mortes cujo início (1ª falha da sequência) cai nesta janela contam como simultâneas.
    private const int CorrelatedDeathWindowMs = 5000;

    private readonly Action<string> _log;
    private readonly object _lock = new();
    private readonly Dictionary<string, RouteState> _routes = new();
    private CancellationTokenSource? _cts;

    private sealed class RouteState
    {
        public string Route = "";
        public IPAddress? Address;
        public int ConsecutiveMisses;
        public bool Dead;
        // Início da sequência atual de falhas; MinValue enquanto responde.
        public DateTime FirstMissUtc = DateTime.MinValue;
    }

    public RouteHeartbeatService(Action<string> log)
    {
        _log = log ?? (_ => { });
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_cts != null && !_cts.IsCancellationRequested) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _ = Task.Run(() => HeartbeatLoopAsync(token));
        }
        _log($"[RouteHeartbeat] iniciado — heartbeat {UdpHeartbeatPort} por rota do multipath");
    }

    public void Stop()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _routes.Clear();
        }
        _log("[RouteHeartbeat] parado");
    }

    /// <summary>
    /// Passa a sondar exatamente estas rotas: as novas entram vivas (sem falhas), as que saíram
    /// da lista são esquecidas.
    /// </summary>
    public void SyncActiveRoutes(IReadOnlyList<string> routes)
    {
        var wanted = new Dictionary<string, IPAddress?>();
        foreach (var r in routes ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(r)) continue;
            var key = NormalizeRoute(r, out var address);
            wanted[key] = address;
        }

        lock (_lock)
        {
            foreach (var gone in _routes.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
                _routes.Remove(gone);
            foreach (var (key, address) in wanted)
            {
                if (!_routes.ContainsKey(key))
                    _routes[key] = new RouteState { Route = key, Address = address };
            }
        }
    }

    /// <summary>True se a rota está sendo sondada e o relay dela não responde há N heartbeats.</summary>
    public bool IsRouteDead(string route)
    {
        if (string.IsNullOrWhiteSpace(route)) return false;
        var key = NormalizeRoute(route, out _);
        lock (_lock)
        {
            return _routes.TryGetValue(key, out var st) && st.Dead;
        }
    }

    /// <summary>
    /// True se a rota está morta junto com a maioria (mais da metade) dos relays sondados, com as
    /// falhas começando dentro da mesma janela: queda do link do usuário. Exige 2+ relays.
    /// </summary>
    public bool IsCorrelatedDeath(string route)
    {
        if (string.IsNullOrWhiteSpace(route)) return false;
        var key = NormalizeRoute(route, out _);
        lock (_lock)
        {
            if (!_routes.TryGetValue(key, out var st) || !st.Dead) return false;
            return IsCorrelatedLocked(st, out _, out _);
        }
    }

    // Conta relays distintos (duas rotas no mesmo IP são um relay só).
    private bool IsCorrelatedLocked(RouteState st, out int deadTogether, out int total)
    {
        var probed = _routes.Values.Where(r => r.Address != null).ToList();
        total = probed.Select(r => r.Address!).Distinct().Count();
        deadTogether = probed
            .Where(r => r.Dead
                && Math.Abs((r.FirstMissUtc - st.FirstMissUtc).TotalMilliseconds) <= CorrelatedDeathWindowMs)
            .Select(r => r.Address!)
            .Distinct()
            .Count();
        return total >= 2 && deadTogether * 2 > total;
    }

    // --- Heartbeat loop (Task, 1s) ---
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                List<IPAddress> addresses;
                lock (_lock)
                {
                    addresses = _routes.Values.Where(r => r.Address != null)
                        .Select(r => r.Address!).Distinct().ToList();
                }

                if (addresses.Count > 0)
                {
                    // Um probe por relay, todos em paralelo: a rodada leva ~ProbeTimeoutMs.
                    var results = await Task.WhenAll(addresses.Select(a => ProbeAsync(a, ct)));
                    if (ct.IsCancellationRequested) break;
                    var alive = new Dictionary<IPAddress, bool>();
                    for (int i = 0; i < addresses.Count; i++) alive[addresses[i]] = results[i];
                    ApplyResults(alive);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Nunca deixa o loop morrer
                if (ct.IsCancellationRequested) break;
                _log("[RouteHeartbeat] erro no loop: " + ex.Message);
            }

            try { await Task.Delay(ProbeIntervalMs, ct); } catch { break; }
        }
    }

    private void ApplyResults(Dictionary<IPAddress, bool> alive)
    {
        var messages = new List<string>();
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            var newlyDead = new List<RouteState>();
            foreach (var st in _routes.Values)
            {
                // Rota que entrou depois do início da rodada espera a próxima.
                if (st.Address == null || !alive.TryGetValue(st.Address, out var ok)) continue;
                if (ok)
                {
                    if (st.Dead)
                        messages.Add($"[RouteHeartbeat] {st.Route} voltou a responder");
                    st.ConsecutiveMisses = 0;
                    st.Dead = false;
                    st.FirstMissUtc = DateTime.MinValue;
                }
                else
                {
                    if (st.ConsecutiveMisses == 0) st.FirstMissUtc = now;
                    st.ConsecutiveMisses++;
                    if (!st.Dead && st.ConsecutiveMisses >= DeadAfterConsecutiveMisses)
                    {
                        st.Dead = true;
                        newlyDead.Add(st);
                    }
                }
            }

            // Correlação avaliada depois de aplicar a rodada inteira.
            foreach (var st in newlyDead)
            {
                var correlated = IsCorrelatedLocked(st, out var deadTogether, out var total);
                messages.Add($"[RouteHeartbeat] {st.Route} morta ({st.ConsecutiveMisses} heartbeats sem resposta)"
                    + (correlated ? $" — queda simultânea em {deadTogether}/{total} relays (link do usuário)" : ""));
            }
        }

        foreach (var m in messages) _log(m);
    }

    // Heartbeat UDP: "PING" pra relay:9988; qualquer resposta dentro de 1 s conta.
    private static async Task<bool> ProbeAsync(IPAddress address, CancellationToken ct)
    {
        try
        {
            using var udp = new UdpClient(address.AddressFamily);
            var payload = Encoding.UTF8.GetBytes("PING");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ProbeTimeoutMs);
            await udp.SendAsync(payload, payload.Length, new IPEndPoint(address, UdpHeartbeatPort));
            await udp.ReceiveAsync(timeout.Token);
            return true;
        }
        catch { return false; }
    }

    // As rotas chegam como "ip:porta", "[ipv6]:porta" ou "ipv6:porta". Todas viram a mesma
    // chave; o endereço é o do relay.
    private static string NormalizeRoute(string route, out IPAddress? address)
    {
        address = null;
        var text = route.Trim();
        int port;
        if (IPEndPoint.TryParse(text, out var ep) && ep.Port != 0)
        {
            address = ep.Address;
            port = ep.Port;
        }
        else
        {
            var idx = text.LastIndexOf(':');
            if (idx <= 0
                || !int.TryParse(text[(idx + 1)..], out port)
                || !IPAddress.TryParse(text[..idx].Trim('[', ']'), out var parsed))
                return text;
            address = parsed;
        }

        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return address.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{address}]:{port}"
            : $"{address}:{port}";
    }
}
