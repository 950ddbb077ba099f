/*
 * Part of the replacements for the native gli and KTX libraries (see gli.c and ../ktx/ktx.c):
 * bytes per texel block and block width/height for the gli format numbering, which for 1 to 184
 * is also the VkFormat numbering that KTX files use.
 */
#pragma once

/* Bytes per block and block width/height of a gli format (the numbering of Gli.Format). */
static inline int format_info(int f, int *bw, int *bh)
{
    static const int astc[14][2] = {{4,4},{5,4},{5,5},{6,5},{6,6},{8,5},{8,6},{8,8},{10,5},{10,6},{10,8},{10,10},{12,10},{12,12}};
    *bw = 1; *bh = 1;
    if (f == 1) return 1;
    if (f <= 8) return 2;
    if (f <= 15) return 1;
    if (f <= 22) return 2;
    if (f <= 36) return 3;
    if (f <= 69) return 4;
    if (f <= 76) return 2;
    if (f <= 83) return 4;
    if (f <= 90) return 6;
    if (f <= 97) return 8;
    if (f <= 100) return 4;
    if (f <= 103) return 8;
    if (f <= 106) return 12;
    if (f <= 109) return 16;
    if (f <= 112) return 8;
    if (f <= 115) return 16;
    if (f <= 118) return 24;
    if (f <= 121) return 32;
    if (f <= 123) return 4;
    if (f == 124) return 2;
    if (f <= 126) return 4;
    if (f == 127) return 1;
    if (f == 128) return 3;
    if (f == 129) return 4;
    if (f == 130) return 8;
    *bw = 4; *bh = 4;
    if (f <= 134) return 8;
    if (f <= 138) return 16;
    if (f <= 140) return 8;
    if (f <= 146) return 16;
    if (f <= 150) return 8;
    if (f <= 152) return 16;
    if (f <= 154) return 8;
    if (f <= 156) return 16;
    if (f <= 184) { *bw = astc[(f - 157) / 2][0]; *bh = astc[(f - 157) / 2][1]; return 16; }
    if (f <= 192) { *bw = ((f - 185) / 2) % 2 ? 16 : 8; *bh = 8; return 32; }
    if (f <= 196) { *bw = f <= 194 ? 4 : 8; return 8; }
    if (f <= 198) return 8;
    if (f <= 200) return 16;
    *bw = 1; *bh = 1;
    if (f <= 202) return 1;
    if (f <= 205) return 2;
    if (f == 206) return 4;
    if (f <= 208) return 4;
    return 1;
}

