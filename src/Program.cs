using Avalonia;

namespace PriveVex;

internal static class Program
{
    /// <summary>
    /// Avalonia on Windows needs the UI thread in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace().StartWithClassicDesktopLifetime(args);
}
