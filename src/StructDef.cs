/*
 * Declares the texture metadata record that the native DXTexWrap calls fill by reference, plus
 * named integer codes for block-compressed formats to compare against its format field.
 */
using System;

namespace SplitToHDDDS
{
	//--------------------------------------------------------------------------------
	//--------------------------------------------------------------------------------	
	public struct TexMetadata
	{
		/// <summary>
		/// The struct is passed by ref to native code with default sequential layout, so field
		/// order and sizes fix the memory the native side reads and writes; reordering fields or
		/// changing a type breaks the marshalling.
		/// </summary>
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

	//--------------------------------------------------------------------------------
	//--------------------------------------------------------------------------------	
	public static class DXGI_FORMAT
	{
		/// <summary>
		/// Values follow the DXGI_FORMAT enumeration numbering, so they compare directly with
		/// TexMetadata.format.
		/// </summary>
		public const Int32 BC5_TYPELESS = 82;
		public const Int32 BC5_UNORM = 83;
		public const Int32 BC5_SNORM = 84;
		public const Int32 BC6H_TYPELESS = 94;
		public const Int32 BC6H_UF16 = 95;
		public const Int32 BC6H_SF16 = 96;
		public const Int32 BC7_TYPELESS = 97;
		public const Int32 BC7_UNORM = 98;
		public const Int32 BC7_UNORM_SRGB = 99;
	};
}
