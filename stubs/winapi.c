/* Stand-in for the Win32 calls NudgeLink makes, for Mono on Linux (X11):
 *   user32.dll   RegisterHotKey, UnregisterHotKey (Hotkeys.cs), ReleaseCapture, SendMessage (Frame.cs, Nudge.cs)
 *   kernel32.dll MoveFileEx (Shortcuts.cs, AppSettings.Save)
 * Built as libuser32.so (Mono finds user32 on LD_LIBRARY_PATH; kernel32 calls find MoveFileEx through LD_PRELOAD).
 * Build: gcc -shared -fPIC -O2 -o libuser32.so winapi.c -lX11 -lpthread   (stubs/mono-run does it when missing) */
#define _GNU_SOURCE /* renameat2, RENAME_NOREPLACE */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h> /* rename, renameat2 */
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* ---- user32: hotkeys ---- */

#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define MOD_NOREPEAT 0x4000
#define WM_HOTKEY 0x0312
#define MAX_KEYS 64

typedef struct { Window hwnd; int id; unsigned mods; KeyCode code; int down, norepeat; } Hotkey;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER; /* every Xlib call on `dpy` and the table */
static Display *dpy;
static Window root;
static Atom post_atom;
static unsigned numlock_mask;
static Hotkey keys[MAX_KEYS];
static int nkeys;
static int trapped; /* error code caught on our own connection, 0 = none */
static XErrorHandler previous_handler;

/* Mono's WinForms opens its own display: threads must be on before any Xlib call in the process. */
__attribute__((constructor)) static void init_threads(void) { XInitThreads(); }

/* The handler is process-wide, so errors of other connections (Mono's) go on to the handler they had. */
static int on_error(Display *d, XErrorEvent *e) {
    if (d == dpy) { if (!trapped) trapped = e->error_code; return 0; }
    return previous_handler ? previous_handler(d, e) : 0;
}
static void trap_begin(void) { XSync(dpy, False); trapped = 0; previous_handler = XSetErrorHandler(on_error); }
static int trap_end(void) { XSync(dpy, False); XSetErrorHandler(previous_handler); return trapped; }

/* Windows modifier bits to X masks. */
static unsigned x_mods(unsigned m) {
    return ((m & MOD_ALT) ? Mod1Mask : 0) | ((m & MOD_CONTROL) ? ControlMask : 0) |
           ((m & MOD_SHIFT) ? ShiftMask : 0);
}

/* Virtual-key codes the app allows: F1..F12, A..Z, 0..9. */
static KeySym vk_keysym(unsigned vk) {
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    return NoSymbol;
}

/* NumLock's modifier bit differs between keymaps, so look it up instead of assuming Mod2. */
static unsigned find_numlock(void) {
    KeyCode nl = XKeysymToKeycode(dpy, XK_Num_Lock);
    XModifierKeymap *map = XGetModifierMapping(dpy);
    unsigned mask = 0;
    for (int m = 0; map && nl && m < 8; m++)
        for (int k = 0; k < map->max_keypermod; k++)
            if (map->modifiermap[m * map->max_keypermod + k] == nl) mask = 1u << m;
    if (map) XFreeModifiermap(map);
    return mask;
}

/* A grab only matches the exact modifier state, so CapsLock and NumLock variants are grabbed too. */
static void variants(unsigned base, unsigned out[4]) {
    out[0] = base; out[1] = base | LockMask; out[2] = base | numlock_mask; out[3] = base | LockMask | numlock_mask;
}

static void post_hotkey(Hotkey *k) {
    XEvent ev; memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = k->hwnd;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)k->hwnd; /* Mono reads {hwnd, msg, wParam, lParam} from a post-message */
    ev.xclient.data.l[1] = WM_HOTKEY;
    ev.xclient.data.l[2] = k->id;
    ev.xclient.data.l[3] = 0;
    trap_begin(); /* a window already gone gives BadWindow: ignore it */
    XSendEvent(dpy, k->hwnd, False, NoEventMask, &ev);
    trap_end();
}

static void handle(XEvent *ev) {
    if (ev->type != KeyPress && ev->type != KeyRelease) return;
    /* CapsLock and NumLock do not count; the Win key (Mod4) does, so Win+Ctrl+A is not Ctrl+A */
    unsigned state = ev->xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
    for (int i = 0; i < nkeys; i++) {
        Hotkey *k = &keys[i];
        if (k->code != ev->xkey.keycode) continue;
        if (ev->type == KeyRelease) { k->down = 0; continue; }
        if (state != x_mods(k->mods)) continue;
        /* MOD_NOREPEAT: auto-repeat sends more presses without releases (detectable auto-repeat). */
        if (k->down && k->norepeat) continue;
        k->down = 1;
        post_hotkey(k);
    }
}

/* Waits for presses on our connection; the lock is held only while events are read, not while waiting. */
static void *event_loop(void *unused) {
    (void)unused;
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        pthread_mutex_lock(&lock);
        while (XPending(dpy)) { XEvent ev; XNextEvent(dpy, &ev); handle(&ev); }
        pthread_mutex_unlock(&lock);
        poll(&p, 1, 100); /* the timeout picks up events that XSync in a caller queued */
    }
    return NULL;
}

/* Opens our own connection once (caller holds the lock). */
static int ensure_display(void) {
    if (dpy) return 1;
    if (!(dpy = XOpenDisplay(NULL))) return 0;
    root = DefaultRootWindow(dpy);
    post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    numlock_mask = find_numlock();
    Bool supported;
    XkbSetDetectableAutoRepeat(dpy, True, &supported);
    pthread_t t;
    if (pthread_create(&t, NULL, event_loop, NULL) != 0) { XCloseDisplay(dpy); dpy = NULL; return 0; }
    pthread_detach(t);
    return 1;
}

int RegisterHotKey(void *hwnd, int id, unsigned modifiers, unsigned vk) {
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (!ensure_display() || nkeys == MAX_KEYS) goto done;
    KeySym sym = vk_keysym(vk);
    KeyCode code = sym == NoSymbol ? 0 : XKeysymToKeycode(dpy, sym);
    unsigned mods = modifiers & (MOD_ALT | MOD_CONTROL | MOD_SHIFT);
    if (!code) goto done;
    /* Refused like Windows: the same window and id twice, or a combination this process already holds. */
    for (int i = 0; i < nkeys; i++)
        if ((keys[i].hwnd == (Window)hwnd && keys[i].id == id) || (keys[i].code == code && keys[i].mods == mods)) goto done;
    unsigned v[4]; variants(x_mods(mods), v);
    trap_begin();
    for (int i = 0; i < 4; i++) XGrabKey(dpy, code, v[i], root, True, GrabModeAsync, GrabModeAsync);
    if (trap_end()) { /* BadAccess: another X client holds it; drop the variants we did get */
        trap_begin();
        for (int i = 0; i < 4; i++) XUngrabKey(dpy, code, v[i], root);
        trap_end();
        goto done;
    }
    keys[nkeys++] = (Hotkey){ (Window)hwnd, id, mods, code, 0, (modifiers & MOD_NOREPEAT) != 0 };
    ok = 1;
done:
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(void *hwnd, int id) {
    int ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; dpy && i < nkeys; i++) {
        if (keys[i].hwnd != (Window)hwnd || keys[i].id != id) continue;
        unsigned v[4]; variants(x_mods(keys[i].mods), v);
        trap_begin();
        for (int j = 0; j < 4; j++) XUngrabKey(dpy, keys[i].code, v[j], root);
        trap_end();
        keys[i] = keys[--nkeys];
        ok = 1;
        break;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Frame.cs drags a borderless window with these; here the drag simply does not happen. */
int ReleaseCapture(void) { return 0; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t w, intptr_t l) { (void)hwnd; (void)msg; (void)w; (void)l; return 0; }

/* ---- kernel32: MoveFileEx ---- */

#define MOVEFILE_REPLACE_EXISTING 1
#define MOVEFILE_WRITE_THROUGH 8

/* CharSet.Unicode strings arrive as UTF-16; Linux paths are UTF-8. Returns malloc'd text or NULL. */
static char *utf8(const uint16_t *s) {
    if (!s) return NULL;
    size_t n = 0; while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF) c = 0xFFFD; /* lone surrogate */
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* fsync the file and its folder so the rename itself is on disk (MOVEFILE_WRITE_THROUGH). */
static void sync_path(const char *path) {
    int fd = open(path, O_RDONLY);
    if (fd >= 0) { fsync(fd); close(fd); }
    char *dir = strdup(path), *slash = dir ? strrchr(dir, '/') : NULL;
    if (slash) { *(slash == dir ? slash + 1 : slash) = 0; if ((fd = open(dir, O_RDONLY | O_DIRECTORY)) >= 0) { fsync(fd); close(fd); } }
    free(dir);
}

int MoveFileEx(const uint16_t *source, const uint16_t *destination, int flags) {
    char *src = utf8(source), *dst = utf8(destination);
    int ok = 0;
    if (!src || !dst) { errno = EINVAL; goto done; }
    if (flags & MOVEFILE_WRITE_THROUGH) { int fd = open(src, O_RDONLY); if (fd >= 0) { fsync(fd); close(fd); } }
    if (flags & MOVEFILE_REPLACE_EXISTING) { if (rename(src, dst) != 0) goto done; }
    /* RENAME_NOREPLACE fails with EEXIST in the same step, so no other writer slips in between */
    else if (renameat2(AT_FDCWD, src, AT_FDCWD, dst, RENAME_NOREPLACE) != 0) {
        struct stat st; /* a file system without RENAME_NOREPLACE says EINVAL: check, then rename */
        if (errno != EINVAL) goto done;
        if (lstat(dst, &st) == 0) { errno = EEXIST; goto done; }
        if (rename(src, dst) != 0) goto done;
    }
    if (flags & MOVEFILE_WRITE_THROUGH) sync_path(dst);
    ok = 1;
done:
    free(src); free(dst);
    return ok;
}
/* Mono probes the W name first for CharSet.Unicode (measured: "Found as 'MoveFileExW'"). */
int MoveFileExW(const uint16_t *source, const uint16_t *destination, int flags) { return MoveFileEx(source, destination, flags); }
