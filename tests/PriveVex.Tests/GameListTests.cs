using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PriveVex.Models;
using PriveVex.Services;

namespace PriveVex.Tests;

public class GameListTests
{
    private const string GuardedStrike = "20bc4a42-02a8-4280-bf87-3a33caf7f060";

    [AvaloniaFact]
    public async Task Signed_in_user_sees_the_catalogue_with_icons_and_its_favourite_marked()
    {
        await using var backend = await TestSetup.FreshBackend();
        var icons = Path.Combine(AppContext.BaseDirectory, "Assets", "GameIcons");
        // The icons are deleted first, so the three files counted below must have been downloaded
        // during this run.
        if (Directory.Exists(icons)) Directory.Delete(icons, true);
        var window = await TestSetup.SignIn("jogador@example.test", "senha-jogador");

        var list = window.FindControl<StackPanel>("GamesContainer")!;
        await TestSetup.WaitUntil(() => list.Children.Count == 3);
        Assert.True(window.FindControl<Grid>("UserLayout")!.IsVisible);
        Assert.False(window.FindControl<Grid>("AdminLayout")!.IsVisible);
        await TestSetup.WaitUntil(() => !window.FindControl<Border>("LoadingOverlay")!.IsVisible);

        // The server's favourite comes first and switched on; every card shows the downloaded icon.
        Assert.Equal(new[] { "Sleep Arena", "Guarded Strike", "Block Craft" }, list.Children.Select(c => NameOf((Border)c)));
        Assert.Equal(new[] { true, false, false }, list.Children.Select(c => ToggleOf((Border)c).Classes.Contains("active")));
        // The first child of each card's grid must be a Border holding an Image; a card without
        // one yields null, which fails IsType.
        Assert.All(list.Children, c => Assert.IsType<Image>(((Grid)((Border)c).Child!).Children[0] is Border icon ? icon.Child : null));
        Assert.Equal(3, Directory.GetFiles(icons, "*.png").Length);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_game_the_cache_refuses_leaves_the_later_games_and_toggles_saved()
    {
        await using var backend = await TestSetup.FreshBackend();
        // This first save puts id 1 under the uuid "antigo".
        Assert.True(await new GameRepository().SaveGameAsync(new SisGame { Id = 1, Uuid = "antigo", Name = "Jogo" }));

        // The next start: the server lists that game again under a new uuid and the same id, which the cache refuses.
        var repository = new GameRepository();
        // The same id under a new uuid is refused with false rather than an exception. The same
        // repository must still take the next game and a toggle update.
        Assert.False(await repository.SaveGameAsync(new SisGame { Id = 1, Uuid = "novo", Name = "Jogo" }));
        Assert.True(await repository.SaveGameAsync(new SisGame { Id = 2, Uuid = "outro", Name = "Outro" }));
        // The toggle is saved for the game that followed the refused one.
        Assert.True(await repository.UpdateGameOptimizationAsync("outro", true));
    }

    [AvaloniaFact]
    public async Task Toggles_survive_a_restart_through_the_cache_and_the_server()
    {
        await using var backend = await TestSetup.FreshBackend();
        backend.Store.SetSubscriptionActive("jogador@example.test", true);
        var window = await TestSetup.SignIn("jogador@example.test", "senha-jogador");
        var list = window.FindControl<StackPanel>("GamesContainer")!;
        var log = window.FindControl<TextBox>("LogBox")!;
        // A paid subscription is needed so the later CONECTAR can connect.
        await TestSetup.WaitUntil(() => list.Children.Count == 3 && log.Text!.Contains("Assinatura ativa confirmada"));

        // Guarded Strike on (its routes are fetched), Sleep Arena off.
        TestSetup.Click(ToggleOf(CardOf(list, "Guarded Strike")));
        await TestSetup.WaitUntil(() => log.Text!.Contains("Guarded Strike: Adicionado aos favoritos"));
        Assert.Contains("2 rota(s) carregada(s)", log.Text);
        TestSetup.Click(ToggleOf(CardOf(list, "Sleep Arena")));
        await TestSetup.WaitUntil(() => log.Text!.Contains("Sleep Arena: Removido dos favoritos"));
        Assert.Equal(new[] { "Guarded Strike" }, list.Children.Cast<Border>().Where(c => ToggleOf(c).Classes.Contains("active")).Select(NameOf));

        // Favourites reach the server when a connection comes up.
        var connect = window.FindControl<Button>("ConnectButton")!;
        TestSetup.Click(connect);
        // Favourites are sent only when a connection comes up, so the server is checked after
        // CONECTAR.
        await TestSetup.WaitUntil(() => log.Text!.Contains("Jogos favoritos sincronizados com a nuvem"), 60000);
        Assert.Equal(new[] { GuardedStrike }, ActiveGamesOnServer(backend));
        TestSetup.Click(connect);
        // The Block Craft toggle being enabled again marks that the disconnect has finished.
        await TestSetup.WaitUntil(() => log.Text!.Contains("Conexão encerrada") && ToggleOf(CardOf(list, "Block Craft")).IsEnabled, 60000);
        window.Close();

        var again = await TestSetup.SignIn("jogador@example.test", "senha-jogador");
        var listAgain = again.FindControl<StackPanel>("GamesContainer")!;
        await TestSetup.WaitUntil(() => listAgain.Children.Count == 3);
        // After the restart, the game switched on is the one marked and placed first.
        Assert.Equal(new[] { true, false, false }, listAgain.Children.Select(c => ToggleOf((Border)c).Classes.Contains("active")));
        Assert.Equal("Guarded Strike", NameOf((Border)listAgain.Children[0]));
        Assert.Equal(new[] { GuardedStrike }, ActiveGamesOnServer(backend));
        again.Close();
    }

    [AvaloniaFact]
    public async Task Search_hides_the_other_cards_and_fills_the_other_box()
    {
        await using var backend = await TestSetup.FreshBackend();
        var window = await TestSetup.SignIn("jogador@example.test", "senha-jogador");
        var list = window.FindControl<StackPanel>("GamesContainer")!;
        await TestSetup.WaitUntil(() => list.Children.Count == 3);

        // The boxes raise TextChanged through the dispatcher.
        window.FindControl<TextBox>("GameSearchBox")!.Text = "CRAFT";
        await TestSetup.WaitUntil(() => list.Children.Count(c => c.IsVisible) == 1);
        Assert.Equal("Block Craft", NameOf((Border)list.Children.Single(c => c.IsVisible)));
        // The two search boxes mirror each other.
        Assert.Equal("CRAFT", window.FindControl<TextBox>("GameSearchBoxAdmin")!.Text);

        // A word and a space (the next word on its way) stay as typed in both boxes.
        window.FindControl<TextBox>("GameSearchBox")!.Text = "block ";
        // The trailing space has to survive the mirroring; trimming in either box fails here.
        await TestSetup.WaitUntil(() => window.FindControl<TextBox>("GameSearchBoxAdmin")!.Text == "block ", 5000);
        Assert.Equal("block ", window.FindControl<TextBox>("GameSearchBox")!.Text);

        window.FindControl<TextBox>("GameSearchBox")!.Text = "";
        await TestSetup.WaitUntil(() => list.Children.All(c => c.IsVisible));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Admin_sees_the_list_in_the_admin_layout_and_its_search_box_filters_it()
    {
        await using var backend = await TestSetup.FreshBackend();
        var window = await TestSetup.SignIn("admin@example.test", "senha-admin");
        var list = window.FindControl<StackPanel>("GamesContainerAdmin")!;
        await TestSetup.WaitUntil(() => list.Children.Count == 3);
        Assert.True(window.FindControl<Grid>("AdminLayout")!.IsVisible);
        Assert.False(window.FindControl<Grid>("UserLayout")!.IsVisible);
        await TestSetup.WaitUntil(() => !window.FindControl<Border>("LoadingOverlay")!.IsVisible);

        window.FindControl<TextBox>("GameSearchBoxAdmin")!.Text = "sleep";
        await TestSetup.WaitUntil(() => list.Children.Count(c => c.IsVisible) == 1);
        Assert.Equal("Sleep Arena", NameOf((Border)list.Children.Single(c => c.IsVisible)));
        // The admin box mirrors into the user box as well.
        Assert.Equal("sleep", window.FindControl<TextBox>("GameSearchBox")!.Text);
        window.Close();
    }

    internal static Border CardOf(StackPanel list, string name) => list.Children.Cast<Border>().Single(c => NameOf(c) == name);

    /// <summary>
    /// Each card's grid holds exactly one TextBlock, the name, and one Button, the toggle; Single
    /// throws if either count changes.
    /// </summary>
    internal static string NameOf(Border card) => ((Grid)card.Child!).Children.OfType<TextBlock>().Single().Text!;

    internal static Button ToggleOf(Border card) => ((Grid)card.Child!).Children.OfType<Button>().Single();

    private static List<string> ActiveGamesOnServer(ApiServer.ApiServerHost backend) =>
        backend.Store.FindUserByEmail("jogador@example.test")!.Seed.ActiveGames.ToList();
}
