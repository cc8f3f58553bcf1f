/*
 * Stand-in for the Windows DLL functions that NorveRo imports (kernel32, winmm, user32 and
 * gdi32), for the 32-bit x86 Mono on Linux. It is not Windows: it does the same work with the
 * C library, X11 and libgdiplus. NorveRo.dll.config maps the Windows DLL names to this library.
 *
 * A device context here is a libgdiplus Graphics, as Mono's Graphics.GetHdc() hands out: the
 * Graphics itself, marked busy by GdipGetDC until GdipReleaseDC.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <time.h>
#include <sched.h>
#include <stdio.h>
#include <sys/mman.h>
#include <unistd.h>

typedef void GpGraphics;
typedef void GpBitmap;

extern int GdipGetDC(GpGraphics *graphics, void **hdc);
extern int GdipReleaseDC(GpGraphics *graphics, void *hdc);
extern int GdipDeleteGraphics(GpGraphics *graphics);
extern int GdipCreateFromXDrawable_linux(unsigned long drawable, void *display, GpGraphics **graphics);
extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, GpBitmap **bitmap);
extern int GdipDrawImageRectRectI(GpGraphics *graphics, GpBitmap *image, int dstx, int dsty, int dstwidth, int dstheight,
                                  int srcx, int srcy, int srcwidth, int srcheight, int srcUnit,
                                  void *imageAttributes, void *callback, void *callbackData);
extern int GdipDisposeImage(GpBitmap *image);
extern void *XOpenDisplay(const char *name);
extern int XFlush(void *display);

#define PixelFormat32bppRGB 0x00022009
#define UnitPixel 2

/* kernel32: a monotonic counter in nanoseconds, so its frequency is 10^9 ticks a second. */
int QueryPerformanceCounter(int64_t *count)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}

/* kernel32: Sleep(0) gives up the rest of the time slice. */
void Sleep(uint32_t milliseconds)
{
    struct timespec wait = { milliseconds / 1000, (long)(milliseconds % 1000) * 1000000 };
    if (milliseconds == 0)
        sched_yield();
    else
        nanosleep(&wait, NULL);
}

/* kernel32: the Windows page protections and their mprotect rights. */
static const struct { uint32_t windows; int prot; } protections[] = {
    { 0x01, PROT_NONE }, { 0x02, PROT_READ }, { 0x04, PROT_READ | PROT_WRITE }, { 0x10, PROT_EXEC },
    { 0x20, PROT_READ | PROT_EXEC }, { 0x40, PROT_READ | PROT_WRITE | PROT_EXEC } };

/* kernel32: every page holding a byte of the range gets the new protection; the old one, that of
 * the first page, is read from /proc/self/maps. */
int VirtualProtect(void *address, size_t size, uint32_t newProtect, uint32_t *oldProtect)
{
    unsigned long page = (unsigned long)sysconf(_SC_PAGESIZE), first = (unsigned long)address & ~(page - 1);
    unsigned long start, end;
    char line[512], rights[5];
    int i, old = -1, prot = -1;
    FILE *maps = fopen("/proc/self/maps", "r");
    while (maps && fgets(line, sizeof line, maps))
        if (sscanf(line, "%lx-%lx %4s", &start, &end, rights) == 3 && first >= start && first < end)
            old = (rights[0] == 'r' ? PROT_READ : 0) | (rights[1] == 'w' ? PROT_WRITE : 0) | (rights[2] == 'x' ? PROT_EXEC : 0);
    if (maps)
        fclose(maps);
    for (i = 0; i < (int)(sizeof protections / sizeof protections[0]); i++) {
        if (protections[i].windows == newProtect)
            prot = protections[i].prot;
        if (protections[i].prot == old)
            *oldProtect = protections[i].windows;
    }
    if (prot < 0 || mprotect((void *)first, (unsigned long)address + size - first, prot) != 0)
        return 0;
    return 1;
}

/* winmm: Linux timers need no period to be raised; TIMERR_NOERROR. */
uint32_t timeBeginPeriod(uint32_t period)
{
    return 0;
}

uint32_t timeEndPeriod(uint32_t period)
{
    return 0;
}

static void *display;

/* user32: Mono's Control.Handle is the X11 window; its device draws on that window. */
void *GetDC(unsigned long window)
{
    GpGraphics *graphics = NULL;
    void *hdc;
    if (!display)
        display = XOpenDisplay(NULL);
    if (!display || GdipCreateFromXDrawable_linux(window, display, &graphics) != 0)
        return NULL;
    GdipGetDC(graphics, &hdc);
    return graphics;
}

int ReleaseDC(unsigned long window, void *hdc)
{
    if (!hdc)
        return 0;
    GdipReleaseDC(hdc, hdc);
    GdipDeleteGraphics(hdc);
    XFlush(display);
    return 1;
}

typedef struct {
    int32_t biSize, biWidth, biHeight;
    int16_t biPlanes, biBitCount;
    int32_t biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
} __attribute__((packed)) BITMAPINFOHEADER;

/*
 * gdi32: draws the 32-bit, top-down DIB rows onto the device. As Windows does, ySrc is counted
 * from the bottom of the DIB, and the source rectangle is clipped to the DIB with the destination
 * moved to match. Returns the number of scan lines drawn.
 */
int SetDIBitsToDevice(void *hdc, int xDest, int yDest, int width, int height, int xSrc, int ySrc,
                      int startScan, int lines, void *bits, BITMAPINFOHEADER *info, int colorUse)
{
    int dibWidth = info->biWidth, dibHeight = info->biHeight < 0 ? -info->biHeight : info->biHeight;
    int top = dibHeight - ySrc - height;
    GpBitmap *bitmap;
    void *busy;
    if (!hdc || info->biBitCount != 32)
        return 0;
    if (xSrc < 0) { xDest -= xSrc; width += xSrc; xSrc = 0; }
    if (top < 0) { yDest -= top; height += top; top = 0; }
    if (xSrc + width > dibWidth) width = dibWidth - xSrc;
    if (top + height > dibHeight) height = dibHeight - top;
    if (width < 1 || height < 1)
        return 0;
    if (GdipCreateBitmapFromScan0(dibWidth, dibHeight, dibWidth * 4, PixelFormat32bppRGB, bits, &bitmap) != 0)
        return 0;
    GdipReleaseDC(hdc, hdc);
    GdipDrawImageRectRectI(hdc, bitmap, xDest, yDest, width, height, xSrc, top, width, height, UnitPixel, NULL, NULL, NULL);
    GdipGetDC(hdc, &busy);
    GdipDisposeImage(bitmap);
    return height;
}
