/*
 * Chooses between the window and a single console tool. With no arguments it runs Form1. Otherwise
 * the first argument names the tool. DoJpg also needs three paths after it. An unknown name prints
 * the usage line. So does DoJpg with any other number of arguments. Main returns void, so the
 * tools' own results never reach the exit code. Only an uncaught exception changes it.
 */
using System;
using System.Windows.Forms;

namespace SplitToHDDDS
{
    static class Program
    {
        /// <summary>
        /// 没有参数时打开主窗口; 一个参数时运行这个名字的工具
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                // Visual styles and the text rendering default must be set before the first window
                // is created, so they come before Application.Run.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
                return;
            }

            // Only args[0] picks the tool; any further arguments are ignored except by DoJpg.
            switch (args[0])
            {
                case "TestMapsBaked":
                    TestMapsBaked.Do();
                    break;
                case "TestShaderListAnalyze":
                    TestShaderListAnalyze.DoShaderList();
                    break;
                case "TestToCrnAndDDS":
                    new TestToCrnAndDDS().Do();
                    break;
                case "ConvertNotExistFilesToTxt":
                    TestToCrnAndDDS.ConvertNotExistFilesToTxt();
                    break;
                case "MergeDxcDdsList":
                    new TestToCrnAndDDS().MergeDxcDdsList();
                    break;
                case "TestFindAllDxt1aBC5":
                    TestFindAllDxt1aBC5.Do();
                    break;
                case "TestFindUnmatchHdd":
                    TestFindUnmatchHdd.Do();
                    break;
                // The when guard sends "DoJpg" with fewer or more than three paths to the default
                // branch, e.g. "DoJpg a.dds a.jpg" prints usage.
                case "DoJpg" when args.Length == 4:
                    new SplitterConsole().DoJpg(args[1], args[2], args[3]);
                    break;
                default:
                    Console.WriteLine("SplitToHDDDS.exe [TestMapsBaked | TestShaderListAnalyze | TestToCrnAndDDS | ConvertNotExistFilesToTxt | MergeDxcDdsList | TestFindAllDxt1aBC5 | TestFindUnmatchHdd | DoJpg a.dds a.jpg a.tga]");
                    break;
            }
        }
    }
}
