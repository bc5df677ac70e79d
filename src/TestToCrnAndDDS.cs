/*
 * Do reads a root directory from the first line of a config file, lists every .dds file below it
 * into the static m_files, and queues THREAD_NUM pool work items. Each ThreadDoOne takes every
 * THREAD_NUM-th file from its own start index and runs crunch to produce a .crn file. When
 * bBackToDDS is set, it runs crunch a second time to decode that .crn back into a .dds. Each
 * worker then signals its own ManualResetEvent, and Do blocks until all of them are set.
 * ConvertNotExistFilesToTxt and MergeDxcDdsList are separate list utilities that share none of
 * this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;	
using System.Diagnostics;
using System.Threading;
using System.Collections;

namespace SplitToHDDDS
{
	public class TestToCrnAndDDS
	{
		/// <summary>
		/// Boxed into the object argument of QueueUserWorkItem and unboxed in ThreadDoOne.
		/// </summary>
		public struct ThreadParam
		{
			public TestToCrnAndDDS This;
			public ManualResetEvent mrEvent;
			public int index;
		};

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
		/// <summary>
		/// Sets both the number of workers and the stride each worker uses through m_files, so
		/// every file is visited exactly once for any positive value.
		/// </summary>
		static int THREAD_NUM = 8;
		/// <summary>
		/// Filled by Do before any worker starts and only read afterwards. Because it is static,
		/// two overlapping Do calls would share it.
		/// </summary>
		static FileInfo[]		m_files = null;
		static string			m_LogFile = ".\\log.txt";			
		static object			m_oLockLog = new object();
		public static List<ManualResetEvent> m_lsManualEvents;

		/// <summary>
		/// 将NotExistFilesAnalyze的结果转换成TXT，以备从dbfile_verify里面查询这个文件的顶级文件
		/// </summary>
		public static void ConvertNotExistFilesToTxt()
		{
			// For each CRLF-separated line that contains "data/" and, after that point, " from ",
			// this keeps the text from "data/" up to " from " and swaps the extension after the
			// last dot for ".dds". For example, "x data/a/b.tga from y" becomes "data/a/b.dds".
			// Lines that fail any of these checks are skipped.
			using(StreamReader reader = new StreamReader("C:\\Users\\user1\\Desktop\\不存在的虚拟包文件.txt", 
				System.Text.Encoding.GetEncoding("UTF-8")))
			{
				using (StreamWriter writer = new StreamWriter(
					@"F:\PAK_v4\pakv4_tools\JX3Tool\client\diff.txt",
                    false,
                    Encoding.GetEncoding("gb2312")))
				{
					string strAll = reader.ReadToEnd();
	                // Splits only on CRLF, so a file with LF-only line endings is treated as a
	                // single line.
	                var strArr = strAll.Split( new string[]{ "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
					foreach(string s in strArr)
					{
						string s1 = "";
						int idx = s.IndexOf("data/");
						if(idx >= 0)
						{
							s1 = s.Substring(idx);
							int idx1 = s1.IndexOf(" from ");
							if(idx1 >= 0)
							{
								s1 = s1.Substring(0, idx1);
								int idx2 = s1.LastIndexOf('.');
								if(idx2 >= 0)
								{
									s1 = s1.Substring(0, idx2);
									s1 += ".dds";
									writer.WriteLine(s1);
								}
							}							
						}
					}
				}
			}
		}

		public bool MergeDxcDdsList()
		{			
			// Used as a set: only the keys matter, which collapses duplicate lines from both
			// inputs.
			Hashtable hsFile = new Hashtable();
			using(StreamReader reader = new StreamReader("F:\\J3_head\\sword3-products\\trunk\\client\\fuck_file_do.txt",
				System.Text.Encoding.GetEncoding("gb2312")))
			{
				string strAll = reader.ReadToEnd();

				var strArr = strAll.Split( new string[]{ "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
				
				foreach(string s in strArr)
				{
					if(!hsFile.ContainsKey(s))
						hsFile[s] = true;
				}
			}		
			
			// Every line of the first file is kept. From this list, only lines that contain
			// "\maps_source\" and end in ".dds" are added, and both checks are case-sensitive.
			using(StreamReader reader = new StreamReader(
					Properties.Settings.Default.MapSourceListFile,
					System.Text.Encoding.GetEncoding("gb2312")))
			{
				string strAll = reader.ReadToEnd();

				var strArr = strAll.Split( new string[]{ "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

				foreach(string s in strArr)
				{
					if(s.Contains("\\maps_source\\") && s.EndsWith(".dds") && !hsFile.ContainsKey(s))
					{
						hsFile[s] = true;
					}
				}
			}

			ArrayList lsKeys = new ArrayList(hsFile.Keys);

			// ArrayList.Sort uses the default string comparer, which is culture-sensitive, so the
			// output is a sorted union with no duplicate lines.
			lsKeys.Sort();

			using(StreamWriter writer = new StreamWriter(
				@"F:\J3_head\sword3-products\trunk\client\fuck_file_do_new.txt",
				false,
				System.Text.Encoding.GetEncoding("gb2312")))
			{
				for (int i = 0; i < lsKeys.Count; i++)
				{
					string s = lsKeys[i].ToString();
					writer.WriteLine(s);
				}
			}

			return true;
		}

		public bool Do()
		{
			string strDir = "";

			using (StreamReader reader = new StreamReader(@".\SplitToHDDDS.config", System.Text.Encoding.GetEncoding("gb2312")))
			{
				// Uses the first non-empty line as the root directory. An empty config file makes
				// the [0] index throw.
				strDir = reader.ReadToEnd().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)[0];
			}

			DirectoryInfo		crnDir = new DirectoryInfo(strDir);
			// With a three-character extension, Windows GetFiles also matches longer extensions
			// that begin the same way, such as ".ddsx".
			m_files = crnDir.GetFiles("*" + EXT_NAME, SearchOption.AllDirectories);

			m_lsManualEvents = new List<ManualResetEvent>();

			// Each work item gets its own event, created unsignaled, so Do can tell when every
			// worker has finished.
			for (int i = 0; i < THREAD_NUM; i++)
			{
				var tempEvent = new ManualResetEvent(false);
				m_lsManualEvents.Add(tempEvent);

				ThreadParam param;
				param.This = this;
				param.mrEvent = tempEvent;
				param.index = i;

				ThreadPool.QueueUserWorkItem(ThreadDoOne, param);
			}

			WaitHandle[] waitHanldeList = m_lsManualEvents.ToArray();
			// WaitAll accepts at most 64 handles, so THREAD_NUM must stay at or below 64.
			WaitHandle.WaitAll(waitHanldeList);

			// Clears the static list so a later call starts with no stale events.
			m_lsManualEvents.Clear();
			Console.WriteLine("SplitterConsole: Finished!");
			return true;
		}

		public bool DoOneImage(int threadIndex, string strImage)
		{
			LOG(threadIndex + ", " + strImage);

			// Drops the extension by length, so "a\b.dds" becomes "a\b.crn". This assumes the name
			// ends in EXT_NAME.
			string strCrn = strImage.Substring(0, strImage.Length - EXT_NAME.Length) + ".crn";

			// Each worker runs its own copy of crunch from a folder named after its thread index,
			// relative to the working directory, for example "3\crunch_x64.exe".
			string strCrnExe = threadIndex.ToString() + @"\crunch_x64.exe";
			// With quality 0, this produces -quality 0 -file "a\b.dds" -out "a\b.crn".
			string strArgument = string.Format("-quality {0} -file \"{1}\" -out \"{2}\"", CRN_QUALITY, strImage, strCrn);
			// DoExe logs the exit status, but this method returns true whatever the result.
			DoExe(strCrnExe, strArgument);

			if (bBackToDDS)
			{
				// When the path contains no other ".crn", this gives back the original input path,
				// so the decoded result is written over the source .dds.
				string strDdsTest = strCrn.Replace(".crn", ".dds");
				strArgument = string.Format("-file \"{0}\" -out \"{1}\"", strCrn, strDdsTest);
				DoExe(strCrnExe, strArgument);
			}

			return true;
		}

		private void ThreadDoOne(object obj)
		{
			ThreadParam param = (ThreadParam)obj;

			int index = param.index;
			// With 8 workers, worker 3 handles indexes 3, 11, 19 and so on, so no two workers ever
			// touch the same file.
			while (index < m_files.Length)
			{
				string strImage = m_files[index].FullName;
				try
				{
					DoOneImage(param.index, strImage);
				}
				catch (Exception e)
				{
					// Catching per file keeps the loop going, so one bad image does not stop the
					// rest and the event still gets set.
					LOG(string.Format("[error] {0} : {1}", strImage, e.ToString()));
				}

				index = index + THREAD_NUM;
			}

			// This must run after the loop. If a worker never reached it, WaitAll in Do would
			// block forever.
			param.mrEvent.Set(); // total finished
		}

		/// <summary>
		/// Blocks the calling worker until crunch exits, which is what keeps each worker's two
		/// crunch runs in order.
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
			// Workers log concurrently, so the lock keeps each line whole in both the console and
			// the log file.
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
