using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace SyvoTix.Core.Services
{
    /// <summary>
    /// 一加 .ops 固件解包：以 T 表实现的 AES 轮函数构成的 CFB 解密 settings.xml 与 SAHARA 文件，
    /// 其余程序文件原样提取。
    /// </summary>
    public class OpsDecryptor
    {
        private static readonly byte[] SBox = BuildSBox();
        private static readonly byte[] Table = BuildTable();
        private static readonly uint[] Iv = ToWords(Convert.FromHexString("d1b5e39e5eea049d671dd5abd2afcbaf"));

        // mbox5, mbox6, mbox4
        private static readonly int[][] KeyLists =
        {
            RoundKeys("608a3f2d686bd423510cd095bb40e976"),
            RoundKeys("AA69829E5DDEB13D30BB81A34665a3e1"),
            RoundKeys("C45D057199DDBBEE29A16DC7ADBFA43F"),
        };

        private readonly Action<string> _log;

        public OpsDecryptor(Action<string> log)
        {
            _log = log;
        }

        /// <summary>解包到输入文件旁同名目录；没有密钥能解开时返回 null。</summary>
        public string? Decrypt(string file)
        {
            using var fs = File.OpenRead(file);
            if (fs.Length < 0x200 || FirmwareFile.ReadUInt32(fs, fs.Length - 0x200 + 0x10) != 0x7CEF)
            {
                _log("未知的 OPS 格式");
                return null;
            }
            long xmlLength = FirmwareFile.ReadUInt32(fs, fs.Length - 0x200 + 0x18);
            long pad = 0x200 - xmlLength % 0x200;
            var encryptedXml = FirmwareFile.ReadRange(fs, fs.Length - 0x200 - (xmlLength + pad), xmlLength + pad);

            foreach (var key in KeyLists)
            {
                var text = Encoding.UTF8.GetString(Crypt(encryptedXml, key, encrypt: false), 0, (int)xmlLength);
                if (!text.Contains("xml ")) continue;

                var outDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file))!, Path.GetFileNameWithoutExtension(file));
                Directory.CreateDirectory(outDir);
                File.WriteAllText(Path.Combine(outDir, "settings.xml"), text);
                _log("已解密 settings.xml");
                Extract(fs, XDocument.Parse(text), key, outDir);
                return outDir;
            }
            _log("没有匹配的密钥");
            return null;
        }

        private void Extract(FileStream fs, XDocument doc, int[] key, string outDir)
        {
            foreach (var section in doc.Root!.Elements())
            {
                var name = section.Name.LocalName;
                if (name == "SAHARA")
                {
                    foreach (var item in section.Elements("File"))
                    {
                        var (fileName, start, length) = Describe(item);
                        if (fileName.Length == 0) continue;
                        var data = FirmwareFile.ReadRange(fs, start, (length + 3) / 4 * 4);
                        File.WriteAllBytes(Path.Combine(outDir, fileName), Crypt(data, key, encrypt: false)[..(int)length]);
                        _log($"已解密 {fileName} ({length} 字节)");
                    }
                }
                else if (name == "UFS_PROVISION" || name.Contains("Program"))
                {
                    var items = name == "UFS_PROVISION" ? section.Elements("File") : section.Elements();
                    foreach (var item in items.SelectMany(i => i.Attribute("filename") != null ? new[] { i } : i.Elements()))
                        CopyItem(fs, item, outDir);
                }
            }
        }

        private void CopyItem(FileStream fs, XElement item, string outDir)
        {
            var (fileName, start, length) = Describe(item);
            if (fileName.Length == 0) return;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var output = File.Create(Path.Combine(outDir, fileName)))
                FirmwareFile.CopyPlain(fs, start, length, output, hash);
            _log($"已提取 {fileName} ({length} 字节)");

            var expected = (string?)item.Attribute("Sha256");
            if (string.IsNullOrEmpty(expected) || (string?)item.Attribute("sparse") == "true") return;
            hash.AppendData(new byte[(0x1000 - length % 0x1000) % 0x1000]);
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(expected, StringComparison.OrdinalIgnoreCase))
                _log($"{fileName} 的 Sha256 不匹配");
        }

        private static (string FileName, long Start, long Length) Describe(XElement item) => (
            Path.GetFileName((string?)item.Attribute("filename") ?? ""),
            long.Parse((string?)item.Attribute("FileOffsetInSrc") ?? "0") * 0x200,
            long.Parse((string?)item.Attribute("SizeInByteInSrc") ?? "0"));

        /// <summary>
        /// 以 16 字节（四个 u32）为块的 CFB：密钥流 = F(上一密文块)，自 IV 开始；明文 = 密文 XOR 密钥流。
        /// 末尾不足一块时取密钥流的前几个字。encrypt 为加密方向（反馈取输出）。
        /// </summary>
        internal static byte[] Crypt(byte[] data, int[] key, bool encrypt)
        {
            var words = ToWords(data);
            if (data.Length < 16) key = Array.ConvertAll(Table, b => (int)b);
            var feedback = (uint[])Iv.Clone();
            for (int i = 0; i < words.Length; i += 4)
            {
                var stream = Round(feedback, key);
                for (int j = 0; j < 4 && i + j < words.Length; j++)
                {
                    var input = words[i + j];
                    words[i + j] ^= stream[j];
                    feedback[j] = encrypt ? words[i + j] : input;
                }
            }
            var output = new byte[words.Length * 4];
            for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(i * 4), words[i]);
            return output[..data.Length];
        }

        /// <summary>F(w, K)：T 表形式的 AES 加密，轮数 N = K[0x3C]。</summary>
        private static uint[] Round(uint[] input, int[] k)
        {
            int rounds = k[0x3C];
            var w = new uint[4];
            for (int j = 0; j < 4; j++) w[j] = input[j] ^ (uint)k[j];
            for (int r = 1; r < rounds; r++)
            {
                var next = new uint[4];
                for (int j = 0; j < 4; j++)
                    next[j] = Tw(B(w[j], 0), 0) ^ Tw(B(w[(j + 1) % 4], 1), 3) ^ Tw(B(w[(j + 2) % 4], 2), 2)
                              ^ Tw(B(w[(j + 3) % 4], 3), 1) ^ (uint)k[4 * r + j];
                w = next;
            }
            var output = new uint[4];
            for (int j = 0; j < 4; j++)
                for (int b = 0; b < 4; b++)
                    output[j] |= (uint)SBox[B(w[(j + b) % 4], b)] << (8 * b);
            output[0] ^= (uint)k[4 * rounds];
            output[1] ^= (uint)k[4 * rounds + 3];
            output[2] ^= (uint)k[4 * rounds + 2];
            output[3] ^= (uint)k[4 * rounds + 1];
            return output;
        }

        private static int B(uint x, int k) => (int)(x >> (8 * k)) & 0xFF;

        private static uint Tw(int x, int k) => BinaryPrimitives.ReadUInt32LittleEndian(Table.AsSpan(x * 8 + k));

        private static int[] RoundKeys(string hex)
        {
            var k = new int[62];
            var bytes = Convert.FromHexString(hex);
            for (int i = 0; i < 16; i++) k[i] = bytes[i];
            k[0x3C] = 0x0A;
            return k;
        }

        // AES 前向表：每个 x 占 8 字节 (2S, S, S, 3S) 重复两次
        private static byte[] BuildTable()
        {
            var t = new byte[2048];
            for (int x = 0; x < 256; x++)
            {
                byte s = SBox[x], s2 = XTime(s);
                var row = new[] { s2, s, s, (byte)(s2 ^ s) };
                row.CopyTo(t, x * 8);
                row.CopyTo(t, x * 8 + 4);
            }
            return t;
        }

        private static byte XTime(byte b) => (byte)((b << 1) ^ ((b & 0x80) != 0 ? 0x1B : 0));

        // AES S 盒：GF(2^8) 求逆后做仿射变换
        private static byte[] BuildSBox()
        {
            var sbox = new byte[256];
            for (int x = 0; x < 256; x++)
            {
                byte inv = 0;
                for (int y = 1; y < 256 && x != 0; y++)
                    if (Multiply((byte)x, (byte)y) == 1) { inv = (byte)y; break; }
                int s = inv;
                for (int i = 1; i < 5; i++) s ^= (inv << i | inv >> (8 - i)) & 0xFF;
                sbox[x] = (byte)(s ^ 0x63);
            }
            return sbox;
        }

        private static byte Multiply(byte a, byte b)
        {
            byte p = 0;
            for (; b != 0; b >>= 1, a = XTime(a))
                if ((b & 1) != 0) p ^= a;
            return p;
        }

        private static uint[] ToWords(byte[] data)
        {
            var padded = new byte[(data.Length + 3) / 4 * 4];
            data.CopyTo(padded, 0);
            var words = new uint[padded.Length / 4];
            for (int i = 0; i < words.Length; i++) words[i] = BinaryPrimitives.ReadUInt32LittleEndian(padded.AsSpan(i * 4));
            return words;
        }
    }
}
