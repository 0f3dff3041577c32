/* Stand-in for the Windows API DLLs the Alarm calls (user32, shell32, kernel32, winmm, shcore,
 * dwmapi), for runs under Mono off Windows; BatteryChargeAlarm.exe.config maps those names here.
 * It answers as a Windows desktop at 96 DPI whose process has no package identity, keeps the
 * notification-area icons it is given, and prints each Shell_NotifyIcon and PlaySound call to
 * stderr so a run shows what the tray and the speaker got. Built by Alarm.csproj with gcc. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;
typedef void *HANDLE;

/* UTF-16 to UTF-8, newlines and quotes escaped so each call stays one line. */
static const char *u8(const WCHAR *s, size_t max, char *out, size_t outsize)
{
    size_t o = 0;
    for (size_t i = 0; s && i < max && s[i] && o + 5 < outsize; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < max && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c == '\n' || c == '"' || c == '\\') { out[o++] = '\\'; out[o++] = c == '\n' ? 'n' : (char)c; }
        else if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

static int wieq(const WCHAR *a, const WCHAR *b)
{
    for (;; a++, b++) {
        WCHAR x = *a >= 'a' && *a <= 'z' ? *a - 32 : *a, y = *b >= 'a' && *b <= 'z' ? *b - 32 : *b;
        if (x != y) return 0;
        if (!x) return 1;
    }
}

/* ---- user32 ------------------------------------------------------------------------------ */

/* Registered messages live in 0xC000..0xFFFF, one per name (case-insensitive), the same number
 * for the same name on every call and in every process, as the session's atom table gives. */
static WCHAR msgnames[64][256];
static int msgnums[64], nmsg;

int RegisterWindowMessageW(const WCHAR *name)
{
    if (!name || !name[0]) return 0;
    for (int i = 0; i < nmsg; i++) if (wieq(msgnames[i], name)) return msgnums[i];
    size_t n = 0;
    uint32_t h = 2166136261u;
    for (; name[n]; n++) h = (h ^ (name[n] >= 'a' && name[n] <= 'z' ? name[n] - 32 : name[n])) * 16777619u;
    if (n >= 256 || nmsg == 64) return 0;
    int num = 0xC000 + (int)(h % 0x4000);
    for (int i = 0; i < nmsg; i++) if (msgnums[i] == num) { num = 0xC000 + (num - 0xC000 + 1) % 0x4000; i = -1; }
    memcpy(msgnames[nmsg], name, (n + 1) * sizeof(WCHAR));
    msgnums[nmsg] = num;
    return msgnums[nmsg++];
}

/* No other program's windows are visible from here: no taskbar, no first instance. */
HANDLE FindWindowW(const WCHAR *cls, const WCHAR *title) { (void)cls; (void)title; return 0; }

BOOL PostMessageW(HANDLE hwnd, uint32_t msg, intptr_t wp, intptr_t lp) { (void)hwnd; (void)msg; (void)wp; (void)lp; return 1; }

/* Every window a handle can name here belongs to this process. */
uint32_t GetWindowThreadProcessId(HANDLE hwnd, uint32_t *pid)
{
    if (!hwnd) { if (pid) *pid = 0; return 0; }
    if (pid) *pid = (uint32_t)getpid();
    return (uint32_t)syscall(SYS_gettid);
}

BOOL AllowSetForegroundWindow(uint32_t pid) { (void)pid; return 1; }
BOOL SetForegroundWindow(HANDLE hwnd) { return hwnd != 0; }
BOOL DestroyIcon(HANDLE icon) { return icon != 0; }
BOOL SetWindowPos(HANDLE hwnd, HANDLE after, int x, int y, int cx, int cy, uint32_t flags)
{
    (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return hwnd != 0;
}

/* Each registration gets its own handle; unregistering one that was not handed out fails. */
static char powerslots[32];
HANDLE RegisterPowerSettingNotification(HANDLE recipient, const void *guid, uint32_t flags)
{
    (void)flags;
    if (!recipient || !guid) return 0;
    for (int i = 0; i < 32; i++) if (!powerslots[i]) { powerslots[i] = 1; return &powerslots[i]; }
    return 0;
}
BOOL UnregisterPowerSettingNotification(HANDLE h)
{
    char *p = h;
    if (p < powerslots || p >= powerslots + 32 || !*p) return 0;
    *p = 0;
    return 1;
}

uint32_t GetDpiForSystem(void) { return 96; }
uint32_t GetDpiForWindow(HANDLE hwnd) { return hwnd ? 96 : 0; }
int GetSystemMetricsForDpi(int index, uint32_t dpi)
{
    switch (index) {
    case 11: case 12: return (int)(32 * dpi / 96);   /* SM_CXICON, SM_CYICON */
    case 49: case 50: return (int)(16 * dpi / 96);   /* SM_CXSMICON, SM_CYSMICON */
    default: return 0;
    }
}

typedef struct { int32_t x, y; } POINT;
HANDLE MonitorFromPoint(POINT pt, uint32_t flags) { (void)pt; (void)flags; return (HANDLE)(intptr_t)0x10001; }

/* ---- shcore, dwmapi ---------------------------------------------------------------------- */

int32_t GetDpiForMonitor(HANDLE mon, int type, uint32_t *dx, uint32_t *dy)
{
    (void)type;
    if (!mon || !dx || !dy) return (int32_t)0x80070057;   /* E_INVALIDARG */
    *dx = *dy = 96;
    return 0;
}

int32_t DwmSetWindowAttribute(HANDLE hwnd, uint32_t attr, const void *value, uint32_t size)
{
    (void)attr;
    return hwnd && value && size ? 0 : (int32_t)0x80070057;
}

/* ---- kernel32 ---------------------------------------------------------------------------- */

BOOL SetProcessWorkingSetSize(HANDLE process, size_t min, size_t max) { (void)process; (void)min; (void)max; return 1; }

int32_t GetCurrentPackageFullName(uint32_t *len, WCHAR *name)
{
    (void)name;
    if (len) *len = 0;
    return 15700;   /* APPMODEL_ERROR_NO_PACKAGE */
}

/* ---- shell32 ----------------------------------------------------------------------------- */

typedef struct {
    uint32_t cbSize;
    HANDLE hWnd;
    uint32_t uID, uFlags, uCallbackMessage;
    HANDLE hIcon;
    WCHAR szTip[128];
    uint32_t dwState, dwStateMask;
    WCHAR szInfo[256];
    uint32_t uVersion;
    WCHAR szInfoTitle[64];
    uint32_t dwInfoFlags;
    uint8_t guidItem[16];
    HANDLE hBalloonIcon;
} NOTIFYICONDATAW;

int32_t SHQueryUserNotificationState(int32_t *state)
{
    if (!state) return (int32_t)0x80070057;
    *state = 5;   /* QUNS_ACCEPTS_NOTIFICATIONS */
    return 0;
}

/* The notification area: the icons added and not yet deleted, by window and id. */
static struct { HANDLE hwnd; uint32_t id; } icons[16];

static int slot(HANDLE hwnd, uint32_t id)
{
    for (int i = 0; i < 16; i++) if (icons[i].hwnd == hwnd && (icons[i].id == id || !hwnd)) return i;
    return -1;
}

BOOL Shell_NotifyIconW(uint32_t msg, NOTIFYICONDATAW *d)
{
    static const char *names[] = { "NIM_ADD", "NIM_MODIFY", "NIM_DELETE", "NIM_SETFOCUS", "NIM_SETVERSION" };
    char a[1200], b[1200];
    if (!d || msg > 4) return 0;
    if (d->cbSize != sizeof *d)
        fprintf(stderr, "winapi: Shell_NotifyIcon %s: cbSize %u, not %u\n", names[msg], d->cbSize, (unsigned)sizeof *d);
    int i = slot(d->hWnd, d->uID);
    BOOL ok;
    if (msg == 0) {
        ok = i < 0 && d->hWnd && (i = slot(0, 0)) >= 0;
        if (ok) { icons[i].hwnd = d->hWnd; icons[i].id = d->uID; }
    } else {
        ok = i >= 0;
        if (ok && msg == 2) icons[i].hwnd = 0;
    }
    fprintf(stderr, "winapi: Shell_NotifyIcon %s id=%u", names[msg], d->uID);
    if (msg == 4) fprintf(stderr, " version=%u", d->uVersion);
    if ((msg == 0 || msg == 1) && (d->uFlags & 0x04)) fprintf(stderr, " tip=\"%s\"", u8(d->szTip, 128, a, sizeof a));
    if ((msg == 0 || msg == 1) && (d->uFlags & 0x02)) fprintf(stderr, " icon=%s", d->hIcon ? "set" : "none");
    if ((msg == 0 || msg == 1) && (d->uFlags & 0x10)) {
        if (d->szInfo[0])
            fprintf(stderr, " balloon title=\"%s\" text=\"%s\"%s", u8(d->szInfoTitle, 64, a, sizeof a),
                    u8(d->szInfo, 256, b, sizeof b), (d->dwInfoFlags & 0x10) ? " silent" : "");
        else
            fprintf(stderr, " balloon removed");
    }
    fprintf(stderr, "%s\n", ok ? "" : " -> FALSE");
    fflush(stderr);
    return ok;
}

/* ---- winmm ------------------------------------------------------------------------------- */

static uint32_t le32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

BOOL PlaySoundW(const void *sound, HANDLE module, uint32_t flags)
{
    /* The aliases the default Windows sound scheme defines. */
    static const char *aliases[] = { ".Default", "SystemAsterisk", "SystemDefault", "SystemExclamation",
        "SystemHand", "SystemQuestion", "SystemStart", "SystemExit", "Notification.Default", 0 };
    char a[600];
    BOOL ok = 1;
    (void)module;
    if (!sound) {
        fprintf(stderr, "winapi: PlaySound stop\n");
    } else if (flags & 0x0004) {   /* SND_MEMORY */
        const uint8_t *w = sound;
        if (memcmp(w, "RIFF", 4) || memcmp(w + 8, "WAVEfmt ", 8)) {
            fprintf(stderr, "winapi: PlaySound memory: not a wave file\n");
            ok = 0;
        } else {
            uint32_t rate = le32(w + 24), bps = le32(w + 28), data = le32(w + 40);
            fprintf(stderr, "winapi: PlaySound memory %u bytes, %u Hz, %u channel(s), %.2f s%s\n",
                    le32(w + 4) + 8, rate, w[22] | w[23] << 8, bps ? (double)data / bps : 0.0,
                    (flags & 1) ? " async" : "");
        }
    } else if (flags & 0x00010000) {   /* SND_ALIAS */
        u8(sound, 256, a, sizeof a);
        ok = 0;
        for (int i = 0; aliases[i]; i++) if (!strcmp(aliases[i], a)) ok = 1;
        fprintf(stderr, "winapi: PlaySound alias \"%s\"%s\n", a, ok ? "" : " -> FALSE (no such sound)");
    } else {
        fprintf(stderr, "winapi: PlaySound \"%s\" flags=0x%x -> FALSE\n", u8(sound, 256, a, sizeof a), flags);
        ok = 0;
    }
    fflush(stderr);
    return ok;
}
