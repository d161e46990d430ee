/* Stand-in for the Windows hook functions of user32.dll and kernel32.dll that KeyboardHook calls,
   and kernel32's performance counter that PerformanceTimer reads (mapped by <dllmap> in Game.exe.config). It keeps the installed WH_GETMESSAGE hooks; the XNA
   stand-in's window hands each message it receives to HookDispatch. MSG is Mono's
   System.Windows.Forms.Message as laid out in memory. */
#define _GNU_SOURCE
#include <unistd.h>
#include <sys/syscall.h>
#include <time.h>

typedef struct { int msg; void *hwnd; void *lParam; void *wParam; void *result; } MSG;
typedef int (*HOOKPROC)(int nCode, int wParam, MSG *m);

enum { WH_GETMESSAGE = 3, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_CHAR = 0x102, VK_SHIFT = 0x10 };

static HOOKPROC hooks[16];  /* installed hooks, newest last; the chain runs newest first */
static int count, current = -1, shift;
static MSG queue[16];      /* WM_CHAR messages posted by TranslateMessage */
static int queued;

void *SetWindowsHookExA(int idHook, HOOKPROC proc, void *hMod, int threadId)
{
    if (idHook != WH_GETMESSAGE || count == 16) return 0;
    hooks[count++] = proc;
    return (void *)(long)count;
}

int UnhookWindowsHookEx(void *hhk)
{
    long i = (long)hhk - 1;
    if (i < 0 || i >= count || !hooks[i]) return 0;
    hooks[i] = 0;
    while (count && !hooks[count - 1]) count--;  /* frees the slots of the newest removed hooks */
    return 1;
}

static int call_from(int i, int nCode, int wParam, MSG *m)
{
    int saved = current, result = 0;
    while (i >= 0 && !hooks[i]) i--;
    if (i >= 0) { current = i; result = hooks[i](nCode, wParam, m); }
    current = saved;
    return result;
}

int CallNextHookEx(int hhk, int nCode, int wParam, MSG *m)
{
    return call_from(current - 1, nCode, wParam, m);
}

/* Turns a key press into the character it types (US layout) and posts it as WM_CHAR. */
int TranslateMessage(MSG *m)
{
    static const char plain[] = ";=,-./`", shifted[] = ":+<_>?~", digits[] = ")!@#$%^&*(";
    static const char plain2[] = "[\\]'", shifted2[] = "{|}\"";
    long vk = (long)m->wParam;
    int c = 0;
    if (vk == VK_SHIFT && (m->msg == WM_KEYDOWN || m->msg == WM_KEYUP)) shift = m->msg == WM_KEYDOWN;
    if (m->msg != WM_KEYDOWN || queued == 16) return 0;
    if (vk >= 'A' && vk <= 'Z') c = shift ? vk : vk + 32;
    else if (vk >= '0' && vk <= '9') c = shift ? digits[vk - '0'] : vk;
    else if (vk >= 0x60 && vk <= 0x69) c = vk - 0x30;
    else if (vk >= 0xBA && vk <= 0xC0) c = (shift ? shifted : plain)[vk - 0xBA];
    else if (vk >= 0xDB && vk <= 0xDE) c = (shift ? shifted2 : plain2)[vk - 0xDB];
    else if (vk == 0x08 || vk == 0x09 || vk == 0x0D || vk == 0x1B || vk == 0x20) c = vk;
    if (!c) return 0;
    queue[queued] = *m;
    queue[queued].msg = WM_CHAR;
    queue[queued++].wParam = (void *)(long)c;
    return 1;
}

int GetCurrentThreadId(void)
{
    return (int)syscall(SYS_gettid);
}

/* A message removed from the window's queue (nCode 0, wParam 1), then the characters it posted. */
void HookDispatch(MSG *m)
{
    int i;
    call_from(count - 1, 0, 1, m);
    for (i = 0; i < queued; i++) call_from(count - 1, 0, 1, &queue[i]);
    queued = 0;
}

int QueryPerformanceFrequency(long long *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}

int QueryPerformanceCounter(long long *count)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = now.tv_sec * 1000000000LL + now.tv_nsec;
    return 1;
}
