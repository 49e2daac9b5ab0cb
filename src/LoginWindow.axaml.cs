using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PriveVex.Services;

namespace PriveVex;

public partial class LoginWindow : Window
{
    private readonly ApiService _apiService;
    private readonly AuthManager _authManager;
    private bool _isPasswordVisible = false;
    private bool _isLoggingIn = false;

    // Virtual key code for Caps Lock
    private const int VK_CAPITAL = 0x14;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, ExactSpelling = true)]
    public static extern short GetKeyState(int keyCode);

    public LoginWindow(ApiService? apiService = null)
    {
        InitializeComponent();
        // AuthManager is built on this same ApiService instance, and both are passed on to
        // MainWindow.
        _apiService = apiService ?? new ApiService();
        _authManager = new AuthManager(_apiService);

        // Allow login on Enter key press
        UsernameTextBox.KeyDown += OnTextBoxKeyDown;

        // Exibe a versão do app construído no rodapé do login (ex.: v3.2.1 Tucumã)
        // para confirmar de cara se o PC está na versão nova ou em uma antiga.
        if (LoginVersionLabel != null)
        {
            var v = typeof(LoginWindow).Assembly.GetName().Version;
            LoginVersionLabel.Text = v != null ? $"v{v.Major}.{v.Minor}.{v.Build} Tucumã" : "v?";
        }
    }

    private void OnTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter goes through the click handler, so the same empty-field checks run before any
            // request.
            LoginButton_Click(sender, new RoutedEventArgs());
        }
    }

    private async void LoginButton_Click(object? sender, RoutedEventArgs e)
    {
        // Only the username is trimmed. Leading and trailing spaces in the password are kept and
        // sent as typed.
        var username = UsernameTextBox.Text?.Trim() ?? string.Empty;
        var password = PasswordTextBox.Text ?? string.Empty;

        if (string.IsNullOrWhiteSpace(username))
        {
            ShowError("Por favor, digite seu email ou usuário");
            return;
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            ShowError("Por favor, digite sua senha");
            return;
        }

        await PerformLogin(username, password);
    }

    private async Task PerformLogin(string username, string password)
    {
        // Enter in either text box and the button all reach this method, so a second call during
        // an await must return early. The flag is reset only in the finally block, so every path
        // clears it.
        if (_isLoggingIn) return;
        _isLoggingIn = true;

        try
        {
            SetLoadingState(true);
            HideError();

            var response = await _apiService.LoginAsync(username, password);

            if (response.IsSuccess)
            {
                await OnLoginSuccess(response);
            }
            else
            {
                // A failed response with no message falls back to a generic credentials error.
                ShowError(response.ErrorMessage ?? "Falha na autenticação. Verifique suas credenciais.");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from LoginAsync or OnLoginSuccess are shown to the user instead of
            // escaping this async method.
            ShowError($"Erro ao conectar: {ex.Message}");
        }
        finally
        {
            SetLoadingState(false);
            _isLoggingIn = false;
        }
    }

    private async Task OnLoginSuccess(ApiService.LoginResponse response)
    {
        // Buscar se o usuário é admin DEPOIS de fazer login e salvar sessão manualmente
        if (response.User != null)
        {
            var isAdmin = await _apiService.VerifyUserAdminAsync();
            // IsAdmin is written onto the response before SaveSessionAsync, so both the saved
            // session and MainWindow receive it.
            response.User.IsAdmin = isAdmin;
            System.Console.WriteLine($"[LoginWindow] Usuário {response.User.Email} - IsAdmin: {isAdmin}");
        }

        // Save session
        if (!await _authManager.SaveSessionAsync(response))
        {
            ShowError("Erro ao salvar sessão localmente. Tente novamente.");
            return;
        }

        // v3.0.0: verifica os 5 IDs hardware. Se a máquina já tinha uma conta anterior com trial
        // ativo, o backend retorna reason="duplicate" e abortamos o login/trial.
        if (!await VerifyDeviceFingerprintAsync())
            return;

        // Users v3.1.1+ salvam MultiCarrier como relay unificado. Antigos (pool de 3 relays por porta
        // fixa no v3.0.8-) precisam de uma chamada one-shot que migra o pool pro IP unificado e libera
        // as portas. Best-effort: se falhar a UI ainda é aberta normalmente.
        if (response.User != null)
        {
            // A web manda MultiCarrier ATIVO no pool antigo via /assinatura/configurar-multicarrier
            // (que faz upsert duplicado). A flag multi_carrier_unified só vira verdadeira quando essa
            // chamada one-shot é executada — até lá, qualquer migração subsequente da web recria o
            // pool antigo e exige unificação de novo. Repetir é idempotente (AlreadyUnified=true na 2ª).
            if (response.User.MultiCarrierUnified != true)
            {
                try
                {
                    var unify = await _apiService.UnifyMultiCarrierAsync();
                    if (unify != null)
                    {
                        System.Console.WriteLine($"[LoginWindow] MultiCarrier unify: ip={unify.UnifiedIp} " +
                            $"migrated={unify.MigratedRelays?.Count ?? 0} " +
                            $"alreadyUnified={unify.AlreadyUnified}");
                        // This is set only when the call returns a result. A null result or an
                        // exception leaves it unset, so the next login tries the unification
                        // again.
                        response.User.MultiCarrierUnified = true;
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[LoginWindow] MultiCarrier unify falhou (best-effort): {ex.Message}");
                }
            }
        }

        // Navigate to main window
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Passa o usuário retornado na resposta do login, pois o UserInfo ainda não foi lido do disco
            var mainWindow = new MainWindow(_apiService, _authManager, response.User);

            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                // The lifetime's MainWindow is repointed before this window closes, so the desktop
                // lifetime tracks the new window.
                desktop.MainWindow = mainWindow;
            }

            mainWindow.Show();
            // The new window is shown before this one closes, so at least one window stays open
            // the whole time.
            this.Close();
        });
    }

    /// <summary>
    /// Coleta o fingerprint do device e chama /win/device-check no backend.
    /// Retorna true se o device pode prosseguir (ok). Em caso de duplicate, mostra
    /// erro na UI e desloga a sessão que acabou de ser salva (sem deixar sessão órfã).
    /// Falha de rede/parse: log e segue (fail-open) — bloquear aqui causaria mais
    /// reclamação do que weak vs no caso real de abuso ser mitigado por outras camadas.
    /// </summary>
    private async Task<bool> VerifyDeviceFingerprintAsync()
    {
        try
        {
            var collector = new DeviceFingerprintCollector();
            var fp = await collector.CollectAsync();

            var resp = await _apiService.CheckDeviceAsync(
                fp.DeviceId1, fp.DeviceId2, fp.DeviceId3, fp.DeviceId4, fp.DeviceId5);

            if (resp.Ok)
                return true;

            if (resp.Reason == "duplicate")
            {
                var msg = string.IsNullOrWhiteSpace(resp.Message)
                    ? "Este dispositivo já foi usado por outra conta. Seu período de teste foi encerrado."
                    : resp.Message;
                ShowError(msg);
                // The session was already saved by OnLoginSuccess, so it is cleared here.
                // Otherwise a blocked device would keep a stored session.
                await _authManager.LogoutAsync();
                return false;
            }

            if (resp.Reason == "platform_not_allowed")
            {
                var msg = string.IsNullOrWhiteSpace(resp.Message)
                    ? "Sua assinatura é promocional e vale apenas no app DorneTix para Android. Para jogar no PC, assine um plano sem o cupom promocional."
                    : resp.Message;
                ShowError(msg);
                // Same rule as the duplicate case: the saved session is removed before the login
                // is aborted.
                await _authManager.LogoutAsync();
                return false;
            }

            System.Console.WriteLine($"[LoginWindow] Device check inconclusivo (reason={resp.Reason}): {resp.Message}");
            // Any other reason counts as inconclusive and lets the login go ahead (fail-open).
            // Only the two exact, case-sensitive reason strings above block it.
            return true;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[LoginWindow] Falha ao verificar device fingerprint: {ex.Message}");
            // Collector or network failures also let the login proceed, as the summary describes.
            return true;
        }
    }

    private void SetLoadingState(bool isLoading)
    {
        // The update is posted without awaiting. Posted actions run in queue order, so ShowError
        // from a catch block still runs before the final reset.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            LoginButton.IsEnabled = !isLoading;
            UsernameTextBox.IsEnabled = !isLoading;
            PasswordTextBox.IsEnabled = !isLoading;
            LoadingIndicator.IsVisible = isLoading;

            if (isLoading)
            {
                LoginButton.Content = "AUTENTICANDO...";
            }
            else
            {
                LoginButton.Content = "ENTRAR";
            }
        });
    }

    private void ShowError(string message)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            ErrorTextBlock.Text = message;
            ErrorTextBlock.IsVisible = true;
        });
    }

    private void HideError()
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            ErrorTextBlock.IsVisible = false;
        });
    }

    private void RegisterLink_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://portal.example/register",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowError($"Erro ao abrir o navegador: {ex.Message}");
        }
    }

    private void ForgotPasswordLink_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://portal.example/forgot-password",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowError($"Erro ao abrir o navegador: {ex.Message}");
        }
    }

    private void Header_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private async void GoogleLoginButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Mostrar estado de carregamento
            SetLoadingState(true);
            // SetLoadingState does not touch the Google button, so it is disabled and re-enabled
            // here separately.
            GoogleLoginButton.IsEnabled = false;
            HideError();

            // Iniciar fluxo OAuth do Google
            var googleService = new GoogleOAuthService();
            var identToken = await googleService.AuthenticateAsync();

            if (string.IsNullOrEmpty(identToken))
            {
                ShowError("Falha ao autenticar com Google. Tente novamente.");
                // Returning inside the try still runs the finally block, which restores the
                // controls.
                return;
            }

            // Login no backend com o token
            var response = await _apiService.LoginWithGoogleAsync(identToken);

            if (response.IsSuccess)
            {
                await OnLoginSuccess(response);
            }
            else
            {
                ShowError(response.ErrorMessage ?? "Falha na autenticação com Google. Verifique sua conta.");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Erro ao conectar com Google: {ex.Message}");
        }
        finally
        {
            SetLoadingState(false);
            GoogleLoginButton.IsEnabled = true;
        }
    }

    private void TogglePasswordButton_Click(object? sender, RoutedEventArgs e)
    {
        _isPasswordVisible = !_isPasswordVisible;

        if (_isPasswordVisible)
        {
            // Mostrar senha em texto
            PasswordTextBox.PasswordChar = '\0';  // Caractere nulo = texto visível
            TogglePasswordButton.Content = "👁‍🗨";  // Ícone de olho fechado
            ToolTip.SetTip(TogglePasswordButton, "Ocultar senha");
        }
        else
        {
            // Ocultar senha
            PasswordTextBox.PasswordChar = '•';  // Caractere de máscara
            TogglePasswordButton.Content = "👁";  // Ícone de olho aberto
            ToolTip.SetTip(TogglePasswordButton, "Mostrar senha");
        }

        // Manter o foco no campo de senha
        PasswordTextBox.Focus();
    }

    private void PasswordTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Permitir pressionar Enter para fazer login
        if (e.Key == Key.Enter)
        {
            LoginButton_Click(sender, new RoutedEventArgs());
        }

        // Verificar Caps Lock status
        CheckCapsLock(e);
    }

    /// <summary>
    /// Caps Lock is checked again on KeyUp, so pressing Caps Lock itself updates the indicator once
    /// the toggle has happened.
    /// </summary>
    private void PasswordTextBox_KeyUp(object? sender, KeyEventArgs e)
    {
        // Verificar Caps Lock status
        CheckCapsLock(e);
    }

    private void CheckCapsLock(KeyEventArgs e)
    {
        // user32.dll exists only on Windows. On other platforms the P/Invoke throws, and the catch
        // leaves the indicator as it is.
        try
        {
            // GetKeyState retorna um valor negativo se a tecla está pressionada
            // Bit 0 (LSB) indica se a tecla está "ligada" (Caps Lock ativado)
            bool isCapsLockOn = (GetKeyState(VK_CAPITAL) & 0x0001) != 0;

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                CapsLockIndicator.IsVisible = isCapsLockOn;
            });
        }
        catch
        {
            // Silenciosamente ignorar erros na detecção de Caps Lock
        }
    }
}
