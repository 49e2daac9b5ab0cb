/*
 * Measures relay latency and picks a relay to connect to. FindBestRelayAsync first pings four
 * public IPv6 resolvers over ICMP. If any of them answers, each relay with both addresses is
 * compared over UDP and may have its ip replaced by its IPv6 address. Every relay is then probed
 * with three UDP heartbeats to port 9988, and the average is stored in PingMs, with int.MaxValue
 * meaning no answer; a silent relay can get a fresh address from ApiService and one more try. The
 * responding relays are sorted, and then name-based preferences for wg-mao and for orcsp or
 * akm-relay relays can replace the fastest one, all while mutating the relay objects in place.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using PriveVex.Models;

namespace PriveVex.Services;

/// <summary>
/// The class holds no instance state; the shared data lives on the RelayResumed objects passed in,
/// which are overwritten concurrently with one task per relay.
/// </summary>
public class RelayPingService
{
    private const int PingTimeout = 3000;
    /// <summary>
    /// Serves in milliseconds both as the ICMP timeout for the IPv6 check and as the socket receive
    /// timeout for each UDP heartbeat.
    /// </summary>
    private const int UdpPingTimeout = 2000;
    /// <summary>
    /// Number of heartbeat packets per probe; only a failure of the first packet ends a probe
    /// early.
    /// </summary>
    private const int UdpPingAttempts = 3;
    private const int UdpHeartbeatPort = 9988;

    /// <summary>
    /// One successful ICMP echo to any of these resolver addresses is taken to mean the client has
    /// working IPv6 routing.
    /// </summary>
    private static readonly string[] Ipv6CheckAddresses =
    [
        "2606:4700:4700::1111",
        "2606:4700:4700::1001",
        "2001:4860:4860::8888",
        "2001:4860:4860::8844",
    ];

    public async Task<bool> CheckClientIpv6Async(Action<string>? logCallback = null)
    {
        logCallback?.Invoke("Verificando suporte a IPv6...");
        // All four echoes run at once, so the check takes about one 2000ms timeout at most rather
        // than four. Any exception, such as an address that fails to parse, counts as false for
        // that address.
        var results = await Task.WhenAll(Ipv6CheckAddresses.Select(async addr =>
        {
            try
            {
                var ip = IPAddress.Parse(App.ProbeAddress(addr));
                using var ping = new System.Net.NetworkInformation.Ping();
                var reply = await ping.SendPingAsync(ip, UdpPingTimeout);
                return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
            }
            catch { return false; }
        }));

        bool hasIpv6 = results.Any(r => r);
        logCallback?.Invoke(hasIpv6 ? "✓ IPv6 disponível no cliente" : "✗ IPv6 indisponível no cliente, usando IPv4");
        return hasIpv6;
    }

    /// <summary>
    /// Public entry point for the same IPv4 versus IPv6 choice FindBestRelayAsync makes; it changes
    /// relay.ip in place and returns nothing.
    /// </summary>
    public async Task ResolveEndpointPublicAsync(RelayResumed relay, Action<string>? logCallback = null)
    {
        await ResolveEndpointAsync(relay, logCallback);
    }

    private async Task ResolveEndpointAsync(RelayResumed relay, Action<string>? logCallback = null)
    {
        // A comparison needs both addresses, so a relay missing either one keeps its current ip
        // untouched.
        if (string.IsNullOrEmpty(relay.ipv6) || string.IsNullOrEmpty(relay.ip)) return;
        
        // Both probes use the UDP heartbeat, not ICMP, and they run together. A malformed address
        // makes PingUdpAsync throw, and that exception surfaces here through Task.WhenAll.
        var pingIpv4Task = PingIpAsync(relay.ip);
        var pingIpv6Task = PingIpAsync(relay.ipv6);
        await Task.WhenAll(pingIpv4Task, pingIpv6Task);
        
        // Reading Result does not block here because WhenAll has already finished both tasks.
        int pingIpv4 = pingIpv4Task.Result;
        int pingIpv6 = pingIpv6Task.Result;
        
        // int.MaxValue is the no-reply value from the UDP probe, so it is logged as text instead
        // of as a huge number.
        var ipv4Str = pingIpv4 < int.MaxValue ? $"{pingIpv4}ms" : "sem resposta";
        var ipv6Str = pingIpv6 < int.MaxValue ? $"{pingIpv6}ms" : "sem resposta";
        
        // IPv6 vence empates e quando não é mais de 3ms mais lento que IPv4
        if (pingIpv6 < int.MaxValue && pingIpv6 <= (long)pingIpv4 + 3)
        {
            // The long cast keeps pingIpv4 + 3 from overflowing when IPv4 gave no answer
            // (int.MaxValue), so a reachable IPv6 address still wins then. Example: IPv4 at 20ms
            // and IPv6 at 23ms picks IPv6, while IPv6 at 24ms keeps IPv4. Overwriting ip makes
            // every later ping, and the caller, use the IPv6 address.
            relay.ip = relay.ipv6;
            logCallback?.Invoke($"  {relay.name}: IPv6 escolhido ({ipv6Str} vs IPv4 {ipv4Str})");
        }
        else
        {
            logCallback?.Invoke($"  {relay.name}: IPv4 escolhido ({ipv4Str} vs IPv6 {ipv6Str})");
        }
    }

    /// <summary>
    /// Returns the relay's average UDP round trip in milliseconds, or int.MaxValue when it cannot
    /// be reached. Every error is logged to the console and turned into that value rather than
    /// thrown, so one bad relay cannot fail the batch in FindBestRelayAsync.
    /// </summary>
    public async Task<int> PingRelayResumedAsync(RelayResumed relay, ApiService? apiService = null)
    {
        try
        {
            if (string.IsNullOrEmpty(relay.ip))
            {
                Console.WriteLine($"[RelayPing] {relay.name ?? relay.id} - Sem IP");
                return int.MaxValue;
            }

            // Pinga via UDP na porta 9988
            var originalIp = relay.ip;
            Console.WriteLine($"[RelayPing] Pingando UDP {relay.name ?? relay.id} ({relay.ip}:{UdpHeartbeatPort})...");
            var pingTime = await PingUdpAsync(relay.ip);
            if (pingTime < int.MaxValue)
            {
                Console.WriteLine($"[RelayPing] {relay.name ?? relay.id} - Ping UDP médio: {pingTime}ms");
                return pingTime;
            }

            // Se UDP falhou, tenta buscar novo IP via API e retestar
            if (apiService != null && !string.IsNullOrEmpty(relay.id))
            {
                // The fallback needs both an ApiService and a relay id to look the relay up;
                // without them, a silent relay is simply reported unreachable.
                Console.WriteLine($"[RelayPing] {relay.name ?? relay.id} - UDP falhou. Tentando atualizar IP via API...");
                try
                {
                    var updatedRelay = await apiService.PingAndGetRelayAsync(relay.id);
                    if (updatedRelay != null && !string.IsNullOrEmpty(updatedRelay.publicIp))
                    {
                        // The new address stays on the relay even if the retry below also fails,
                        // so the caller keeps the API's address; originalIp is kept only for the
                        // log line.
                        relay.ip = updatedRelay.publicIp;
                        Console.WriteLine($"[RelayPing] {relay.name ?? relay.id} - IP atualizado: {originalIp} → {relay.ip}");
                        
                        // Tenta UDP novamente com novo IP
                        pingTime = await PingUdpAsync(relay.ip);
                        if (pingTime < int.MaxValue)
                        {
                            Console.WriteLine($"[RelayPing] {relay.name ?? relay.id} - Ping UDP recuperado: {pingTime}ms");
                            return pingTime;
                        }
                    }
                }
                catch (Exception apiEx)
                {
                    Console.WriteLine($"[RelayPing] {relay.name ?? relay.id} - Erro ao buscar IP: {apiEx.Message}");
                }
            }

            Console.WriteLine($"[RelayPing] {relay.name ?? relay.id} - Nenhum ping UDP bem-sucedido");
            return int.MaxValue;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RelayPing] Erro ao pingar {relay.name ?? relay.id}: {ex.Message}");
            return int.MaxValue;
        }
    }

    /// <summary>
    /// Sends PING datagrams to port 9988 on one socket, timing each send-and-reply, and returns the
    /// integer average of the replies that arrived. A failure on the first packet aborts with
    /// int.MaxValue, while later failures are just left out of the average. Example: 20ms, timeout,
    /// 25ms gives (20+25)/2 = 22.5, truncated to 22 over 2/3 packets.
    /// </summary>
    private async Task<int> PingUdpAsync(string ipAddress)
    {
        var pingTimes = new List<int>();
        var payload = Encoding.UTF8.GetBytes("PING");
        UdpClient? udpClient = null;

        try
        {
            var ip = IPAddress.Parse(ipAddress);
            // The socket's address family follows the target address, so the same code serves IPv4
            // and IPv6 relays.
            udpClient = new UdpClient(ip.AddressFamily);
            // The timeout applies to the synchronous Receive below; when it expires, Receive
            // raises a SocketException that is handled per packet.
            udpClient.Client.ReceiveTimeout = UdpPingTimeout;
            var endpoint = new IPEndPoint(ip, UdpHeartbeatPort);

            for (int i = 0; i < UdpPingAttempts; i++)
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    await udpClient.SendAsync(payload, payload.Length, endpoint);
                    
                    // Tenta receber resposta; timeout ou ICMP unreachable geram SocketException
                    var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    // Receive is called synchronously because ReceiveTimeout only applies to
                    // synchronous receives. It blocks a thread of its own for up to 2000ms, so the
                    // caller's thread stays free and the relays' pings wait side by side. The
                    // measured time covers both send and receive.
                    await Task.Factory.StartNew(() => udpClient.Receive(ref remoteEndPoint), CancellationToken.None,
                        TaskCreationOptions.LongRunning, TaskScheduler.Default).ConfigureAwait(false);
                    
                    sw.Stop();
                    var pingMs = (int)sw.ElapsedMilliseconds;
                    pingTimes.Add(pingMs);
                    Console.WriteLine($"[RelayPing] UDP {ipAddress} - Pacote {i + 1}: {pingMs}ms");
                }
                catch (SocketException)
                {
                    // Timeout ou ICMP unreachable
                    Console.WriteLine($"[RelayPing] UDP {ipAddress} - Pacote {i + 1}: timeout");
                    if (i == 0)
                    {
                        // Primeiro pacote falhou: descarta relay (servidor provavelmente offline)
                        Console.WriteLine($"[RelayPing] UDP {ipAddress} - 1º pacote timeout, descartando relay");
                        return int.MaxValue;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[RelayPing] UDP {ipAddress} - Pacote {i + 1} erro: {ex.Message}");
                    if (i == 0) return int.MaxValue;
                }

                // A 50ms pause separates the packets and is skipped after the last one. Because
                // each packet starts its own stopwatch, the pause is never counted in a round
                // trip.
                if (i < UdpPingAttempts - 1)
                    await Task.Delay(50);
            }
        }
        finally
        {
            // The socket is closed whether the loop finishes, returns early or throws.
            udpClient?.Close();
            udpClient?.Dispose();
        }

        if (pingTimes.Count == 0)
            return int.MaxValue;

        var average = (int)pingTimes.Average();
        Console.WriteLine($"[RelayPing] UDP {ipAddress} - Média: {average}ms ({pingTimes.Count}/{UdpPingAttempts} pacotes)");
        return average;
    }

    /// <summary>
    /// Returns the chosen relay, or null when the list is empty or no relay answered, and updates
    /// each relay's PingMs and possibly its ip in place. Setting preferLowestPing makes the
    /// orcsp/akm-relay margin check run even when the chosen relay is at 30ms or faster.
    /// </summary>
    public async Task<RelayResumed?> FindBestRelayAsync(
        List<RelayResumed> relays,
        ApiService? apiService = null,
        Action<string>? logCallback = null,
        bool preferLowestPing = false)
    {
        if (relays == null || relays.Count == 0)
        {
            logCallback?.Invoke("Nenhum relay disponível para testar");
            return null;
        }

        // Verifica suporte a IPv6 e resolve endpoints duais
        var hasIpv6 = await CheckClientIpv6Async(logCallback);
        // Without client IPv6 the dual-address comparison is skipped, and relays keep the ip they
        // came with.
        if (hasIpv6)
        {
            logCallback?.Invoke("Comparando IPv4 vs IPv6 por relay...");
            await Task.WhenAll(relays.Select(r => ResolveEndpointAsync(r, logCallback)));
        }

        logCallback?.Invoke($"Testando latência de {relays.Count} servidor(es)...");

        // Pinga todos os relays resumed
        await Task.WhenAll(relays.Select(async relay =>
        {
            // Each task writes only its own relay's PingMs, so the concurrent pings do not write
            // to the same object.
            relay.PingMs = await PingRelayResumedAsync(relay, apiService);
        }));

        // Ordena por latência
        var sortedRelays = relays.OrderBy(r => r.PingMs).ToList();

        // OrderBy is a stable sort, so relays with equal PingMs keep their input order, and
        // unreachable relays (int.MaxValue) sink to the end; only the first five are logged.
        logCallback?.Invoke("--- Resultado dos testes ---");
        foreach (var relay in sortedRelays.Take(5))
        {
            if (relay.PingMs < int.MaxValue)
                logCallback?.Invoke($"  {relay.name ?? relay.id}: {relay.PingMs}ms");
            else
                logCallback?.Invoke($"  {relay.name ?? relay.id}: Sem resposta");
        }

        // Removing the no-reply value leaves the responders in ascending ping order, so index 0 is
        // the fastest.
        var respondingRelays = sortedRelays.Where(r => r.PingMs < int.MaxValue).ToList();

        if (respondingRelays.Count == 0)
        {
            logCallback?.Invoke("✗ Nenhum servidor respondeu ao ping");
            return null;
        }

        var best = respondingRelays[0];

        // Se wg-mao não for o melhor, pode ser preferido dentro de uma margem;
        // a margem é mais rigorosa quando o melhor é wg-orcsp1 ou wg-akm-relay
        var wgMao = respondingRelays.FirstOrDefault(r =>
            r.name?.ToLower().Contains("wg-mao") == true);

        // Margens separadas:
        // Melhor regular: wg-mao dentro de 6ms
        // Melhor WG-ORCSP1 / WG-AKM-RELAY: wg-mao + 43ms extra dentro de 10ms
        const int wgMaoMargin = 6;
        const int wgOrcspExtraMargin = 43;
        const int wgOrcspMarginMs = 10;
        // This value is later added to the chosen relay's ping as a margin rather than compared
        // directly with a ping.
        const int invalidMarginThresholdMs = 47;

        // The match is a substring test on the lowercased name, so any name containing akm-relay
        // or orcsp counts. The wg-mao lookup above likewise takes the fastest responder whose name
        // contains wg-mao.
        var isSpecialRelay =
            (best.name?.ToLowerInvariant().Contains("akm-relay") == true) ||
            (best.name?.ToLowerInvariant().Contains("orcsp") == true);

        // Nothing changes when no wg-mao relay answered or when wg-mao is already the fastest.
        if (wgMao != null && wgMao != best)
        {
            if (isSpecialRelay)
            {
                // WG-ORCSP1/WG-AKM: wg-mao com margem extra comparado a margem orcsp (+10)
                if (wgMao.PingMs + wgOrcspExtraMargin <= best.PingMs + wgOrcspMarginMs)
                {
                    logCallback?.Invoke($"ℹ wg-mao efetivo ({wgMao.PingMs}+{wgOrcspExtraMargin}={wgMao.PingMs + wgOrcspExtraMargin}ms) dentro de {wgOrcspMarginMs}ms de {best.name} ({best.PingMs}ms)");
                    logCallback?.Invoke($"  Preferência para wg-mao");
                    best = wgMao;
                }
            }
            else
            {
                // Best é regular: wg-mao prioriza com 6ms
                if (wgMao.PingMs <= best.PingMs + wgMaoMargin)
                {
                    // Example: with the fastest relay at 20ms, a wg-mao relay at 26ms is within
                    // 20+6 and is chosen; at 27ms the fastest relay stays.
                    logCallback?.Invoke($"ℹ wg-mao ({wgMao.PingMs}ms) dentro de {wgMaoMargin}ms do melhor ({best.name}: {best.PingMs}ms)");
                    logCallback?.Invoke($"  Preferência para wg-mao");
                    best = wgMao;
                }
            }
        }

        logCallback?.Invoke($"✓ Melhor servidor: {best.name ?? best.id} ({best.PingMs}ms)");

        // Lógica de margem 47ms:
        // Se o melhor tem ping alto (>30ms) OU preferência de ping baixo ativa
        if (preferLowestPing || best.PingMs > 30)
        {
            // This step uses best after any wg-mao switch, so best.PingMs may exceed the fastest
            // relay's ping. Each lookup takes the fastest responding relay whose name matches.
            var wgOrcsp = respondingRelays.FirstOrDefault(r =>
                r.name?.ToLower().Contains("orcsp") == true);
            var wgAkmRelay = respondingRelays.FirstOrDefault(r =>
                r.name?.ToLower().Contains("akm-relay") == true);

            if (wgOrcsp != null || wgAkmRelay != null)
            {
                // Example: best at 40ms gives 87ms, so an orcsp relay at 90ms and an akm-relay at
                // 100ms both exceed it and best is kept; an orcsp relay at 80ms would not exceed
                // it.
                var bestPingPlusMargin = best.PingMs + invalidMarginThresholdMs;

                logCallback?.Invoke($"ℹ Lógica de margem {invalidMarginThresholdMs}ms ativada");
                logCallback?.Invoke($"  {best.name} ({best.PingMs}ms) + {invalidMarginThresholdMs} = {bestPingPlusMargin}ms");
                logCallback?.Invoke($"  wg-orcsp1: {(wgOrcsp != null ? $"{wgOrcsp.PingMs}ms" : "OFFLINE")}");
                logCallback?.Invoke($"  wg-akm-relay: {(wgAkmRelay != null ? $"{wgAkmRelay.PingMs}ms" : "OFFLINE")}");

                // Verifica se o melhor é menor que AMBOS (ou os online)
                var bestIsBetterThanAvailable = true;
                // A matching relay that is itself best is left out of the comparison, and an
                // absent one imposes no condition, so with nothing left to compare, best is kept.
                if (wgOrcsp != null && wgOrcsp != best)
                    bestIsBetterThanAvailable = bestIsBetterThanAvailable &&
                        (bestPingPlusMargin < wgOrcsp.PingMs);
                if (wgAkmRelay != null && wgAkmRelay != best)
                    bestIsBetterThanAvailable = bestIsBetterThanAvailable &&
                        (bestPingPlusMargin < wgAkmRelay.PingMs);

                if (bestIsBetterThanAvailable)
                {
                    logCallback?.Invoke($"✓ {bestPingPlusMargin}ms é menor que TODOS os relays disponíveis");
                    logCallback?.Invoke($"  Mantendo {best.name} ({best.PingMs}ms)");
                    return best;
                }

                // Escolhe entre wg-orcsp1 e wg-akm-relay o de menor ping
                RelayResumed? marginRelay = null;
                // The faster of the two relays is taken, and orcsp wins ties.
                if (wgOrcsp != null && wgAkmRelay != null)
                {
                    marginRelay = wgOrcsp.PingMs <= wgAkmRelay.PingMs ? wgOrcsp : wgAkmRelay;
                }
                else if (wgOrcsp != null)
                {
                    marginRelay = wgOrcsp;
                }
                else if (wgAkmRelay != null)
                {
                    marginRelay = wgAkmRelay;
                }

                // When the faster margin relay is best itself, the method falls through and
                // returns best unchanged.
                if (marginRelay != null && marginRelay != best)
                {
                    logCallback?.Invoke($"✓ Relay dentro da margem de {invalidMarginThresholdMs}ms encontrado");
                    logCallback?.Invoke($"  Escolhendo {marginRelay.name} ({marginRelay.PingMs}ms) ao invés de {best.name}");
                    return marginRelay;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Despite its name, this method runs the UDP heartbeat probe, not ICMP, so the value is the
    /// three-packet average to port 9988, or int.MaxValue.
    /// </summary>
    public async Task<int> PingIpAsync(string ipAddress)
    {
        return await PingUdpAsync(ipAddress);
    }
}
