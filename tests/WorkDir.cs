using System;
using System.IO;
using System.Text;

namespace SplitToHDDDS.Tests
{
    // Each test runs in a new temporary working folder, where the code's Windows paths are file names under Mono.
    public class WorkDir : IDisposable
    {
        private readonly string m_strOldDir = Environment.CurrentDirectory;
        protected readonly string m_strDir = Path.Combine(Path.GetTempPath(), "SplitToHDDDS_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The tools read and write these files in this encoding, so tests write and read with it
        /// too.
        /// </summary>
        protected static readonly Encoding m_gb2312 = Encoding.GetEncoding("gb2312");

        public WorkDir()
        {
            Directory.CreateDirectory(m_strDir);
            Environment.CurrentDirectory = m_strDir;
        }

        public void Dispose()
        {
            // Restored before the delete because the folder being deleted is the current
            // directory.
            Environment.CurrentDirectory = m_strOldDir;
            Directory.Delete(m_strDir, true);
        }

        protected static string[] ReadLines(string strFile)
        {
            // Both line ends are split on, and empty entries are dropped, so a trailing newline
            // adds no line.
            return File.ReadAllText(strFile, m_gb2312).Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        // A DDS with nMips levels from nSize px down; level i is filled with byte i + 1, or with pattern when given.
        // strFourCC null: 32-bit BGRA, 4 bytes a texel; else 8 bytes a block for DXT1/ATI1, 16 for the others.
        protected static byte[] MakeDds(string strFile, string strFourCC, uint nWidth, uint nHeight, uint nMips, byte[] pattern = null)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            bw.Write(Encoding.ASCII.GetBytes("DDS "));
            // 124 is the header size. 0x21007 marks caps, height, width, pixel format and mip
            // count as valid.
            foreach (uint n in new uint[] { 124, 0x21007, nHeight, nWidth, 0, 0, nMips })
                bw.Write(n);
            bw.Write(new byte[44]);
            bw.Write(32u);
            // 0x41 is uncompressed RGB with alpha; 0x4 means the FourCC field is used.
            bw.Write(strFourCC == null ? 0x41u : 0x4u);
            bw.Write(strFourCC == null ? 0u : BitConverter.ToUInt32(Encoding.ASCII.GetBytes(strFourCC), 0));
            foreach (uint n in strFourCC == null ? new uint[] { 32, 0xff0000, 0xff00, 0xff, 0xff000000 } : new uint[5])
                bw.Write(n);
            // 0x401008 is complex, texture and mipmap. The 16 bytes after it close the 128-byte
            // header that starts with the magic.
            bw.Write(0x401008u);
            bw.Write(new byte[16]);

            int nBlock = strFourCC == null ? 0 : (strFourCC == "DXT1" || strFourCC == "ATI1" ? 8 : 16);
            for (uint i = 0, w = nWidth, h = nHeight; i < nMips; i++, w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
            {
                // For DXT1 at 4x4, one block gives 8 bytes. For DXT5 at 5x3, 2x1 blocks give 32
                // bytes.
                long nSize = nBlock == 0 ? w * h * 4 : ((w + 3) / 4) * ((h + 3) / 4) * nBlock;
                for (long j = 0; j < nSize; j++)
                    bw.Write(pattern == null ? (byte)(i + 1) : pattern[j % pattern.Length]);
            }
            // GetFullPath gives even a bare file name a folder to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(strFile)));
            File.WriteAllBytes(strFile, ms.ToArray());
            return ms.ToArray();
        }
    }
}
