using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;

namespace PriveVex.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task First_start_asks_the_terms_and_accepting_opens_the_login_window()
    {
        using var backend = await TestSetup.FreshBackend();
        using (var lifetime = new ClassicDesktopStyleApplicationLifetime())
        {
            // On this first start the terms window opens before any other.
            new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();

            var eula = await TestSetup.WaitFor(() => TestSetup.Open<EulaWindow>());
            // The terms are asked over the splash, which stays until the next window opens.
            Assert.True(eula.Owner is Window { IsVisible: true });
            var accept = eula.FindControl<Button>("AcceptButton")!;
            // The accept button stays disabled until the box is ticked.
            Assert.False(accept.IsEnabled);
            eula.FindControl<CheckBox>("AcceptCheckBox")!.IsChecked = true;
            accept.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            var login = await TestSetup.WaitFor(() => lifetime.MainWindow as LoginWindow);
            Assert.True(login.IsVisible);
            // Only the login window stays open, since the splash and the terms window have closed.
            await TestSetup.WaitUntil(() => TestSetup.OpenWindows.Count == 1);
            login.Close();
        }

        // The acceptance is kept: the next start goes straight to the login window.
        using (var lifetime = new ClassicDesktopStyleApplicationLifetime())
        {
            // A new lifetime starts the program again, so only stored state can carry the
            // acceptance over.
            new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
            var login = await TestSetup.WaitFor(() => lifetime.MainWindow as LoginWindow);
            Assert.Null(TestSetup.Open<EulaWindow>());
            login.Close();
        }
    }

    [AvaloniaFact]
    public async Task Header_update_button_opens_the_update_window_whose_check_reports_this_build_as_not_installed()
    {
        await using var backend = await TestSetup.FreshBackend();
        var main = await TestSetup.SignIn("jogador@example.test", "senha-jogador");

        TestSetup.Click(main.FindControl<Button>("UpdatesButton")!);
        var updates = await TestSetup.WaitFor(() => TestSetup.Open<UpdateWindow>());
        TestSetup.Click(updates.FindControl<Button>("CheckUpdateButton")!);
        // A build run from its output folder is not a Velopack install: the check says so.
        await TestSetup.WaitUntil(() => updates.FindControl<TextBlock>("StatusLabel")!.Text == "Erro ao verificar atualizações");
        Assert.Contains("not installed", updates.FindControl<TextBox>("LogBox")!.Text);
        // After a failed check the button is enabled again, so the check can be retried.
        Assert.True(updates.FindControl<Button>("CheckUpdateButton")!.IsEnabled);
        updates.Close();
        main.Close();
    }
}
