/*
 * Tests the texture split as the window starts it: DoDir over a tree or a list file, with its
 * cache and record flags. Each test builds DDS files under its own working folder. It then checks
 * the level files written beside each texture and in the cache folder named after the texture's
 * MD5. It also checks the SQLite record and log.txt. The records go through the static manager on
 * SplitterConsole. The no-crunch list is read only once a run, so every test writes the same list.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SplitToHDDDS.Tests
{
    // The split: SplitterConsole.DoDir -> ThreadDoOne -> DoOneDDS, as the window starts it
    public class SplitTests : WorkDir
    {
        private readonly string m_strTree;
        private readonly string m_strCache;

        // a 256 px DXT1 with all its mips: level i filled with byte i + 1
        // name, width, mip count, first byte, bytes of levels
        private static readonly object[][] m_splitFiles = {
            new object[] { "t.hdd1", 128u, 1u, (byte)2, 8192 },
            new object[] { "t.hdd2", 256u, 1u, (byte)1, 32768 },
            new object[] { "t.dds", 64u, 7u, (byte)3, 2048 + 512 + 128 + 32 + 8 + 8 + 8 },
        };

        public SplitTests()
        {
            // Any texture whose path contains a "keep" folder is on the no-crunch list, as the
            // copy test relies on.
            File.WriteAllText("no_crunch.list", "keep\r\n"); // read once a run: the same list for every test
            m_strTree = Path.Combine(m_strDir, "tree");
            m_strCache = Path.Combine(m_strDir, "cache");
        }

        /// <summary>
        /// Worked split of a 256 px DXT1 with 9 mips: level 0 is 64 x 64 blocks x 8 = 32768 bytes
        /// in t.hdd2 (first byte 1); level 1 is 8192 bytes in t.hdd1 (byte 2); levels 64 px down to
        /// 1 px are 2048 + 512 + 128 + 32 + 8 + 8 + 8 = 2744 bytes, 7 mips, left in t.dds (byte 3).
        /// </summary>
        private static void AssertSplit(string strDir)
        {
            foreach (object[] f in m_splitFiles)
            {
                // Every level file must also have its "_0" twin with the same content, six files
                // in all.
                foreach (string strName in new[] { (string)f[0], f[0] + "_0" })
                {
                    byte[] data = File.ReadAllBytes(Path.Combine(strDir, strName));
                    // Each file keeps a full 128-byte DDS header: magic and size, then flags at 8,
                    // height at 12, width at 16 and mip count at 28.
                    Assert.Equal(128 + (int)f[4], data.Length);
                    Assert.Equal((uint)f[1], System.BitConverter.ToUInt32(data, 16));
                    Assert.Equal((uint)f[2], System.BitConverter.ToUInt32(data, 28));
                    // The first texel byte tells which level the file starts with, since MakeDds
                    // fills level i with i + 1.
                    Assert.Equal((byte)f[3], data[128]);
                }
            }
            Assert.Equal(6, Directory.GetFiles(strDir).Length);
        }

        [Fact]
        public void DoDir_SplitsRecordsSkipsAndTakesFromTheCache()
        {
            string strBaked = Path.Combine(m_strTree, "data", "source", "maps", "m1", "baked");
            string strTex = Path.Combine(strBaked, "t.dds");
            byte[] original = MakeDds(strTex, "DXT1", 256, 256, 9);
            // Taken before the split rewrites t.dds, so this hash names the cache folder of the
            // unsplit texture.
            string strMd5 = FileHash.FileMD5(strTex);
            string[] leftAlone = {
                Path.Combine(m_strTree, "other", "o.dds"),                                  // not under data\source
                Path.Combine(m_strTree, "data", "source", "maps", "m1", "terrain", "m.dds"), // maps, but not baked
                Path.Combine(m_strTree, "data", "source", "ui", "u.dds"),                   // forbidden folder
                Path.Combine(m_strTree, "data", "source", "item", "n.dds"),                 // not a power of two
            };
            // The 96 px texture is not a power of two; the others are kept out by their folder, so
            // each folder must still hold only its one file.
            foreach (string f in leftAlone)
                MakeDds(f, "DXT1", f.EndsWith("n.dds") ? 96u : 256u, f.EndsWith("n.dds") ? 96u : 256u, 1);

            Assert.True(new SplitterConsole().DoDir(m_strCache, m_strTree, false, false));

            AssertSplit(strBaked);
            AssertSplit(Path.Combine(m_strCache, strMd5));
            foreach (string f in leftAlone)
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(f)));
            string strRecordMd5, strFormat;
            SplitterConsole.m_SQLiteManager.QueryFileMD5AndFormat(strTex, out strRecordMd5, out strFormat);
            // The record holds the hash of t.dds as it is after the split, which is what lets the
            // next run skip it.
            Assert.Equal(FileHash.FileMD5(strTex), strRecordMd5);
            // 71 is the DXGI format number of BC1_UNORM, the DXGI name for DXT1.
            Assert.Equal("71", strFormat);
            Assert.False(SplitterConsole.m_SQLiteManager.tabbleIsExist("other"));

            // unchanged since: skipped
            new SplitterConsole().DoDir(m_strCache, m_strTree, false, false);
            Assert.Contains("tex already processed: " + strTex, File.ReadAllText(@".\log.txt"));
            // the record is not left locked: another program can write it
            using (System.Data.SQLite.SQLiteConnection other = new System.Data.SQLite.SQLiteConnection(
                "Data Source=" + System.AppDomain.CurrentDomain.BaseDirectory + "SplitToHDDDS.sqlite;Default Timeout=1"))
            {
                other.Open();
                // format=format changes no data but still needs a write lock on the table.
                new System.Data.SQLite.SQLiteCommand("update filerecord set format=format", other).ExecuteNonQuery();
            }

            // "don't use cache": split anew
            new SplitterConsole().DoDir(m_strCache, m_strTree, false, true);
            string strLog = File.ReadAllText(@".\log.txt");
            Assert.DoesNotContain("tex already processed: " + strTex, strLog);
            Assert.Contains("RemoveOldHddsFromCache64Dir: " + FileHash.FileMD5(strTex) + "  " + strTex, strLog);

            // the original back: taken from its complete cache folder
            foreach (string f in Directory.GetFiles(strBaked))
                File.Delete(f);
            File.WriteAllBytes(strTex, original);
            // A marker file in the cache folder of the first bytes' MD5 shows whether the next run
            // copies from the cache or splits again.
            File.WriteAllText(Path.Combine(m_strCache, strMd5, "t.hdd1"), "from cache");
            new SplitterConsole().DoDir(m_strCache, m_strTree, false, false);
            Assert.Equal("from cache", File.ReadAllText(Path.Combine(strBaked, "t.hdd1")));
            Assert.Equal(6, Directory.GetFiles(strBaked).Length);
            // The earlier run logged this line, so its absence also shows log.txt holds the latest
            // run only.
            Assert.DoesNotContain("RemoveOldHddsFromCache64Dir", File.ReadAllText(@".\log.txt"));

            // an upper-case extension (Windows' file search hands it on): the levels go to files of their own
            string strUpper = Path.Combine(m_strTree, "data", "source", "upper");
            MakeDds(Path.Combine(strUpper, "u.DDS"), "DXT1", 256, 256, 9);
            MakeDds(Path.Combine(strUpper, "v.DDS"), "DXT1", 256, 256, 1);
            // DoOneDDS is static and is called directly here, bypassing the tree walk and its
            // folder filters.
            Assert.True(SplitterConsole.DoOneDDS(Path.Combine(strUpper, "u.DDS")));
            Assert.True(SplitterConsole.DoOneDDS(Path.Combine(strUpper, "v.DDS")));
            // A 1-mip texture has no smaller levels, so v gets no .hdd files; ordinal order puts
            // "u.DDS" before "u.hdd1" because 'D' (0x44) sorts before 'h' (0x68).
            Assert.Equal(new[] { "u.DDS", "u.DDS_0", "u.hdd1", "u.hdd1_0", "u.hdd2", "u.hdd2_0", "v.DDS", "v.DDS_0" },
                Directory.GetFiles(strUpper).Select(Path.GetFileName).OrderBy(s => s, System.StringComparer.Ordinal));
            // The rewritten u.DDS starts at 64 px, as the lowercase split does.
            Assert.Equal(64u, System.BitConverter.ToUInt32(File.ReadAllBytes(Path.Combine(strUpper, "u.DDS")), 16));
        }

        [Fact]
        public void DoDir_CopiesATextureOfTheNoCrunchListToTheCacheAndRecordsIt()
        {
            string strTex = Path.Combine(m_strTree, "data", "source", "item", "keep", "k.dds");
            byte[] original = MakeDds(strTex, "DXT1", 256, 256, 9);
            string strMd5 = FileHash.FileMD5(strTex);

            new SplitterConsole().DoDir(m_strCache, m_strTree, false, false);

            // A no-crunch texture is not split: the tree keeps only k.dds.
            Assert.Equal(new[] { strTex }, Directory.GetFiles(m_strTree, "*", SearchOption.AllDirectories));
            // Instead it is copied byte for byte into the cache folder named by its MD5.
            Assert.Equal(original, File.ReadAllBytes(Path.Combine(m_strCache, strMd5, "k.dds")));
            string strRecordMd5, strFormat;
            SplitterConsole.m_SQLiteManager.QueryFileMD5AndFormat(strTex, out strRecordMd5, out strFormat);
            Assert.Equal(strMd5, strRecordMd5);
        }

        [Fact]
        public void DoDir_DoesNotRecordATextureThatFailedToConvert()
        {
            string strTex = Path.Combine(m_strTree, "data", "source", "item", "junk.dds");
            Directory.CreateDirectory(Path.GetDirectoryName(strTex));
            // Plain text, so reading its DDS header fails.
            File.WriteAllText(strTex, "not a dds");

            new SplitterConsole().DoDir(m_strCache, m_strTree, false, false);

            string strRecordMd5, strFormat;
            SplitterConsole.m_SQLiteManager.QueryFileMD5AndFormat(strTex, out strRecordMd5, out strFormat);
            // An empty hash from the query means no record was written for the failed texture.
            Assert.Equal("", strRecordMd5);
            Assert.Contains("error DXTexGetDDSInfo:" + strTex, File.ReadAllText(@".\log.txt"));
        }

        [Fact]
        public void FileMD5_HashesAFileThatIsHeldOpenForReadingAndFailsOnAMissingOne()
        {
            File.WriteAllText("a.txt", "abc");
            // While this handle shares read access only, FileMD5 has to open the file read-only to
            // succeed.
            using (new FileStream("a.txt", FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // This is the well-known MD5 of "abc", in lowercase hex.
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", FileHash.FileMD5("a.txt"));
            }
            // A missing file throws instead of yielding an empty hash.
            Assert.Throws<FileNotFoundException>(() => FileHash.FileMD5("missing.txt"));
        }

        [Fact]
        public void DoDir_CacheOnlyWritesIntoTheCacheAlone()
        {
            string strItem = Path.Combine(m_strTree, "data", "source", "item");
            string strTex = Path.Combine(strItem, "t.dds");
            byte[] original = MakeDds(strTex, "DXT1", 256, 256, 9);

            // The cacheOnly flag is the third argument; the split goes to the cache alone.
            Assert.True(new SplitterConsole().DoDir(m_strCache, m_strTree, true, false));

            Assert.Equal(new[] { strTex }, Directory.GetFiles(m_strTree, "*", SearchOption.AllDirectories));
            Assert.Equal(original, File.ReadAllBytes(strTex));
            // The cache folder is named by the MD5 of the untouched texture.
            AssertSplit(Path.Combine(m_strCache, FileHash.FileMD5(strTex)));

            // not recorded: a normal split then splits the folder, from the cache
            new SplitterConsole().DoDir(m_strCache, m_strTree, false, false);
            AssertSplit(strItem);
        }

        [Fact]
        public void DoDir_WithAListFileCopiesFromTheClientToThePackAndSplitsThere()
        {
            string strPath = @"data\source\maps\m1\baked";
            // With a list, the texture is read from this fixed client tree, a plain file name
            // under Mono.
            MakeDds(Path.Combine(@"F:\J3_head\sword3-products\trunk\client", strPath, "t.dds"), "DXT1", 256, 256, 9);
            // List lines are relative paths with forward slashes, stored in GB2312.
            File.WriteAllText("list.txt", "data/source/maps/m1/baked/t.dds\r\n", m_gb2312);

            Assert.True(new SplitterConsole().DoDir(m_strCache, "list.txt", false, false));

            // The split lands in the fixed pack tree, not in the client tree it was read from.
            AssertSplit(Path.Combine(@"F:\PAK_v4\pakv4_tools\JX3Tool\client", strPath));
            string[] lines = ReadLines(@"F:\PAK_v4\pakv4_tools\JX3Tool\client\appendRemove.txt");
            // The list of added files gets a level file's relative path and its "_0" twin, in that
            // order.
            Assert.Equal(2, lines.Length);
            Assert.StartsWith(Path.Combine(strPath, "t.hdd"), lines[0]);
            Assert.Equal(lines[0] + "_0", lines[1]);
        }
    }
}
