// Older copies of MainWindow members that stand twice in the sources; the build keeps the fuller copy
// (see README). Kept out of the build.
namespace PriveVex;

public partial class MainWindow
{
    // from MainWindow.HubAndMonitoring.cs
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

    // from MainWindow.Multipath.cs
        private void RebuildTestSwitchButtons()
        {
            if (TestSwitchButtonsPanel == null) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try { TestSwitchButtonsPanel.Children.Clear(); } catch { }
            });
        }

        private void RebuildWinDivertTestButtons()
        {
            if (WinDivertTestButtonsPanel == null) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try { WinDivertTestButtonsPanel.Children.Clear(); } catch { }
            });
        }

    // from MainWindow.HubAndMonitoring.cs: PopulateHubUI's renderer for an older GameHubEntry (IconUrl, ServerAddress, ...) and a
    // HubServersList panel the XAML lacks; RebuildHubGameCards (MainWindow.GameCards.cs) renders today's entries.
    private async Task PopulateHubUIOldRenderer()
    {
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
                    var updatedEntry = new GameHubEntry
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
                    await _apiService.CreateOrUpdateHubEntryAsync(updatedEntry);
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
    // from MainWindow.HubCommands.cs: uncalled; it reads relays through a credential service and relay wrapper that exist
    // nowhere. The tunnel's AllowedIPs come from GetAllowedIPsForConfig (MainWindow.TunnelAndTray.cs).
        private async Task<List<string>> BuildWireGuardAllowedIpsAsync(Relay relay)
        {
            var allowedIps = new List<string>();

            string relayGatewayIp = !string.IsNullOrEmpty(relay.privateIp)
                ? relay.privateIp.Split('/')[0]
                : "10.0.0.100";

            allowedIps.Add($"{relayGatewayIp}/32");
            AddLog($"Gateway do relay (AllowedIP): {relayGatewayIp}/32");

            // Multipath: adiciona os IPs privados dos relays conhecidos.
            if (_useMultipathMode)
            {
                allowedIps.Add("10.99.0.1/32"); // Zenralia (relay principal)
                allowedIps.Add("10.30.0.1/32"); // RJ
                allowedIps.Add("10.40.0.1/32"); // SP
                allowedIps.Add("10.50.0.1/32"); // Miami
                allowedIps.Add("10.20.0.1/32"); // EU
            }

            // Adiciona gateways de TODOS os relays como AllowedIP extra (peer-swap fast)
            try
            {
                var allRelays = await _apiService.GetRelaysAsync();
                // Relays run in parallel; the fetched credentials are never used, and each task
                // returns the relay itself. A failure in any one task faults WhenAll and lands in
                // the catch below, so no extra gateway is added at all.
                var allResults = await Task.WhenAll(allRelays
                    .Where(r => r.IsAuthenticated)
                    .Select(async r =>
                    {
                        var creds = await _credentialService.GetCredentialsForRelayAsync(r.Relay.id);
                        return r.Relay;
                    })
                    .ToList());
                var resolvedRelays = allResults
                    .Where(o => o != null && !string.IsNullOrEmpty(o.privateIp));

                foreach (var r in resolvedRelays)
                {
                    var extraGw = r.privateIp.Split('/')[0];
                    var extraIpEntry = $"{extraGw}/32";
                    if (!allowedIps.Contains(extraIpEntry))
                    {
                        allowedIps.Add(extraIpEntry);
                        AddLog($"Gateway extra (peer-swap): {extraIpEntry} ({r.name})");
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog($"Aviso: falha buscar gateways extras: {ex.Message}");
            }

            var testIps = new List<string>
            {
                "1.1.1.1/32"
            };

            allowedIps.AddRange(testIps);
            AddLog($"IP de referência: 1.1.1.1/32 (para ping nacional)");

            var enabledGames = _games.Where(g => g.IsOptimized).ToList();

            if (enabledGames.Count > 0)
            {
                // The token is refreshed before any route loads so that the parallel loads below
                // all use the same token.
                await RefreshGameManagerToken();

                // Games that already have at least one active route are skipped, so only games
                // without usable routes are fetched again. The loop below reads GameRoute
                // afterwards, so it must wait for these loads to finish.
                var gameTasks = enabledGames
                    .Where(g => g.GameRoute == null || !g.GameRoute.Any(r => r.Active))
                    .ToList()
                    .Select(g => LoadGameRoutesWithRetry(g));
                await Task.WhenAll(gameTasks);

                AddLog($"Adicionando rotas de {enabledGames.Count} jogo(s) ativo(s):");

                int gamesAdded = 0;
                int totalRoutes = 0;

                foreach (var game in enabledGames)
                {
                    if (game.GameRoute == null || game.GameRoute.Count == 0)
                        continue;

                    foreach (var route in game.GameRoute.Where(r => r.Active))
                    {
                        if (string.IsNullOrEmpty(route.IpCidr))
                            continue;

                        // Normaliza múltiplas entradas (CSV/JSON-array)
                        var normalized = NormalizeIpCidr(route.IpCidr);
                        foreach (var ipCidr in normalized)
                        {
                            if (allowedIps.Contains(ipCidr)) continue;

                            allowedIps.Add(ipCidr);
                            totalRoutes++;

                            // Only the first 10 new routes across all games are logged. The
                            // summary below reports the rest, so totalRoutes keeps counting past
                            // 10.
                            if (gamesAdded < 10)
                            {
                                AddLog($"  • {game.Name}: {ipCidr} ({route.Hostname})");
                                gamesAdded++;
                            }
                        }
                    }
                }

                if (totalRoutes > 10)
                {
                    AddLog($"  ... e mais {totalRoutes - 10} rota(s) aplicadas");
                }
            }
            else
            {
                AddLog("Nenhum jogo ativo - apenas relay configurado");
            }

            // === Rotas do Hub de Jogos (servidor privado) ===
            if (_activeHubEntryIds.Count > 0)
            {
                foreach (var hubEntry in _gameHubEntries.Where(h => _activeHubEntryIds.Contains(h.Id)))
                {
                    // AllowedIP do hub privado
                    if (!string.IsNullOrEmpty(hubEntry.PrivateIpCidr))
                    {
                        foreach (var ipCidr in NormalizeIpCidr(hubEntry.PrivateIpCidr))
                        {
                            if (allowedIps.Contains(ipCidr)) continue;
                            allowedIps.Add(ipCidr);
                            AddLog($"  • Hub {hubEntry.ServerName}: {ipCidr} (privado)");
                        }
                    }

                    // Skip se hub é somente privado
                    if (hubEntry.PrivateOnly) continue;

                    // Endpoints públicos do hub; sem lista, usa o endereço de conexão.
                    var endpoints = (hubEntry.Endpoints != null && hubEntry.Endpoints.Count > 0)
                        ? hubEntry.Endpoints
                        : new List<GameHubEndpoint>
                        {
                            new GameHubEndpoint
                            {
                                PublicAddress = hubEntry.ConnectAddress,
                                SkipRedirectRelay = hubEntry.SkipRedirectRelay
                            }
                        };

                    foreach (var ep in endpoints)
                    {
                        if (string.IsNullOrEmpty(ep.PublicAddress)) continue;

                        // Skip se target == relay atual
                        if (!string.IsNullOrEmpty(ep.SkipRedirectRelay) &&
                            relay.name?.ToLowerInvariant().Contains(ep.SkipRedirectRelay.ToLowerInvariant()) == true)
                        {
                            AddLog($"  • Hub {hubEntry.ServerName}: pulando {ep.PublicAddress} (relay atual já é {ep.SkipRedirectRelay})");
                            continue;
                        }

                        try
                        {
                            // The text before the first ':' is taken as the host, so
                            // "play.example:19132" resolves "play.example". A bracketed IPv6
                            // literal would be cut at its first colon.
                            var host = ep.PublicAddress.Split(':')[0];
                            var addrs = await Dns.GetHostAddressesAsync(host);
                            // Only IPv4 results are kept, each as a /32. A DNS failure is logged
                            // per endpoint and does not stop the other endpoints or hubs.
                            foreach (var addr in addrs.Where(a => a.AddressFamily == AddressFamily.InterNetwork))
                            {
                                var entry = $"{addr}/32";
                                if (!allowedIps.Contains(entry))
                                {
                                    allowedIps.Add(entry);
                                    AddLog($"  • Hub {hubEntry.ServerName}: {entry} (público, {host})");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AddLog($"  • Hub {hubEntry.ServerName}: falha ao resolver {ep.PublicAddress}: {ex.Message}");
                        }
                    }
                }
            }

            // Dedup final preservando ordem de inserção
            var seenIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dedupedIps = new List<string>();
            foreach (var ip in allowedIps)
            {
                if (seenIps.Add(ip)) dedupedIps.Add(ip);
            }
            if (dedupedIps.Count < allowedIps.Count)
            {
                AddLog($"[Dedup] {allowedIps.Count - dedupedIps.Count} rotas duplicadas removidas");
            }

            return dedupedIps;
        }

}
