using System.Management;
using System.Net.NetworkInformation;

namespace PriveVex.Services;

/// <summary>
/// Device fingerprint para identificar a máquina a cada conexão e aderir a um
/// plano BÁSICO de 1 único dispositivo ligado à subscription.
///
/// Ordem de prioridade (server faz fallback sequencial):
///   1) UUID do BIOS (SMBIOS, estável entre reboots/format do SO)
///   2) Serial da motherboard (Win32_BaseBoard.SerialNumber)
///   3) Serial da unidade de boot (Win32_DiskDrive do drive de sistema)
///   4) MachineGuid do registro (formatação do SO regenera — exceção pontual)
///   5) MAC físico (NetworkInterface filtrado por adaptadores físicos — último recurso)
///
/// Discos secundários NÃO são usados. Troca de disco de boot dispara amarração
/// nova (compromisso aceito em troca da proteção limpa no disco principal).
/// </summary>
public class DeviceFingerprintCollector
{
    public class DeviceFingerprint
    {
        public string? DeviceId1 { get; set; }
        public string? DeviceId2 { get; set; }
        public string? DeviceId3 { get; set; }
        public string? DeviceId4 { get; set; }
        public string? DeviceId5 { get; set; }

        /// <summary>Se coletou pelo menos um identificador real.</summary>
        public bool HasAnyIdentifier =>
            !string.IsNullOrWhiteSpace(DeviceId1) ||
            !string.IsNullOrWhiteSpace(DeviceId2) ||
            !string.IsNullOrWhiteSpace(DeviceId3) ||
            !string.IsNullOrWhiteSpace(DeviceId4) ||
            !string.IsNullOrWhiteSpace(DeviceId5);
    }

    /// <summary>
    /// Coleta identificadores do dispositivo de forma best-effort.
    /// Falha graciosamente: se WMI/registro não está disponível (sandbox, etc),
    /// retorna o que conseguiu ou nulls em tudo — o server trata como opcional.
    /// </summary>
    public Task<DeviceFingerprint> CollectAsync()
    {
        // WMI and registry calls block, so the whole collection runs on the thread pool.
        return Task.Run(() =>
        {
            var fp = new DeviceFingerprint
            {
                // 1) UUID do BIOS — SMBIOS UUID gerado pelo fabricante (hardware)
                DeviceId1 = RejectJunk(SafeQuery("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID")),
                // 2) Serial da motherboard — muda só com troca física
                DeviceId2 = RejectJunk(SafeQuery("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber")),
                // 3) Serial da unidade de boot — resiste a reinstalação de SO
                DeviceId3 = RejectJunk(QuerySystemDiskSerial()),
                // 4) MachineGuid — fallback de exceção
                DeviceId4 = RejectJunk(QueryMachineGuid()),
                // 5) MAC físico — último recurso, apenas interfaces Ethernet/WiFi físicas
                DeviceId5 = RejectJunk(QueryPhysicalMac())
            };

            // Log sem valores completos (segurança — dispositivo não precisa recuperar)
            Console.WriteLine($"[DeviceFingerprint] Coletado — bios:{Mask(fp.DeviceId1)} mb:{Mask(fp.DeviceId2)} disk:{Mask(fp.DeviceId3)} guid:{Mask(fp.DeviceId4)} mac:{Mask(fp.DeviceId5)}");

            return fp;
        });
    }

    private static string? QueryMachineGuid()
    {
        try
        {
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var cryptoKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The 64-bit view is forced so a 32-bit process reads the same key instead of the
            // redirected one.
            var value = cryptoKey?.GetValue("MachineGuid")?.ToString()?.Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceFingerprint] Falha ao ler MachineGuid: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// MAC do primeiro adaptador físico ativo (Ethernet ou WiFi generic).
    /// Filtra virtualizados (Hyper-V/VMware/VirtualBox), VPNs e software-defined.
    /// Usa NetworkInterface.NetworkInterfaceType — mais confiável que GUID parsing via registry.
    /// </summary>
    private static string? QueryPhysicalMac()
    {
        try
        {
            string[] virtualHints = new[]
            {
                "VIRTUAL", "VMWARE", "VIRTUALBOX", "HYPER-V", "VETHERNET",
                "TAP", "VPN", "WIREGUARD", "WINTUN", "LOOPBACK", "BLUETOOTH",
                "PSEUDO", "MINIPORT", "WI-FI DIRECT", "WAN MINIPORT", "TEREDO", "TUNNEL"
            };

            var macAddress = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                            n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .Where(n =>
                {
                    // Description and Name are joined and upper-cased so one case-insensitive
                    // substring test covers both.
                    var desc = (n.Description + " " + n.Name).ToUpperInvariant();
                    return !virtualHints.Any(h => desc.Contains(h));
                })
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b != null && b.Length == 6)
                .FirstOrDefault(b =>
                {
                    // Rejeita LAA (locally administered — só vem de virtualização)
                    // e MAC zerado
                    return (b[0] & 0x02) == 0 && b.Any(x => x != 0);
                });

            if (macAddress == null) return null;

            // Formato MAC: AA:BB:CC:DD:EE:FF
            return string.Join(":", macAddress.Select(x => x.ToString("X2")));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceFingerprint] Falha ao ler MAC físico: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Rejeita valores sentinela que alguns fabricantes usam quando o BIOS/placa
    /// não foi corretamente preenchido pelo OEM — esses tratam como ausência
    /// para o server aplicar o fallback correto.
    /// </summary>
    private static string? RejectJunk(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var trimmed = value.Trim();
        var upper = trimmed.ToUpperInvariant();

        // Rejeita placeholders conhecidos
        string[] sentinelStrings = {
            "00000000-0000-0000-0000-000000000000",
            "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
            "03000200-0400-0500-0006-000700080009", // VirtualBox/QEMU
            "NONE",
            "DEFAULT STRING",
            "TO BE FILLED BY O.E.M.",
            "SYSTEM SERIAL NUMBER",
            "NOT SPECIFIED",
            "NOT APPLICABLE",
            "UNKNOWN"
        };
        // The match is exact against the upper-cased value, so a sentinel with surrounding text
        // passes.
        if (sentinelStrings.Contains(upper)) return null;

        // Normaliza para checar por zeros (qualquer separador)
        var normalized = new string(upper.Where(c => "_-.: \t".IndexOf(c) < 0).ToArray());
        if (normalized.Length == 0) return null;

        // Quase tudo zero = sentinela (ex: GUID zerado)
        if (normalized.All(c => c == '0')) return null;

        // Padrões comuns de "não configurado"
        if (normalized.All(c => c == 'F')) return null;
        // A value whose first 8 significant characters are zero is treated as unset, even if the
        // rest is filled.
        if (normalized.Length >= 8 && normalized.StartsWith("00000000")) return null;

        // The original casing is kept; only the checks use the upper-cased copy.
        return trimmed;
    }

    /// <summary>
    /// Executa uma query WMI e retorna o valor da propriedade indicada.
    /// Best-effort — falhas retornam null silenciosamente.
    /// </summary>
    private static string? SafeQuery(string wql, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(wql);
            using var results = searcher.Get();
            // Returns the first non-blank value in enumeration order; later objects are left
            // unread.
            foreach (ManagementObject obj in results)
            {
                try
                {
                    var value = obj[property]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
                finally
                {
                    // Each object is disposed even on the early return, since finally runs before
                    // leaving.
                    obj.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceFingerprint] WMI query falhou ({wql}): {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Serial do sistema disk (drive de boot). Esse é o que pega plugging/unplugging
    /// secondários corretamente. Se o system drive for BitLocker/SED com serial virtual,
    /// ainda é o melhor sinal disponível no userspace.
    /// </summary>
    private static string? QuerySystemDiskSerial()
    {
        try
        {
            // Resolved before the disk query; null here means the first disk with a serial is used
            // instead.
            var systemDrive = ResolveSystemDriveDeviceId();

            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID, SerialNumber FROM Win32_DiskDrive");
            using var results = searcher.Get();

            string? firstSerial = null;
            foreach (ManagementObject obj in results)
            {
                try
                {
                    var deviceId = obj["DeviceID"]?.ToString();
                    var serial = obj["SerialNumber"]?.ToString()?.Trim();
                    // Disks without a serial are skipped entirely and can be neither the match nor
                    // the fallback.
                    if (string.IsNullOrWhiteSpace(serial)) continue;

                    // System drive identificado pelo DeviceID resolvido a partir do drive de sistema
                    if (systemDrive is not null &&
                        string.Equals(deviceId, systemDrive, StringComparison.OrdinalIgnoreCase))
                    {
                        return serial;
                    }

                    // Guarda o primeiro serial como fallback
                    firstSerial ??= serial;
                }
                finally
                {
                    obj.Dispose();
                }
            }

            return firstSerial;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceFingerprint] Falha ao ler disk serial: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Resolve o DeviceID do Win32_DiskDrive que corresponde ao drive C: (SystemDrive).
    /// Usa Win32_LogicalDiskToPartition → Win32_DiskDriveToDiskPartition para chegar lá.
    /// Retorna null se não conseguir resolver (caso raro).
    /// </summary>
    private static string? ResolveSystemDriveDeviceId()
    {
        try
        {
            // Falls back to "C:" when the variable is absent.
            var systemDriveLetter = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";

            // Chain: LogicalDisk (C:) -> Partition -> DiskDrive
            using var partSearcher = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{EscapeWql(systemDriveLetter)}'}} WHERE AssocClass = Win32_LogicalDiskToPartition");

            using var partResults = partSearcher.Get();
            foreach (ManagementObject partition in partResults)
            {
                try
                {
                    var partitionDeviceId = partition["DeviceID"]?.ToString();
                    if (string.IsNullOrWhiteSpace(partitionDeviceId)) continue;

                    using var diskSearcher = new ManagementObjectSearcher(
                        $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{EscapeWql(partitionDeviceId)}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition");

                    using var diskResults = diskSearcher.Get();
                    foreach (ManagementObject disk in diskResults)
                    {
                        try
                        {
                            // The first disk tied to the first partition wins; a volume spanning
                            // several disks yields only one.
                            return disk["DeviceID"]?.ToString();
                        }
                        finally
                        {
                            disk.Dispose();
                        }
                    }
                }
                finally
                {
                    partition.Dispose();
                }
            }
        }
        catch
        {
            // Best-effort — retorna null pra cair no fallback de "primeiro serial disponível"
        }

        return null;
    }

    private static string EscapeWql(string value)
    {
        // Backslashes are doubled before quotes are escaped so the added escape characters are not
        // escaped again.
        return value.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    private static string Mask(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "(empty)";
        // Values of 4 characters or fewer show nothing, since the prefix would be the whole value.
        return value.Length > 4 ? value[..4] + "****" : "****";
    }
}
