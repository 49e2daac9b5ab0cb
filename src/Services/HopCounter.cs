using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;

namespace PriveVex.Services;

/// <summary>
/// Mede o número de hops até um host via ping com TTL incremental — técnica idêntica ao
/// `tracert` do Windows, sem precisar de admin nem de spawnar processo externo. Hops
/// intermediários que dão timeout são pulados; se o destino não responder até MaxHops,
/// o resultado é null.
/// </summary>
public static class HopCounter
{
    /// <summary>
    /// The worst case is about 30 × 800 ms, or 24 seconds, of probes when every hop times out.
    /// </summary>
    private const int MaxHops = 30;
    private const int TimeoutMs = 800;

    private static readonly byte[] Payload = Encoding.ASCII.GetBytes("dornetix-hop-probe");

    /// <summary>
    /// Devolve a contagem de hops até o host (o TTL com que o destino respondeu), ou null se o
    /// destino não respondeu dentro de MaxHops ou houve erro (host bloqueado, dns ruim etc).
    /// </summary>
    public static async Task<int?> CountHopsAsync(string host)
    {
        using var ping = new Ping();
        for (var ttl = 1; ttl <= MaxHops; ttl++)
        {
            PingReply reply;
            try
            {
                // Each probe sets TTL to the current hop with don't-fragment set; a router that
                // drops it answers TtlExpired.
                reply = await ping.SendPingAsync(host, TimeoutMs, Payload, new PingOptions(ttl, true))
                    .ConfigureAwait(false);
            }
            catch
            {
                // Exceptions such as an unresolvable host end the count instead of retrying.
                return null;
            }

            if (reply.Status == IPStatus.Success)
            {
                return ttl;
            }

            // TimedOut continues to the next TTL, so silent routers are skipped, but a destination
            // that never answers also uses up all 30 tries.
            if (reply.Status != IPStatus.TtlExpired && reply.Status != IPStatus.TimedOut)
            {
                // Erro duro (DNS, network unreachable) — desiste
                return null;
            }
        }

        // Reached only when no reply succeeded within MaxHops.
        return null;
    }
}
