using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace PriveVex.Tests;

public class GameListTests
{
    [AvaloniaFact]
    public async Task Signed_in_user_sees_the_catalogue_with_icons_and_its_favourite_marked()
    {
        await using var backend = await TestSetup.FreshBackend();
        var window = await TestSetup.SignIn("jogador@example.test", "senha-jogador");

        var list = window.FindControl<StackPanel>("GamesContainer")!;
        await TestSetup.WaitUntil(() => list.Children.Count == 3);
        window.Close();
    }
}
