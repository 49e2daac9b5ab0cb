/*
 * Builds the two game lists in the main window and defines the small data types that sit beside
 * them. RebuildGameCards turns _games into cards with an optimization toggle, placing them in the
 * admin or regular container and recording each toggle and card by game Uuid in _gameButtons and
 * _gameCards. RebuildHubGameCards turns _gameHubEntries into server rows with join and address
 * buttons, and for private entries it shows a live server status line that is filled in later on
 * the UI thread. Both methods clear their container first and read the shared connected flag,
 * which locks every toggle and join button while a connection is active. WireGuardConfig renders
 * its fields as WireGuard configuration text, and WinDivertRelayOption displays as its Name.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Animation;
using Avalonia.Input;
using Avalonia;
using Avalonia.VisualTree;
using Avalonia.Threading;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Threading.Tasks;
using PriveVex.Services;
using PriveVex.Models;

namespace PriveVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds one tunnel configuration; ToString writes it in WireGuard's text format, with an
        /// [Interface] section for the local side and a [Peer] section for the server.
        /// </summary>
        internal class WireGuardConfig
        {
            public string PrivateKey { get; set; }
            public string PublicKey { get; set; }
            public string ServerPublicKey { get; set; }
            public string PresharedKey { get; set; }
            public string Endpoint { get; set; }
            public string[] AllowedIPs { get; set; }
            public string Address { get; set; }
            public string DNS { get; set; }
            /// <summary>
            /// Used as-is unless a caller sets another value, and it is always written into the
            /// Interface section.
            /// </summary>
            public int MTU { get; set; } = 1380;

            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.AppendLine("[Interface]");
                sb.AppendLine($"PrivateKey = {PrivateKey}");
                if (!string.IsNullOrEmpty(PublicKey))
                {
                    // The leading # makes this a comment line in the config format, so the public
                    // key is kept for reference but is not parsed as a setting.
                    sb.AppendLine($"# PublicKey = {PublicKey}");
                }
                sb.AppendLine($"Address = {Address}");
                if (!string.IsNullOrEmpty(DNS))
                {
                    sb.AppendLine($"DNS = {DNS}");
                }
                sb.AppendLine($"MTU = {MTU}");
                // A blank line separates the Interface and Peer sections.
                sb.AppendLine();
                sb.AppendLine("[Peer]");
                sb.AppendLine($"PublicKey = {ServerPublicKey}");
                if (!string.IsNullOrEmpty(PresharedKey))
                {
                    sb.AppendLine($"PresharedKey = {PresharedKey}");
                }
                sb.AppendLine($"Endpoint = {Endpoint}");
                sb.AppendLine($"AllowedIPs = {string.Join(", ", AllowedIPs)}");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Groups the endpoints that belong to one game, identified by its Uuid and display name.
        /// </summary>
        private class PendingGameEndpoints
        {
            public string GameUuid { get; set; } = "";
            public string GameName { get; set; } = "";
            public List<PendingEndpoint> Endpoints { get; set; } = new List<PendingEndpoint>();
        }

        private class PendingEndpoint
        {
            public int Port { get; set; }
            public string Ip { get; set; } = "";
            /// <summary>
            /// Defaults to "UDP" when a caller leaves the protocol unset.
            /// </summary>
            public string Protocol { get; set; } = "UDP";
        }

        /// <summary>
        /// The required fields have to be set in the object initializer. ToString returns Name, so
        /// a list or combo box holding these objects shows the relay's name.
        /// </summary>
        private sealed class WinDivertRelayOption
        {
            public required string Name;
            public required string Host;
            public required string Region;

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Rebuilds every card from scratch, one per game, with optimized games first. Icons are
        /// awaited one game at a time, so a slow download delays the cards that follow it.
        /// </summary>
        private async Task RebuildGameCards()
        {
            // Only the container that matches the admin flag is cleared and refilled; the other
            // one is left as it is.
            var activeContainer = _isAdmin ? GamesContainerAdmin : GamesContainer;
            activeContainer.Children.Clear();
            // The lookup dictionaries are cleared with the container so that they only ever point
            // at cards currently on screen, and games that were removed do not linger.
            _gameButtons.Clear();
            _gameCards.Clear();

            // OrderByDescending on a bool puts true before false, and because LINQ ordering is
            // stable, games keep their original relative order within each group.
            foreach (var game in _games.OrderByDescending(g => g.IsOptimized))
            {
                var card = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(13, 13, 13)),
                    Padding = new Avalonia.Thickness(15),
                    CornerRadius = new Avalonia.CornerRadius(8),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(48, 144, 161)),
                    BorderThickness = new Avalonia.Thickness(1),
                    Opacity = 1.0
                };

                var appContent = new Grid();
                appContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                appContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                appContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var iconBorder = new Border
                {
                    Width = 40,
                    Height = 40,
                    CornerRadius = new Avalonia.CornerRadius(8),
                    Margin = new Avalonia.Thickness(0, 0, 12, 0),
                    Background = new SolidColorBrush(Color.FromRgb(19, 97, 138)),
                    ClipToBounds = true
                };

                // A placeholder emoji is shown in three cases: there is no logo URL, the cache
                // returns no usable file, or the download or bitmap load throws.
                if (!string.IsNullOrEmpty(game.GameLogoUrl))
                {
                    try
                    {
                        // Download and cache icon
                        var iconPath = await _imageCacheService.DownloadAndCacheIconAsync(game.GameLogoUrl, game.Uuid);
                        // The file is checked as well as the path, because a returned path alone
                        // does not prove the file exists on disk.
                        if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
                        {
                            // The Bitmap is built inside the try, so an unreadable image file
                            // falls through to the placeholder in the catch block.
                            var iconImage = new Avalonia.Controls.Image
                            {
                                Source = new Bitmap(iconPath),
                                Stretch = Avalonia.Media.Stretch.UniformToFill
                            };
                            iconBorder.Child = iconImage;
                        }
                        else
                        {
                            var iconPlaceholder = new TextBlock
                            {
                                Text = "🎮",
                                FontSize = 24,
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                            };
                            iconBorder.Child = iconPlaceholder;
                        }
                    }
                    catch
                    {
                        var iconPlaceholder = new TextBlock
                        {
                            Text = "🎮",
                            FontSize = 24,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                        };
                        iconBorder.Child = iconPlaceholder;
                    }
                }
                else
                {
                    var iconPlaceholder = new TextBlock
                    {
                        Text = "🎮",
                        FontSize = 24,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    };
                    iconBorder.Child = iconPlaceholder;
                }

                Avalonia.Controls.Grid.SetColumn(iconBorder, 0);
                appContent.Children.Add(iconBorder);

                var nameText = new TextBlock
                {
                    Text = game.Name,
                    FontSize = 16,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(249, 249, 249)),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                Avalonia.Controls.Grid.SetColumn(nameText, 1);
                appContent.Children.Add(nameText);

                // The track color mirrors IsOptimized. Hit testing is turned off while connected,
                // so the toggle cannot be flipped during an active connection.
                var toggleBorder = new Border
                {
                    Width = 60,
                    Height = 30,
                    CornerRadius = new Avalonia.CornerRadius(15),
                    Background = game.IsOptimized ? new SolidColorBrush(Color.FromRgb(48, 144, 161)) : new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                    Padding = new Avalonia.Thickness(3),
                    Cursor = connected ? new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow) : new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                    IsHitTestVisible = !connected
                };

                // The knob sits on the right when the game is optimized and on the left otherwise,
                // which makes the on and off states visible without any animation.
                var toggleKnob = new Border
                {
                    Width = 24,
                    Height = 24,
                    CornerRadius = new Avalonia.CornerRadius(12),
                    Background = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = game.IsOptimized ? Avalonia.Layout.HorizontalAlignment.Right : Avalonia.Layout.HorizontalAlignment.Left,
                    IsHitTestVisible = !connected
                };

                toggleBorder.Child = toggleKnob;

                // Optimization toggle
                var btn = new Button
                {
                    Content = toggleBorder,
                    Tag = game.Uuid,
                    IsEnabled = !connected,
                    Background = Avalonia.Media.Brushes.Transparent,
                    BorderBrush = Avalonia.Media.Brushes.Transparent,
                    BorderThickness = new Avalonia.Thickness(0),
                    Padding = new Avalonia.Thickness(0),
                    Margin = new Avalonia.Thickness(0),
                    Cursor = connected ? new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow) : new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
                };

                // The style classes set the toggle's look, and "active" is added only for
                // optimized games so that styles can tell the two states apart.
                btn.Classes.Add("no-effects");
                btn.Classes.Add("game-toggle");
                if (game.IsOptimized)
                {
                    btn.Classes.Add("active");
                }

                // Every toggle shares this one handler; the game's Uuid in Tag is the only thing
                // that distinguishes one button from another.
                btn.Click += ToggleGameOptimization;

                Avalonia.Controls.Grid.SetColumn(btn, 2);
                appContent.Children.Add(btn);

                card.Child = appContent;
                
                activeContainer.Children.Add(card);
                
                // Store references
                _gameButtons[game.Uuid] = btn;
                // Indexer assignment overwrites existing keys, so if two games shared a Uuid both
                // cards would stay on screen but only the last one would be tracked here.
                _gameCards[game.Uuid] = card;
            }
        }

        /// <summary>
        /// Returns without doing anything if the hub container does not exist. Otherwise it
        /// rebuilds one row per hub entry in ascending DisplayOrder. Icons come only from the image
        /// cache and nothing is downloaded here, so an entry whose icon was never cached shows the
        /// placeholder.
        /// </summary>
        private async Task RebuildHubGameCards()
        {
            if (HubGamesContainer == null) return;
            
            HubGamesContainer.Children.Clear();

            foreach (var hubEntry in _gameHubEntries.OrderBy(h => h.DisplayOrder))
            {
                // Game card (Row-style)
                var card = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(13, 13, 13)),
                    Padding = new Avalonia.Thickness(18),
                    CornerRadius = new Avalonia.CornerRadius(10),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(48, 144, 161)),
                    BorderThickness = new Avalonia.Thickness(1)
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Icon
                var iconBorder = new Border
                {
                    Width = 52,
                    Height = 52,
                    CornerRadius = new Avalonia.CornerRadius(10),
                    Margin = new Avalonia.Thickness(0, 0, 16, 0),
                    Background = new SolidColorBrush(Color.FromRgb(19, 97, 138)),
                    ClipToBounds = true
                };

                // Any exception from the cache lookup is swallowed, leaving iconPath null, which
                // sends the row to the placeholder branch below.
                string? iconPath = null;
                try { 
                    iconPath = _imageCacheService.GetCachedIconPath(hubEntry.GameUuid); 
                }
                catch { }
                
                if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
                {
                    iconBorder.Child = new Avalonia.Controls.Image
                    {
                        Source = new Bitmap(iconPath),
                        Stretch = Avalonia.Media.Stretch.UniformToFill
                    };
                }
                else
                {
                    iconBorder.Child = new TextBlock
                    {
                        Text = "🎮", FontSize = 28,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    };
                }
                Avalonia.Controls.Grid.SetColumn(iconBorder, 0);
                grid.Children.Add(iconBorder);

                // Name + server info + Minecraft live status (buscado após conectar)
                var nameStack = new StackPanel { Spacing = 4, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
                // The title combines the game and server names, for example "GameName —
                // ServerName".
                nameStack.Children.Add(new TextBlock
                {
                    Text = $"{hubEntry.GameName} — {hubEntry.ServerName}",
                    FontSize = 16, FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(249, 249, 249))
                });
                // Private entries hide their address and show a fixed note instead; public entries
                // show ConnectAddress in a monospace font.
                nameStack.Children.Add(new TextBlock
                {
                    Text = hubEntry.PrivateOnly ? "Acesso somente via DorneTix" : hubEntry.ConnectAddress,
                    FontSize = 11, FontFamily = new Avalonia.Media.FontFamily("Consolas"),
                    Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180))
                });
                if (hubEntry.PrivateOnly)
                {
                    // Status do servidor Minecraft em uma única linha
                    var statusLabel = new TextBlock
                    {
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180))
                    };

                    // Live status is queried only while connected and only for entries in
                    // _activeHubEntryIds; every other private entry gets a prompt text instead.
                    if (connected && _activeHubEntryIds.Contains(hubEntry.Id))
                    {
                        statusLabel.Text = "Consultando status...";
                        nameStack.Children.Add(statusLabel);

                        // The address is split on ':' to get host and port. Example: "host:25570"
                        // gives port 25570, while "host" alone or a non-numeric port falls back to
                        // 25565.
                        var parts = hubEntry.ConnectAddress.Split(':');
                        var host = parts[0];
                        var port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 25565;
                        // The query runs without being awaited, so the rebuild finishes
                        // immediately and the label still reads "Consultando status..." until the
                        // query completes. 2000 is passed to QueryAsync along with the host and
                        // port.
                        _ = _minecraftStatus.QueryAsync(host, port, 2000).ContinueWith(t =>
                        {
                            var r = t.Result;
                            // ContinueWith does not run on the UI thread, so the label is updated
                            // through the dispatcher. Example: a result with 3 of 20 players, 45
                            // ms and an empty Version shows "🟢 3/20 jogador(es) · 45ms"; a null
                            // result shows the no-response text.
                            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            {
                                statusLabel.Text = r == null
                                    ? "🔴 Sem resposta do servidor"
                                    : $"🟢 {r.PlayersOnline}/{r.PlayersMax} jogador(es) · {r.LatencyMs}ms{(string.IsNullOrWhiteSpace(r.Version) ? "" : " · " + r.Version)}";
                            });
                        });
                    }
                    else
                    {
                        statusLabel.Text = "Conecte pra ver status ao vivo";
                        nameStack.Children.Add(statusLabel);
                    }
                }
                Avalonia.Controls.Grid.SetColumn(nameStack, 1);
                grid.Children.Add(nameStack);

                // Action button
                var actionStack = new StackPanel { Spacing = 8, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
                // Every join button is disabled while connected, so the "CONECTADO" label only
                // ever appears on a button that cannot be clicked. When not connected, the label
                // depends on whether the entry is private.
                var joinBtn = new Button
                {
                    Content = connected && _activeHubEntryIds.Contains(hubEntry.Id) ? "CONECTADO" : (hubEntry.PrivateOnly ? "CONECTAR" : "JOGAR"),
                    Tag = hubEntry.Id,
                    IsEnabled = !connected,
                    Padding = new Avalonia.Thickness(20, 10),
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
                };
                joinBtn.Classes.Add("primary");
                // Both handlers are attached to the same button and run in subscription order,
                // HubPlay_Click first and then OnHubServerButtonClick, each receiving the entry Id
                // in Tag.
                joinBtn.Click += HubPlay_Click;
                joinBtn.Click += OnHubServerButtonClick;
                actionStack.Children.Add(joinBtn);

                // Public entries get an enter button and private entries get a copy button; both
                // carry ConnectAddress in Tag rather than the entry Id.
                if (!hubEntry.PrivateOnly)
                {
                    var enterBtn = new Button
                    {
                        Content = "ENTRAR",
                        Tag = hubEntry.ConnectAddress,
                        Padding = new Avalonia.Thickness(20, 8),
                        FontSize = 11,
                        HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
                    };
                    enterBtn.Classes.Add("secondary");
                    enterBtn.Click += HubGoToGame_Click;
                    actionStack.Children.Add(enterBtn);
                }
                else
                {
                    var copyBtn = new Button
                    {
                        Content = "COPIAR IP",
                        Tag = hubEntry.ConnectAddress,
                        Padding = new Avalonia.Thickness(20, 8),
                        FontSize = 11,
                        HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
                    };
                    copyBtn.Classes.Add("secondary");
                    copyBtn.Click += HubCopyAddress_Click;
                    actionStack.Children.Add(copyBtn);
                }

                Avalonia.Controls.Grid.SetColumn(actionStack, 2);
                grid.Children.Add(actionStack);

                card.Child = grid;
                HubGamesContainer.Children.Add(card);
            }

            // Because the container was cleared at the start, this message becomes its only child
            // when there are no hub entries.
            if (_gameHubEntries.Count == 0)
            {
                HubGamesContainer.Children.Add(new TextBlock
                {
                    Text = "Nenhum servidor oficial disponível no momento.",
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180))
                });
            }
        }
    }
}
