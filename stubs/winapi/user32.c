/* Stand-in for user32.dll under Mono on Linux (SendInput, MapVirtualKeyW): performs the
   Windows mouse and key input on the X display $DISPLAY through XTest. */
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

typedef struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; }; } INPUT;

static Display *dpy;
static int wheel;

static const uint16_t keys[][2] = {
  {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x10, XK_Shift_L}, {0x11, XK_Control_L},
  {0x12, XK_Alt_L}, {0x13, XK_Pause}, {0x14, XK_Caps_Lock}, {0x1B, XK_Escape}, {0x20, XK_space},
  {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up},
  {0x27, XK_Right}, {0x28, XK_Down}, {0x2C, XK_Print}, {0x2D, XK_Insert}, {0x2E, XK_Delete},
  {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0x5D, XK_Menu}, {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add},
  {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal}, {0x6F, XK_KP_Divide}, {0x90, XK_Num_Lock},
  {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L}, {0xA3, XK_Control_R},
  {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0xBA, XK_semicolon}, {0xBB, XK_equal}, {0xBC, XK_comma},
  {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash}, {0xC0, XK_grave}, {0xDB, XK_bracketleft},
  {0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe}};

static int open_display(void) { return dpy || (dpy = XOpenDisplay(NULL)); }

/* Windows sanal tuş kodu -> X tuş kodu (0: yok) */
static KeyCode keycode(unsigned vk)
{
  KeySym s = 0;
  if (vk >= 'A' && vk <= 'Z') s = XK_a + vk - 'A';
  else if (vk >= '0' && vk <= '9') s = XK_0 + vk - '0';
  else if (vk >= 0x60 && vk <= 0x69) s = XK_KP_0 + vk - 0x60;
  else if (vk >= 0x70 && vk <= 0x87) s = XK_F1 + vk - 0x70;
  else for (size_t i = 0; i < sizeof keys / sizeof *keys; i++) if (keys[i][0] == vk) s = keys[i][1];
  return s ? XKeysymToKeycode(dpy, s) : 0;
}

unsigned MapVirtualKeyW(unsigned code, unsigned type)
{
  /* MAPVK_VK_TO_VSC: X tuş kodu - 8 = evdev kodu = PC tarama kodu (ana tuşlar) */
  KeyCode k = type == 0 && open_display() ? keycode(code) : 0;
  return k ? k - 8 : 0;
}

unsigned SendInput(unsigned n, const INPUT *in, int size)
{
  unsigned done = 0;
  if (size != sizeof(INPUT) || !open_display()) return 0;
  for (; done < n; done++, in++) {
    if (in->type == 1) {  /* klavye */
      KeyCode k = keycode(in->ki.vk);
      if (!k) break;
      XTestFakeKeyEvent(dpy, k, !(in->ki.flags & 2), 0);
      continue;
    }
    uint32_t f = in->mi.flags;
    if (in->type != 0 || (f & 0x8001) == 1) break;  /* göreli hareket kullanılmıyor */
    if (f & 1) {  /* 0..65535 -> ekran pikseli */
      int scr = DefaultScreen(dpy);
      XTestFakeMotionEvent(dpy, -1, (int)((int64_t)in->mi.dx * DisplayWidth(dpy, scr) >> 16),
                           (int)((int64_t)in->mi.dy * DisplayHeight(dpy, scr) >> 16), 0);
    }
    /* LEFTDOWN 0x2, LEFTUP 0x4, RIGHTDOWN 0x8, RIGHTUP 0x10, MIDDLEDOWN 0x20, MIDDLEUP 0x40 */
    for (int i = 0; i < 6; i++)
      if (f & (2u << i)) XTestFakeButtonEvent(dpy, "\1\3\2"[i / 2], !(i & 1), 0);
    if (f & 0x800)  /* tekerlek: her 120 birim için düğme 4 (ileri) veya 5 (geri) */
      for (wheel += (int32_t)in->mi.data; wheel >= 120 || wheel <= -120; wheel -= wheel > 0 ? 120 : -120) {
        XTestFakeButtonEvent(dpy, wheel > 0 ? 4 : 5, True, 0);
        XTestFakeButtonEvent(dpy, wheel > 0 ? 4 : 5, False, 0);
      }
  }
  XSync(dpy, False);  /* olaylar işlendikten sonra dön */
  return done;
}
