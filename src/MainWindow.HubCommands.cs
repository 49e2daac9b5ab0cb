/*
 * Handles two hub buttons in the main window: one copies a command string stored in the button's
 * Tag to the clipboard and logs it, the other starts a connection to a hub server identified by a
 * long Tag. The connect path refuses while already connected or without an active subscription,
 * marks the hub active, makes sure the "mobalegends" game is optimized, hides the hub layout and
 * then calls Connect with the hub flag set.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading.Tasks;
using PriveVex.Models;

namespace PriveVex
{
    public partial class MainWindow : Window
    {
        // ================================================================
        // HUB DE JOGOS
        // ================================================================

        private async void OnCopyCommandClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            // The command text comes from the button's Tag, and a missing or empty Tag does
            // nothing.
            if (btn.Tag is not string command || string.IsNullOrEmpty(command)) return;

            try
            {
                var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(this);
                // If no clipboard is available, nothing is copied or logged.
                if (topLevel?.Clipboard is { } clipboard)
                {
                    await clipboard.SetTextAsync(command);
                    AddLog($"Copiado: {command} — cole em Multijogador → Adicionar Servidor");
                }
            }
            catch (Exception ex)
            {
                AddLog($"Erro ao copiar {command}: {ex.Message}");
            }
        }

        private async void OnHubServerButtonClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            // The Tag must hold a boxed long, so an int or string Tag is ignored.
            if (btn.Tag is not long hubId) return;

            var hub = _gameHubEntries.FirstOrDefault(h => h.Id == hubId);
            if (hub == null) return;

            if (connected)
            {
                AddLog("⚠ Desconecte para trocar de servidor no Hub de Jogos");
                UpdateStatus("Desconecte para trocar de servidor no Hub");
                return;
            }

            if (!hasActiveSubscription)
            {
                AddLog("⚠ Conexão bloqueada: Assinatura inativa");
                // This re-checks the subscription status, but this click still does not connect.
                await CheckSubscriptionStatusAsync();
                return;
            }

            // This runs before Connect so that Connect sees the hub's required region. Entries are
            // never removed here, so earlier hubs stay active.
            _activeHubEntryIds.Add(hub.Id);

            var mobaGame = _games.Find(g => g.Codename == "mobalegends");
            if (mobaGame != null && !mobaGame.IsOptimized)
            {
                mobaGame.IsOptimized = true;
                await _gameManager.UpdateGameOptimizationAsync(mobaGame.Uuid, true);
                await RebuildGameCards();
            }

            AddLog($"Hub: {hub.ServerName} ativado, conectando...");

            if (HubLayout != null) HubLayout.IsVisible = false;
            ConfigureLayoutForUser(_hubPreviousLayoutWasAdmin);
            _hubViewActive = false;

            // Clears any earlier manual disconnect request and marks the connection as started
            // from the hub before Connect runs.
            userRequestedDisconnect = false;
            _isHubConnection = true;
            await Connect();
        }
    }
}
