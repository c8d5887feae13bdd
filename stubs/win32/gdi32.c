/* Stand-in for gdi32.dll: 32-bit DIB sections whose pixels (BGRA, premultiplied where the program
   says so) lie below 4 GB, because the program casts the pointer to Int32; memory DCs; and copying
   or alpha blending between DCs. A window DC (GetDC in user32: WINDOW_DC | window) reads and
   writes the window's pixels with XGetImage and XPutImage (24-bit TrueColor, 0xRRGGBB). Bitmap and
   DC handles index a table from 0x10000; handle 0x10000 is the 1x1 bitmap a new memory DC holds. */
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include "x11.h"

typedef struct { uint32_t Size; int32_t Width, Height; uint16_t Planes, BitCount; uint32_t Compression, SizeImage; int32_t XPels, YPels; uint32_t ClrUsed, ClrImportant; } BITMAPINFOHEADER;
typedef struct { int32_t Type, Width, Height, WidthBytes; uint16_t Planes, BitsPixel; void *Bits; BITMAPINFOHEADER Header; uint32_t Bitfields[3]; intptr_t Section; uint32_t Offset; } DIBSECTION;
typedef struct { uint8_t Op, Flags, SourceConstantAlpha, AlphaFormat; } BLENDFUNCTION;

/* Kind 1 is a bitmap (Height < 0: top-down rows), kind 2 a memory DC with a bitmap selected. */
typedef struct { int Kind, Width, Height; uint32_t *Bits; intptr_t Selected; } OBJECT;

#define FIRST 0x10000
#define SLOTS 65536
static uint32_t StockPixel;
static OBJECT Stock = { 1, 1, 1, &StockPixel, 0 };
static OBJECT *Objects[SLOTS];
static pthread_mutex_t TableMutex = PTHREAD_MUTEX_INITIALIZER;

static intptr_t Add(OBJECT *O)
{
    pthread_mutex_lock(&TableMutex);
    int I = 1;
    while (I < SLOTS && Objects[I]) I++;
    if (I < SLOTS) Objects[I] = O;
    pthread_mutex_unlock(&TableMutex);
    if (I < SLOTS) return FIRST + I;
    free(O);
    return 0;
}

static OBJECT *Get(intptr_t H, int Kind)
{
    OBJECT *O = H == FIRST ? &Stock : H > FIRST && H < FIRST + SLOTS ? Objects[H - FIRST] : NULL;
    return O && O->Kind == Kind ? O : NULL;
}

static void Remove(intptr_t H)
{
    pthread_mutex_lock(&TableMutex);
    free(Objects[H - FIRST]);
    Objects[H - FIRST] = NULL;
    pthread_mutex_unlock(&TableMutex);
}

intptr_t CreateDIBSection(intptr_t Dc, const BITMAPINFOHEADER *Info, uint32_t Usage, void **Bits, intptr_t Section, uint32_t Offset)
{
    *Bits = NULL;
    if (Info->BitCount != 32 || Info->Width <= 0 || Info->Height == 0) return 0;
    size_t Size = (size_t)Info->Width * abs(Info->Height) * 4;
    void *P = mmap(NULL, Size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
    if (P == MAP_FAILED) return 0;
    OBJECT *O = malloc(sizeof *O);
    *O = (OBJECT){ 1, Info->Width, Info->Height, P, 0 };
    intptr_t H = Add(O);
    if (H) *Bits = P;
    else munmap(P, Size);
    return H;
}

intptr_t CreateCompatibleDC(intptr_t Dc)
{
    OBJECT *O = malloc(sizeof *O);
    *O = (OBJECT){ 2, 0, 0, NULL, FIRST };
    return Add(O);
}

/* Selects a bitmap into a memory DC and returns the one it held. */
intptr_t SelectObject(intptr_t Dc, intptr_t Object)
{
    OBJECT *D = Get(Dc, 2);
    if (!D || !Get(Object, 1)) return 0;
    intptr_t Old = D->Selected;
    D->Selected = Object;
    return Old;
}

int DeleteDC(intptr_t Dc)
{
    if (!Get(Dc, 2)) return 0;
    Remove(Dc);
    return 1;
}

int DeleteObject(intptr_t Object)
{
    OBJECT *O = Get(Object, 1);
    if (!O) return 0;
    if (O == &Stock) return 1;
    munmap(O->Bits, (size_t)O->Width * abs(O->Height) * 4);
    Remove(Object);
    return 1;
}

int GetObject(intptr_t Object, int Size, DIBSECTION *Out)
{
    OBJECT *O = Get(Object, 1);
    if (!O || Size < 24) return 0;
    DIBSECTION D = { 0, O->Width, abs(O->Height), O->Width * 4, 1, 32, O->Bits, { 40, O->Width, O->Height, 1, 32, 0, O->Width * abs(O->Height) * 4, 0, 0, 0, 0 }, { 0 }, 0, 0 };
    Size = Size < (int)sizeof D ? 24 : (int)sizeof D;
    memcpy(Out, &D, Size);
    return Size;
}

/* Horizontal and vertical DPI (LOGPIXELSX 88, LOGPIXELSY 90) as Mono's own drawing takes them:
   the Xft.dpi resource, else 96. */
int GetDeviceCaps(intptr_t Dc, int Index)
{
    int Dpi = 96;
    if (Index != 88 && Index != 90) return 0;
    if (XEnter())
    {
        char *Value = XGetDefault(Dpy, "Xft", "dpi");
        if (Value && atoi(Value) > 0) Dpi = atoi(Value);
        XLeave();
    }
    return Dpi;
}

/* The bitmap pixels of a memory DC, or NULL. */
static OBJECT *Surface(intptr_t Dc)
{
    OBJECT *D = Get(Dc, 2);
    return D ? Get(D->Selected, 1) : NULL;
}

/* Row Y (0 = top) of a bitmap. */
static uint32_t *Row(OBJECT *B, int Y)
{
    return B->Bits + (size_t)(B->Height > 0 ? B->Height - 1 - Y : Y) * B->Width;
}

/* Clips the rectangle X, Y, W, H (in Pixels' W-wide top-down grid) to 0..Width x 0..Height. */
static int Clip(int *X, int *Y, int *W, int *H, int *Sx, int *Sy, int Width, int Height)
{
    if (*X < 0) { *W += *X; *Sx -= *X; *X = 0; }
    if (*Y < 0) { *H += *Y; *Sy -= *Y; *Y = 0; }
    if (*X + *W > Width) *W = Width - *X;
    if (*Y + *H > Height) *H = Height - *Y;
    return *W > 0 && *H > 0;
}

/* Reads W x H pixels at X, Y of a DC into a top-down buffer (outside: 0); NULL for no such DC. */
static uint32_t *Read(intptr_t Dc, int X, int Y, int W, int H)
{
    uint32_t *Pixels = calloc((size_t)W * H + 1, 4);
    int Sx = 0, Sy = 0, Cw = W, Ch = H;
    OBJECT *B = Surface(Dc);
    if (B && Clip(&X, &Y, &Cw, &Ch, &Sx, &Sy, B->Width, abs(B->Height)))
        for (int R = 0; R < Ch; R++) memcpy(Pixels + (size_t)(Sy + R) * W + Sx, Row(B, Y + R) + X, Cw * 4);
    else if (!B && (Dc & WINDOW_DC) && XEnter())
    {
        XWindowAttributes A;
        XImage *I = NULL;
        if (XGetWindowAttributes(Dpy, (Window)(Dc & 0xFFFFFFFF), &A) && Clip(&X, &Y, &Cw, &Ch, &Sx, &Sy, A.width, A.height))
            I = XGetImage(Dpy, (Window)(Dc & 0xFFFFFFFF), X, Y, Cw, Ch, AllPlanes, ZPixmap);
        for (int R = 0; I && R < Ch; R++)
            for (int C = 0; C < Cw; C++) Pixels[(size_t)(Sy + R) * W + Sx + C] = 0xFF000000 | XGetPixel(I, C, R);
        if (I) XDestroyImage(I);
        XLeave();
    }
    else if (!B)
    {
        free(Pixels);
        return NULL;
    }
    return Pixels;
}

/* Writes a top-down W x H buffer at X, Y of a DC. */
static int Write(intptr_t Dc, int X, int Y, int W, int H, uint32_t *Pixels)
{
    int Sx = 0, Sy = 0, Cw = W, Ch = H, Ok = 0;
    OBJECT *B = Surface(Dc);
    if (B)
    {
        if (Clip(&X, &Y, &Cw, &Ch, &Sx, &Sy, B->Width, abs(B->Height)))
            for (int R = 0; R < Ch; R++) memcpy(Row(B, Y + R) + X, Pixels + (size_t)(Sy + R) * W + Sx, Cw * 4);
        return 1;
    }
    if ((Dc & WINDOW_DC) && XEnter())
    {
        XImage *I = XCreateImage(Dpy, DefaultVisual(Dpy, DefaultScreen(Dpy)), 24, ZPixmap, 0, (char *)Pixels, W, H, 32, W * 4);
        XPutImage(Dpy, (Window)(Dc & 0xFFFFFFFF), DefaultGC(Dpy, DefaultScreen(Dpy)), I, 0, 0, X, Y, W, H);
        I->data = NULL;
        XDestroyImage(I);
        Ok = XLeave();
    }
    return Ok;
}

/* Copies (Blend NULL) or blends source pixels, scaled to the destination size, onto it. */
static int Transfer(intptr_t Dst, int X, int Y, int W, int H, intptr_t Src, int Sx, int Sy, int Sw, int Sh, const BLENDFUNCTION *Blend)
{
    if (W <= 0 || H <= 0 || Sw <= 0 || Sh <= 0) return 0;
    uint32_t *S = Read(Src, Sx, Sy, Sw, Sh), *D = Blend ? Read(Dst, X, Y, W, H) : calloc((size_t)W * H + 1, 4);
    int Ok = S && D;
    for (int R = 0; Ok && R < H; R++)
        for (int C = 0; C < W; C++)
        {
            uint32_t P = S[(size_t)(R * Sh / H) * Sw + C * Sw / W], *Q = &D[(size_t)R * W + C];
            if (!Blend)
            {
                *Q = P;
                continue;
            }
            /* AC_SRC_OVER; with AC_SRC_ALPHA the source is premultiplied and brings its own alpha. */
            unsigned Ca = Blend->SourceConstantAlpha, Sa = Blend->AlphaFormat & 1 ? (P >> 24) * Ca / 255 : Ca, Out = 0;
            for (int Shift = 0; Shift < 32; Shift += 8)
            {
                unsigned Sc = (P >> Shift & 255) * Ca / 255, Dc = *Q >> Shift & 255;
                unsigned V = Sc + (Dc * (255 - Sa) + 127) / 255;
                Out |= (V > 255 ? 255 : V) << Shift;
            }
            *Q = Out;
        }
    if (Ok) Ok = Write(Dst, X, Y, W, H, D);
    free(S);
    free(D);
    return Ok;
}

/* Every raster operation copies. */
int BitBlt(intptr_t Dst, int X, int Y, int W, int H, intptr_t Src, int Sx, int Sy, uint32_t Rop)
{
    return Transfer(Dst, X, Y, W, H, Src, Sx, Sy, W, H, NULL);
}

int GdiAlphaBlend(intptr_t Dst, int X, int Y, int W, int H, intptr_t Src, int Sx, int Sy, int Sw, int Sh, BLENDFUNCTION Blend)
{
    return Transfer(Dst, X, Y, W, H, Src, Sx, Sy, Sw, Sh, &Blend);
}
