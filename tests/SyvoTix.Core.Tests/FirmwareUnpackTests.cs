using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using SyvoTix.Core.Services;

namespace SyvoTix.Core.Tests;

public class FirmwareUnpackTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("syvotix-fw-").FullName;
    private readonly List<string> _log = new();

    // First entry of the OFP key table (mc, userkey, ivec).
    private static byte[] OfpKey(string value)
    {
        var mc = Convert.FromHexString("27827963787265EF89D126B69A495A21");
        var x = Convert.FromHexString(value);
        for (int i = 0; i < 16; i++) { int v = x[i] ^ mc[i]; x[i] = (byte)((v >> 4) | ((v & 0xF) << 4)); }
        return Encoding.ASCII.GetBytes(Convert.ToHexString(MD5.HashData(x)).ToLowerInvariant()[..16]);
    }

    private static byte[] AesCfb(byte[] plain)
    {
        using var aes = Aes.Create();
        aes.Key = OfpKey("82C50203285A2CE7D8C3E198383CE94C");
        var padded = new byte[(plain.Length + 15) / 16 * 16];
        plain.CopyTo(padded, 0);
        return aes.EncryptCfb(padded, OfpKey("422DD5399181E223813CD8ECDF2E4D72"), PaddingMode.None, 128);
    }

    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    private static void Put(MemoryStream ms, long at, byte[] data)
    {
        ms.Position = at;
        ms.Write(data);
    }

    private static byte[] Footer(int size, uint xmlAt, uint xmlLength)
    {
        var footer = new byte[size];
        BinaryPrimitives.WriteUInt32LittleEndian(footer.AsSpan(0x10), 0x7CEF);
        BinaryPrimitives.WriteUInt32LittleEndian(footer.AsSpan(0x14), xmlAt);
        BinaryPrimitives.WriteUInt32LittleEndian(footer.AsSpan(0x18), xmlLength);
        return footer;
    }

    [Fact]
    public void Unpacks_a_qualcomm_ofp()
    {
        const int page = 0x1000;
        var boot = RandomNumberGenerator.GetBytes(0x40000 + 3000);
        var programmer = RandomNumberGenerator.GetBytes(1000);
        var digests = RandomNumberGenerator.GetBytes(700);
        var xml = $"""
            <?xml version="1.0" encoding="utf-8"?>
            <ProFile>
              <Sahara><File Path="prog_firehose_ddr.elf" FileOffsetInSrc="66" SizeInByteInSrc="1000" sha256="{Sha256(programmer)}"/></Sahara>
              <Program0><program filename="boot.img" label="boot" FileOffsetInSrc="0" SizeInByteInSrc="{boot.Length}" sha256="{Sha256(boot)}"/></Program0>
              <DigestsToSign><File Path="digests.bin" FileOffsetInSrc="67" SizeInByteInSrc="700" sha256="00"/></DigestsToSign>
            </ProFile>
            """;
        var ms = new MemoryStream();
        Put(ms, 0, AesCfb(boot[..0x40000]).Concat(boot[0x40000..]).ToArray());
        Put(ms, 66 * page, AesCfb(programmer));
        Put(ms, 67 * page, digests);
        Put(ms, 68 * page, AesCfb(Encoding.UTF8.GetBytes(xml + "\0\0junk")));
        Put(ms, 69 * page, Footer(page, 68, (uint)Encoding.UTF8.GetByteCount(xml) + 6));
        var file = Path.Combine(_dir, "PHB110_11_A.ofp");
        File.WriteAllBytes(file, ms.ToArray());

        var outDir = new OfpDecryptor(_log.Add).Decrypt(file);

        Assert.Equal(Path.Combine(_dir, "PHB110_11_A"), outDir);
        Assert.Equal(xml, File.ReadAllText(Path.Combine(outDir!, "ProFile.xml")));
        Assert.Equal(boot, File.ReadAllBytes(Path.Combine(outDir!, "boot.img")));
        Assert.Equal(programmer, File.ReadAllBytes(Path.Combine(outDir!, "prog_firehose_ddr.elf")));
        Assert.Equal(digests, File.ReadAllBytes(Path.Combine(outDir!, "digests.bin")));
        Assert.Equal(new[] { "digests.bin 的校验值不匹配" }, _log.Where(l => l.Contains("不匹配")));
    }

    [Fact]
    public void Unpacks_a_oneplus_ops()
    {
        var programmer = RandomNumberGenerator.GetBytes(1001);
        var boot = RandomNumberGenerator.GetBytes(5000);
        var provision = Encoding.UTF8.GetBytes("<provision/>");
        var padded = boot.Concat(new byte[0x2000 - boot.Length]).ToArray();
        var xml = $"""
            <?xml version="1.0" encoding="utf-8"?>
            <Setting>
              <SAHARA><File filename="prog_firehose_ddr.elf" FileOffsetInSrc="0" SizeInByteInSrc="1001"/></SAHARA>
              <UFS_PROVISION><File filename="provision.xml" FileOffsetInSrc="3" SizeInByteInSrc="{provision.Length}"/></UFS_PROVISION>
              <Program0>
                <Program label="boot_a"><Image filename="boot.img" FileOffsetInSrc="4" SizeInByteInSrc="5000" Sha256="{Sha256(padded)}"/></Program>
                <Program filename="" label="userdata"/>
              </Program0>
            </Setting>
            """;
        var mbox6 = new int[62];
        Convert.FromHexString("AA69829E5DDEB13D30BB81A34665a3e1").Select(b => (int)b).ToArray().CopyTo(mbox6, 0);
        mbox6[0x3C] = 0x0A;
        var xmlBytes = Encoding.UTF8.GetBytes(xml);
        int xmlPadded = xmlBytes.Length + 0x200 - xmlBytes.Length % 0x200;

        var ms = new MemoryStream();
        Put(ms, 0, OpsDecryptor.Crypt(programmer.Concat(new byte[3]).ToArray(), mbox6, encrypt: true));
        Put(ms, 3 * 0x200, provision);
        Put(ms, 4 * 0x200, boot);
        Put(ms, 0x2000, OpsDecryptor.Crypt(xmlBytes.Concat(new byte[xmlPadded - xmlBytes.Length]).ToArray(), mbox6, encrypt: true));
        Put(ms, 0x2000 + xmlPadded, Footer(0x200, 0, (uint)xmlBytes.Length));
        var file = Path.Combine(_dir, "lemonade_15_O.ops");
        File.WriteAllBytes(file, ms.ToArray());

        var outDir = new OpsDecryptor(_log.Add).Decrypt(file);

        Assert.Equal(Path.Combine(_dir, "lemonade_15_O"), outDir);
        Assert.Equal(xml, File.ReadAllText(Path.Combine(outDir!, "settings.xml")));
        Assert.Equal(programmer, File.ReadAllBytes(Path.Combine(outDir!, "prog_firehose_ddr.elf")));
        Assert.Equal(provision, File.ReadAllBytes(Path.Combine(outDir!, "provision.xml")));
        Assert.Equal(boot, File.ReadAllBytes(Path.Combine(outDir!, "boot.img")));
        Assert.DoesNotContain(_log, l => l.Contains("不匹配"));
    }

    [Fact]
    public void A_file_no_key_opens_gives_null()
    {
        var file = Path.Combine(_dir, "other.ofp");
        var ms = new MemoryStream();
        Put(ms, 0, RandomNumberGenerator.GetBytes(0x400));
        Put(ms, 0x400, Footer(0x200, 0, 0x100));
        File.WriteAllBytes(file, ms.ToArray());

        Assert.Null(new OfpDecryptor(_log.Add).Decrypt(file));
        Assert.Null(new OpsDecryptor(_log.Add).Decrypt(file));
        Assert.Equal(2, _log.Count(l => l == "没有匹配的密钥"));
        Assert.False(Directory.Exists(Path.Combine(_dir, "other")));
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
