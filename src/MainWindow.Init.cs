using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Linq;
using System.Threading.Tasks;
using PriveVex.Services;
using PriveVex.Models;

namespace PriveVex;

public partial class MainWindow : Window
{
	/// <summary>
	/// Inicia o reroute WinDivert dos jogos: busca os relays na API (com a porta WinDivert
	/// de cada relay), filtra os jogos UDP favoritos do usuário e carrega o catálogo de
	/// rotas auto-detectadas por processo.
	/// </summary>
	private async Task InitWinDivertGameRerouteAsync()
	{
		// Serializes initialization so two runs cannot both replace _winDivertReroute and the process
		// monitor at the same time; released in the finally below even on early return.
		await _winDivertInitLock.WaitAsync();
		try
		{
			try
			{
				var relays = await _apiService.GetRelaysAsync();
				var relayEndpoints = relays
					.Where(r => !string.IsNullOrEmpty(r.ip) && r.portWinDivert.HasValue)
					.Select(r => (r.ip!, r.portWinDivert!.Value, r.name ?? r.ip!, r.region ?? "", r.windivertBackhaulAkmMs, r.windivertBackhaulOrcsp1Ms))
					.ToList();

				// Opt-in engarde bonding: when the user enabled UseEngardeBond, the relays
				// from the server's list that expose a bonding port (portEngardeBond)
				// replace the normal WinDivert entries.
				if (_userData?.UseEngardeBond == true)
				{
					var bondCandidates = relays
						.Where(r => !string.IsNullOrEmpty(r.ip) && r.portEngardeBond.HasValue)
						.Select(r => (r.ip!, r.portEngardeBond!.Value, "engarde-bond-" + (r.name ?? r.ip), r.region ?? "", r.windivertBackhaulAkmMs, r.windivertBackhaulOrcsp1Ms))
						.ToList();
					// With no bonding entries the normal WinDivert list stays in place, so bonding
					// never leaves the reroute without relays.
					if (bondCandidates.Count > 0)
					{
						relayEndpoints = bondCandidates;
						AddLog("[WinDivert-reroute] 🧪 bonding via engarde (" + _userData.Email + ") -- testando " + bondCandidates.Count + " entrada(s) (" + string.Join(", ", bondCandidates.Select(c => c.Item3)) + "), RelayScorer escolhe a de menor ping");
					}
					else
					{
						AddLog("[WinDivert-reroute] ⚠ UseEngardeBond ligado (" + _userData.Email + ") mas nenhum relay bateu com as portas candidatas -- usando lista normal");
						// fall through with relayEndpoints unchanged
					}
				}

				// Stored before the empty check, so the known relay list is cleared when the API
				// returns none.
				_winDivertKnownRelays = relayEndpoints;

				if (relayEndpoints.Count == 0)
				{
					AddLog("[WinDivert-reroute] ⚠ nenhum relay com portWinDivert cadastrado — spike não iniciado");
					return;
				}

				var gameService = new GameService(_authManager?.CurrentSession?.Token);
				var games = await gameService.GetAllGamesAsync() ?? new List<SisGame>();
				// Only games the user has marked as favorite/optimized may be intercepted.
				// When _games is still empty, the active games are fetched from the server.
				var activeGameUuids = new HashSet<string>();
				// A loaded _games list is trusted as is, even if no game in it is optimized; the
				// server is asked only when nothing has been loaded yet.
				if (_games.Count > 0)
				{
					foreach (var g in _games.Where(g => g.IsOptimized))
					{
						activeGameUuids.Add(g.Uuid);
					}
				}
				else
				{
					// Re-query the user's active games rather than reading _userData.AvailableGames.
					try
					{
						if (_userData != null && !string.IsNullOrEmpty(_userData.Uuid))
						{
							foreach (var activeGame in await _apiService.GetUserActiveGamesAsync(_userData.Uuid))
							{
								activeGameUuids.Add(activeGame.Uuid);
							}
						}
					}
					catch (Exception ex)
					{
						// On failure the set stays empty, so the empty check below returns without
						// intercepting anything.
						AddLog("[WinDivert-reroute] ⚠ falha ao buscar jogos favoritos (" + ex.Message + ") -- ninguém rastreado até a próxima tentativa (lado seguro: não intercepta o que não devia)");
					}
				}
				var nonGameProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { DiscordProcessName };
				// Only active UDP games are intercepted by the reroute; non-game processes
				// are never included.
				var udpGames = games.Where(g => g.Udp && activeGameUuids.Contains(g.Uuid) && !g.ProcessName.Any(nonGameProcessNames.Contains)).ToList();
				var detectedUdpProcessNames = udpGames.SelectMany(g => g.ProcessName).Distinct().ToList();
				if (detectedUdpProcessNames.Count == 0)
				{
					AddLog("[WinDivert-reroute] ⚠ nenhum jogo UDP marcado como favorito — nada rastreado até o usuário marcar algum jogo");
					return;
				}

				_winDivertReroute = new WinDivertGameReroute(msg => AddLog(msg), msg => AddLogQuiet(msg), relayEndpoints, detectedUdpProcessNames, _userData?.AllowMultiLeg ?? false);
				// DefaultIfEmpty(-1) keeps Min from throwing when no relay reports an exit ping;
				// only a positive minimum is passed on, so a zero ping is ignored too.
				var minExitPingMs = relays
					.Where(r => r.exitPingMs.HasValue)
					.Select(r => r.exitPingMs!.Value)
					.DefaultIfEmpty(-1)
					.Min();
				if (minExitPingMs > 0)
				{
					_winDivertReroute.SetSpBackhaulPingMs(minExitPingMs);
				}

				// Auto-detected routes of every intercepted game, fetched in parallel and
				// indexed per process. Routes touching an ambiguous port (80/443/53, shared
				// with ordinary web traffic) keep their IP range; the others are indexed as
				// port ranges only. Both are used only while the process is detected running.
				var ambiguousPorts = new HashSet<int> { 80, 443, 53 };
				try
				{
					var gameDetailTasks = udpGames.Select(g => gameService.GetGameByUuidAsync(g.Uuid, true)).ToList();
					var fullRoutesByProcess = new Dictionary<string, List<(string IpCidr, int? PortStart, int? PortEnd)>>(StringComparer.OrdinalIgnoreCase);
					var portOnlyRangesByProcess = new Dictionary<string, List<(int PortStart, int PortEnd)>>(StringComparer.OrdinalIgnoreCase);
					var indexedFull = 0;
					var indexedPortOnly = 0;
					// All detail requests run at once; if any one throws, WhenAll throws and the
					// whole catalog is skipped, leaving the reroute with no catalog routes at all.
					foreach (var gameDetail in await Task.WhenAll(gameDetailTasks))
					{
						// A game whose detail or route list came back null adds nothing but does
						// not stop the others.
						if (gameDetail?.GameRoute == null)
						{
							continue;
						}
						foreach (var route in gameDetail.GameRoute)
						{
							// Only active, auto-detected catalog routes are indexed; manual or
							// disabled routes are skipped here.
							if (!route.Active || !route.AutoDetected) continue;
							var portStart = route.PortStart ?? 0;
							var portEnd = route.PortEnd ?? 65535;
							// A route counts as ambiguous if its port range contains 80, 443 or
							// 53; a null start or end widens it to 0..65535, so an open-ended
							// route always keeps its IP range. Max(1, ...) keeps Range from
							// throwing when the end is below the start, testing only the start
							// port in that case.
							var hasIpRange = Enumerable.Range(portStart, Math.Max(1, portEnd - portStart + 1)).Any(ambiguousPorts.Contains);
							// Each route is filed under every process name of its game, so the
							// same route can appear in several per-process lists; the counters
							// below count routes, not entries.
							foreach (var gp in gameDetail.ProcessName)
							{
								if (hasIpRange)
								{
									if (!fullRoutesByProcess.TryGetValue(gp, out var fullRoutes))
									{
										fullRoutesByProcess[gp] = fullRoutes = new List<(string, int?, int?)>();
									}
									fullRoutes.Add((route.IpCidr, portStart, portEnd));
								}
								else
								{
									if (!portOnlyRangesByProcess.TryGetValue(gp, out var portRanges))
									{
										portOnlyRangesByProcess[gp] = portRanges = new List<(int, int)>();
									}
									portRanges.Add((portStart, portEnd));
								}
							}
							if (hasIpRange)
							{
								indexedFull++;
							}
							else
							{
								indexedPortOnly++;
							}
						}
					}
					_winDivertReroute.SetCatalogRoutesByProcess(fullRoutesByProcess);
					_winDivertReroute.SetCatalogPortRangesByProcess(portOnlyRangesByProcess);
					AddLog($"[WinDivert-reroute] catálogo auto-detected indexado por processo: {indexedPortOnly} faixa(s) só-porta, {indexedFull} rota(s) completa(s) (porta ambígua) -- ativadas só quando o processo é detectado rodando");
				}
				catch (Exception ex)
				{
					AddLog("[WinDivert-reroute] ⚠ falha ao carregar rotas de catálogo: " + ex.Message);
				}

				// A dedicated process monitor for the intercepted games hands every endpoint
				// it detects to the reroute as a known destination.
				_winDivertProcessMonitor?.Dispose();
				_winDivertProcessMonitor = new ProcessNetworkMonitor();
				_winDivertProcessMonitor.OnLog += msg => AddLog(msg);
				_winDivertProcessMonitor.OnNewEndpointsDetected += (gameName, processName, endpoints) =>
				{
					foreach (var (ip, port, _) in endpoints)
					{
						// Null-conditional because the reroute field may be replaced or cleared
						// while the monitor's event is still firing.
						_winDivertReroute?.AddKnownDestination(ip, port);
					}
				};
				foreach (var game in udpGames)
				{
					foreach (var pn in game.ProcessName)
					{
						_winDivertProcessMonitor.AddProcess(pn, game.Name, game.Udp, game.Tcp);
					}
				}

				RebuildWinDivertTestButtons();
			}
			catch (Exception ex)
			{
				AddLog("[WinDivert-reroute] ⚠ falha ao buscar relays/jogos da API: " + ex.Message);
			}
		}
		finally
		{
			_winDivertInitLock.Release();
		}
	}

	// Games flagged kernel_anticheat never use WinDivert: if any active game has the
	// flag, or the check fails, the session uses WireGuard. Otherwise the user's
	// preference (UseWinDivert, on by default) decides.
	private async Task<bool> ShouldUseWinDivertGeneralAsync()
	{
		try
		{
			List<SisGame> kernelGames;
			// Same source rule as the reroute init: loaded games first, otherwise the server's
			// active list.
			if (_games != null && _games.Count > 0)
			{
				kernelGames = _games.Where(g => g.IsOptimized && g.KernelAnticheat).ToList();
			}
			else
			{
				var gameService = new GameService(_authManager?.CurrentSession?.Token);
				var games = await gameService.GetAllGamesAsync() ?? new List<SisGame>();
				// Re-query the user's active games rather than reading _userData.AvailableGames.
				var activeUuids = new HashSet<string>();
				if (_userData != null && !string.IsNullOrEmpty(_userData.Uuid))
				{
					foreach (var activeGame in await _apiService.GetUserActiveGamesAsync(_userData.Uuid))
					{
						activeUuids.Add(activeGame.Uuid);
					}
				}
				kernelGames = games.Where(g => activeUuids.Contains(g.Uuid) && g.KernelAnticheat).ToList();
			}
			if (kernelGames.Count > 0)
			{
				AddLog("[Modo] " + string.Join(", ", kernelGames.Select(g => g.Name)) + " bloqueia driver de kernel -- usando WireGuard pra essa sessão (regra fixa, não é preferência).");
				return false;
			}
		}
		catch (Exception ex)
		{
			// Any failure in the check falls to WireGuard, never to the driver.
			AddLog("[Modo] ⚠ não consegui checar kernel_anticheat dos jogos (" + ex.Message + ") -- usando WireGuard por segurança.");
			return false;
		}
		// The user preference is read only after the anticheat rule passed; with no user data
		// WinDivert is the default.
		var useWinDivert = _userData?.UseWinDivert ?? true;
		AddLog(useWinDivert ? "[Modo] WinDivert (preferência do usuário)" : "[Modo] WireGuard (preferência do usuário -- WinDivert desativado)");
		return useWinDivert;
	}

	// Default constructor for XAML
	public MainWindow() : this(null, null, null)
	{
	}

	// Constructor with user data
	public MainWindow(ApiService apiService, AuthManager? authManager = null, ApiService.UserData? userData = null)
	{
		_activeConfigFile = Path.Combine(userDirectory, "dornetix.conf");
		_tokenRefreshLock = new SemaphoreSlim(1, 1);
		_lastForcedTokenRefreshAt = DateTime.MinValue;
		_minecraftStatus = new MinecraftStatusService();
		_winDivertKnownRelays = new List<(string, int, string, string, int?, int?)>();
		_sessionCollector = new SessionCollector();
		_bandwidthMbpsSamples = new Queue<double>();
		_lastInstabilityLogUtc = DateTime.MinValue;
		_mpArrivalsBaselineSamples = new Queue<long>();
		_lastMpStallLogUtc = DateTime.MinValue;
		_routeArrivalsBaseline = new Dictionary<string, Queue<long>>();
		_routeStallSeconds = new Dictionary<string, int>();
		_routeFirstSeenAt = new Dictionary<string, DateTime>();
		_routeStalled = new ConcurrentDictionary<string, bool>();
		_dynamicDetectedEndpoints = new HashSet<(string, int, string)>();
		_liveAppliedAllowedIps = new HashSet<string>();
		_games = new List<SisGame>();
		_gameButtons = new Dictionary<string, Button>();
		_gameCards = new Dictionary<string, Border>();
		_gameHubEntries = new List<GameHubEntry>();
		_activeHubEntryIds = new HashSet<long>();
		_swapGraceUntil = DateTime.MinValue;
		_recentSwapTargets = new Dictionary<string, DateTime>();
		_lastMultipathRoutes = new List<string>();
		_lastHeartbeatAt = DateTime.MinValue;
		_winDivertInitLock = new SemaphoreSlim(1, 1);
		_lastNewIpTime = DateTime.MinValue;
		InitializeComponent();
	    if (AppVersionLabel != null)
	    {
	        var v = typeof(MainWindow).Assembly.GetName().Version;
	        AppVersionLabel.Text = v != null ? $"v{v.Major}.{v.Minor}.{v.Build} Tucumã" : "v?";
	    }
		_apiService = apiService;
		_authManager = authManager;
		_userData = userData;
		_gameManager = new GameManagerService(_authManager?.CurrentSession?.Token);
		var gameService = new GameService(_authManager?.CurrentSession?.Token);
		_imageCacheService = new ImageCacheService(gameService);
		_relayPingService = new RelayPingService();
		_processMonitor = new ProcessNetworkMonitor();
		_processMonitor.OnLog += msg => AddLog(msg);
		_processMonitor.OnNewEndpointsDetected += OnGameEndpointsDetected;
		_processMonitor.OnCandidateDetected += OnFuzzyCandidateDetected;
		_windivertMonitor = new WinDivertProcessMonitor();
		_windivertMonitor.OnLog += msg => AddLogQuiet(msg);
		_windivertMonitor.OnNewEndpointsDetected += OnGameEndpointsDetected;
		_windivertMonitor.OnCandidateDetected += OnFuzzyCandidateDetected;
		// Started without awaiting; the task is kept so later code can wait for it, and it depends
		// on _winDivertInitLock, _games and _winDivertKnownRelays having been created above.
		_winDivertInitTask = InitWinDivertGameRerouteAsync();
		_sessionPersister = new SessionLogPersister(msg => AddLog(msg));
		FlushPendingSessionLogsAsync();
		_autoMode = new AutoModeService();
		_autoMode.OnLog += msg => AddLog(msg);
		_autoMode.OnShouldConnect += OnAutoModeConnect;
		_autoMode.OnShouldDisconnect += OnAutoModeDisconnect;
		_autoMode.OnNewGamesDuringSession += OnAutoModeNewGamesDuringSession;
		makeConfigDirectory();

		// The ring log file is recreated each run; a failed delete is ignored and the logger opens
		// whatever is there.
		try { File.Delete(logFile); } catch { }
		log = new Tunnel.Ringlogger(logFile, "GUI");
		logPrintingThread = new Thread(tailLog);
		transferUpdateThread = new Thread(tailTransfer);

		// Initialize UI
		InitializeCustomUI();
		SetupTrayIcon();
		Closing += MainWindow_Closing;
		Opened += MainWindow_Opened;

		// Wire auto mode toggles (user view and admin view)
		if (AutoModeToggle != null)
			AutoModeToggle.IsCheckedChanged += AutoMode_Toggled;
		if (AutoModeToggleAdmin != null)
			AutoModeToggleAdmin.IsCheckedChanged += AutoMode_Toggled;

		// Wire search boxes
		if (GameSearchBox != null)
			GameSearchBox.TextChanged += GameSearchBox_TextChanged;
		if (GameSearchBoxAdmin != null)
			GameSearchBoxAdmin.TextChanged += GameSearchBox_TextChanged;

		// Wire start with Windows checkbox
		if (StartWithWindowsCheckBox != null)
		{
		    // Initialize checkbox state from system or server setting
		    var isStartupEnabled = (_userData?.Minimized ?? false) || StartupService.IsStartupEnabled();
		    StartWithWindowsCheckBox.IsChecked = isStartupEnabled;
		    
		    // If server says minimized but startup is not enabled, enable it
		    if (_userData?.Minimized == true && !StartupService.IsStartupEnabled())
		    {
		        StartupService.SetStartupEnabled(true);
		    }
		    
		    StartWithWindowsCheckBox.IsCheckedChanged += (s, e) =>
		    {
		        var enabled = StartWithWindowsCheckBox.IsChecked ?? false;
		        StartupService.SetStartupEnabled(enabled);
		        
		        // Update server setting
		        if (_userData != null)
		        {
		            _userData.Minimized = enabled;
		            // Server and local-file updates are fire-and-forget; their failures are not
		            // observed here.
		            _ = _apiService.UpdateMinimizedAsync(_userData.Uuid, enabled);
		            
		            // Also update local file
		            if (_authManager != null)
		            {
		                _ = _authManager.UpdateUserDataAsync(_userData);
		            }
		        }
		    };
		}
	}

	/// <summary>
	/// async void so the constructor can start it; exceptions are caught inside, since none can
	/// reach a caller.
	/// </summary>
	private async void InitializeCustomUI()
	{
		try
		{
			UpdateStatus("Pronto para conectar");
			AddLog("Sistema DorneTix inicializado");

			// Set user name
			if (_userData != null)
			{
				AddLog($"Bem-vindo, {_userData.FirstName}!");
				AddLog($"Email: {_userData.Email}");
				if (UserNameLabel != null) UserNameLabel.Text = _userData.FirstName ?? "Usuário";
				
				// Configure layout based on user type
				ConfigureLayoutForUser(_userData.IsAdmin);
			}
			else
			{
				if (UserNameLabel != null) UserNameLabel.Text = "Visitante";
				ConfigureLayoutForUser(false);
			}

			// Load games from API
			AddLog("Carregando jogos disponíveis...");
			await LoadGamesAsync();
		}
		catch (Exception ex)
		{
			AddLog($"Erro na inicialização da UI: {ex.Message}");
		}
	}

	private async Task LoadGamesAsync()
	{
		try
		{
			if (_authManager != null)
			{
				// The token is refreshed before loading so the game manager gets a valid one;
				// without an auth manager it keeps the token from construction.
				await _authManager.EnsureValidTokenAsync();
				if (!string.IsNullOrEmpty(_authManager.CurrentSession?.Token))
				{
					_gameManager.SetAuthToken(_authManager.CurrentSession.Token);
				}
			}

			// Load games from API. The list reaches _games only once its favorites are marked, so
			// the WinDivert reroute never reads a loaded list that is still unmarked.
			var games = await _gameManager.LoadGamesAsync(forceRefresh: true);

			// Favorites, UI population, pending endpoint flush and auto mode all run only when at
			// least one game loaded.
			if (games.Count > 0)
			{
				AddLog($"{games.Count} jogo(s) carregado(s) com sucesso");

				// Load user's active/favorite games
				if (_userData != null && !string.IsNullOrEmpty(_userData.Uuid))
				{
					try
					{
						AddLog("Carregando jogos favoritos...");
						var activeGames = await _apiService.GetUserActiveGamesAsync(_userData.Uuid);

						if (activeGames.Count > 0)
						{
							AddLog($"{activeGames.Count} jogo(s) favorito(s) encontrado(s)");

							// Mark favorite games as optimized (checked)
							foreach (var activeGame in activeGames)
							{
								// Favorites not present in the loaded list are silently skipped.
								var game = games.FirstOrDefault(g => g.Uuid == activeGame.Uuid);
								if (game != null)
								{
									game.IsOptimized = true;
									AddLog($"  • {game.Name} marcado como favorito");
								}
							}
							// The reroute started by the constructor may have read _games before
							// these marks; it starts again with the favorites in place (not under
							// a connect that already waits on the first one).
							if (!connected && !_isConnecting)
								_winDivertInitTask = InitWinDivertGameRerouteAsync();
						}
						else
						{
							AddLog("Nenhum jogo favorito configurado");
						}
					}
					catch (Exception ex)
					{
						AddLog($"⚠ Erro ao carregar favoritos: {ex.Message}");
						AddLog("Jogos carregados sem favoritos - selecione manualmente");
					}
				}
				_games = games;

				// Populate UI with the games
				await RebuildGameCards();

			AddLog("Conecte para começar a otimizar");

			// Flush any endpoints that were discovered while disconnected.
			await SendPendingEndpointsAsync();

			// Apply auto mode preference from server
			if (_userData?.AutoMode == true)
			{
			    // The user toggle takes precedence; the admin toggle is set only when the user
			    // toggle is absent.
			    if (AutoModeToggle != null)
			        AutoModeToggle.IsChecked = true;
			    else if (AutoModeToggleAdmin != null)
			        AutoModeToggleAdmin.IsChecked = true;
			}
			}
			else
			{
				_games = games;
				AddLog("Nenhum jogo disponível no momento");
			}
		}
		catch (Exception ex)
		{
			AddLog($"Erro ao carregar jogos: {ex.Message}");
		}
		finally
		{
			// The overlay is hidden on every path, including errors and an empty game list.
			if (LoadingOverlay != null)
				LoadingOverlay.IsVisible = false;
		}
	}

	private void makeConfigDirectory()
	{
		try
		{
			if (!Directory.Exists(userDirectory))
			{
				var security = new DirectorySecurity();
				// Creates the directory owned by Administrators with full access only for
				// Administrators and SYSTEM, inheritance protected, so ordinary users cannot read
				// or alter the config. Only applied when the directory does not exist yet.
				security.SetSecurityDescriptorSddlForm("O:BAG:BAD:PAI(A;OICI;FA;;;BA)(A;OICI;FA;;;SY)");
				security.CreateDirectory(userDirectory);
				AddLog($"Diretório config criado: {userDirectory}");
			}
		}
		catch (Exception ex)
		{
			AddLog($"Erro ao criar diretório: {ex.Message}");
		}
	}

	private void tailLog()
	{
		// Starts from the oldest buffered entry so lines written before the thread started are
		// shown.
		var logCursor = Tunnel.Ringlogger.CursorAll;
		while (threadsRunning)
		{
			foreach (var line in log.FollowFromCursor(ref logCursor))
			{
				// These two handshake messages are filtered out of the visible log.
				if (!line.Contains("invalid nonce") && !line.Contains("Invalid MAC of handshake"))
				{
					AddLog(line);
				}
			}

			try
			{
				// Polls every 300 ms; an interrupt during the sleep ends the thread even if
				// threadsRunning is still true.
				Thread.Sleep(300);
			}
			catch
			{
				break;
			}
		}
	}
}
