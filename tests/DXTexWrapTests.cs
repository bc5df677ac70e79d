/*
 * Tests the jobs that read DDS files through the native texture wrapper and the crunch tool. Each
 * test works in a fresh folder from WorkDir, where the Windows paths the code uses become plain
 * file names. Each test builds its DDS inputs with MakeDds. It then runs one job and checks the
 * output files by their header bytes, their pixels or the report lines.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace SplitToHDDDS.Tests
{
    // The jobs that run through DXTexWrap.dll and crunch_x64.exe (their stand-ins in stubs/ under Mono)
    public class DXTexWrapTests : WorkDir
    {
        [Fact]
        public void DoJpg_WritesTheColourAsJpegAndTheAlphaAsTgaAndFailsOnAMissingDds()
        {
            // With strFourCC null, MakeDds writes 32-bit BGRA, so the pattern 0,0,255,0x80 is one
            // texel with B 0, G 0, R 255, A 0x80, repeated over all 8 x 8 texels.
            MakeDds("a.dds", null, 8, 8, 1, new byte[] { 0, 0, 255, 0x80 });  // red, half transparent

            Assert.True(new SplitterConsole().DoJpg("a.dds", "a.jpg", "a.tga"));

            // FF D8 FF is the JPEG start-of-image marker followed by the first segment marker.
            Assert.Equal(new byte[] { 0xff, 0xd8, 0xff }, File.ReadAllBytes("a.jpg").Take(3));
            using (Bitmap bmp = new Bitmap("a.jpg"))
            {
                // JPEG is lossy, so the centre texel is only checked to be near pure red.
                Color c = bmp.GetPixel(4, 4);
                Assert.True(c.R > 240 && c.G < 16 && c.B < 16, c.ToString());
            }
            // a grey TGA (image type 3), 8 x 8, 8 bits a texel, each the alpha
            byte[] tga = File.ReadAllBytes("a.tga");
            // TGA header: byte 2 is the image type, bytes 12 to 15 are width and height as
            // little-endian 16-bit values (8, 0 and 8, 0), byte 16 is bits per pixel.
            Assert.Equal(new byte[] { 3, 8, 0, 8, 0, 8 }, new[] { tga[2], tga[12], tga[13], tga[14], tga[15], tga[16] });
            // Pixel data begins after the 18-byte header plus the image ID, whose length is byte
            // 0; all 64 texels must carry the alpha 0x80.
            Assert.Equal(Enumerable.Repeat((byte)0x80, 64), tga.Skip(18 + tga[0]).Take(64));

            // A missing source is reported by returning false, not by throwing.
            Assert.False(new SplitterConsole().DoJpg("missing.dds", "m.jpg", "m.tga"));
        }

        [Fact]
        public void TestFindAllDxt1aBC5_ReportsTransparentDxt1AndBC5()
        {
            // The job searches this fixed folder; MakeDdsIn joins it to m_strDir, so under Mono it
            // lies inside the working folder.
            string strSource = @"F:\J3_head\sword3-products\trunk\client\data\source";
            // DXT1 blocks: colour0 <= colour1 is the 3-colour mode, where index 3 is transparent
            string strDxt1a = MakeDdsIn(strSource, "dxt1a.dds", "DXT1", new byte[] { 0, 0, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff });
            // Here colour0 = 0xFFFF > colour1 = 0x0000, the 4-colour mode, so index 3 is an opaque
            // colour and the file is not reported.
            MakeDdsIn(strSource, "opaque.dds", "DXT1", new byte[] { 0xff, 0xff, 0, 0, 0xff, 0xff, 0xff, 0xff });
            // ATI2 is the FourCC of BC5; placing it in a subfolder checks that the search
            // recurses.
            string strBC5 = MakeDdsIn(Path.Combine(strSource, "sub"), "normal.dds", "ATI2", null);
            // DXT5 is neither DXT1 nor BC5, so it must appear in neither report.
            MakeDdsIn(strSource, "dxt5.dds", "DXT5", null);

            Assert.True(TestFindAllDxt1aBC5.Do());

            // Each report must hold exactly the one matching full path, so the opaque DXT1 and the
            // DXT5 are left out.
            Assert.Equal(new[] { strDxt1a }, ReadLines(@"C:\Users\devuser\Desktop\_report_dxt1a_0_001f.txt"));
            Assert.Equal(new[] { strBC5 }, ReadLines(@"C:\Users\devuser\Desktop\_report_bc5_bc6.txt"));
        }

        private string MakeDdsIn(string strDir, string strName, string strFourCC, byte[] pattern)
        {
            string strFile = Path.Combine(m_strDir, strDir, strName);
            // 16 x 16 with 5 mips gives levels 16, 8, 4, 2 and 1 px, i.e. 16, 4, 1, 1 and 1
            // blocks.
            MakeDds(strFile, strFourCC, 16, 16, 5, pattern);
            return strFile;
        }

        [Fact]
        public void TestToCrnAndDDS_CrunchesEachDdsOfTheConfiguredFolderAndBack()
        {
            // as the build lays them beside the exe: Mono looks up "N\crunch_x64.exe" as written and runs N/crunch_x64.exe
            for (int i = 0; i < 8; i++)
            {
                string strCrunch = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, i.ToString(), "crunch_x64.exe");
                Directory.CreateDirectory(i.ToString());
                File.Copy(strCrunch, Path.Combine(i.ToString(), "crunch_x64.exe"));
                // On Unix a backslash is an ordinary name character, so this creates a file
                // literally named "N\crunch_x64.exe" beside the folder copy, covering both ways
                // the name can be looked up.
                File.Copy(strCrunch, i + @"\crunch_x64.exe");
            }
            // The config's first line names the folder whose DDS files are crunched; its
            // subfolders are included, as b.dds shows.
            File.WriteAllText(@".\SplitToHDDDS.config", Path.Combine(m_strDir, "tex") + "\r\n");
            byte[] a = MakeDds(Path.Combine("tex", "a.dds"), "DXT5", 16, 16, 5);
            byte[] b = MakeDds(Path.Combine("tex", "sub", "b.dds"), "DXT1", 8, 8, 4);

            Assert.True(new TestToCrnAndDDS().Do());

            Assert.Equal(a, File.ReadAllBytes(Path.Combine("tex", "a.crn")));
            Assert.Equal(b, File.ReadAllBytes(Path.Combine("tex", "sub", "b.crn")));
            string strLog = File.ReadAllText(@".\log.txt", m_gb2312);
            // Two textures, each converted to .crn and back to .dds, give four runs that must all
            // end with exit code 0.
            Assert.Equal(4, strLog.Split('\n').Count(s => s.StartsWith("exit:0 ")));
            // The reverse run must name the .crn as input and the .dds as output, with full quoted
            // paths.
            Assert.Contains(string.Format("-file \"{0}\" -out \"{1}\"", Path.Combine(m_strDir, "tex", "a.crn"), Path.Combine(m_strDir, "tex", "a.dds")), strLog);
        }
    }
}
