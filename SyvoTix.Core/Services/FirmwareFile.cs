using System.Security.Cryptography;

namespace SyvoTix.Core.Services
{
    /// <summary>固件解包共用的读取与复制。</summary>
    internal static class FirmwareFile
    {
        public static uint ReadUInt32(Stream source, long offset) => BitConverter.ToUInt32(ReadRange(source, offset, 4));

        public static byte[] ReadRange(Stream source, long offset, long length)
        {
            var buffer = new byte[length];
            source.Position = offset;
            source.ReadExactly(buffer);
            return buffer;
        }

        /// <summary>把源文件中的一段原样复制到输出并计入校验。</summary>
        public static void CopyPlain(Stream source, long offset, long length, Stream output, IncrementalHash? hash)
        {
            var buffer = new byte[1 << 20];
            source.Position = offset;
            while (length > 0)
            {
                int n = source.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                if (n <= 0) throw new EndOfStreamException("固件文件不完整");
                output.Write(buffer, 0, n);
                hash?.AppendData(buffer, 0, n);
                length -= n;
            }
        }
    }
}
