using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PriveVex.Services
{
    /// <summary>
    /// Status de um servidor Minecraft consultado via Server List Ping.
    /// Todos os campos são opcionais porque a resposta varia por versão/servidor.
    /// </summary>
    public class MinecraftServerStatus
    {
        /// <summary>Jogadores online.</summary>
        public int PlayersOnline { get; set; }

        /// <summary>Capacidade máxima de jogadores.</summary>
        public int PlayersMax { get; set; }

        /// <summary>Mensagem do dia (MOTD), se disponível.</summary>
        public string? Motd { get; set; }

        /// <summary>Nome da versão do Minecraft, se disponível.</summary>
        public string? Version { get; set; }

        /// <summary>Latência em milissegundos medida entre o ping e o pong.</summary>
        public int LatencyMs { get; set; }
    }

    /// <summary>
    /// Consulta o status de um servidor Minecraft Java Edition via Server List Ping (SLP),
    /// o protocolo nativo de listagem. O cliente abre uma conexão TCP com handshake,
    /// faz uma requisição de status e mede o RTT de um ping/pong.
    /// </summary>
    public class MinecraftStatusService
    {
        // Número de protocolo enviado no handshake.
        private const int ProtocolVersion = 767;

        /// <summary>
        /// Consulta um servidor. Retorna null se o servidor não responder, recusar a
        /// conexão ou devolver dados que não conseguem ser interpretados — o chamador
        /// decide como exibir "indisponível" nesse caso.
        /// </summary>
        /// <param name="timeoutMs">Timeout da conexão e de cada leitura/escrita.</param>
        public async Task<MinecraftServerStatus?> QueryAsync(string host, int port, int timeoutMs = 2000)
        {
            try
            {
                using var client = new TcpClient();
                // Nagle batching is disabled so the small handshake, request and ping packets go
                // out at once instead of skewing the measured latency.
                client.NoDelay = true;

                // Timeout na conexão: Task.WhenAny contra um delay impõe um prazo
                // em operações sem suporte nativo.
                var connectTask = client.ConnectAsync(host, port);
                var timeoutTask = Task.Delay(timeoutMs);
                // A refused connection finishes connectTask as faulted and is caught by the
                // Connected check. On timeout, the pending connect is abandoned and ends when the
                // client is disposed.
                if (await Task.WhenAny(connectTask, timeoutTask) != connectTask || !client.Connected)
                    return null;

                using var stream = client.GetStream();
                // These timeouts apply to the synchronous Read and ReadByte calls used below. A
                // silent server therefore throws and yields null instead of hanging.
                stream.ReadTimeout = timeoutMs;
                stream.WriteTimeout = timeoutMs;

                // --- Handshake: ID 0x00 + protocolo + host + porta + estado (1 = status) ---
                var handshakeBody = new MemoryStream();
                // The packet ID is the first field of the body. WritePacket adds the length prefix
                // in front of it.
                WriteVarInt(handshakeBody, 0x00);
                WriteVarInt(handshakeBody, ProtocolVersion);
                WriteString(handshakeBody, host);
                // The cast wraps ports outside 0..65535. For example, 25565 becomes 0x63DD, sent
                // as the bytes 0x63 0xDD after the big-endian reversal.
                var portBytes = BitConverter.GetBytes((ushort)port);
                // Minecraft usa big-endian na porta.
                if (BitConverter.IsLittleEndian) Array.Reverse(portBytes);
                handshakeBody.Write(portBytes, 0, 2);
                // Next state 1 selects status mode, which is the only mode in which the following
                // status request is valid.
                WriteVarInt(handshakeBody, 0x01);
                WritePacket(stream, handshakeBody);

                // --- Requisição de status: ID 0x00, sem payload ---
                var statusReqBody = new MemoryStream();
                WriteVarInt(statusReqBody, 0x00);
                WritePacket(stream, statusReqBody);

                // --- Resposta de status: VarInt length + VarInt id + string JSON UTF-8 ---
                var responsePacketLen = ReadVarInt(stream);
                var responseId = ReadVarInt(stream);
                if (responseId != 0x00)
                    return null;

                var jsonString = ReadString(stream);

                // --- Ping/pong para medir latência (pacote id 0x01 com 8 bytes de tempo) ---
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var pingBody = new MemoryStream();
                WriteVarInt(pingBody, 0x01);
                // The server echoes these 8 bytes back in the pong.
                var payloadBytes = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                if (BitConverter.IsLittleEndian) Array.Reverse(payloadBytes);
                pingBody.Write(payloadBytes, 0, 8);

                WritePacket(stream, pingBody);

                // Pong: packet length (ignorado), id (ignorado), 8 bytes de eco.
                // O conteúdo do eco não precisa ser validado — apenas esperar a resposta
                // encerra a medição de latência.
                var pongLen = ReadVarInt(stream);
                // The pong ID is not checked. Any 8 bytes that follow close the measurement.
                var pongId = ReadVarInt(stream);
                var echoBytes = new byte[8];
                ReadExact(stream, echoBytes, 8);
                sw.Stop();

                using var doc = JsonDocument.Parse(jsonString);
                var root = doc.RootElement;
                // LatencyMs covers only the ping/pong round trip, not the connect, handshake or
                // status exchange.
                var status = new MinecraftServerStatus { LatencyMs = (int)sw.ElapsedMilliseconds };

                // GetInt32 throws on a non-numeric or out-of-range value, and the catch then turns
                // the whole query into null.
                if (root.TryGetProperty("players", out var players))
                {
                    // `online`/`max` são lidos como inteiros.
                    if (players.TryGetProperty("online", out var online))
                        status.PlayersOnline = online.GetInt32();
                    if (players.TryGetProperty("max", out var max))
                        status.PlayersMax = max.GetInt32();
                }

                if (root.TryGetProperty("version", out var version) &&
                    version.TryGetProperty("name", out var versionName))
                {
                    status.Version = versionName.GetString();
                }

                // MOTD pode vir como string simples ou como objeto com propriedade "text".
                if (root.TryGetProperty("description", out var description))
                {
                    // Only a top-level "text" is read. An object description without "text" gives
                    // a null MOTD, and a non-string "text" throws and ends the whole query with
                    // null.
                    status.Motd = description.ValueKind == JsonValueKind.String
                        ? description.GetString()
                        : description.TryGetProperty("text", out var text) ? text.GetString() : null;
                }

                return status;
            }
            catch
            {
                // Qualquer falha de rede/parse vira "indisponível" no UI — o chamador
                // não precisa lidar com exceções específicas de cada causa possível.
                return null;
            }
        }

        // --- Codificação VarInt do protocolo Minecraft ---
        // Os 7 bits baixos carregam o valor; o 8º bit (0x80) sinaliza continuação,
        // seguida do byte seguinte até zerar. Máximo de 5 bytes para um inteiro de 32 bits.
        private static void WriteVarInt(Stream s, int value)
        {
            // The cast to uint makes the shift logical, so negative values end after five bytes
            // instead of looping forever. For example, 767 (0x2FF) encodes as 0xFF 0x05.
            var v = (uint)value;
            do
            {
                byte temp = (byte)(v & 0x7F);
                v >>= 7;
                if (v != 0) temp |= 0x80;
                s.WriteByte(temp);
            } while (v != 0);
        }

        private static int ReadVarInt(Stream s)
        {
            int result = 0;
            int shift = 0;
            byte b;
            do
            {
                var r = s.ReadByte();
                if (r == -1) throw new EndOfStreamException();
                b = (byte)r;
                result |= (b & 0x7F) << shift;
                shift += 7;
                // An encoding whose sixth byte is reached is rejected, which QueryAsync turns into
                // null.
                if (shift > 35) throw new InvalidOperationException("VarInt inválido");
            } while ((b & 0x80) != 0);
            return result;
        }

        private static void WriteString(Stream s, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            WriteVarInt(s, bytes.Length);
            s.Write(bytes, 0, bytes.Length);
        }

        // O tamanho declarado vem do servidor; os bytes são acumulados em blocos à
        // medida que chegam, para que a memória ocupada acompanhe o que foi recebido.
        private static string ReadString(Stream s)
        {
            var length = ReadVarInt(s);
            // ReadVarInt can return negative values, so the length is checked before any buffer is
            // sized from it.
            if (length < 0) throw new InvalidDataException("Tamanho de string inválido");
            using var buffer = new MemoryStream();
            // The chunk is capped at 8192 bytes, so a large declared length does not allocate
            // memory up front. A length of 0 skips the loop and yields an empty string.
            var chunk = new byte[Math.Min(length, 8192)];
            var remaining = length;
            while (remaining > 0)
            {
                var n = s.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                if (n <= 0) throw new EndOfStreamException();
                buffer.Write(chunk, 0, n);
                remaining -= n;
            }
            // GetBuffer avoids a copy, but its capacity can exceed the written length, so decoding
            // is bounded by Length.
            return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
        }

        // Stream.Read pode devolver menos bytes do que o pedido (leituras parciais são
        // legítimas em streams de rede). Este loop garante leitura completa.
        private static void ReadExact(Stream s, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                var n = s.Read(buffer, read, count - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
        }

        // Todo pacote do protocolo é precedido por seu tamanho em bytes (VarInt),
        // seguido do corpo.
        private static void WritePacket(Stream s, MemoryStream packetBody)
        {
            var withLength = new MemoryStream();
            // The prefix counts only the body, not itself. A status request body of 0x00 is
            // therefore sent as 0x01 0x00.
            WriteVarInt(withLength, (int)packetBody.Length);
            withLength.WriteTo(s);
            packetBody.Position = 0;
            packetBody.WriteTo(s);
            s.Flush();
        }
    }
}
