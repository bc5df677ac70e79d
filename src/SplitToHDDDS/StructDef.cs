using System;

namespace SplitToHDDDS
{
	//--------------------------------------------------------------------------------
	//--------------------------------------------------------------------------------	
	public struct TexMetadata
	{
		public ulong width;
		public ulong height;      // Should be 1 for 1D textures
		public ulong depth;      // Should be 1 for 1D or 2D textures
		public ulong arraySize;  // For cubemap, this is a multiple of 6
		public ulong mipLevels;
		public uint miscFlags;
		public uint miscFlags2;
		public Int32 format;
		public int  dimension;
	};
}
