using System.Diagnostics;
using Microsoft.Win32;

namespace PriveVex.Services;

// "Iniciar com o Windows": valor "PriveVex" em
// HKCU\Software\Microsoft\Windows\CurrentVersion\Run com o executável atual +
// " --minimized" (o App abre minimizado na bandeja com esse argumento).
//
// Os chamadores (construtor da MainWindow e o checkbox) não têm try/catch, então
// nenhum erro sobe daqui: fora do Windows o registro lança
// PlatformNotSupportedException, que vira "desativado" / uma linha no console.
public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "PriveVex";
    private const string MinimizedArgument = "--minimized";

    /// <summary>
    /// True se o valor existe e aponta pro executável atual. Um valor de outro caminho (instalação
    /// antiga) conta como desativado, para que ativar de novo o corrija.
    /// </summary>
    public static bool IsStartupEnabled()
    {
        try
        {
            var command = BuildCommand();
            if (command == null) return false;
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            var value = key?.GetValue(RunValueName) as string;
            return string.Equals(value?.Trim(), command, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static void SetStartupEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (key == null)
            {
                Console.WriteLine("[Startup] chave Run do registro indisponível");
                return;
            }
            if (enabled)
            {
                var command = BuildCommand();
                if (command == null)
                {
                    Console.WriteLine("[Startup] caminho do executável desconhecido — inicialização com o Windows não registrada");
                    return;
                }
                key.SetValue(RunValueName, command, RegistryValueKind.String);
            }
            else
            {
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Startup] falha ao {(enabled ? "ativar" : "desativar")} inicialização com o Windows: {ex.Message}");
        }
    }

    // "C:\...\PriveVex.exe" --minimized
    private static string? BuildCommand()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            try { exe = Process.GetCurrentProcess().MainModule?.FileName; } catch { }
        }
        return string.IsNullOrEmpty(exe) ? null : $"\"{exe}\" {MinimizedArgument}";
    }
}
