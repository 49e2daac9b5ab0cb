/*
 * Runs the desktop start sequence: it fixes the pt-BR culture, runs the Velopack startup hook,
 * then starts an unawaited chain that shows a splash window, waits for the update feed to answer,
 * offers any Velopack update as mandatory, asks for terms acceptance when the stored version
 * differs, and finally opens the main window for a restored session or the login window. The steps
 * run strictly in that order, and an exception in any of them still falls through to the session
 * step so the splash gets replaced. The _splash field is shared: it is created first, owns the
 * terms dialog and is closed last.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PriveVex;
using PriveVex.Services;
using Velopack;
using Velopack.Sources;

namespace PriveVex
{
    /// <summary>
    /// Avalonia application root; all start-up logic after XAML loading runs from
    /// OnFrameworkInitializationCompleted.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Compared by exact string equality with the trimmed content of the terms file, so any
        /// edit to this value makes NeedsTermsAcceptance return true for every user on their next
        /// start.
        /// </summary>
        private const string CurrentTermsVersion = "2026-05-05"; // Atualize quando mudar os termos

        /// <summary>
        /// This class only ever sets it to true, in CheckAndApplyUpdatesAsync when Velopack reports
        /// a newer release; being public and static, it can be read anywhere in the app.
        /// </summary>
        public static bool HasPendingUpdate { get; set; } = false;

        /// <summary>
        /// Null until ContinueInitializationAsync creates it on the UI thread; the terms dialog
        /// uses it as its owner, and TryRestoreSessionAsync closes it once the real window is
        /// shown.
        /// </summary>
        private Window? _splash;

        /// <summary>
        /// The fixed addresses the code probes (internet check, baseline ping, IPv6 check); the
        /// PRIVEVEX_PROBE_HOST environment variable points them at another host, such as this machine.
        /// </summary>
        public static string ProbeAddress(string address) =>
            Environment.GetEnvironmentVariable("PRIVEVEX_PROBE_HOST") is { Length: > 0 } host ? host : address;

        // Feed do Velopack e sonda de conectividade; PRIVEVEX_UPDATE_URL aponta para outro servidor.
        public static string UpdateFeedUrl { get; } =
            Environment.GetEnvironmentVariable("PRIVEVEX_UPDATE_URL") is { Length: > 0 } url ? url : "https://releases.updates.example";

        /// <summary>Per-user folder of the terms file, also for the tunnel config and the local databases.</summary>
        public static string ConfigDir => Path.GetDirectoryName(GetTermsFilePath())!;

        /// <summary>
        /// Sets the culture before the XAML is loaded, so anything parsed or formatted during
        /// loading already uses pt-BR.
        /// </summary>
        public override void Initialize()
        {
            // Força cultura pt-BR no nível do app
            var culture = new CultureInfo("pt-BR");
            // The Default* properties cover threads that have no culture of their own, such as
            // thread pool threads running the async continuations below.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            // Set explicitly as well because this thread is already running and is the UI thread
            // that builds every window.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            Console.WriteLine("[STARTUP] OnFrameworkInitializationCompleted iniciado");
            Console.WriteLine("[STARTUP] Executando VelopackApp.Build().Run()");
            
            // Velopack's startup hook; it runs before any window exists so that Velopack can
            // handle its own install and update events first.
            VelopackApp.Build().Run();
            
            Console.WriteLine("[STARTUP] VelopackApp.Build().Run() concluído");
            
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                Console.WriteLine("[STARTUP] Iniciando fluxo de updates e login...");
                // Not awaited: this method returns at once and the windows appear as each
                // asynchronous step completes. Only the classic desktop lifetime gets a start
                // sequence, so other lifetimes show no window from here.
                ContinueInitializationAsync(desktop);
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Also creates the per-user folder under LocalApplicationData when it is missing, on every
        /// call, including each read of ConfigDir. It returns the path whether or not the file
        /// exists, and it throws if the folder can't be created; both callers catch that.
        /// </summary>
        private static string GetTermsFilePath()
        {
            var userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorneTix");
            if (!Directory.Exists(userFolder))
            {
                Directory.CreateDirectory(userFolder);
            }
            return Path.Combine(userFolder, "terms_accepted.txt");
        }

        /// <summary>
        /// Returns true when the terms must be shown: the file is still missing after the migration
        /// attempt, its content differs from CurrentTermsVersion, or any step throws.
        /// </summary>
        private bool NeedsTermsAcceptance()
        {
            try
            {
                var termsFile = GetTermsFilePath();

                // Migração única: copia do diretório de instalação (versões antigas gravavam lá)
                if (!File.Exists(termsFile))
                {
                    // The copy only runs when the per-user file is absent, so a later file in the
                    // install folder never overwrites an acceptance already stored per user.
                    var oldFile = Path.Combine(AppContext.BaseDirectory, "Config", "terms_accepted.txt");
                    if (File.Exists(oldFile))
                        File.Copy(oldFile, termsFile, true);
                }

                if (!File.Exists(termsFile))
                    return true; // Primeiro uso - mostra termos

                // Trim drops surrounding whitespace, so a file holding the version followed by a
                // line break still equals CurrentTermsVersion and returns false.
                var acceptedVersion = File.ReadAllText(termsFile).Trim();

                // Se a versão aceita é diferente da atual, pede novo aceite
                return acceptedVersion != CurrentTermsVersion;
            }
            catch
            {
                return true; // Em caso de erro, mostra os termos por segurança
            }
        }

        /// <summary>
        /// Writes just the version string. A failed write is ignored, which leaves the old file or
        /// no file behind, so the user is asked again on the next start.
        /// </summary>
        private void SaveTermsAccepted()
        {
            try
            {
                File.WriteAllText(GetTermsFilePath(), CurrentTermsVersion);
            }
            catch
            {
                // Silencioso - não crítico
            }
        }


        /// <summary>
        /// Order matters: connectivity is checked first so the update check can reach the feed, and
        /// the update runs before terms and login so an outdated build never gets as far as login.
        /// The splash stays visible throughout until TryRestoreSessionAsync replaces it.
        /// </summary>
        private async Task ContinueInitializationAsync(IClassicDesktopStyleApplicationLifetime desktop)
        {
            Console.WriteLine("[INIT] ContinueInitializationAsync iniciado");

            // Splash while the start sequence waits; it closes when the login or main window opens.
            await Dispatcher.UIThread.InvokeAsync(() => (_splash = CreateLoadingWindow()).Show());
            
            try
            {
                // Aguardar conexão com internet antes de verificar updates
                await WaitForInternetAsync();
                
                // Verificar atualizações PRIMEIRO (antes de login)
                Console.WriteLine("[INIT] Chamando CheckAndApplyUpdatesAsync...");
                await CheckAndApplyUpdatesAsync();
                Console.WriteLine("[INIT] CheckAndApplyUpdatesAsync concluído");

                // Verificar se precisa aceitar novos termos
                if (NeedsTermsAcceptance())
                {
                    Console.WriteLine("[INIT] Termos de uso atualizados - exigindo aceite...");
                    // The terms dialog is modal over the splash, which must already be set; the
                    // async lambda runs on the UI thread and its Accepted value becomes the result
                    // here.
                    var accepted = await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        var eula = new EulaWindow();
                        await eula.ShowDialog(_splash!);
                        return eula.Accepted;
                    });
                    // Refusing ends the app with exit code 0 and returns before the session step,
                    // so neither a login window nor a main window is created.
                    if (!accepted)
                    {
                        Console.WriteLine("[INIT] Usuário recusou os termos - fechando");
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            desktop.Shutdown(0);
                        });
                        return;
                    }
                    // Saved only after acceptance, so closing the dialog any other way asks again
                    // next time.
                    SaveTermsAccepted();
                }

                // Iniciar fluxo de login
                Console.WriteLine("[INIT] Chamando TryRestoreSessionAsync...");
                // This is the step that replaces the splash with the login or main window.
                await TryRestoreSessionAsync(desktop);
                Console.WriteLine("[INIT] TryRestoreSessionAsync concluído");
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including from the dialogs, is logged and
                // the session step still runs so the user is not left with only the splash. If the
                // session step itself threw inside the try, it runs here a second time, and an
                // exception from this call leaves the method.
                Console.WriteLine($"[INIT] ERRO na inicialização: {ex.Message}");
                Console.WriteLine($"[INIT] Stack: {ex.StackTrace}");
                
                // Mesmo com erro, tenta abrir login
                await TryRestoreSessionAsync(desktop);
            }
        }

        /// <summary>
        /// Builds a terms window in code and returns true only if its accept button is clicked.
        /// Because Show is not modal, the answer comes back through the TaskCompletionSource: each
        /// button sets it and closes the window, and the Closed handler sets false only if nothing
        /// was set yet. The text is read from EULA.txt in the install folder, with a fixed message
        /// when the file is missing or can't be read.
        /// </summary>
        private async Task<bool> ShowTermsDialog()
        {
            var tcs = new TaskCompletionSource<bool>();

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var dialog = new Window
                {
                    Title = "Termos de Uso Atualizados - DorneTix",
                    Width = 600,
                    Height = 500,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    CanResize = false,
                    Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#0D0D0D"))
                };

                // DockPanel fills its last child over the remaining space, so the text box added
                // last sits between the top texts and the bottom buttons.
                var panel = new DockPanel { Margin = new Avalonia.Thickness(20) };

                var title = new TextBlock
                {
                    Text = "Termos de Uso Atualizados",
                    FontSize = 18,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#60d1e6")),
                    Margin = new Avalonia.Thickness(0, 0, 0, 10)
                };
                DockPanel.SetDock(title, Dock.Top);
                panel.Children.Add(title);

                var subtitle = new TextBlock
                {
                    Text = "Atualizamos nossos termos de uso. Leia e aceite para continuar usando o DorneTix.",
                    FontSize = 12,
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#B4B4B4")),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(0, 0, 0, 15)
                };
                DockPanel.SetDock(subtitle, Dock.Top);
                panel.Children.Add(subtitle);

                var buttonPanel = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 10,
                    Margin = new Avalonia.Thickness(0, 15, 0, 0)
                };

                var refuseBtn = new Button
                {
                    Content = "Recusar e Sair",
                    Width = 130,
                    Height = 35,
                    Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6464")),
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.White)
                };

                var acceptBtn = new Button
                {
                    Content = "Aceitar e Continuar",
                    Width = 150,
                    Height = 35,
                    Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#3090A1")),
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.White)
                };

                // TrySetResult is used because Close then raises Closed, and a second plain
                // SetResult on an already completed task would throw.
                refuseBtn.Click += (s, e) =>
                {
                    tcs.TrySetResult(false);
                    dialog.Close();
                };

                acceptBtn.Click += (s, e) =>
                {
                    tcs.TrySetResult(true);
                    dialog.Close();
                };

                buttonPanel.Children.Add(refuseBtn);
                buttonPanel.Children.Add(acceptBtn);
                DockPanel.SetDock(buttonPanel, Dock.Bottom);
                panel.Children.Add(buttonPanel);

                var termsText = new TextBox
                {
                    IsReadOnly = true,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    FontSize = 11,
                    Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1A1A1A")),
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#D0D0D0")),
                    BorderThickness = new Avalonia.Thickness(1),
                    BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#3090A1"))
                };
                try
                {
                    var eulaPath = Path.Combine(AppContext.BaseDirectory, "EULA.txt");
                    termsText.Text = File.Exists(eulaPath)
                        ? File.ReadAllText(eulaPath)
                        : "Arquivo de termos não encontrado.";
                }
                catch
                {
                    termsText.Text = "Erro ao carregar termos de uso.";
                }
                // Added after the docked children so that it is the one that fills the remaining
                // space.
                panel.Children.Add(termsText);

                dialog.Content = panel;

                // Covers closing through the title bar: the wait ends with false instead of
                // hanging forever.
                dialog.Closed += (s, e) =>
                {
                    if (!tcs.Task.IsCompleted)
                        tcs.TrySetResult(false);
                };

                // Define como janela principal
                if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    // Registers the dialog as the lifetime's main window while it is open.
                    desktop.MainWindow = dialog;
                }

                dialog.Show();
            });

            return await tcs.Task;
        }

        /// <summary>
        /// Any response counts as online, even an error status, because GetAsync throws only when
        /// the request fails or times out. With the defaults the worst case is 10 attempts of up to
        /// 5 s each plus 9 waits of 3 s, about 77 s, after which startup continues offline.
        /// </summary>
        private async Task WaitForInternetAsync(int maxRetries = 10, int delayMs = 3000)
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            
            for (int i = 1; i <= maxRetries; i++)
            {
                try
                {
                    await http.GetAsync(UpdateFeedUrl);
                    Console.WriteLine($"[INIT] Internet disponível (tentativa {i})");
                    return;
                }
                catch
                {
                    Console.WriteLine($"[INIT] Aguardando internet... tentativa {i}/{maxRetries}");
                    // There is no wait after the last attempt, since the loop ends there anyway.
                    if (i < maxRetries)
                        await Task.Delay(delayMs);
                }
            }
            
            Console.WriteLine("[INIT] Internet não disponível após todas as tentativas - continuando mesmo assim");
        }

        /// <summary>
        /// Asks the Velopack feed for a newer release and, when one exists, blocks startup on the
        /// mandatory update dialog. Any exception, from creating the manager through the dialog, is
        /// logged and startup simply continues.
        /// </summary>
        private async Task CheckAndApplyUpdatesAsync()
        {
            Console.WriteLine("[AUTO-UPDATE] Iniciando verificação de atualizações...");
            
            try
            {
                // SimpleWebSource reads the release feed from UpdateFeedUrl, the same address
                // WaitForInternetAsync probed.
                var mgr = new UpdateManager(new SimpleWebSource(UpdateFeedUrl));
                Console.WriteLine($"[AUTO-UPDATE] UpdateManager criado. Versão atual: {mgr.CurrentVersion}");

                Console.WriteLine("[AUTO-UPDATE] Verificando updates...");

                // Usa Velopack para buscar updates
                var updates = await mgr.CheckForUpdatesAsync();
                
                Console.WriteLine($"[AUTO-UPDATE] CheckForUpdatesAsync retornou: {(updates != null ? "atualização disponível" : "nenhuma atualização")}");

                // A null result means no newer release, and startup continues to the terms check.
                if (updates != null)
                {
                    // Marca que há update pendente
                    HasPendingUpdate = true;
                    
                    // Taken from the full release so the dialog shows the version that will
                    // actually be installed.
                    var newVersion = updates.TargetFullRelease.Version;
                    Console.WriteLine($"[AUTO-UPDATE] Atualização obrigatória para versão {newVersion}");

                    // Aguardar splash/login estarem prontos
                    await Task.Delay(500);

                    // Atualização obrigatória - usuário deve aceitar
                    var userAccepted = await Dispatcher.UIThread.InvokeAsync<bool>(async () =>
                    {
                        return await ShowMandatoryUpdateDialog(newVersion.ToString(), mgr, updates);
                    });

                    // Refusal shuts the desktop lifetime down with exit code 0.
                    if (!userAccepted)
                    {
                        // Usuário recusou - fechar app
                        Console.WriteLine("[AUTO-UPDATE] Usuário recusou atualização obrigatória - fechando app");
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                            {
                                desktop.Shutdown(0);
                            }
                        });
                        return;
                    }
                }
                else
                {
                    Console.WriteLine("[AUTO-UPDATE] Nenhuma atualização disponível - continuando normalmente");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AUTO-UPDATE] Erro ao verificar atualizações: {ex.Message}");
                Console.WriteLine($"[AUTO-UPDATE] Stack trace: {ex.StackTrace}");
                // Continua normalmente se falhar
            }
        }

        /// <summary>
        /// Borderless fixed-size window with an indeterminate progress bar. With
        /// SystemDecorations.None there is no close button, so it stays open until the code closes
        /// it.
        /// </summary>
        private Window CreateLoadingWindow()
        {
            var window = new Window
            {
                Title = "DorneTix",
                Width = 350,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                CanResize = false,
                SystemDecorations = SystemDecorations.None,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#022C43")),
                TransparencyLevelHint = new[] { Avalonia.Controls.WindowTransparencyLevel.None }
            };

            var panel = new StackPanel
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Spacing = 20
            };

            var logo = new TextBlock
            {
                Text = "DorneTix",
                FontSize = 28,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#60d1e6")),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            panel.Children.Add(logo);

            var progressBar = new ProgressBar
            {
                IsIndeterminate = true,
                Width = 200,
                Height = 4,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#3090A1"))
            };
            panel.Children.Add(progressBar);

            var message = new TextBlock
            {
                Text = "Carregando...",
                FontSize = 12,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#B4B4B4")),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            panel.Children.Add(message);

            window.Content = panel;
            return window;
        }

        /// <summary>
        /// Non-modal update window whose result comes through a TaskCompletionSource. The
        /// isDownloading flag is captured by the button handlers and stops a second click from
        /// starting a parallel download. Refusal, or closing the window, completes with false; a
        /// finished download calls ApplyUpdatesAndRestart and completes with true.
        /// </summary>
        private async Task<bool> ShowMandatoryUpdateDialog(string newVersion, UpdateManager mgr, UpdateInfo updates)
        {
            var tcs = new TaskCompletionSource<bool>();
            var isDownloading = false;

            var dialog = new Window
            {
                Title = "⚠ Atualização Obrigatória - DorneTix",
                Width = 500,
                Height = 280,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                CanResize = false,
                ShowInTaskbar = true,
                SystemDecorations = SystemDecorations.Full
            };

            var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 15 };

            var title = new TextBlock
            {
                Text = $"⚠ Nova versão disponível: v{newVersion}",
                FontSize = 16,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFC800"))
            };
            panel.Children.Add(title);

            var messageText = new TextBlock
            {
                Text = "Esta atualização é OBRIGATÓRIA para continuar usando o DorneTix.\n\nVocê deve atualizar agora ou fechar o aplicativo.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontSize = 14
            };
            panel.Children.Add(messageText);

            // Barra de progresso (inicialmente invisível)
            var progressBar = new ProgressBar
            {
                Height = 25,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                IsVisible = false
            };
            panel.Children.Add(progressBar);

            var progressLabel = new TextBlock
            {
                Text = "",
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                IsVisible = false,
                FontWeight = Avalonia.Media.FontWeight.Bold
            };
            panel.Children.Add(progressLabel);

            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Spacing = 10
            };

            var noButton = new Button
            {
                Content = "✗ Fechar Aplicativo",
                Width = 150,
                Height = 40,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF6464"))
            };

            var yesButton = new Button
            {
                Content = "✓ Atualizar Agora",
                Width = 150,
                Height = 40,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#64C864"))
            };

            // Both buttons are disabled during the download, but the window's own close button
            // stays active, and closing it completes with false through the Closed handler.
            yesButton.Click += async (s, e) =>
            {
                if (isDownloading) return;
                
                isDownloading = true;
                yesButton.IsEnabled = false;
                noButton.IsEnabled = false;
                progressBar.IsVisible = true;
                progressLabel.IsVisible = true;
                messageText.Text = "Baixando atualização... Aguarde.";

                try
                {
                    // Download com progresso
                    await mgr.DownloadUpdatesAsync(updates, (percent) =>
                    {
                        // Velopack may report progress from a worker thread, so each percent is
                        // posted to the UI thread; the post is not awaited, so the download never
                        // waits on the UI.
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            progressBar.Value = percent;
                            progressLabel.Text = $"{percent}%";
                        });
                    });

                    messageText.Text = "Download concluído! Reiniciando para aplicar...";
                    // The one-second pause leaves the "download complete" message visible before
                    // the restart.
                    await Task.Delay(1000);

                    // Aplica e reinicia
                    mgr.ApplyUpdatesAndRestart(updates);
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[AUTO-UPDATE] Erro ao baixar: {ex.Message}");
                    messageText.Text = $"Erro ao baixar atualização: {ex.Message}\n\nTente novamente ou feche o aplicativo.";
                    yesButton.IsEnabled = true;
                    noButton.IsEnabled = true;
                    progressBar.IsVisible = false;
                    progressLabel.IsVisible = false;
                    isDownloading = false;
                }
            };

            noButton.Click += (s, e) =>
            {
                tcs.TrySetResult(false);
                dialog.Close();
            };

            dialog.Closed += (s, e) =>
            {
                if (!tcs.Task.IsCompleted)
                    tcs.TrySetResult(false);
            };

            buttonPanel.Children.Add(noButton);
            buttonPanel.Children.Add(yesButton);
            panel.Children.Add(buttonPanel);
            dialog.Content = panel;

            // Show rather than ShowDialog: the method waits on the task, not on the window.
            dialog.Show();

            return await tcs.Task;
        }

        /// <summary>
        /// Picks the first real window: the main window when a stored session is restored,
        /// otherwise the login window. Network refreshes happen off the UI thread first, then the
        /// windows are built on it.
        /// </summary>
        private async Task TryRestoreSessionAsync(IClassicDesktopStyleApplicationLifetime desktop)
        {
            var apiService = new ApiService();
            var authManager = new AuthManager(apiService);
            var sessionRestored = await authManager.RestoreSessionAsync();

            // Se sessão restaurada, revalida IsAdmin (sobrepondo o valor salvo)
            // e busca o perfil atualizado do usuário.
            ApiService.UserData? freshUserData = null;
            bool? freshIsAdmin = null;

            if (sessionRestored && authManager.CurrentSession != null)
            {
                // The profile fetch and the admin check each have their own try, so one failing
                // keeps the other's result; a failed call leaves its value null, and the stored
                // session fills in.
                try
                {
                    freshUserData = await apiService.GetUserByUuidAsync(authManager.CurrentSession.UserUuid);
                }
                catch { /* fallback: usa sessão em disco */ }

                try
                {
                    freshIsAdmin = await apiService.VerifyUserAdminAsync();
                }
                catch { /* fallback: usa sessão em disco */ }
            }

            // Identity fields always come from the stored session; IsAdmin prefers the fresh
            // check; the settings prefer the fresh profile. ActiveGames has no stored fallback, so
            // it is null when the profile fetch failed. Example: the profile fetch throws but the
            // admin check returns false, so IsAdmin is false, the settings come from disk,
            // ActiveGames is null, and the merged data is written back.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (sessionRestored && authManager.CurrentSession != null)
                {
                    var userData = new ApiService.UserData
                    {
                        Uuid = authManager.CurrentSession.UserUuid,
                        Email = authManager.CurrentSession.UserEmail,
                        Name = authManager.CurrentSession.UserName,
                        FirstName = authManager.CurrentSession.UserFirstName,
                        AvatarUrl = authManager.CurrentSession.UserAvatarUrl,
                        EmailActived = authManager.CurrentSession.EmailActived,
                        IsAdmin = freshIsAdmin ?? authManager.CurrentSession.IsAdmin,
                        Stability = freshUserData?.Stability ?? authManager.CurrentSession.Stability,
                        AutoMode = freshUserData?.AutoMode ?? authManager.CurrentSession.AutoMode,
                        Minimized = freshUserData?.Minimized ?? authManager.CurrentSession.Minimized,
                        UseMultipath = freshUserData?.UseMultipath ?? authManager.CurrentSession.UseMultipath,
                        UseWinDivert = freshUserData?.UseWinDivert ?? authManager.CurrentSession.UseWinDivert,
                        UseEngardeBond = freshUserData?.UseEngardeBond ?? authManager.CurrentSession.UseEngardeBond,
                        AllowMultiLeg = freshUserData?.AllowMultiLeg ?? authManager.CurrentSession.AllowMultiLeg,
                        ActiveGames = freshUserData?.ActiveGames
                    };

                    // Writes back only when something fresh was obtained; the call is made without
                    // await.
                    if (freshUserData != null || freshIsAdmin.HasValue)
                        authManager.UpdateUserDataAsync(userData);

                    var mainWindow = new MainWindow(apiService, authManager, userData);
                    desktop.MainWindow = mainWindow;
                    // Gets an empty array when the lifetime has no arguments, so the method never
                    // receives null.
                    mainWindow.CheckMinimizedStart(desktop.Args ?? Array.Empty<string>());
                }
                else
                {
                    desktop.MainWindow = new LoginWindow(apiService);
                }
                // Showing the new window before closing the splash keeps one window open at all
                // times; if the lifetime uses the OnLastWindowClose shutdown mode, closing the
                // only window first would end the app.
                desktop.MainWindow?.Show();
                _splash?.Close();
            });
        }
    }
}
