/*
 * Switches which relay carrier carries the tunnel, in one of two modes. In direct mode the
 * adapter's peer is pointed at the relay's own endpoint. In multipath mode the peer stays on the
 * local router's loopback endpoint, and only the peer key and the router's route list change. Each
 * successful swap follows the same order: SwapPeer on `_multiCarrierAdapter`, then `SetActive` on
 * `_multiCarrier`, then an 8-second `_swapGraceUntil` window, then `UpdateMultipathRoutes`.
 * `UpdateMultipathRoutes` recomputes the SP and MAO routes, can keep the previous MAO through the
 * sticky rule, pushes the routes to the router and re-syncs the peer credential or handshake. The
 * remaining handlers are manual test controls for forcing swaps, route loss and relay isolation.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using PriveVex.Services;

namespace PriveVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Manual switch to a named carrier. With the multipath router running there is no
        /// countdown: an SP-relay name goes through a forced TryMultipathSwap, and any other name
        /// is pinned as the MAO carrier. Otherwise it counts down and then peer-swaps the direct
        /// tunnel. Unlike TryAutoSwap, this path records no cooldown and no return block, so
        /// repeated tests can bounce between the same carriers.
        /// </summary>
        public async Task TestForceSwitchAsync(string targetCarrierName, int delaySeconds = 10)
        {
            // No multipath: força troca de SP relay (hot-swap) pelo carrier escolhido.
            if (_multipathRouter != null && _multipathRouter.IsRunning && _multiCarrier != null)
            {
                // Lookup is by exact name and takes the first match; an unknown name only logs and
                // returns.
                var target = _multiCarrier.Carriers.FirstOrDefault(c => c.Name == targetCarrierName);
                if (target == null) { AddLog($"[TestSwitch] carrier '{targetCarrierName}' não encontrado"); return; }
                // The SP-relay test decides whether the carrier replaces the tunnel's SP or only
                // becomes the MAO leg.
                if (MultiCarrierManager.IsSpDirectPublic(target.Name))
                {
                    AddLog($"[TestSwitch] multipath SP swap → {target.Name}");
                    // forcedSp overrides the best-score choice, and force skips the 10-point
                    // margin check inside TryMultipathSwap.
                    TryMultipathSwap(force: true, forcedSp: target);
                }
                else
                {
                    AddLog($"[TestSwitch] multipath MAO → {target.Name}");
                    // ForceSetMaoCarrier only changes manager state; the router sees the new MAO
                    // only after UpdateMultipathRoutes recomputes and pushes the routes.
                    _multiCarrier.ForceSetMaoCarrier(target);
                    UpdateMultipathRoutes();
                }
                return;
            }

            // The direct path needs both the manager and the adapter, because SwapPeer lives on
            // the adapter.
            if (_multiCarrier == null || _multiCarrierAdapter == null)
            {
                AddLog("[TestSwitch] manager ou adapter null — conecte primeiro");
                return;
            }
            var targetCarrier = _multiCarrier.Carriers.FirstOrDefault(c => c.Name == targetCarrierName);
            if (targetCarrier == null)
            {
                AddLog($"[TestSwitch] carrier '{targetCarrierName}' não encontrado");
                return;
            }

            AddLog($"[TestSwitch] ⏱ trocando pra {targetCarrier.Name} em {delaySeconds}s — alt-tab pro jogo agora!");
            // Logs once per second from delaySeconds down to 1, so the default of 10 waits about
            // 10 s. A value of zero or less skips the loop and swaps at once.
            for (int i = delaySeconds; i > 0; i--)
            {
                AddLog($"[TestSwitch] ...{i}");
                await Task.Delay(1000);
            }
            // A disconnect during the countdown stops the manager and clears both fields.
            if (_multiCarrier == null || _multiCarrierAdapter == null)
            {
                AddLog("[TestSwitch] desconectado durante a contagem — troca cancelada");
                return;
            }

            // The endpoint and public key are required; the client private key may be null and is
            // passed through unchanged.
            var newEp = MultiCarrierManager.BuildEndpoint(targetCarrier);
            var newPub = MultiCarrierManager.PubKeyBytes(targetCarrier);
            var newClientPriv = MultiCarrierManager.ClientPrivKeyBytes(targetCarrier);
            if (newEp == null || newPub == null)
            {
                AddLog("[TestSwitch] falha montando endpoint/pubkey");
                return;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // SwapPeer blocks this call, and the stopwatch measures how long it takes so the time
            // can be logged either way.
            bool ok = _multiCarrierAdapter.SwapPeer(newPub, newEp, 15, newClientPriv);
            sw.Stop();

            if (ok)
            {
                // Only a successful swap changes the active carrier, so on failure the manager
                // still reports the old one.
                _multiCarrier.SetActive(targetCarrier);
                // Usa direto (bypass) — forçar ida específica no teste.
                _relayGateway = !string.IsNullOrEmpty(targetCarrier.PrivateIp) ? targetCarrier.PrivateIp : targetCarrier.PublicIpv4;
                // The 8-second grace window matches the other swap paths, so stability ticks right
                // after the swap do not reset the baseline.
                _swapGraceUntil = DateTime.UtcNow.AddSeconds(8);
                AddLog($"[TestSwitch] ✓ peer-swap pra {targetCarrier.Name} OK ({sw.ElapsedMilliseconds}ms) gateway={_relayGateway}");
                UpdateMultipathRoutes();
                // The ping shown is the carrier's average RTT rounded to an int; for example, 42.6
                // ms becomes 43.
                int ping = (int)Math.Round(targetCarrier.AvgRttMs);
                UpdateStatus($"Conectado - DorneTix Server ({ping}ms){HubStatusSuffix()}");
                UpdateConnectionStatus("Conectado!", "✓", true, ping, 0);
            }
            else
            {
                AddLog($"[TestSwitch] ✗ peer-swap falhou ({sw.ElapsedMilliseconds}ms)");
            }
        }

        /// <summary>Seleciona o melhor carrier vivo (exclui atual e em cooldown), troca o peer
        /// do tunnel e atualiza rota + cooldown.
        /// Retorna true se swap efetivado.</summary>
        private bool TryAutoSwap()
        {
            // Multipath mode: use route-based swap instead of peer-swap
            if (_multipathRouter != null && _multipathRouter.IsRunning)
            {
                // When the router is running, the peer is the loopback router, so replacing the SP
                // key is the only peer-level swap; the direct-mode logic below would point the
                // peer at a relay and bypass the router.
                return TryMultipathSwap();
            }

            // The log says no swap is available, and returning false leaves the decision to the
            // caller.
            if (_multiCarrier == null || _multiCarrierAdapter == null)
            {
                AddLog("[AutoSwap] manager ou adapter null — sem swap disponível");
                return false;
            }

            // The active carrier is captured before any change so it can serve as the "from" side
            // of the cooldown and the return block.
            var active = _multiCarrier.Active;
            var now = DateTime.UtcNow;

            // Global degradation check: if ALL carriers have very high scores,
            // the problem is likely the USER's internet, not the VPN path.
            if (_multiCarrier.IsGlobalDegradation())
            {
                AddLog("[AutoSwap] todos carriers com score alto — problema de internet do usuário, aguardando");
                return false;
            }

            // Checa cooldown filtrando destinos recentes do swap e a exclusão
            // permanente de direção (só o double-swap A->B->A deve ser vedado,
            // não o swap para qualquer outro carrier).
            var candidates = _multiCarrier.Carriers
                .Where(c => c.Name != active?.Name && c.Score < double.MaxValue)
                .Where(c => !_recentSwapTargets.TryGetValue(c.Name, out var swappedAt)
                         || (now - swappedAt).TotalSeconds >= SwapCooldownSeconds)
                .Where(c => !_multiCarrier.IsReturnBlocked(active?.Name, c.Name))
                .OrderBy(c => c.Score)
                .ToList();

            // A candidate is excluded if it is active, has a MaxValue score, is still inside
            // SwapCooldownSeconds since it was last swapped to, or is blocked as a return from the
            // active carrier. An empty list means none is left.
            if (candidates.Count == 0)
            {
                // Only entries still inside the cooldown are named, so this can be empty when
                // every exclusion came from a score or a return block.
                var recentNames = string.Join(", ",
                    _recentSwapTargets.Where(kv => (now - kv.Value).TotalSeconds < SwapCooldownSeconds).Select(kv => kv.Key));
                AddLog($"[AutoSwap] todos carriers já tentados no cooldown ({recentNames}) — deixa o fluxo decidir se é internet do user");
                _sessionCollector.Log($"AutoSwap: cooldown esgotado ({recentNames})");
                return false;
            }

            // The list is sorted by ascending Score, so the first entry is the lowest score, which
            // is the one chosen.
            var target = candidates.First();
            AddLog($"[AutoSwap] tentando swap: {active?.Name ?? "?"} → {target.Name} (score={target.Score:F0})");

            // A null endpoint or public key aborts before the tunnel is touched, so the active
            // carrier stays unchanged.
            var newEp = MultiCarrierManager.BuildEndpoint(target);
            var newPub = MultiCarrierManager.PubKeyBytes(target);
            var newClientPriv = MultiCarrierManager.ClientPrivKeyBytes(target);
            if (newEp == null || newPub == null)
            {
                AddLog("[AutoSwap] falha montando endpoint/pubkey");
                return false;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The same SwapPeer call as the test switch, but aimed at the relay's real endpoint
            // rather than the router loopback.
            bool ok = _multiCarrierAdapter.SwapPeer(newPub, newEp, 15, newClientPriv);
            sw.Stop();

            if (ok)
            {
                _multiCarrier.SetActive(target);
                // Usa direto (bypass) — forçar ida específica do target quando swap é intencional.
                _relayGateway = !string.IsNullOrEmpty(target.PrivateIp) ? target.PrivateIp : target.PublicIpv4;
                // CRÍTICO: grace window por 8s. Durante esse período, ticks rápidos de
                // estabilidade NÃO invalidam o baseline.
                _swapGraceUntil = DateTime.UtcNow.AddSeconds(8);
                // Records the swap time for the cooldown filter and blocks the reverse direction.
                // After swapping A to B, B back to A is refused, while B to C stays allowed.
                _recentSwapTargets[target.Name] = DateTime.UtcNow;
                _multiCarrier.BlockReturnDirection(active?.Name, target.Name);
                AddLog($"[AutoSwap] ✓ swap pra {target.Name} OK ({sw.ElapsedMilliseconds}ms) gateway={_relayGateway}");
                _sessionCollector.Log($"AutoSwap: {active?.Name} → {target.Name} ({sw.ElapsedMilliseconds}ms)");
                // The heartbeat is sent only when multipath mode is off, with no MAO;
                // SendMultipathHeartbeat throttles repeats of the same pair.
                if (!_useMultipathMode)
                {
                    SendMultipathHeartbeat(spRelay: target.Name, maoCarrier: null);
                }
                // Recompute routes after AutoSwap changes active carrier
                UpdateMultipathRoutes();
                int newPing = (int)Math.Round(target.AvgRttMs);
                // Status updates are posted to the UI thread and not awaited, so true is returned
                // before they run.
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    UpdateStatus($"Conectado - DorneTix Server ({newPing}ms){HubStatusSuffix()}");
                    UpdateConnectionStatus("Conectado!", "✓", true, newPing, 0);
                });
                return true;
            }
            else
            {
                // On failure nothing is recorded, so the same target can be tried again on the
                // next call.
                AddLog($"[AutoSwap] ✗ swap pra {target.Name} falhou ({sw.ElapsedMilliseconds}ms)");
                return false;
            }
        }

        /// <summary>
        /// A thin alias over MultiCarrierManager.IsSpDirectPublic, used to filter SP candidates.
        /// </summary>
        private static bool IsSpRelayName(string name) => MultiCarrierManager.IsSpDirectPublic(name);

        /// <summary>
        /// SP swap in multipath mode. The peer endpoint is always the router loopback, and only the
        /// key pair changes. Without force, the swap happens only when the current SP is dead
        /// (score MaxValue) or scores at least 10 worse than the target. For example, current 60
        /// against target 52 gives a gap of 8 and no swap, while current 60 against target 45 gives
        /// a gap of 15 and a swap.
        /// </summary>
        private bool TryMultipathSwap(bool force = false, PriveVex.Models.CarrierEndpoint? forcedSp = null)
        {
            if (_multiCarrier == null || _multiCarrierAdapter == null) return false;

            // The current SP is resolved from the active carrier; without one there is nothing to
            // compare against, so false is returned.
            var currentSp = _multiCarrier.ResolveSpRelay(_multiCarrier.Active);
            if (currentSp == null) return false;

            // The best SP may be the current one; with a live current SP the 10-point rule below
            // then returns false, and with force it re-swaps onto the same SP. A forced SP (the
            // test switch's choice) takes the best SP's place.
            var targetSp = forcedSp ?? _multiCarrier.Carriers
                .Where(c => IsSpRelayName(c.Name) && c.HasZenraliaMultipath(c.Name) && c.Score < double.MaxValue)
                .OrderBy(c => c.Score)
                .FirstOrDefault();

            // Null only when no forcedSp was given and no live SP carrier has a multipath endpoint
            // for itself.
            if (targetSp == null)
            {
                AddLog("[AutoSwap] multipath: nenhum SP alternativo vivo");
                return false;
            }

            if (!force && currentSp.Score < double.MaxValue && (currentSp.Score - targetSp.Score) < 10)
                return false;

            // The loopback constant is parsed on each call; IPEndPoint.Parse throws on text it
            // cannot parse.
            var serverEp = IPEndPoint.Parse(MultipathRouterService.LOOPBACK_ENDPOINT);
            var newPub = MultiCarrierManager.PubKeyBytes(targetSp);
            var newClientPriv = MultiCarrierManager.ClientPrivKeyBytes(targetSp);
            // Only the public key is checked here, because the endpoint is fixed; a null client
            // private key is passed through.
            if (newPub == null)
            {
                AddLog("[AutoSwap] multipath: falha montando pubkey do SP target");
                return false;
            }

            AddLog($"[AutoSwap] multipath SP swap: {currentSp.Name} → {targetSp.Name} (score={targetSp.Score:F0})");

            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool ok = _multiCarrierAdapter.SwapPeer(newPub, serverEp, 15, newClientPriv);
            sw.Stop();

            if (ok)
            {
                // The manager records the new SP before the routes are recomputed, so
                // UpdateMultipathRoutes starts from the new SP.
                _multiCarrier.SetMultipathSp(targetSp.Name);
                _multiCarrier.SetActive(targetSp);
                _connectedSpName = targetSp.Name;
                // Reporting the new SP to the API is fire-and-forget; a failure is only logged
                // under the Connect tag and never undoes the swap.
                _ = Task.Run(async () =>
                {
                    try { await _apiService.ReportSpRelayAsync(targetSp.Name); }
                    catch (Exception ex) { AddLog("[Connect] report sp-relay: " + ex.Message); }
                });
                _swapGraceUntil = DateTime.UtcNow.AddSeconds(8);
                // Recomputing the routes after the swap moves the router's SP leg onto the new
                // relay.
                UpdateMultipathRoutes();
                AddLog($"[AutoSwap] multipath SP swap OK: {targetSp.Name} ({sw.ElapsedMilliseconds}ms)");
                _sessionCollector.Log($"MultipathSwap: {currentSp.Name} → {targetSp.Name} ({sw.ElapsedMilliseconds}ms)");

                // Syncar ping da UI
                int newPing = (int)Math.Round(targetSp.AvgRttMs);
                // As in TryAutoSwap, the UI sync is posted and not awaited.
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    UpdateStatus($"Conectado - DorneTix Server ({newPing}ms){HubStatusSuffix()}");
                    UpdateConnectionStatus("Conectado!", "✓", true, newPing, 0);
                });
                return true;
            }
            else
            {
                // A failed SwapPeer leaves the manager's SP and the active carrier unchanged.
                AddLog($"[AutoSwap] multipath SP swap falhou ({sw.ElapsedMilliseconds}ms)");
                return false;
            }
        }

        /// <summary>
        /// Tears down the multipath machinery and nulls each field, so later null checks in the
        /// swap paths stop early. Adapter disposal errors are swallowed so the router and heartbeat
        /// still stop.
        /// </summary>
        private void StopMultiCarrierManager()
        {
            _multiCarrier?.Stop();
            _multiCarrier = null;
            try { _multiCarrierAdapter?.Dispose(); } catch { }
            _multiCarrierAdapter = null;
            _multipathRouter?.Stop();
            _multipathRouter = null;
            _routeHeartbeat?.Stop();
            _routeHeartbeat = null;
            // Clearing the last routes makes the next session's first UpdateMultipathRoutes push
            // its routes instead of comparing them with the previous session's.
            _lastMultipathRoutes.Clear();
        }

        /// <summary>
        /// Recomputes the route list from the active carrier and pushes it to the router only when
        /// it differs from the last list pushed. It then repairs the tunnel peer if the SP changed
        /// inside the manager, or forces a handshake if only the MAO host changed.
        /// </summary>
        private void UpdateMultipathRoutes()
        {
            if (_multiCarrier == null) return;
            var active = _multiCarrier.Active;
            if (active == null) return;

            // The SP name is read before ComputeMultipathRoutes, so a change made during the
            // computation can be detected afterwards.
            string? oldSpName = _multiCarrier.CurrentMultipathSpName;
            // Passes a live-health lookup that reports (false, 0, 0) when the router has no data,
            // a dead-route test that ignores deaths the heartbeat flags as correlated, the number
            // 10, and whether every router circuit is open.
            var routes = _multiCarrier.ComputeMultipathRoutes(
                active,
                dest => (_multipathRouter != null && _multipathRouter.TryGetRealRouteHealth(dest, out var s, out var c))
                    ? (true, s, c)
                    : (false, 0d, 0L),
                dest => (_routeHeartbeat?.IsRouteDead(dest) ?? false)
                        && !(_routeHeartbeat?.IsCorrelatedDeath(dest) ?? false),
                10,
                _multipathRouter?.AllRoutesCircuitOpen() ?? false);
            // An empty result keeps the current routes instead of clearing them.
            if (routes.Count == 0) return;
            if (routes.SequenceEqual(_lastMultipathRoutes)) return;

            // The sticky rule can swap the MAO back, so equality is checked again; a sticky result
            // equal to the old list means no change.
            if (TryKeepStickyMao(routes, out var keptRoutes)) routes = keptRoutes;
            if (routes.SequenceEqual(_lastMultipathRoutes)) return;

            // The previous MAO is captured before `_lastMultipathRoutes` is overwritten; it is
            // null on the first push.
            string? oldMao = _lastMultipathRoutes.Count > 0 ? GetMaoRouteEndpoint(_lastMultipathRoutes) : null;
            _lastMultipathRoutes = new List<string>(routes);

            string spName = _multiCarrier.ResolveSpRelay(active)?.Name ?? active.Name;
            // spKind only labels the log line and is chosen by a substring match on the SP name.
            string spKind = spName.ToLowerInvariant().Contains("orcsp") ? "orcsp" : "akm";
            var currentMao = GetMaoRouteEndpoint(routes);
            var currentSp = GetSpRouteEndpoint(routes);
            string? currentMaoName = currentMao != null ? GetCarrierNameByEndpoint(currentMao) : null;
            string maoInfo = currentMaoName != null ? " + MAO via " + currentMaoName + "->" + spKind : " (sem MAO)";
            string spInfo = currentSp != null ? " + SP direto" : "";
            AddLog($"[Multipath] sp={spName}{maoInfo}{spInfo} routes=[{string.Join(", ", routes)}]");

            if (_multipathRouter != null && _multipathRouter.IsRunning)
            {
                // The router gets the new list only while it is running; the cached list is
                // updated either way.
                _multipathRouter.UpdateRoutes(routes);
            }

            var oldMaoHost = GetEndpointHost(oldMao);
            var newMaoHost = GetEndpointHost(currentMao);
            // Only the hosts are compared, so the same address with a different port is not a MAO
            // change. Both hosts must be known, so gaining or losing the MAO leg also does not
            // count.
            bool maoChanged = oldMaoHost != null && newMaoHost != null && oldMaoHost != newMaoHost;
            if (maoChanged)
            {
                var oldMaoName = GetCarrierNameByEndpoint(oldMao);
                AddLog("[RouteSwap] MAO: " + (oldMaoName ?? oldMao) + " -> " + (currentMaoName ?? currentMao));
            }

            // Without the router (direct tunnel) the peer is the relay itself and TryAutoSwap moves it;
            // LOOPBACK_ENDPOINT below is the router's address.
            if (_multipathRouter == null || !_multipathRouter.IsRunning) return;

            // SP mudou sem passar por SwapPeer: corrige a credencial do peer local.
            string? spAfter = _multiCarrier.CurrentMultipathSpName;
            // Set when the credential fix succeeds, because that SwapPeer already re-handshakes
            // and the MAO handshake below would repeat it.
            bool credentialFixed = false;
            // Runs only when both SP names are known and they differ.
            if (oldSpName != null && spAfter != null && spAfter != oldSpName)
            {
                if (_multiCarrierAdapter == null)
                {
                    AddLog($"[Multipath] SP trocou ({oldSpName} -> {spAfter}) mas _multiCarrierAdapter é null -- não deu pra corrigir a credencial");
                }
                else
                {
                    var newSpCarrier = _multiCarrier.Carriers.FirstOrDefault(c => c.Name == spAfter);
                    var serverEp = IPEndPoint.Parse(MultipathRouterService.LOOPBACK_ENDPOINT);
                    var newPub = newSpCarrier != null ? MultiCarrierManager.PubKeyBytes(newSpCarrier) : null;
                    var newClientPriv = newSpCarrier != null ? MultiCarrierManager.ClientPrivKeyBytes(newSpCarrier) : null;
                    if (newSpCarrier == null || newPub == null)
                    {
                        AddLog($"[Multipath] SP trocou ({oldSpName} -> {spAfter}) mas falhou montando pubkey do novo SP -- credencial NÃO corrigida");
                    }
                    else
                    {
                        AddLog($"[Multipath] SP trocou sem SwapPeer ({oldSpName} -> {spAfter}) — corrigindo credencial do peer local");
                        // On success, the manager's active carrier and `_connectedSpName` follow
                        // the new SP, and a grace window opens as after any swap.
                        if (_multiCarrierAdapter.SwapPeer(newPub, serverEp, 15, newClientPriv))
                        {
                            _multiCarrier.SetActive(newSpCarrier);
                            _connectedSpName = newSpCarrier.Name;
                            _swapGraceUntil = DateTime.UtcNow.AddSeconds(8);
                            credentialFixed = true;
                        }
                        else
                        {
                            AddLog("[Multipath] SwapPeer de correção falhou");
                        }
                    }
                }
            }

            // MAO trocou: força handshake imediato com o SP atual.
            if (maoChanged && !credentialFixed)
            {
                // Returns early because nothing below can proceed without the adapter.
                if (_multiCarrierAdapter == null)
                {
                    AddLog("[Multipath] MAO trocou mas _multiCarrierAdapter é null -- não deu pra forçar handshake");
                    return;
                }
                // spName falls back to the active carrier's name when no SP relay resolves.
                var spCarrier = _multiCarrier.Carriers.FirstOrDefault(c => c.Name == spName);
                var spServerEp = IPEndPoint.Parse(MultipathRouterService.LOOPBACK_ENDPOINT);
                var spPub = spCarrier != null ? MultiCarrierManager.PubKeyBytes(spCarrier) : null;
                var spClientPriv = spCarrier != null ? MultiCarrierManager.ClientPrivKeyBytes(spCarrier) : null;
                if (spCarrier == null || spPub == null)
                {
                    AddLog("[Multipath] MAO trocou mas falhou montando pubkey do SP atual -- handshake NÃO forçado");
                    return;
                }
                // Re-applies the current SP's key at the same loopback endpoint; the only effect
                // sought is an immediate handshake over the new MAO leg.
                bool handshakeOk = _multiCarrierAdapter.SwapPeer(spPub, spServerEp, 15, spClientPriv);
                AddLog(handshakeOk
                    ? "[Multipath] MAO trocou -- forçando handshake imediato (sem esperar o timer passivo)"
                    : "[Multipath] MAO trocou -- tentativa de forçar handshake falhou");
            }
        }

        /// <summary>
        /// Returns null for null or empty input. Text that does not parse as an endpoint comes back
        /// unchanged, and a host:port string yields only its host part.
        /// </summary>
        private static string? GetEndpointHost(string? endpoint)
        {
            if (string.IsNullOrEmpty(endpoint)) return null;
            if (!IPEndPoint.TryParse(endpoint, out var ep)) return endpoint;
            return ep.Address.ToString();
        }

        /// <summary>
        /// Maps a route endpoint back to a carrier name by comparing each carrier's multipath
        /// endpoint for the current SP. The first match wins, and null is returned when the
        /// manager, the active carrier or the SP is missing.
        /// </summary>
        private string? GetCarrierNameByEndpoint(string? endpoint)
        {
            if (_multiCarrier == null) return null;
            var active = _multiCarrier.Active;
            if (active == null) return null;
            var sp = _multiCarrier.ResolveSpRelay(active);
            if (sp == null) return null;
            foreach (var carrier in _multiCarrier.Carriers)
            {
                if (carrier.ZenraliaMultipathEndpointFor(sp.Name) == endpoint)
                    return carrier.Name;
            }
            return null;
        }

        /// <summary>
        /// Sends the SP/MAO heartbeat without awaiting it, and only when there is an API service,
        /// an SP name and a user UUID.
        /// </summary>
        private void SendMultipathHeartbeat(string? spRelay, string? maoCarrier)
        {
            if (_apiService == null || string.IsNullOrEmpty(spRelay)) return;

            var uuid = _userData?.Uuid;
            if (string.IsNullOrEmpty(uuid)) return;

            // Throttle: only resend when the SP/MAO pair changed or every 60s.
            var spChanged = spRelay != _lastHeartbeatSp || maoCarrier != _lastHeartbeatMao;
            // If the pair is unchanged and less than HeartbeatMinIntervalSec has passed since the
            // last send, the call is skipped.
            var due = (DateTime.UtcNow - _lastHeartbeatAt).TotalSeconds >= HeartbeatMinIntervalSec;
            if (!spChanged && !due) return;

            // The throttle state is updated before the send, so a failed send still counts as sent
            // for the next interval.
            _lastHeartbeatSp = spRelay;
            _lastHeartbeatMao = maoCarrier;
            _lastHeartbeatAt = DateTime.UtcNow;

            _apiService.SendMultiCarrierHeartbeatAsync(uuid, spRelay, maoCarrier);
        }

        // Returns the route endpoint for the active carrier's SP relay path.
        private string? GetSpRouteEndpoint(IReadOnlyList<string> routes)
        {
            // The SP route is the list entry equal to the SP relay's multipath endpoint; it is
            // null when that endpoint is absent from the list.
            if (_multiCarrier == null || routes.Count == 0) return null;
            var active = _multiCarrier.Active;
            var spRelay = _multiCarrier.ResolveSpRelay(active);
            var spEp = spRelay?.EndpointForMultipath;
            if (string.IsNullOrEmpty(spEp)) return null;
            return routes.FirstOrDefault(r => r == spEp);
        }

        // Returns the route endpoint for MAO path (any route not used by SP).
        private string? GetMaoRouteEndpoint(IReadOnlyList<string> routes)
        {
            // The MAO route is the first entry that is not the SP route. With routes [SP, X] it is
            // X, with only [SP] it is null, and if the SP route is not in the list it is simply
            // the first entry.
            var spEp = GetSpRouteEndpoint(routes);
            return routes.FirstOrDefault(r => r != spEp);
        }

        // Sticky: se a diferença de score do novo MAO é pequena, mantém rota atual.
        private bool TryKeepStickyMao(List<string> proposed, out List<string> result)
        {
            // Keeps the previous MAO when the SP is unchanged, the MAO differs, both carriers are
            // found, the previous one is alive, and it scores less than MultipathMaoFlapMs worse
            // than the new one. For example, previous 48 against new 40 is a gap of 8, which keeps
            // the previous MAO when the threshold is above 8.
            result = proposed;
            if (_multiCarrier == null) return false;
            // Both lists need at least two routes, since a single route has no separate MAO leg to
            // preserve.
            if (proposed.Count < 2 || _lastMultipathRoutes.Count < 2) return false;

            // Compute el SP y MAO previos SIN cambiar _lastMultipathRoutes (todavía).
            var prevSpEp = GetSpRouteEndpoint(_lastMultipathRoutes);
            var prevMaoEp = GetMaoRouteEndpoint(_lastMultipathRoutes);
            var newSpEp = GetSpRouteEndpoint(proposed);
            var newMaoEp = GetMaoRouteEndpoint(proposed);
            if (prevSpEp == null || newSpEp == null || prevSpEp != newSpEp) return false;
            if (prevMaoEp == null || newMaoEp == null || prevMaoEp == newMaoEp) return false;

            var carriers = _multiCarrier.Carriers;
            var spName = _multiCarrier.ResolveSpRelay(_multiCarrier.Active)?.Name;
            // sticky usa ORC/AKM — endpoint específico de MAO, não base.
            var prevCarrier = carriers.FirstOrDefault(c => c.ZenraliaMultipathEndpointFor(spName) == prevMaoEp);
            // Both MAO carriers are looked up by their endpoint for the current SP, matching how
            // the routes were built.
            var newCarrier = carriers.FirstOrDefault(c => c.ZenraliaMultipathEndpointFor(spName) == newMaoEp);
            if (prevCarrier == null || newCarrier == null) return false;
            if (prevCarrier.Score >= double.MaxValue) return false; // caminho morto, nao preservar

            if ((prevCarrier.Score - newCarrier.Score) < MultipathMaoFlapMs)
            {
                // Diferenca pequena: preserva MAO anterior propondo o prev no lugar.
                result = proposed.Select(r => r == newMaoEp ? prevMaoEp : r).ToList();
                // The previous MAO endpoint is substituted in place, so the route order and the SP
                // entry stay as proposed.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Test control that simulates loss on the last route, and only when at least two routes
        /// exist, so the connection keeps a working leg.
        /// </summary>
        private void TestDegradeRoute_Click(object? sender, RoutedEventArgs e)
        {
            if (_multipathRouter == null || !_multipathRouter.IsRunning)
            {
                AddLog("[TestDegrade] multipath não está rodando");
                return;
            }
            var routes = _multipathRouter.CurrentRoutes;
            if (routes.Count < 2)
            {
                AddLog("[TestDegrade] só tem 1 rota ativa agora -- precisa de 2 pra degradar só a redundante sem derrubar a conexão");
                return;
            }
            // The last route is the one degraded.
            var candidate = routes[^1];
            // According to the log text, this sends bursts of 20 packets per second for 15 s;
            // false means the router did not find the route.
            bool ok = _multipathRouter.SimulateRouteLoss(candidate, 20, 1000, 15000);
            AddLog(ok
                ? $"[TestDegrade] degradando {candidate} com rajadas de 20 pacotes/s por 15s"
                : $"[TestDegrade] falhou achando a rota {candidate}");
        }

        private void WinDivertClearIsolationButton_Click(object? sender, RoutedEventArgs e)
        {
            // Does nothing when the reroute service is absent, but the log line is written either
            // way.
            _winDivertReroute?.ClearIsolatedRelay();
            AddLog("[WinDivert-reroute] TESTE: isolamento de perna cancelado, rota normal de volta");
        }

        private void WinDivertAddRelayButton_Click(object? sender, RoutedEventArgs e)
        {
            var option = WinDivertAddRelayCombo?.SelectedItem as WinDivertRelayOption;
            if (option == null)
            {
                AddLog("[WinDivert-reroute] TESTE: escolha um relay no combo pra adicionar");
                return;
            }

            // added is false both when the service is null and when AddRelay refuses; the test
            // buttons are rebuilt only after a successful add.
            bool added = _winDivertReroute?.AddRelay(option.Host, option.Name, option.Region) ?? false;
            AddLog(added ? $"[WinDivert-reroute] TESTE: {option.Name}({option.Host}) devolvido ao pool" : "[WinDivert-reroute] TESTE: falha ao adicionar " + option.Host + " (WinDivert não iniciado?)");
            if (added) RebuildWinDivertTestButtons();
        }
    }
}
