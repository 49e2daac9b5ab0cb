using System.Text.Json;

namespace PriveVex.Services;

// Guarda em disco o snapshot da sessão atual, pra que um log de sessão que não
// pôde ser enviado (crash, sem rede) seja enviado na próxima inicialização.
//
// Um arquivo JSON por sessão em %LocalAppData%\DorneTix\SessionLogs (mesma pasta
// por usuário do terms_accepted.txt). PersistSnapshot sobrescreve o arquivo da
// sessão atual; MarkSent apaga; FlushPendingAsync envia os que sobraram e apaga
// os aceitos.
public class SessionLogPersister
{
    private const string FilePrefix = "session_";
    private const string FileExtension = ".json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly Action<string> _log;
    private readonly object _lock = new();
    private readonly string _directory;

    // Arquivo da sessão atual; null antes do primeiro BeginSession.
    private string? _currentFile;
    // Depois do MarkSent, snapshots atrasados (timer) não recriam o arquivo da sessão já enviada.
    private bool _currentSent;
    // Início (StartedAt) da sessão do último snapshot e da última marcada como enviada.
    private DateTime? _currentStartedAt;
    private DateTime? _sentStartedAt;

    public SessionLogPersister() : this(_ => { })
    {
    }

    public SessionLogPersister(Action<string> log)
    {
        _log = log ?? (_ => { });
        _directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorneTix",
            "SessionLogs");
    }

    /// <summary>
    /// Começa o arquivo de uma sessão nova. O arquivo da sessão anterior, se não foi marcado como
    /// enviado, fica na pasta para o próximo flush.
    /// </summary>
    public void BeginSession()
    {
        lock (_lock)
        {
            _currentFile = NewFilePath();
            _currentSent = false;
            _currentStartedAt = null;
        }
    }

    /// <summary>
    /// Sobrescreve o arquivo da sessão atual com o snapshot. Escreve num .tmp e troca, pra que um
    /// crash no meio nunca deixe um JSON cortado. Erros de disco vão pro log e não sobem.
    /// </summary>
    public void PersistSnapshot(SessionLogPayload payload)
    {
        if (payload == null) return;
        lock (_lock)
        {
            if (_currentSent)
            {
                // Snapshot atrasado da sessão já enviada: ignorado. Outra sessão (desconexão sem
                // BeginSession) ganha arquivo próprio.
                if (payload.StartedAt == _sentStartedAt) return;
                _currentFile = null;
                _currentSent = false;
            }
            _currentFile ??= NewFilePath();
            _currentStartedAt = payload.StartedAt;

            try
            {
                Directory.CreateDirectory(_directory);
                var tmp = _currentFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(payload, JsonOptions));
                File.Move(tmp, _currentFile, overwrite: true);
            }
            catch (Exception ex)
            {
                _log($"[Persister] falha ao salvar snapshot: {ex.Message}");
            }
        }
    }

    /// <summary>O servidor aceitou o log da sessão atual: apaga o arquivo dela.</summary>
    public void MarkSent()
    {
        lock (_lock)
        {
            _currentSent = true;
            _sentStartedAt = _currentStartedAt;
            if (_currentFile == null) return;
            try
            {
                if (File.Exists(_currentFile)) File.Delete(_currentFile);
            }
            catch (Exception ex)
            {
                _log($"[Persister] falha ao apagar snapshot enviado: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Envia os logs pendentes de sessões anteriores (o arquivo da sessão atual fica de fora).
    /// Apaga os aceitos (send devolve true) e os ilegíveis. Na primeira recusa ou erro de envio,
    /// para: os demais ficam para a próxima inicialização.
    /// </summary>
    public async Task FlushPendingAsync(Func<SessionLogPayload, Task<bool>> send)
    {
        string[] files;
        try
        {
            if (!Directory.Exists(_directory)) return;
            files = Directory.GetFiles(_directory, FilePrefix + "*" + FileExtension)
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToArray();
        }
        catch (Exception ex)
        {
            _log($"[Persister] falha ao listar pendentes: {ex.Message}");
            return;
        }

        if (files.Length == 0) return;
        _log($"[Persister] {files.Length} log(s) de sessão pendente(s) — reenviando...");

        int sent = 0;
        foreach (var file in files)
        {
            lock (_lock)
            {
                if (string.Equals(file, _currentFile, StringComparison.OrdinalIgnoreCase)) continue;
            }

            SessionLogPayload? payload;
            try
            {
                payload = JsonSerializer.Deserialize<SessionLogPayload>(File.ReadAllText(file), JsonOptions);
            }
            catch (Exception ex)
            {
                _log($"[Persister] arquivo ilegível descartado ({Path.GetFileName(file)}): {ex.Message}");
                TryDelete(file);
                continue;
            }
            if (payload == null)
            {
                TryDelete(file);
                continue;
            }

            bool ok;
            try
            {
                ok = await send(payload);
            }
            catch (Exception ex)
            {
                _log($"[Persister] erro ao reenviar {Path.GetFileName(file)}: {ex.Message}");
                break;
            }

            if (!ok)
            {
                _log($"[Persister] reenvio recusado ({Path.GetFileName(file)}) — fica para a próxima inicialização");
                break;
            }

            TryDelete(file);
            sent++;
        }

        if (sent > 0)
            _log($"[Persister] ✓ {sent} log(s) de sessão pendente(s) enviado(s)");
    }

    private string NewFilePath()
        => Path.Combine(_directory, $"{FilePrefix}{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}{FileExtension}");

    private void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (Exception ex) { _log($"[Persister] falha ao apagar {Path.GetFileName(file)}: {ex.Message}"); }
    }
}
