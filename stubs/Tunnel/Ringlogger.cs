// STAND-IN do log do wrapper de túnel embutível do WireGuard, para rodar no Linux. Em vez de um
// anel binário em arquivo mapeado, é um arquivo de texto simples (UTF-8, uma entrada por linha):
// Write acrescenta "data hora [tag] texto"; FollowFromCursor devolve as linhas completas escritas
// depois do cursor (posição em bytes no arquivo) e avança o cursor. Seguro para um escritor e um
// leitor no mesmo processo. Não tem limite de tamanho nem sobrescreve entradas antigas.

using System.Text;

namespace Tunnel;

public class Ringlogger
{
    /// <summary>Cursor inicial: desde a primeira linha do arquivo.</summary>
    public const uint CursorAll = 0;

    private readonly string file;
    private readonly string tag;
    private readonly object writeLock = new();

    public Ringlogger(string filename, string tag)
    {
        file = filename;
        this.tag = tag;
        // Cria o arquivo (ou abre o que existir), com a pasta dele se ainda não existir.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        using var _ = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
    }

    public void Write(string line)
    {
        // Quebras de linha no texto viram espaço: uma entrada = uma linha no arquivo.
        string text = (line ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        string entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{tag}] {text}\n";
        byte[] bytes = Encoding.UTF8.GetBytes(entry);
        lock (writeLock)
        {
            // Abre a cada escrita: o programa apaga o arquivo na limpeza e a próxima linha o recria.
            using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Linhas completas depois de <paramref name="cursor"/>; o cursor passa pro fim da última.
    /// Arquivo ausente dá lista vazia; arquivo menor que o cursor (recriado) recomeça do início.
    /// </summary>
    public string[] FollowFromCursor(ref uint cursor)
    {
        byte[] data;
        long start;
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long length = stream.Length;
            start = cursor <= length ? cursor : 0;
            long available = Math.Min(length - start, uint.MaxValue - start);
            if (available <= 0)
            {
                cursor = (uint)start;
                return Array.Empty<string>();
            }
            data = new byte[available];
            stream.Seek(start, SeekOrigin.Begin);
            int read = 0;
            while (read < data.Length)
            {
                int n = stream.Read(data, read, data.Length - read);
                if (n == 0) break;
                read += n;
            }
            if (read < data.Length) Array.Resize(ref data, read);
        }
        catch (FileNotFoundException) { return Array.Empty<string>(); }
        catch (DirectoryNotFoundException) { return Array.Empty<string>(); }

        // Só entra o que termina em '\n': uma linha ainda sendo escrita fica pra próxima leitura.
        int end = Array.LastIndexOf(data, (byte)'\n');
        if (end < 0)
        {
            cursor = (uint)start;
            return Array.Empty<string>();
        }
        cursor = (uint)(start + end + 1);
        string text = Encoding.UTF8.GetString(data, 0, end);
        return text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
    }
}
