/*
 * DoShaderList reads a tab-separated shader list whose columns are static macro index, dynamic
 * macro bitmask, light mode, definition name and md5. It writes the rows back out with a readable
 * name added after each numeric macro column. StaticMacroToString indexes a name table directly.
 * DynamicMacroToString walks the 32 bits of the mask and names each set bit through
 * _DynamicMacroBitToString. The native imports, DoExe and the locked LOG helper are declared
 * alongside these methods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;	
using System.Diagnostics;
using System.Threading;

namespace SplitToHDDDS
{
	public class TestShaderListAnalyze
	{
		/// <summary>
		/// Worker parameter bundle with the same shape as the one in TestToCrnAndDDS; its This
		/// field is typed as that class.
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
		static int THREAD_NUM = 8;
		static FileInfo[]		m_files = null;
		static string			m_LogFile = ".\\log.txt";			
		static object			m_oLockLog = new object();
		public static List<ManualResetEvent> m_lsManualEvents;
		/// <summary>
		/// Indexes a 32-entry table rebuilt on every call, so valid inputs run from 0 to 31; for
		/// example, 2 returns "Terrain". A larger value throws IndexOutOfRangeException, and that
		/// exception ends DoShaderList.
		/// </summary>
		public static string StaticMacroToString(uint eMacro)
		{
			return new string[] { 
				"Mesh",   // Mesh
				"Skin_Mesh",
				"Terrain",
				"Foliage",
				"Fractured_Mesh",
				"SpeedTree",
				"SpeedTree_Billboard",
				"Fluid_Surfaces",
				"Morph_Target",
				"Particle_Sprites",
				"Instance",
				"Static_Lighting",
				"Lens_Flare",
				"PostRender",
				"SharedShader",
				"Preview",
				"Apex_Destruction_VTF_Skin",
				"Apex_Destruction_Skin",
				"Apex_Destruction_Static",
				"Apex_Clothing",
				"Ocean",
				"OceanEx",
				"NormalWater",
				"NormalWaterEx",
				"Grass_Instance",
				"PreBakeMesh",
				"Mesh_Instance",
				"FoliageDX9_Instance",
				"Decal",
				"River",
				"Voxelization",
				"STATIC_COUNT"
			}[eMacro];
		}

		/// <summary>
		/// Looks up a 23-entry table, so 0 to 22 return a name and any larger index returns "(n/a)"
		/// instead of throwing.
		/// </summary>
		public static string _DynamicMacroBitToString(uint nBit)
		{
			string[] g_szMacroNames = 
			{ 
				"Null", // NULL
				"NormalMap",
				"ShadowMap",
				"Fog",
				"TwoSide(del)",
				"UseTessellation",
				"WaterWave",
				"WaterRipple(del)",
				"BlendShape",
				"Texcoord1",
				"Texcoord2",
				"Texcoord3",
				"MatRender_Low(del)",
				"MatRender_Medium(del)",
				"DecalMode(del)",
				"ParticleMesh(del)",
				"SimplifyLighting",
				"ClientObject",
				"TerrainBakerUsage",
				"SkipConvermap",
				"RemappingColor",
				"MainPlayer",
				"Envprobes"
			}; 
			if (nBit < g_szMacroNames.Length)
				return g_szMacroNames[nBit];
			return "(n/a)";
		}

		/// <summary>
		/// Bit i is named through table index i+1, so the "Null" entry is never reached and bit 0
		/// reads as "NormalMap". For example, key 5 sets bits 0 and 2 and yields "NormalMap | Fog |
		/// " with a trailing separator. Key 0 yields an empty string, and bits 22 to 31 each add
		/// "(n/a) | ".
		/// </summary>
		public static string DynamicMacroToString(uint dwDynamicMacroKey)
		{
			string s = "";
			for (uint i = 0; i < 32; i++)
			{
				uint mask = (1u << (int)i);
				if ((dwDynamicMacroKey & mask) != 0)
				{
					s += _DynamicMacroBitToString(i+1);
					s += " | ";
				}
			}

			return s;
		}

		public static bool DoShaderList()
		{
			
			using (StreamWriter writer1 = new StreamWriter(           
				@"F:\J3_head\sword3-products\trunk\client\bin64\ShaderListUpload\ShaderList_md5_dynmacro.txt",  
				false,
				Encoding.GetEncoding("gb2312")))
			{
				// The header names the seven columns in the same order as the Format string below.
				writer1.WriteLine("eMacro\teMacroName\tdwDynamicMacroKey\tDynMacroName\teLightMode\tDefName\tmd5");

				using (StreamReader reader = new StreamReader(
					@"F:\J3_head\sword3-products\trunk\client\bin64\ShaderListUpload\ShaderList_md5.txt",
					Encoding.GetEncoding("gb2312")))
				{
					// Skips the input header. Reading stops at end of file or at the first blank
					// line.
					string strLine = reader.ReadLine();
					strLine = reader.ReadLine();
					while (!string.IsNullOrEmpty(strLine))
					{
						string[] columns = strLine.Split(new char[] { '\t' });
						// Rows with fewer than five tab-separated columns are dropped without any
						// message.
						if (columns.Length >= 5)
						{
							// A non-numeric or negative value makes Convert throw, which ends the
							// method. The using blocks still flush the rows written so far.
							uint eMacro = Convert.ToUInt32(columns[0]);
							uint dwDynamicMacroKey = Convert.ToUInt32(columns[1]);
							uint eLightMode = Convert.ToUInt32(columns[2]);
							string defName = columns[3];
							string md5 = columns[4];

							// For example, the input row "2\t5\t0\tdef\tabc" becomes
							// "2\tTerrain\t5\tNormalMap | Fog | \t0\tdef\tabc".
							string s = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", 
								eMacro, StaticMacroToString(eMacro),
								dwDynamicMacroKey, DynamicMacroToString(dwDynamicMacroKey),
								eLightMode, defName, md5);

							writer1.WriteLine(s);
						}
						strLine = reader.ReadLine();
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Runs a child process synchronously with no window, logs its exit line, and reports
		/// success only when the exit code is 0.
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
			// All callers share one lock, so appends to the same relative log file never overlap.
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
