using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;

namespace SplitToHDDDS
{
    /// <summary>
    /// Scans every .dds under one source tree and writes two reports. The first lists DXT1 files
    /// that are not almost all opaque. The second lists files in any BC5, BC6H or BC7 format.
    /// </summary>
    public class TestFindAllDxt1aBC5
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct ThreadParam
        {
            public TestToCrnAndDDS This;
            public ManualResetEvent mrEvent;
            public int index;
        }

        public static List<ManualResetEvent> m_lsManualEvents;
        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexGetDDSInfo")]
        public static extern int DXTexGetDDSInfo(string strDDSFile, ref UInt32 nFormat, ref UInt32 nMipmaps, ref UInt32 nWidth, ref UInt32 nHeight);
        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexGetDDSMetaData")]
        public static extern int DXTexGetDDSMetaData(string strDDSFile, ref TexMetadata metaData);
        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexGetCrnMetaData")]
        public static extern int DXTexGetCrnMetaData(string strCrnFile, ref TexMetadata metaData);
        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexSaveAs")]
        public static extern int DXTexSaveAs(string strDDSFile, string strOutputFile, UInt32 nFlag, UInt32 nMinSize, UInt32 nMaxSize, bool bCrunch, int nCrunchQuality);
        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexSaveAsJMip")]
        public static extern int DXTexSaveAsJMip(string strInDDSFile, string strOutJMipFile, int nQuality, bool bMipmap, float fScale);
        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexSaveAsUsingMips")]
        public static extern int DXTexSaveAsUsingMips(string strInDDSFile, string strOutJMipFile, UInt32 nFlag, UInt32 nMinSize, UInt32 nMaxSize, bool bCrunch, int nCrunchQuality);
        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexSaveTgaAsDDS")]
        public static extern int DXTexSaveTgaAsDDS(string strTga, string strOutDDS, int nFormat, float fScale, bool bGenMipmaps, bool bCrunch, int nCrunchQuality);
        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexIs3D_or_Cube")]
        public static extern int DXTexIs3D_or_Cube(string strInDDSFile);
        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexDecompressDDS")]
        public static extern int DXTexDecompressDDS(string strInDDSFile, int nTargetFormat);
        [DllImport("DXTexWrap.dll", EntryPoint = "FormatAsNormal")]
        public static extern bool FormatAsNormal(string strDDSFile, int eFormat);

        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexIsDxt1_or_Dxt1a")]
        public static extern bool DXTexIsDxt1_or_Dxt1a(string strDDSFile);

        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexIsAlmostAllOpaqueDxt1")]
        public static extern bool DXTexIsAlmostAllOpaqueDxt1(string strDDSFile, float fRatioTolerable);

        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexIsTgaRle")]
        public static extern bool DXTexIsTgaRle(string strTgaFile);

        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexResaveTga")]
        public static extern int DXTexResaveTga(string strTgaFile);

        [DllImport("DXTexWrap.dll", EntryPoint = "DXTexIsTgaAllOpaque")]
        public static extern bool DXTexIsTgaAllOpaque(string strTgaFile);

        static string EXT_NAME = ".dds";
        static int CRN_QUALITY = 0;
        static bool bBackToDDS = true;
        static int THREAD_NUM = 8;
        static FileInfo[] m_files = null;

        static string m_LogFile = ".\\log.txt";
        static object m_oLockLog = new object();

        public static bool Do()
        {
            DoFindAllDxt1aAndBC5();
            return true;

        }

        static bool DoFindAllDxt1aAndBC5()
        {
            DirectoryInfo di = new DirectoryInfo("F:\\J3_head\\sword3-products\\trunk\\client\\data\\source");
            // The list is gathered once and reused by both passes, so files added while the first
            // pass runs are never checked.
            FileInfo[] files1 = di.GetFiles("*.dds", SearchOption.AllDirectories);
            // The false argument overwrites the previous report rather than appending to it.
            using (StreamWriter sw = new StreamWriter(@"C:\Users\devuser\Desktop\_report_dxt1a_0_001f.txt", false))
            {
                foreach (FileInfo fi in files1)
                {
                    if (DXTexIsDxt1_or_Dxt1a(fi.FullName))
                    {
                        // 0.001f is handed to the native check as the tolerable ratio. A file is
                        // reported only when that check says it is not almost all opaque.
                        if (!DXTexIsAlmostAllOpaqueDxt1(fi.FullName, 0.001f))
                        {
                            Console.WriteLine(fi.FullName);
                            sw.WriteLine(fi.FullName);
                        }
                    }
                }
                sw.Close();
            }
            using (StreamWriter sw2 = new StreamWriter(@"C:\Users\devuser\Desktop\_report_bc5_bc6.txt", false))
            {
                // Allocated once and overwritten by each call. Its fields are read only after a
                // call returns 1, so values left from an earlier file are not examined.
                TexMetadata metaData = new TexMetadata();

                foreach (FileInfo fi in files1)
                {
                    if (DXTexGetDDSMetaData(fi.FullName, ref metaData) == 1)
                    {
                        // Every typeless, signed, unsigned and sRGB variant is matched. BC7 files
                        // also go into this report.
                        if (metaData.format == DXGI_FORMAT.BC5_SNORM ||
                            metaData.format == DXGI_FORMAT.BC5_UNORM ||
                            metaData.format == DXGI_FORMAT.BC5_TYPELESS ||
                            metaData.format == DXGI_FORMAT.BC6H_SF16 ||
                            metaData.format == DXGI_FORMAT.BC6H_TYPELESS ||
                            metaData.format == DXGI_FORMAT.BC6H_UF16 ||
                            metaData.format == DXGI_FORMAT.BC7_TYPELESS ||
                            metaData.format == DXGI_FORMAT.BC7_UNORM ||
                            metaData.format == DXGI_FORMAT.BC7_UNORM_SRGB)
                        {
                            Console.WriteLine(fi.FullName);
                            sw2.WriteLine(fi.FullName);
                        }
                    }
                }
                sw2.Close();
            }

            return true;
        }

        /// <summary>
        /// Creates the destination directory if needed and overwrites an existing file. Any
        /// exception becomes a false result and is written to the console only, not to the log.
        /// </summary>
        static bool CopyFile(string sourceFileName, string destFileName)//复制文件
        {
            bool bResult = true;
            try
            {
                string destDir = System.IO.Path.GetDirectoryName(destFileName);
                if (!System.IO.Directory.Exists(destDir))
                {
                    System.IO.Directory.CreateDirectory(destDir);
                }
                System.IO.File.Copy(sourceFileName, destFileName, true);
                Console.WriteLine(" copied file : " + destFileName);
            }
            catch
            {
                Console.WriteLine(" copy file failed : " + destFileName);
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Blocks until the child exits, and only exit code 0 counts as success. Output is not
        /// redirected, so the child writes straight to this console.
        /// </summary>
        static bool DoExe(string exePath, string strArgument)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exePath);
            psi.Arguments = strArgument;
            psi.RedirectStandardOutput = false;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            Process p = Process.Start(psi);
            p.WaitForExit();
            LOG("exit:" + p.ExitCode.ToString() + " " + exePath + " " + strArgument);
            return p.ExitCode == 0;
        }

        /// <summary>
        /// The lock keeps console and file lines from interleaving across threads. The file is
        /// reopened in append mode for each line, so every line is closed before the lock is
        /// released.
        /// </summary>
        static void LOG(string strErr)
        {
            lock (m_oLockLog)
            {
                Console.WriteLine(strErr);
                
                using (StreamWriter sw = new StreamWriter(m_LogFile, true, Encoding.GetEncoding("gb2312")))
                {
                    sw.WriteLine(strErr);
                }
            }            
        }
    }
}
