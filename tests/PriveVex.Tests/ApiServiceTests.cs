using PriveVex.Services;

namespace PriveVex.Tests;

/// <summary>The ApiService job paths, through the real ApiService against the backend stand-in.</summary>
public class ApiServiceTests
{
    private const string Player = "jogador@example.test", PlayerPassword = "senha-jogador";

    private static async Task<(ApiService Api, ApiService.LoginResponse Login)> LogIn(string email, string password)
    {
        var api = new ApiService();
        var login = await api.LoginAsync(email, password);
        Assert.True(login.IsSuccess, login.ErrorMessage);
        return (api, login);
    }

    [Fact]
    public async Task Login_keeps_the_tokens_so_the_admin_check_that_follows_is_authenticated()
    {
        await using var backend = await TestSetup.FreshBackend();

        var (admin, login) = await LogIn("admin@example.test", "senha-admin");
        Assert.Equal(login.Token, admin.GetAuthToken());
        Assert.True(await admin.VerifyUserAdminAsync());
        var (player, _) = await LogIn(Player, PlayerPassword);
        Assert.False(await player.VerifyUserAdminAsync());

        // The refusal text is compared word for word, so changing it on either side breaks this
        // check.
        var refused = await new ApiService().LoginAsync(Player, "senha-errada");
        Assert.False(refused.IsSuccess);
        Assert.Equal("E-mail ou senha incorretos.", refused.ErrorMessage);
    }

    [Fact]
    public async Task Refresh_gives_a_new_token_and_returns_a_network_failure_as_a_network_message()
    {
        // Not "await using", because the test disposes the backend halfway through to make the
        // next call fail on the network.
        var backend = await TestSetup.FreshBackend();
        var (api, login) = await LogIn(Player, PlayerPassword);

        var refreshed = await api.RefreshTokenAsync(login.RefreshToken!);
        Assert.True(refreshed.IsSuccess, refreshed.ErrorMessage);
        Assert.False(string.IsNullOrEmpty(refreshed.Token));
        // A garbage refresh token must fail while the backend is still up, so a failure here is
        // not only a network one.
        var stale = await api.RefreshTokenAsync("não-é-um-token");
        Assert.False(stale.IsSuccess);

        await backend.DisposeAsync();
        // The backend is gone, so this refresh fails on the connection rather than on the token.
        var offline = await api.RefreshTokenAsync(login.RefreshToken!);
        Assert.False(offline.IsSuccess);
        // The words AuthManager.RestoreSessionAsync reads as "keep the session, the network failed".
        Assert.Matches("(?i)conexão|network|timeout", offline.ErrorMessage);
    }

    [Fact]
    public async Task Relays_come_with_their_record_and_the_users_credential()
    {
        await using var backend = await TestSetup.FreshBackend();
        var (api, login) = await LogIn(Player, PlayerPassword);

        var relays = await api.GetRelaysAsync();
        var mao = Assert.Single(relays, r => r.name == "wg-mao-1");
        var relay = await api.GetRelayByIdAsync(mao.id);
        Assert.Equal("127.0.0.2", relay?.publicIp);
        Assert.Equal(51820, relay?.port);

        var credential = await api.GetUserCredentialAsync(relay!.uuid, login.User.Uuid);
        Assert.False(string.IsNullOrEmpty(credential?.privateKey));
    }

    [Fact]
    public async Task Active_games_are_read_and_replaced_on_the_server()
    {
        await using var backend = await TestSetup.FreshBackend();
        var (api, login) = await LogIn(Player, PlayerPassword);

        var games = await api.GetUserActiveGamesAsync(login.User.Uuid);
        Assert.Equal("Sleep Arena", Assert.Single(games).Name);

        var wanted = new List<ApiService.ActiveGame> { new() { Uuid = "a7660c0d-49e1-4844-8181-b5ce18bf103e", Name = "Block Craft" } };
        // The update replaces the list: afterwards only Block Craft is left, not Sleep Arena plus
        // Block Craft.
        Assert.True(await api.UpdateUserActiveGamesAsync(login.User.Uuid, wanted));
        Assert.Equal("Block Craft", Assert.Single(await api.GetUserActiveGamesAsync(login.User.Uuid)).Name);
    }

    [Fact]
    public async Task Subscription_is_unpaid_until_the_billing_side_marks_it_active()
    {
        await using var backend = await TestSetup.FreshBackend();
        var (api, _) = await LogIn(Player, PlayerPassword);

        Assert.False(await api.VerifySubscriptionAsync());
        // The billing side is simulated by flipping the store directly.
        backend.Store.SetSubscriptionActive(Player, true);
        Assert.True(await api.VerifySubscriptionAsync());
        api.Logout();
        // After Logout the answer is null, not false, which keeps "unknown" apart from "unpaid".
        Assert.Null(await api.VerifySubscriptionAsync());
    }
}
