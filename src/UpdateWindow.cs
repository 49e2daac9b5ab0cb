/*
 * Runs an application self-update through Velopack in three user-triggered steps: check the feed,
 * download the release it finds, then apply it and restart. The check stores its result in
 * _updateInfo, which the download and apply handlers both require, and buttons are switched on
 * along the way so each step becomes available only after the one before succeeds. Every change to
 * log text, status colour or button state is posted to the UI thread by a helper, so the helpers
 * can also be called from the download progress callback. On opening, the window shows the running
 * version and a release-notes file found beside the executable.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.IO;
using Velopack;
using Velopack.Sources;
using Velopack.Locators;

namespace PriveVex
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Created once in the constructor, and the handlers return early while it is null.
        /// </summary>
        private UpdateManager? _updateManager;
        /// <summary>
        /// Set by each check; null means no newer release, so download and apply both do nothing.
        /// </summary>
        private UpdateInfo? _updateInfo;
        /// <summary>
        /// The constructor sets this to true, so the handler guards depend only on the two fields
        /// above.
        /// </summary>
        private bool _isInstalled = false;

        public UpdateWindow()
        {
            // Must run first so the named controls exist before the labels and log box below are
            // written.
            InitializeComponent();
            
            _isInstalled = true; // Sempre tentar inicializar
            
            // Inicializar UpdateManager
            _updateManager = new UpdateManager(
                new SimpleWebSource(App.UpdateFeedUrl),
                null,
                null
            );
            
            // Mostrar versão atual
            var currentVersion = _updateManager.CurrentVersion?.ToString() ?? "Desconhecida";
            // Each named control is null-checked before use here and throughout, so a control
            // missing from the markup is skipped rather than throwing.
            if (CurrentVersionLabel != null)
                CurrentVersionLabel.Text = $"Versão atual: {currentVersion}";
            
            // The version falls back to "Desconhecida" when the manager reports no current
            // version.
            AddLog($"DorneTix v{currentVersion}");
            AddLog($"Sistema de atualização inicializado");
            AddLog($"Servidor: {App.UpdateFeedUrl}");
            AddLog($"");
            
            // Carregar e exibir notas da versão
            LoadReleaseNotes();
        }

        private void LoadReleaseNotes()
        {
            // Any read failure is logged instead of thrown, so the constructor always finishes and
            // the window still opens.
            try
            {
                // The notes are read from release.txt in the application's base directory,
                // whatever the working directory is.
                var releaseNotesPath = Path.Combine(AppContext.BaseDirectory, "release.txt");
                
                if (File.Exists(releaseNotesPath))
                {
                    var releaseNotes = File.ReadAllText(releaseNotesPath);
                    AddLog("═══════════════════════════════════════════════════");
                    AddLog("NOVIDADES DESTA VERSÃO:");
                    AddLog("═══════════════════════════════════════════════════");
                    AddLog("");
                    AddLog(releaseNotes);
                    AddLog("");
                    AddLog("═══════════════════════════════════════════════════");
                    AddLog("");
                    AddLog("Use o botão 'Verificar Atualizações' para buscar novas versões");
                }
                else
                {
                    AddLog("⚠ Arquivo de notas da versão não encontrado");
                }
            }
            catch (Exception ex)
            {
                AddLog($"⚠ Erro ao carregar notas da versão: {ex.Message}");
            }
        }

        /// <summary>
        /// Because the handler is async void, an exception it let escape could not be caught by the
        /// caller, so all failures are caught and logged here.
        /// </summary>
        private async void BtnCheckUpdateClick(object? sender, RoutedEventArgs e)
        {
            if (_updateManager == null || !_isInstalled) return;
            
            // Disables the check button until the finally block re-enables it, which blocks
            // overlapping checks.
            SetWorking(true);
            
            try
            {
                AddLog("Verificando atualizações...");
                UpdateStatus("Verificando atualizações...", "#78C8FF");
                
                _updateInfo = await _updateManager.CheckForUpdatesAsync();
                
                // A null result means the server has nothing newer. The download button is then
                // disabled, even if an earlier check enabled it, and _updateInfo is left null so the
                // download and apply handlers return early.
                if (_updateInfo == null)
                {
                    if (DownloadUpdateButton != null)
                        DownloadUpdateButton.IsEnabled = false;
                    AddLog("Você já está usando a versão mais recente!");
                    UpdateStatus("Sistema atualizado", "#64C864");
                }
                else
                {
                    // The version shown is the full release the update would install.
                    var newVersion = _updateInfo.TargetFullRelease.Version;
                    AddLog($"Nova versão disponível: {newVersion}");
                    AddLog("Clique em 'Baixar Atualização' para continuar");
                    UpdateStatus($"Atualização disponível: v{newVersion}", "#FFC800");
                    
                    if (DownloadUpdateButton != null)
                        DownloadUpdateButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                AddLog($"Erro ao verificar atualizações: {ex.Message}");
                UpdateStatus("Erro ao verificar atualizações", "#FF6464");
            }
            finally
            {
                SetWorking(false);
            }
        }

        /// <summary>
        /// Needs a successful check first, because without _updateInfo the guard below returns at
        /// once.
        /// </summary>
        private async void BtnDownloadUpdateClick(object? sender, RoutedEventArgs e)
        {
            if (_updateManager == null || _updateInfo == null || !_isInstalled) return;
            
            SetWorking(true);
            // Disabled while the download runs, so a second click cannot start another one.
            if (DownloadUpdateButton != null)
                DownloadUpdateButton.IsEnabled = false;
            AddLog("Iniciando download da atualização...");
            
            if (DownloadProgressBar != null)
                DownloadProgressBar.IsVisible = true;
            if (ProgressLabel != null)
                ProgressLabel.IsVisible = true;
            
            try
            {
                // OnProgress receives a percentage for each progress report and mirrors it to the
                // bar and label.
                await _updateManager.DownloadUpdatesAsync(
                    _updateInfo,
                    progress: OnProgress
                );
                
                AddLog("Download concluído com sucesso!");
                AddLog("Clique em 'Aplicar e Reiniciar' para instalar");
                UpdateStatus("Download concluído", "#64C864");
                
                // After a successful download, only the apply button is enabled, so the same
                // release is not downloaded again.
                if (DownloadUpdateButton != null)
                    DownloadUpdateButton.IsEnabled = false;
                if (RestartApplyButton != null)
                    RestartApplyButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                AddLog($"Erro ao baixar atualização: {ex.Message}");
                UpdateStatus("Erro no download", "#FF6464");
                // On failure, the download button is turned back on so the user can retry with the
                // same _updateInfo.
                if (DownloadUpdateButton != null)
                    DownloadUpdateButton.IsEnabled = true;
            }
            finally
            {
                SetWorking(false);
                // The progress bar and label are hidden whether the download succeeded or failed.
                if (DownloadProgressBar != null)
                    DownloadProgressBar.IsVisible = false;
                if (ProgressLabel != null)
                    ProgressLabel.IsVisible = false;
            }
        }

        private void BtnRestartApplyClick(object? sender, RoutedEventArgs e)
        {
            // The guard means applying is possible only after a check has found an update.
            if (_updateManager == null || _updateInfo == null || !_isInstalled) return;
            
            AddLog("Aplicando atualização e reiniciando...");
            UpdateStatus("Reiniciando para aplicar atualização", "#FFC800");
            
            try
            {
                // On success this call restarts the application, so the catch runs only when the
                // call throws.
                _updateManager.ApplyUpdatesAndRestart(_updateInfo);
            }
            catch (Exception ex)
            {
                AddLog($"Erro ao aplicar atualização: {ex.Message}");
                UpdateStatus("Erro ao aplicar atualização", "#FF6464");
            }
        }

        /// <summary>
        /// Every UI change is queued through the dispatcher, so the callback can run on any thread.
        /// </summary>
        private void OnProgress(int percent)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (DownloadProgressBar != null)
                    DownloadProgressBar.Value = percent;
                if (ProgressLabel != null)
                    ProgressLabel.Text = $"{percent}%";
                
                // Only multiples of ten are logged: 35 updates the bar alone, while 40 also adds a
                // log line, and a value reported twice is logged twice.
                if (percent % 10 == 0) // Log a cada 10%
                    AddLog($"Progresso do download: {percent}%");
            });
        }

        /// <summary>
        /// Entries are queued on the UI thread, so they appear in the order AddLog was called.
        /// </summary>
        private void AddLog(string message)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (LogBox == null) return;
                
                var timestamp = DateTime.Now.ToString("HH:mm:ss");
                // Each entry is stamped with local time as hours, minutes and seconds, and ends
                // with a newline.
                LogBox.Text += $"[{timestamp}] {message}\n";
                // Moving the caret to the end keeps the newest line in view.
                LogBox.CaretIndex = LogBox.Text?.Length ?? 0;
            });
        }

        private void UpdateStatus(string status, string colorHex)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (StatusLabel != null)
                {
                    StatusLabel.Text = status;
                    // Color.Parse needs a valid colour string, and every caller passes a "#RRGGBB"
                    // literal.
                    StatusLabel.Foreground = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.Parse(colorHex)
                    );
                }
            });
        }

        private void SetWorking(bool working)
        {
            // Only the check button is toggled here, while the download and apply buttons are set
            // by their handlers.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (CheckUpdateButton != null)
                    CheckUpdateButton.IsEnabled = !working;
            });
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
