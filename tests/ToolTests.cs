/*
 * Tests the console tools that Program starts by name. Each test writes its inputs at the fixed
 * Windows paths the tool uses, which under Mono are file names in the test's working folder. It
 * then runs the tool and reads its report back as GB2312 lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SplitToHDDDS.Tests
{
    public class ToolTests : WorkDir
    {
        [Fact]
        public void TestMapsBaked_ListsTheDdsOfEveryBakedMap()
        {
            // Every name gets a MapList.tab row "ID, m<ID>, name" and an empty baked folder, so
            // only folders with DDS files can yield lines.
            string[] maps = ("稻香村,万花,少林,纯阳,寇岛,天策,巴陵县,南屏山,龙门荒漠,恶人谷,瞿塘峡,藏剑山庄,经首道源岛,蓬莱,龙泉府,洞天福地岛,黑戈壁,"
                + "阴山大草原,千岛湖,长歌门,五台山,太原,苍云,丐帮,马嵬驿,长安·战乱,洛阳·战乱,明教,枫华谷·战乱,天策·战乱,唐门,成都,霸刀山庄,洛阳城,"
                + "挑战尘归海·巨冥湾,英雄尘归海·巨冥湾,尘归海·巨冥湾,帮会狼牙堡_辉天堑,英雄狼牙堡·辉天堑,狼牙堡·辉天堑,云梦幽泽,侠客岛,昆仑,五毒,鲲鹏岛,"
                + "沧溟绝境,侠影稻香,龙门绝境·夜,九寨沟,梦回稻香").Split(',');
            string strTab = "ID\tPath\tName\r\n";
            for (int i = 0; i < maps.Length; i++)
            {
                strTab += string.Format("{0}\tm{0}\t{1}\r\n", i, maps[i]);
                Directory.CreateDirectory(string.Format(@"F:\J3_head\sword3-products\trunk\client\data\source\maps\m{0}\baked\", i));
            }
            // Row 99 has no name column and must be passed over without error.
            strTab += "99\tm99\r\n"; // a row without a map name: passed over
            File.WriteAllText(@"F:\J3_head\sword3-products\trunk\client\settings\MapList.tab", strTab, m_gb2312);
            string strBaked = @"F:\J3_head\sword3-products\trunk\client\data\source\maps\m2\baked\";
            MakeDds(Path.Combine(strBaked, "sub", "a.dds"), "DXT1", 4, 4, 1);
            // Map 2 holds one DDS in a subfolder and one TGA; only the DDS is listed.
            File.WriteAllText(Path.Combine(strBaked, "b.tga"), "");

            Assert.True(TestMapsBaked.Do());

            // The line joins the relative baked path, which ends with a backslash, to
            // "/sub/a.dds", giving the mixed "\/" that the test pins as written.
            Assert.Equal(new[] { @"data\source\maps\m2\baked\/sub/a.dds" },
                ReadLines(@"F:\PAK_v4\pakv4_tools\JX3Tool\client\diff.txt"));
        }

        [Fact]
        public void TestShaderListAnalyze_NamesStaticAndDynamicMacros()
        {
            // Besides the header there are two full rows and the short row "7\t8", which must be
            // dropped.
            File.WriteAllText(@"F:\J3_head\sword3-products\trunk\client\bin64\ShaderListUpload\ShaderList_md5.txt",
                "eMacro\tdwDynamicMacroKey\teLightMode\tDefName\tmd5\r\n2\t5\t1\tTerrainDef\tabc\r\n7\t8\r\n0\t4194304\t0\tMeshDef\tdef\r\n", m_gb2312);

            Assert.True(TestShaderListAnalyze.DoShaderList());

            // Key 5 is bits 0 and 2, so two dynamic macro names follow, each ended by " | ";
            // 4194304 is bit 22 alone and gives "(n/a)".
            Assert.Equal(new[] {
                "eMacro\teMacroName\tdwDynamicMacroKey\tDynMacroName\teLightMode\tDefName\tmd5",
                "2\tTerrain\t5\tNormalMap | Fog | \t1\tTerrainDef\tabc",
                "0\tMesh\t4194304\t(n/a) | \t0\tMeshDef\tdef" },
                ReadLines(@"F:\J3_head\sword3-products\trunk\client\bin64\ShaderListUpload\ShaderList_md5_dynmacro.txt"));
        }

        [Fact]
        public void ConvertNotExistFilesToTxt_TurnsReportLinesIntoDdsPaths()
        {
            // Only lines with a path under data/ and an extension count: "nothing here" and
            // "noext" are dropped, and the extension becomes .dds.
            File.WriteAllText(@"C:\Users\user1\Desktop\不存在的虚拟包文件.txt",
                "missing data/source/item/a.tga from pack1\r\nnothing here\r\nmissing data/source/noext from pack2\r\ndata/ui/b.dds from pack3\r\n");

            TestToCrnAndDDS.ConvertNotExistFilesToTxt();

            // Lines without the "missing" prefix are still read, as b.dds shows.
            Assert.Equal(new[] { "data/source/item/a.dds", "data/ui/b.dds" }, ReadLines(@"F:\PAK_v4\pakv4_tools\JX3Tool\client\diff.txt"));
        }

        [Fact]
        public void TestFindUnmatchHdd_ReportsBrokenChains()
        {
            // a has all four files; b has no "_0" files; c has only its two .dds files and passes;
            // d has an .hdd1 but no .dds.
            File.WriteAllText(@"F:\PAK_v4\pakv4_tools\JX3Tool\billboard.txt",
                "a.dds\r\na.dds_0\r\na.hdd1\r\na.hdd1_0\r\nb.dds\r\nb.hdd1\r\nc.dds\r\nc.dds_0\r\nd.hdd1\r\n", m_gb2312);

            Assert.True(TestFindUnmatchHdd.Do());

            // The report order is not fixed, so the lines are sorted before comparing.
            Assert.Equal(new[] { "b.dds", "d.dds" }, ReadLines(@"F:\PAK_v4\pakv4_tools\JX3Tool\billboard_filtered.txt").OrderBy(s => s));
        }

        [Fact]
        public void MergeDxcDdsList_AddsMapSourceDdsOfTheListTheConfigNames()
        {
            File.WriteAllText(@"F:\J3_head\sword3-products\trunk\client\fuck_file_do.txt", "data\\b.dds\r\ndata\\a.tga\r\n", m_gb2312);
            // c.dds is added; d.tga is not a DDS, e.dds is outside maps_source, and b.dds is
            // already listed.
            File.WriteAllText("MapSourceResult_1.list", "data\\source\\maps_source\\c.dds\r\ndata\\source\\maps_source\\d.tga\r\ndata\\source\\other\\e.dds\r\ndata\\b.dds\r\n", m_gb2312);

            // the program as it is started, so that its SplitToHDDDS.exe.config names the list
            Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SplitToHDDDS.exe") + "\" MergeDxcDdsList") { UseShellExecute = false });
            p.WaitForExit();

            Assert.Equal(0, p.ExitCode);
            // The new list keeps the old lines and adds c.dds, with b.dds not repeated.
            Assert.Equal(new[] { "data\\a.tga", "data\\b.dds", "data\\source\\maps_source\\c.dds" },
                ReadLines(@"F:\J3_head\sword3-products\trunk\client\fuck_file_do_new.txt"));
        }
    }
}
