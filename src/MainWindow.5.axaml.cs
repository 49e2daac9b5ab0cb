using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Interactivity;
using PriveVex.Services;
using PriveVex.Models;
using System.Net;
using System.Net.Sockets;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Threading;
using System.Text.Json;
using Avalonia.Media;

namespace PriveVex;

public partial class MainWindow : Window
{

    //
    // Login & Admin
    //

    private async Task SyncUserActiveGamesAsync()
    {
        // Sincroniza o estado atual dos jogos otimizados com o backend
        try
        {
            // Without a user UUID there is nothing to address the update to, so the sync is
            // skipped instead of sent.
            if (_userData == null || string.IsNullOrEmpty(_userData.Uuid))
            {
                AddLog("⚠ Sincronização ignorada: usuário não identificado");
                return;
            }

            // Monta lista atual de jogos otimizados
            var currentActiveGames = _games
                .Where(g => g.IsOptimized)
                .Select(g => new ApiService.ActiveGame
                {
                    Uuid = g.Uuid,
                    Name = g.Name
                })
                .OrderBy(g => g.Uuid)
                .ToList();

            // Verifica se mudou em comparação com o que já está no backend
            var backendActiveGames = _userData.ActiveGames?
                .Select(ag => ag.Uuid ?? "")
                .Where(uuid => !string.IsNullOrEmpty(uuid))
                .OrderBy(id => id)
                .ToList() ?? new List<string>();

            // Both sides are sorted by UUID, so comparing the sequences means "same set"
            // regardless of order. Duplicate UUIDs still count, so [a, a] differs from [a].
            var currentIds = currentActiveGames.Select(g => g.Uuid).ToList();
            // Backend entries with a null or empty UUID were already dropped, so blank entries
            // alone never force a resync.
            if (currentIds.Count == backendActiveGames.Count &&
                currentIds.SequenceEqual(backendActiveGames))
            {
                AddLog("✓ Jogos favoritos já estão sincronizados com a nuvem");
                return;
            }

            AddLog($"Sincronizando {currentActiveGames.Count} jogo(s) favorito(s) com a nuvem...");
            // On failure _userData.ActiveGames is not changed, so the next call compares against
            // the old state and tries again.
            if (await _apiService.UpdateUserActiveGamesAsync(_userData.Uuid, currentActiveGames))
            {
                AddLog($"✓ Jogos favoritos sincronizados com a nuvem");
            }
            else
            {
                AddLog($"⚠ Erro ao sincronizar jogos com a nuvem");
            }
        }
        catch (Exception ex)
        {
            AddLog($"⚠ Erro ao sincronizar jogos: {ex.Message}");
        }
    }

    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AddLog("Fazendo logout...");

            // Encerrar sessão Hub no servidor
            if (_authManager != null)
            {
                await _authManager.LogoutAsync();
                AddLog("Sessão encerrada com sucesso");
            }

            // The Hub session is closed before the API tokens are cleared, so LogoutAsync can
            // still authenticate its call.
            _apiService.Logout();

            // Reabre janela de login
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var loginWindow = new LoginWindow(_apiService);
                // Substitui MainWindow pela LoginWindow durante o logout
                if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime classicDesktop)
                {
                    // The login window is made the lifetime's MainWindow before this window
                    // closes, so closing the main window does not end a desktop app whose shutdown
                    // depends on it.
                    classicDesktop.MainWindow = loginWindow;
                }
                loginWindow.Show();

                // Fecha MainWindow de verdade
                _isClosingForReal = true;
                Close();
            });
        }
        catch (Exception ex)
        {
            AddLog($"Erro ao fazer logout: {ex.Message}");
        }
    }

    private async void HubButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Remembers which layout was visible, so the back button returns to that one instead
            // of deciding from _isAdmin again.
            _hubPreviousLayoutWasAdmin = _isAdmin;
            if (AdminLayout != null) AdminLayout.IsVisible = false;
            if (UserLayout != null) UserLayout.IsVisible = false;
            if (HubLayout != null) HubLayout.IsVisible = true;
            _hubViewActive = true;
            AddLog("Abrindo Hub de Jogos...");
            await PopulateHubUI();
        }
        catch (Exception ex)
        {
            AddLog($"Erro ao abrir Hub de Jogos: {ex.Message}");
        }
    }

    private void HubBackButton_Click(object sender, RoutedEventArgs e)
    {
        if (HubLayout != null) HubLayout.IsVisible = false;
        ConfigureLayoutForUser(_hubPreviousLayoutWasAdmin);
        _hubViewActive = false;
    }

    private async Task PopulateHubUI()
    {
        try
        {
            // On failure the list falls back to empty, so the cards below render as an empty hub
            // rather than throwing.
            _gameHubEntries = await _apiService.GetGameHubAsync();
        }
        catch (Exception ex)
        {
            AddLog($"Erro ao buscar Hub de Jogos: {ex.Message}");
            _gameHubEntries = new List<GameHubEntry>();
        }

        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (HubServersList == null) return;

            // Every call rebuilds all cards from scratch; the toggle and remove-icon handlers call
            // back into this method to refresh.
            HubServersList.Children.Clear();

            var gamesPlayed = _userData?.ActiveGames ?? new List<ApiService.ActiveGame>();

            foreach (var entry in _gameHubEntries)
            {
                // Active state lives only in _activeHubEntryIds, so it survives re-renders but not
                // a restart.
                bool isActive = _activeHubEntryIds.Contains(entry.Id);
                // Games are matched by name, ignoring case, not by UUID.
                bool gamePlayed = gamesPlayed.Any(g => string.Equals(g.Name, entry.GameName, StringComparison.OrdinalIgnoreCase));

                var card = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(37, 37, 37)),
                    BorderBrush = new SolidColorBrush(isActive ? Color.FromRgb(102, 126, 234) : Color.FromRgb(47, 47, 47)),
                    BorderThickness = new Avalonia.Thickness(2),
                    CornerRadius = new Avalonia.CornerRadius(12),
                    Padding = new Avalonia.Thickness(20),
                    Margin = new Avalonia.Thickness(0, 0, 0, 16)
                };

                var card_stack = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Vertical,
                    Spacing = 0
                };

                // --- Cabeçalho: [ICON] Nome ●Ativo ---
                var header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Margin = new Avalonia.Thickness(0, 0, 0, 12)
                };

                // Ícone padrão por NomeJogo
                Avalonia.Controls.Control iconControl = new TextBlock { Text = GetDefaultGameHubIcon(entry.GameName), FontSize = 28, Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)) };

                var iconWrap = new Border
                {
                    Width = 48, Height = 48,
                    Background = new SolidColorBrush(Color.FromRgb(30, 32, 45)),
                    CornerRadius = new Avalonia.CornerRadius(8),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(60, 65, 90)),
                    BorderThickness = new Avalonia.Thickness(1),
                    ClipToBounds = true,
                    Margin = new Avalonia.Thickness(0, 0, 14, 0),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    [ToolTip.TipProperty] = "Clique para alterar o ícone",
                    Child = iconControl
                };

                // Botão sutil de remover ícone (X)
                bool hasEmojiDefault = !string.IsNullOrEmpty(entry.IconUrl) && entry.IconUrl.EndsWith("emoji", StringComparison.OrdinalIgnoreCase);
                bool hasCustomIcon = !string.IsNullOrEmpty(entry.IconUrl) && !hasEmojiDefault;

                var removeIconBtn = new Button
                {
                    Content = new TextBlock
                    {
                        Text = "X",
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.FromRgb(140, 145, 165))
                    },
                    Background = new SolidColorBrush(Avalonia.Media.Colors.Transparent),
                    BorderThickness = new Avalonia.Thickness(0),
                    Padding = new Avalonia.Thickness(4),
                    CornerRadius = new Avalonia.CornerRadius(4),
                    MinWidth = 0,
                    MinHeight = 0,
                    Width = 26,
                    Height = 26,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    [ToolTip.TipProperty] = "Remover Ícone",
                    Tag = entry.Id,
                    Margin = new Avalonia.Thickness(0, 10, 10, 0),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                    IsVisible = hasCustomIcon,
                    ZIndex = 10
                };

                removeIconBtn.Click += async (sndr, evArgs) =>
                {
                    if (!string.IsNullOrEmpty(entry.IconUrl))
                    {
                        string filename = SanitizeFilename(entry.IconUrl);
                        // Same "emoji" rule as above: a default icon has no cached file to delete.
                        if (!filename.EndsWith("emoji", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // The cache folder is derived from the path built for a
                                // placeholder name, so the file path is resolved the same way
                                // icons are stored.
                                string? cacheDir = Path.GetDirectoryName(GetLocalSvgPath("temp"));
                                if (cacheDir != null)
                                {
                                    string localPath = Path.Combine(cacheDir, filename);
                                    if (File.Exists(localPath)) File.Delete(localPath);
                                }
                            }
                            catch { }
                        }
                    }

                    // Copies the entry with IconUrl set to null. Fields left out of this
                    // initializer, such as ServerPort, Instructions, HideGame and IsOnline, go as
                    // their defaults.
                    var up = new GameHubEntry
                    {
                        Id = entry.Id,
                        ServerName = entry.ServerName,
                        ServerAddress = entry.ServerAddress,
                        GameName = entry.GameName,
                        Type = entry.Type,
                        DownloadUrl = entry.DownloadUrl,
                        IconUrl = null,
                        Position = entry.Position
                    };
                    await _apiService.CreateOrUpdateHubEntryAsync(up);
                    // Not awaited: the handler returns while the hub reloads.
                    _ = PopulateHubUI();
                };

                // Uri de Hyperlink de Baixar
                Uri? dlUri = null;
                if (!string.IsNullOrEmpty(entry.DownloadUrl))
                {
                    if (!entry.DownloadUrl.Contains("://"))
                        Uri.TryCreate("https://" + entry.DownloadUrl, UriKind.Absolute, out dlUri);
                    else
                        Uri.TryCreate(entry.DownloadUrl, UriKind.Absolute, out dlUri);
                }

                // Either of the two portal hosts, or no valid address, means the default portal
                // tooltip.
                bool hasCustomDlUrl = dlUri != null && dlUri.Host != "portal.game-hub.example" && dlUri.Host != "servidor.game-hub.example";

                // Título (Coluna 1 do Grid do Título)
                var titleStack = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Vertical,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 0, 10, 0)
                };

                titleStack.Children.Add(new TextBlock
                {
                    Text = entry.ServerName,
                    FontSize = 15,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(240, 242, 252))
                });
                
                var gamePanel = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Vertical,
                    Spacing = 1
                };
                gamePanel.Children.Add(new TextBlock
                {
                    Text = entry.GameName,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170))
                });
                
                if (entry.HideGame)
                {
                    // Barra diagonal ("/")
                    var canvas = new Panel { Width = 40, Height = 12, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
                    var slashLine = new Avalonia.Controls.Shapes.Line { StartPoint = new Avalonia.Point(2, 10), EndPoint = new Avalonia.Point(38, 2), Stroke = new SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 102, 102)), StrokeThickness = 1.2 };
                    canvas.Children.Add(slashLine);
                    gamePanel.Children.Add(canvas);

                    // Aviso em um segundo pequenino
                    var warningStack = new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 2,
                        Margin = new Avalonia.Thickness(0, 1, 0, 0)
                    };
                    warningStack.Children.Add(new TextBlock
                    {
                        Text = "🕒",
                        FontSize = 8.5,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Foreground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 102, 102))
                    });
                    warningStack.Children.Add(new TextBlock
                    {
                        Text = "Para segundos",
                        FontSize = 9,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Foreground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 102, 102))
                    });
                    gamePanel.Children.Add(warningStack);
                }

                titleStack.Children.Add(gamePanel);

                header.Children.Add(titleStack);

                // Badge Online
                var isOnline = entry.IsOnline;
                var statusBadge = new Border { CornerRadius = new Avalonia.CornerRadius(10), Padding = new Avalonia.Thickness(10, 3), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 14, 0) };
                statusBadge.Background = new SolidColorBrush(isOnline ? Color.FromRgb(63, 185, 80) : Color.FromArgb(255, 90, 90, 90));
                statusBadge.Child = new TextBlock { Text = isOnline ? "*Online" : "*Offline", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)) };

                // Ativo/Inativo (Coluna 2 do Grid do Card)
                var rightPanel = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 12,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
                };
                Grid.SetColumn(rightPanel, 2);

                // The negative right margin pulls the label closer to the toggle than the panel's
                // 12 px spacing.
                var balLabel = new TextBlock { Text = "BAL", Foreground = new SolidColorBrush(Color.FromRgb(130, 130, 140)), FontSize = 10, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, -6, 0) };
                var toggleBtn = new Button { Content = isActive ? "Ativo" : "Inativo" };
                toggleBtn.Tag = entry.Id;
                toggleBtn.Click += async (sndr, evArgs) =>
                {
                    // The Tag is compared as a boxed int, so it must have been set from an int Id.
                    if (toggleBtn.Tag is int targetId)
                    {
                        bool currentlyActive = _activeHubEntryIds.Contains(targetId);
                        if (currentlyActive)
                        {
                            _activeHubEntryIds.Remove(targetId);
                            AddLog($"Servidor Hub desativado: {entry.ServerName}");
                        }
                        else
                        {
                            _activeHubEntryIds.Add(targetId);
                            AddLog($"Servidor Hub ativado: {entry.ServerName}");
                        }
                        // Atualiza apenas o Hub, sem bloquear os indicadores de otimização do jogo principal
                        _ = PopulateHubUI();
                    }
                };

                var dlBtn = new Button
                {
                    Background = new SolidColorBrush(Avalonia.Media.Colors.Transparent),
                    BorderThickness = new Avalonia.Thickness(0),
                    Content = new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock { Text = "↓", FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(102, 126, 234)), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 2, 0) },
                            new TextBlock { Text = "DOWNLOAD", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(102, 126, 234)), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
                        }
                    },
                    Padding = new Avalonia.Thickness(0),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Tag = entry.DownloadUrl ?? "#",
                    [ToolTip.TipProperty] = hasCustomDlUrl ? "Baixar este Mod" : "Abrir Portal DorneTix"
                };
                dlBtn.Click += HubGoToGame_Click;

                rightPanel.Children.Add(statusBadge);
                rightPanel.Children.Add(balLabel);
                rightPanel.Children.Add(toggleBtn);
                rightPanel.Children.Add(dlBtn);
                header.Children.Add(rightPanel);

                card_stack.Children.Add(header);

                // --- Linha IP/Porta + botão copiar (full width) ---
                var ipRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Background = new SolidColorBrush(Color.FromRgb(22, 22, 32)),
                    Margin = new Avalonia.Thickness(0, 0, 0, 12)
                };

                var ipText = new TextBlock
                {
                    Text = $"{entry.ServerAddress}:{entry.ServerPort}",
                    FontFamily = new Avalonia.Media.FontFamily("Consolas, Courier New, monospace"),
                    FontSize = 24,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(240, 242, 252)),
                    Margin = new Avalonia.Thickness(16, 10, 12, 10),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                Grid.SetColumn(ipText, 0);
                ipRow.Children.Add(ipText);

                var copyBtn = new Button
                {
                    Content = new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock { Text = "COPY", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(102, 126, 234)), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
                        }
                    },
                    Background = new SolidColorBrush(Avalonia.Media.Colors.Transparent),
                    BorderThickness = new Avalonia.Thickness(0),
                    Padding = new Avalonia.Thickness(4, 10),
                    CornerRadius = new Avalonia.CornerRadius(0, 8, 8, 0),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    [ToolTip.TipProperty] = ">Copiar Endereço"
                };
                copyBtn.Click += async (snd, evt) =>
                {
                    try
                    {
                        // The clipboard is taken from the lifetime's main window or view, not from
                        // this card's window.
                        var clipboard = Application.Current?.ApplicationLifetime switch
                        {
                            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime classic => classic.MainWindow?.Clipboard,
                            Avalonia.Controls.ApplicationLifetimes.ISingleViewApplicationLifetime single => TopLevel.GetTopLevel(single.MainView)?.Clipboard,
                            _ => null
                        };
                        // When there is no clipboard, the copy silently does nothing here, unlike
                        // HubCopyAddress_Click.
                        if (clipboard != null)
                        {
                            await clipboard.SetTextAsync($"{entry.ServerAddress}:{entry.ServerPort}");
                            AddLog($"Endereço '{entry.ServerName}' copiado: {entry.ServerAddress}:{entry.ServerPort}");
                        }
                    }
                    catch (Exception ex) { AddLog($"Erro ao copiar: {ex.Message}"); }
                };
                Grid.SetColumn(copyBtn, 1);
                ipRow.Children.Add(copyBtn);

                card_stack.Children.Add(ipRow);

                // --- Menu colapsável de Instruções ---
                if (!string.IsNullOrWhiteSpace(entry.Instructions))
                {
                    var innerInstr = new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Vertical,
                        Spacing = 6,
                        Margin = new Avalonia.Thickness(12, 0, 12, 12),
                        IsVisible = false
                    };

                    innerInstr.Children.Add(new TextBlock
                    {
                        Text = entry.Instructions,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.FromRgb(168, 168, 168)),
                        TextWrapping = TextWrapping.Wrap,
                        LineHeight = 18
                    });

                    var chevronText = new TextBlock 
                    { 
                        Text = "˅", 
                        FontSize = 10, 
                        Foreground = new SolidColorBrush(Color.FromRgb(102, 126, 234)), 
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top 
                    };

                    var instrToggleBtn = new Button
                    {
                        Background = new SolidColorBrush(Avalonia.Media.Colors.Transparent),
                        BorderThickness = new Avalonia.Thickness(0),
                        Content = new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock { Text = "INSTRUÇÕES", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(102, 126, 234)), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                                chevronText
                            }
                        },
                        Padding = new Avalonia.Thickness(0),
                        Cursor = new Cursor(StandardCursorType.Hand),
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
                    };

                    instrToggleBtn.Click += (s, e) =>
                    {
                        // Hidden by default; each click flips visibility and the chevron together.
                        innerInstr.IsVisible = !innerInstr.IsVisible;
                        chevronText.Text = innerInstr.IsVisible ? "˄" : "˅";
                    };

                    // Card embrulhado com fundo claro no cabeçalho (faz o bloco da seção aparecer visualmente separado)
                    var instrCard = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(22, 22, 32)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(47, 47, 47)),
                        BorderThickness = new Avalonia.Thickness(1),
                        CornerRadius = new Avalonia.CornerRadius(8),
                        Margin = new Avalonia.Thickness(0, 0, 0, 6),
                        Child = new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Vertical,
                            Children =
                            {
                                new Border
                                {
                                    Background = new SolidColorBrush(Color.FromRgb(29, 29, 38)),
                                    CornerRadius = new Avalonia.CornerRadius(7, 7, 0, 0),
                                    Padding = new Avalonia.Thickness(10, 6),
                                    Child = instrToggleBtn
                                },
                                innerInstr
                            }
                        }
                    };

                    card_stack.Children.Add(instrCard);
                }

                card.Child = card_stack;
                HubServersList.Children.Add(card);
            }

        });
    }

    private async void HubPlay_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string gameName && !string.IsNullOrEmpty(gameName))
        {
            try
            {
                await _apiService.IncrementGamePlayAsync(gameName);
                AddLog($"✅ Play registrado para '{gameName}' (+1)");
                
                // Re-ramba o Hub UI para atualizar a aba do perfil se relevante
                _ = Dispatcher.UIThread.InvokeAsync(() => ShowUserProfile()); 
            }
            catch (Exception ex)
            {
                AddLog($"⚠️ Erro ao registrar play: {ex.Message}");
            }
        }
    }

    private void HubGoToGame_Click(object sender, RoutedEventArgs e)
    {

        if (sender is Button btn && btn.Tag is string url && !string.IsNullOrEmpty(url))
        {
            try
            {
                string finalUrl = url.Contains("://") ? url : "https://" + url;
                // Only http and https are opened; any other scheme is refused before reaching the
                // shell.
                if (!Uri.TryCreate(finalUrl, UriKind.Absolute, out var finalUri) ||
                    (finalUri.Scheme != Uri.UriSchemeHttp && finalUri.Scheme != Uri.UriSchemeHttps))
                {
                    AddLog($"Erro ao abrir {url}: endereço inválido");
                    return;
                }
                // UseShellExecute hands the URL to the system's default browser.
                Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = finalUri.AbsoluteUri,
                    UseShellExecute = true
                });
                AddLog($"Abrindo {url} no navegador...");
            }
            catch (Exception ex)
            {
                AddLog($"Erro ao abrir {url}: {ex.Message}");
            }
        }
    }

    private async void HubCopyAddress_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string addr && !string.IsNullOrEmpty(addr))
        {
            try
            {
                var clipboard = Application.Current?.ApplicationLifetime switch
                {
                    Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime classic => classic.MainWindow?.Clipboard,
                    Avalonia.Controls.ApplicationLifetimes.ISingleViewApplicationLifetime single => TopLevel.GetTopLevel(single.MainView)?.Clipboard,
                    _ => null
                };

                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(addr);
                    AddLog($"Endereço '{addr}' copiado para a área de transferência.");
                }
                else
                {
                    AddLog($"Erro: Área de transferência não encontrada.");
                }
            }
            catch (Exception ex)
            {
                AddLog($"Erro ao copiar: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Retorna o nome do(s) servidor(es) Hub ativos, para exibir no log do monitor.
    /// </summary>
    private string HubStatusSuffix()
    {
        // Returns an empty string when nothing is active, or when no active id matches a loaded
        // entry, so the log line gets no suffix.
        if (_activeHubEntryIds.Count == 0) return "";
        var names = _gameHubEntries
            .Where(h => _activeHubEntryIds.Contains(h.Id))
            .Select(h => h.ServerName)
            .ToList();
        if (names.Count == 0) return "";
        return $" · Hub: {string.Join(", ", names)}";
    }

    private void UpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AddLog("Abrindo gerenciador de atualizações...");
            var updateWindow = new UpdateWindow();
            updateWindow.Show();
        }
        catch (Exception ex)
        {
            AddLog($"Erro ao abrir gerenciador de atualizações: {ex.Message}");
        }
    }

    private void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://discord.gg/INVITE_CODE",
                UseShellExecute = true
            });
            AddLog("Abrindo Discord de suporte no navegador...");
        }
        catch (Exception ex)
        {
            AddLog($"Erro ao abrir Discord de suporte: {ex.Message}");
        }
    }

    //
    // Updates and Version
    //

    /// <summary>
    /// Atualiza o status da conexão na interface com mensagem, ícone e pings opcionais
    /// </summary>
    private void UpdateConnectionStatus(string message, string icon, bool showPingInfo, int ourServerPing = 0, int dorneTixPing = 0)
    {
        // Status updates are ignored while in the admin layout.
        if (_isAdmin) return;

        // Posted to the UI thread and not awaited, so it is safe to call from background threads.
        // The labels are updated after this method returns.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (ConnectionStatusMessage != null)
                ConnectionStatusMessage.Text = message;

            if (ConnectionStatusIcon != null)
                ConnectionStatusIcon.Text = icon;

            if (PingInfoPanel != null)
                PingInfoPanel.IsVisible = showPingInfo;

            if (showPingInfo)
            {
                // A ping of zero or less (-1 means failed) leaves the previous label text in
                // place.
                if (PingOurServerLabel != null && ourServerPing > 0)
                    PingOurServerLabel.Text = $"{ourServerPing} ms";

                if (PingDorneTixLabel != null && dorneTixPing > 0)
                    PingDorneTixLabel.Text = $"{dorneTixPing} ms";
            }
        });
    }

    /// <summary>
    /// Faz ping em um endereço e retorna o tempo de resposta em ms
    /// </summary>
    private async Task<int> PingAddressAsync(string address, int timeout = 100)
    {
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            // A timeout, or any status other than Success, gives -1. A 0 ms round trip returns 0,
            // which callers testing "> 0" count as no reply.
            var reply = await ping.SendPingAsync(address, timeout);

            if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                return (int)reply.RoundtripTime;
        }
        catch { }

        return -1;
    }

    /// <summary>
    /// Verifica conectividade com internet usando vários servidores conhecidos
    /// </summary>
    private async Task<bool> CheckInternetConnectivity()
    {
        var testServers = new[]
        {
            "203.0.113.10",
            "1.1.1.1",
            "8.8.8.8"
        };

        foreach (var server in testServers)
        {
            AddLog($"Verificando conectividade com internet ({server})...");
            // Servers are tried in order and the first reply wins.
            var ping = await PingAddressAsync(server, GetConfigurationTimeoutMs);

            if (ping > 0)
            {
                AddLog($"✓ Internet disponível via {server} (ping: {ping}ms)");
                return true;
            }
            AddLog($"✗ Sem resposta de {server}");
        }

        AddLog("✗ Sem conectividade com internet");
        return false;
    }

    //
    // Process Monitor
    //

    /// <summary>
    /// Tenta reconectar automaticamente sem perder tarefas do monitoramento
    /// </summary>
    private async Task AttemptReconnection()
    {
        AddLog("Iniciando reconexão automática...");

        try
        {
            // Parar apenas a reativação do serviço, não o monitoramento
            if (connected)
            {
                AddLog("Parando túnel WireGuard...");
                await disconnect();
            }

            // Aguardar antes de tentar reconectar
            AddLog("Aguardando 3 segundos para reconectar...");
            // Fixed 3 s gap between tearing the tunnel down and bringing it up.
            await Task.Delay(3000);

            // Tentar reconectar
            AddLog("Reconectando ao servidor DorneTix...");
            // Routes are saved before connect(), so the new tunnel is built with the current game
            // routes.
            SaveGameRoutes();
            await connect();

            // Reiniciar classificador de rotas se necessário
            if (ClassificationPeriodSeconds > 0)
            {
                AddLog("Reiniciando classificador de rotas...");
                StartClassificationTimer();
            }

            AddLog("✓ Reconexão concluída com sucesso");
        }
        catch (Exception ex)
        {
            AddLog($"✗ Erro durante reconexão: {ex.Message}");
        }
    }

    //
    // HELPER METHODS - PROCESS MONITOR
    //

    /// <summary>
    /// Inicia monitoramento de todos os processos dos jogos otimizados.
    /// </summary>
    private void StartProcessMonitoring()
    {
        // Limpar monitoramento anterior
        _processMonitor.ClearAll();
        // Both monitors and the shared endpoint set are cleared before games are registered again,
        // so nothing from an earlier session carries over.
        _windivertMonitor.ClearAll();
        _dynamicDetectedEndpoints.Clear();

        // Monitorar todos os jogos otimizados que tenham processos cadastrados
        var optimizedGames = _games.Where(g => g.IsOptimized).ToList();
        foreach (var game in optimizedGames)
        {
            // A game with no process names is logged and never monitored.
            if (game.ProcessName.Count > 0)
            {
                // Registrar cada processo do jogo separadamente, com os protocolos do jogo
                foreach (var processName in game.ProcessName)
                {
                    _processMonitor.AddProcess(processName, game.Name, game.Udp, game.Tcp);
                    _windivertMonitor.AddProcess(processName, game.Name, game.Udp, game.Tcp);
                }
                var protocolos = new List<string>();
                if (game.Udp) protocolos.Add("UDP");
                if (game.Tcp) protocolos.Add("TCP");
                AddLog($"[Monitor] Monitorando processo(s): {string.Join(", ", game.ProcessName)} ({game.Name}) [{string.Join("+", protocolos)}]");
            }
            else
            {
                AddLog($"[Monitor] ⚠ {game.Name} sem processos configurados - não será monitorado");
            }
        }

        // Iniciar monitoramento principal
        if (_processMonitor.IsMonitoring) _processMonitor.Stop();
        // Running monitors are stopped first, so Start never runs on top of a live loop.
        _processMonitor.Start(2000); // Verificar a cada 2 segundos
        
        // Iniciar monitoramento independente (WinDivert)
        if (_windivertMonitor.IsMonitoring) _windivertMonitor.Stop();
        _windivertMonitor.Start();
    }

    /// <summary>
    /// Para o monitoramento de processos, envia endpoints ao backend e limpa estado.
    /// </summary>
    private async Task StopProcessMonitoringAndReport()
    {
        // Parar timer de relatório periódico
        _reportTimer?.Dispose();
        _reportTimer = null;

        _processMonitor.Stop();
        _windivertMonitor.Stop();

        if (_dynamicDetectedEndpoints.Count > 0)
        {
            AddLog($"[Monitor] Sessão encerrada - {_dynamicDetectedEndpoints.Count} endpoint(s) detectado(s) no total");

            // Enviar endpoints para o backend (apenas os que ainda não estão no servidor)
            try
            {
                // Garantir que o token Hub está sincronizado
                if (_authManager != null)
                {
                    // The token is refreshed and copied into the API service before any report
                    // call.
                    await _authManager.EnsureValidTokenAsync();
                    if (!string.IsNullOrEmpty(_authManager.CurrentSession?.Token))
                    {
                        _apiService.SetTokens(_authManager.CurrentSession.Token, _authManager.CurrentSession.RefreshToken);
                    }
                }

                var optimizedGames = _games.Where(g => g.IsOptimized).ToList();
                foreach (var game in optimizedGames)
                {
                    var rawEndpoints = _processMonitor.GetDetectedEndpoints(game.Name);
                    // Endpoints from both monitors are merged; Union removes tuples that both of
                    // them saw.
                    var allEndpoints = rawEndpoints.Union(_windivertMonitor.GetDetectedEndpoints(game.Name)).ToList();
                    if (allEndpoints.Count == 0) continue;

                    // Filtrar apenas IPs que não estão no servidor
                    var newEndpoints = FilterNewEndpoints(game, allEndpoints);
                    if (newEndpoints.Count > 0)
                    {
                        AddLog($"[Monitor] Enviando {newEndpoints.Count} endpoint(s) novos de {game.Name} ({allEndpoints.Count - newEndpoints.Count} já conhecidos)");
                        await _apiService.ReportDetectedGameIpsAsync(game.Uuid, game.Name, newEndpoints);
                    }
                    else
                    {
                        AddLog($"[Monitor] {game.Name}: {allEndpoints.Count} endpoint(s) já conhecidos, nada a enviar");
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog($"[Monitor] Erro ao enviar endpoints ao servidor: {ex.Message}");
            }
        }

        // Limpar estado deste ciclo
        _dynamicDetectedEndpoints.Clear();
        _processMonitor.ClearAll();
        _windivertMonitor.ClearAll();
    }

    /// <summary>
    /// Callback quando o monitor encontra um processo não cadastrado que parece relacionado a um jogo favoritado
    /// </summary>
    private void OnFuzzyCandidateDetected(string gameName, string candidateProcessName, string registeredProcessName)
    {
        // Apenas loga — NÃO tenta corrigir automaticamente; a correção do
        // sis_game.process_name fica a cargo do admin, depois de confirmar
        // se o candidato é realmente o executável do jogo favoritado.
        AddLogQuiet($"[Monitor] 🔍 candidato não cadastrado pra revisão: processo '{candidateProcessName}' parece relacionado ao jogo favoritado '{gameName}' (cadastrado hoje: '{registeredProcessName}') -- se for o exe certo, corrigir sis_game.process_name no catálogo");
    }

    /// <summary>
    /// Callback quando o monitor detecta endpoints de um jogo.
    /// Adiciona IPs sem rota ao túnel e agenda o relatório ao backend.
    /// </summary>
    private void OnGameEndpointsDetected(string gameName, string processName, List<(string Ip, int Port, string Protocol)> newEndpoints)
    {
        // Verificar quais endpoints já estão no servidor
        var game = _games.FirstOrDefault(g => g.Name == gameName);
        var knownRoutes = game?.GameRoute?.Where(r => r.Active).Select(r => r.IpCidr).ToList() ?? new List<string>();

        // Calcular IPs atuais já com rota adicionada (para não duplicar)
        var currentRouteIps = _multipathRouter?.CurrentRoutes
            .Select(r => r.Substring(0, r.LastIndexOf(':')))
            .ToHashSet() ?? new HashSet<string>();

        // Filtrar endpoints que precisam de rota IMEDIATA: IP não conhecido E sem rota ativa
        var endpointsNeedingRoute = newEndpoints
            .Where(ep => !IsIpCoveredByRoutes(ep.Ip, knownRoutes) && !currentRouteIps.Contains(ep.Ip) && !_dynamicDetectedEndpoints.Contains(ep))
            .ToList();

        // Nothing is new here, so the report timer below is not reset and a steady stream of
        // already-routed packets never postpones the report.
        if (endpointsNeedingRoute.Count == 0)
            return;

        // Marcar todos os novos endpoints como detectados
        foreach (var ep in endpointsNeedingRoute)
            _dynamicDetectedEndpoints.Add(ep);

        // Records when the last new address arrived; the report timer below is restarted from this
        // same moment.
        _lastNewIpTime = DateTime.Now;

        // Adiciona LIVE no túnel (só vale se o túnel já estiver de pé -- o guard
        // de connected e a flag por-IP de "já aplicado" estão dentro do metodo).
        TryAddLiveAllowedIPs(endpointsNeedingRoute.Select(ep => ep.Ip).Distinct());

        // Resetar timer de 1 minuto para reportar ao backend (agrupa IPs novos)
        _reportTimer?.Dispose();
        // One-shot debounce: each new batch discards the pending timer and schedules a single
        // report 60 s later, so a burst of detections produces one call. The callback runs on a
        // thread-pool thread, not the UI thread.
        _reportTimer = new Timer(_ => ReportDetectedIpsToBackend(), null, 60_000, Timeout.Infinite);
    }

    /// <summary>
    /// Adiciona IPs novos no túnel sem reconectar (AllowedIPs do peer e rotas de OS).
    /// Se algo falhar, os IPs entram no próximo reconnect.
    /// </summary>
    private void TryAddLiveAllowedIPs(IEnumerable<string> ips)
    {
        // Só vale se o túnel já estiver de pé -- se não, o próximo reconnect pega.
        if (!connected)
        {
            AddLog($"[LiveRoute] ⚠ ignorado -- connected=false no momento da detecção (túnel ainda não confirmado ativo?)");
            return;
        }

        try
        {
            // Addresses already pushed live are skipped, so repeated detections of the same IP
            // never call AddAllowedIPs twice.
            var fresh = ips.Where(ip => !_liveAppliedAllowedIps.Contains(ip)).ToList();
            if (fresh.Count == 0) return;

            // The adapter is disposed at the end of this method; a fresh one is fetched on every
            // call.
            using var adapter = Tunnel.Service.GetAdapter(configFile);
            if (adapter == null)
            {
                AddLog($"[LiveRoute] ⚠ ignorado -- Tunnel.Service.GetAdapter(\"{configFile}\") retornou null pra {fresh.Count} IP(s) novo(s)");
                return;
            }

            var parsed = new List<(IPAddress ip, byte prefix)>();
            foreach (var s in fresh)
            {
                if (IPAddress.TryParse(s, out var addr))
                {
                    // Each address becomes a single-host entry: /32 for IPv4, /128 for IPv6.
                    var prefix = addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? (byte)128 : (byte)32;
                    parsed.Add((addr, prefix));
                }
            }
            // Strings that fail to parse are dropped silently; this log fires only when every
            // string failed.
            if (parsed.Count == 0)
            {
                AddLog($"[LiveRoute] ⚠ ignorado -- nenhum dos {fresh.Count} IP(s) passou em IPAddress.TryParse: {string.Join(", ", fresh)}");
                return;
            }

            // The OS routes are added only after the peer accepts the AllowedIPs; when this call
            // fails, no route is added and no IP is marked as applied.
            if (adapter.AddAllowedIPs(parsed))
            {
                // Adiciona rotas de OS -- sem elas, mesmo com o AllowedIP do peer no túnel,
                // pacotes pra esse IP saem pela rota atual (default gateway / multi-path)
                // e NÃO passam pelo nosso peer.
                int osRouteCount = 0;
                foreach (var p in parsed)
                {
                    if (adapter.AddRoute(p.ip, p.prefix))
                        osRouteCount++;
                    else
                        AddLog($"[LiveRoute] rota de OS falhou pra {p.ip} — pacote pode sair fora do túnel");
                }
                // Marcar como aplicado ANTES do próximo reconnect zerar a flag.
                foreach (var ip in fresh) _liveAppliedAllowedIps.Add(ip);
                AddLog($"[LiveRoute] +{parsed.Count} IP(s) no túnel sem reconectar ({osRouteCount} rota(s) de OS): {string.Join(", ", parsed.Select(p => p.Item1.ToString()))}");
                // The null-forgiving operator assumes the session collector exists whenever the
                // tunnel is connected; a null here is caught by the handler below and logged as an
                // error.
                _sessionCollector!.Log($"LiveRoute add: {string.Join(",", parsed.Select(p => p.Item1))} os_routes={osRouteCount}/{parsed.Count}");
            }
            else
            {
                AddLog($"[LiveRoute] AddAllowedIPs falhou pra {parsed.Count} IP(s) — vão entrar no próximo reconnect");
            }
        }
        catch (Exception ex)
        {
            AddLog($"[LiveRoute] erro: {ex.Message}");
        }
    }

    /// <summary>
    /// Verifica se um IP já consta nas rotas conhecidas (ex: "52.11.83.8" ou "52.11.83.8/32")
    /// </summary>
    private static bool IsIpCoveredByRoutes(string ip, List<string> routes)
    {
        foreach (var route in routes)
        {
            if (string.IsNullOrEmpty(route)) continue;
            // A single IpCidr value can hold several entries separated by commas, semicolons or
            // spaces.
            var parts = route.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var cidr = part.Trim();
                // Match exato
                if (cidr == ip + "/32" || cidr == ip)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Filtra endpoints que já estão no servidor (IPs conhecidos + rotas ativas).
    /// Apenas endpoints novos serão enviados ao backend.
    /// </summary>
    private static List<(string Ip, int Port, string Protocol)> FilterNewEndpoints(SisGame game, List<(string Ip, int Port, string Protocol)> endpoints)
    {
        // Se o jogo não tem rotas/IPs cadastrados, tudo é novo
        if (game.GameRoute == null || game.GameRoute.Count == 0)
            return endpoints;

        // Coletar IPs conhecidos das rotas ativas
        var knownIps = new HashSet<string>();
        foreach (var route in game.GameRoute)
        {
            if (string.IsNullOrEmpty(route.IpCidr)) continue;
            // Extrair IP sem prefixo CIDR (ex: "52.11.83.8/32" → "52.11.83.8")
            var parts = route.IpCidr.Split('/');
            var ip = parts[0].Trim();
            if (!string.IsNullOrEmpty(ip))
                knownIps.Add(ip);
        }

        // Retornar apenas endpoints cujo IP ainda não está no servidor
        return endpoints.Where(e => !knownIps.Contains(e.Ip)).ToList();
    }

    /// <summary>
    /// Reporta IPs dinâmicos detectados ao backend (1 minuto após o último IP novo).
    /// Apenas endpoints novos (que não estão no servidor) são enviados.
    /// </summary>
    private void ReportDetectedIpsToBackend()
    {
        // _dynamicDetectedEndpoints only gates the report. What is actually sent comes from the
        // monitors' per-game lists, which may hold endpoints that already had routes.
        if (_dynamicDetectedEndpoints.Count == 0)
            return;

        var optimizedGames = _games.Where(g => g.IsOptimized).ToList();
        foreach (var game in optimizedGames)
        {
            var rawEndpoints = _processMonitor.GetDetectedEndpoints(game.Name);
            var allEndpoints = rawEndpoints.Union(_windivertMonitor.GetDetectedEndpoints(game.Name)).ToList();
            if (allEndpoints.Count == 0) continue;

            var newEndpoints = FilterNewEndpoints(game, allEndpoints);
            if (newEndpoints.Count > 0)
            {
                AddLog($"[Monitor] Enviando {newEndpoints.Count} endpoint(s) novos de {game.Name} ({allEndpoints.Count - newEndpoints.Count} já conhecidos)");
                // Fire-and-forget: failures are not observed here, and the fallback file below is
                // deleted before these calls finish.
                _ = _apiService.ReportDetectedGameIpsAsync(game.Uuid, game.Name, newEndpoints);
            }
            else
            {
                AddLog($"[Monitor] {game.Name}: todos endpoints já conhecidos, nada a enviar");
            }
        }

        // Limpar arquivo de fallback após o relatório
        try
        {
            // Removes the crash fallback even when a report call later fails, so those endpoints
            // are not resent from disk.
            var fallbackPath = Path.Combine(AppContext.BaseDirectory, "Config", "pending_endpoints.json");
            if (File.Exists(fallbackPath)) File.Delete(fallbackPath);
        }
        catch { }
    }

    /// <summary>
    /// Salva endpoints pendentes em arquivo como fallback caso o app caia sem reportar.
    /// </summary>
    private void SavePendingEndpointsToDisk()
    {
        // The file is written only when at least one game has endpoints; an earlier file is
        // otherwise left as it is.
        if (_dynamicDetectedEndpoints.Count == 0) return;

        try
        {
            var optimizedGames = _games.Where(g => g.IsOptimized).ToList();
            var pending = new List<PendingGameEndpoints>();

            foreach (var game in optimizedGames)
            {
                var rawEndpoints = _processMonitor.GetDetectedEndpoints(game.Name);
                var allEndpoints = rawEndpoints.Union(_windivertMonitor.GetDetectedEndpoints(game.Name)).ToList();
                if (allEndpoints.Count == 0) continue;

                pending.Add(new PendingGameEndpoints
                {
                    GameUuid = game.Uuid,
                    GameName = game.Name,
                    Endpoints = allEndpoints.Select(e => new PendingEndpoint
                    {
                        Ip = e.Ip,
                        Port = e.Port,
                        Protocol = e.Protocol
                    }).ToList()
                });
            }

            if (pending.Count > 0)
            {
                var fallbackPath = Path.Combine(AppContext.BaseDirectory, "Config", "pending_endpoints.json");
                var json = JsonSerializer.Serialize(pending);
                // Overwrites any previous file wholesale, with every endpoint per game and no
                // filtering against known routes.
                File.WriteAllText(fallbackPath, json);
            }
        }
        catch { }
    }
}
