/*
 * Stand-in for mpeg2lib.dll, the MPEG-2 file reader that MPEG2FileInformation (Wellenor.Common)
 * calls, built as libmpeg2lib.so for Mono on Linux. The DLL exports C++ decorated names
 * ("?OpenMPEG2File@@YGHPAD_J1@Z", ...); the GNU linker takes "@@" in a name for a symbol version,
 * so the functions here have their plain names and Wellenor.Common.dll.config maps the decorated
 * names to them (dllentry).
 * OpenMPEG2File finds the first video sequence header (00 00 01 B3) in the given part of the
 * file and reads its frame size, frame rate and display aspect ratio; GetMPEG2FrameInfo hands
 * them out. Only the calls that MPEG2FileInformation makes are here.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#if defined(__i386__)
#define WINAPI __attribute__((stdcall))
#else
#define WINAPI
#endif

#define EXPORT __attribute__((visibility("default")))

typedef struct {
    int32_t Width;
    int32_t Height;
    double FrameRate;
    double AspectRatio;
} TVideoFrameInfo;

static FILE *mpeg_file;
static TVideoFrameInfo frame_info;

/* frame_rate_code 1..8 of ISO/IEC 13818-2 */
static const double frame_rates[] = { 0, 24000.0 / 1001, 24, 25, 30000.0 / 1001, 30, 50, 60000.0 / 1001, 60 };

/* void CloseMPEG2File(void) */
EXPORT void WINAPI CloseMPEG2File(void)
{
    if (mpeg_file) fclose(mpeg_file);
    mpeg_file = NULL;
}

/* int OpenMPEG2File(char *file, __int64 offset, __int64 size): size -1 is to the end of the
   file. Returns 1 when a sequence header was read, else 0 and the file is not kept open. */
EXPORT int32_t WINAPI OpenMPEG2File(const char *name, int64_t offset, int64_t size)
{
    uint32_t code = 0xFFFFFFFF;
    unsigned char h[4];
    int c, aspect;
    CloseMPEG2File();
    memset(&frame_info, 0, sizeof frame_info);
    mpeg_file = fopen(name, "rb");
    if (!mpeg_file) return 0;
    if (fseeko(mpeg_file, offset, SEEK_SET) != 0) {
        CloseMPEG2File();
        return 0;
    }
    while ((size < 0 || size-- > 0) && (c = getc(mpeg_file)) != EOF) {
        code = code << 8 | (uint32_t)c;
        if (code != 0x000001B3) continue;
        if (fread(h, 1, 4, mpeg_file) != 4) break;
        /* horizontal_size 12 bits, vertical_size 12 bits, aspect_ratio_information 4 bits,
           frame_rate_code 4 bits */
        frame_info.Width = h[0] << 4 | h[1] >> 4;
        frame_info.Height = (h[1] & 0x0F) << 8 | h[2];
        frame_info.FrameRate = (h[3] & 0x0F) <= 8 ? frame_rates[h[3] & 0x0F] : 0;
        aspect = h[3] >> 4;
        /* 1: square samples, so the frame's own shape; 2: 4:3; 3: 16:9; 4: 2.21:1 */
        frame_info.AspectRatio = aspect == 1 && frame_info.Height ? (double)frame_info.Width / frame_info.Height
            : aspect == 2 ? 4.0 / 3 : aspect == 3 ? 16.0 / 9 : aspect == 4 ? 2.21 : 0;
        return 1;
    }
    CloseMPEG2File();
    return 0;
}

/* void GetMPEG2FrameInfo(TVideoFrameInfo *): the frame of the file opened last, zeros if none. */
EXPORT void WINAPI GetMPEG2FrameInfo(TVideoFrameInfo *info)
{
    *info = frame_info;
}
