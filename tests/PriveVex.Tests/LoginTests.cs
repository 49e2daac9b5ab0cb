using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Microsoft.EntityFrameworkCore;
using PriveVex.Data;
using PriveVex.Services;

namespace PriveVex.Tests;

/// <summary>The login window: email/password, Google sign-in and the device check, against the backend stand-in.</summary>
public class LoginTests
{
    private static LoginWindow OpenLogin(string email, string password)
    {
        var login = new LoginWindow();
        login.Show();
        login.FindControl<TextBox>("UsernameTextBox")!.Text = email;
        login.FindControl<TextBox>("PasswordTextBox")!.Text = password;
        return login;
    }

    private static void PressEnterIn(LoginWindow login, string box)
    {
        login.FindControl<TextBox>(box)!.Focus();
        login.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        login.KeyRelease(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
    }

    private static Task ErrorShown(LoginWindow login, string message) => TestSetup.WaitUntil(() =>
        login.FindControl<TextBlock>("ErrorTextBlock") is { IsVisible: true } error && error.Text == message);

    internal static List<Models.AuthSession> ActiveSessions()
    {
        using var db = new AppDbContext();
        return db.AuthSessions.Where(s => s.IsActive).AsNoTracking().ToList();
    }

    [AvaloniaFact]
    public async Task Missing_fields_and_a_wrong_password_are_answered_in_the_window()
    {
        await using var backend = await TestSetup.FreshBackend();
        var login = OpenLogin("", "");

        TestSetup.Click(login.FindControl<Button>("LoginButton")!);
        await ErrorShown(login, "Por favor, digite seu email ou usuário");
        login.FindControl<TextBox>("UsernameTextBox")!.Text = "jogador@example.test";
        PressEnterIn(login, "UsernameTextBox");
        await ErrorShown(login, "Por favor, digite sua senha");

        login.FindControl<TextBox>("PasswordTextBox")!.Text = "senha-errada";
        PressEnterIn(login, "PasswordTextBox");
        await ErrorShown(login, "E-mail ou senha incorretos.");
        await TestSetup.WaitUntil(() => login.FindControl<Button>("LoginButton")!.IsEnabled);
        Assert.Null(TestSetup.Open<MainWindow>());
        Assert.Empty(ActiveSessions());
        login.Close();
    }

    [AvaloniaFact]
    public async Task Admin_signs_in_with_enter_gets_the_admin_layout_and_a_saved_session()
    {
        await using var backend = await TestSetup.FreshBackend();
        var login = OpenLogin("admin@example.test", "senha-admin");

        PressEnterIn(login, "PasswordTextBox");
        var main = await TestSetup.WaitFor(() => TestSetup.Open<MainWindow>());
        Assert.DoesNotContain(login, TestSetup.OpenWindows);
        await TestSetup.WaitUntil(() => main.FindControl<Grid>("AdminLayout")!.IsVisible);
        Assert.False(main.FindControl<Grid>("UserLayout")!.IsVisible);
        var session = Assert.Single(ActiveSessions());
        Assert.Equal("admin@example.test", session.UserEmail);
        Assert.True(session.IsAdmin);
        main.Close();
    }

    [AvaloniaFact]
    public async Task Password_can_be_shown_and_hidden_and_the_caps_lock_hint_follows_its_os_check()
    {
        var login = OpenLogin("", "segredo");
        var password = login.FindControl<TextBox>("PasswordTextBox")!;
        var toggle = login.FindControl<Button>("TogglePasswordButton")!;

        TestSetup.Click(toggle);
        Assert.Equal('\0', password.PasswordChar);
        TestSetup.Click(toggle);
        Assert.Equal('•', password.PasswordChar);

        // The hint asks user32 for the Caps Lock state; where there is no user32 the check fails
        // quietly and the hint stays hidden.
        password.Focus();
        login.KeyPress(Key.A, RawInputModifiers.None, PhysicalKey.A, "a");
        login.KeyRelease(Key.A, RawInputModifiers.None, PhysicalKey.A, "a");
        Assert.Equal(OperatingSystem.IsWindows() && Console.CapsLock, login.FindControl<TextBlock>("CapsLockIndicator")!.IsVisible);
        login.Close();
    }

    [AvaloniaFact]
    public async Task Google_sign_in_completes_through_the_browser_page_and_opens_the_main_window()
    {
        await using var backend = await TestSetup.FreshBackend();
        // The system's browser opener ("xdg-open" on PATH) stands in here and writes down the address.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var opened = Path.Combine(folder, "opened");
        File.WriteAllText(Path.Combine(folder, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}.tmp' && mv '{opened}.tmp' '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(folder, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        var login = new LoginWindow();
        login.Show();
        TestSetup.Click(login.FindControl<Button>("GoogleLoginButton")!);

        // What the browser does: the sign-in page lists the accounts and picking one sends the
        // browser to the app's loopback callback (the first of its candidate ports here) with the state.
        var url = await TestSetup.WaitFor(() => File.Exists(opened) ? File.ReadAllText(opened).Trim() : null);
        using var browser = new HttpClient();
        Assert.Contains("jogador@example.test", await browser.GetStringAsync(url));
        using var picked = await PickGoogleAccount(browser, System.Web.HttpUtility.ParseQueryString(new Uri(url).Query)["state"]!);
        Assert.Contains("Login realizado com sucesso!", await picked.Content.ReadAsStringAsync());

        var main = await TestSetup.WaitFor(() => TestSetup.Open<MainWindow>());
        Assert.Equal("jogador@example.test", Assert.Single(ActiveSessions()).UserEmail);
        main.Close();
    }

    [AvaloniaFact]
    public async Task A_google_callback_without_the_state_of_this_sign_in_is_refused()
    {
        await using var backend = await TestSetup.FreshBackend();
        var login = new LoginWindow();
        login.Show();
        TestSetup.Click(login.FindControl<Button>("GoogleLoginButton")!);

        // An account picked on the page of another sign-in: its code comes back with that one's state.
        using var browser = new HttpClient();
        using var picked = await PickGoogleAccount(browser, "outro-login");
        Assert.Contains("Erro", await picked.Content.ReadAsStringAsync());
        await ErrorShown(login, "Falha ao autenticar com Google. Tente novamente.");
        Assert.Null(TestSetup.Open<MainWindow>());
        Assert.Empty(ActiveSessions());
        login.Close();
    }

    private static Task<HttpResponseMessage> PickGoogleAccount(HttpClient browser, string state) =>
        browser.PostAsync(TestSetup.BackendUrl + "/google/auth", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = "YOUR_GOOGLE_CLIENT_ID",
            ["redirect_uri"] = "http://localhost:51234/callback",
            ["state"] = state,
            ["email"] = "jogador@example.test"
        }));

    [AvaloniaFact]
    public async Task A_device_seen_under_another_account_is_refused_and_its_new_session_removed()
    {
        await using var backend = await TestSetup.FreshBackend();
        var device = await new DeviceFingerprintCollector().CollectAsync();
        // The player's sign-in registers this machine's ids with the server.
        (await TestSetup.SignIn("jogador@example.test", "senha-jogador")).Close();

        var login = OpenLogin("admin@example.test", "senha-admin");
        TestSetup.Click(login.FindControl<Button>("LoginButton")!);
        if (!device.HasAnyIdentifier)
        {
            // No id could be read on this machine: the server cannot tell, and the login goes on.
            // (A Linux network namespace with its own sysfs and a veth with a universal MAC gives
            // the collector an id: unshare -nm, mount -t sysfs none /sys, ip link add ... type veth.)
            (await TestSetup.WaitFor(() => TestSetup.Open<MainWindow>())).Close();
            return;
        }
        await ErrorShown(login, "Este dispositivo já foi usado por outra conta. O período de teste não está disponível para esta conta.");
        Assert.Null(TestSetup.Open<MainWindow>());
        Assert.DoesNotContain(ActiveSessions(), s => s.UserEmail == "admin@example.test");
        login.Close();
    }
}
