/*
 * Builds setup payloads by hand and checks that Payload.Find locates, parses and verifies them. It
 * looks first at a .payload file beside the setup exe, then at the same bytes appended to the exe
 * itself.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using PelbeDexSetup;

namespace DorraTra.Tests.Setup;

public class PayloadTests
{
    /// <summary>The payload layout: app zip, setup info JSON, then zip length, JSON length and "PBDXPAY1".</summary>
    internal static byte[] Pack(byte[] zip, string json)
    {
        var j = Encoding.UTF8.GetBytes(json);
        // The 24-byte tail ends the payload: the zip length and the JSON length as little-endian
        // int64, then the 8-byte marker. A reader can therefore work back from the end of a file
        // whatever precedes the payload.
        var tail = new byte[24];
        BinaryPrimitives.WriteInt64LittleEndian(tail, zip.Length);
        BinaryPrimitives.WriteInt64LittleEndian(tail.AsSpan(8), j.Length);
        Encoding.ASCII.GetBytes("PBDXPAY1").CopyTo(tail, 16);
        return [.. zip, .. j, .. tail];
    }

    static byte[] AppZip()
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. The archive
        // writes its central directory on disposal, so ToArray has to come after the inner using
        // ends.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(z.CreateEntry("PelbeDex.exe").Open()))
            w.Write(new string('x', 5000));
        return ms.ToArray();
    }

    [Fact]
    public void Payload_beside_the_exe_is_found_checked_and_opened_twice()
    {
        var dir = Directory.CreateTempSubdirectory("pbdx-pay").FullName;
        try
        {
            var exe = Path.Combine(dir, "PelbeDex-Setup.exe");
            File.WriteAllBytes(exe, [1, 2, 3]);
            // A three-byte exe with nothing beside it has no payload.
            Assert.Null(Payload.Find(exe));

            var zip = AppZip();
            var sha = Convert.ToHexString(SHA256.HashData(zip));
            var json = $$"""{"station":{"version":"0.4.1","size":{{zip.Length}},"sha256":"{{sha}}"},"servers":["http://a:1"],"token":"t","tokenUses":2,"tokenExpiresAt":"2030-01-02T03:04:05Z"}""";
            File.WriteAllBytes(Path.Combine(dir, "PelbeDex-Setup.payload"), Pack(zip, json));

            var p = Payload.Find(exe)!;
            Assert.Equal("0.4.1", p.Info.Station.Version);
            Assert.Equal(["http://a:1"], p.Info.Servers);
            // The expiry time comes back as UTC, and SetupJson is exactly the JSON text that was
            // packed.
            Assert.True(p.Info.HasToken);
            Assert.Equal(DateTimeKind.Utc, p.Info.TokenExpiresAt.Kind);
            Assert.Equal(json, p.SetupJson);
            Assert.True(p.HashOk(out var actual));
            Assert.Equal(sha, actual, ignoreCase: true);
            // Bytes counts the 5000 uncompressed bytes of the entry. The two OpenZip calls give
            // streams that can be read side by side.
            Assert.Equal(5000, p.Unpacked().Bytes);
            using (var a = new ZipArchive(p.OpenZip()))
            using (var b = new ZipArchive(p.OpenZip()))
                Assert.Equal(a.Entries[0].Length, b.Entries[0].Length);

            // The same bytes appended to the exe are found when nothing lies beside it.
            File.Delete(Path.Combine(dir, "PelbeDex-Setup.payload"));
            var tampered = zip.ToArray();
            // Flipping one byte of the zip leaves the lengths and marker intact. The payload is
            // therefore still found inside the exe after 100 leading bytes, but its hash no longer
            // matches.
            tampered[40] ^= 0xFF;
            File.WriteAllBytes(exe, [.. new byte[100], .. Pack(tampered, json)]);
            var inside = Payload.Find(exe)!;
            Assert.Equal(exe, inside.Source);
            Assert.False(inside.HashOk(out _));
        }
        finally { Directory.Delete(dir, true); }
    }
}
