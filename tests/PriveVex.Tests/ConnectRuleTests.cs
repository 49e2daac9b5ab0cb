using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia.Headless.XUnit;
using PriveVex.Models;
using PriveVex.Services;

namespace PriveVex.Tests;

/// <summary>The rules CONECTAR rests on: which relay is chosen and what goes into the tunnel config.</summary>
public class ConnectRuleTests
{
    /// <summary>
    /// Relays answering the UDP heartbeat after the given delay (ms). A regular best relay yields
    /// to wg-mao within 6 ms; an SP relay (orcsp/akm) as best only yields to wg-mao + 43 ms within
    /// 10 ms; a best relay over 30 ms yields to an SP relay less than 47 ms slower.
    /// </summary>
    [Theory]
    [InlineData("wg-rj-1:0 wg-mao-1:3", "wg-mao-1")]
    [InlineData("wg-orcsp1:0 wg-mao-1:5", "wg-orcsp1")]
    [InlineData("wg-mao-1:35 wg-orcsp1:60", "wg-orcsp1")]
    [InlineData("wg-mao-1:35 wg-akm-relay:100", "wg-mao-1")]
    public async Task FindBestRelay_applies_the_wg_mao_and_SP_margins(string relaysWithDelays, string expected)
    {
        var relays = new List<RelayResumed>();
        var responders = new List<DelayedEcho>();
        try
        {
            foreach (var (entry, i) in relaysWithDelays.Split(' ').Select((e, i) => (e, i)))
            {
                var ip = $"127.0.9.{i + 1}";
                responders.Add(new DelayedEcho(ip, int.Parse(entry.Split(':')[1])));
                relays.Add(new RelayResumed { id = (i + 1).ToString(), name = entry.Split(':')[0], ip = ip });
            }
            var service = new RelayPingService();
            await service.PingIpAsync(relays[0].ip!); // the first socket use pays for JIT, not a relay
            var best = await service.FindBestRelayAsync(relays);
            Assert.Equal(expected, best?.name);
        }
        finally
        {
            responders.ForEach(r => r.Dispose());
        }
    }

    [Fact]
    public async Task Silent_relays_are_pinged_side_by_side()
    {
        var service = new RelayPingService();
        var watch = Stopwatch.StartNew();
        var pings = Enumerable.Range(1, 3).Select(i => service.PingIpAsync($"127.0.9.{i}")).ToArray();
        Assert.All(await Task.WhenAll(pings), ping => Assert.Equal(int.MaxValue, ping));
        // Each waits out its 2 s timeout once; one after another the three would take 6 s.
        Assert.InRange(watch.ElapsedMilliseconds, 0, 4000);
    }

    [AvaloniaFact]
    public async Task Config_takes_the_relays_desiredIPs_or_else_the_subscription_list()
    {
        await using var backend = await TestSetup.FreshBackend();
        var window = await TestSetup.SignIn("jogador@example.test", "senha-jogador");
        var key = Convert.ToBase64String(new byte[32]);
        var credential = new UserCredential { publicKey = key, privateKey = key, userLocalIp = "127.0.1.11/32" };
        var relay = new Relay
        {
            name = "wg-mao-1", publicKey = key, publicIp = "127.0.0.2", port = 51820, dns = "127.0.1.2",
            ChosenEndpointIp = "::1", desiredIPs = new List<string> { "127.0.5.0/24", "127.0.6.1" },
        };

        var config = await GenerateConfig(window, relay, credential);
        Assert.Contains("Endpoint = [::1]:51820", config);
        Assert.Contains("AllowedIPs = 127.0.5.0/24, 127.0.6.1/32", config);

        // A default route among them is left out and the rest kept; a bare IPv6 host is one /128.
        relay.desiredIPs = new List<string> { "127.0.5.0/24", "0.0.0.0/0", "fd00::6" };
        config = await GenerateConfig(window, relay, credential);
        Assert.Contains("AllowedIPs = 127.0.5.0/24, fd00::6/128" + Environment.NewLine, config);

        // The default route from the server is never written: the user's subscription list is,
        // less a default route of its own.
        backend.Store.FindUserByEmail("jogador@example.test")!.Seed.AllowedIPs.Add("0.0.0.0/0");
        relay.desiredIPs = new List<string> { "0.0.0.0/0" };
        config = await GenerateConfig(window, relay, credential);
        Assert.Contains("AllowedIPs = 127.0.1.0/24" + Environment.NewLine, config);
        window.Close();
    }

    private static Task<string> GenerateConfig(MainWindow window, Relay relay, UserCredential credential) =>
        (Task<string>)typeof(MainWindow).GetMethod("generateNewConfig", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(window, new object?[] { relay, credential, null })!;

    /// <summary>Echoes datagrams on ip:9988 after a fixed delay, on its own thread.</summary>
    private sealed class DelayedEcho : IDisposable
    {
        private readonly UdpClient socket;

        public DelayedEcho(string ip, int delayMs)
        {
            socket = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), 9988));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        var data = socket.Receive(ref from);
                        Thread.Sleep(delayMs);
                        socket.Send(data, data.Length, from);
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => socket.Dispose();
    }
}
