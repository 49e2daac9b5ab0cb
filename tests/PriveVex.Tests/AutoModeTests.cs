using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using PriveVex.Data;
using PriveVex.Models;
using PriveVex.Services;

namespace PriveVex.Tests;

/// <summary>Auto mode, the tray (close hides), "Iniciar minimizado" and the --minimized start.</summary>
public class AutoModeTests
{
    private const string Email = "jogador@example.test";
    private const string Password = "senha-jogador";

    [AvaloniaFact]
    public async Task Auto_mode_connects_when_a_catalogued_game_starts_and_disconnects_when_it_ends()
    {
        await using var backend = await TestSetup.FreshBackend();
        backend.Store.SetSubscriptionActive(Email, true);
        var window = await TestSetup.SignIn(Email, Password);
        var button = window.FindControl<Button>("ConnectButton")!;
        await TestSetup.WaitUntil(() => Log(window).Contains("Assinatura ativada")
            && window.FindControl<StackPanel>("GamesContainer")!.Children.Count == 3);

        window.FindControl<ToggleSwitch>("AutoModeToggle")!.IsChecked = true;
        Assert.Equal("AUTO", button.Content);
        // Turning auto mode on hides the window to the tray, and the button shows AUTO in place of
        // CONECTAR.
        Assert.False(window.IsVisible);
        await TestSetup.WaitUntil(() => backend.Store.FindUserByEmail(Email)!.Seed.AutoMode);

        // "Sleep Arena" lists the process "sleeparena": /bin/sleep started under that name.
        var exe = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sleeparena");
        // The scanner matches the name the process list reports, which is the link's name rather
        // than the target's, so this needs /bin/sleep and the right to create symbolic links.
        File.CreateSymbolicLink(exe, "/bin/sleep");
        using (var game = Process.Start(exe, "60"))
        {
            try
            {
                await TestSetup.WaitUntil(() => Log(window).Contains("[Auto] Conectando automaticamente — Sleep Arena"));
                await TestSetup.WaitUntil(() => Equals(button.Content, "DESCONECTAR"));
            }
            finally
            {
                // The kill sits in finally, so a failed wait never leaves the 60-second sleep
                // running after the test.
                game.Kill();
            }
        }
        // The disconnect is expected only after the game process has ended.
        await TestSetup.WaitUntil(() => Log(window).Contains("[Auto] Desconectando automaticamente")
            && Equals(button.Content, "AUTO"));

        // Auto mode goes off before Close, because with it on, Close only hides the window.
        window.FindControl<ToggleSwitch>("AutoModeToggle")!.IsChecked = false;
        window.Close();
    }

    [Fact]
    public async Task Stop_during_the_wait_after_a_failed_scan_ends_the_scan_thread()
    {
        // A scan fails (its connect handler throws here) and the service waits before the next one.
        using var auto = new AutoModeService();
        Thread? scanner = null;
        // Throwing from the handler makes the scan fail. The thread is recorded so the test can
        // check that Stop ends that same thread.
        auto.OnShouldConnect += _ => { scanner = Thread.CurrentThread; throw new InvalidOperationException("falha"); };
        var failed = new TaskCompletionSource();
        auto.OnLog += line => { if (line.StartsWith("[Auto] Erro no scan")) failed.TrySetResult(); };
        // The catalogue lists the test runner's own process, so the first scan finds a match and
        // calls the handler.
        auto.SetGameCatalog(new List<SisGame> { new() { Name = "Teste", ProcessName = new() { Process.GetCurrentProcess().ProcessName } } });
        auto.Start(50);
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(30));

        auto.Stop();
        // Stop has to break the wait that follows a failed scan; otherwise the scan thread stays
        // alive and this check never passes.
        await TestSetup.WaitUntil(() => !scanner!.IsAlive);
    }

    [AvaloniaFact]
    public async Task Auto_mode_saved_on_the_server_returns_at_sign_in_and_closing_then_hides_to_the_tray()
    {
        await using var backend = await TestSetup.FreshBackend();
        var user = backend.Store.FindUserByEmail(Email)!;
        backend.Store.SetAutoMode(user, true);
        var window = await TestSetup.SignIn(Email, Password);
        var toggle = window.FindControl<ToggleSwitch>("AutoModeToggle")!;
        await TestSetup.WaitUntil(() => toggle.IsChecked == true && !window.IsVisible);

        var closed = false;
        window.Closed += (_, _) => closed = true;
        // Show makes the window visible again, so the Close below acts on a shown window.
        window.Show(); // "Abrir DorneTix" in the tray
        window.Close();
        // With auto mode on, Close hides the window and the Closed event does not fire.
        Assert.False(window.IsVisible);
        Assert.False(closed);

        toggle.IsChecked = false;
        // The server must have recorded auto mode off before the last Close, which then really
        // closes the window.
        await TestSetup.WaitUntil(() => !user.Seed.AutoMode);
        window.Close();
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task Start_minimized_setting_reaches_server_and_session_and_the_next_start_opens_hidden()
    {
        await using var backend = await TestSetup.FreshBackend();
        var window = await TestSetup.SignIn(Email, Password);
        await TestSetup.WaitUntil(() => Log(window).Contains("Conecte para começar"));

        window.FindControl<CheckBox>("StartWithWindowsCheckBox")!.IsChecked = true;
        await TestSetup.WaitUntil(() => backend.Store.FindUserByEmail(Email)!.Seed.Minimized);
        // The setting has to reach both the server record and the locally saved session, because
        // the next start reads the session.
        await TestSetup.WaitUntil(() => { using var db = new AppDbContext(); return db.AuthSessions.Any(s => s.IsActive && s.Minimized); });
        window.Close();

        // The start the OS runs: terms accepted earlier, saved session, "--minimized".
        File.WriteAllText(Path.Combine(App.ConfigDir, "terms_accepted.txt"), "2026-05-05");
        using var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = new[] { "--minimized" } };
        // This runs the app's start directly with the same argument the OS start passes.
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        var restored = await TestSetup.WaitFor(() => lifetime.MainWindow as MainWindow);
        // A --minimized start leaves the window both hidden and out of the taskbar.
        await TestSetup.WaitUntil(() => !restored.IsVisible && !restored.ShowInTaskbar);
        Assert.True(restored.FindControl<CheckBox>("StartWithWindowsCheckBox")!.IsChecked);
        restored.Close();
    }

    /// <summary>
    /// This gives "" while the box has no text, so Contains never sees null.
    /// </summary>
    private static string Log(MainWindow window) => window.FindControl<TextBox>("LogBox")!.Text ?? "";
}
