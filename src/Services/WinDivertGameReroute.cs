/*
 * Diverts the UDP packets of tracked game processes off the normal network path, sends them
 * encrypted to one or more relay endpoints at once, and turns the relays' replies back into
 * inbound packets injected into the local stack. A process watcher looks for game PIDs every two
 * seconds and starts a socket-event learner for each new PID. The learned ports, together with
 * destinations fed in from outside and catalog routes, decide which packets the network loop
 * treats as game traffic. Each game local port gets a PortSession with its own relay socket, an
 * on-demand outbound queue consumer, a reply loop, a silence watchdog and an echo prober. Start or
 * StartAsync launches the loops, and Stop cancels them, closes the driver handles and disposes the
 * sessions. The watchdogs and the shadow sniff handle only measure and log timing gaps; they never
 * forward or drop packets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace PriveVex.Services;

/// <summary>
/// Several threads share this state. The single network loop is the only writer of outbound queues
/// and of the inbound template. Per-session reply loops read that template and inject through the
/// network handle. Packet and error counters are changed with Interlocked so readers on other
/// threads see whole values.
/// </summary>
public class WinDivertGameReroute
{
    /// <summary>
    /// Thread-static flag so each thread registers with the multimedia scheduler at most once. The
    /// network loop's finally clears it on that loop's own thread.
    /// </summary>
    [ThreadStatic]
    private static bool _threadAlreadyBoosted;

    /// <summary>
    /// Both log delegates wrap the caller's callbacks and stamp _lastLogActivityTicks on every
    /// message. FreezeWatchdogLoop reads that stamp as proof that the process is still making
    /// progress.
    /// </summary>
    private readonly Action<string> _log;
    private readonly Action<string> _logQuiet;
    private long _lastLogActivityTicks;
    /// <summary>
    /// Set when a freeze dump is written and cleared by the first check that finds recent log
    /// activity, so each idle stretch yields one dump.
    /// </summary>
    private volatile bool _freezeDumpFired;
    private const int FreezeThresholdMs = 15000;
    private const int FreezeCheckIntervalMs = 2000;

    /// <summary>
    /// Relay endpoints are fixed at construction. _relaySocketAddresses holds each endpoint's
    /// serialized SocketAddress so the send paths hand SendTo a ready address.
    /// _ownInfrastructureIps stores the relay IPv4 addresses in the same byte-order encoding
    /// TryParseIpv4Udp produces, so packets already headed to a relay are compared directly against
    /// it.
    /// </summary>
    private readonly IReadOnlyList<IPEndPoint> _relayEndpoints;
    private readonly HashSet<uint> _ownInfrastructureIps;
    private readonly Dictionary<IPEndPoint, SocketAddress> _relaySocketAddresses;
    private readonly RelayScorer _scorer;
    /// <summary>
    /// A new source is created on every Start, and every loop and per-session task receives its
    /// token.
    /// </summary>
    private CancellationTokenSource _cts;

    /// <summary>
    /// Window, in Environment.TickCount64 milliseconds, in which an identical reply arriving again
    /// (typically through another relay) counts as a duplicate.
    /// </summary>
    private const long ReplyDedupWindowMs = 500;
    /// <summary>
    /// Reply statistics. A win is credited to the relay whose copy of a reply arrived first, and a
    /// flip counts each time the winner differs from the previous reply's winner.
    /// </summary>
    private int _totalReplyWins;
    private int _duplicatesDropped;
    private string _lastWinnerIp;
    private int _winnerFlips;

    /// <summary>
    /// Caps on learned ports and confirmed destinations. Past the cap, EvictOldestOverCapacity
    /// removes the entries with the oldest activity stamps.
    /// </summary>
    private const int KnownPortsCapacity = 3000;
    private const int KnownDestinationsCapacity = 3000;
    /// <summary>
    /// A process whose catalog route list is longer than CatalogChunkSize gets its routes installed
    /// one chunk at a time, rotating every CatalogCycleIntervalMs.
    /// </summary>
    private const int CatalogChunkSize = 5;
    private const int CatalogCycleIntervalMs = 15000;

    /// <summary>
    /// Address metadata of the most recent real inbound IPv4 UDP packet seen by the network loop.
    /// Relay replies are injected with a copy of it, so nothing can be injected until at least one
    /// real inbound packet has passed.
    /// </summary>
    private WinDivertNative.Address? _lastInboundTemplate;
    /// <summary>
    /// _outRerouted and _inInjected count packets. The other ints are occurrence counters passed by
    /// ref to LogThrottled or LogThrottledQuiet, which both increment them and decide whether that
    /// occurrence is logged.
    /// </summary>
    private int _outRerouted;
    private int _inInjected;
    private int _relaySendErrors;
    private int _relayReplyProcessErrors;
    private int _reinjectErrors;
    private int _noInboundTemplateErrors;
    private int _fakeInjectErrors;
    private int _nonIpv4UdpSkipped;
    private int _echoDiagErrors;
    private int _wrongClientDropped;
    private int _seqGapTooLarge;

    /// <summary>
    /// Stopwatch stamp of the network loop's latest successful Recv. It stays zero until the first
    /// packet, which keeps RecvWatchdogLoop idle until traffic has started.
    /// </summary>
    private long _lastAnyRecvTicks;
    /// <summary>
    /// Stall-tracking state read and written only by RecvWatchdogLoop.
    /// </summary>
    private long _watchdogLastTickTicks;
    private bool _watchdogStallActive;
    private long _watchdogStallStartTicks;
    private long _watchdogMaxOwnDelayMs;
    private const int WatchdogIntervalMs = 500;
    private const int WatchdogStallThresholdMs = 3000;

    // Número real de bytes do nonce+tag do AES-GCM usado nesse protocolo.
    private const int NonceLen = 12;
    private const int TagLen = 16;

    /// <summary>
    /// Random per-instance id written big-endian into every relay request header. Replies carrying
    /// any other id are discarded in RelayReplyLoop.
    /// </summary>
    private readonly uint _clientId;

    /// <summary>
    /// AF_INET and the owner-PID table class passed to GetExtendedUdpTable.
    /// </summary>
    private const int AfInet = 2;
    private const int UdpTableOwnerPid = 1;

    /// <summary>
    /// Packet counts from the shadow sniff loop, used in its status log and in DiagnosticSnapshot.
    /// </summary>
    private int _sniffOutboundCount;
    private int _sniffInboundCount;

    private const byte DscpExpeditedForwarding = 184; // 0b10111000 -- DSCP EF (46) << 2

    /// <summary>
    /// Requested send and receive buffer size for each relay socket; DiagnosticSnapshot reports it
    /// next to the largest observed backlog.
    /// </summary>
    private const int RelaySocketBufferBytes = 2 * 1024 * 1024;

    /// <summary>
    /// At most 64 wrapped packets wait per session. When the queue is full, the oldest waiting
    /// packet is dropped instead of the new one.
    /// </summary>
    private const int OutboundQueueCapacity = 64;

    /// <summary>
    /// A gap of 3 s counts as silence. Inbound gaps are only judged after 5 s of sustained inbound
    /// traffic, so the first replies of a new flow cannot trigger the log.
    /// </summary>
    private const long InboundSilenceThresholdMs = 3000;
    private const long MinSustainedMs = 5000;
    /// <summary>
    /// Value in bytes 6-7 of the relay header that marks echo requests and echo replies.
    /// </summary>
    private const ushort EchoMagic = 0xEC44;
    private const int EchoIntervalMs = 15000;
    /// <summary>
    /// Once no raw datagram has reached a session's socket for 400 ms, its outbound consumer asks
    /// the scorer for the host list that includes emergency backup.
    /// </summary>
    private const int FastEmergencyGapMs = 400;
    /// <summary>
    /// Value in bytes 6-7 that marks retransmit requests.
    /// </summary>
    private const ushort RetxMagic = 0xEC45;
    /// <summary>
    /// A jump in sequence numbers larger than MaxSeqGapToTrack is only logged. Smaller gaps are
    /// tracked number by number in MissingSeqs.
    /// </summary>
    private const uint MaxSeqGapToTrack = 5000;
    /// <summary>
    /// A missing sequence number is requested only once it has been missing for 40 ms, requests go
    /// out at most once per 40 ms per session, and entries older than 200 ms are forgotten.
    /// </summary>
    private const int RetxDebounceMs = 40;
    private const int RetxGiveUpMs = 200;
    private int _retxSentCount;

    /// <summary>
    /// Static, so every instance's DiagnosticSnapshot shares one CPU baseline and each sample
    /// measures the time since whichever call came before it.
    /// </summary>
    private static long _lastCpuSampleTicks;
    private static TimeSpan _lastCpuSampleProcessorTime;

    /// <summary>
    /// Tracked executable names, matched case-insensitively, with or without an ".exe" suffix.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _processNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Plain dictionary used only by ProcessWatchLoop and cleared by Stop. It counts consecutive
    /// passes in which a name matched no process.
    /// </summary>
    private readonly Dictionary<string, int> _consecutiveEmptyByProcessName = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, int> _relayWins = new();
    /// <summary>
    /// Learned local ports keyed with their IP protocol number. The value is the Stopwatch stamp of
    /// the last activity and orders eviction; the network loop looks up only protocol 17 entries.
    /// </summary>
    private readonly ConcurrentDictionary<(ushort Port, byte Protocol), long> _knownPorts = new();
    /// <summary>
    /// Destinations confirmed from outside, keyed by IP in packet byte order and port. The value is
    /// the last-activity stamp used for eviction.
    /// </summary>
    private readonly ConcurrentDictionary<(uint Ip, ushort Port), long> _knownDestinations = new();
    /// <summary>
    /// Catalog routes used as a set. Port bounds are inclusive, and a route with no ports spans
    /// 0-65535.
    /// </summary>
    private readonly ConcurrentDictionary<(uint Ip, int PrefixLen, int PortStart, int PortEnd), byte> _catalogRoutes = new();
    /// <summary>
    /// Destination-port-only ranges. They are appended without de-duplication.
    /// </summary>
    private readonly ConcurrentBag<(int PortStart, int PortEnd)> _catalogPorts = new();
    /// <summary>
    /// One relay session per game local port.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, PortSession> _sessions = new();
    /// <summary>
    /// Maps each relay socket's ephemeral local port to the game port it serves. This lets the
    /// network loop pass the socket's own packets straight through and lets the sniff loop
    /// attribute them.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, ushort> _ownRelayPorts = new();
    /// <summary>
    /// Zero means not open. Stop and each loop's finally race to take the value out, and only the
    /// winner closes it.
    /// </summary>
    private nint _networkHandle = IntPtr.Zero;
    private nint _shadowHandle = IntPtr.Zero;
    /// <summary>
    /// Socket-layer handle per PID, removed by whichever of Stop or SocketLearnLoop's finally gets
    /// it first, and closed by that winner.
    /// </summary>
    private readonly ConcurrentDictionary<int, nint> _socketLearnHandles = new();
    /// <summary>
    /// Per-process catalog configuration, replaced as a whole by the setters and read by
    /// ProcessWatchLoop when a new PID appears.
    /// </summary>
    private Dictionary<string, List<(string, int?, int?)>> _routesByProcessName = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, List<(int, int)>> _portRangesByProcessName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// PIDs already handled. A PID starts its learner and loads catalog data only once until Stop
    /// clears the set.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _trackedPids = new();
    // Process names whose catalog routes are being cycled; one cycler per name until Stop.
    private readonly ConcurrentDictionary<string, byte> _cyclingProcessNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Send stamp of the latest echo request per local port. Each new request overwrites it, and a
    /// matching reply removes it to compute the RTT.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, long> _echoSentTicks = new();
    /// <summary>
    /// Last kernel timestamp seen per port by the shadow sniff loop.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, long> _sniffLastTicks = new();

    /// <summary>
    /// CIDR ranges whose traffic is never diverted, parsed once at type initialization into the
    /// packet byte-order encoding.
    /// </summary>
    private static readonly (uint Network, int PrefixLen, string Label)[] VoipProviderRanges = BuildVoipProviderRanges();
    private static readonly byte[] SharedKey = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");
    /// <summary>
    /// One AesGcm per thread, so loops encrypting and decrypting at the same time each use their
    /// own instance.
    /// </summary>
    private static readonly ThreadLocal<AesGcm> SharedAesGcm = new(() => new AesGcm(SharedKey, TagLen));
    /// <summary>
    /// Computed once at type initialization. BuildMetricsLogPath also tries to create the
    /// directory.
    /// </summary>
    private static readonly string _metricsLogPath = BuildMetricsLogPath();

    /// <summary>
    /// Multimedia Class Scheduler Service calls used by TryBoostCurrentThread and by the network
    /// loop's finally.
    /// </summary>
    [DllImport("avrt.dll", EntryPoint = "AvSetMmThreadCharacteristics", SetLastError = true)]
    private static extern nint AvSetMmThreadCharacteristics(string TaskName, ref uint TaskIndex);

    [DllImport("avrt.dll", EntryPoint = "AvRevertMmThreadCharacteristics", SetLastError = true)]
    private static extern bool AvRevertMmThreadCharacteristics(nint AvrtHandle);

    /// <summary>
    /// Called twice by GetUdpPortsForPid: first with a null buffer to learn the size, then with a
    /// buffer of that size.
    /// </summary>
    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedUdpTable", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(nint pUdpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

    /// <summary>
    /// Frequency of the performance counter, used to turn the sniff handle's kernel timestamps into
    /// milliseconds.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceFrequency")]
    private static extern bool QueryPerformanceFrequency(out long lpFrequency);

    /// <summary>
    /// Each relay tuple gives an IP literal (parsed with IPAddress.Parse, which throws on a host
    /// name) and a port. Item1 and Items 3-6 go to RelayScorer. The scorer receives the caller's
    /// unwrapped log, so its messages do not refresh the freeze watchdog's activity stamp.
    /// </summary>
    public WinDivertGameReroute(Action<string> log, Action<string> logQuiet, IEnumerable<(string, int, string, string, int?, int?)> relays, IEnumerable<string> processNames, bool allowMultiLeg = false)
    {
        _log = msg =>
        {
            Interlocked.Exchange(ref _lastLogActivityTicks, Stopwatch.GetTimestamp());
            log(msg);
        };
        // Four bytes from the cryptographic RNG make the client id, so two instances running at
        // the same time are very unlikely to share one.
        byte[] idBytes = new byte[4];
        RandomNumberGenerator.Fill(idBytes);
        _clientId = BitConverter.ToUInt32(idBytes, 0);
        _logQuiet = msg =>
        {
            Interlocked.Exchange(ref _lastLogActivityTicks, Stopwatch.GetTimestamp());
            logQuiet(msg);
        };
        // Seeds the activity stamp so the freeze watchdog measures idle time from construction
        // rather than from zero.
        _lastLogActivityTicks = Stopwatch.GetTimestamp();

        var relayList = relays.ToList();
        _relayEndpoints = relayList.Select(r => new IPEndPoint(IPAddress.Parse(r.Item1), r.Item2)).ToList();
        _relaySocketAddresses = _relayEndpoints.ToDictionary(e => e, e => e.Serialize());
        // BitConverter over GetAddressBytes gives the same uint that TryParseIpv4Udp reads from
        // offset 16 of a packet, so the Contains check compares like with like.
        _ownInfrastructureIps = new HashSet<uint>(_relayEndpoints.Select(e => BitConverter.ToUInt32(e.Address.GetAddressBytes(), 0)));
        foreach (string name in processNames)
        {
            _processNames.TryAdd(name, 0);
        }
        _scorer = new RelayScorer(log, relayList.Select(r => (r.Item1, r.Item3, r.Item4, r.Item5, r.Item6)), allowMultiLeg);
    }

    public int CatalogRouteCount => _catalogRoutes.Count;

    public int TotalRerouted => _outRerouted;

    /// <summary>Bytes por handle para o stats loop da UI: captura (saída reroteada) e injeção (entrada reinjetada).</summary>
    public sealed class TrafficCounter
    {
        /// <summary>
        /// Totals only grow. LastSnapshot reads each value with Interlocked.Read, so each number is
        /// whole, but the pair is not taken as one atomic snapshot.
        /// </summary>
        private long _bytesIn;
        private long _bytesOut;
        public (ulong bytesIn, ulong bytesOut) LastSnapshot => ((ulong)Interlocked.Read(ref _bytesIn), (ulong)Interlocked.Read(ref _bytesOut));
        internal void AddIn(int bytes) => Interlocked.Add(ref _bytesIn, bytes);
        internal void AddOut(int bytes) => Interlocked.Add(ref _bytesOut, bytes);
    }

    /// <summary>
    /// Capture receives the payload bytes of each outbound packet sent to the relays, and Inject
    /// the payload bytes of each injected reply. IP and UDP headers are not counted.
    /// </summary>
    public TrafficCounter Capture { get; } = new();
    public TrafficCounter Inject { get; } = new();

    public bool IsRunning { get; private set; }

    /// <summary>
    /// Both events are forwarded to RelayScorer, which alone raises them.
    /// </summary>
    public event Action<int> OnEstimatedPingUpdated
    {
        add => _scorer.OnEstimatedPingUpdated += value;
        remove => _scorer.OnEstimatedPingUpdated -= value;
    }

    public event Action<int> OnRelayPingUpdated
    {
        add => _scorer.OnRelayPingUpdated += value;
        remove => _scorer.OnRelayPingUpdated -= value;
    }

    /// <summary>
    /// Registers the calling thread with the "Games" task of the multimedia scheduler. A handle is
    /// returned only on the first successful call on a thread; later calls on the same thread, and
    /// failures, return zero. Callers that discard the handle leave the registration on that
    /// thread.
    /// </summary>
    private static nint TryBoostCurrentThread()
    {
        if (_threadAlreadyBoosted)
        {
            return IntPtr.Zero;
        }
        try
        {
            uint taskIndex = 0;
            nint handle = AvSetMmThreadCharacteristics("Games", ref taskIndex);
            if (handle != IntPtr.Zero)
            {
                _threadAlreadyBoosted = true;
            }
            return handle;
        }
        catch
        {
            // A missing avrt.dll or entry point surfaces as an exception and simply leaves the
            // thread unregistered.
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Blank names are ignored. A new name is picked up by ProcessWatchLoop on its next two-second
    /// pass.
    /// </summary>
    public void AddTrackedProcessName(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return;
        }
        if (_processNames.TryAdd(processName, 0))
        {
            _log("[WinDivert-reroute] processo adicionado ao rastreio em andamento: " + processName);
        }
    }

    /// <summary>
    /// Stops new PID discovery for the name. PIDs already found keep their socket learners and
    /// learned ports until Stop.
    /// </summary>
    public void RemoveTrackedProcessName(string processName)
    {
        if (_processNames.TryRemove(processName, out _))
        {
            _log("[WinDivert-reroute] processo tirado do rastreio (migrado pra outra sessão): " + processName);
        }
    }

    public bool IsTrackingProcess(string processName) => _processNames.ContainsKey(processName);

    public bool HasTrackedProcessesOtherThan(string processName) =>
        _processNames.Keys.Any(k => !string.Equals(k, processName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Removes enough of the entries with the smallest stamps to bring the count back to capacity,
    /// calling onEvict for each key actually removed. Example: 3005 entries with capacity 3000
    /// sorts by stamp and removes the 5 oldest. A key removed concurrently by another thread is not
    /// counted and does not trigger onEvict.
    /// </summary>
    private int EvictOldestOverCapacity<TKey>(ConcurrentDictionary<TKey, long> dict, int capacity, string label, Action<TKey> onEvict = null) where TKey : notnull
    {
        int excess = dict.Count - capacity;
        if (excess <= 0)
        {
            return 0;
        }
        var oldest = dict.OrderBy(kv => kv.Value).Take(excess).Select(kv => kv.Key).ToList();
        int evicted = 0;
        foreach (TKey key in oldest)
        {
            if (dict.TryRemove(key, out _))
            {
                evicted++;
                onEvict?.Invoke(key);
            }
        }
        if (evicted > 0)
        {
            _log($"[WinDivert-reroute] ⚠⚠ {label} estourou capacidade ({capacity}) -- descartada(s) {evicted} entrada(s) mais antiga(s) (por atividade) pra não deixar crescer sem fim. Isso só acontece com vazamento real (CLOSE perdido/sondagem morta nunca confirmada) -- se coincidir com pico de ping, é sinal forte de causa relacionada.");
        }
        return evicted;
    }

    /// <summary>
    /// Splits each "a.b.c.d/n" entry into network and prefix length. Network is in packet byte
    /// order, so TryGetVoipProviderLabel can mask it against raw packet addresses.
    /// </summary>
    private static (uint Network, int PrefixLen, string Label)[] BuildVoipProviderRanges()
    {
        (string Cidr, string Label)[] providers =
        {
            ("85.236.96.0/24", "Vivox/Unity (voz Valorant e outros)"),
        };
        var ranges = new (uint, int, string)[providers.Length];
        for (int i = 0; i < providers.Length; i++)
        {
            string[] parts = providers[i].Cidr.Split('/');
            uint network = BitConverter.ToUInt32(IPAddress.Parse(parts[0]).GetAddressBytes(), 0);
            ranges[i] = (network, int.Parse(parts[1]), providers[i].Label);
        }
        return ranges;
    }

    /// <summary>
    /// Linear scan of the ranges. The first range whose masked network equals the masked ip gives
    /// the label.
    /// </summary>
    private static bool TryGetVoipProviderLabel(uint ip, out string label)
    {
        foreach (var range in VoipProviderRanges)
        {
            uint mask = PrefixMask(range.PrefixLen);
            if ((ip & mask) == (range.Network & mask))
            {
                label = range.Label;
                return true;
            }
        }
        label = "";
        return false;
    }

    /// <summary>
    /// Only IPv4 literals are accepted. Addresses in a voice range are skipped so they keep passing
    /// straight through. Each call refreshes the activity stamp even for a destination already
    /// known, and the map is trimmed back to capacity afterwards.
    /// </summary>
    public void AddKnownDestination(string ip, int port)
    {
        if (!IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return;
        }
        uint ipValue = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
        if (TryGetVoipProviderLabel(ipValue, out string voipLabel))
        {
            _logQuiet($"[WinDivert-reroute] destino {ip}:{port} é provedor de voz conhecido ({voipLabel}) -- não rastreado, passa direto sem reroteamento");
            return;
        }
        // The port is truncated to ushort, so a value outside 0-65535 wraps rather than being
        // rejected.
        var key = (ipValue, (ushort)port);
        bool isNew = !_knownDestinations.ContainsKey(key);
        _knownDestinations[key] = Stopwatch.GetTimestamp();
        if (isNew)
        {
            _logQuiet($"[WinDivert-reroute] + destino real confirmado via ETW: {ip}:{port}");
        }
        EvictOldestOverCapacity(_knownDestinations, KnownDestinationsCapacity, "_knownDestinations");
    }

    /// <summary>
    /// Ranges are appended without a duplicate check, so a range loaded for several PIDs is stored
    /// several times; matching still works.
    /// </summary>
    public void AddCatalogPortRange(int portStart, int portEnd)
    {
        _catalogPorts.Add((portStart, portEnd));
    }

    /// <summary>
    /// The first inclusive range containing the port wins. An empty bag matches nothing.
    /// </summary>
    private bool MatchesCatalogPort(ushort port)
    {
        foreach (var (portStart, portEnd) in _catalogPorts)
        {
            if (port >= portStart && port <= portEnd)
            {
                return true;
            }
        }
        return false;
    }

    private static bool TryParseCidr(string ipCidr, int? portStart, int? portEnd, out (uint Ip, int PrefixLen, int PortStart, int PortEnd) route)
    {
        route = default;
        string[] parts = ipCidr.Split('/');
        if (!IPAddress.TryParse(parts[0], out var address) || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        int prefixLen = parts.Length > 1 && int.TryParse(parts[1], out int parsed) ? parsed : 32;
        uint ip = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
        route = (ip, prefixLen, portStart ?? 0, portEnd ?? 65535);
        return true;
    }

    /// <summary>
    /// TryAdd makes re-adding an identical route a no-op.
    /// </summary>
    public void AddCatalogRoute(string ipCidr, int? portStart, int? portEnd)
    {
        if (TryParseCidr(ipCidr, portStart, portEnd, out var route))
        {
            _catalogRoutes.TryAdd(route, 0);
        }
    }

    /// <summary>
    /// Removes the exact tuple, including prefix and port bounds, that TryParseCidr builds for the
    /// same arguments.
    /// </summary>
    private void RemoveCatalogRoute(string ipCidr, int? portStart, int? portEnd)
    {
        if (TryParseCidr(ipCidr, portStart, portEnd, out var route))
        {
            _catalogRoutes.TryRemove(route, out _);
        }
    }

    /// <summary>
    /// Rotates through allRoutes in windows of CatalogChunkSize. Before a new window is added, the
    /// previous window's routes are removed, so roughly one chunk is active at a time. Example with
    /// 12 routes: offset 0 installs 0-4, then 5-9, then 10-11; 10+5 reaches 12, so the offset wraps
    /// to 0 and the cycle repeats every 15 s. The caller starts it only for lists longer than one
    /// chunk, and only once per process name until Stop.
    /// </summary>
    private async Task CycleCatalogRoutes(List<(string, int?, int?)> allRoutes, CancellationToken ct)
    {
        int offset = 0;
        List<(string, int?, int?)> previousChunk = null;
        while (!ct.IsCancellationRequested)
        {
            var chunk = allRoutes.Skip(offset).Take(CatalogChunkSize).ToList();
            // Guard that restarts from the first window when the offset has run past the list.
            if (chunk.Count == 0)
            {
                offset = 0;
                continue;
            }
            if (previousChunk != null)
            {
                foreach (var route in previousChunk)
                {
                    RemoveCatalogRoute(route.Item1, route.Item2, route.Item3);
                }
            }
            foreach (var route in chunk)
            {
                AddCatalogRoute(route.Item1, route.Item2, route.Item3);
            }
            _log($"[WinDivert-reroute] rotas de catálogo cicladas: {offset}-{offset + chunk.Count} de {allRoutes.Count}");
            previousChunk = chunk;
            offset += CatalogChunkSize;
            if (offset >= allRoutes.Count)
            {
                offset = 0;
            }
            // The ContinueWith swallows the cancellation exception of the delay, so the loop ends
            // through its while check rather than by throwing.
            await Task.Delay(CatalogCycleIntervalMs, ct).ContinueWith(_ => { });
        }
    }

    /// <summary>
    /// Builds a mask in network byte order so it can be ANDed directly with addresses decoded by
    /// BitConverter from packet bytes. Example: prefix 24 gives host-order 0xFFFFFF00; after
    /// conversion its in-memory bytes read FF FF FF 00 on any endianness, the same byte order as
    /// the address. Prefixes of 0 or less match everything and 32 or more match one address.
    /// </summary>
    private static uint PrefixMask(int prefixLen)
    {
        if (prefixLen <= 0)
        {
            return 0u;
        }
        if (prefixLen >= 32)
        {
            return uint.MaxValue;
        }
        uint hostOrderMask = uint.MaxValue << (32 - prefixLen);
        return (uint)IPAddress.HostToNetworkOrder((int)hostOrderMask);
    }

    /// <summary>
    /// Linear scan over all catalog routes for every candidate packet. Both address and inclusive
    /// port range must match.
    /// </summary>
    private bool MatchesCatalogRoute(uint ip, ushort port)
    {
        foreach (var route in _catalogRoutes.Keys)
        {
            uint mask = PrefixMask(route.PrefixLen);
            if ((ip & mask) == (route.Ip & mask) && port >= route.PortStart && port <= route.PortEnd)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the rounded percentage of reply wins not credited to the top relay, and the total
    /// number of wins. Example: wins A=90 and B=10 give (10, 100). Before any reply it returns (0,
    /// 0).
    /// </summary>
    public (int, int) GetMultipathRecoveryStats()
    {
        var wins = _relayWins.Values.ToList();
        int total = wins.Sum();
        if (total == 0)
        {
            return (0, 0);
        }
        int top = wins.Max();
        return ((int)Math.Round((total - top) * 100d / total), total);
    }

    /// <summary>
    /// Relay management passes straight to RelayScorer. The send paths only target _relayEndpoints,
    /// which was fixed at construction, so a host added through AddRelay becomes a send target only
    /// if it was already in that list.
    /// </summary>
    public bool KillRelay(string hostOrName, int durationMs = 4000) => _scorer.ForceKillRelay(hostOrName, durationMs);

    public bool IsolateRelay(string hostOrName, int durationMs = 30000) => _scorer.ForceOnlyRelay(hostOrName, durationMs);

    public void ClearIsolatedRelay() => _scorer.ClearForcedOnlyRelay();

    public List<(string Name, string Host)> GetRelayList() => _scorer.GetRelayList();

    public bool AddRelay(string host, string name, string region = "") => _scorer.AddRelay(host, name, region);

    public bool RemoveRelay(string hostOrName) => _scorer.RemoveRelay(hostOrName);

    public List<(string, string)> GetMaoCandidateHosts() => _scorer.GetMaoCandidateHosts();

    public void SetSameNetworkHost(string host)
    {
        _scorer.SameNetworkHost = host;
    }

    public void SetSpBackhaulPingMs(int ms)
    {
        _scorer.SpBackhaulPingMs = ms;
    }

    /// <summary>
    /// Output layout is nonce (12 bytes), then ciphertext of the plaintext's length, then tag (16
    /// bytes). Example: a 112-byte wrapped packet becomes 140 bytes. A fresh random nonce is drawn
    /// for each call.
    /// </summary>
    private static byte[] EncryptForRelay(byte[] plaintext)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceLen);
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[TagLen];
        SharedAesGcm.Value.Encrypt(nonce, plaintext, ciphertext, tag, null);
        byte[] result = new byte[NonceLen + ciphertext.Length + TagLen];
        Buffer.BlockCopy(nonce, 0, result, 0, NonceLen);
        Buffer.BlockCopy(ciphertext, 0, result, NonceLen, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, result, NonceLen + ciphertext.Length, TagLen);
        return result;
    }

    /// <summary>
    /// Expects the same nonce, ciphertext, tag layout. Input shorter than 28 bytes, or failing tag
    /// verification, returns null, and callers treat null as a packet to drop. Only the first
    /// length bytes of data are read.
    /// </summary>
    private static byte[] DecryptFromRelay(byte[] data, int length)
    {
        if (length < NonceLen + TagLen)
        {
            return null;
        }
        byte[] nonce = new byte[NonceLen];
        Buffer.BlockCopy(data, 0, nonce, 0, NonceLen);
        int cipherLen = length - NonceLen - TagLen;
        byte[] ciphertext = new byte[cipherLen];
        Buffer.BlockCopy(data, NonceLen, ciphertext, 0, cipherLen);
        byte[] tag = new byte[TagLen];
        Buffer.BlockCopy(data, NonceLen + cipherLen, tag, 0, TagLen);
        byte[] plaintext = new byte[cipherLen];
        try
        {
            SharedAesGcm.Value.Decrypt(nonce, ciphertext, tag, plaintext, null);
            return plaintext;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Logs the first occurrence and then every 200th. The counter itself is incremented on every
    /// call, so it doubles as a total.
    /// </summary>
    private void LogThrottled(ref int counter, string message)
    {
        int count = Interlocked.Increment(ref counter);
        if (count == 1 || count % 200 == 0)
        {
            _log($"{message} (ocorrência #{count})");
        }
    }

    /// <summary>
    /// Same scheme as LogThrottled but through the quiet log, with a default stride of 5000.
    /// </summary>
    private void LogThrottledQuiet(ref int counter, string message, int every = 5000)
    {
        int count = Interlocked.Increment(ref counter);
        if (count == 1 || count % every == 0)
        {
            _logQuiet($"{message} (ocorrência #{count})");
        }
    }

    /// <summary>
    /// Copies into a case-insensitive dictionary and swaps the reference. ProcessWatchLoop
    /// therefore sees either the whole old map or the whole new one, and later changes to the
    /// caller's dictionary do not leak in.
    /// </summary>
    public void SetCatalogRoutesByProcess(Dictionary<string, List<(string, int?, int?)>> routesByProcessName)
    {
        _routesByProcessName = new Dictionary<string, List<(string, int?, int?)>>(routesByProcessName, StringComparer.OrdinalIgnoreCase);
    }

    public void SetCatalogPortRangesByProcess(Dictionary<string, List<(int, int)>> portRangesByProcessName)
    {
        _portRangesByProcessName = new Dictionary<string, List<(int, int)>>(portRangesByProcessName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps the Win32 error codes seen from WinDivertNative.Open to readable causes for the failure
    /// log. Any other code gets the generic text.
    /// </summary>
    private static string DescribeWinDivertOpenError(int code)
    {
        return code switch
        {
            2 => "driver WinDivert64.sys não encontrado (não deveria acontecer -- app já roda elevado)",
            5 => "acesso negado -- estranho, o app já deveria estar rodando como admin (app.manifest); verificar se algum antivírus/EDR está bloqueando o driver",
            1275 => "driver bloqueado por política do sistema (ex: Driver Signature Enforcement/Secure Boot)",
            577 => "assinatura do driver inválida ou não confiável nesse Windows",
            1058 => "driver ainda descarregando de um handle fechado há pouco (corrida de reconexão rápida) -- persistiu mesmo após retry",
            _ => "erro não mapeado -- não é claramente falta de admin nem driver ausente",
        };
    }

    /// <summary>
    /// Calls WinDivertNative.Open up to maxAttempts times and sleeps delayMs between tries on the
    /// calling thread. With the defaults that is 12 tries and 11 sleeps of 400 ms, about 4.4 s.
    /// Every handle returned has been through TuneQueueParams. Only a final error of 1058 triggers
    /// a driver service stop and one more attempt. Every other failure ends in InvalidHandleValue,
    /// which every caller checks.
    /// </summary>
    private nint OpenWithRetry(string filter, WinDivertNative.Layer layer, short priority, WinDivertNative.OpenFlags flags, string handleLabel, int maxAttempts = 12, int delayMs = 400)
    {
        int lastError = 0;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            nint handle = WinDivertNative.Open(filter, layer, priority, flags);
            if (handle != WinDivertNative.InvalidHandleValue)
            {
                if (attempt > 1)
                {
                    _log($"[WinDivert-reroute] handle {handleLabel} aberto na tentativa {attempt}/{maxAttempts}");
                }
                TuneQueueParams(handle, handleLabel);
                return handle;
            }
            // Read immediately after the failed Open, before logging or sleeping can overwrite the
            // thread's last error.
            lastError = Marshal.GetLastWin32Error();
            if (attempt == maxAttempts)
            {
                break;
            }
            _logQuiet($"[WinDivert-reroute] handle {handleLabel} falhou (erro {lastError}), retry {attempt}/{maxAttempts} em {delayMs}ms...");
            Thread.Sleep(delayMs);
        }
        // The final error decides the fallback. Errors other than 1058 skip straight to the
        // failure log.
        if (lastError == 1058)
        {
            _log($"[WinDivert-reroute] handle {handleLabel} ainda travado após {maxAttempts} tentativas -- tentando reset forte do serviço do driver...");
            try
            {
                WinDivertNative.StopService(3);
                Thread.Sleep(500);
                nint handle = WinDivertNative.Open(filter, layer, priority, flags);
                if (handle != WinDivertNative.InvalidHandleValue)
                {
                    _log("[WinDivert-reroute] handle " + handleLabel + " aberto após reset do serviço");
                    TuneQueueParams(handle, handleLabel);
                    return handle;
                }
                lastError = Marshal.GetLastWin32Error();
            }
            catch (Exception ex)
            {
                _log("[WinDivert-reroute] reset do serviço falhou: " + ex.Message);
            }
        }
        _log($"[WinDivert-reroute] ✗ Falha ao abrir handle {handleLabel} após {maxAttempts} tentativa(s) + reset (erro {lastError} — {DescribeWinDivertOpenError(lastError)})");
        return WinDivertNative.InvalidHandleValue;
    }

    /// <summary>
    /// Asks the driver for the maximum queue length, time and size. Any refusal or exception is
    /// logged quietly, and the handle stays usable with the driver's defaults for the parameters
    /// that failed.
    /// </summary>
    private void TuneQueueParams(nint handle, string handleLabel)
    {
        try
        {
            bool lenOk = WinDivertNative.SetParam(handle, WinDivertNative.Param.QueueLength, WinDivertNative.QueueLengthMax);
            bool timeOk = WinDivertNative.SetParam(handle, WinDivertNative.Param.QueueTime, WinDivertNative.QueueTimeMaxMs);
            bool sizeOk = WinDivertNative.SetParam(handle, WinDivertNative.Param.QueueSize, WinDivertNative.QueueSizeMax);
            if (!lenOk || !timeOk || !sizeOk)
            {
                _logQuiet($"[WinDivert-reroute] ⚠ handle {handleLabel}: SetParam parcial (len={lenOk} time={timeOk} size={sizeOk}, erro {Marshal.GetLastWin32Error()}) -- segue com defaults onde falhou");
            }
        }
        catch (Exception ex)
        {
            _logQuiet($"[WinDivert-reroute] ⚠ handle {handleLabel}: SetParam falhou ({ex.Message}) -- segue com defaults do driver");
        }
    }

    /// <summary>
    /// Builds a throwaway packet and runs HelperCalcChecksums on it once before any loop starts.
    /// Every exception is swallowed, so a failure here never stops Start.
    /// </summary>
    private static void WarmUpNativeCalls()
    {
        try
        {
            byte[] payload = new byte[32];
            byte[] packet = BuildFakeInboundPacket(16843009u, 12345, 16843009u, 54321, payload);
            WinDivertNative.Address addr = WinDivertNative.Address.ForNetworkSend(false);
            WinDivertNative.HelperCalcChecksums(packet, (uint)packet.Length, ref addr, WinDivertNative.ChecksumFlags.All);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns immediately if already running. Otherwise it does setup and launches every loop
    /// without waiting for the scorer.
    /// </summary>
    public void Start()
    {
        if (IsRunning)
        {
            return;
        }
        StartSetup();
        StartLoops();
    }

    /// <summary>
    /// Same as Start, but awaits the scorer's WaitForFirstProbeAsync(1500) between setup and
    /// launching the loops. IsRunning is already true during that wait, so a second call returns at
    /// once.
    /// </summary>
    public async Task StartAsync()
    {
        if (IsRunning)
        {
            return;
        }
        StartSetup();
        await _scorer.WaitForFirstProbeAsync(1500).ConfigureAwait(false);
        StartLoops();
    }

    /// <summary>
    /// Sets IsRunning before anything else and creates the token source the loops will use.
    /// StartLoops reads _cts.Token, so this must run first.
    /// </summary>
    private void StartSetup()
    {
        IsRunning = true;
        _cts = new CancellationTokenSource();
        WarmUpNativeCalls();
        _log("[WinDivert-reroute] Iniciando multipath (relays: " + string.Join(", ", _relayEndpoints) + ")...");
        _scorer.Start();
    }

    /// <summary>
    /// All five loops are fire-and-forget and share one token. The freeze watchdog is started with
    /// LongRunning, so its first part runs on a dedicated thread rather than the pool.
    /// </summary>
    private void StartLoops()
    {
        Task.Run(() => NetworkRerouteLoop(_cts.Token));
        Task.Run(() => ProcessWatchLoop(_cts.Token));
        Task.Run(() => RecvWatchdogLoop(_cts.Token));
        Task.Factory.StartNew(() => FreezeWatchdogLoop(_cts.Token), _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        Task.Run(() => SniffShadowLoop(_cts.Token));
    }

    /// <summary>
    /// Cancels first, so loops blocked in Recv see a cancelled token once their handle is closed
    /// under them. It then closes handles, disposes relay sockets, which ends each RelayReplyLoop,
    /// and clears the per-run maps. Known destinations, catalog routes, catalog port ranges,
    /// tracked names and relay win counts are not cleared and carry over to a later Start.
    /// </summary>
    public void Stop()
    {
        _cts?.Cancel();
        // A handle is closed by whoever takes it out of its field first, Stop or its loop's finally.
        nint networkHandle = Interlocked.Exchange(ref _networkHandle, IntPtr.Zero);
        if (networkHandle != IntPtr.Zero)
        {
            try { WinDivertNative.Close(networkHandle); } catch { }
        }
        nint shadowHandle = Interlocked.Exchange(ref _shadowHandle, IntPtr.Zero);
        if (shadowHandle != IntPtr.Zero)
        {
            try { WinDivertNative.Close(shadowHandle); } catch { }
        }
        foreach (var kv in _socketLearnHandles)
        {
            if (_socketLearnHandles.TryRemove(kv.Key, out _))
                try { WinDivertNative.Close(kv.Value); } catch { }
        }
        // Catches any handle a SocketLearnLoop stored after the enumeration above had passed.
        _socketLearnHandles.Clear();
        _scorer.Stop();
        foreach (var kv in _sessions)
        {
            try { kv.Value.Socket.Dispose(); } catch { }
        }
        _sessions.Clear();
        _ownRelayPorts.Clear();
        _trackedPids.Clear();
        _cyclingProcessNames.Clear();
        _knownPorts.Clear();
        _consecutiveEmptyByProcessName.Clear();
        IsRunning = false;
        string scoreboard = string.Join(", ", _relayWins.Select(kv => $"{kv.Key}={kv.Value}"));
        _log($"[WinDivert-reroute] Parado. Reroteados={_outRerouted}, reinjetados={_inInjected}. Placar final: {scoreboard}");
    }

    /// <summary>
    /// Every two seconds, resolves each tracked name to running processes. The first time a PID is
    /// seen, it starts that PID's socket learner and loads the name's catalog routes and port
    /// ranges. Any exception skips the rest of the pass, and the next pass retries 2 s later.
    /// </summary>
    private async Task ProcessWatchLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                foreach (string processName in _processNames.Keys)
                {
                    // Process.GetProcessesByName expects the name without its extension, so ".exe"
                    // is stripped. The dictionary key keeps the name as given.
                    string lookupName = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        ? processName.Substring(0, processName.Length - 4)
                        : processName;
                    Process[] processes = Process.GetProcessesByName(lookupName);
                    if (processes.Length == 0)
                    {
                        _consecutiveEmptyByProcessName.TryGetValue(processName, out int emptyCount);
                        emptyCount++;
                        _consecutiveEmptyByProcessName[processName] = emptyCount;
                        // With the two-second pass, the warning fires on the 5th consecutive empty
                        // pass (about 10 s), then on the 15th, 30th, 45th and so on. emptyCount*2
                        // in the message converts passes to seconds.
                        if (emptyCount == 5 || emptyCount > 5 && emptyCount % 15 == 0)
                        {
                            int totalProcesses = -1;
                            try
                            {
                                totalProcesses = Process.GetProcesses().Length;
                            }
                            catch
                            {
                            }
                            _log($"[WinDivert-reroute] ⚠ '{processName}' não encontrado há {emptyCount * 2}s consecutivos (GetProcessesByName vazio, sem exceção) -- total de processos no sistema agora: {totalProcesses}");
                        }
                    }
                    else
                    {
                        _consecutiveEmptyByProcessName.Remove(processName);
                    }

                    foreach (Process process in processes)
                    {
                        // TryAdd makes this block run once per PID until Stop. The captured copies
                        // of pid and name keep the lambda independent of loop variables.
                        if (_trackedPids.TryAdd(process.Id, 0))
                        {
                            _log($"[WinDivert-reroute] {processName} encontrado (PID {process.Id})");
                            int pid = process.Id;
                            string trackedName = processName;
                            Task.Run(() => SocketLearnLoop(pid, trackedName, ct));

                            if (_routesByProcessName.TryGetValue(processName, out var routes))
                            {
                                // Short lists are installed permanently. Longer ones go to one
                                // CycleCatalogRoutes task per name, and _cyclingProcessNames keeps
                                // a second PID of the same executable from starting another
                                // cycler.
                                if (routes.Count <= CatalogChunkSize)
                                {
                                    foreach (var route in routes)
                                    {
                                        AddCatalogRoute(route.Item1, route.Item2, route.Item3);
                                    }
                                    _log($"[WinDivert-reroute] {routes.Count} rota(s) de catálogo carregada(s) pra {processName}");
                                }
                                else if (_cyclingProcessNames.TryAdd(processName, 0))
                                {
                                    _log($"[WinDivert-reroute] {processName} tem {routes.Count} rota(s) de catálogo -- ciclando de {CatalogChunkSize} em {CatalogChunkSize} (confia principalmente em porta local + ETW)");
                                    Task.Run(() => CycleCatalogRoutes(routes, ct));
                                }
                            }
                            if (_portRangesByProcessName.TryGetValue(processName, out var portRanges))
                            {
                                foreach (var (portStart, portEnd) in portRanges)
                                {
                                    AddCatalogPortRange(portStart, portEnd);
                                }
                                _log($"[WinDivert-reroute] {portRanges.Count} faixa(s) só-porta carregada(s) pra {processName}");
                            }
                        }
                        // Each Process object is disposed after use, whether or not its PID was
                        // new.
                        process.Dispose();
                    }
                }
            }
            catch
            {
            }
            // A cancelled delay is swallowed here, so the loop ends through its while check.
            await Task.Delay(2000, ct).ContinueWith(_ => { });
        }
    }

    /// <summary>
    /// Learns which local ports the PID uses. UDP ports it already had are read from the OS table
    /// once. After that, socket BIND and CONNECT events add ports and CLOSE events remove them
    /// together with the relay session for that port. The handle is sniff-only, so the process's
    /// own sockets are not affected.
    /// </summary>
    private void SocketLearnLoop(int pid, string processName, CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return;
        }
        // The PID is baked into the driver filter, so each process gets its own socket-layer
        // handle.
        string filter = $"(event == BIND or event == CONNECT or event == CLOSE) and processId == {pid}";
        nint handle = OpenWithRetry(filter, WinDivertNative.Layer.Socket, 0, WinDivertNative.OpenFlags.Sniff | WinDivertNative.OpenFlags.RecvOnly, "SOCKET");
        if (handle == WinDivertNative.InvalidHandleValue)
        {
            return;
        }
        // OpenWithRetry can block for seconds, so cancellation is checked again before the handle
        // is published.
        if (ct.IsCancellationRequested)
        {
            try { WinDivertNative.Close(handle); } catch { }
            return;
        }
        _log($"[WinDivert-reroute] Handle SOCKET aberto (PID {pid}) — aprendendo portas...");
        _socketLearnHandles[pid] = handle;

        void DisposeEvictedSession((ushort Port, byte Protocol) key)
        {
            // Runs when eviction removes a port, tearing down that port's relay session the same
            // way a CLOSE event does. The relay port mapping goes first so the network loop stops
            // treating that socket's port as its own.
            if (_sessions.TryRemove(key.Port, out var evicted))
            {
                try { _ownRelayPorts.TryRemove((ushort)((IPEndPoint)evicted.Socket.Client.LocalEndPoint).Port, out _); } catch { }
                try { evicted.Socket.Dispose(); } catch { }
            }
        }

        // Ports bound before the handle opened produce no BIND event, so the UDP table supplies
        // them. Those entries are always stored with protocol 17.
        foreach (ushort port in GetUdpPortsForPid(pid))
        {
            if (_knownPorts.TryAdd((port, (byte)17), Stopwatch.GetTimestamp()))
            {
                _logQuiet($"[WinDivert-reroute] + porta do {processName} aprendida: UDP:{port} (já existia antes de conectar -- pega via enumeração inicial)");
            }
        }
        EvictOldestOverCapacity(_knownPorts, KnownPortsCapacity, "_knownPorts", DisposeEvictedSession);

        // Socket-layer events carry no packet data, so Recv is given an empty buffer and only the
        // address metadata is used.
        byte[] buffer = Array.Empty<byte>();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                WinDivertNative.Address addr = default;
                if (!WinDivertNative.Recv(handle, buffer, 0u, out _, ref addr))
                {
                    continue;
                }
                byte protocol = addr.Socket.Protocol;
                ushort localPort = addr.Socket.LocalPort;
                // Events with local port 0 are skipped; they have nothing the network loop could
                // match.
                if (localPort == 0)
                {
                    continue;
                }
                string protoName = protocol == 17 ? "UDP" : protocol.ToString();
                // Only a CLOSE for a port that was actually known removes a session. A CLOSE for
                // an unknown port changes nothing.
                if (addr.GetEventType() == WinDivertNative.EventType.SocketClose)
                {
                    if (_knownPorts.TryRemove((localPort, protocol), out _))
                    {
                        _logQuiet($"[WinDivert-reroute] - porta do {processName} fechada: {protoName}:{localPort}");
                        if (_sessions.TryRemove(localPort, out var closedSession))
                        {
                            try { _ownRelayPorts.TryRemove((ushort)((IPEndPoint)closedSession.Socket.Client.LocalEndPoint).Port, out _); } catch { }
                            try { closedSession.Socket.Dispose(); } catch { }
                        }
                    }
                }
                else if (_knownPorts.TryAdd((localPort, protocol), Stopwatch.GetTimestamp()))
                {
                    // Eviction runs only when a port is new, since only then can the count grow.
                    _logQuiet($"[WinDivert-reroute] + porta do {processName} aprendida: {protoName}:{localPort}");
                    EvictOldestOverCapacity(_knownPorts, KnownPortsCapacity, "_knownPorts", DisposeEvictedSession);
                }
            }
        }
        catch (Exception ex)
        {
            _log("[WinDivert-reroute] Erro no loop SOCKET: " + ex.Message);
        }
        finally
        {
            // If Stop already took the handle out of the map, Stop closes it and this finally does
            // not.
            if (_socketLearnHandles.TryRemove(pid, out _))
                WinDivertNative.Close(handle);
        }
    }

    /// <summary>
    /// Returns the local UDP ports of every IPv4 row owned by pid, in host order. On any sizing or
    /// query failure it returns an empty or partial list instead of throwing.
    /// </summary>
    private static List<ushort> GetUdpPortsForPid(int pid)
    {
        var ports = new List<ushort>();
        int size = 0;
        // Size probe with a null buffer: the call fails but writes the needed byte count into
        // size.
        GetExtendedUdpTable(IntPtr.Zero, ref size, true, AfInet, UdpTableOwnerPid, 0u);
        if (size <= 0)
        {
            return ports;
        }
        nint table = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedUdpTable(table, ref size, true, AfInet, UdpTableOwnerPid, 0u) != 0u)
            {
                return ports;
            }
            // The table starts with a DWORD row count followed by fixed-size rows, which is why
            // the rows begin 4 bytes in.
            int rowCount = Marshal.ReadInt32(table);
            int rowSize = Marshal.SizeOf<MibUdpRowOwnerPid>();
            nint firstRow = IntPtr.Add(table, 4);
            for (int i = 0; i < rowCount; i++)
            {
                var row = Marshal.PtrToStructure<MibUdpRowOwnerPid>(IntPtr.Add(firstRow, i * rowSize));
                if ((int)row.OwningPid == pid)
                {
                    // The row stores the port in network byte order in its low 16 bits, so the two
                    // bytes are swapped. Example: port 0x1F90 is stored as 0x901F and swapped back
                    // to 0x1F90.
                    ports.Add((ushort)((row.LocalPort & 0xFFu) << 8 | (row.LocalPort >> 8) & 0xFFu));
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
        return ports;
    }

    /// <summary>
    /// Captures every UDP packet in both directions through a non-sniff handle, so each captured
    /// packet is withheld until it is sent again. Non-game traffic is reinjected unchanged. Game
    /// packets are not reinjected: they are wrapped and queued to the relays, and the relays'
    /// replies are later injected by RelayReplyLoop through this same handle.
    /// </summary>
    private async Task NetworkRerouteLoop(CancellationToken ct)
    {
        nint handle = OpenWithRetry("udp", WinDivertNative.Layer.Network, 0, WinDivertNative.OpenFlags.Default, "NETWORK");
        if (handle == WinDivertNative.InvalidHandleValue)
        {
            return;
        }
        // Published so RelayReplyLoop can inject, and so Stop can close the handle to unblock
        // Recv.
        _networkHandle = handle;
        if (!WinDivertNative.SetParam(handle, WinDivertNative.Param.QueueLength, WinDivertNative.QueueLengthMax))
        {
            _log($"[WinDivert-reroute] ⚠ falha ao ajustar QueueLength (erro {Marshal.GetLastWin32Error()})");
        }
        if (!WinDivertNative.SetParam(handle, WinDivertNative.Param.QueueTime, WinDivertNative.QueueTimeMaxMs))
        {
            _log($"[WinDivert-reroute] ⚠ falha ao ajustar QueueTime (erro {Marshal.GetLastWin32Error()})");
        }
        if (!WinDivertNative.SetParam(handle, WinDivertNative.Param.QueueSize, WinDivertNative.QueueSizeMax))
        {
            _log($"[WinDivert-reroute] ⚠ falha ao ajustar QueueSize (erro {Marshal.GetLastWin32Error()})");
        }
        _log("[WinDivert-reroute] Handle NETWORK aberto (filtro largo e fixo, discriminação em userspace) -- reroteando UDP do(s) jogo(s) rastreado(s)...");
        // 65535 bytes holds any IPv4 packet, so Recv never truncates.
        byte[] buffer = new byte[65535];
        // This thread runs the whole loop, so its scheduler registration is reverted in the
        // finally.
        nint boostHandle = TryBoostCurrentThread();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                WinDivertNative.Address addr = default;
                // After Stop has closed the handle, Recv fails and the loop finds the token
                // cancelled, which ends it.
                if (!WinDivertNative.Recv(handle, buffer, 65535u, out uint readLen, ref addr))
                {
                    continue;
                }
                // Stamped for every packet, game or not, because RecvWatchdogLoop measures the
                // driver's delivery and not game traffic.
                Interlocked.Exchange(ref _lastAnyRecvTicks, Stopwatch.GetTimestamp());

                // Anything that is not parseable IPv4 UDP is reinjected untouched. Only outbound
                // ones are counted and logged.
                if (!TryParseIpv4Udp(buffer, readLen, out uint srcIp, out ushort srcPort, out uint dstIp, out ushort dstPort, out int payloadOffset, out int payloadLen))
                {
                    if (readLen >= 1u && addr.Outbound)
                    {
                        int ipVersion = buffer[0] >> 4;
                        LogThrottledQuiet(ref _nonIpv4UdpSkipped, $"[WinDivert-reroute] ⚠ pacote outbound não-IPv4 ignorado (versão IP={ipVersion}, {readLen}B) -- jogo usa IPv6 confirmado");
                    }
                    Reinject(handle, buffer, readLen, ref addr);
                }
                else if (!addr.Outbound)
                {
                    // Every inbound IPv4 UDP packet, relay replies included, refreshes the
                    // injection template and passes through.
                    _lastInboundTemplate = addr;
                    Reinject(handle, buffer, readLen, ref addr);
                }
                else if (_ownRelayPorts.ContainsKey(srcPort))
                {
                    // Packets sent by our own relay sockets must go out untouched. Diverting them
                    // would feed relay traffic back into the relay path.
                    Reinject(handle, buffer, readLen, ref addr);
                }
                else if (TryGetVoipProviderLabel(dstIp, out _))
                {
                    // Voice-provider ranges, relay addresses and port 9988 in either direction are
                    // always passed through, ahead of any tracking check.
                    Reinject(handle, buffer, readLen, ref addr);
                }
                else if (_ownInfrastructureIps.Contains(dstIp))
                {
                    Reinject(handle, buffer, readLen, ref addr);
                }
                else if (dstPort == 9988 || srcPort == 9988)
                {
                    Reinject(handle, buffer, readLen, ref addr);
                }
                else
                {
                    bool tracked = false;
                    var portKey = (srcPort, (byte)17);
                    // Each matching packet refreshes the port's or destination's activity stamp,
                    // so active entries are the last ones eviction would pick. The catalog checks
                    // are tried only when neither map matched.
                    if (_knownPorts.ContainsKey(portKey))
                    {
                        _knownPorts[portKey] = Stopwatch.GetTimestamp();
                        tracked = true;
                    }
                    var destKey = (dstIp, dstPort);
                    if (!tracked && _knownDestinations.ContainsKey(destKey))
                    {
                        _knownDestinations[destKey] = Stopwatch.GetTimestamp();
                        tracked = true;
                    }
                    // Short-circuit order: known local port, known destination, catalog route,
                    // then destination-port-only range.
                    tracked = tracked || MatchesCatalogRoute(dstIp, dstPort) || MatchesCatalogPort(dstPort);

                    if (!tracked)
                    {
                        Reinject(handle, buffer, readLen, ref addr);
                    }
                    else if (IsMulticastOrBroadcast(dstIp))
                    {
                        // Tracked multicast and broadcast packets are reinjected rather than
                        // relayed.
                        Reinject(handle, buffer, readLen, ref addr);
                    }
                    else
                    {
                        // If no session can be created, the original packet is neither reinjected
                        // nor relayed, so it is lost.
                        PortSession session = GetOrCreateSession(srcPort, srcIp, ct);
                        if (session == null)
                        {
                            LogThrottled(ref _relaySendErrors, $"[WinDivert-reroute] ⚠ não consegui criar sessão de relay pra porta {srcPort}");
                        }
                        else
                        {
                            long now = Stopwatch.GetTimestamp();
                            Interlocked.Increment(ref session.OutboundCount);
                            // CompareExchange against 0 records the first outbound stamp only once
                            // per session.
                            Interlocked.CompareExchange(ref session.FirstOutboundTicks, now, 0L);
                            Interlocked.Exchange(ref session.LastOutboundTicks, now);
                            // Re-arms the outbound silence log now that the game is sending again.
                            session.OutboundSilenceLogged = false;
                            byte[] wrapped = WrapForRelay(dstIp, dstPort, buffer, payloadOffset, payloadLen);
                            // Only the wrapping happens on this thread. Encryption and sending run
                            // in the session's consumer, so a slow send never blocks Recv.
                            EnqueueOutboundWork(session, new OutboundWorkItem(wrapped, dstIp, dstPort, srcPort, payloadLen));
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log("[WinDivert-reroute] Erro no loop NETWORK: " + ex.Message);
        }
        finally
        {
            // The revert and flag reset happen on the same thread that registered, so the
            // thread-static flag is cleared for that thread.
            if (boostHandle != IntPtr.Zero)
            {
                try { AvRevertMmThreadCharacteristics(boostHandle); } catch { }
                _threadAlreadyBoosted = false;
            }
            if (Interlocked.CompareExchange(ref _networkHandle, IntPtr.Zero, handle) == handle)
                WinDivertNative.Close(handle);
        }
    }

    /// <summary>
    /// Builds metrics.log inside a folder under local application data. A failure to create the
    /// folder is ignored, and WriteMetric then fails quietly too.
    /// </summary>
    private static string BuildMetricsLogPath()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorneTix");
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch
        {
        }
        return Path.Combine(dir, "metrics.log");
    }

    /// <summary>
    /// Appends one local-time-stamped line per call. Any IO error drops that line silently.
    /// </summary>
    private static void WriteMetric(string line)
    {
        try
        {
            File.AppendAllText(_metricsLogPath, $"{DateTime.Now:HH:mm:ss} {line}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Diagnostic copy of UDP traffic from a sniff, receive-only handle at lower priority, so it
    /// cannot hold up packets. It uses the driver's kernel timestamps to find gaps of 3 s or more
    /// on game ports and on our relay sockets. If the handle cannot be opened, rerouting goes on
    /// without it.
    /// </summary>
    private async Task SniffShadowLoop(CancellationToken ct)
    {
        nint handle = OpenWithRetry("udp", WinDivertNative.Layer.Network, -100, WinDivertNative.OpenFlags.Sniff | WinDivertNative.OpenFlags.RecvOnly, "sombra");
        if (handle == WinDivertNative.InvalidHandleValue)
        {
            _logQuiet("[WinDivert-sniff] diagnóstico desativado, reroteamento normal não é afetado");
            return;
        }
        _shadowHandle = handle;
        if (!WinDivertNative.SetParam(handle, WinDivertNative.Param.QueueLength, WinDivertNative.QueueLengthMax))
        {
            _log($"[WinDivert-sniff] ⚠ falha ao ajustar QueueLength (erro {Marshal.GetLastWin32Error()})");
        }
        if (!WinDivertNative.SetParam(handle, WinDivertNative.Param.QueueTime, WinDivertNative.QueueTimeMaxMs))
        {
            _log($"[WinDivert-sniff] ⚠ falha ao ajustar QueueTime (erro {Marshal.GetLastWin32Error()})");
        }
        if (!WinDivertNative.SetParam(handle, WinDivertNative.Param.QueueSize, WinDivertNative.QueueSizeMax))
        {
            _log($"[WinDivert-sniff] ⚠ falha ao ajustar QueueSize (erro {Marshal.GetLastWin32Error()})");
        }
        // The kernel timestamps are performance-counter ticks. Stopwatch.Frequency is only a
        // fallback if the query reports no frequency.
        QueryPerformanceFrequency(out long qpcFrequency);
        double frequency = qpcFrequency > 0L ? qpcFrequency : Stopwatch.Frequency;
        byte[] buffer = new byte[65535];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                WinDivertNative.Address addr = default;
                if (!WinDivertNative.Recv(handle, buffer, (uint)buffer.Length, out uint readLen, ref addr)
                    || !TryParseIpv4Udp(buffer, readLen, out _, out ushort srcPort, out _, out ushort dstPort, out _, out _))
                {
                    continue;
                }

                bool isRelaySocket = false;
                ushort gamePort;
                bool isOutbound;
                ushort trackedPort;
                // Classification order: a game port as source (outbound), a game port as
                // destination (inbound), a relay socket port as source, then as destination. Relay
                // sockets are tracked under their own port but reported with the game port they
                // serve.
                if (_knownPorts.ContainsKey((srcPort, (byte)17)))
                {
                    gamePort = srcPort;
                    isOutbound = true;
                    trackedPort = gamePort;
                }
                else if (_knownPorts.ContainsKey((dstPort, (byte)17)))
                {
                    gamePort = dstPort;
                    isOutbound = false;
                    trackedPort = gamePort;
                }
                else if (_ownRelayPorts.TryGetValue(srcPort, out ushort relayGamePortOut))
                {
                    isRelaySocket = true;
                    gamePort = relayGamePortOut;
                    isOutbound = true;
                    trackedPort = srcPort;
                }
                else if (_ownRelayPorts.TryGetValue(dstPort, out ushort relayGamePortIn))
                {
                    isRelaySocket = true;
                    gamePort = relayGamePortIn;
                    isOutbound = false;
                    trackedPort = dstPort;
                }
                else
                {
                    continue;
                }

                if (isOutbound)
                {
                    Interlocked.Increment(ref _sniffOutboundCount);
                }
                else
                {
                    Interlocked.Increment(ref _sniffInboundCount);
                }
                // Status is logged on the first counted packet and every 2000th after it.
                if ((_sniffOutboundCount + _sniffInboundCount) % 2000 == 1)
                {
                    _logQuiet($"[WinDivert-sniff] status: saída(por srcPort)={_sniffOutboundCount} entrada(por dstPort)={_sniffInboundCount} -- se saída ficar sempre em 0 com jogo ativo, é bug no filtro do sniff, não ausência real de tráfego");
                }

                long timestamp = addr.Timestamp;
                // GetOrAdd stores and returns the current timestamp on a port's first packet, so
                // previous equals timestamp and no gap is computed. Repeated identical timestamps
                // are skipped the same way.
                long previous = _sniffLastTicks.GetOrAdd(trackedPort, timestamp);
                _sniffLastTicks[trackedPort] = timestamp;
                if (previous == timestamp)
                {
                    continue;
                }
                // Example: with a frequency of 10,000,000, a difference of 32,000,000 ticks is
                // 3200 ms and gets logged; 25,000,000 ticks is 2500 ms and is skipped.
                double gapMs = (timestamp - previous) * 1000d / frequency;
                if (gapMs < 3000d)
                {
                    continue;
                }
                if (isRelaySocket)
                {
                    _logQuiet($"[WinDivert-sniff] ⚠⚠ GAP NA PONTA 2 -- socket do NOSSO relay (porta do jogo {gamePort}, socket relay :{trackedPort}): {gapMs:F0}ms sem pacote no driver ({(addr.Outbound ? "saindo pro relay" : "chegando do relay")}) -- timestamp vem do KERNEL, direto na camada de rede local, ANTES de sair de verdade pra internet. Se isso disparar junto com o SILÊNCIO BRUTO, o bloqueio é LOCAL (afeta jogo e relay igual); se o SILÊNCIO disparar e ISSO aqui ficar limpo, o pacote sai normal daqui mas se perde no caminho até o relay ou na volta.");
                }
                else
                {
                    _logQuiet($"[WinDivert-sniff] ⚠⚠ GAP NO HANDLE SOMBRA (porta {gamePort}): {gapMs:F0}ms sem pacote no driver ({(addr.Outbound ? "OUT" : "IN")}) -- timestamp vem do KERNEL, independente da nossa thread; se bater com SILÊNCIO DE SAÍDA/ENTRADA, é driver/rede; se esse aqui ficar limpo, é nossa thread atrasada");
                }
            }
        }
        finally
        {
            if (Interlocked.CompareExchange(ref _shadowHandle, IntPtr.Zero, handle) == handle)
                WinDivertNative.Close(handle);
        }
    }

    /// <summary>
    /// Every 500 ms, compares the time since the network loop's last Recv against a 3 s threshold.
    /// While a stall lasts, it records how late its own timer fired. On recovery, a maximum
    /// lateness over 500 ms blames the whole process or machine, and anything less blames the
    /// driver queue.
    /// </summary>
    private async Task RecvWatchdogLoop(CancellationToken ct)
    {
        _watchdogLastTickTicks = Stopwatch.GetTimestamp();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(WatchdogIntervalMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            long now = Stopwatch.GetTimestamp();
            // Lateness is the measured interval minus 500, floored at 0. Example: a tick that
            // arrives 1200 ms after the previous one gives 700 ms.
            long ownDelayMs = (now - _watchdogLastTickTicks) * 1000L / Stopwatch.Frequency - WatchdogIntervalMs;
            if (ownDelayMs < 0L)
            {
                ownDelayMs = 0L;
            }
            _watchdogLastTickTicks = now;
            long lastRecv = Interlocked.Read(ref _lastAnyRecvTicks);
            if (lastRecv == 0L)
            {
                continue;
            }
            long sinceRecvMs = (now - lastRecv) * 1000L / Stopwatch.Frequency;
            // The stall start is taken from the last Recv stamp, not from detection, so the
            // recovery duration counts the full silence.
            if (sinceRecvMs >= WatchdogStallThresholdMs)
            {
                if (!_watchdogStallActive)
                {
                    _watchdogStallActive = true;
                    _watchdogStallStartTicks = lastRecv;
                    _watchdogMaxOwnDelayMs = ownDelayMs;
                    _log($"[WinDivert-watchdog] ⚠ WinDivertRecv sem devolver NENHUM pacote UDP há {sinceRecvMs}ms -- vigiando se é o driver ou a máquina toda...");
                }
                else if (ownDelayMs > _watchdogMaxOwnDelayMs)
                {
                    _watchdogMaxOwnDelayMs = ownDelayMs;
                }
            }
            else if (_watchdogStallActive)
            {
                long stallMs = (now - _watchdogStallStartTicks) * 1000L / Stopwatch.Frequency;
                string suspicion = _watchdogMaxOwnDelayMs > 500
                    ? $"SUSPEITA: processo/máquina travou junto (nosso heartbeat próprio, que não depende do WinDivert, atrasou até {_watchdogMaxOwnDelayMs}ms)"
                    : $"SUSPEITA: driver WinDivert / fila do kernel especificamente (nosso heartbeat próprio nunca atrasou mais que {_watchdogMaxOwnDelayMs}ms durante o travamento)";
                _log($"[WinDivert-watchdog] ✓ Recv voltou a devolver pacote depois de {stallMs}ms parado — {suspicion}");
                _watchdogStallActive = false;
                _watchdogMaxOwnDelayMs = 0L;
            }
        }
    }

    /// <summary>
    /// Every 2 s, checks how long ago any log line was written through this instance's wrapped
    /// loggers. At 15 s or more it writes one diagnostic dump and re-arms once recent activity is
    /// seen again. The dump itself goes through _logQuiet and refreshes the stamp, so a freeze that
    /// continues produces a new dump about every 15 s.
    /// </summary>
    private async Task FreezeWatchdogLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(FreezeCheckIntervalMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            long now = Stopwatch.GetTimestamp();
            long lastActivity = Interlocked.Read(ref _lastLogActivityTicks);
            long idleMs = (now - lastActivity) * 1000L / Stopwatch.Frequency;
            if (idleMs >= FreezeThresholdMs)
            {
                if (!_freezeDumpFired)
                {
                    _freezeDumpFired = true;
                    EmitFreezeDiagnostic(idleMs);
                }
            }
            else
            {
                _freezeDumpFired = false;
            }
        }
    }

    /// <summary>
    /// Gathers thread-pool availability, GC numbers and OS thread counts by state and by wait
    /// reason. If gathering throws, a short report with the exception message is used instead. The
    /// report goes to the quiet log and to a timestamped file in a Config folder under the
    /// application base directory, and failures of either output are swallowed.
    /// </summary>
    private void EmitFreezeDiagnostic(long idleMs)
    {
        string report;
        try
        {
            ThreadPool.GetAvailableThreads(out int freeWorkers, out int freeIo);
            ThreadPool.GetMaxThreads(out int maxWorkers, out int maxIo);
            var sb = new StringBuilder();
            sb.AppendLine($"[WinDivert-freeze] ⚠⚠⚠ NENHUMA linha de log escrita há {idleMs}ms -- processo possivelmente travado. Diagnóstico em {DateTime.Now:yyyy-MM-dd HH:mm:ss}:");
            sb.AppendLine($"  threadPool: workers_livres={freeWorkers}/{maxWorkers} io_livres={freeIo}/{maxIo}");
            sb.AppendLine($"  GC: heap={GC.GetTotalMemory(false) / 1024L / 1024L}MB gc0/1/2={GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}");
            using (Process current = Process.GetCurrentProcess())
            {
                var threads = current.Threads.Cast<ProcessThread>().ToList();
                sb.AppendLine($"  OS threads no processo: {threads.Count}");
                var byState = threads
                    .GroupBy(t => SafeThreadState(t))
                    .OrderByDescending(g => g.Count())
                    .Select(g => $"{g.Key}={g.Count()}");
                sb.AppendLine($"  por estado: {string.Join(", ", byState)}");
                var byWaitReason = threads
                    .Where(t => SafeThreadState(t) == "Wait")
                    .GroupBy(t => SafeWaitReason(t))
                    .OrderByDescending(g => g.Count())
                    .Select(g => $"{g.Key}={g.Count()}");
                sb.AppendLine($"  motivos de espera (threads em Wait): {string.Join(", ", byWaitReason)}");
                report = sb.ToString();
            }
        }
        catch (Exception ex)
        {
            report = $"[WinDivert-freeze] ⚠⚠⚠ NENHUMA linha de log escrita há {idleMs}ms -- tentativa de diagnóstico falhou: {ex.Message}";
        }
        try
        {
            _logQuiet(report);
        }
        catch
        {
        }
        try
        {
            string configDir = Path.Combine(AppContext.BaseDirectory, "Config");
            Directory.CreateDirectory(configDir);
            File.AppendAllText(Path.Combine(configDir, $"freeze-dump-{DateTime.Now:yyyyMMdd-HHmmss}.txt"), report);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reading ThreadState can throw once a thread has exited. A fixed label replaces it so one
    /// vanished thread cannot abort the dump.
    /// </summary>
    private static string SafeThreadState(ProcessThread t)
    {
        try
        {
            return t.ThreadState.ToString();
        }
        catch
        {
            return "desconhecido";
        }
    }

    /// <summary>
    /// WaitReason throws for threads not in Wait and can throw for threads that have exited. Both
    /// cases fall back to a label.
    /// </summary>
    private static string SafeWaitReason(ProcessThread t)
    {
        try
        {
            return t.WaitReason.ToString();
        }
        catch
        {
            return "n/d";
        }
    }

    /// <summary>
    /// Called only from the network loop. The single writer there is what makes the lazy channel
    /// creation and SingleWriter valid. The consumer is started on demand and exits when the queue
    /// drains.
    /// </summary>
    private void EnqueueOutboundWork(PortSession session, OutboundWorkItem item)
    {
        if (session.OutboundQueue == null)
        {
            // DropOldest keeps the newest packets when the consumer falls behind. The callback
            // counts each dropped item and opens an overflow episode.
            session.OutboundQueue = Channel.CreateBounded<OutboundWorkItem>(
                new BoundedChannelOptions(OutboundQueueCapacity)
                {
                    SingleReader = true,
                    SingleWriter = true,
                    FullMode = BoundedChannelFullMode.DropOldest,
                },
                droppedItem => OnOutboundItemDropped(session, droppedItem));
        }
        // In DropOldest mode TryWrite succeeds even when the queue is full, evicting the oldest
        // item first.
        session.OutboundQueue.Writer.TryWrite(item);
        // The CAS from 0 to 1 lets only one consumer run per session at a time.
        if (Interlocked.CompareExchange(ref session.OutboundConsumerRunning, 1, 0) == 0)
        {
            Task.Run(() => OutboundConsumerLoop(session));
        }
    }

    /// <summary>
    /// Counts the drop both in the session total and in the current episode. The CAS makes only the
    /// first drop of an episode log the warning.
    /// </summary>
    private void OnOutboundItemDropped(PortSession session, OutboundWorkItem dropped)
    {
        Interlocked.Increment(ref session.OutboundDroppedCount);
        Interlocked.Increment(ref session.OutboundOverflowEpisodeDropped);
        if (Interlocked.CompareExchange(ref session.OutboundOverflowActive, 1, 0) == 0)
        {
            _log($"[WinDivert-reroute] ⚠⚠ FILA DE SAÍDA ESTOUROU na porta {dropped.SrcPort} (capacidade {OutboundQueueCapacity}) -- descartando o(s) pacote(s) mais antigo(s) pra não acumular atraso de fila. Total descartado nessa sessão até agora: {session.OutboundDroppedCount}");
        }
    }

    /// <summary>
    /// Drains the session queue without waiting. Each item is encrypted once, and the same
    /// ciphertext goes to every relay currently chosen, so the relays race and RelayReplyLoop keeps
    /// the first reply. A failure on one item is logged and the loop moves on to the next.
    /// </summary>
    private async Task OutboundConsumerLoop(PortSession session)
    {
        TryBoostCurrentThread();
        ChannelReader<OutboundWorkItem> reader = session.OutboundQueue.Reader;
        try
        {
            while (reader.TryRead(out OutboundWorkItem item))
            {
                try
                {
                    byte[] encrypted = EncryptForRelay(item.Wrapped);
                    long lastRaw = Interlocked.Read(ref session.LastRawRecvTicks);
                    long sinceRawMs = lastRaw == 0L
                        ? (Stopwatch.GetTimestamp() - session.CreatedTicks) * 1000L / Stopwatch.Frequency
                        : (Stopwatch.GetTimestamp() - lastRaw) * 1000L / Stopwatch.Frequency;
                    // The wider host list, which includes an emergency backup, is used while an
                    // inbound silence is being reported, or once 400 ms pass without any raw
                    // datagram. Before the first raw datagram, the time since session creation is
                    // used instead.
                    List<string> activeHosts = session.SilenceLogged || sinceRawMs >= FastEmergencyGapMs
                        ? _scorer.GetActiveRelayHostsWithEmergencyBackup()
                        : _scorer.GetActiveRelayHosts();
                    var targets = _relayEndpoints.Where(e => activeHosts.Contains(e.Address.ToString())).ToList();
                    if (targets.Count == 0)
                    {
                        LogThrottled(ref _relaySendErrors, $"[WinDivert-reroute] ⚠ pacote da porta {item.SrcPort} descartado: nenhum relay ativo no momento");
                        continue;
                    }
                    // A SendTo exception stops the remaining targets for this item and skips its
                    // counters. The catch below logs it.
                    foreach (IPEndPoint target in targets)
                    {
                        session.Socket.Client.SendTo(encrypted, SocketFlags.None, _relaySocketAddresses[target]);
                    }
                    int total = Interlocked.Increment(ref _outRerouted);
                    Capture.AddOut(item.PayloadLen);
                    if (total % 100 == 1)
                    {
                        string via = string.Join(",", targets.Select(e => e.Address.ToString()));
                        _logQuiet($"[WinDivert-reroute] OUT rerroteado {item.SrcPort}->{new IPAddress(BitConverter.GetBytes(item.DstIp))}:{item.DstPort} ({item.PayloadLen}B) via [{via}] — total={total}");
                    }
                }
                catch (Exception ex)
                {
                    LogThrottled(ref _relaySendErrors, $"[WinDivert-reroute] ⚠ falha ao mandar pro relay (porta {item.SrcPort}): {ex.Message}");
                }
            }
        }
        finally
        {
            if (Interlocked.CompareExchange(ref session.OutboundOverflowActive, 0, 1) == 1)
            {
                long droppedInEpisode = Interlocked.Exchange(ref session.OutboundOverflowEpisodeDropped, 0L);
                _log($"[WinDivert-reroute] ✓ fila de saída normalizou (drenou) depois de descartar {droppedInEpisode} pacote(s) nessa rajada");
            }
            // The flag is cleared before the queue is checked again. An item written between the
            // last TryRead and the clear is then either seen here or starts its own consumer in
            // EnqueueOutboundWork, and is never stranded.
            Interlocked.Exchange(ref session.OutboundConsumerRunning, 0);
            if (session.OutboundQueue.Reader.TryPeek(out _) && Interlocked.CompareExchange(ref session.OutboundConsumerRunning, 1, 0) == 0)
            {
                Task.Run(() => OutboundConsumerLoop(session));
            }
        }
    }

    /// <summary>
    /// Returns the session for a game local port, creating it on first use. A new session binds an
    /// ephemeral relay socket and starts its reply loop, silence watchdog and echo prober. Returns
    /// null when socket setup throws.
    /// </summary>
    private PortSession GetOrCreateSession(ushort localPort, uint localIp, CancellationToken ct)
    {
        if (_sessions.TryGetValue(localPort, out var existing))
        {
            return existing;
        }
        try
        {
            var client = new UdpClient();
            // Port 0 lets the OS choose the ephemeral port that relays reply to.
            client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            try
            {
                // Failures to set the type-of-service byte or the buffer sizes are ignored, and
                // the socket keeps its defaults.
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, DscpExpeditedForwarding);
            }
            catch
            {
            }
            try
            {
                client.Client.ReceiveBufferSize = RelaySocketBufferBytes;
                client.Client.SendBufferSize = RelaySocketBufferBytes;
            }
            catch
            {
            }
            ushort relayPort = (ushort)((IPEndPoint)client.Client.LocalEndPoint).Port;
            var session = new PortSession
            {
                Socket = client,
                LocalIp = localIp,
                CreatedTicks = Stopwatch.GetTimestamp(),
            };
            // If an entry for the port already exists, the new socket is disposed and the existing
            // session, or null if it has since vanished, is returned, so one port never has two
            // relay sockets.
            if (!_sessions.TryAdd(localPort, session))
            {
                client.Dispose();
                return _sessions.TryGetValue(localPort, out var winner) ? winner : null;
            }
            // Registered only after the session is stored. From then on, the network loop passes
            // this socket's packets through and the sniff loop attributes them to the game port.
            _ownRelayPorts.TryAdd(relayPort, localPort);
            string hosts = string.Join(",", _scorer.GetActiveRelayHosts());
            _logQuiet($"[WinDivert-reroute] + sessão de relay dedicada criada pra porta local {localPort} (socket efêmero :{relayPort}) via [{hosts}]");
            Task.Run(() => RelayReplyLoop(localPort, session, ct));
            Task.Run(() => InboundSilenceWatchdog(localPort, session, ct));
            Task.Run(() => EchoProbeLoop(localPort, session, ct));
            return session;
        }
        catch (Exception ex)
        {
            _log($"[WinDivert-reroute] ⚠ falha ao criar sessão pra porta {localPort}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Recalculates checksums and sends the packet back along the same path it was captured from. A
    /// failed send is only logged, so that packet is lost.
    /// </summary>
    private void Reinject(nint handle, byte[] packet, uint len, ref WinDivertNative.Address addr)
    {
        WinDivertNative.HelperCalcChecksums(packet, len, ref addr, WinDivertNative.ChecksumFlags.All);
        if (!WinDivertNative.Send(handle, packet, len, out _, ref addr))
        {
            LogThrottled(ref _reinjectErrors, $"[WinDivert-reroute] ⚠ falha ao reinjetar pacote passthrough (erro {Marshal.GetLastWin32Error()})");
        }
    }

    /// <summary>
    /// Two differently seeded HashCode chains over the routing fields and every payload byte make a
    /// 64-bit value: high in the upper 32 bits, low in the lower. HashCode is seeded per process,
    /// so these values mean something only within this run.
    /// </summary>
    private static long HashPayload(ushort localPort, uint destIp, ushort destPort, byte[] payload)
    {
        int high = HashCode.Combine(localPort, destIp, destPort, payload.Length);
        int low = HashCode.Combine(payload.Length, destPort, destIp, localPort, 0x9E3779B9u);
        foreach (byte value in payload)
        {
            high = HashCode.Combine(high, value);
            low = HashCode.Combine(low, (byte)(value ^ 0xFF));
        }
        return (long)high << 32 | (uint)low;
    }

    /// <summary>
    /// Drops a reply identical in source, port and payload to one seen less than 500 ms ago.
    /// Example: a reply from relay A at t=1000 is kept, the same bytes from relay B at t=1030 are
    /// dropped, and the same bytes again at t=1600 are kept. Expired entries are pruned only when
    /// the map exceeds 500, and only this session's reply loop touches the map.
    /// </summary>
    private bool IsDuplicateReply(PortSession session, ushort localPort, uint destIp, ushort destPort, byte[] payload)
    {
        long hash = HashPayload(localPort, destIp, destPort, payload);
        long now = Environment.TickCount64;
        Dictionary<long, long> seen = session.SeenReplyHashes;
        if (seen.TryGetValue(hash, out long seenAt) && now - seenAt < ReplyDedupWindowMs)
        {
            return true;
        }
        // Duplicates do not refresh the stamp. The window runs from the last copy that was
        // accepted.
        seen[hash] = now;
        if (seen.Count > 500)
        {
            foreach (long expired in seen.Where(kv => now - kv.Value > ReplyDedupWindowMs).Select(kv => kv.Key).ToList())
            {
                seen.Remove(expired);
            }
        }
        return false;
    }

    /// <summary>
    /// Tracks the highest sequence number seen and the numbers skipped below it. It runs only when
    /// a non-duplicate reply arrives, not on a timer. Once skipped numbers have been missing 40-200
    /// ms, it asks the relays to resend one range, from the smallest to the largest of them.
    /// </summary>
    private void TrackSeqAndMaybeRetransmit(PortSession session, uint destIp, ushort destPort, uint seq)
    {
        long now = Stopwatch.GetTimestamp();
        long highest = Interlocked.Read(ref session.HighestSeqSeen);
        // The first reply only sets the baseline. No gap can be measured before it.
        if (highest < 0L)
        {
            Interlocked.Exchange(ref session.HighestSeqSeen, seq);
        }
        else if (seq <= (uint)highest)
        {
            // A late or reordered number fills its hole, so it is not requested again.
            session.MissingSeqs.TryRemove(seq, out _);
        }
        else if (seq > (uint)highest + 1u)
        {
            // Example: highest 10 and seq 14 give a gap of 3. Numbers 11, 12 and 13 are recorded
            // as missing from now, and highest becomes 14.
            uint gap = seq - (uint)highest - 1u;
            if (gap > MaxSeqGapToTrack)
            {
                LogThrottledQuiet(ref _seqGapTooLarge, $"[WinDivert-reroute] [seq] salto anormal de {gap} pacotes (highest={highest}, seq={seq}) -- não rastreado individualmente, provável dessincronia de seq entre pernas/relay reiniciado, não perda real de rede");
            }
            else
            {
                for (uint missing = (uint)highest + 1u; missing < seq; missing++)
                {
                    session.MissingSeqs.TryAdd(missing, now);
                }
            }
            Interlocked.Exchange(ref session.HighestSeqSeen, seq);
        }
        else
        {
            Interlocked.Exchange(ref session.HighestSeqSeen, seq);
        }

        if (session.MissingSeqs.IsEmpty)
        {
            return;
        }
        uint? rangeStart = null;
        uint? rangeEnd = null;
        // One pass gives up on entries 200 ms or older and collects the bounds of those aged 40 ms
        // or more. Younger entries wait for a later reply.
        foreach (var kv in session.MissingSeqs)
        {
            long ageMs = (now - kv.Value) * 1000L / Stopwatch.Frequency;
            if (ageMs >= RetxGiveUpMs)
            {
                session.MissingSeqs.TryRemove(kv.Key, out _);
            }
            else if (ageMs >= RetxDebounceMs)
            {
                if (!rangeStart.HasValue || kv.Key < rangeStart.Value)
                {
                    rangeStart = kv.Key;
                }
                if (!rangeEnd.HasValue || kv.Key > rangeEnd.Value)
                {
                    rangeEnd = kv.Key;
                }
            }
        }
        if (!rangeStart.HasValue)
        {
            return;
        }
        // A first request is never throttled. After that, at most one request goes out per 40 ms
        // per session.
        long lastRetx = Interlocked.Read(ref session.LastRetxSentTicks);
        long sinceRetxMs = lastRetx == 0L ? long.MaxValue : (now - lastRetx) * 1000L / Stopwatch.Frequency;
        if (sinceRetxMs < RetxDebounceMs)
        {
            return;
        }
        SendRetransmitRequest(session, destIp, destPort, rangeStart.Value, rangeEnd.Value);
        Interlocked.Exchange(ref session.LastRetxSentTicks, now);
    }

    /// <summary>
    /// The 20-byte request holds the game server address bytes as in the packet, then the port, the
    /// retransmit value, the client id and the first and last sequence numbers, all big-endian. It
    /// is encrypted once and sent to every active relay (without the emergency backup list). A
    /// failure is logged and not retried.
    /// </summary>
    private void SendRetransmitRequest(PortSession session, uint destIp, ushort destPort, uint rangeStart, uint rangeEnd)
    {
        try
        {
            byte[] request = new byte[20];
            Array.Copy(BitConverter.GetBytes(destIp), 0, request, 0, 4);
            request[4] = (byte)(destPort >> 8);
            request[5] = (byte)(destPort & 0xFF);
            request[6] = (byte)(RetxMagic >> 8);
            request[7] = (byte)(RetxMagic & 0xFF);
            request[8] = (byte)(_clientId >> 24);
            request[9] = (byte)(_clientId >> 16);
            request[10] = (byte)(_clientId >> 8);
            request[11] = (byte)(_clientId & 0xFFu);
            request[12] = (byte)(rangeStart >> 24);
            request[13] = (byte)(rangeStart >> 16);
            request[14] = (byte)(rangeStart >> 8);
            request[15] = (byte)(rangeStart & 0xFFu);
            request[16] = (byte)(rangeEnd >> 24);
            request[17] = (byte)(rangeEnd >> 16);
            request[18] = (byte)(rangeEnd >> 8);
            request[19] = (byte)(rangeEnd & 0xFFu);
            byte[] encrypted = EncryptForRelay(request);
            List<string> activeHosts = _scorer.GetActiveRelayHosts();
            foreach (IPEndPoint target in _relayEndpoints.Where(e => activeHosts.Contains(e.Address.ToString())).ToList())
            {
                session.Socket.Client.SendTo(encrypted, SocketFlags.None, _relaySocketAddresses[target]);
            }
            LogThrottledQuiet(ref _retxSentCount, $"[WinDivert-reroute] [retx] pedido de reenvio seq {rangeStart}..{rangeEnd}");
        }
        catch (Exception ex)
        {
            LogThrottled(ref _relaySendErrors, "[WinDivert-reroute] ⚠ falha ao mandar pedido de retransmissão: " + ex.Message);
        }
    }

    /// <summary>
    /// Echo request layout: six zero bytes where the address and port would be, the echo value and
    /// the big-endian client id, with no payload.
    /// </summary>
    private byte[] BuildEchoRequest()
    {
        return new byte[]
        {
            0, 0, 0, 0, 0, 0,
            (byte)(EchoMagic >> 8), (byte)(EchoMagic & 0xFF),
            (byte)(_clientId >> 24), (byte)(_clientId >> 16), (byte)(_clientId >> 8), (byte)(_clientId & 0xFFu),
        };
    }

    /// <summary>
    /// Every 15 s, sends an encrypted echo request to the first active relay that matches a
    /// configured endpoint. Sending starts only after the session has received at least one raw
    /// datagram. The loop ends when its session is removed or replaced.
    /// </summary>
    private async Task EchoProbeLoop(ushort localPort, PortSession session, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(EchoIntervalMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // A reference check, so a newer session created for the same port does not keep this
            // older loop alive.
            if (!_sessions.TryGetValue(localPort, out var current) || !ReferenceEquals(current, session))
            {
                break;
            }
            if (Interlocked.Read(ref session.RawRecvCount) == 0L)
            {
                continue;
            }
            List<string> activeHosts = _scorer.GetActiveRelayHosts();
            if (activeHosts.Count == 0)
            {
                LogThrottled(ref _echoDiagErrors, $"[WinDivert-reroute] [eco] porta {localPort}: sem relay ativo ainda, pulando tick");
                continue;
            }
            // Only the first active host gets echoes, so the observed external address always
            // comes from one relay's point of view.
            IPEndPoint endpoint = _relayEndpoints.FirstOrDefault(e => e.Address.ToString() == activeHosts[0]);
            if (endpoint == null)
            {
                LogThrottled(ref _echoDiagErrors, $"[WinDivert-reroute] [eco] porta {localPort}: host ativo '{activeHosts[0]}' não bateu com nenhum _relayEndpoints ({string.Join(",", _relayEndpoints.Select(e => e.Address.ToString()))})");
                continue;
            }
            if (!_relaySocketAddresses.TryGetValue(endpoint, out SocketAddress socketAddress))
            {
                LogThrottled(ref _echoDiagErrors, $"[WinDivert-reroute] [eco] porta {localPort}: endpoint {endpoint} sem SocketAddress cacheado");
                continue;
            }
            try
            {
                byte[] encrypted = EncryptForRelay(BuildEchoRequest());
                _echoSentTicks[localPort] = Stopwatch.GetTimestamp();
                session.Socket.Client.SendTo(encrypted, SocketFlags.None, socketAddress);
            }
            catch (Exception ex)
            {
                LogThrottled(ref _echoDiagErrors, $"[WinDivert-reroute] [eco] porta {localPort}: falha ao mandar pedido de eco: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Receives relay datagrams for one session. It decrypts them, keeps only this client's
    /// replies, handles echo replies, removes duplicates, tracks sequence numbers and injects the
    /// payload as a packet from the game server. The loop ends on cancellation or once the socket
    /// has been disposed by Stop, a CLOSE event or eviction. A failure on one datagram drops only
    /// that datagram.
    /// </summary>
    private async Task RelayReplyLoop(ushort localPort, PortSession session, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await session.Socket.ReceiveAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                LogThrottled(ref _relaySendErrors, $"[WinDivert-reroute] Erro recebendo do relay (porta {localPort}): {ex.Message}");
                continue;
            }

            // Raw counters are updated before decryption, so raw silence reflects bytes arriving
            // even when every datagram is later rejected.
            Interlocked.Increment(ref session.RawRecvCount);
            long rawNow = Stopwatch.GetTimestamp();
            Interlocked.CompareExchange(ref session.FirstRawRecvTicks, rawNow, 0L);
            Interlocked.Exchange(ref session.LastRawRecvTicks, rawNow);
            session.RawSilenceLogged = false;
            // Called on every datagram because after an await this loop can continue on a
            // different pool thread. The thread-static flag makes repeat calls on an already
            // registered thread cheap.
            TryBoostCurrentThread();

            try
            {
                byte[] plain = DecryptFromRelay(received.Buffer, received.Buffer.Length);
                // The 16-byte reply header must be present: an authenticated reply shorter than
                // that is dropped like one that fails decryption.
                if (plain == null || plain.Length < 16)
                {
                    LogThrottled(ref _relaySendErrors, $"[WinDivert-reroute] ⚠ falha ao decriptar resposta do relay (porta {localPort})");
                    continue;
                }
                // Reply layout: bytes 0-3 are the source address in packet byte order, 4-5 the
                // big-endian port, 6-7 the type value, 8-11 the client id and 12-15 the sequence
                // number. The payload starts at byte 16.
                byte[] srcIpBytes = { plain[0], plain[1], plain[2], plain[3] };
                uint srcIp = BitConverter.ToUInt32(srcIpBytes, 0);
                ushort srcPort = (ushort)(plain[4] << 8 | plain[5]);
                ushort magic = (ushort)(plain[6] << 8 | plain[7]);
                uint seq = (uint)plain[12] << 24 | (uint)plain[13] << 16 | (uint)plain[14] << 8 | plain[15];
                uint replyClientId = (uint)plain[8] << 24 | (uint)plain[9] << 16 | (uint)plain[10] << 8 | plain[11];
                // A relay socket can receive replies meant for other clients. Only replies
                // carrying this instance's id go on.
                if (replyClientId != _clientId)
                {
                    LogThrottledQuiet(ref _wrongClientDropped, $"[WinDivert-reroute] resposta de outro client_id descartada (porta {localPort}) -- destino compartilhado com outro jogador real");
                    continue;
                }

                // For an echo reply, the address fields carry the external address the relay
                // observed. The reply is compared with the previous one to detect a change, and
                // never injected.
                if (magic == EchoMagic)
                {
                    if (_echoSentTicks.TryRemove(localPort, out long sentTicks))
                    {
                        double rttMs = (Stopwatch.GetTimestamp() - sentTicks) * 1000d / Stopwatch.Frequency;
                        WriteMetric($"porta={localPort} eco_rtt_ms={rttMs:F0}");
                    }
                    // Packs the address into the upper bits and the port into the low 16 bits, so
                    // a single Interlocked.Exchange swaps the whole observation. The unpacking
                    // below reverses the shift and the mask.
                    long observed = (long)srcIp << 16 | srcPort;
                    long previousObserved = Interlocked.Exchange(ref session.LastEchoAddr, observed);
                    if (previousObserved == 0L)
                    {
                        _log($"[WinDivert-reroute] [eco] IP:porta externo observado na porta {localPort}: {new IPAddress(srcIpBytes)}:{srcPort} (baseline)");
                    }
                    else if (previousObserved != observed)
                    {
                        var previousIp = new IPAddress(BitConverter.GetBytes((uint)(previousObserved >> 16)));
                        ushort previousPort = (ushort)(previousObserved & 0xFFFFL);
                        _log($"[WinDivert-reroute] ⚠⚠ NAT/IP EXTERNO MUDOU na porta {localPort}: era {previousIp}:{previousPort}, agora é {new IPAddress(srcIpBytes)}:{srcPort} -- SEM reconectar. Isso é rebind de NAT/CGNAT confirmado, não bug nosso.");
                    }
                    else
                    {
                        _logQuiet($"[WinDivert-reroute] [eco] confirmado na porta {localPort}: {new IPAddress(srcIpBytes)}:{srcPort} (sem mudança)");
                    }
                    continue;
                }

                byte[] payload = new byte[plain.Length - 16];
                Array.Copy(plain, 16, payload, 0, payload.Length);
                // Deduplication runs before sequence tracking, so only the first copy of a reply
                // counts toward gaps and wins.
                if (IsDuplicateReply(session, localPort, srcIp, srcPort, payload))
                {
                    Interlocked.Increment(ref _duplicatesDropped);
                    continue;
                }
                TrackSeqAndMaybeRetransmit(session, srcIp, srcPort, seq);

                // The relay credited is the sender of the copy that survived deduplication, so it
                // was the first to deliver that reply.
                string winnerIp = received.RemoteEndPoint.Address.ToString();
                _relayWins.AddOrUpdate(winnerIp, 1, (_, v) => v + 1);
                if (_lastWinnerIp != null && _lastWinnerIp != winnerIp)
                {
                    Interlocked.Increment(ref _winnerFlips);
                }
                _lastWinnerIp = winnerIp;
                int totalWins = Interlocked.Increment(ref _totalReplyWins);
                if (totalWins % 50 == 0)
                {
                    string scoreboard = string.Join(", ", _relayWins.Select(kv => $"{kv.Key}={kv.Value}"));
                    _logQuiet($"[WinDivert-reroute] 🏁 placar de vitórias por relay: {scoreboard} (total={totalWins}, duplicatas descartadas={_duplicatesDropped}, trocas de vencedor={_winnerFlips})");
                }

                // Injection needs a real inbound template and an open network handle. Until both
                // exist, replies are counted as errors and dropped.
                if (!_lastInboundTemplate.HasValue || _networkHandle == IntPtr.Zero)
                {
                    LogThrottled(ref _noInboundTemplateErrors, "[WinDivert-reroute] ⚠ ainda sem template de interface (nenhum inbound real visto ainda) — não dá pra injetar");
                    continue;
                }
                byte[] fakePacket = BuildFakeInboundPacket(srcIp, srcPort, session.LocalIp, localPort, payload);
                // Value copies the struct, so changing the copy's bitfields leaves the stored
                // template untouched.
                WinDivertNative.Address template = _lastInboundTemplate.Value;
                // Clears bit 17 of the copy's Bitfields before the checksums are calculated and
                // the packet is sent.
                template.Bitfields &= 0xFFFDFFFFu;
                WinDivertNative.HelperCalcChecksums(fakePacket, (uint)fakePacket.Length, ref template, WinDivertNative.ChecksumFlags.All);
                if (!WinDivertNative.Send(_networkHandle, fakePacket, (uint)fakePacket.Length, out _, ref template))
                {
                    LogThrottled(ref _fakeInjectErrors, $"[WinDivert-reroute] ⚠ falha ao injetar resposta fake (porta {localPort}, erro {Marshal.GetLastWin32Error()})");
                    continue;
                }

                int injected = Interlocked.Increment(ref _inInjected);
                Inject.AddIn(payload.Length);
                if (injected % 100 == 1)
                {
                    _logQuiet($"[WinDivert-reroute] IN injetado {new IPAddress(srcIpBytes)}:{srcPort}->{localPort} ({payload.Length}B) — total={injected}");
                }
                // The inbound counters and the gap check below run only after a successful
                // injection.
                Interlocked.Increment(ref session.InboundCount);
                long now = Stopwatch.GetTimestamp();
                Interlocked.CompareExchange(ref session.FirstInboundTicks, now, 0L);
                long previousInbound = Interlocked.Exchange(ref session.LastInboundTicks, now);
                long sustainedMs = (now - session.FirstInboundTicks) * 1000L / Stopwatch.Frequency;
                // A gap is judged only once inbound traffic has lasted 5 s. Example: replies that
                // start at t=0 and then pause from t=6 s to t=9.5 s log a 3500 ms silence.
                if (previousInbound != 0L && sustainedMs >= MinSustainedMs)
                {
                    long gapMs = (now - previousInbound) * 1000L / Stopwatch.Frequency;
                    if (gapMs >= InboundSilenceThresholdMs)
                    {
                        _logQuiet($"[WinDivert-reroute] ⚠⚠ SILÊNCIO DE ENTRADA: {gapMs}ms sem nenhuma resposta do servidor injetada na porta {localPort} -- se o jogo mostrou desconexão, foi exatamente nessa janela");
                    }
                }
                session.SilenceLogged = false;
            }
            catch (Exception ex)
            {
                LogThrottled(ref _relayReplyProcessErrors, $"[WinDivert-reroute] ⚠⚠ exceção processando resposta do relay (porta {localPort}): {ex.GetType().Name}: {ex.Message} -- pacote descartado, loop continua (antes disso matava o loop inteiro pra sempre, silenciosamente -- ver achado do Renato 2026-09-14)");
            }
        }
    }

    /// <summary>
    /// Once a second, checks three independent signals for the session: injected replies (inbound),
    /// any datagram on the relay socket (raw), and game packets handed over by the driver
    /// (outbound). Each signal logs at most once per silence and re-arms when traffic returns; the
    /// other loops also clear the inbound, raw and outbound flags. The loop ends when its session
    /// is removed or replaced.
    /// </summary>
    private async Task InboundSilenceWatchdog(ushort localPort, PortSession session, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(1000, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // A reference check, so a newer session created for the same port does not keep this
            // older loop alive.
            if (!_sessions.TryGetValue(localPort, out var current) || !ReferenceEquals(current, session))
            {
                break;
            }
            long now = Stopwatch.GetTimestamp();
            long sinceCreatedMs = (now - session.CreatedTicks) * 1000L / Stopwatch.Frequency;

            long firstInbound = Interlocked.Read(ref session.FirstInboundTicks);
            long lastInbound = Interlocked.Read(ref session.LastInboundTicks);
            // Before any reply, silence is measured from session creation.
            if (firstInbound == 0L)
            {
                if (sinceCreatedMs >= InboundSilenceThresholdMs && !session.SilenceLogged)
                {
                    session.SilenceLogged = true;
                    _logQuiet($"[WinDivert-reroute] ⚠⚠ SILÊNCIO DESDE A CONEXÃO: já se passaram {sinceCreatedMs}ms desde que a porta {localPort} foi criada sem NENHUMA resposta do servidor ainda -- {DiagnosticSnapshot()}");
                }
            }
            else if ((lastInbound - firstInbound) * 1000L / Stopwatch.Frequency >= MinSustainedMs)
            {
                // An ongoing inbound silence counts only after at least 5 s of inbound history;
                // until then the flag is left as it is.
                long sinceInboundMs = (now - lastInbound) * 1000L / Stopwatch.Frequency;
                if (sinceInboundMs >= InboundSilenceThresholdMs)
                {
                    if (!session.SilenceLogged)
                    {
                        session.SilenceLogged = true;
                        _logQuiet($"[WinDivert-reroute] ⚠⚠ SILÊNCIO DE ENTRADA EM ANDAMENTO: já se passaram {sinceInboundMs}ms sem resposta do servidor na porta {localPort} -- se o jogo cair agora, foi exatamente por isso -- {DiagnosticSnapshot()}");
                    }
                }
                else
                {
                    session.SilenceLogged = false;
                }
            }

            // Raw silence compares the socket level with the decrypted level: bytes arriving while
            // inbound stays silent point to decryption, deduplication or injection.
            long lastRaw = Interlocked.Read(ref session.LastRawRecvTicks);
            if (lastRaw == 0L)
            {
                if (sinceCreatedMs >= InboundSilenceThresholdMs && !session.RawSilenceLogged)
                {
                    session.RawSilenceLogged = true;
                    _logQuiet($"[WinDivert-reroute] ⚠⚠ SILÊNCIO BRUTO DESDE A CONEXÃO: já se passaram {sinceCreatedMs}ms desde a criação da porta {localPort} sem NENHUM byte chegar no socket ainda -- se isso bater com o SILÊNCIO DESDE A CONEXÃO, é rede/relay; se o bruto continuar limpo, é bug nosso -- {DiagnosticSnapshot()}");
                }
            }
            else
            {
                long sinceRawMs = (now - lastRaw) * 1000L / Stopwatch.Frequency;
                if (sinceRawMs >= InboundSilenceThresholdMs)
                {
                    if (!session.RawSilenceLogged)
                    {
                        session.RawSilenceLogged = true;
                        _logQuiet($"[WinDivert-reroute] ⚠⚠ SILÊNCIO BRUTO (antes de decrypt/dedup): já se passaram {sinceRawMs}ms sem NENHUM byte chegar no socket da porta {localPort} -- se isso bater com o SILÊNCIO DE ENTRADA, é rede/relay; se o bruto continuar normal enquanto só o de entrada dispara, é bug nosso (decrypt/dedup/injeção) -- {DiagnosticSnapshot()}");
                    }
                }
                else
                {
                    session.RawSilenceLogged = false;
                }
            }

            // Outbound silence tells a game that stopped sending apart from a network that stopped
            // answering.
            long firstOutbound = Interlocked.Read(ref session.FirstOutboundTicks);
            long lastOutbound = Interlocked.Read(ref session.LastOutboundTicks);
            if (firstOutbound == 0L)
            {
                if (sinceCreatedMs >= InboundSilenceThresholdMs && !session.OutboundSilenceLogged)
                {
                    session.OutboundSilenceLogged = true;
                    _logQuiet($"[WinDivert-reroute] ⚠⚠ SILÊNCIO DE SAÍDA DESDE A CONEXÃO: já se passaram {sinceCreatedMs}ms desde a criação da porta {localPort} sem o WinDivert entregar NENHUM pacote do jogo ainda -- {DiagnosticSnapshot()}");
                }
            }
            else
            {
                long sinceOutboundMs = (now - lastOutbound) * 1000L / Stopwatch.Frequency;
                if (sinceOutboundMs >= InboundSilenceThresholdMs)
                {
                    if (!session.OutboundSilenceLogged)
                    {
                        session.OutboundSilenceLogged = true;
                        _logQuiet($"[WinDivert-reroute] ⚠⚠ SILÊNCIO DE SAÍDA (jogo não manda pacote): já se passaram {sinceOutboundMs}ms sem o WinDivert entregar pacote NOVO do jogo na porta {localPort} -- se isso bater com o SILÊNCIO DE ENTRADA, o jogo (ou o driver) parou de mandar, não é rede/relay; se a saída continuar normal enquanto só a entrada trava, é prova de rede/relay/servidor -- {DiagnosticSnapshot()}");
                    }
                }
                else
                {
                    session.OutboundSilenceLogged = false;
                }
            }
        }
    }

    /// <summary>
    /// Returns process CPU use since the previous call across all instances, normalized by core
    /// count. Example: 500 ms of CPU over 10,000 ms on 4 cores gives 1.25 % and is shown as "1%".
    /// The first call only records a baseline and returns a placeholder.
    /// </summary>
    private static string SampleCpuPercent()
    {
        try
        {
            Process current = Process.GetCurrentProcess();
            long now = Stopwatch.GetTimestamp();
            TimeSpan processorTime = current.TotalProcessorTime;
            long previousTicks = Interlocked.Read(ref _lastCpuSampleTicks);
            TimeSpan previousProcessorTime = _lastCpuSampleProcessorTime;
            Interlocked.Exchange(ref _lastCpuSampleTicks, now);
            _lastCpuSampleProcessorTime = processorTime;
            if (previousTicks == 0L)
            {
                return "n/d(1ª amostra)";
            }
            double elapsedMs = (now - previousTicks) * 1000d / Stopwatch.Frequency;
            if (elapsedMs <= 0d)
            {
                return "n/d";
            }
            // Divided by the processor count, so 100 % means every core was busy for the whole
            // interval.
            double percent = (processorTime - previousProcessorTime).TotalMilliseconds / elapsedMs / Environment.ProcessorCount * 100d;
            return $"{percent:F0}%(desde ultima amostra, {elapsedMs / 1000d:F0}s atras)";
        }
        catch (Exception ex)
        {
            return "erro(" + ex.GetType().Name + ")";
        }
    }

    /// <summary>
    /// Builds one line of process health: active relays, session count, thread-pool and GC state,
    /// CPU since the last sample, and the largest unread backlog on any relay socket. Each call
    /// also moves the shared CPU baseline.
    /// </summary>
    private string DiagnosticSnapshot()
    {
        string hosts = string.Join(",", _scorer.GetActiveRelayHosts());
        ThreadPool.GetAvailableThreads(out int freeWorkers, out int freeIo);
        ThreadPool.GetMaxThreads(out int maxWorkers, out int maxIo);
        long pending = ThreadPool.PendingWorkItemCount;
        long maxBacklog = 0L;
        ushort maxBacklogPort = 0;
        foreach (var kv in _sessions)
        {
            try
            {
                // Socket.Available is the number of bytes received but not yet read, so a large
                // value means the reply loop is falling behind. A disposed socket throws and is
                // skipped.
                int available = kv.Value.Socket.Client.Available;
                if (available > maxBacklog)
                {
                    maxBacklog = available;
                    maxBacklogPort = kv.Key;
                }
            }
            catch
            {
            }
        }
        double workingSetMb = Process.GetCurrentProcess().WorkingSet64 / 1024d / 1024d;
        double heapMb = GC.GetTotalMemory(false) / 1024d / 1024d;
        string cpu = SampleCpuPercent();
        return $"relayHosts=[{hosts}] sessõesAtivas={_sessions.Count} threadPool: livres={freeWorkers}/{maxWorkers} io_livres={freeIo}/{maxIo} fila_pendente={pending} "
            + $"cpu={cpu} memProcesso={workingSetMb:F0}MB heapGC={heapMb:F0}MB gc0/1/2={GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)} "
            + $"socketBacklogMax={maxBacklog}B(porta {maxBacklogPort}, teto configurado {RelaySocketBufferBytes / (1024 * 1024)}MB) "
            + $"pacotes: saída={_sniffOutboundCount} entrada={_sniffInboundCount}";
    }

    /// <summary>
    /// 12-byte relay header in front of the game payload: the destination address bytes as in the
    /// packet, the big-endian destination port, a zero byte, the scorer's current flavor byte and
    /// the big-endian client id. Example: a 100-byte payload becomes 112 bytes before encryption.
    /// </summary>
    private byte[] WrapForRelay(uint destIp, ushort destPort, byte[] packet, int payloadOffset, int payloadLen)
    {
        byte[] wrapped = new byte[12 + payloadLen];
        Array.Copy(BitConverter.GetBytes(destIp), 0, wrapped, 0, 4);
        wrapped[4] = (byte)(destPort >> 8);
        wrapped[5] = (byte)(destPort & 0xFF);
        wrapped[6] = 0;
        wrapped[7] = _scorer.GetCurrentSpFlavorByte();
        wrapped[8] = (byte)(_clientId >> 24);
        wrapped[9] = (byte)(_clientId >> 16);
        wrapped[10] = (byte)(_clientId >> 8);
        wrapped[11] = (byte)(_clientId & 0xFFu);
        Array.Copy(packet, payloadOffset, wrapped, 12, payloadLen);
        return wrapped;
    }

    /// <summary>
    /// Builds an IPv4 and UDP packet from srcIp:srcPort to dstIp:dstPort carrying payload. Both
    /// checksums are left zero, so callers must run HelperCalcChecksums before sending. Example: a
    /// 100-byte payload gives udpLen 108 and totalLen 128.
    /// </summary>
    private static byte[] BuildFakeInboundPacket(uint srcIp, ushort srcPort, uint dstIp, ushort dstPort, byte[] payload)
    {
        int udpLen = 8 + payload.Length;
        int totalLen = 20 + udpLen;
        byte[] packet = new byte[totalLen];
        packet[0] = 0x45;
        packet[1] = 0;
        packet[2] = (byte)(totalLen >> 8);
        packet[3] = (byte)(totalLen & 0xFF);
        packet[4] = 0;
        packet[5] = 0;
        // 0x40 in byte 6 sets the IPv4 Don't Fragment flag with a zero fragment offset. Byte 8 is
        // TTL 64 and byte 9 is protocol 17.
        packet[6] = 0x40;
        packet[7] = 0;
        packet[8] = 64;
        packet[9] = 17;
        packet[10] = 0;
        packet[11] = 0;
        // Addresses are copied in the same byte order they were read from packets, so they come
        // out exactly as captured.
        Array.Copy(BitConverter.GetBytes(srcIp), 0, packet, 12, 4);
        Array.Copy(BitConverter.GetBytes(dstIp), 0, packet, 16, 4);
        int udp = 20;
        packet[udp] = (byte)(srcPort >> 8);
        packet[udp + 1] = (byte)(srcPort & 0xFF);
        packet[udp + 2] = (byte)(dstPort >> 8);
        packet[udp + 3] = (byte)(dstPort & 0xFF);
        packet[udp + 4] = (byte)(udpLen >> 8);
        packet[udp + 5] = (byte)(udpLen & 0xFF);
        packet[udp + 6] = 0;
        packet[udp + 7] = 0;
        Array.Copy(payload, 0, packet, udp + 8, payload.Length);
        return packet;
    }

    private static bool IsMulticastOrBroadcast(uint dstIpNetworkOrder)
    {
        if (dstIpNetworkOrder == uint.MaxValue)
        {
            return true;
        }
        byte firstOctet = BitConverter.GetBytes(dstIpNetworkOrder)[0];
        return firstOctet >= 224 && firstOctet <= 239;
    }

    /// <summary>
    /// Reads addresses and ports only when the buffer holds an IPv4 header (with options) plus a
    /// UDP header and the protocol is 17. Ports are decoded big-endian. Addresses are left in
    /// packet byte order as BitConverter reads them.
    /// </summary>
    private static bool TryParseIpv4Udp(byte[] packet, uint len, out uint srcIp, out ushort srcPort, out uint dstIp, out ushort dstPort, out int payloadOffset, out int payloadLen)
    {
        srcIp = dstIp = 0;
        srcPort = dstPort = 0;
        payloadOffset = 0;
        payloadLen = 0;
        if (len < 20u)
        {
            return false;
        }
        byte versionIhl = packet[0];
        if (versionIhl >> 4 != 4)
        {
            return false;
        }
        // The IHL field counts 32-bit words. Example: 0x45 gives 5*4 = 20 bytes, and options push
        // the UDP header further in.
        int ipHeaderLen = (versionIhl & 0x0F) * 4;
        if (ipHeaderLen < 20 || len < ipHeaderLen + 8)
        {
            return false;
        }
        if (packet[9] != 17)
        {
            return false;
        }
        srcIp = BitConverter.ToUInt32(packet, 12);
        dstIp = BitConverter.ToUInt32(packet, 16);
        srcPort = (ushort)(packet[ipHeaderLen] << 8 | packet[ipHeaderLen + 1]);
        dstPort = (ushort)(packet[ipHeaderLen + 2] << 8 | packet[ipHeaderLen + 3]);
        int udpLen = packet[ipHeaderLen + 4] << 8 | packet[ipHeaderLen + 5];
        payloadOffset = ipHeaderLen + 8;
        // The payload is clamped to the smaller of the captured bytes and the UDP length field,
        // never negative. Example: header 20, len 128 and udpLen 108 give 100 bytes at offset 28.
        payloadLen = Math.Max(0, Math.Min((int)len - payloadOffset, udpLen - 8));
        return true;
    }

    /// <summary>
    /// Mutable state shared by the network loop, the outbound consumer, the reply loop and the
    /// watchdogs of one game port. Stamps and counters are read and written with Interlocked, while
    /// the bool flags are plain fields.
    /// </summary>
    private sealed class PortSession
    {
        public required UdpClient Socket;
        /// <summary>
        /// Source address of the game's outbound packet that created the session, used as the
        /// destination of every injected reply.
        /// </summary>
        public uint LocalIp;
        public long LastInboundTicks;
        public long InboundCount;
        public bool SilenceLogged;
        public long FirstInboundTicks;

        // Último pacote BRUTO recebido do relay no socket da sessão, antes de
        // decrypt/dedup/filtro.
        public long LastRawRecvTicks;
        public long FirstRawRecvTicks;
        public long RawRecvCount;
        public bool RawSilenceLogged;

        /// <summary>
        /// Packed address and port of the last echo observation. Zero means no echo reply has been
        /// seen yet.
        /// </summary>
        public long LastEchoAddr;

        public long LastOutboundTicks;
        public long FirstOutboundTicks;
        public long OutboundCount;
        public bool OutboundSilenceLogged;

        public long LastRetxSentTicks;

        /// <summary>
        /// Stopwatch stamp of creation. The watchdogs measure silence from it before any traffic
        /// exists.
        /// </summary>
        public long CreatedTicks;

        /// <summary>
        /// Null until EnqueueOutboundWork creates it for the first outbound packet.
        /// </summary>
        public Channel<OutboundWorkItem> OutboundQueue;
        public int OutboundConsumerRunning; // 0 = parado, 1 = rodando -- CAS pra ligar sob demanda
        public long OutboundDroppedCount;
        public int OutboundOverflowActive; // 1 = estourou a capacidade na rajada atual (0 = normal)
        public long OutboundOverflowEpisodeDropped; // contador só da rajada atual (zera a cada normalização)

        // -1 = ainda nenhuma resposta recebida nessa sessão.
        public long HighestSeqSeen = -1;

        /// <summary>
        /// Missing sequence number mapped to the Stopwatch stamp when it was first found missing.
        /// The reply loop adds and removes entries.
        /// </summary>
        public readonly ConcurrentDictionary<uint, long> MissingSeqs = new();

        /// <summary>
        /// Payload hash mapped to the TickCount64 time it was accepted. It is a plain Dictionary
        /// because only this session's reply loop uses it.
        /// </summary>
        public readonly Dictionary<long, long> SeenReplyHashes = new();
    }

    /// <summary>
    /// One queued outbound packet: Wrapped holds the plaintext relay header plus payload, and the
    /// other fields serve logging and byte counts. Encryption happens later, in the consumer.
    /// </summary>
    private readonly struct OutboundWorkItem
    {
        public readonly byte[] Wrapped;
        public readonly uint DstIp;
        public readonly ushort DstPort;
        public readonly ushort SrcPort;
        public readonly int PayloadLen;

        public OutboundWorkItem(byte[] wrapped, uint dstIp, ushort dstPort, ushort srcPort, int payloadLen)
        {
            Wrapped = wrapped;
            DstIp = dstIp;
            DstPort = dstPort;
            SrcPort = srcPort;
            PayloadLen = payloadLen;
        }
    }

    /// <summary>
    /// Mirrors one OS row of the owner-PID UDP table: three 32-bit fields, 12 bytes, laid out in
    /// declaration order. The port sits in network byte order in the low 16 bits.
    /// </summary>
    private struct MibUdpRowOwnerPid
    {
        public uint LocalAddr;
        public uint LocalPort;
        public uint OwningPid;
    }
}
