using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriveVex.Services;

/// <summary>
/// Continuously rotating PCAP writer.
/// Keeps at most <c>maxFiles</c> × <c>maxFileBytes</c> on disk at all times.
/// Call <see cref="FreezeTo"/> to copy all current files to a permanent directory before they rotate away.
/// WritePacket is always thread-safe via a lock.
/// </summary>
internal sealed class PcapRingWriter : IDisposable
{
    private const uint PcapMagic = 0xA1B2C3D4u;
    private const uint LinktypeRaw = 101u;

    private readonly string _dir;
    private readonly long _maxFileBytes;
    private readonly int _maxFiles;

    private FileStream? _stream;
    private BinaryWriter? _writer;
    private long _currentFileBytes;
    private int _currentFileIndex = -1;
    private readonly object _lock = new();

    public PcapRingWriter(string dir, long maxFileBytes = 10_000_000, int maxFiles = 6)
    {
        _dir = dir;
        _maxFileBytes = maxFileBytes;
        _maxFiles = maxFiles;
        Directory.CreateDirectory(dir);
        OpenFile(0);
    }

    private void OpenFile(int index)
    {
        _writer?.Flush();
        _writer?.Dispose();
        _stream?.Dispose();

        _currentFileIndex = index;
        var path = Path.Combine(_dir, $"capture_{index}.pcap");
        // FileMode.Create truncates the slot being reused, which is what bounds disk use to the
        // ring.
        _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        _writer = new BinaryWriter(_stream);

        // PCAP global header (24 bytes)
        _writer.Write(PcapMagic);
        // Format version 2.4, followed by zero timezone offset, zero accuracy and a 65535-byte
        // snap length.
        _writer.Write((ushort)2);
        _writer.Write((ushort)4);
        _writer.Write(0);
        _writer.Write(0u);
        _writer.Write(65535u);
        _writer.Write(LinktypeRaw);

        // Restarts the count at the size of the global header just written.
        _currentFileBytes = 24;
    }

    public void WritePacket(byte[] data, int length)
    {
        try
        {
            lock (_lock)
            {
                if (_writer == null) return;
                var now = DateTimeOffset.UtcNow;
                _writer.Write((uint)now.ToUnixTimeSeconds());
                // PCAP stores microseconds; only millisecond precision is kept, e.g. 437 ms
                // becomes 437000.
                _writer.Write((uint)(now.Millisecond * 1000));
                // Captured and original lengths are equal because every packet is written whole.
                _writer.Write((uint)length);
                _writer.Write((uint)length);
                _writer.Write(data, 0, length);
                // Each record adds a 16-byte header plus the payload, so a 1500-byte packet adds
                // 1516 bytes.
                _currentFileBytes += 16 + length;

                // The check runs after writing, so a file can exceed the limit by up to one
                // packet.
                if (_currentFileBytes >= _maxFileBytes)
                    OpenFile((_currentFileIndex + 1) % _maxFiles);
            }
        }
        catch { }
    }

    /// <summary>
    /// Copies all current ring files to <paramref name="destDir"/>.
    /// Safe to call at any time — snapshots whatever is on disk right now.
    /// </summary>
    public List<string>? FreezeTo(string destDir)
    {
        try
        {
            lock (_lock)
            {
                // Flushing under the lock makes the copied current file include every packet
                // written so far.
                _writer?.Flush();
                Directory.CreateDirectory(destDir);
                var copied = new List<string>();
                // Ordering is by file name, not by age, so the oldest capture need not come first.
                foreach (var f in Directory.GetFiles(_dir, "capture_*.pcap").OrderBy(f => f))
                {
                    var dest = Path.Combine(destDir, Path.GetFileName(f));
                    File.Copy(f, dest, overwrite: true);
                    copied.Add(dest);
                }
                return copied;
            }
        }
        catch { return null; }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _writer?.Flush();
            _writer?.Dispose();
            _stream?.Dispose();
        }
    }
}
