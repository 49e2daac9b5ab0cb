using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using NuGet.Versioning;
using Tunnel;
using System.Net.Http.Json;

using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing;
using System.Management;
using System.Net.WebSockets;
using System.Net.Http.Headers;
using PriveVex.Services;
using PriveVex.Models;

namespace PriveVex;

public partial class MainWindow : Window
{
    private int _tunnelSeq = 0;
    /// <summary>
    /// Pfad zur aktuellen Tunnel-Konfig.
    /// </summary>
    private string _activeConfigFile = System.IO.Path.Combine(App.ConfigDir, "tunnel.conf");

    /// <summary>
    /// This is an alias of _activeConfigFile, so reassigning that field changes what every reader
    /// of configFile gets.
    /// </summary>
    private string configFile => _activeConfigFile;



    public bool _isConnecting = false;              // Hält den Lock aufrecht, bis die Hintergrund-Arbeit erledigt ist
    private volatile bool userRequestedDisconnect = false; // Verhindert Endlos-Loop, wenn der User aktiv auf "Trennen" klickt
    private Ringlogger? log;                        // Datei-Logger

    // Threads
    private Thread? logPrintingThread;
    private Thread? transferUpdateThread;
    private Thread? connectionMonitorThread;        // Keep-Alive Monitor

    // War der Nutzer aktuell verbunden?
    public bool connected = false;

    // Thread Kontrolle
    private volatile bool threadsRunning = false;
    /// <summary>
    /// This is volatile so the loop threads see a change without locking. It gives visibility only,
    /// not an atomic check-and-set.
    /// </summary>
    private volatile bool monitorConnection = false;

    // Properties & Settings
    private readonly ApiService _apiService;
    private readonly AuthManager _authManager;
    private readonly ApiService.UserData _userData;
    private readonly PriveVex.Services.GameManagerService _gameManager;
    /// <summary>
    /// Only one holder at a time, so concurrent callers cannot refresh the token twice. Every Wait
    /// must be matched by a Release, or later refreshes block forever.
    /// </summary>
    private readonly SemaphoreSlim _tokenRefreshLock = new(1, 1);
    /// <summary>
    /// MinValue lets the first forced refresh pass any minimum-interval check against this time.
    /// </summary>
    private DateTime _lastForcedTokenRefreshAt = DateTime.MinValue;
    private readonly ImageCacheService? _imageCacheService;

    private readonly MinecraftStatusService _minecraftStatus = new();
    private readonly RelayPingService _relayPingService = new();
    private readonly ProcessNetworkMonitor _processMonitor = new();
    private readonly WinDivertProcessMonitor _windivertMonitor = new();

    /// <summary>WinDivert-basiertes Game-Rerouting.</summary>
    private WinDivertGameReroute? _winDivertReroute;
    private Task? _winDivertInitTask;
    private WinDivertGameReroute? _winDivertDiscordReroute;
    /// <summary>Contadores de captura/injeção do reroute ativo, lidos pelo stats loop.</summary>
    private WinDivertGameReroute.TrafficCounter? _windivertCapture => _winDivertReroute?.Capture;
    private WinDivertGameReroute.TrafficCounter? _windivertInject => _winDivertReroute?.Inject;
    private const string DiscordProcessName = "discord.exe";
    /// <summary>Bekannte Relays mit Host, WinDivert-Port, Name, Region und Backhaul-Pings für UI/WinDivert.</summary>
    private List<(string Host, int Port, string Name, string Region, int? BackhaulAkmMs, int? BackhaulOrcsp1Ms)>? _winDivertKnownRelays;

    /// <summary>Cancellation-Source für den Stats-Loop.</summary>
    private CancellationTokenSource? _winDivertStatsCts;
    private ProcessNetworkMonitor _winDivertProcessMonitor = new();

    // Telemetry Services
    private readonly SessionCollector _sessionCollector = new();
    private readonly SessionLogPersister _sessionPersister = new();
    private System.Threading.Timer? _sessionPersistTimer;
    private System.Threading.Timer? _heartbeatTimer;

    // Aktuelle Sitzung
    private string? _currentSessionLogUuid;      // Vollständige Session (vom Verbinden bis Trennen)
    private string? _currentAttemptUuid;          // Einzelner Verbindungsversuch (innerhalb der Session)
    private DateTime _attemptStartedAt;
    private Timer? _subscriptionRecheckTimer;
    private volatile bool _subscriptionRecheckRunning;
    private ulong _currentRxBytes;                // Gesamter empfangener Traffic (Rohdaten)
    private ulong _currentTxBytes;                // Gesamter gesendeter Traffic (Rohdaten)
    private ulong _lastSeenRxBytes;               // RX vom letzten Monitor-Tick
    private bool hasActiveSubscription;           // Hat der aktuelle User einen gültigen Abo-Status (vom Server)?

    private ulong _lastRxSampleBytes;             // RX vom letzten 1s-Sample
    private DateTime _sessionConnectedAt;
    /// <summary>
    /// null means no cooldown is running.
    /// </summary>
    private DateTime? _bandwidthGuardCooldownUntil;
    private readonly Queue<double> _bandwidthMbpsSamples = new();
    private DateTime? _lastKnownHandshakeUtc;
    private DateTime _lastInstabilityLogUtc;

    /// <summary>Konstanten für den Bandwidth-Guard.</summary>
    private const double BandwidthGuardMbpsThreshold = 7.0;
    /// <summary>
    /// Samples are taken once per second, so a full window holds 90 of them. The 7 Mbps threshold
    /// equals 875,000 bytes received in one sample.
    /// </summary>
    private const int BandwidthGuardWindowSeconds = 90;
    private const int BandwidthGuardGraceSeconds = 15;
    private const int GetConfigurationTimeoutMs = 5000;
    private const int BandwidthGuardCooldownMinutes = 10;

    /// <summary>MP-Pakete pro Sekunde — Stall-Baseline-Messung über den gesamten Baseline-Fenster.</summary>
    private readonly Queue<long> _mpArrivalsBaselineSamples = new();
    private const int MpStallBaselineWindowSeconds = 15;
    private const long MpStallBaselineMinPerSec = 3;
    /// <summary>
    /// This stays below the baseline floor of 3/s, so a stream at its normal minimum never counts
    /// as stalled.
    /// </summary>
    private const long MpStallMaxArrivalsPerSec = 1;
    /// <summary>
    /// Confirmation needs 10 consecutive seconds, so a stall is reported no earlier than 10 seconds
    /// after arrivals drop.
    /// </summary>
    private const int MpStallConfirmSeconds = 10;
    private int _mpStallConsecutiveSeconds;
    private DateTime _lastMpStallLogUtc;
    private const bool ENABLE_TRAFFIC_BASED_STALL_DETECTION = false;

    // ---- Per-Route Arrival Counters -------------------------------------
    // Pro Relay wird die RX-Rate separat gemessen. Wenn ein Relay konstant
    // Traffic liefert (Baseline ≥ 2/s über Window) aber >3s lang 0/s → Stall.
    private readonly Dictionary<string, Queue<long>> _routeArrivalsBaseline = new();
    /// <summary>
    /// These are plain dictionaries, unlike _routeStalled. They must only be read and written from
    /// one thread or under a lock.
    /// </summary>
    private readonly Dictionary<string, int> _routeStallSeconds = new();
    private readonly Dictionary<string, DateTime> _routeFirstSeenAt = new();
    /// <summary>
    /// Thread-safe Menge der als gestallt erkannten Routen.
    /// <see cref="ConcurrentDictionary{TKey,TValue}"/> mit sentinel-bool-value.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _routeStalled = new();

    /// <summary>Per-Route-Konstanten — zentralisiert, konsistent zu MP-Stall-Detection.</summary>
    private const int RouteStallBaselineWindowSeconds = 15;
    /// <summary>
    /// A baseline built from fewer than 5 one-second samples is not trusted, so a route needs at
    /// least 5 seconds of history before it can be judged.
    /// </summary>
    private const int RouteStallMinBaselineSamples = 5;
    private const long RouteStallBaselineMinPerSec = 2;
    /// <summary>
    /// The stall ceiling must stay below the baseline floor. If it reached 2/s, a route running at
    /// its normal minimum would count as stalled.
    /// </summary>
    private const long RouteStallMaxArrivalsPerSec = 0;
    private const int RouteStallConfirmSeconds = 3;
    private const int RouteStallGraceSeconds = 20;

    private int? _pendingBaselinePing;
    private const string BaselinePingTarget = "155.133.227.1";

    // Auto-Modus: UI-Schalter, standardmäßig aus (_autoMode, _isAutoMode: MainWindow.AutoMode.cs)

    // Watchdog im Auto-Modus.
    private CancellationTokenSource? _autoModeWatchdogCts;
    private bool _autoModeWatchdogRetryUsed;

    private bool _isClosingForReal = false;

    // Dynamische Liste der bereits erkannten Spiel-Server (Protokoll, Port, IP).
    private readonly HashSet<(string Protocol, int Port, string Ip)> _dynamicDetectedEndpoints = new();

    private readonly HashSet<string> _liveAppliedAllowedIps = new();

    // Constructor Variablen
    private List<SisGame> _games = new();
    private SisGame? _selectedGame;
    private Dictionary<string, Border> _gameCards = new();
    private Dictionary<string, Button> _gameButtons = new();
    private List<GameHubEntry> _gameHubEntries = new();
    private readonly HashSet<long> _activeHubEntryIds = new();
    private bool _hubViewActive;
    private bool _hubPreviousLayoutWasAdmin;
    private bool _isHubConnection;
    private Relay? _selectedRelay;
    private UserCredential? _currentUserCredential;
    private string? _relayGateway;
    private List<RelayResumed>? _lastKnownFallbackRelays;   // Hält fallbackRelays für Swap-Fallback
    /// <summary>
    /// MinValue means no grace period is active, so the first swap is never held back.
    /// </summary>
    private DateTime _swapGraceUntil = DateTime.MinValue; // Grace-Period nach Auto-Swap (Cooldown gegen Flapping)

    // Verhindert, dass derselbe Relay direkt danach wieder gepickt wird
    private readonly Dictionary<string, DateTime> _recentSwapTargets = new();
    /// <summary>
    /// An entry younger than 45 seconds keeps that relay from being picked again.
    /// </summary>
    private const int SwapCooldownSeconds = 45;
    private bool _isAdmin = false;

    // ---- Multi-Carrier Integration (WireSock) ----
    private MultiCarrierManager? _multiCarrier;
    private Tunnel.Driver.Adapter? _multiCarrierAdapter;
    private MultipathRouterService? _multipathRouter;
    private RouteHeartbeatService? _routeHeartbeat;
    private bool _useMultipathMode = false;
    private string? _connectedSpName = null;
    private Relay? _connectedSpRelay = null;
    private UserCredential? _connectedSpCredential = null;
    private List<string>? _lastMultipathRoutes;  // Zuletzt angewendete Multipath-Routen
    /// <summary>
    /// MinValue lets the first heartbeat pass the 60-second interval check.
    /// </summary>
    private DateTime _lastHeartbeatAt = DateTime.MinValue;
    private string? _lastHeartbeatSp;
    private string? _lastHeartbeatMao;
    private const int HeartbeatMinIntervalSec = 60; // Anti-Flapping: max 1 Heartbeat/60s pro SP+MAO

    private readonly SemaphoreSlim _winDivertInitLock = new(1, 1);
    private bool _openedOnce;
    private TrayIcon? _trayIcon;
    private NativeMenuItem? _trayConnectItem;
    private const int LogBoxMaxChars = 200000;
    private System.Threading.Timer? _reportTimer;
    private DateTime _lastNewIpTime;
    private const double MultipathMaoFlapMs = 5.0;
    /// <summary>
    /// Because this is static, the value is shared by every MainWindow instance rather than held
    /// per window.
    /// </summary>
    private static Action<object>? _cachedCallback;
}
