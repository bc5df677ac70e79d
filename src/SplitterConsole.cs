/*
 * Splits DDS textures into size-limited levels, the base name plus ".hdd1", ".hdd2" and so on,
 * each with a "_0" twin. It uses native DXTexWrap calls and mirrors the results into a cache
 * folder named by the source file's MD5. DoDir optionally expands a list file first, then
 * enumerates every *.dds under the root into m_files. It queues THREAD_NUM pool workers, each
 * taking a stride of that array, and waits on their events. Each worker skips files whose MD5
 * matches the SQLite record, otherwise calls DoOneDDS and records the new MD5. DoOneDDS filters
 * the file, tries the cache, and failing that regenerates every level. The static flags, the LOD
 * table, the no-crunch table and the regex filters are shared by all workers; the log and the
 * SQLite manager are guarded by locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing;

namespace SplitToHDDDS
{
    public class SplitterConsole
    {
        /// <summary>
        /// Set on the first InitInputParams call so the no-crunch table, LOD table and path regexes
        /// are built once; later calls return false without reloading.
        /// </summary>
        static private bool Inited = false;
        /// <summary>
        /// Being true, the LOD loop in DoOneDDS regenerates every output even when the target file
        /// already exists.
        /// </summary>
        static private readonly bool FORCE_OVERWRITE = true;
        /// <summary>
        /// The mip-based save is skipped only when this and the normal-map test are both true;
        /// while it is false, DXTexSaveAsUsingMips is always tried first.
        /// </summary>
        static private bool RECALCULATE_NORMAL = false;
        /// <summary>
        /// Both the number of queued workers and the stride each one uses over m_files: with 32,
        /// worker 3 handles indices 3, 35, 67 and so on.
        /// </summary>
        static private int THREAD_NUM = 32;
        /// <summary>
        /// Quality used for the plain-named output of each level; the "_0" twin uses
        /// CRUNCH_QUALITY_0.
        /// </summary>
        static private int CRUNCH_QUALITY_128 = 128;
        static private int CRUNCH_QUALITY_0 = 0;
        /// <summary>
        /// Each Point holds X as the minimum and Y as the maximum size passed to the save calls; an
        /// entry with X == 0 writes the base .dds name, and every other entry takes the next
        /// ".hddN" number in list order.
        /// </summary>
        static private List<Point> listLodSizes;
        // set this to 64. 1024 is just a mistake
        static private int SplitBase = 64;
        /// <summary>
        /// Root of the cache; each texture's files live in a subfolder named by the MD5 of its
        /// source DDS.
        /// </summary>
        static string DstCacheDir = string.Empty;
        static bool bCacheOnly = false; // --> cache only mode ?
        static bool bNotUseCache = false; // --> always gen new crn files no matter is in cache
        static bool bKeepDDSAsHDD = false; // --> keep a copy of the dds as hdd
        /// <summary>
        /// Keys are lowercased lines from no_crunch.list, matched as substrings of a lowercased
        /// texture path.
        /// </summary>
        static Hashtable m_htNoCrunchList;
        /// <summary>
        /// Regex versions of the forbidden-folder list, filled by InitInputParams and tested in
        /// isDDSFilterDirectory.
        /// </summary>
        static List<string> m_RegexDDSFilterPaths = new List<string>();

        /// <summary>
        /// Filled by DoDir before any worker is queued; workers only read it, each through its own
        /// stride.
        /// </summary>
        static System.IO.FileInfo[] m_files = null;
        /// <summary>
        /// Relative to the working directory; DoDir deletes it at the start of each run so the log
        /// covers one run.
        /// </summary>
        static string m_LogFile = ".\\log.txt";
        /// <summary>
        /// Serializes LOG so lines from concurrent workers do not interleave on the console or in
        /// the file.
        /// </summary>
        static object m_oLockLog = new object();

        /// <summary>
        /// One event per worker, in worker-index order; DoDir waits on all of them and then clears
        /// the list.
        /// </summary>
        static public List<System.Threading.ManualResetEvent> m_lsManualEvents;
        /// <summary>
        /// Workers call it only inside lock(m_SQLiteManager), because all of them share this one
        /// instance.
        /// </summary>
        static internal SQLiteManager m_SQLiteManager = new SQLiteManager(); // --> record of processed textures, shared with Form1

        //
        // texcomp.cs wrapper
        [DllImport("DXTexWrap.dll")]
        public static extern int DXTexGetDDSInfo(string strDDSFile, ref uint nFormat, ref uint nMipmaps, ref uint nWidth, ref uint nHeight);
        /// <summary>
        /// The shown callers treat a return of 1 from these int-returning wrappers as success,
        /// either through _Check or by comparing with 1.
        /// </summary>
        [DllImport("DXTexWrap.dll")]
        public static extern int DXTexGetDDSMetaData(string strDDSFile, ref TexMetadata metaData);
        [DllImport("DXTexWrap.dll")]
        public static extern int DXTexGetCrnMetaData(string strCrnFile, ref TexMetadata metaData);
        /// <summary>
        /// Callers pass the LOD minimum and maximum sides, the crunch switch and the quality;
        /// DoOneDDS uses this as the fallback when the mip-based save does not return 1.
        /// </summary>
        [DllImport("DXTexWrap.dll")]
        public static extern int DXTexSaveAs(string strDDSFile, string strOutputFile, uint nFlag, uint nMinSize, uint nMaxSize, bool bCrunch, int nCrunchQuality);
        [DllImport("DXTexWrap.dll")]
        public static extern int DXTexSaveDDSToJpgAndAlpha(string strDDSFile, string strOutputJpg, string strOutputTga);
        [DllImport("DXTexWrap.dll")]
        public static extern int DXTexSaveAsJMip(string strInDDSFile, string strOutJMipFile, int nQuality, bool bMipmap, float fScale);
        /// <summary>
        /// Tried first for each LOD level; any result other than 1 sends DoOneDDS to DXTexSaveAs
        /// for the same output.
        /// </summary>
        [DllImport("DXTexWrap.dll")]
        public static extern int DXTexSaveAsUsingMips(string strInDDSFile, string strOutJMipFile, uint nFlag, uint nMinSize, uint nMaxSize, bool bCrunch, int nCrunchQuality);
        [DllImport("DXTexWrap.dll")]
        public static extern int DXTexSaveTgaAsDDS(string strTga, string strOutDDS, int nFormat, float fScale, bool bGenMipmaps, bool bCrunch, int nCrunchQuality);
        /// <summary>
        /// A return of 1 marks a volume or cube texture, which DoOneDDS logs and skips.
        /// </summary>
        [DllImport("DXTexWrap.dll")]
        public static extern int DXTexIs3D_or_Cube(string strInDDSFile);
        [DllImport("DXTexWrap.dll")]
        public static extern int DXTexDecompressDDS(string strInDDSFile, int nTargetFormat);
        /// <summary>
        /// Called with -1; its result matters only together with RECALCULATE_NORMAL in the LOD
        /// loop.
        /// </summary>
        [DllImport("DXTexWrap.dll")]
        public static extern bool FormatAsNormal(string strDDSFile, int eFormat);
        [DllImport("DXTexWrap.dll")]
        public static extern bool DXTexIsDxt1_or_Dxt1a(string strDDSFile);
        [DllImport("DXTexWrap.dll")]
        public static extern bool DXTexIsAlmostAllOpaqueDxt1(string strDDSFile, float fRatioTolerable);
        [DllImport("DXTexWrap.dll")]
        public static extern bool DXTexIsTgaRle(string strTgaFile);
        [DllImport("DXTexWrap.dll")]
        public static extern int DXTexResaveTga(string strTgaFile);
        [DllImport("DXTexWrap.dll")]
        public static extern bool DXTexIsTgaAllOpaque(string strTgaFile);

        //
        // Quick Getting Jpg And Tga From DDS
        public bool DoJpg(string strDDS, string strJPG, string strTGA)
        {        
            // True only when the native call reports 1; any other code maps to false.
            return DXTexSaveDDSToJpgAndAlpha(strDDS, strJPG, strTGA) == 1;
        }

        //
        // Convert A Dir To Hdds
        //
        public bool DoDir(string strDstCache64Dir, string strDir, bool cacheOnly, bool notUseCache)
        {
            #region 针对list文件
            // When strDir names an existing file rather than a folder, it is read as a list of
            // relative texture paths. Each path is found in a fixed source tree and copied to a
            // fixed staging tree. The expected top ".hddN" name and its "_0" twin are written to a
            // fixed output list, and the scan below then runs over the staging tree.
            FileInfo fileInfo = new FileInfo(strDir);
            if (fileInfo.Exists)
            {
                // The false argument truncates the output list, so each run replaces it rather
                // than appending.
                using (StreamWriter sw = new StreamWriter(@"F:\PAK_v4\pakv4_tools\JX3Tool\client\appendRemove.txt", false, Encoding.GetEncoding("gb2312")))
                {
                    using (StreamReader sr = new StreamReader(strDir, Encoding.GetEncoding("gb2312")))
                    {
                        String input = sr.ReadToEnd();

                        // Lines are split on CRLF only, so a file that uses LF endings alone
                        // arrives as a single line.
                        foreach (string line in input.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Lowercases the path and turns forward slashes into backslashes so it
                            // combines with the Windows source root.
                            string lowerfile = line.ToLower().Replace('/', '\\');

                            string fullname = System.IO.Path.Combine(@"F:\J3_head\sword3-products\trunk\client", lowerfile);
                            // The bare file name becomes the GetFiles search pattern, so wildcard
                            // characters in it could match several files.
                            string fileName = lowerfile.Substring(lowerfile.LastIndexOf('\\') + 1);
                            DirectoryInfo dir = new DirectoryInfo(fullname.Substring(0, fullname.LastIndexOf('\\')));
                            if (dir.Exists)
                            {
                                FileInfo[] files = dir.GetFiles(fileName);
                                // Requiring exactly one match skips both missing files and
                                // ambiguous patterns.
                                if (files.Length == 1)
                                {
                                    FileInfo file = files[0];
                                    if (file.Exists)
                                    {
                                        // Rebuilds the relative path from the found file's real
                                        // name. It takes the text after the first "client" plus
                                        // one separator: 6 letters plus 1 gives the offset 7.
                                        lowerfile = file.FullName.Substring(file.FullName.IndexOf("client") + 7);
                                        string destfile = System.IO.Path.Combine(@"F:\PAK_v4\pakv4_tools\JX3Tool\client", lowerfile);
                                        CopyFile(file.FullName, destfile);

                                        uint nFormat = 0;
                                        uint nMipmaps = 0;
                                        uint nWidth = 0;
                                        uint nHeight = 0;
                                        if (DXTexGetDDSInfo(destfile, ref nFormat, ref nMipmaps, ref nWidth, ref nHeight) == 1)
                                        {
                                            // The level index is log2 of the next power of two of
                                            // the larger side, minus 5 when that is at least 5.
                                            // For example, 1000x512 gives 1024, then 10, then 5,
                                            // so "name.hdd5" and "name.hdd5_0" are listed.
                                            int hdd = (int)Math.Log(_next_power_of_2(Math.Max(nWidth, nHeight)), 2);
                                            if (hdd >= 5)
                                            {
                                                hdd = hdd - 5;
                                            }
                                            string cachename = "";
                                            int i = lowerfile.LastIndexOf('.');
                                            // Names without an extension produce no list entry.
                                            if (i >= 0)
                                            {
                                                cachename = lowerfile.Substring(0, i);
                                                cachename = cachename + ".hdd" + hdd;
                                                sw.WriteLine(cachename);
                                                sw.WriteLine(cachename + "_0");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // From here on the normal directory scan works on the staging tree rather than on
                // the list file.
                strDir = @"F:\PAK_v4\pakv4_tools\JX3Tool\client";
            }

            #endregion
            // Must be set before any worker starts, because DoOneDDS and the cache helpers build
            // every cache path from it.
            DstCacheDir = strDstCache64Dir;
            // Loads the shared tables up front; later calls from DoOneDDS then return without
            // reloading.
            InitInputParams();

            if (System.IO.File.Exists(m_LogFile))
            {
                System.IO.File.Delete(m_LogFile);
            }

            // These flags are static, so the values set here apply to every worker and to every
            // static helper for the whole run.
            bCacheOnly = cacheOnly;
            bNotUseCache = notUseCache;

            System.IO.DirectoryInfo current_folder = new System.IO.DirectoryInfo(strDir);
            // Recursive scan; only files ending in .dds are split, and the array is fixed before
            // the workers start.
            m_files = current_folder.GetFiles("*.dds", System.IO.SearchOption.AllDirectories);

            m_lsManualEvents = new List<System.Threading.ManualResetEvent>();

            // Each work item gets its index and its own unsignalled event; ThreadParam is a
            // struct, so every item receives its own boxed copy.
            for (int i = 0; i < THREAD_NUM; i++)
            {
                System.Threading.ManualResetEvent manualEvent = new System.Threading.ManualResetEvent(false);
                m_lsManualEvents.Add(manualEvent);
                ThreadParam para;
                para.This = this;
                para.mrEvent = manualEvent;
                para.index = i;
                System.Threading.ThreadPool.QueueUserWorkItem(ThreadDoOne, para);
            }

            System.Threading.WaitHandle[] handles = m_lsManualEvents.ToArray();
            // Blocks until every worker has signalled. WaitHandle.WaitAll accepts at most 64
            // handles, so THREAD_NUM must stay at or below that.
            System.Threading.WaitHandle.WaitAll(handles);
            m_lsManualEvents.Clear();

            Console.WriteLine("SplitterConsole: Finished!");
            return true;
        }

        private void CopyHddFiles()
        {
            // Copies each relative path listed in a fixed text file from the source tree to the
            // staging tree, creating folders and overwriting existing files.
            using (StreamReader sr = new StreamReader(@"F:\J3_head\sword3-products\trunk\client\fuck_file_do_new.txt", Encoding.GetEncoding("gb2312")))
            {
                String input = sr.ReadToEnd();

                foreach (string line in input.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string readpath = System.IO.Path.Combine(@"F:\J3_head\sword3-products\trunk\client\", line);
                    string writepath = System.IO.Path.Combine(@"F:\PAK_v4\pakv4_tools\JX3Tool\client", line);
                    FileInfo file = new FileInfo(writepath);
                    // File.Copy does not create folders, so the target folder is made first.
                    if (!Directory.Exists(file.Directory.FullName))
                    {
                        Directory.CreateDirectory(file.Directory.FullName);
                    }

                    File.Copy(readpath, writepath, true);
                }
            }
        }

        //
        // Thread one dds
        public struct ThreadParam
        {
            /// <summary>
            /// Carries a worker's stride offset and completion event into the thread-pool callback.
            /// </summary>
            public SplitterConsole This;
            public System.Threading.ManualResetEvent mrEvent;
            public int index;
        } 
        /// <summary>
        /// Worker body. It processes its share of m_files one file at a time, and a failure on one
        /// file is logged without stopping the rest.
        /// </summary>
        private void ThreadDoOne(object obj)
        {
            ThreadParam para = (ThreadParam)obj;
            int nThreadIndex = para.index;

            // Stride walk: with 32 workers and 100 files, worker 3 visits 3, 35, 67 and 99, so no
            // file is handled twice.
            for (int i = nThreadIndex; i < m_files.Length; i += THREAD_NUM)
            {
                string strDDS = m_files[i].FullName;
                try
                {
                    // The stored MD5 is compared with a fresh hash; a match means the file is
                    // unchanged since its last recorded pass, and it is skipped unless
                    // bNotUseCache forces reprocessing.
                    string strMd5;
                    string strFormat;
                    lock (m_SQLiteManager)
                    {
                        m_SQLiteManager.QueryFileMD5AndFormat(strDDS, out strMd5, out strFormat);
                    }
                    // 处理过而且没有改变的贴图不再处理
                    if (!bNotUseCache && strMd5 == FileHash.FileMD5(strDDS))
                    {
                        LOG("tex already processed: " + strDDS);
                        continue;
                    }

                    // Only a true result outside cache-only mode is recorded. False results
                    // (already crunched, filtered, 3D or cube) stay unrecorded and are examined
                    // again next run.
                    if (DoOneDDS(strDDS) && !bCacheOnly)
                    {
                        uint nFormat = 0;
                        uint nMipmaps = 0;
                        uint nWidth = 0;
                        uint nHeight = 0;
                        // Format and hash are read again after DoOneDDS, because the level written
                        // under the base name replaces the source file itself.
                        DXTexGetDDSInfo(strDDS, ref nFormat, ref nMipmaps, ref nWidth, ref nHeight);
                        lock (m_SQLiteManager)
                        {
                            m_SQLiteManager.UpdateFileMD5(strDDS, FileHash.FileMD5(strDDS), nFormat.ToString());
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Catches _Check failures and IO errors for this file only; the loop moves on
                    // to the next index.
                    LOG(string.Format("[error] {0} : {1}", strDDS, e.ToString()));
                }
            }

            // Reached once the stride loop ends, releasing this worker's slot in DoDir's WaitAll.
            para.mrEvent.Set();
        }

        //
        // Logs
        static void LOG(string strErr)
        {
            // The file is reopened in append mode for every message, and the lock keeps console
            // and file output in the same order.
            lock (m_oLockLog)
            {
                Console.WriteLine(strErr);
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(m_LogFile, true, Encoding.GetEncoding("gb2312")))
                {
                    sw.WriteLine(strErr);
                }
            }
        }

        //
        // Do One DDS
        //
        public static bool DoOneDDS(string strDDS)
        {
            // vars defines
            int result = 0;

            // Makes DoOneDDS usable without DoDir; after the first call this returns at once.
            InitInputParams();

            // Files that already start with the crunch magic are not reprocessed, and returning
            // false keeps them out of the MD5 record.
            if (IsFileCrunch(strDDS))
            {
                LOG("tex already crunch: " + strDDS);
                return false;
            }

            uint nFormat = 0;
            uint nMipmaps = 0;
            uint nWidth = 0;
            uint nHeight = 0;

            // --> consideration
            bool bRecalcNormal = false;
            bool bCrunch = false;

            FileInfo file = new FileInfo(strDDS);
            // Hashed before any output is written, so the cache folder is keyed by the original
            // source content.
            string md5 = FileHash.FileMD5(strDDS);
            
            if (isDDSFilterFileName(file.FullName))
            {
                return false;
            }

            if (isDDSFilterDirectory(Path.GetDirectoryName(file.FullName)))
            {
                return false;
            }

            if (DXTexIs3D_or_Cube(file.FullName) == 1)
            {
                LOG("tex is 3d or cube: " + strDDS);
                return false;
            }

            // A failed info read throws, ending this file; ThreadDoOne catches it and logs it.
            result = DXTexGetDDSInfo(file.FullName, ref nFormat, ref nMipmaps, ref nWidth, ref nHeight);
            _Check(result, "error DXTexGetDDSInfo:" + strDDS);
            bRecalcNormal = FormatAsNormal(file.FullName, -1);
            // Crunching is enabled only for paths under data\source\.
            bCrunch = shouldCompressTextureToCrunch(file.FullName);

            // 是否要保留一分hdd在本地目录(Testin)
            if (bKeepDDSAsHDD && !bCacheOnly)
            {
                File.Copy(strDDS, strDDS.Substring(0, strDDS.Length - 4) + ".hdd");
            }

            // 尝试在Cache中取图
            if (TryUseCache(strDDS))
            {
                // A cache hit returns true, so the worker records the MD5 even though nothing was
                // regenerated.
                return true;
            }

            // --> consideration
            // 非2幂贴图不处理
            if (!_is_power_of_2(nWidth) || !_is_power_of_2(nHeight))
            {
                LOG("tex is not pow of 2: " + strDDS);
                // Returning true still records the MD5, so an unchanged non-power-of-two texture
                // is not examined again.
                return true;
            }

            // 如果要重新拆分，去掉cache里旧的东西
            RemoveOldHddsFromCache64Dir(strDDS, md5);

            // no crunch list
            if (InNoCrunchList(strDDS))
            {
                // in src cache dir
                string strDirSrcCache = System.IO.Path.Combine(DstCacheDir, md5);

                // copy src dds to cache dir
                string strNewDDSFile = strDDS;
                // No-crunch textures are not split; the raw source DDS is copied into its MD5
                // cache folder instead.
                if (bCacheOnly)  // in cache only mode
                {
                    if (!Directory.Exists(strDirSrcCache))
                    {
                        Directory.CreateDirectory(strDirSrcCache);
                    }
                }
                // Swaps the source folder for the cache folder in the path; outside cache-only
                // mode the folder already exists, because RemoveOldHddsFromCache64Dir creates it.
                strNewDDSFile = strNewDDSFile.Replace(file.Directory.FullName, strDirSrcCache);

                // Empties the cache folder so it ends up holding only this raw copy.
                DirectoryInfo dirInfo = new DirectoryInfo(strDirSrcCache);
                foreach (var f in dirInfo.GetFiles())
                {
                    File.Delete(f.FullName);
                }
                File.Copy(strDDS, strNewDDSFile, true);

                return true;
            }

            // Textures without mips, or whose path holds a fixed name fragment, get only two
            // full-size outputs and no ".hddN" levels; with crunch off nothing is written but true
            // is still returned.
            if (nMipmaps == 0 || nMipmaps == 1 || strDDS.Contains("角色箭头"))
            {
                bool bThisCrunch = bCrunch;
                // no crunch list
                if (InNoCrunchList(strDDS))
                {
                    bThisCrunch = false;
                }

                if (bThisCrunch)
                {
                    string strDirSrcCache = System.IO.Path.Combine(DstCacheDir, md5);
                    if (!Directory.Exists(strDirSrcCache))
                    {
                        Directory.CreateDirectory(strDirSrcCache);
                    }

                    // Both the minimum and maximum size are the next power of two of the larger
                    // side: 512x256 gives 512.
                    uint nMaxSideLen = Math.Max(nWidth, nHeight);
                    nMaxSideLen = _next_power_of_2(nMaxSideLen);

                    // LOD0
                    string strNewDDSFile = strDDS + "_0";
                    // In cache-only mode the file is written straight into the cache folder;
                    // otherwise it is written beside the source and then copied across.
                    if (bCacheOnly)
                        strNewDDSFile = strNewDDSFile.Replace(file.Directory.FullName, strDirSrcCache);
                    // The "_0" twin uses quality 0; the plain name below, which overwrites the
                    // source path, uses 128.
                    result = DXTexSaveAs(strDDS, strNewDDSFile, 0, nMaxSideLen, nMaxSideLen, bThisCrunch, CRUNCH_QUALITY_0);
                    _Check(result, "DXTexSaveAs(nMipmaps == 0):" + strDDS);
                    if (!bCacheOnly)
                    {
                        // copy to Cache
                        string strCrnFile = strNewDDSFile.Replace(file.Directory.FullName, strDirSrcCache);
                        File.Copy(strNewDDSFile, strCrnFile, true);
                    }

                    // LOD1
                    strNewDDSFile = strDDS;
                    if (bCacheOnly)
                        strNewDDSFile = strNewDDSFile.Replace(file.Directory.FullName, strDirSrcCache);
                    result = DXTexSaveAs(strDDS, strNewDDSFile, 0, nMaxSideLen, nMaxSideLen, bThisCrunch, CRUNCH_QUALITY_128);
                    _Check(result, "DXTexSaveAs(nMipmaps == 0):" + strDDS);
                    if (!bCacheOnly)
                    {
                        // copy to Cache
                        string strCrnFile = strNewDDSFile.Replace(file.Directory.FullName, strDirSrcCache);
                        File.Copy(strNewDDSFile, strCrnFile, true);
                    }
                }

                return true;
            }

            // 对每份尺寸都尝试处理
            int index = 0;
            // Walks the ascending sizes and then the X == 0 entry, which writes the base name
            // capped at SplitBase.
            foreach (Point lod in listLodSizes)
            {
                string strNewDDSFile = "";
                if (lod.X == 0)
                {
                    strNewDDSFile = strDDS;
                }
                else
                {
                    // The number advances for every nonzero entry, even one skipped below. Sizes
                    // ascend, so only the tail is skipped and the written numbers stay contiguous.
                    // With SplitBase 64 and a 1024 source: hdd1=128, hdd2=256, hdd3=512,
                    // hdd4=1024, 2048 to 8192 skipped, then the base .dds at 64.
                    index++;
                    strNewDDSFile = Path.ChangeExtension(strDDS, ".hdd" + index.ToString());
                }

                string strDirSrcCache = System.IO.Path.Combine(DstCacheDir, md5);
                if (bCacheOnly)
                {
                    if (!Directory.Exists(strDirSrcCache))
                    {
                        Directory.CreateDirectory(strDirSrcCache);
                    }

                    strNewDDSFile = strNewDDSFile.Replace(file.Directory.FullName, strDirSrcCache);
                }

                if (FORCE_OVERWRITE || !File.Exists(strNewDDSFile))
                {
                    uint nMaxSideLen = Math.Max(nWidth, nHeight);
                    nMaxSideLen = _next_power_of_2(nMaxSideLen);

                    // 如果源图片不足, fit_to_mipsize
                    if (nMaxSideLen < lod.X)
                    {
                        // Levels larger than the source's padded side are not written.
                        continue;
                    }

                    // 计算crncfile在当前边长下是否不压缩
                    bool bCrnLessThanLimit = nMaxSideLen <= (uint)lod.Y;

                    // 检测哪个大图需要保留
                    bool bKeepBiggestMipAsDDS = shouldKeepBiggestMipAsDDS(strDDS);

                    // 检查当前层级是否不需要压缩
                    bool bThisCrunch = bCrunch;
                    if (bCrnLessThanLimit && bKeepBiggestMipAsDDS)
                    {
                        bThisCrunch = false;
                    }

                    // no crunch list
                    if (InNoCrunchList(strDDS))
                    {
                        bThisCrunch = false;
                    }

                    // 在quality 0 & 128下做crn
                    for (int q = 0; q < 2; q++)
                    {
                        // Pass 0 writes the "_0" file at quality 0, and pass 1 writes the plain
                        // name at quality 128.
                        int nCrnQuality = (q == 0 ? CRUNCH_QUALITY_0 : CRUNCH_QUALITY_128);
                        string strThisDstCrnFile = (q == 0 ? strNewDDSFile + "_0" : strNewDDSFile);

                        // The mip-based save is tried first; if it does not return 1, the full
                        // save is attempted for the same file.
                        result = (bRecalcNormal && RECALCULATE_NORMAL) ? 0 : DXTexSaveAsUsingMips(strDDS, strThisDstCrnFile, 0, (uint)lod.X, (uint)lod.Y, bThisCrunch, nCrnQuality);
                        if (result == 1)
                            Console.WriteLine("using mips: " + strThisDstCrnFile);
                        if (result != 1)
                        {
                            result = DXTexSaveAs(strDDS, strThisDstCrnFile, 0, (uint)lod.X, (uint)lod.Y, bThisCrunch, nCrnQuality);
                        }
                        // Throws only when both saves fail; levels already written for this
                        // texture stay on disk.
                        _Check(result, "DXTexSaveAsUsingMips/DXTexSaveAs:" + strThisDstCrnFile);

                        // if not in cache mode, copy to cache dir
                        if (!bCacheOnly)
                        {
                            if (!Directory.Exists(strDirSrcCache))
                            {
                                Directory.CreateDirectory(strDirSrcCache);
                            }

                            // Mirrors each output into the MD5 folder under the same file name,
                            // overwriting any earlier copy.
                            string strCrnFile = strThisDstCrnFile.Replace(file.Directory.FullName, strDirSrcCache);
                            File.Copy(strThisDstCrnFile, strCrnFile, true);
                        }
                    }
                }
            }

            return true;
        }

        //
        // check whether the file is already a crn file
        static private bool IsFileCrunch(string strDDS)
        {
            // A missing file is reported as not crunched, which lets later steps handle the
            // missing file.
            FileInfo fi = new FileInfo(strDDS);
            if (!fi.Exists)
            {
                return false;
            }

            using (FileStream fs = fi.OpenRead())
            {
                // ReadByte returns -1 at end of stream, so files shorter than two bytes never
                // match the magic.
                int nFirstByte = fs.ReadByte(); //H
                int nSecondByte = fs.ReadByte(); //x
                if (nFirstByte == 'H' && nSecondByte == 'x')
                {// Magic Value of crn : Hx
                    return true;
                }
            }
            return false;
        }

        static private bool TryUseCache(string strDDS)
        {
            // 如果用户选择强制拆分, 则不使用cache的图片
            if (bNotUseCache)
            {
                return false;
            }

            // 尝试在Cache目录中寻找仅仅需要拷贝的文件，如果只需要Copy，则更新文件寻找的目录为仅仅copy的目录
            FileInfo file = new FileInfo(strDDS);
            if (!file.Exists)
            {
                return false;
            }

            // The hash names the cache folder; an empty hash makes no folder lookup.
            string strMd5 = FileHash.FileMD5(strDDS);
            if (string.IsNullOrEmpty(strMd5))
            {
                return false;
            }

            string strDirCache = System.IO.Path.Combine(DstCacheDir, strMd5);
            if (System.IO.Directory.Exists(strDirCache))
            {
                // In cache-only mode an existing folder alone counts as a hit, with no
                // completeness check and no copying.
                if (!bCacheOnly)
                {
                    DirectoryInfo current_folder = new DirectoryInfo(strDirCache);
                    FileInfo[] files = current_folder.GetFiles("*.*", System.IO.SearchOption.TopDirectoryOnly);

                    // Partial cache folders are rejected here, so DoOneDDS regenerates everything
                    // rather than mixing old and new levels.
                    if (!IsCacheFilesComplete(strDDS, strDirCache))
                    {
                        LOG("TryUseCache : Cache Not Complete! : " + strDDS);
                        return false;
                    }

                    bool bUsedCache = false;
                    // Copies each cached file whose name without its extension matches the
                    // source's, ignoring case. For "rock.dds", the files "rock.hdd1" and
                    // "rock.dds_0" both reduce to "rock" and are copied beside the source.
                    foreach (var f in files)
                    {
                        string fileName = file.Name.Replace(file.Extension, "");
                        string cacheFileName = f.Name.Replace(f.Extension, "");
                        if (fileName.ToLower() == cacheFileName.ToLower())
                        {
                            string destPath = System.IO.Path.Combine(file.Directory.FullName, f.Name);

                            File.Copy(f.FullName, destPath, true);

                            bUsedCache = true;
                        }
                    }

                    // False when the folder held no file with a matching base name.
                    return bUsedCache;
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Expects log2 of the padded larger side minus 6 levels, clamped at 0 and forced to 0 for
        /// mip-less textures. A 1024 source gives 4: it needs .dds and .hdd1 to .hdd4 plus their
        /// "_0" twins, and .hdd5 must be absent.
        /// </summary>
        static private bool IsCacheFilesComplete(string strDDS, string strDirCache)
        {
            // 获取hdd文件数量
            int nHddCount = (int)Math.Log(_next_power_of_2(GetDdsSideLen(strDDS)), 2) - 6;
            if (nHddCount < 0)
            {
                nHddCount = 0;
            }
            else
            {
                uint nFormat = 0;
                uint nMipmaps = 0;
                uint nWidth = 0;
                uint nHeight = 0;
                if (DXTexGetDDSInfo(strDDS, ref nFormat, ref nMipmaps, ref nWidth, ref nHeight) == 1)
                {
                    if (nMipmaps == 0 || nMipmaps == 1)
                    {
                        nHddCount = 0;
                    }
                }
            }

            // Base name taken after the last DirectorySeparatorChar and before the last dot.
            string strLastName = strDDS.Substring(strDDS.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            strLastName = strLastName.Substring(0, strLastName.LastIndexOf('.'));
            // nHddCount + 1 indexes this table, so it must stay at or below 9; that holds for
            // sides up to 16384.
            string[] fileNames = new string[] { "*.dds", "*.hdd1", "*.hdd2", "*.hdd3", "*.hdd4", "*.hdd5", "*.hdd6", "*.hdd7", "*.hdd8", "*.hdd9" };

            // Pass 0 checks the plain quality-128 names and pass 1 checks the "_0" twins.
            for (int i = 0; i < 2; i++)
            {
                string crnSuffix = (i == 0 ? "" : "_0");

                for (int j = 0; j <= nHddCount; j++)
                {
                    if (!File.Exists(System.IO.Path.Combine(strDirCache, strLastName + fileNames[j].Substring(1) + crnSuffix)))
                    {
                        return false;
                    }
                }

                // A level one beyond the expected count means the folder was filled from a
                // differently sized source, so the cache is rejected.
                if (File.Exists(System.IO.Path.Combine(strDirCache, strLastName + fileNames[nHddCount + 1].Substring(1) + crnSuffix)))
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Deletes cached files whose lowercased name, minus its last extension, equals the
        /// source's base name. "rock.hdd3" and "rock.dds_0" both qualify. The folder is created
        /// when missing, and the method returns true if anything was deleted.
        /// </summary>
        static private bool RemoveOldHddsFromCache64Dir(string strDDS, string strMD5)
        {
            bool bRemoved = false;
            string strLastName = strDDS.ToLower();
            int nIndex = strLastName.LastIndexOf(Path.DirectorySeparatorChar);

            if (nIndex >= 0)
            {
                strLastName = strLastName.Substring(nIndex + 1);
            }

            nIndex = strLastName.LastIndexOf('.');
            if (nIndex >= 0)
            {
                strLastName = strLastName.Substring(0, nIndex);
            }

            string strCacheDir = System.IO.Path.Combine(DstCacheDir, strMD5);
            DirectoryInfo dirCache = new DirectoryInfo(strCacheDir);
            if (!dirCache.Exists)
            {
                Directory.CreateDirectory(strCacheDir);
            }
            else
            {
                FileInfo[] files = dirCache.GetFiles("*.*");
                foreach (var f in files)
                {
                    string strExtractName = f.Name.ToLower();
                    nIndex = strExtractName.LastIndexOf('.');
                    if (nIndex >= 0)
                    {
                        strExtractName = strExtractName.Substring(0, nIndex);
                    }

                    if (strExtractName == strLastName)
                    {
                        File.Delete(f.FullName);
                        bRemoved = true;
                    }
                }
            }

            LOG("RemoveOldHddsFromCache64Dir: " + strMD5 + "  " + strDDS);

            return bRemoved;
        }


        /// <summary>
        /// Substring match of each lowercased list entry against the lowercased full path; a short
        /// entry can therefore exclude many files.
        /// </summary>
        static private bool InNoCrunchList(string str)
        {
            // not crunch list
            str = str.ToLower();
            foreach (DictionaryEntry notCrunch in m_htNoCrunchList)
            {
                if (str.Contains(notCrunch.Key.ToString()))
                {
                    return true;
                }
            }

            return false;
        }

        static private bool InitInputParams()
        {
            if (!Inited)
            {
                Inited = true;

                // --> load no crunch list
                m_htNoCrunchList = new Hashtable();
                // The list file is read from the working directory; splitting on CR and LF
                // separately accepts either line ending, and duplicate lines are stored once.
                using (StreamReader r = new StreamReader(@"no_crunch.list", Encoding.GetEncoding("gb2312")))
                {
                    string strList = r.ReadToEnd();
                    string[] lstTemp = strList.Split(new char[]{'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string strTemp in lstTemp)
                    {
                        if (!m_htNoCrunchList.ContainsKey(strTemp.ToLower()))
                            m_htNoCrunchList.Add(strTemp.ToLower(), true);
                    }
                }

                // --> load lod list
                listLodSizes = new List<Point>();
                // Every table ascends by minimum size and ends with the (0, SplitBase) entry that
                // DoOneDDS writes under the base name.
                if (SplitBase == 1024)
                {
                    listLodSizes.Add(new Point(2048, 2048));  // 2k
                    listLodSizes.Add(new Point(4096, 4096));  // 4k
                    listLodSizes.Add(new Point(8192, 8192));  // 8k
                    listLodSizes.Add(new Point(0, 1024));     // 1k
                }
                else if (SplitBase == 512)
                {
                    listLodSizes.Add(new Point(1024, 1024));  // 1k
                    listLodSizes.Add(new Point(2048, 2048));  // 2k
                    listLodSizes.Add(new Point(4096, 4096));  // 4k
                    listLodSizes.Add(new Point(8192, 8192));  // 8k
                    listLodSizes.Add(new Point(0, 512));      // 512         
                }
                else if (SplitBase == 256)
                {
                    listLodSizes.Add(new Point(512, 512));    // 512
                    listLodSizes.Add(new Point(1024, 1024));  // 1k
                    listLodSizes.Add(new Point(2048, 2048));  // 2k
                    listLodSizes.Add(new Point(4096, 4096));  // 4k
                    listLodSizes.Add(new Point(8192, 8192));  // 8k
                    listLodSizes.Add(new Point(0, 256));      // 256
                }
                else if (SplitBase == 128)
                {
                    listLodSizes.Add(new Point(256, 256));    // 256
                    listLodSizes.Add(new Point(512, 512));    // 512
                    listLodSizes.Add(new Point(1024, 1024));  // 1k
                    listLodSizes.Add(new Point(2048, 2048));  // 2k
                    listLodSizes.Add(new Point(4096, 4096));  // 4k
                    listLodSizes.Add(new Point(8192, 8192));  // 8k
                    listLodSizes.Add(new Point(0, 128));      // 128
                }
                else if (SplitBase == 64)
                {
                    listLodSizes.Add(new Point(128, 128));    // 128
                    listLodSizes.Add(new Point(256, 256));    // 256
                    listLodSizes.Add(new Point(512, 512));    // 512
                    listLodSizes.Add(new Point(1024, 1024));  // 1k
                    listLodSizes.Add(new Point(2048, 2048));  // 2k
                    listLodSizes.Add(new Point(4096, 4096));  // 4k
                    listLodSizes.Add(new Point(8192, 8192));  // 8k
                    listLodSizes.Add(new Point(0, 64));       // 64
                }
                else
                {
                    Console.WriteLine("Error : invalid SplitBase !");
                    return false;
                }

                //
                // --> RegExpress
                //
                string[] strForbiddenPath = new string[]{
                                                        @"\\data\\source\\*\\face\\",         // 不拆分小面源文件目录
                                                        @"\\data\\source\\*\\face_f_HD\\",    // 不拆分小面源文件目录
                                                        @"\\data\\source\\*\\face_HD\\",      // 不拆分小面源文件目录
                                                        @"\\data\\source\\*\\face_old\\",     // 不拆分小面源文件目录
                                                        @"\\data\\source\\item\\face\\Texture\\",     // 不拆分小面源文件目录
                                                        @"\\data\\source\\maps_source\\Water\\Texture\\",       // 不拆分地形 Water*_Normal.jpg 
                                                        @"\\data\\source\\maps_source\\Texture\\SkyTexture\\",       // 不拆分地形 云(tiny)
                                                        @"\\data\\source\\maps_source\\Texture\\TerrainTexture\\Noise\\",  // 不拆分噪音帖图
                                                        @"\\data\\source\\maps_source\\Texture\\云层\\",      // 不拆分地形 云(tiny)
                                                        @"\\ui\\",                            // 不拆分UI
                };

                // change strForbiddenStr into regex string
                foreach (var s in strForbiddenPath)
                {                    
                    // Only "*" becomes "(.+)", which can span several folders; "\\\\" in these
                    // verbatim strings is the regex for one backslash. So
                    // "\\data\\source\\(.+)\\face\\" matches "...\data\source\a\b\face\".
                    m_RegexDDSFilterPaths.Add(s.Replace("*", @"(.+)")); // --> regu replace * to (.+)
                }             

                return true;
            }
            return false;
        }
        
        // 某文件名，拆分为hdd补充时，需要
        static private bool isDDSFilterFileName(string strFullName)
        {
            // True means skip; it needs all three fragments in the same path.
            strFullName = strFullName.Replace(Path.DirectorySeparatorChar, '\\');
            if (strFullName.Contains(@"data\source\maps\")
                && strFullName.Contains(@"minimap")
                && strFullName.Contains(@"middlemap.tga"))
            {
                return true;
            }
            return false;
        }

        // 目录定向调整拆分dds开关
        static private bool isDDSFilterDirectory(string pszDirectoryFullName)
        {
            // True means skip. Paths outside data\source\ are skipped, and under maps only baked
            // and procedural landscape folders are kept. Any regex match then forces a skip
            // regardless of the earlier result.
            bool bRetValue = false;
            pszDirectoryFullName = pszDirectoryFullName.Replace(Path.DirectorySeparatorChar, '\\');

            // 如果是Cache模式，不是用Filter
            if (bCacheOnly)
            {
                // In cache-only mode no folder is filtered.
                return false;
            }

            // === 这些目录下面选择进行拆分
            if (!pszDirectoryFullName.Contains(@"data\source\")) // --> consideration 不是data\source的贴图不作处理, 尽管策划会放在各种奇怪的目录
            {
                bRetValue = true;
            }

            // map目录下地形和baked相关目录，除bake目录以外，都过滤
            if (pszDirectoryFullName.Contains(@"data\source\maps\"))
            {
                if (pszDirectoryFullName.Contains(@"\baked"))  // --> baked 目录都拆分 消息使用较小的图片(1024,中间过程都是1024大小做的)
                {
                    bRetValue = false;
                }
                else if (pszDirectoryFullName.Contains(@"\landscape\procedural")) // --> 程序化地形贴图拆分
                {
                    bRetValue = false;
                }
                else
                {
                    bRetValue = true;  // --> 不是上面所有情况是否则不拆分
                }
            }

            // === 这些目录下面一定不拆分
            foreach (string ddsFilterPath in m_RegexDDSFilterPaths)
            {
                // Each pattern is compiled again on every call, case-insensitively.
                Regex r = new Regex(ddsFilterPath, RegexOptions.IgnoreCase);
                // The trailing backslash lets patterns ending in a separator match the folder
                // itself, not only its subfolders.
                if (r.IsMatch(pszDirectoryFullName + @"\"))
                {
                    bRetValue = true;
                    break;
                }
            }
            
            return bRetValue;
        }

        static private bool shouldCompressTextureToCrunch(string strFileName)
        {
            bool retval = false;
            strFileName = strFileName.Replace(Path.DirectorySeparatorChar, '\\');
            // Crunching is tied to the same data\source\ prefix that isDDSFilterDirectory requires
            // outside cache-only mode.
            if (strFileName.Contains(@"data\source\"))
            {
                retval = true;
            }
            return retval;
        }

        static private bool shouldKeepBiggestMipAsDDS(string strFileName)
        {
            // Always false, so bCrnLessThanLimit alone never turns crunching off in the LOD loop.
            return false;
        }

        static private uint GetDdsSideLen(string strDdsFile)
        {
            uint nFormat = 0;
            uint nMipmaps = 0;
            uint nWidth = 0;
            uint nHeight = 0;
            if (DXTexGetDDSInfo(strDdsFile, ref nFormat, ref nMipmaps, ref nWidth, ref nHeight) == 1)
            {
                return Math.Max(nWidth, nHeight);
            }
            // Zero when the native info call fails.
            return 0;
        }

        /// <summary>
        /// Missing sources are skipped but still return true; false comes only from an exception
        /// during folder creation or copying.
        /// </summary>
        static private bool CopyFile(string sourceFileName, string destFileName)
        {
            bool copyOpration = true;
            try
            {
                string directory = System.IO.Path.GetDirectoryName(destFileName);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                if (File.Exists(sourceFileName))
                {
                    File.Copy(sourceFileName, destFileName, true);
                    Console.WriteLine(" copied file : " + destFileName);
                }
            }
            catch
            {
                Console.WriteLine(" copy file failed : " + destFileName);
                copyOpration = false;
            }

            return copyOpration;
        }

        //
        // small helpers
        static private bool _is_power_of_2(uint n)
        {
            // A power of two has a single set bit: 64 & 63 is 0, so true; 48 & 47 is 32, so false;
            // 0 is excluded explicitly.
            return (n != 0) && ((n & (n - 1)) == 0);
        }

        static private uint _next_power_of_2(uint n)
        {
            // Rounds up through logarithms: 1000 gives log2 of about 9.97, ceiling 10, result
            // 1024; 512 gives 9, result 512.
            return (uint)(Math.Pow(2, Math.Ceiling(Math.Log(n) / Math.Log(2))));
        }

        static private void _Check(int nRetCode, string strErr)
        {
            // Throws a plain Exception carrying the message, which ends the current file and is
            // logged by ThreadDoOne's catch.
            if (nRetCode != 1)
                throw new Exception(strErr);
        }
    }
}
