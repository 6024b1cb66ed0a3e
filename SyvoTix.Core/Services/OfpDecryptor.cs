using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace SyvoTix.Core.Services
{
    /// <summary>
    /// OPPO .ofp 固件解包（高通布局）：AES-128-CFB 解密 ProFile.xml 与各文件。
    /// </summary>
    public class OfpDecryptor
    {
        private const int PartialLength = 0x40000;

        // (mc, userkey, ivec)
        private static readonly string[][] Keys =
        {
            new[] { "27827963787265EF89D126B69A495A21", "82C50203285A2CE7D8C3E198383CE94C", "422DD5399181E223813CD8ECDF2E4D72" },
            new[] { "E11AA7BB558A436A8375FD15DDD4651F", "77DDF6A0696841F6B74782C097835169", "A739742384A44E8BA45207AD5C3700EA" },
            new[] { "67657963787565E837D226B69A495D21", "F6C50203515A2CE7D8C3E1F938B7E94C", "42F2D5399137E2B2813CD8ECDF2F4D72" },
            new[] { "3C2D518D9BF2E4279DC758CD535147C3", "87C74A29709AC1BF2382276C4E8DF232", "598D92E967265E9BCABE2469FE4A915E" },
            new[] { "8FB8FB261930260BE945B841AEFA9FD4", "E529E82B28F5A2F8831D860AE39E425D", "8A09DA60ED36F125D64709973372C1CF" },
            new[] { "E8AE288C0192C54BF10C5707E9C4705B", "D64FC385DCD52A3C9B5FBA8650F92EDA", "79051FD8D8B6297E2E4559E997F63B7F" },
        };

        private static readonly string[] PlainSections = { "DigestsToSign", "ChainedTableOfDigests", "Firmware" };

        private readonly Action<string> _log;

        public OfpDecryptor(Action<string> log)
        {
            _log = log;
        }

        /// <summary>解包到输入文件旁同名目录；没有密钥能解开时返回 null。</summary>
        public string? Decrypt(string file)
        {
            using var fs = File.OpenRead(file);
            int page = 0;
            foreach (var p in new[] { 0x200, 0x1000 })
                if (fs.Length >= p && FirmwareFile.ReadUInt32(fs, fs.Length - p + 0x10) == 0x7CEF) { page = p; break; }
            if (page == 0)
            {
                _log("未知的 OFP 格式");
                return null;
            }

            long footer = fs.Length - page;
            long xmlOffset = (long)FirmwareFile.ReadUInt32(fs, footer + 0x14) * page;
            long xmlLength = FirmwareFile.ReadUInt32(fs, footer + 0x18);
            if (xmlLength < 200) xmlLength = footer - xmlOffset - 0x57;
            var encryptedXml = FirmwareFile.ReadRange(fs, xmlOffset, xmlLength);

            foreach (var entry in Keys)
            {
                using var aes = Aes.Create();
                aes.Key = DeriveKey(entry[0], entry[1]);
                var iv = DeriveKey(entry[0], entry[2]);
                var text = Encoding.UTF8.GetString(DecryptCfb(aes, iv, encryptedXml));
                if (!text.Contains("<?xml")) continue;

                text = text[..(text.LastIndexOf('>') + 1)];
                var outDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file))!, Path.GetFileNameWithoutExtension(file));
                Directory.CreateDirectory(outDir);
                File.WriteAllText(Path.Combine(outDir, "ProFile.xml"), text);
                _log("已解密 ProFile.xml");
                Extract(fs, XDocument.Parse(text), page, aes, iv, outDir);
                return outDir;
            }
            _log("没有匹配的密钥");
            return null;
        }

        private void Extract(FileStream fs, XDocument doc, int page, Aes aes, byte[] iv, string outDir)
        {
            foreach (var section in doc.Root!.Elements())
            {
                foreach (var item in Items(section))
                {
                    var name = (string?)item.Attribute("Path") ?? (string?)item.Attribute("filename") ?? "";
                    if (name.Length == 0) continue;
                    long start = long.Parse((string?)item.Attribute("FileOffsetInSrc") ?? "0") * page;
                    long length = long.Parse((string?)item.Attribute("SizeInByteInSrc") ?? "0");

                    var sectionName = section.Name.LocalName;
                    long decrypted = sectionName == "Sahara" ? length
                        : PlainSections.Contains(sectionName) ? 0 : Math.Min(PartialLength, length);

                    var sha256 = (string?)item.Attribute("sha256");
                    var md5 = (string?)item.Attribute("md5");
                    using var hash = !string.IsNullOrEmpty(sha256) ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256)
                        : !string.IsNullOrEmpty(md5) ? IncrementalHash.CreateHash(HashAlgorithmName.MD5) : null;
                    var fileName = Path.GetFileName(name);
                    using (var output = File.Create(Path.Combine(outDir, fileName)))
                    {
                        var head = DecryptCfb(aes, iv, FirmwareFile.ReadRange(fs, start, decrypted));
                        output.Write(head);
                        hash?.AppendData(head);
                        FirmwareFile.CopyPlain(fs, start + decrypted, length - decrypted, output, hash);
                    }
                    _log($"已提取 {fileName} ({length} 字节)");
                    var expected = !string.IsNullOrEmpty(sha256) ? sha256 : md5;
                    if (hash != null && !Convert.ToHexString(hash.GetHashAndReset()).Equals(expected, StringComparison.OrdinalIgnoreCase))
                        _log($"{fileName} 的校验值不匹配");
                }
            }
        }

        // 没有 Path/filename 的条目含子条目
        private static IEnumerable<XElement> Items(XElement section)
        {
            foreach (var item in section.Elements())
            {
                if (item.Attribute("Path") != null || item.Attribute("filename") != null) yield return item;
                else foreach (var sub in item.Elements()) yield return sub;
            }
        }

        /// <summary>AES 密钥 / IV：去混淆后 MD5 的小写十六进制前 16 个字符。</summary>
        private static byte[] DeriveKey(string mc, string value)
        {
            var mask = Convert.FromHexString(mc);
            var bytes = Convert.FromHexString(value);
            for (int i = 0; i < bytes.Length; i++)
            {
                int x = bytes[i] ^ mask[i];
                bytes[i] = (byte)(((x << 4) | (x >> 4)) & 0xFF);
            }
            var hex = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
            return Encoding.ASCII.GetBytes(hex[..16]);
        }

        // CFB-128；长度补齐到 16 字节后再截回
        private static byte[] DecryptCfb(Aes aes, byte[] iv, byte[] data)
        {
            var padded = new byte[(data.Length + 15) / 16 * 16];
            data.CopyTo(padded, 0);
            return aes.DecryptCfb(padded, iv, PaddingMode.None, 128)[..data.Length];
        }
    }
}
