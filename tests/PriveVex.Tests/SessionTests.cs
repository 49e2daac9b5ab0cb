using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using PriveVex.Data;
using PriveVex.Services;

namespace PriveVex.Tests;

/// <summary>The local session: restored on the next start, ended by logout, kept through a network failure.</summary>
public class SessionTests
{
    private const string Player = "jogador@example.test", PlayerPassword = "senha-jogador";

    /// <summary>Starts the program as its Main does (accepting the terms if asked) and returns the window it opens.</summary>
    private static async Task<Window> Start(params string[] args)
    {
        // The lifetime carries the command-line arguments a real start would pass to Main, so
        // "--minimized" reaches the app.
        using var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = args };
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        // Either window may open first, because the terms are asked only until they are accepted.
        // This takes whichever appears and accepts the terms when they show.
        if (await TestSetup.WaitFor(() => (Window?)TestSetup.Open<EulaWindow>() ?? lifetime.MainWindow) is EulaWindow eula)
        {
            eula.FindControl<CheckBox>("AcceptCheckBox")!.IsChecked = true;
            TestSetup.Click(eula.FindControl<Button>("AcceptButton")!);
        }
        return await TestSetup.WaitFor(() => lifetime.MainWindow);
    }

    /// <summary>Lets the saved access token run out, as time would.</summary>
    private static void ExpireAccessToken(string? refreshToken = null)
    {
        using var db = new AppDbContext();
        foreach (var session in db.AuthSessions.Where(s => s.IsActive))
        {
            // One minute in the past, so the next restore or token check has to try a refresh.
            session.TokenExpiresAt = DateTime.UtcNow.AddMinutes(-1);
            // A null argument keeps the stored refresh token. A given value replaces it, for
            // example with one the server will refuse.
            session.RefreshToken = refreshToken ?? session.RefreshToken;
        }
        db.SaveChanges();
    }

    [AvaloniaFact]
    public async Task Saved_session_opens_the_main_window_with_the_servers_settings_and_minimized_starts_hidden()
    {
        await using var backend = await TestSetup.FreshBackend();
        (await TestSetup.SignIn(Player, PlayerPassword)).Close();
        // Changed elsewhere since (the web site): the server now keeps "start minimized" on.
        var web = new ApiService();
        // This login goes straight through the API, so only the server's copy changes. The window
        // must show the server's value, not the one saved at sign-in.
        await web.UpdateMinimizedAsync((await web.LoginAsync(Player, PlayerPassword)).User.Uuid, true);

        var main = Assert.IsType<MainWindow>(await Start("--minimized"));
        // With "--minimized" the main window starts hidden.
        await TestSetup.WaitUntil(() => !main.IsVisible);
        Assert.True(main.FindControl<CheckBox>("StartWithWindowsCheckBox")!.IsChecked);
        // No login window opens, because the saved session was enough.
        Assert.Null(TestSetup.Open<LoginWindow>());
        main.Close();
    }

    [AvaloniaFact]
    public async Task Logout_returns_to_the_login_window_and_the_next_start_asks_to_sign_in()
    {
        await using var backend = await TestSetup.FreshBackend();
        (await TestSetup.SignIn(Player, PlayerPassword)).Close();
        var main = Assert.IsType<MainWindow>(await Start());
        Assert.True(main.IsVisible);

        TestSetup.Click(main.FindControl<Button>("LogoutButton")!);
        var login = await TestSetup.WaitFor(() => TestSetup.Open<LoginWindow>());
        await TestSetup.WaitUntil(() => !TestSetup.OpenWindows.Contains(main));
        Assert.Empty(LoginTests.ActiveSessions());
        login.Close();

        Assert.IsType<LoginWindow>(await Start()).Close();
    }

    [AvaloniaFact]
    public async Task Logout_after_another_account_signed_in_on_this_machine_leaves_no_session_to_restore()
    {
        await using var backend = await TestSetup.FreshBackend();
        var api = new ApiService();
        var auth = new AuthManager(api);
        Assert.True(await auth.SaveSessionAsync(await api.LoginAsync(Player, PlayerPassword)));
        // Two sessions are saved on this machine. Logout has to end both, or the restore below
        // would find the first account's.
        Assert.True(await auth.SaveSessionAsync(await api.LoginAsync("admin@example.test", "senha-admin")));

        await auth.LogoutAsync();
        Assert.Empty(LoginTests.ActiveSessions());
        Assert.False(await new AuthManager(new ApiService()).RestoreSessionAsync());
    }

    [AvaloniaFact]
    public async Task An_expired_token_is_refreshed_kept_when_the_network_fails_and_dropped_when_refused()
    {
        // This is not "await using", because the backend is shut down midway to make the network
        // fail.
        var backend = await TestSetup.FreshBackend();
        (await TestSetup.SignIn(Player, PlayerPassword)).Close();

        ExpireAccessToken();
        var online = new AuthManager(new ApiService());
        Assert.True(await online.RestoreSessionAsync());
        // The refreshed token runs past half an hour, so the expiry from a minute ago is gone.
        Assert.True(online.CurrentSession!.TokenExpiresAt > DateTime.UtcNow.AddMinutes(30));

        ExpireAccessToken("não-é-um-token");
        // A refused refresh ends the session instead of keeping it.
        Assert.False(await new AuthManager(new ApiService()).RestoreSessionAsync());
        Assert.Empty(LoginTests.ActiveSessions());

        (await TestSetup.SignIn(Player, PlayerPassword)).Close();
        ExpireAccessToken();
        // From here on the server cannot be reached.
        await backend.DisposeAsync();
        var offline = new AuthManager(new ApiService());
        Assert.True(await offline.RestoreSessionAsync());
        Assert.True(offline.IsAuthenticated);
        // The same while the program runs: the token is not renewed, and the session stays.
        Assert.False(await offline.EnsureValidTokenAsync());
        Assert.True(offline.IsAuthenticated);
        // The stored session is kept as well.
        Assert.NotEmpty(LoginTests.ActiveSessions());
    }
}
