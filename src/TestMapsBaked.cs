/*
 * Do reads a tab-separated map table into a name-to-id lookup. For each name in a hard-coded list,
 * it resolves the map's id, looks in that map's baked subfolder, and gathers every .dds file under
 * it. It writes each file's path, starting at its "data\" segment, to a diff file. The native
 * imports, DoExe and the locked LOG helper are declared here, but Do itself reports only through a
 * message box and the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;	
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Windows.Forms;

namespace SplitToHDDDS
{
	public class TestMapsBaked
	{
		/// <summary>
		/// Bundles the owner, a completion event and a start index for a worker. Its This field is
		/// typed as TestToCrnAndDDS.
		/// </summary>
		public struct ThreadParam
		{
			public TestToCrnAndDDS This;
			public ManualResetEvent mrEvent;
			public int index;
		};

		/// <summary>
		/// Entry points in the native DXTexWrap.dll are bound on first call, so the DLL has to be
		/// loadable only when one of them is actually invoked.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("DXTexWrap.dll")]
		public static extern int		DXTexGetDDSInfo(String strDDSFile,
														ref uint		nFormat,
														ref uint		nMipmaps,
														ref uint		nWidth,
														ref uint		nHeight);

		[System.Runtime.InteropServices.DllImport("DXTexWrap.dll")]
		public static extern int		DXTexGetDDSMetaData(String strDDSFile, ref TexMetadata metaData);

		[System.Runtime.InteropServices.DllImport("DXTexWrap.dll")]
		public static extern int		DXTexGetCrnMetaData(String strCrnFile, ref TexMetadata metaData);

		[System.Runtime.InteropServices.DllImport("DXTexWrap.dll")]
		public static extern int		DXTexSaveAs(String strDDSFile,
													String strOutputFile,
													uint nFlag,
													uint nMinSize,
													uint nMaxSize,
													bool bCrunch,
													int nCrunchQuality);

		[System.Runtime.InteropServices.DllImport("DXTexWrap.dll")]
		public static extern int		DXTexSaveAsJMip(String strInDDSFile,
														String strOutJMipFile,
														int nQuality,
														bool bMipmap,
														float fScale);

		[System.Runtime.InteropServices.DllImport("DXTexWrap.dll")]
		public static extern int		DXTexSaveAsUsingMips(String strInDDSFile,
															 String strOutJMipFile,
															uint nFlag,
															uint nMinSize,
															uint nMaxSize,
															bool bCrunch,
															int nCrunchQuality);

		[System.Runtime.InteropServices.DllImport("DXTexWrap.dll")]
		public static extern int		DXTexIs3D_or_Cube(String strInDDSFile);

		[System.Runtime.InteropServices.DllImport("DXTexWrap.dll")]
		public static extern bool		FormatAsNormal(String strDDSFile, int eFormat);

		[System.Runtime.InteropServices.DllImport("DXTexWrap.dll")]
		public static extern bool		DXTexIsAllOpaqueDxt1(String strDDSFile);

		//-------------------------------------------------------------------------
		static string EXT_NAME = ".dds";
		static int CRN_QUALITY = 0;	// 颜色贴图压缩质量
		static bool bBackToDDS = true;
		static int THREAD_NUM = 8;
		static FileInfo[]		m_files = null;
		static string			m_LogFile = ".\\log.txt";			
		/// <summary>
		/// Serializes LOG so concurrent callers neither interleave console lines nor collide when
		/// opening the log file for append.
		/// </summary>
		static object			m_oLockLog = new object();
		public static List<ManualResetEvent> m_lsManualEvents;
		public static bool Do()
		{
			// Together with the 400-wide window below, this selects list positions nBeginIndex to
			// nBeginIndex+399, and positions past the end of the list are skipped. Raising it lets
			// a run resume partway through the list.
			int nBeginIndex = 0;
			
			// Name of the subfolder under each map's source directory that is scanned for
			// textures.
			string dirExtName = "baked";
			List<string> baked_maps = new List<string>(new string[] {
				"稻香村",
				"万花",
				"少林",
				"纯阳",
				"寇岛",
				"天策",
				"巴陵县",
				"南屏山",
				"龙门荒漠",
				"恶人谷",
				"瞿塘峡",
				"藏剑山庄",
				"经首道源岛",
				"蓬莱",
				"龙泉府",
				"洞天福地岛",
				"黑戈壁",
				"阴山大草原",
				"千岛湖",
				"长歌门",
				"五台山",
				"太原",
				"苍云",
				"丐帮",
				"马嵬驿",
				"长安·战乱",
				"洛阳·战乱",
				"明教",
				"枫华谷·战乱",
				"天策·战乱",
				"唐门",
				"成都",
				"霸刀山庄",
				"洛阳城",
				"挑战尘归海·巨冥湾",
				"英雄尘归海·巨冥湾",
				"尘归海·巨冥湾",
				"洞天福地岛",
				"帮会狼牙堡_辉天堑",
				"英雄狼牙堡·辉天堑",
				"狼牙堡·辉天堑",
				"云梦幽泽",
				"侠客岛",
				"昆仑",
				"五毒",
				"鲲鹏岛",
				"沧溟绝境",
				"侠影稻香",
				"龙门绝境·夜",
				"九寨沟",
				"梦回稻香",
			});

			// Maps the map name in column 3 to the id string in column 2. If a name repeats, the
			// later row overwrites the earlier one.
			Hashtable mapPathTable = new Hashtable();
			using (StreamReader reader = new StreamReader(
				@"F:\J3_head\sword3-products\trunk\client\settings\MapList.tab",
				Encoding.GetEncoding("gb2312")))
			{
				// The first read discards the header row. The loop then stops at end of file or at
				// the first empty line, so rows after a blank line are never read.
				string strLine = reader.ReadLine();
				strLine = reader.ReadLine();
				while (!string.IsNullOrEmpty(strLine))
				{
					string[] columns = strLine.Split(new char[] { '\t' });
					if (columns.Length >= 3)
					{
						// The first column must parse as an integer, or Convert throws
						// FormatException and Do stops.
						int id = Convert.ToInt32(columns[0]);
						string s_id = columns[1];
						string mapName = columns[2];
						mapPathTable[mapName] = s_id;
					}
					strLine = reader.ReadLine();
				}
			}

			// Opened with append set to false, so each run replaces the previous diff file.
			using (StreamWriter writer = new StreamWriter(           
				@"F:\PAK_v4\pakv4_tools\JX3Tool\client\diff.txt", 
				false,
				Encoding.GetEncoding("gb2312")))
			{
				for (int i = nBeginIndex; i < nBeginIndex + 400; i++)
				{
					if (i < baked_maps.Count)
					{
						string				mapHZ		= baked_maps[i];
						// A list name missing from the table makes the indexer return null, so
						// ToString throws and the whole run ends.
						string				id          = mapPathTable[mapHZ].ToString();

						string				strDir = string.Format(@"F:\J3_head\sword3-products\trunk\client\data\source\maps\{0}\{1}\", id, dirExtName);
						DirectoryInfo		crnDir = new DirectoryInfo(strDir);
						// A missing directory shows a modal message box that blocks until it is
						// dismissed, then moves on to the next map.
						if(!crnDir.Exists)
						{
							MessageBox.Show("dir not exists ! : " + strDir);
							continue;
						}
						FileInfo[]			srcFiles = crnDir.GetFiles("*.dds", SearchOption.AllDirectories);

						foreach (FileInfo file in srcFiles)
						{
							string s = file.FullName;
							// The first "data\" occurs in the fixed client path, so, for example,
							// ...\client\data\source\maps\12\baked\a.dds is written as
							// data\source\maps\12\baked\a.dds.
							int idx = s.IndexOf("data\\");
							string s1 = s.Substring(idx);
							writer.WriteLine(s1);
						}
					}
				}
			}

			Console.WriteLine("SplitterConsole: Finished!");
			return true;
		}

		/// <summary>
		/// Starts the executable directly, without the shell and with no window, blocks until it
		/// exits, and logs the exit code. It returns true only for exit code 0. Process.Start
		/// throws if the file cannot be started.
		/// </summary>
		private bool DoExe(string exePath, string strArgument)
		{
			ProcessStartInfo start = new ProcessStartInfo(exePath);
			start.Arguments = strArgument;
			start.RedirectStandardOutput = false;
			start.UseShellExecute = false;
			start.CreateNoWindow = true;

			Process p = Process.Start(start);
			p.WaitForExit();
			LOG("exit:" + p.ExitCode.ToString() + " " + exePath + " " + strArgument);

			return p.ExitCode == 0;
		}

		//------------------------------------------------------------------------
		static void LOG(string strErr)
		{
			// Echoes to the console and appends one line to the log file, reopening the file on
			// each call so every line is on disk before the lock is released.
			lock (m_oLockLog)
			{
				Console.WriteLine(strErr);
				using (StreamWriter writer = new StreamWriter(
					m_LogFile,
					true,
					Encoding.GetEncoding("gb2312")))
				{
					writer.WriteLine(strErr);
					writer.Close();
				}			
			}
		}
	}
}
