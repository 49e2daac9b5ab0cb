using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using ApiServer;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Microsoft.Data.Sqlite;

[assembly: AvaloniaTestApplication(typeof(PriveVex.Tests.TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriveVex.Tests;

/// <summary>
/// The real App on Avalonia's headless platform, pointed at the backend stand-in on this machine, with a
/// per-run user folder.
/// </summary>
public static class TestSetup
{
    public const string BackendUrl = "http://127.0.0.1:5181";

    [ModuleInitializer]
    internal static void PointAtThisMachine()
    {
        Environment.SetEnvironmentVariable("PRIVEVEX_API_URL", BackendUrl + "/api/v1");
        Environment.SetEnvironmentVariable("PRIVEVEX_UPDATE_URL", BackendUrl);
        Environment.SetEnvironmentVariable("PRIVEVEX_GOOGLE_OAUTH_URL", BackendUrl + "/google");
        Environment.SetEnvironmentVariable("PRIVEVEX_PROBE_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("privevex-tests").FullName);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // A window shown again after Hide raises Opened again: it is listed once.
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) =>
        {
            if (!OpenWindows.Contains((Window)s!)) OpenWindows.Add((Window)s!);
        });
        Window.WindowClosedEvent.AddClassHandler(typeof(Window), (s, _) => OpenWindows.Remove((Window)s!));
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>The windows open now, in opening order.</summary>
    public static List<Window> OpenWindows { get; } = new();

    public static T? Open<T>() where T : Window => OpenWindows.OfType<T>().LastOrDefault();

    /// <summary>A backend stand-in with its seeded store, over an empty user folder and game cache.</summary>
    public static Task<ApiServerHost> FreshBackend()
    {
        QuitLeftoverWindows();
        // Pooled SQLite connections would still hold the deleted auth.db.
        SqliteConnection.ClearAllPools();
        Directory.Delete(App.ConfigDir, true);
        var data = Path.Combine(AppContext.BaseDirectory, "Data");
        if (Directory.Exists(data)) Directory.Delete(data, true);
        // Started off the UI thread: the web host's start must not wait on Avalonia's dispatcher.
        return Task.Run(() => ApiServerHost.Start(BackendUrl));
    }

    /// <summary>
    /// Closes what an earlier test left open. A main window still connected or in auto mode only hides on
    /// Close, so it is closed as the tray's "Sair" does (that item sets the flag, then closes).
    /// </summary>
    private static void QuitLeftoverWindows()
    {
        foreach (var window in OpenWindows.ToList())
        {
            typeof(MainWindow).GetField("_isClosingForReal", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(window as MainWindow, true);
            window.Close();
        }
        OpenWindows.Clear();
    }

    /// <summary>Signs in through the login window, as a user does, and returns the main window it opens.</summary>
    public static async Task<MainWindow> SignIn(string email, string password)
    {
        var login = new LoginWindow();
        login.Show();
        login.FindControl<TextBox>("UsernameTextBox")!.Text = email;
        login.FindControl<TextBox>("PasswordTextBox")!.Text = password;
        Click(login.FindControl<Button>("LoginButton")!);
        return await WaitFor(() => Open<MainWindow>());
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Polls (letting the UI thread run) until the probe gives a value.</summary>
    public static async Task<T> WaitFor<T>(Func<T?> probe, int timeoutMs = 30000) where T : class
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < timeoutMs)
        {
            if (probe() is { } value) return value;
            await Task.Delay(50);
        }
        throw new TimeoutException("condição não atingida em " + timeoutMs + " ms");
    }

    public static Task WaitUntil(Func<bool> condition, int timeoutMs = 30000) =>
        WaitFor(() => condition() ? "" : null, timeoutMs);
}
