/*
 * Stand-in for DXTexWrap.dll, the Windows wrapper of DirectXTex and the crunch encoder.
 * Built into libDXTexWrap.so beside SplitToHDDDS.exe, where Mono finds it for DllImport("DXTexWrap.dll").
 * Only the functions that the program calls. It reads and writes DDS files itself; it neither
 * crunches nor resamples: a save takes the existing mip levels of its input, as they are.
 * JPEG and TGA go through ImageMagick's MagickWand.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <wand/MagickWand.h>

typedef struct
{
    uint64_t width, height, depth, arraySize, mipLevels;
    uint32_t miscFlags, miscFlags2;
    int32_t format;
    int32_t dimension;
} TexMetadata;

typedef struct
{
    unsigned char *data;
    long size;
    long dataOffset;      /* first level */
    uint32_t width, height, mips, format, bitCount;
    int is3DOrCube;
} DDSFile;

static uint32_t rd32(const unsigned char *p)
{
    return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24);
}

static void wr32(unsigned char *p, uint32_t v)
{
    p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24;
}

static uint32_t FourCC(const char *s)
{
    return rd32((const unsigned char *)s);
}

/* bytes of one block for block-compressed DXGI formats, else 0 */
static int BlockBytes(uint32_t fmt)
{
    if ((fmt >= 70 && fmt <= 72) || (fmt >= 79 && fmt <= 81))
        return 8;
    if ((fmt >= 73 && fmt <= 78) || (fmt >= 82 && fmt <= 84) || (fmt >= 94 && fmt <= 99))
        return 16;
    return 0;
}

static long LevelSize(const DDSFile *dds, uint32_t w, uint32_t h)
{
    int nBlock = BlockBytes(dds->format);
    if (nBlock)
        return (long)((w + 3) / 4) * ((h + 3) / 4) * nBlock;
    return (long)w * h * (dds->bitCount ? dds->bitCount / 8 : 4);
}

static void CloseDDS(DDSFile *dds)
{
    free(dds->data);
    dds->data = NULL;
}

/* reads the whole file and its header; 1 on success */
static int OpenDDS(const char *file, DDSFile *dds)
{
    memset(dds, 0, sizeof(*dds));
    FILE *f = fopen(file, "rb");
    if (!f)
        return 0;
    fseek(f, 0, SEEK_END);
    dds->size = ftell(f);
    fseek(f, 0, SEEK_SET);
    dds->data = malloc(dds->size > 0 ? dds->size : 1);
    int ok = dds->data && fread(dds->data, 1, dds->size, f) == (size_t)dds->size;
    fclose(f);
    const unsigned char *h = dds->data;
    if (!ok || dds->size < 128 || memcmp(h, "DDS ", 4) != 0)
    {
        CloseDDS(dds);
        return 0;
    }

    dds->height = rd32(h + 12);
    dds->width = rd32(h + 16);
    dds->mips = rd32(h + 28) ? rd32(h + 28) : 1;
    dds->bitCount = rd32(h + 88);
    dds->dataOffset = 128;
    uint32_t fourCC = rd32(h + 84);
    uint32_t caps2 = rd32(h + 112);
    dds->is3DOrCube = (caps2 & 0x200) || (caps2 & 0x200000);

    if ((rd32(h + 80) & 0x4) && fourCC == FourCC("DX10"))
    {
        if (dds->size < 148)
        {
            CloseDDS(dds);
            return 0;
        }
        dds->format = rd32(h + 128);
        dds->is3DOrCube = rd32(h + 132) == 4 || (rd32(h + 136) & 0x4);
        dds->dataOffset = 148;
    }
    else if (rd32(h + 80) & 0x4)
    {
        if (fourCC == FourCC("DXT1")) dds->format = 71;
        else if (fourCC == FourCC("DXT3")) dds->format = 74;
        else if (fourCC == FourCC("DXT5")) dds->format = 77;
        else if (fourCC == FourCC("ATI1")) dds->format = 80;
        else if (fourCC == FourCC("ATI2")) dds->format = 83;
    }
    else if (dds->bitCount == 32)
    {
        dds->format = rd32(h + 92) == 0xff ? 28 : 87;
    }
    return 1;
}

int DXTexGetDDSInfo(const char *strDDSFile, uint32_t *nFormat, uint32_t *nMipmaps, uint32_t *nWidth, uint32_t *nHeight)
{
    DDSFile dds;
    if (!OpenDDS(strDDSFile, &dds))
        return 0;
    *nFormat = dds.format;
    *nMipmaps = dds.mips;
    *nWidth = dds.width;
    *nHeight = dds.height;
    CloseDDS(&dds);
    return 1;
}

int DXTexGetDDSMetaData(const char *strDDSFile, TexMetadata *metaData)
{
    DDSFile dds;
    if (!OpenDDS(strDDSFile, &dds))
        return 0;
    memset(metaData, 0, sizeof(*metaData));
    metaData->width = dds.width;
    metaData->height = dds.height;
    metaData->depth = 1;
    metaData->arraySize = 1;
    metaData->mipLevels = dds.mips;
    metaData->format = dds.format;
    metaData->dimension = 3;  /* TEX_DIMENSION_TEXTURE2D */
    CloseDDS(&dds);
    return 1;
}

int DXTexIs3D_or_Cube(const char *strInDDSFile)
{
    DDSFile dds;
    if (!OpenDDS(strInDDSFile, &dds))
        return 0;
    int result = dds.is3DOrCube ? 1 : 0;
    CloseDDS(&dds);
    return result;
}

int FormatAsNormal(const char *strDDSFile, int eFormat)
{
    if (eFormat == -1)
    {
        DDSFile dds;
        if (!OpenDDS(strDDSFile, &dds))
            return 0;
        eFormat = dds.format;
        CloseDDS(&dds);
    }
    return eFormat >= 82 && eFormat <= 84;
}

int DXTexIsDxt1_or_Dxt1a(const char *strDDSFile)
{
    DDSFile dds;
    if (!OpenDDS(strDDSFile, &dds))
        return 0;
    int result = dds.format >= 70 && dds.format <= 72;
    CloseDDS(&dds);
    return result;
}

/* true when the share of transparent texels of the top level is at most fRatioTolerable */
int DXTexIsAlmostAllOpaqueDxt1(const char *strDDSFile, float fRatioTolerable)
{
    DDSFile dds;
    if (!OpenDDS(strDDSFile, &dds))
        return 0;
    long nTransparent = 0;
    long nTexels = (long)dds.width * dds.height;
    if (BlockBytes(dds.format) == 8 && dds.format <= 72 && dds.dataOffset + LevelSize(&dds, dds.width, dds.height) <= dds.size)
    {
        const unsigned char *block = dds.data + dds.dataOffset;
        for (uint32_t by = 0; by < dds.height; by += 4)
        {
            for (uint32_t bx = 0; bx < dds.width; bx += 4, block += 8)
            {
                /* 3-colour block: index 3 is transparent */
                if ((block[0] | (block[1] << 8)) > (block[2] | (block[3] << 8)))
                    continue;
                uint32_t indices = rd32(block + 4);
                for (int t = 0; t < 16; t++)
                {
                    if (bx + t % 4 < dds.width && by + t / 4 < dds.height && ((indices >> (2 * t)) & 3) == 3)
                        nTransparent++;
                }
            }
        }
    }
    CloseDDS(&dds);
    return nTexels == 0 || (double)nTransparent / nTexels <= fRatioTolerable;
}

/* writes the levels whose larger side lies in [nMinSize, nMaxSize]; 0 when none does */
int DXTexSaveAsUsingMips(const char *strInDDSFile, const char *strOutJMipFile, uint32_t nFlag, uint32_t nMinSize, uint32_t nMaxSize, int bCrunch, int nCrunchQuality)
{
    DDSFile dds;
    if (!OpenDDS(strInDDSFile, &dds))
        return 0;
    long nOffset = dds.dataOffset, nFirst = -1, nEnd = 0;
    uint32_t w = dds.width, h = dds.height, nFirstW = 0, nFirstH = 0, nCount = 0;
    for (uint32_t i = 0; i < dds.mips; i++)
    {
        long nSize = LevelSize(&dds, w, h);
        if (nOffset + nSize > dds.size)
            break;
        uint32_t nSide = w > h ? w : h;
        if (nSide >= nMinSize && nSide <= nMaxSize)
        {
            if (nFirst < 0)
            {
                nFirst = nOffset;
                nFirstW = w;
                nFirstH = h;
            }
            nCount++;
            nEnd = nOffset + nSize;
        }
        nOffset += nSize;
        w = w > 1 ? w / 2 : 1;
        h = h > 1 ? h / 2 : 1;
    }

    int result = 0;
    FILE *f = nCount ? fopen(strOutJMipFile, "wb") : NULL;
    if (f)
    {
        unsigned char *header = dds.data;
        wr32(header + 12, nFirstH);
        wr32(header + 16, nFirstW);
        wr32(header + 20, BlockBytes(dds.format) ? (uint32_t)LevelSize(&dds, nFirstW, nFirstH) : nFirstW * (dds.bitCount ? dds.bitCount / 8 : 4));
        wr32(header + 28, nCount);
        result = fwrite(header, 1, dds.dataOffset, f) == (size_t)dds.dataOffset
            && fwrite(header + nFirst, 1, nEnd - nFirst, f) == (size_t)(nEnd - nFirst);
        result = (fclose(f) == 0) && result;
    }
    CloseDDS(&dds);
    return result;
}

int DXTexSaveAs(const char *strDDSFile, const char *strOutputFile, uint32_t nFlag, uint32_t nMinSize, uint32_t nMaxSize, int bCrunch, int nCrunchQuality)
{
    return DXTexSaveAsUsingMips(strDDSFile, strOutputFile, nFlag, nMinSize, nMaxSize, bCrunch, nCrunchQuality);
}

/* the top level's colour as JPEG, its alpha as a grey TGA */
int DXTexSaveDDSToJpgAndAlpha(const char *strDDSFile, const char *strOutputJpg, const char *strOutputTga)
{
    MagickWandGenesis();
    MagickWand *wand = NewMagickWand();
    int result = MagickReadImage(wand, strDDSFile) == MagickTrue;
    if (result)
    {
        MagickSetFirstIterator(wand);
        MagickWand *alpha = CloneMagickWand(wand);
        MagickSetImageAlphaChannel(wand, DeactivateAlphaChannel);
        MagickSetImageFormat(wand, "JPEG");
        result = MagickWriteImage(wand, strOutputJpg) == MagickTrue;
        MagickSetImageAlphaChannel(alpha, ExtractAlphaChannel);
        MagickSetImageType(alpha, GrayscaleType);
        MagickSetImageFormat(alpha, "TGA");
        result = MagickWriteImage(alpha, strOutputTga) == MagickTrue && result;
        DestroyMagickWand(alpha);
    }
    DestroyMagickWand(wand);
    return result;
}
