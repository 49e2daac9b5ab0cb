using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Input;
using Avalonia.Threading;
using PriveVex.Data;
using PriveVex.Models;
using PriveVex.Services;

namespace PriveVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds every per-relay test button from the current pool, and refills the "+" dropdown
        /// with registry relays outside it. Safe to call again at any time, because the panel is
        /// cleared first.
        /// </summary>
        private void RebuildWinDivertTestButtons()
        {
            WinDivertTestButtonsPanel.Children.Clear();
            // A missing reroute counts as an empty pool, so the dropdown lists every registry
            // relay and the empty hint is shown.
            var poolRelays = _winDivertReroute?.GetRelayList() ?? new List<(string, string)>();

            // Rebuild the "+" dropdown with registry relays NOT currently in
            // the active pool, so a relay removed via "✕" can be added back.
            if (WinDivertAddRelayCombo != null)
            {
                // Relays are matched by Host, not by name, so two relays with the same name on
                // different hosts stay separate.
                var inPoolHosts = new HashSet<string>(
                    poolRelays.Select(r => r.Host));
                var available = _winDivertKnownRelays
                    .Where(r => !inPoolHosts.Contains(r.Host))
                    .Select(r => new WinDivertRelayOption
                    {
                        Name = r.Name,
                        Host = r.Host,
                        Region = r.Region,
                    })
                    .ToList();
                WinDivertAddRelayCombo.ItemsSource = available;
                // -1 clears the selection when every registry relay is already in the pool.
                WinDivertAddRelayCombo.SelectedIndex = available.Count > 0 ? 0 : -1;
            }

            // The dropdown is refreshed before this early return, so an empty pool still offers
            // relays to add back.
            if (poolRelays.Count == 0)
            {
                if (WinDivertTestEmptyHint != null)
                    WinDivertTestEmptyHint.IsVisible = true;
                return;
            }
            if (WinDivertTestEmptyHint != null)
                WinDivertTestEmptyHint.IsVisible = false;
            foreach (var (relayName, relayHost) in poolRelays)
            {
                // Kill switch: marks the relay as dead for 4000ms to simulate
                // a relay outage.
                var killBtn = new Button
                {
                    Content = $"☠ {relayName}",
                    FontSize = 10,
                    Padding = new Avalonia.Thickness(6, 4),
                    Margin = new Avalonia.Thickness(0, 0, 2, 4),
                    Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#4A1010")),
                    Tag = relayHost,
                };
                killBtn.Click += (s, e) =>
                {
                    // The host is read from Tag, not captured from the loop, so each handler acts
                    // on the relay its own button was built for.
                    if (s is Button btn && btn.Tag is string host)
                    {
                        // A null service and a refused kill both give false, so the log shows the
                        // same failure message for either case.
                        bool ok = _winDivertReroute?.KillRelay(host, 4000) ?? false;
                        AddLog(ok
                            ? $"[WinDivert-reroute] TESTE: {host} marcado como morto por 4000ms"
                            : $"[WinDivert-reroute] TESTE: falha ao matar {host} (WinDivert não iniciado?)");
                    }
                };
                WinDivertTestButtonsPanel.Children.Add(killBtn);

                // Isolate switch: routes traffic through this relay only,
                // for 30000ms.
                var isolateBtn = new Button
                {
                    Content = $"🔒 {relayName}",
                    FontSize = 10,
                    Padding = new Avalonia.Thickness(6, 4),
                    Margin = new Avalonia.Thickness(0, 0, 2, 4),
                    Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#103A4A")),
                    Tag = relayHost,
                };
                isolateBtn.Click += (s, e) =>
                {
                    if (s is Button btn && btn.Tag is string host)
                    {
                        // 30000ms is the isolation window passed to the service, much longer than
                        // the 4000ms kill.
                        bool ok = _winDivertReroute?.IsolateRelay(host, 30000) ?? false;
                        AddLog(ok
                            ? $"[WinDivert-reroute] TESTE: rota forçada SÓ {host} por 30000ms (isolado)"
                            : $"[WinDivert-reroute] TESTE: falha ao isolar {host} (WinDivert não iniciado?)");
                    }
                };
                WinDivertTestButtonsPanel.Children.Add(isolateBtn);

                // Remove switch: takes the relay out of the active pool —
                // distinct from the time-boxed ☠/🔒 which auto-restore. It can
                // be added back through the "+" dropdown.
                var removeBtn = new Button
                {
                    Content = "✕",
                    FontSize = 10,
                    Padding = new Avalonia.Thickness(6, 4),
                    Margin = new Avalonia.Thickness(0, 0, 8, 4),
                    Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#333")),
                    Tag = relayHost,
                };
                removeBtn.Click += (s, e) =>
                {
                    if (s is Button btn && btn.Tag is string host)
                    {
                        bool ok = _winDivertReroute?.RemoveRelay(host) ?? false;
                        AddLog(ok
                            ? $"[WinDivert-reroute] TESTE: {host} removido do pool de vez"
                            : $"[WinDivert-reroute] TESTE: falha ao remover {host} (WinDivert não iniciado?)");
                        // Rebuild only on success, since a failed remove leaves the pool
                        // unchanged. The rebuild clears the panel, which also drops the button
                        // that was clicked, and the removed host then appears in the "+" dropdown.
                        if (ok)
                            RebuildWinDivertTestButtons();
                    }
                };
                WinDivertTestButtonsPanel.Children.Add(removeBtn);
            }
        }
    }
}
