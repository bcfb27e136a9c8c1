/*
 * Stand-in for the Windows DLLs InputStitch calls through DllImport (user32, kernel32, xinput1_4),
 * for running the program and its tests under Mono on Linux. A Mono dllmap (InputStitch.dll.config
 * beside this file) maps those DLL names to this library. It exports exactly the entry names the
 * declarations ask for and keeps the state Windows would keep: the installed low-level hooks, the
 * asynchronous key state, the windows of other programs and the foreground window, raw keyboard
 * registration, the four XInput slots and loaded libraries.
 *
 * Physical input comes from outside the process through one channel: lines written to the FIFO
 * named by INPUTSTITCH_INPUT_FIFO (created when missing). Each line is one event:
 *   key down|up <vk> [scan <code>] [ext]      a key by virtual-key code (hex 0x41 or decimal)
 *   mouse down|up left|right|middle|x1|x2 [<x> <y>]
 *   wheel up|down [<steps>]
 *   foreground <pid> <image> <class> <title...>   another program's window comes to the front
 *   foreground 0                               nothing is in front
 *   pad <slot> connect|disconnect              a physical XInput pad in slot 0..3
 *   pad <slot> connect <vid> <pid> [<serial>]  the same, with its USB identity, VID and PID in hex
 *                                              (SetupAPI lists it)
 *   (a pad disabled through cfgmgr32 leaves its slot; enabled again, it is fed under its new slot)
 *   pad <slot> button <a|b|x|y|lb|rb|back|start|ls|rs|guide|up|down|left|right> down|up
 *   pad <slot> trigger left|right <0..255>
 *   pad <slot> stick left|right <x> <y>        -32768..32767, +y is up
 *   sync <token>                               logs "sync <token>" once every earlier line is done
 * Pads hidden through the HidHide stand-in, with cloaking on, are not seen by a process that is
 * not on its allowed list (see "device hiding" at the end).
 * Keys and buttons go through the installed low-level hooks, newest first, as Windows calls them;
 * a hook that returns non-zero swallows the event, which then reaches no later hook, no raw input
 * and no program. The asynchronous key state follows the keys as they are pressed, swallowed or
 * not, and is updated after the hooks have run, so GetAsyncKeyState inside a hook still shows the
 * state before the event.
 *
 * What the program sends goes to the log file named by INPUTSTITCH_OUTPUT_LOG, one line an event:
 * SendInput's keys, buttons and wheel steps (which also pass through the hooks marked injected),
 * the fate of each physical event, foreground changes, raw input records and virtual gamepad
 * reports (written by the ViGEm stand-in through StandIn_Log).
 *
 * Raw input: Windows posts WM_INPUT to the registered window, but Mono's windows do not run
 * through user32, so no message can be posted into them from here. Each raw record is logged with
 * its HRAWINPUT handle instead; GetRawInputData answers for it as Windows would.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef intptr_t (*HOOKPROC)(int code, intptr_t wParam, intptr_t lParam);

#define WH_KEYBOARD_LL 13
#define WH_MOUSE_LL 14
#define HC_ACTION 0
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define WM_SYSKEYDOWN 0x0104
#define WM_SYSKEYUP 0x0105
#define WM_LBUTTONDOWN 0x0201
#define WM_LBUTTONUP 0x0202
#define WM_RBUTTONDOWN 0x0204
#define WM_RBUTTONUP 0x0205
#define WM_MBUTTONDOWN 0x0207
#define WM_MBUTTONUP 0x0208
#define WM_MOUSEWHEEL 0x020A
#define WM_XBUTTONDOWN 0x020B
#define WM_XBUTTONUP 0x020C
#define LLKHF_EXTENDED 0x01
#define LLKHF_INJECTED 0x10
#define LLMHF_INJECTED 0x01
#define INPUT_MOUSE 0
#define INPUT_KEYBOARD 1
#define KEYEVENTF_EXTENDEDKEY 0x0001
#define KEYEVENTF_KEYUP 0x0002
#define KEYEVENTF_SCANCODE 0x0008
#define MOUSEEVENTF_LEFTDOWN 0x0002
#define MOUSEEVENTF_LEFTUP 0x0004
#define MOUSEEVENTF_RIGHTDOWN 0x0008
#define MOUSEEVENTF_RIGHTUP 0x0010
#define MOUSEEVENTF_MIDDLEDOWN 0x0020
#define MOUSEEVENTF_MIDDLEUP 0x0040
#define MOUSEEVENTF_XDOWN 0x0080
#define MOUSEEVENTF_XUP 0x0100
#define MOUSEEVENTF_WHEEL 0x0800
#define RIDEV_REMOVE 0x01
#define RID_INPUT 0x10000003
#define RIM_TYPEKEYBOARD 1
#define RI_KEY_BREAK 1
#define RI_KEY_E0 2
#define ERROR_SUCCESS 0
#define ERROR_DEVICE_NOT_CONNECTED 1167

/* Windows structures, laid out as on 64-bit Windows. */
typedef struct { int32_t x, y; } POINT;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t dwExtraInfo; } MSLLHOOKSTRUCT;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { uint16_t usUsagePage, usUsage; uint32_t dwFlags; uintptr_t hwndTarget; } RAWINPUTDEVICE;
typedef struct { uint32_t dwType, dwSize; uintptr_t hDevice; uintptr_t wParam; } RAWINPUTHEADER;
typedef struct { uint16_t MakeCode, Flags, Reserved, VKey; uint32_t Message, ExtraInformation; } RAWKEYBOARD;
typedef struct { RAWINPUTHEADER header; union { RAWKEYBOARD keyboard; uint8_t mouse[24]; } data; } RAWINPUT;
typedef struct { uint16_t wButtons; uint8_t bLeftTrigger, bRightTrigger; int16_t sThumbLX, sThumbLY, sThumbRX, sThumbRY; } XINPUT_GAMEPAD;
typedef struct { uint32_t dwPacketNumber; XINPUT_GAMEPAD Gamepad; } XINPUT_STATE;

static pthread_mutex_t state_lock = PTHREAD_MUTEX_INITIALIZER;

/* ---------------------------------------------------------------- log */

static pthread_mutex_t log_lock = PTHREAD_MUTEX_INITIALIZER;

static void log_line(const char *format, ...)
{
    const char *path = getenv("INPUTSTITCH_OUTPUT_LOG");
    if (path == NULL || path[0] == 0) return;
    char line[1024];
    va_list args;
    va_start(args, format);
    int length = vsnprintf(line, sizeof line - 1, format, args);
    va_end(args);
    if (length < 0) return;
    if (length > (int)sizeof line - 2) length = (int)sizeof line - 2;
    line[length++] = '\n';
    pthread_mutex_lock(&log_lock);
    int fd = open(path, O_WRONLY | O_CREAT | O_APPEND, 0644);
    if (fd >= 0)
    {
        ssize_t ignored = write(fd, line, (size_t)length);
        (void)ignored;
        close(fd);
    }
    pthread_mutex_unlock(&log_lock);
}

void StandIn_Log(const char *line)
{
    log_line("%s", line == NULL ? "" : line);
}

static uint32_t tick_ms(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

/* ---------------------------------------------------------------- keys and scan codes */

/* Scan code set 1 of a US keyboard: virtual key, scan code, extended. */
static const struct { uint8_t vk, scan, ext; } scan_table[] = {
    {0x08, 0x0E, 0}, {0x09, 0x0F, 0}, {0x0D, 0x1C, 0}, {0x13, 0x45, 0}, {0x14, 0x3A, 0}, {0x1B, 0x01, 0},
    {0x20, 0x39, 0}, {0x21, 0x49, 1}, {0x22, 0x51, 1}, {0x23, 0x4F, 1}, {0x24, 0x47, 1}, {0x25, 0x4B, 1},
    {0x26, 0x48, 1}, {0x27, 0x4D, 1}, {0x28, 0x50, 1}, {0x2C, 0x37, 1}, {0x2D, 0x52, 1}, {0x2E, 0x53, 1},
    {0x30, 0x0B, 0}, {0x31, 0x02, 0}, {0x32, 0x03, 0}, {0x33, 0x04, 0}, {0x34, 0x05, 0}, {0x35, 0x06, 0},
    {0x36, 0x07, 0}, {0x37, 0x08, 0}, {0x38, 0x09, 0}, {0x39, 0x0A, 0},
    {0x41, 0x1E, 0}, {0x42, 0x30, 0}, {0x43, 0x2E, 0}, {0x44, 0x20, 0}, {0x45, 0x12, 0}, {0x46, 0x21, 0},
    {0x47, 0x22, 0}, {0x48, 0x23, 0}, {0x49, 0x17, 0}, {0x4A, 0x24, 0}, {0x4B, 0x25, 0}, {0x4C, 0x26, 0},
    {0x4D, 0x32, 0}, {0x4E, 0x31, 0}, {0x4F, 0x18, 0}, {0x50, 0x19, 0}, {0x51, 0x10, 0}, {0x52, 0x13, 0},
    {0x53, 0x1F, 0}, {0x54, 0x14, 0}, {0x55, 0x16, 0}, {0x56, 0x2F, 0}, {0x57, 0x11, 0}, {0x58, 0x2D, 0},
    {0x59, 0x15, 0}, {0x5A, 0x2C, 0}, {0x5B, 0x5B, 1}, {0x5C, 0x5C, 1}, {0x5D, 0x5D, 1},
    {0x60, 0x52, 0}, {0x61, 0x4F, 0}, {0x62, 0x50, 0}, {0x63, 0x51, 0}, {0x64, 0x4B, 0}, {0x65, 0x4C, 0},
    {0x66, 0x4D, 0}, {0x67, 0x47, 0}, {0x68, 0x48, 0}, {0x69, 0x49, 0}, {0x6A, 0x37, 0}, {0x6B, 0x4E, 0},
    {0x6D, 0x4A, 0}, {0x6E, 0x53, 0}, {0x6F, 0x35, 1},
    {0x70, 0x3B, 0}, {0x71, 0x3C, 0}, {0x72, 0x3D, 0}, {0x73, 0x3E, 0}, {0x74, 0x3F, 0}, {0x75, 0x40, 0},
    {0x76, 0x41, 0}, {0x77, 0x42, 0}, {0x78, 0x43, 0}, {0x79, 0x44, 0}, {0x7A, 0x57, 0}, {0x7B, 0x58, 0},
    {0x7C, 0x64, 0}, {0x7D, 0x65, 0}, {0x7E, 0x66, 0}, {0x7F, 0x67, 0}, {0x80, 0x68, 0}, {0x81, 0x69, 0},
    {0x82, 0x6A, 0}, {0x83, 0x6B, 0}, {0x84, 0x6C, 0}, {0x85, 0x6D, 0}, {0x86, 0x6E, 0}, {0x87, 0x76, 0},
    {0x90, 0x45, 1}, {0x91, 0x46, 0},
    {0xA0, 0x2A, 0}, {0xA1, 0x36, 0}, {0xA2, 0x1D, 0}, {0xA3, 0x1D, 1}, {0xA4, 0x38, 0}, {0xA5, 0x38, 1},
    {0xBA, 0x27, 0}, {0xBB, 0x0D, 0}, {0xBC, 0x33, 0}, {0xBD, 0x0C, 0}, {0xBE, 0x34, 0}, {0xBF, 0x35, 0},
    {0xC0, 0x29, 0}, {0xDB, 0x1A, 0}, {0xDC, 0x2B, 0}, {0xDD, 0x1B, 0}, {0xDE, 0x28, 0}, {0xE2, 0x56, 0},
};

/* A keyboard reports the left key for the generic Shift, Ctrl and Alt codes. */
static int sided_vk(int vk)
{
    if (vk == 0x10) return 0xA0;
    if (vk == 0x11) return 0xA2;
    if (vk == 0x12) return 0xA4;
    return vk;
}

static int vk_to_scan(int vk, int *ext)
{
    vk = sided_vk(vk);
    for (size_t i = 0; i < sizeof scan_table / sizeof scan_table[0]; i++)
    {
        if (scan_table[i].vk == vk)
        {
            if (ext != NULL) *ext = scan_table[i].ext;
            return scan_table[i].scan;
        }
    }
    if (ext != NULL) *ext = 0;
    return 0;
}

static int scan_to_vk(int scan, int ext)
{
    for (size_t i = 0; i < sizeof scan_table / sizeof scan_table[0]; i++)
    {
        if (scan_table[i].scan == scan && scan_table[i].ext == ext) return scan_table[i].vk;
    }
    /* An extended prefix on a key that has none is ignored, as the keyboard driver does. */
    if (ext) return scan_to_vk(scan, 0);
    return 0;
}

/* MAPVK_VK_TO_VSC (0) and MAPVK_VSC_TO_VK_EX (3). */
uint32_t MapVirtualKeyW(uint32_t code, uint32_t map_type)
{
    if (map_type == 0) return (uint32_t)vk_to_scan((int)code, NULL);
    if (map_type == 3) return (uint32_t)scan_to_vk((int)(code & 0xFF), (code & 0xE000) == 0xE000);
    return 0;
}

/* 0x80 marks a key or button that is down. */
static volatile uint8_t key_state[256];

static int key_down(int vk)
{
    return (key_state[vk & 0xFF] & 0x80) != 0;
}

short GetAsyncKeyState(int vk)
{
    int down;
    if (vk == 0x10) down = key_down(0xA0) || key_down(0xA1);
    else if (vk == 0x11) down = key_down(0xA2) || key_down(0xA3);
    else if (vk == 0x12) down = key_down(0xA4) || key_down(0xA5);
    else down = key_down(vk);
    return down ? (short)0x8000 : 0;
}

/* ---------------------------------------------------------------- hooks */

#define MAX_HOOKS 32

typedef struct { intptr_t handle; int type; HOOKPROC proc; } Hook;

static Hook hooks[MAX_HOOKS];
static int hook_count;
static intptr_t next_hook_handle = 0x7000;

/* The chain a thread is walking, so CallNextHookEx knows which hook comes next. */
typedef struct Chain { Hook hooks[MAX_HOOKS]; int count; struct Chain *outer; } Chain;
static __thread Chain *current_chain;

static void ensure_reader(void);

intptr_t SetWindowsHookEx(int type, HOOKPROC proc, intptr_t module, uint32_t thread)
{
    (void)module;
    ensure_reader();
    if ((type != WH_KEYBOARD_LL && type != WH_MOUSE_LL) || proc == NULL || thread != 0)
    {
        errno = 87; /* ERROR_INVALID_PARAMETER */
        return 0;
    }
    pthread_mutex_lock(&state_lock);
    if (hook_count == MAX_HOOKS)
    {
        pthread_mutex_unlock(&state_lock);
        errno = 1428; /* ERROR_HOOK_NOT_INSTALLED */
        return 0;
    }
    /* The newest hook is called first. */
    memmove(&hooks[1], &hooks[0], sizeof(Hook) * (size_t)hook_count);
    hooks[0].handle = next_hook_handle++;
    hooks[0].type = type;
    hooks[0].proc = proc;
    hook_count++;
    intptr_t handle = hooks[0].handle;
    pthread_mutex_unlock(&state_lock);
    return handle;
}

int UnhookWindowsHookEx(intptr_t handle)
{
    int found = 0;
    pthread_mutex_lock(&state_lock);
    for (int i = 0; i < hook_count; i++)
    {
        if (hooks[i].handle == handle)
        {
            memmove(&hooks[i], &hooks[i + 1], sizeof(Hook) * (size_t)(hook_count - i - 1));
            hook_count--;
            found = 1;
            break;
        }
    }
    pthread_mutex_unlock(&state_lock);
    return found;
}

static intptr_t call_from(Chain *chain, int index, int code, intptr_t wParam, intptr_t lParam)
{
    if (index >= chain->count) return 0;
    return chain->hooks[index].proc(code, wParam, lParam);
}

intptr_t CallNextHookEx(intptr_t handle, int code, intptr_t wParam, intptr_t lParam)
{
    Chain *chain = current_chain;
    if (chain == NULL) return 0;
    for (int i = 0; i < chain->count; i++)
    {
        if (chain->hooks[i].handle == handle) return call_from(chain, i + 1, code, wParam, lParam);
    }
    return 0;
}

/* Calls the hooks of one type, newest first; non-zero means the event was swallowed. */
static intptr_t run_hooks(int type, intptr_t wParam, void *data)
{
    Chain chain;
    chain.count = 0;
    pthread_mutex_lock(&state_lock);
    for (int i = 0; i < hook_count; i++)
    {
        if (hooks[i].type == type) chain.hooks[chain.count++] = hooks[i];
    }
    pthread_mutex_unlock(&state_lock);
    chain.outer = current_chain;
    current_chain = &chain;
    intptr_t result = call_from(&chain, 0, HC_ACTION, wParam, (intptr_t)data);
    current_chain = chain.outer;
    return result;
}

intptr_t GetModuleHandle(const void *name)
{
    (void)name;
    return (intptr_t)0x400000;
}

/* ---------------------------------------------------------------- windows */

#define MAX_WINDOWS 64

typedef struct { uintptr_t hwnd; uint32_t pid; char image[260]; char cls[128]; char title[256]; } Window;

static Window windows[MAX_WINDOWS];
static int window_count;
static uintptr_t foreground;
static POINT cursor;

/* Windows of this process are not in the table: Mono creates them without user32. */
static Window *find_window(uintptr_t hwnd)
{
    for (int i = 0; i < window_count; i++)
    {
        if (windows[i].hwnd == hwnd) return &windows[i];
    }
    return NULL;
}

uintptr_t GetForegroundWindow(void)
{
    ensure_reader();
    return foreground;
}

int SetForegroundWindow(uintptr_t hwnd)
{
    if (hwnd == 0) return 0;
    foreground = hwnd;
    log_line("foreground hwnd=0x%lx", (unsigned long)hwnd);
    return 1;
}

uint32_t GetWindowThreadProcessId(uintptr_t hwnd, uint32_t *pid)
{
    uint32_t owner = 0;
    if (hwnd != 0)
    {
        pthread_mutex_lock(&state_lock);
        Window *window = find_window(hwnd);
        owner = window != NULL ? window->pid : (uint32_t)getpid();
        pthread_mutex_unlock(&state_lock);
    }
    if (pid != NULL) *pid = owner;
    return owner;
}

/* Each program's window fills the screen, so the pointer is over the window in front. */
uintptr_t WindowFromPoint(POINT point)
{
    (void)point;
    return foreground;
}

uintptr_t GetAncestor(uintptr_t hwnd, uint32_t flags)
{
    (void)flags;
    return hwnd;
}

static int copy_wide(const char *text, WCHAR *buffer, int capacity)
{
    if (buffer == NULL || capacity <= 0) return 0;
    int length = 0;
    /* The texts fed in are ASCII or UTF-8; UTF-8 sequences become UTF-16 units. */
    const unsigned char *p = (const unsigned char *)text;
    while (*p && length < capacity - 1)
    {
        uint32_t c = *p++;
        if (c >= 0xC0)
        {
            int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> extra;
            while (extra-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        }
        if (c >= 0x10000)
        {
            if (length >= capacity - 2) break;
            c -= 0x10000;
            buffer[length++] = (WCHAR)(0xD800 + (c >> 10));
            buffer[length++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        }
        else
        {
            buffer[length++] = (WCHAR)c;
        }
    }
    buffer[length] = 0;
    return length;
}

static int window_text(uintptr_t hwnd, int title, WCHAR *buffer, int capacity)
{
    char text[256] = "";
    pthread_mutex_lock(&state_lock);
    Window *window = find_window(hwnd);
    if (window != NULL) strcpy(text, title ? window->title : window->cls);
    pthread_mutex_unlock(&state_lock);
    return copy_wide(text, buffer, capacity);
}

int GetWindowTextW(uintptr_t hwnd, WCHAR *buffer, int capacity)
{
    return window_text(hwnd, 1, buffer, capacity);
}

int GetClassNameW(uintptr_t hwnd, WCHAR *buffer, int capacity)
{
    return window_text(hwnd, 0, buffer, capacity);
}

intptr_t SendMessage(uintptr_t hwnd, int message, intptr_t wParam, intptr_t lParam)
{
    /* No window of this process runs through user32, so no message has a receiver here. */
    (void)hwnd; (void)message; (void)wParam; (void)lParam;
    return 0;
}

/* ---------------------------------------------------------------- processes */

#define PROCESS_HANDLE_TAG 0x50000000

intptr_t OpenProcess(uint32_t access, int inherit, uint32_t pid)
{
    (void)access; (void)inherit;
    if (pid == 0)
    {
        errno = 87;
        return 0;
    }
    return (intptr_t)PROCESS_HANDLE_TAG | (intptr_t)pid;
}

static int close_mapping(intptr_t handle);

int CloseHandle(intptr_t handle)
{
    if (close_mapping(handle)) return 1;
    return handle != 0;
}

/* This process runs as "mono <program>.exe": the program is its image. */
static void own_image(char *image, size_t capacity)
{
    char arguments[4096];
    image[0] = 0;
    int fd = open("/proc/self/cmdline", O_RDONLY);
    if (fd >= 0)
    {
        ssize_t length = read(fd, arguments, sizeof arguments - 1);
        close(fd);
        for (ssize_t start = 0; length > 0 && start < length; start += (ssize_t)strlen(arguments + start) + 1)
        {
            arguments[length] = 0;
            size_t size = strlen(arguments + start);
            if (size > 4 && strcasecmp(arguments + start + size - 4, ".exe") == 0)
            {
                snprintf(image, capacity, "%s", arguments + start);
                return;
            }
        }
    }
    ssize_t size = readlink("/proc/self/exe", image, capacity - 1);
    image[size > 0 ? size : 0] = 0;
}

int QueryFullProcessImageNameW(intptr_t process, uint32_t flags, WCHAR *buffer, uint32_t *size)
{
    (void)flags;
    if ((process & PROCESS_HANDLE_TAG) == 0 || size == NULL)
    {
        errno = 6; /* ERROR_INVALID_HANDLE */
        return 0;
    }
    uint32_t pid = (uint32_t)(process & ~(intptr_t)PROCESS_HANDLE_TAG);
    char image[4096] = "";
    if (pid == (uint32_t)getpid())
    {
        own_image(image, sizeof image);
    }
    else
    {
        pthread_mutex_lock(&state_lock);
        for (int i = 0; i < window_count; i++)
        {
            if (windows[i].pid == pid)
            {
                strcpy(image, windows[i].image);
                break;
            }
        }
        pthread_mutex_unlock(&state_lock);
    }
    if (image[0] == 0)
    {
        errno = 87;
        return 0;
    }
    if (strlen(image) + 1 > *size)
    {
        errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
        return 0;
    }
    *size = (uint32_t)copy_wide(image, buffer, (int)*size);
    return 1;
}

/* ---------------------------------------------------------------- raw input */

#define RAW_RING 64

static uintptr_t raw_keyboard_target;
static int raw_keyboard_registered;
static RAWINPUT raw_ring[RAW_RING];
static uintptr_t raw_handles[RAW_RING];
static uintptr_t next_raw_handle = 0x10001;

static int register_raw_mouse(const RAWINPUTDEVICE *device);
static void raw_mouse(int button, int down, int delta, int injected);

int RegisterRawInputDevices(const RAWINPUTDEVICE *devices, uint32_t count, uint32_t size)
{
    if (devices == NULL || size != sizeof(RAWINPUTDEVICE))
    {
        errno = 87;
        return 0;
    }
    pthread_mutex_lock(&state_lock);
    for (uint32_t i = 0; i < count; i++)
    {
        if (register_raw_mouse(&devices[i])) continue;
        if (devices[i].usUsagePage != 1 || devices[i].usUsage != 6) continue;
        raw_keyboard_registered = (devices[i].dwFlags & RIDEV_REMOVE) == 0;
        raw_keyboard_target = raw_keyboard_registered ? devices[i].hwndTarget : 0;
    }
    pthread_mutex_unlock(&state_lock);
    return 1;
}

/* Takes the next record of the ring for a device's event. Called with state_lock held. */
static RAWINPUT *raw_record(uint32_t type, uintptr_t device, uintptr_t *handle)
{
    *handle = next_raw_handle++;
    int slot = (int)(*handle % RAW_RING);
    RAWINPUT *raw = &raw_ring[slot];
    memset(raw, 0, sizeof *raw);
    raw->header.dwType = type;
    raw->header.dwSize = sizeof(RAWINPUT);
    raw->header.hDevice = device;
    raw_handles[slot] = *handle;
    return raw;
}

static void raw_keyboard(int vk, int scan, int ext, int down, int injected)
{
    pthread_mutex_lock(&state_lock);
    if (!raw_keyboard_registered)
    {
        pthread_mutex_unlock(&state_lock);
        return;
    }
    uintptr_t handle;
    /* Injected input comes from no device. */
    RAWINPUT *raw = raw_record(RIM_TYPEKEYBOARD, injected ? 0 : 0xD0001, &handle);
    raw->data.keyboard.MakeCode = (uint16_t)scan;
    raw->data.keyboard.Flags = (uint16_t)((down ? 0 : RI_KEY_BREAK) | (ext ? RI_KEY_E0 : 0));
    raw->data.keyboard.VKey = (uint16_t)vk;
    raw->data.keyboard.Message = down ? WM_KEYDOWN : WM_KEYUP;
    uintptr_t target = raw_keyboard_target;
    pthread_mutex_unlock(&state_lock);
    log_line("rawinput hwnd=0x%lx handle=0x%lx vk=0x%02x %s", (unsigned long)target, (unsigned long)handle, vk, down ? "down" : "up");
}

uint32_t GetRawInputData(uintptr_t handle, uint32_t command, void *data, uint32_t *size, uint32_t header_size)
{
    if (command != RID_INPUT || size == NULL || header_size != sizeof(RAWINPUTHEADER))
    {
        errno = 87;
        return (uint32_t)-1;
    }
    if (data == NULL)
    {
        *size = sizeof(RAWINPUT);
        return 0;
    }
    if (*size < sizeof(RAWINPUT))
    {
        errno = 122;
        return (uint32_t)-1;
    }
    pthread_mutex_lock(&state_lock);
    int slot = (int)(handle % RAW_RING);
    int known = raw_handles[slot] == handle;
    if (known) memcpy(data, &raw_ring[slot], sizeof(RAWINPUT));
    pthread_mutex_unlock(&state_lock);
    if (!known)
    {
        errno = 6;
        return (uint32_t)-1;
    }
    return sizeof(RAWINPUT);
}

/* ---------------------------------------------------------------- keyboard and mouse events */

/* Runs one key event through the hooks, then the key state; what passes reaches raw input. */
static int key_event(int vk, int scan, int ext, int down, int injected)
{
    vk = sided_vk(vk);
    int alt = key_down(0xA4) || key_down(0xA5) || vk == 0xA4 || vk == 0xA5;
    KBDLLHOOKSTRUCT data;
    data.vkCode = (uint32_t)vk;
    data.scanCode = (uint32_t)scan;
    data.flags = (ext ? LLKHF_EXTENDED : 0) | (injected ? LLKHF_INJECTED : 0) | (down ? 0 : 0x80);
    data.time = tick_ms();
    data.dwExtraInfo = 0;
    intptr_t message = down ? (alt ? WM_SYSKEYDOWN : WM_KEYDOWN) : (alt ? WM_SYSKEYUP : WM_KEYUP);
    int swallowed = run_hooks(WH_KEYBOARD_LL, message, &data) != 0;
    if (down) key_state[vk & 0xFF] |= 0x80;
    else key_state[vk & 0xFF] &= (uint8_t)~0x80;
    if (swallowed) return 0;
    raw_keyboard(vk, scan, ext, down, injected);
    return 1;
}

static const char *button_names[] = {"left", "right", "middle", "x1", "x2"};
static const int button_vks[] = {0x01, 0x02, 0x04, 0x05, 0x06};
static const int button_down_messages[] = {WM_LBUTTONDOWN, WM_RBUTTONDOWN, WM_MBUTTONDOWN, WM_XBUTTONDOWN, WM_XBUTTONDOWN};

/* button is 0..4 as in button_names, or -1 for the wheel with delta. */
static int mouse_event(int button, int down, int delta, int injected)
{
    MSLLHOOKSTRUCT data;
    data.pt = cursor;
    data.flags = injected ? LLMHF_INJECTED : 0;
    data.time = tick_ms();
    data.dwExtraInfo = 0;
    intptr_t message;
    if (button < 0)
    {
        message = WM_MOUSEWHEEL;
        data.mouseData = ((uint32_t)(uint16_t)(int16_t)delta) << 16;
    }
    else
    {
        message = button_down_messages[button] + (down ? 0 : 1);
        data.mouseData = button >= 3 ? (uint32_t)(button - 2) << 16 : 0;
    }
    int swallowed = run_hooks(WH_MOUSE_LL, message, &data) != 0;
    if (button >= 0)
    {
        if (down) key_state[button_vks[button]] |= 0x80;
        else key_state[button_vks[button]] &= (uint8_t)~0x80;
    }
    if (!swallowed) raw_mouse(button, down, delta, injected);
    return !swallowed;
}

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (inputs == NULL || size != (int)sizeof(INPUT))
    {
        errno = 87;
        return 0;
    }
    for (uint32_t i = 0; i < count; i++)
    {
        const INPUT *input = &inputs[i];
        if (input->type == INPUT_KEYBOARD)
        {
            const KEYBDINPUT *key = &input->u.ki;
            int down = (key->dwFlags & KEYEVENTF_KEYUP) == 0;
            int ext = (key->dwFlags & KEYEVENTF_EXTENDEDKEY) != 0;
            int vk, scan;
            if (key->dwFlags & KEYEVENTF_SCANCODE)
            {
                scan = key->wScan;
                vk = scan_to_vk(scan, ext);
            }
            else
            {
                int table_ext;
                vk = key->wVk;
                scan = key->wScan != 0 ? key->wScan : vk_to_scan(vk, &table_ext);
                if (key->wScan == 0) ext |= table_ext;
            }
            int passed = key_event(vk, scan, ext, down, 1);
            log_line("sendinput key %s vk=0x%02x scan=0x%02x ext=%d by=%s%s", down ? "down" : "up", sided_vk(vk), scan, ext,
                (key->dwFlags & KEYEVENTF_SCANCODE) ? "scancode" : "vk", passed ? "" : " swallowed");
        }
        else if (input->type == INPUT_MOUSE)
        {
            const MOUSEINPUT *mouse = &input->u.mi;
            uint32_t flags = mouse->dwFlags;
            if (flags & MOUSEEVENTF_WHEEL)
            {
                int delta = (int32_t)mouse->mouseData;
                int passed = mouse_event(-1, 1, delta, 1);
                log_line("sendinput wheel %s delta=%d%s", delta > 0 ? "up" : "down", delta, passed ? "" : " swallowed");
            }
            static const uint32_t downs[] = {MOUSEEVENTF_LEFTDOWN, MOUSEEVENTF_RIGHTDOWN, MOUSEEVENTF_MIDDLEDOWN, MOUSEEVENTF_XDOWN};
            static const uint32_t ups[] = {MOUSEEVENTF_LEFTUP, MOUSEEVENTF_RIGHTUP, MOUSEEVENTF_MIDDLEUP, MOUSEEVENTF_XUP};
            for (int b = 0; b < 4; b++)
            {
                for (int down = 1; down >= 0; down--)
                {
                    if ((flags & (down ? downs[b] : ups[b])) == 0) continue;
                    int button = b < 3 ? b : (mouse->mouseData == 2 ? 4 : 3);
                    int passed = mouse_event(button, down, 0, 1);
                    log_line("sendinput mouse %s %s%s", down ? "down" : "up", button_names[button], passed ? "" : " swallowed");
                }
            }
        }
        else
        {
            errno = 87;
            return i;
        }
    }
    return count;
}

/* ---------------------------------------------------------------- XInput */

typedef struct { int connected, is_virtual; XINPUT_STATE state; } Pad;

static Pad pads[4];
static int hidden_from_here(int slot);

uint32_t XInputGetState(uint32_t slot, XINPUT_STATE *state)
{
    ensure_reader();
    if (slot > 3 || state == NULL) return 87;
    pthread_mutex_lock(&state_lock);
    int connected = pads[slot].connected && !hidden_from_here((int)slot);
    if (connected) *state = pads[slot].state;
    pthread_mutex_unlock(&state_lock);
    return connected ? ERROR_SUCCESS : ERROR_DEVICE_NOT_CONNECTED;
}

/* The ViGEm stand-in's Xbox 360 target takes the next free slot, as the bus driver's pad does. */
int StandIn_PlugVirtualPad(void)
{
    int slot = -1;
    pthread_mutex_lock(&state_lock);
    for (int i = 0; i < 4; i++)
    {
        if (!pads[i].connected)
        {
            memset(&pads[i], 0, sizeof pads[i]);
            pads[i].connected = 1;
            pads[i].is_virtual = 1;
            slot = i;
            break;
        }
    }
    pthread_mutex_unlock(&state_lock);
    return slot;
}

void StandIn_UnplugVirtualPad(int slot)
{
    if (slot < 0 || slot > 3) return;
    pthread_mutex_lock(&state_lock);
    if (pads[slot].is_virtual) memset(&pads[slot], 0, sizeof pads[slot]);
    pthread_mutex_unlock(&state_lock);
}

void StandIn_SetVirtualPadState(int slot, uint16_t buttons, uint8_t left_trigger, uint8_t right_trigger,
    int16_t left_x, int16_t left_y, int16_t right_x, int16_t right_y)
{
    if (slot < 0 || slot > 3) return;
    pthread_mutex_lock(&state_lock);
    if (pads[slot].is_virtual)
    {
        XINPUT_GAMEPAD *pad = &pads[slot].state.Gamepad;
        pad->wButtons = buttons;
        pad->bLeftTrigger = left_trigger;
        pad->bRightTrigger = right_trigger;
        pad->sThumbLX = left_x;
        pad->sThumbLY = left_y;
        pad->sThumbRX = right_x;
        pad->sThumbRY = right_y;
        pads[slot].state.dwPacketNumber++;
    }
    pthread_mutex_unlock(&state_lock);
}

static const struct { const char *name; uint16_t bit; } pad_buttons[] = {
    {"up", 0x0001}, {"down", 0x0002}, {"left", 0x0004}, {"right", 0x0008}, {"start", 0x0010}, {"back", 0x0020},
    {"ls", 0x0040}, {"rs", 0x0080}, {"lb", 0x0100}, {"rb", 0x0200}, {"guide", 0x0400}, {"a", 0x1000},
    {"b", 0x2000}, {"x", 0x4000}, {"y", 0x8000},
};

/* ---------------------------------------------------------------- kernel32 libraries */

static char *narrow(const WCHAR *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1);
    size_t out = 0;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80) result[out++] = (char)c;
        else if (c < 0x800) { result[out++] = (char)(0xC0 | (c >> 6)); result[out++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { result[out++] = (char)(0xE0 | (c >> 12)); result[out++] = (char)(0x80 | ((c >> 6) & 0x3F)); result[out++] = (char)(0x80 | (c & 0x3F)); }
        else { result[out++] = (char)(0xF0 | (c >> 18)); result[out++] = (char)(0x80 | ((c >> 12) & 0x3F)); result[out++] = (char)(0x80 | ((c >> 6) & 0x3F)); result[out++] = (char)(0x80 | (c & 0x3F)); }
    }
    result[out] = 0;
    return result;
}

void *LoadLibraryW(const WCHAR *name)
{
    if (name == NULL)
    {
        errno = 87;
        return NULL;
    }
    char *path = narrow(name);
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    if (module == NULL) errno = 126; /* ERROR_MOD_NOT_FOUND */
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    void *address = module == NULL || name == NULL ? NULL : dlsym(module, name);
    if (address == NULL) errno = 127; /* ERROR_PROC_NOT_FOUND */
    return address;
}

int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}

/* ---------------------------------------------------------------- the input channel */

static int parse_in_base(const char *text, int base, long *value)
{
    if (text == NULL) return 0;
    char *end;
    errno = 0;
    *value = strtol(text, &end, base);
    return errno == 0 && end != text && *end == 0;
}

static int parse_number(const char *text, long *value)
{
    return parse_in_base(text, 0, value);
}

static void feed_foreground(char *rest)
{
    char *save = NULL;
    char *pid_text = strtok_r(rest, " ", &save);
    long pid;
    if (!parse_number(pid_text, &pid)) return;
    if (pid == 0)
    {
        foreground = 0;
        log_line("foreground none");
        return;
    }
    char *image = strtok_r(NULL, " ", &save);
    char *cls = strtok_r(NULL, " ", &save);
    char *title = strtok_r(NULL, "", &save);
    if (image == NULL || cls == NULL) return;
    pthread_mutex_lock(&state_lock);
    Window *window = NULL;
    for (int i = 0; i < window_count; i++)
    {
        if (windows[i].pid == (uint32_t)pid && strcmp(windows[i].cls, cls) == 0) window = &windows[i];
    }
    if (window == NULL && window_count < MAX_WINDOWS)
    {
        window = &windows[window_count];
        window->hwnd = 0x20010 + (uintptr_t)window_count * 0x10;
        window_count++;
    }
    if (window != NULL)
    {
        window->pid = (uint32_t)pid;
        snprintf(window->image, sizeof window->image, "%s", image);
        snprintf(window->cls, sizeof window->cls, "%s", cls);
        snprintf(window->title, sizeof window->title, "%s", title == NULL ? "" : title);
        foreground = window->hwnd;
        log_line("foreground hwnd=0x%lx pid=%ld image=%s class=%s title=%s", (unsigned long)window->hwnd, pid, image, cls, window->title);
    }
    pthread_mutex_unlock(&state_lock);
}

static int pad_identity_connect(long slot, char **words, int count);

static void feed_pad(char **words, int count)
{
    long slot;
    if (count < 3 || !parse_number(words[1], &slot) || slot < 0 || slot > 3) return;
    pthread_mutex_lock(&state_lock);
    Pad *pad = &pads[slot];
    XINPUT_GAMEPAD *state = &pad->state.Gamepad;
    int changed = 1;
    if (strcmp(words[2], "connect") == 0)
    {
        if (pad->connected || !pad_identity_connect(slot, words, count)) changed = 0;
        else
        {
            memset(pad, 0, sizeof *pad);
            pad->connected = 1;
        }
    }
    else if (strcmp(words[2], "disconnect") == 0)
    {
        if (pad->is_virtual) changed = 0;
        else memset(pad, 0, sizeof *pad);
    }
    else if (!pad->connected || pad->is_virtual)
    {
        changed = 0;
    }
    else if (strcmp(words[2], "button") == 0 && count >= 5)
    {
        changed = 0;
        for (size_t i = 0; i < sizeof pad_buttons / sizeof pad_buttons[0]; i++)
        {
            if (strcmp(pad_buttons[i].name, words[3]) != 0) continue;
            if (strcmp(words[4], "down") == 0) state->wButtons |= pad_buttons[i].bit;
            else state->wButtons &= (uint16_t)~pad_buttons[i].bit;
            changed = 1;
        }
    }
    else if (strcmp(words[2], "trigger") == 0 && count >= 5)
    {
        long value;
        changed = parse_number(words[4], &value);
        if (changed)
        {
            value = value < 0 ? 0 : value > 255 ? 255 : value;
            if (strcmp(words[3], "left") == 0) state->bLeftTrigger = (uint8_t)value;
            else state->bRightTrigger = (uint8_t)value;
        }
    }
    else if (strcmp(words[2], "stick") == 0 && count >= 6)
    {
        long x, y;
        changed = parse_number(words[4], &x) && parse_number(words[5], &y);
        if (changed)
        {
            x = x < -32768 ? -32768 : x > 32767 ? 32767 : x;
            y = y < -32768 ? -32768 : y > 32767 ? 32767 : y;
            if (strcmp(words[3], "left") == 0) { state->sThumbLX = (int16_t)x; state->sThumbLY = (int16_t)y; }
            else { state->sThumbRX = (int16_t)x; state->sThumbRY = (int16_t)y; }
        }
    }
    else
    {
        changed = 0;
    }
    if (changed) pad->state.dwPacketNumber++;
    pthread_mutex_unlock(&state_lock);
    if (changed) log_line("physical pad %ld %s%s%s", slot, words[2], count > 3 ? " " : "", count > 3 ? words[3] : "");
}

static void feed_line(char *line)
{
    char copy[1024];
    snprintf(copy, sizeof copy, "%s", line);
    char *words[8];
    int count = 0;
    char *save = NULL;
    for (char *word = strtok_r(line, " \t", &save); word != NULL && count < 8; word = strtok_r(NULL, " \t", &save))
    {
        words[count++] = word;
    }
    if (count == 0) return;
    if (strcmp(words[0], "sync") == 0)
    {
        log_line("sync %s", count > 1 ? words[1] : "");
    }
    else if (strcmp(words[0], "key") == 0 && count >= 3)
    {
        long vk, scan = -1;
        if (!parse_number(words[2], &vk) || vk <= 0 || vk > 255) return;
        int ext = 0;
        for (int i = 3; i < count; i++)
        {
            if (strcmp(words[i], "scan") == 0 && i + 1 < count) parse_number(words[++i], &scan);
            else if (strcmp(words[i], "ext") == 0) ext = 1;
        }
        int table_ext;
        if (scan < 0) scan = vk_to_scan((int)vk, &table_ext), ext |= table_ext;
        int down = strcmp(words[1], "down") == 0;
        int passed = key_event((int)vk, (int)scan, ext, down, 0);
        log_line("physical key %s vk=0x%02x scan=0x%02lx ext=%d %s", down ? "down" : "up", sided_vk((int)vk), scan, ext, passed ? "passed" : "swallowed");
    }
    else if (strcmp(words[0], "mouse") == 0 && count >= 3)
    {
        int button = -1;
        for (int i = 0; i < 5; i++)
        {
            if (strcmp(words[2], button_names[i]) == 0) button = i;
        }
        if (button < 0) return;
        long x, y;
        if (count >= 5 && parse_number(words[3], &x) && parse_number(words[4], &y))
        {
            cursor.x = (int32_t)x;
            cursor.y = (int32_t)y;
        }
        int down = strcmp(words[1], "down") == 0;
        int passed = mouse_event(button, down, 0, 0);
        log_line("physical mouse %s %s %s", down ? "down" : "up", button_names[button], passed ? "passed" : "swallowed");
    }
    else if (strcmp(words[0], "wheel") == 0 && count >= 2)
    {
        long steps = 1;
        if (count >= 3) parse_number(words[2], &steps);
        int delta = strcmp(words[1], "up") == 0 ? 120 : -120;
        for (long i = 0; i < steps; i++)
        {
            int passed = mouse_event(-1, 1, delta, 0);
            log_line("physical wheel %s %s", words[1], passed ? "passed" : "swallowed");
        }
    }
    else if (strcmp(words[0], "foreground") == 0)
    {
        feed_foreground(copy + strlen("foreground"));
    }
    else if (strcmp(words[0], "pad") == 0)
    {
        feed_pad(words, count);
    }
}

static void leave_runtime(void);

static void *reader_main(void *argument)
{
    const char *path = argument;
    for (;;)
    {
        FILE *channel = fopen(path, "r");
        if (channel == NULL)
        {
            sleep(1);
            continue;
        }
        char *line = NULL;
        size_t capacity = 0;
        ssize_t length;
        while ((length = getline(&line, &capacity, channel)) >= 0)
        {
            while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r')) line[--length] = 0;
            feed_line(line);
            leave_runtime();
        }
        free(line);
        fclose(channel);
    }
    return NULL;
}

static pthread_mutex_t reader_lock = PTHREAD_MUTEX_INITIALIZER;
static int reader_started;

/* The channel is opened on the first call that needs it, so a test can name it beforehand. */
static void ensure_reader(void)
{
    if (reader_started) return;
    const char *path = getenv("INPUTSTITCH_INPUT_FIFO");
    if (path == NULL || path[0] == 0) return;
    pthread_mutex_lock(&reader_lock);
    if (!reader_started)
    {
        struct stat info;
        if (stat(path, &info) != 0) mkfifo(path, 0600);
        pthread_t thread;
        if (pthread_create(&thread, NULL, reader_main, strdup(path)) == 0)
        {
            pthread_detach(thread);
            reader_started = 1;
        }
    }
    pthread_mutex_unlock(&reader_lock);
}

/* ================================================================ controller discovery and idle
 * activity: raw mouse records beside the raw keyboard ones, and SetupAPI's device
 * enumeration (setupapi.dll) over the fed physical pads. Each connected physical pad is a present
 * XUSB device: "pad <slot> connect [<vid> <pid> [<serial>]]" gives its VID/PID (default 045E/028E,
 * an Xbox 360 controller) and USB serial number. With a serial its instance path is
 * USB\VID_vvvv&PID_pppp\<serial>, as Windows names such devices; without one the path names the
 * port, one a slot. The container id is derived from the instance path, so it is as stable as the
 * path. The program's own virtual pad lives on the virtual bus and is not listed here. */

#define RIM_TYPEMOUSE 0
#define RI_MOUSE_LEFT_DOWN 0x0001
#define RI_MOUSE_WHEEL 0x0400
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_DATA 13
#define SPDRP_DEVICEDESC 0x0
#define SPDRP_HARDWAREID 0x1
#define SPDRP_BASE_CONTAINERID 0x24
#define REG_SZ 1
#define REG_MULTI_SZ 7

static uintptr_t raw_mouse_target;
static int raw_mouse_registered;

/* Usage page 1, usage 2: the mouse. Called with state_lock held. */
static int register_raw_mouse(const RAWINPUTDEVICE *device)
{
    if (device->usUsagePage != 1 || device->usUsage != 2) return 0;
    raw_mouse_registered = (device->dwFlags & RIDEV_REMOVE) == 0;
    raw_mouse_target = raw_mouse_registered ? device->hwndTarget : 0;
    return 1;
}

/* button is 0..4 as in button_names, or -1 for the wheel with delta. */
static void raw_mouse(int button, int down, int delta, int injected)
{
    pthread_mutex_lock(&state_lock);
    if (!raw_mouse_registered)
    {
        pthread_mutex_unlock(&state_lock);
        return;
    }
    uintptr_t handle;
    RAWINPUT *raw = raw_record(RIM_TYPEMOUSE, injected ? 0 : 0xD0002, &handle);
    /* RAWMOUSE: usFlags, padding, then usButtonFlags and usButtonData. */
    uint16_t flags = button < 0 ? RI_MOUSE_WHEEL : (uint16_t)(RI_MOUSE_LEFT_DOWN << (button * 2 + (down ? 0 : 1)));
    uint16_t data = button < 0 ? (uint16_t)(int16_t)delta : 0;
    memcpy(raw->data.mouse + 4, &flags, 2);
    memcpy(raw->data.mouse + 6, &data, 2);
    uintptr_t target = raw_mouse_target;
    pthread_mutex_unlock(&state_lock);
    log_line("rawinput hwnd=0x%lx handle=0x%lx mouse %s %s", (unsigned long)target, (unsigned long)handle,
        button < 0 ? "wheel" : button_names[button], button < 0 ? (delta > 0 ? "up" : "down") : (down ? "down" : "up"));
}

static struct { long vid, pid; char serial[64]; } pad_identity[4];

/* "pad <slot> connect [<vid> <pid> [<serial>]]", VID and PID in hexadecimal with or without 0x.
 * A line with an unreadable one is logged and connects nothing. Called with state_lock held. */
static int pad_identity_connect(long slot, char **words, int count)
{
    long vid = 0x045E, pid = 0x028E;
    if (count >= 4 && !(count >= 5 && parse_in_base(words[3], 16, &vid) && parse_in_base(words[4], 16, &pid)
        && vid >= 0 && vid <= 0xFFFF && pid >= 0 && pid <= 0xFFFF))
    {
        log_line("pad %ld connect refused: unreadable vid/pid %s %s", slot, words[3], count >= 5 ? words[4] : "");
        return 0;
    }
    pad_identity[slot].vid = vid;
    pad_identity[slot].pid = pid;
    snprintf(pad_identity[slot].serial, sizeof pad_identity[slot].serial, "%s", count >= 6 ? words[5] : "");
    return 1;
}

typedef struct { uint32_t cbSize; uint8_t ClassGuid[16]; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { char path[128]; char description[64]; char hardware_ids[192]; int hardware_ids_length; char container[40]; } DeviceRecord;
typedef struct { int count; DeviceRecord devices[4]; } DeviceInfoSet;

/* The present physical pads as they stand when the set is made, in slot order. */
void *SetupDiGetClassDevsW(const void *class_guid, const WCHAR *enumerator, uintptr_t parent, uint32_t flags)
{
    (void)class_guid; (void)enumerator; (void)parent; (void)flags;
    ensure_reader();
    DeviceInfoSet *set = calloc(1, sizeof *set);
    if (set == NULL) return (void *)(intptr_t)-1;
    pthread_mutex_lock(&state_lock);
    for (int slot = 0; slot < 4; slot++)
    {
        if (!pads[slot].connected || pads[slot].is_virtual || hidden_from_here(slot)) continue;
        DeviceRecord *device = &set->devices[set->count++];
        long vid = pad_identity[slot].vid, pid = pad_identity[slot].pid;
        if (pad_identity[slot].serial[0]) snprintf(device->path, sizeof device->path, "USB\\VID_%04lX&PID_%04lX\\%s", vid, pid, pad_identity[slot].serial);
        else snprintf(device->path, sizeof device->path, "USB\\VID_%04lX&PID_%04lX\\6&2C4D1E7&0&%d", vid, pid, slot + 1);
        snprintf(device->description, sizeof device->description, "%s", vid == 0x045E ? "Xbox 360 Controller for Windows" : "XUSB Game Controller");
        int first = snprintf(device->hardware_ids, sizeof device->hardware_ids, "USB\\VID_%04lX&PID_%04lX&REV_0114", vid, pid) + 1;
        int second = snprintf(device->hardware_ids + first, sizeof device->hardware_ids - first, "USB\\VID_%04lX&PID_%04lX", vid, pid) + 1;
        device->hardware_ids_length = first + second + 1;
        uint64_t hash = 1469598103934665603ULL;
        for (const char *c = device->path; *c; c++) hash = (hash ^ (uint8_t)*c) * 1099511628211ULL;
        snprintf(device->container, sizeof device->container, "{%08X-%04X-4%03X-8%03X-%012llX}", (uint32_t)(hash >> 32),
            (uint32_t)(hash >> 16) & 0xFFFF, (uint32_t)(hash >> 4) & 0xFFF, (uint32_t)hash & 0xFFF, (unsigned long long)(hash * 31) & 0xFFFFFFFFFFFFULL);
    }
    pthread_mutex_unlock(&state_lock);
    return set;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    if (set == NULL || set == (void *)(intptr_t)-1) return 0;
    free(set);
    return 1;
}

int SetupDiEnumDeviceInfo(void *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    DeviceInfoSet *devices = set;
    if (devices == NULL || data == NULL || data->cbSize != sizeof(SP_DEVINFO_DATA))
    {
        errno = 87;
        return 0;
    }
    if ((int)index >= devices->count)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->DevInst = index + 1;
    data->Reserved = index;
    return 1;
}

static DeviceRecord *device_record(void *set, const SP_DEVINFO_DATA *data)
{
    DeviceInfoSet *devices = set;
    if (devices == NULL || data == NULL || data->Reserved >= (uintptr_t)devices->count) return NULL;
    return &devices->devices[data->Reserved];
}

int SetupDiGetDeviceInstanceIdW(void *set, const SP_DEVINFO_DATA *data, WCHAR *buffer, uint32_t size, uint32_t *required)
{
    DeviceRecord *device = device_record(set, data);
    if (device == NULL)
    {
        errno = 87;
        return 0;
    }
    uint32_t needed = (uint32_t)strlen(device->path) + 1;
    if (required != NULL) *required = needed;
    if (buffer == NULL || size < needed)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    copy_wide(device->path, buffer, (int)size);
    return 1;
}

int SetupDiGetDeviceRegistryPropertyW(void *set, const SP_DEVINFO_DATA *data, uint32_t property, uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required)
{
    DeviceRecord *device = device_record(set, data);
    if (device == NULL)
    {
        errno = 87;
        return 0;
    }
    const char *text;
    int length;
    if (property == SPDRP_DEVICEDESC) text = device->description, length = (int)strlen(text) + 1;
    else if (property == SPDRP_HARDWAREID) text = device->hardware_ids, length = device->hardware_ids_length;
    else if (property == SPDRP_BASE_CONTAINERID) text = device->container, length = (int)strlen(text) + 1;
    else
    {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    if (type != NULL) *type = property == SPDRP_HARDWAREID ? REG_MULTI_SZ : REG_SZ;
    if (required != NULL) *required = (uint32_t)length * 2;
    if (buffer == NULL || size < (uint32_t)length * 2)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    /* The texts are ASCII, one UTF-16 unit a character, embedded terminators included. */
    for (int i = 0; i < length; i++) ((WCHAR *)buffer)[i] = (uint8_t)text[i];
    return 1;
}

/* ================================================================ screen timer
 * gdi32 and user32 for the timer's layered overlay window, and kernel32's named file mappings
 * for RivaTuner's shared memory.
 *
 * Device contexts and DIB sections live in real memory. Each frame UpdateLayeredWindow receives
 * is written, with its per-pixel alpha scaled by the blend alpha, as a PNG to
 * $INPUTSTITCH_FRAME_DIR/overlay-<hwnd>.png (replaced each frame; nothing is written while the
 * variable is unset) and logged as
 *   overlay frame hwnd=0x.. n=<frame> x= y= w= h= alpha=<0..255> file=<path>
 * ShowWindow and SetWindowPos show and hide the window as Windows does, logged as
 * "overlay show|hide hwnd=0x..", and IsWindowVisible answers from that state.
 *
 * A named mapping is the file <name> in $INPUTSTITCH_SHM_DIR (default /dev/shm), so another
 * program, such as the RTSS stand-in (stubs/RTSS), shares it by creating that file; the part of
 * the name before a backslash ("Local\") is dropped. OpenFileMapping fails with error 2 when the
 * file is missing and 5 when it may not be opened.
 */
#include <sys/mman.h>

#define GDI_DC 1
#define GDI_BITMAP 2
#define MAX_GDI 64
#define MAX_OVERLAYS 16
#define MAX_MAPPINGS 16
#define MAPPING_HANDLE_TAG 0x60000000

typedef struct { int32_t cx, cy; } SIZE_;
typedef struct { uint8_t op, flags, alpha, format; } BLENDFUNCTION;
typedef struct { uint32_t size; int32_t width, height; uint16_t planes, bits; uint32_t compression, image_size;
    int32_t x_resolution, y_resolution; uint32_t colors_used, colors_important; } BITMAPINFOHEADER;
typedef struct { uintptr_t base, allocation_base; uint32_t allocation_protect; uintptr_t region_size;
    uint32_t state, protect, type; } MEMORY_BASIC_INFORMATION;

/* A DC holds the object selected into it; a bitmap holds top-down 32-bit BGRA rows. */
typedef struct { int used, kind; uintptr_t selected; int32_t width, height; uint8_t *pixels; } GdiObject;
typedef struct { uintptr_t hwnd; int visible; int32_t x, y, width, height; unsigned long frames; } Overlay;
typedef struct { int used, fd; void *view; size_t length; } Mapping;

static GdiObject gdi[MAX_GDI];
static Overlay overlays[MAX_OVERLAYS];
static Mapping mappings[MAX_MAPPINGS];
static pthread_mutex_t gdi_lock = PTHREAD_MUTEX_INITIALIZER;
/* A memory DC starts with a 1x1 stock bitmap selected, which SelectObject hands back. */
static const uintptr_t stock_bitmap = 0x7F000001;
static const uintptr_t screen_dc = 0x7F000002;

static GdiObject *gdi_find(uintptr_t handle, int kind)
{
    if (handle < 0x7E000001 || handle > 0x7E000000 + MAX_GDI) return NULL;
    GdiObject *object = &gdi[handle - 0x7E000001];
    return object->used && object->kind == kind ? object : NULL;
}

static uintptr_t gdi_new(int kind)
{
    for (int i = 0; i < MAX_GDI; i++)
    {
        if (!gdi[i].used)
        {
            memset(&gdi[i], 0, sizeof gdi[i]);
            gdi[i].used = 1;
            gdi[i].kind = kind;
            return 0x7E000001 + (uintptr_t)i;
        }
    }
    return 0;
}

uintptr_t GetDC(uintptr_t hwnd)
{
    (void)hwnd;
    return screen_dc;
}

int ReleaseDC(uintptr_t hwnd, uintptr_t dc)
{
    (void)hwnd;
    return dc == screen_dc;
}

uintptr_t CreateCompatibleDC(uintptr_t dc)
{
    (void)dc;
    pthread_mutex_lock(&gdi_lock);
    uintptr_t handle = gdi_new(GDI_DC);
    if (handle != 0) gdi_find(handle, GDI_DC)->selected = stock_bitmap;
    pthread_mutex_unlock(&gdi_lock);
    return handle;
}

int DeleteDC(uintptr_t dc)
{
    pthread_mutex_lock(&gdi_lock);
    GdiObject *object = gdi_find(dc, GDI_DC);
    if (object != NULL) object->used = 0;
    pthread_mutex_unlock(&gdi_lock);
    return object != NULL;
}

uintptr_t CreateDIBSection(uintptr_t dc, const BITMAPINFOHEADER *header, uint32_t usage, void **bits, uintptr_t section, uint32_t offset)
{
    (void)dc; (void)usage; (void)section; (void)offset;
    if (bits != NULL) *bits = NULL;
    if (header == NULL || header->bits != 32 || header->width <= 0 || header->height == 0 || header->width > 16384 || abs(header->height) > 16384)
    {
        errno = 87;
        return 0;
    }
    uint8_t *pixels = calloc((size_t)header->width * (size_t)abs(header->height), 4);
    if (pixels == NULL) return 0;
    pthread_mutex_lock(&gdi_lock);
    uintptr_t handle = gdi_new(GDI_BITMAP);
    if (handle != 0)
    {
        GdiObject *object = gdi_find(handle, GDI_BITMAP);
        object->width = header->width;
        object->height = abs(header->height);
        object->pixels = pixels;
    }
    pthread_mutex_unlock(&gdi_lock);
    if (handle == 0) free(pixels);
    else if (bits != NULL) *bits = pixels;
    return handle;
}

uintptr_t SelectObject(uintptr_t dc, uintptr_t value)
{
    pthread_mutex_lock(&gdi_lock);
    GdiObject *object = gdi_find(dc, GDI_DC);
    uintptr_t previous = 0;
    if (object != NULL && (value == stock_bitmap || gdi_find(value, GDI_BITMAP) != NULL))
    {
        previous = object->selected;
        object->selected = value;
    }
    pthread_mutex_unlock(&gdi_lock);
    return previous;
}

int DeleteObject(uintptr_t value)
{
    pthread_mutex_lock(&gdi_lock);
    GdiObject *object = gdi_find(value, GDI_BITMAP);
    if (object != NULL)
    {
        free(object->pixels);
        object->used = 0;
    }
    pthread_mutex_unlock(&gdi_lock);
    return object != NULL;
}

/* Called with gdi_lock held; a window is added on first use. Destroyed windows are not reported
 * here, so a full table takes the place of a hidden one. */
static Overlay *overlay_for(uintptr_t hwnd)
{
    Overlay *free_slot = NULL, *hidden = NULL;
    for (int i = 0; i < MAX_OVERLAYS; i++)
    {
        if (overlays[i].hwnd == hwnd) return &overlays[i];
        if (overlays[i].hwnd == 0 && free_slot == NULL) free_slot = &overlays[i];
        if (!overlays[i].visible && hidden == NULL) hidden = &overlays[i];
    }
    if (free_slot == NULL) free_slot = hidden;
    if (free_slot != NULL)
    {
        memset(free_slot, 0, sizeof *free_slot);
        free_slot->hwnd = hwnd;
    }
    return free_slot;
}

static void overlay_visible(uintptr_t hwnd, int visible)
{
    pthread_mutex_lock(&gdi_lock);
    Overlay *overlay = overlay_for(hwnd);
    int changed = overlay != NULL && overlay->visible != visible;
    if (changed) overlay->visible = visible;
    pthread_mutex_unlock(&gdi_lock);
    if (changed) log_line("overlay %s hwnd=0x%lx", visible ? "show" : "hide", (unsigned long)hwnd);
}

static uint32_t crc_table[256];

static uint32_t crc32_update(uint32_t crc, const uint8_t *data, size_t length)
{
    if (crc_table[1] == 0)
    {
        for (uint32_t n = 0; n < 256; n++)
        {
            uint32_t c = n;
            for (int k = 0; k < 8; k++) c = c & 1 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            crc_table[n] = c;
        }
    }
    for (size_t i = 0; i < length; i++) crc = crc_table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
    return crc;
}

static void put32(uint8_t *at, uint32_t value)
{
    at[0] = (uint8_t)(value >> 24); at[1] = (uint8_t)(value >> 16); at[2] = (uint8_t)(value >> 8); at[3] = (uint8_t)value;
}

static void png_chunk(FILE *file, const char *type, const uint8_t *data, size_t length)
{
    uint8_t head[8];
    put32(head, (uint32_t)length);
    memcpy(head + 4, type, 4);
    uint32_t crc = crc32_update(0xFFFFFFFFu, head + 4, 4);
    crc = crc32_update(crc, data, length) ^ 0xFFFFFFFFu;
    uint8_t tail[4];
    put32(tail, crc);
    fwrite(head, 1, 8, file);
    if (length > 0) fwrite(data, 1, length, file);
    fwrite(tail, 1, 4, file);
}

/* An RGBA PNG whose zlib stream holds stored (uncompressed) blocks, so no library is needed. */
static int write_png(const char *path, const uint8_t *rgba, int width, int height)
{
    size_t row = (size_t)width * 4 + 1, raw_length = row * (size_t)height;
    size_t blocks = (raw_length + 65534) / 65535;
    size_t length = 2 + raw_length + blocks * 5 + 4;
    uint8_t *raw = malloc(raw_length), *zlib = malloc(length);
    FILE *file = fopen(path, "wb");
    if (raw == NULL || zlib == NULL || file == NULL)
    {
        free(raw); free(zlib);
        if (file != NULL) fclose(file);
        return 0;
    }
    for (int y = 0; y < height; y++)
    {
        raw[row * (size_t)y] = 0;
        memcpy(raw + row * (size_t)y + 1, rgba + (size_t)width * 4 * (size_t)y, (size_t)width * 4);
    }
    size_t at = 0;
    zlib[at++] = 0x78; zlib[at++] = 0x01;
    uint32_t a = 1, b = 0;
    for (size_t done = 0; done < raw_length;)
    {
        size_t part = raw_length - done > 65535 ? 65535 : raw_length - done;
        zlib[at++] = done + part == raw_length;
        zlib[at++] = (uint8_t)part; zlib[at++] = (uint8_t)(part >> 8);
        zlib[at++] = (uint8_t)~part; zlib[at++] = (uint8_t)(~part >> 8);
        memcpy(zlib + at, raw + done, part);
        for (size_t i = 0; i < part; i++)
        {
            a = (a + raw[done + i]) % 65521;
            b = (b + a) % 65521;
        }
        at += part;
        done += part;
    }
    put32(zlib + at, (b << 16) | a);
    at += 4;
    static const uint8_t signature[8] = {0x89, 'P', 'N', 'G', '\r', '\n', 0x1A, '\n'};
    uint8_t header[13];
    put32(header, (uint32_t)width);
    put32(header + 4, (uint32_t)height);
    header[8] = 8; header[9] = 6; header[10] = 0; header[11] = 0; header[12] = 0;
    fwrite(signature, 1, 8, file);
    png_chunk(file, "IHDR", header, 13);
    png_chunk(file, "IDAT", zlib, at);
    png_chunk(file, "IEND", NULL, 0);
    int ok = fclose(file) == 0;
    free(raw);
    free(zlib);
    return ok;
}

int UpdateLayeredWindow(uintptr_t hwnd, uintptr_t destination, const POINT *position, const SIZE_ *size, uintptr_t source,
    const POINT *origin, uint32_t key, const BLENDFUNCTION *blend, uint32_t flags)
{
    (void)destination; (void)key; (void)flags;
    if (hwnd == 0 || size == NULL || blend == NULL || size->cx <= 0 || size->cy <= 0)
    {
        errno = 87;
        return 0;
    }
    int ox = origin != NULL ? origin->x : 0, oy = origin != NULL ? origin->y : 0;
    pthread_mutex_lock(&gdi_lock);
    GdiObject *dc = gdi_find(source, GDI_DC);
    GdiObject *bitmap = dc != NULL ? gdi_find(dc->selected, GDI_BITMAP) : NULL;
    Overlay *overlay = overlay_for(hwnd);
    if (bitmap == NULL || overlay == NULL || ox < 0 || oy < 0 || ox + size->cx > bitmap->width || oy + size->cy > bitmap->height)
    {
        pthread_mutex_unlock(&gdi_lock);
        errno = 87;
        return 0;
    }
    /* The screen shows premultiplied BGRA scaled by the blend alpha; the PNG holds it unpremultiplied. */
    uint8_t *rgba = malloc((size_t)size->cx * (size_t)size->cy * 4);
    if (rgba != NULL)
    {
        for (int y = 0; y < size->cy; y++)
        {
            for (int x = 0; x < size->cx; x++)
            {
                const uint8_t *in = bitmap->pixels + ((size_t)(oy + y) * (size_t)bitmap->width + (size_t)(ox + x)) * 4;
                uint8_t *out = rgba + ((size_t)y * (size_t)size->cx + (size_t)x) * 4;
                int alpha = in[3];
                out[0] = alpha == 0 ? 0 : (uint8_t)(in[2] * 255 / alpha > 255 ? 255 : in[2] * 255 / alpha);
                out[1] = alpha == 0 ? 0 : (uint8_t)(in[1] * 255 / alpha > 255 ? 255 : in[1] * 255 / alpha);
                out[2] = alpha == 0 ? 0 : (uint8_t)(in[0] * 255 / alpha > 255 ? 255 : in[0] * 255 / alpha);
                out[3] = (uint8_t)(alpha * blend->alpha / 255);
            }
        }
    }
    if (position != NULL)
    {
        overlay->x = position->x;
        overlay->y = position->y;
    }
    overlay->width = size->cx;
    overlay->height = size->cy;
    unsigned long frame = ++overlay->frames;
    int x = overlay->x, y = overlay->y;
    pthread_mutex_unlock(&gdi_lock);
    const char *folder = getenv("INPUTSTITCH_FRAME_DIR");
    char path[768] = "", temporary[800];
    if (rgba != NULL && folder != NULL && folder[0] != 0)
    {
        snprintf(path, sizeof path, "%s/overlay-%lx.png", folder, (unsigned long)hwnd);
        snprintf(temporary, sizeof temporary, "%s.part", path);
        if (!write_png(temporary, rgba, size->cx, size->cy) || rename(temporary, path) != 0) path[0] = 0;
    }
    free(rgba);
    log_line("overlay frame hwnd=0x%lx n=%lu x=%d y=%d w=%d h=%d alpha=%d file=%s", (unsigned long)hwnd, frame, x, y,
        size->cx, size->cy, blend->alpha, path[0] ? path : "-");
    return 1;
}

#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define SWP_SHOWWINDOW 0x0040
#define SWP_HIDEWINDOW 0x0080

int SetWindowPos(uintptr_t hwnd, uintptr_t after, int x, int y, int width, int height, uint32_t flags)
{
    (void)after;
    if (hwnd == 0) return 0;
    pthread_mutex_lock(&gdi_lock);
    Overlay *overlay = overlay_for(hwnd);
    if (overlay != NULL && !(flags & SWP_NOMOVE))
    {
        overlay->x = x;
        overlay->y = y;
    }
    if (overlay != NULL && !(flags & SWP_NOSIZE))
    {
        overlay->width = width;
        overlay->height = height;
    }
    pthread_mutex_unlock(&gdi_lock);
    if (flags & SWP_SHOWWINDOW) overlay_visible(hwnd, 1);
    if (flags & SWP_HIDEWINDOW) overlay_visible(hwnd, 0);
    return overlay != NULL;
}

/* Returns whether the window was visible before, as Windows does. */
int ShowWindow(uintptr_t hwnd, int command)
{
    if (hwnd == 0) return 0;
    pthread_mutex_lock(&gdi_lock);
    Overlay *overlay = overlay_for(hwnd);
    int was = overlay != NULL && overlay->visible;
    pthread_mutex_unlock(&gdi_lock);
    overlay_visible(hwnd, command != 0);
    return was;
}

/* Other programs' windows (the foreground table) count as visible. */
int IsWindowVisible(uintptr_t hwnd)
{
    int visible = 0;
    pthread_mutex_lock(&gdi_lock);
    for (int i = 0; i < MAX_OVERLAYS; i++)
    {
        if (hwnd != 0 && overlays[i].hwnd == hwnd) visible = overlays[i].visible;
    }
    pthread_mutex_unlock(&gdi_lock);
    if (!visible)
    {
        pthread_mutex_lock(&state_lock);
        visible = hwnd != 0 && find_window(hwnd) != NULL;
        pthread_mutex_unlock(&state_lock);
    }
    return visible;
}

intptr_t OpenFileMapping(uint32_t access, int inherit, const WCHAR *name)
{
    (void)inherit;
    char *text = narrow(name);
    if (text == NULL || text[0] == 0)
    {
        free(text);
        errno = 87;
        return 0;
    }
    char *plain = strrchr(text, '\\') != NULL ? strrchr(text, '\\') + 1 : text;
    for (char *c = plain; *c; c++) if (*c == '/') *c = '_';
    const char *folder = getenv("INPUTSTITCH_SHM_DIR");
    char path[768];
    snprintf(path, sizeof path, "%s/%s", folder != NULL && folder[0] != 0 ? folder : "/dev/shm", plain);
    free(text);
    /* FILE_MAP_WRITE is 2; FILE_MAP_ALL_ACCESS includes it. */
    int fd = open(path, (access & 2) ? O_RDWR : O_RDONLY);
    if (fd < 0)
    {
        errno = errno == ENOENT ? 2 : errno == EACCES || errno == EPERM ? 5 : 6;
        return 0;
    }
    pthread_mutex_lock(&gdi_lock);
    int slot = -1;
    for (int i = 0; i < MAX_MAPPINGS && slot < 0; i++) if (!mappings[i].used) slot = i;
    if (slot >= 0)
    {
        memset(&mappings[slot], 0, sizeof mappings[slot]);
        mappings[slot].used = 1;
        mappings[slot].fd = fd;
    }
    pthread_mutex_unlock(&gdi_lock);
    if (slot < 0)
    {
        close(fd);
        errno = 4;
        return 0;
    }
    return MAPPING_HANDLE_TAG | slot;
}

static Mapping *mapping_find(intptr_t handle)
{
    intptr_t slot = handle - MAPPING_HANDLE_TAG;
    return slot >= 0 && slot < MAX_MAPPINGS && mappings[slot].used ? &mappings[slot] : NULL;
}

/* A view maps the whole file from the offset; one view a mapping, as the program takes. */
void *MapViewOfFile(intptr_t handle, uint32_t access, uint32_t high, uint32_t low, size_t length)
{
    pthread_mutex_lock(&gdi_lock);
    Mapping *mapping = mapping_find(handle);
    struct stat info;
    off_t offset = (off_t)(((uint64_t)high << 32) | low);
    void *view = NULL;
    if (mapping != NULL && mapping->view == NULL && fstat(mapping->fd, &info) == 0 && offset < info.st_size)
    {
        size_t size = length != 0 ? length : (size_t)(info.st_size - offset);
        void *address = mmap(NULL, size, (access & 2) ? PROT_READ | PROT_WRITE : PROT_READ, MAP_SHARED, mapping->fd, offset);
        if (address != MAP_FAILED)
        {
            mapping->view = view = address;
            mapping->length = size;
        }
    }
    pthread_mutex_unlock(&gdi_lock);
    if (view == NULL) errno = mapping == NULL ? 6 : 8;
    return view;
}

int UnmapViewOfFile(void *view)
{
    int done = 0;
    pthread_mutex_lock(&gdi_lock);
    for (int i = 0; i < MAX_MAPPINGS; i++)
    {
        if (view != NULL && mappings[i].used && mappings[i].view == view)
        {
            munmap(view, mappings[i].length);
            mappings[i].view = NULL;
            /* The handle was closed first: the mapping ends with its last view. */
            if (mappings[i].fd < 0) mappings[i].used = 0;
            done = 1;
        }
    }
    pthread_mutex_unlock(&gdi_lock);
    return done;
}

/* Answers for mapped views only: the region is the view rounded up to whole pages. */
size_t VirtualQuery(const void *address, MEMORY_BASIC_INFORMATION *info, size_t length)
{
    size_t page = (size_t)sysconf(_SC_PAGESIZE), answered = 0;
    pthread_mutex_lock(&gdi_lock);
    for (int i = 0; i < MAX_MAPPINGS; i++)
    {
        uintptr_t start = (uintptr_t)mappings[i].view;
        if (mappings[i].used && start != 0 && (uintptr_t)address >= start && (uintptr_t)address < start + mappings[i].length
            && info != NULL && length >= sizeof *info)
        {
            memset(info, 0, sizeof *info);
            info->base = (uintptr_t)address;
            info->allocation_base = start;
            info->allocation_protect = 0x04;
            info->region_size = (mappings[i].length + page - 1) / page * page - ((uintptr_t)address - start);
            info->state = 0x1000;
            info->protect = 0x04;
            info->type = 0x40000;
            answered = sizeof *info;
        }
    }
    pthread_mutex_unlock(&gdi_lock);
    if (answered == 0) errno = 87;
    return answered;
}

/* CloseHandle's part for mapping handles: the view stays valid until it is unmapped. */
static int close_mapping(intptr_t handle)
{
    pthread_mutex_lock(&gdi_lock);
    Mapping *mapping = mapping_find(handle);
    if (mapping != NULL)
    {
        close(mapping->fd);
        if (mapping->view == NULL) mapping->used = 0;
        else mapping->fd = -1;
    }
    pthread_mutex_unlock(&gdi_lock);
    return mapping != NULL;
}

/* ================================================================ network block
 * fwpuclnt: the Windows Filtering Platform as the network block's helper uses it. Engines,
 * dynamic sessions, transactions, sublayers and filters are kept as WFP keeps them: what is added
 * inside a transaction appears only when it commits and is dropped when it aborts, and a dynamic
 * session's sublayers and filters end with its engine handle. Each filter added and removed is
 * logged with its layer and application:
 *   fwp filter add id=<n> layer=<ale-connect-v4|...> app=<path|all> action=block
 *   fwp filter remove id=<n> layer=<...> app=<path|all>
 * An application id is the program's path as UTF-16; resolving one for a missing file fails as
 * Windows fails it. The state lives in this process, as the helper's own view of the engine.
 * winmm: the MCI strings that play the network cues (open, setaudio volume, play [wait], close).
 * Each is checked against the WAV file and logged with its file and volume:
 *   mci open file=<path>   mci play file=<path> volume=<0..1000>   mci close file=<path>
 * "play ... wait" returns after the sound's own length.
 * kernel32's GetNamedPipeClientProcessId: a pipe here is a Unix socket, whose peer is SO_PEERCRED. */
#include <sys/socket.h>

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { WCHAR *name, *description; } FWPM_DISPLAY_DATA0;
typedef struct { uint32_t size; uint8_t *data; } FWP_BYTE_BLOB;
typedef struct { uint32_t type; void *pointer; } FWP_VALUE0;
typedef struct { GUID sessionKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags, txnWaitTimeoutInMSec, processId; void *sid; WCHAR *username; int32_t kernelMode; } FWPM_SESSION0;
typedef struct { GUID subLayerKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey; FWP_BYTE_BLOB providerData; uint16_t weight; } FWPM_SUBLAYER0;
typedef struct { GUID fieldKey; uint32_t matchType; FWP_VALUE0 conditionValue; } FWPM_FILTER_CONDITION0;
typedef struct { uint32_t type; GUID filterType; } FWPM_ACTION0;
typedef struct
{
    GUID filterKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey; FWP_BYTE_BLOB providerData;
    GUID layerKey, subLayerKey; FWP_VALUE0 weight; uint32_t numFilterConditions; FWPM_FILTER_CONDITION0 *filterCondition;
    FWPM_ACTION0 action; union { uint64_t rawContext; GUID providerContextKey; } context; GUID *reserved;
    uint64_t filterId; FWP_VALUE0 effectiveWeight;
} FWPM_FILTER0;

#define FWPM_SESSION_FLAG_DYNAMIC 1
#define FWP_BYTE_BLOB_TYPE 12
#define FWP_ACTION_BLOCK 0x1001
#define FWP_ACTION_PERMIT 0x1002
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define FWP_E_TXN_IN_PROGRESS 0x8032000Bu
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
#define FWP_ENGINE_TAG 0x46570000
#define FWP_MAX_ENGINES 64
#define FWP_MAX_SUBLAYERS 256
#define FWP_MAX_FILTERS 2048

typedef struct { int open, dynamic, transaction; } FwpEngine;
typedef struct { int used, engine, pending; GUID key; } FwpSublayer;
typedef struct { int used, engine, pending; uint64_t id; GUID layer, sublayer; uint32_t action; char app[1024]; } FwpFilter;

static pthread_mutex_t fwp_lock = PTHREAD_MUTEX_INITIALIZER;
static FwpEngine fwp_engines[FWP_MAX_ENGINES];
static FwpSublayer fwp_sublayers[FWP_MAX_SUBLAYERS];
static FwpFilter fwp_filters[FWP_MAX_FILTERS];
static uint64_t fwp_next_filter_id = 1;

static const struct { const char *key, *name; } fwp_layer_names[] = {
    {"c38d57d1-05a7-4c33-904f-7fbceee60e82", "ale-connect-v4"},
    {"4a72393b-319f-44bc-84c3-ba54dcb3b6b4", "ale-connect-v6"},
    {"e1cd9fe7-f4b5-4273-96c0-592e487b8650", "ale-recv-accept-v4"},
    {"a3b42c97-9f04-4672-b87e-cee9c483257f", "ale-recv-accept-v6"},
};

static void fwp_guid_text(const GUID *guid, char *text, size_t capacity)
{
    snprintf(text, capacity, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", guid->Data1, guid->Data2, guid->Data3,
             guid->Data4[0], guid->Data4[1], guid->Data4[2], guid->Data4[3], guid->Data4[4], guid->Data4[5], guid->Data4[6], guid->Data4[7]);
}

static const char *fwp_layer_name(const GUID *layer, char *text, size_t capacity)
{
    fwp_guid_text(layer, text, capacity);
    for (size_t i = 0; i < sizeof fwp_layer_names / sizeof fwp_layer_names[0]; i++)
    {
        if (strcmp(text, fwp_layer_names[i].key) == 0) return fwp_layer_names[i].name;
    }
    return text;
}

static void fwp_log_filter(const char *verb, const FwpFilter *filter)
{
    char guid[40];
    const char *action = filter->action == FWP_ACTION_BLOCK ? "block" : filter->action == FWP_ACTION_PERMIT ? "permit" : "other";
    if (strcmp(verb, "add") == 0)
        log_line("fwp filter add id=%llu layer=%s app=%s action=%s", (unsigned long long)filter->id,
                 fwp_layer_name(&filter->layer, guid, sizeof guid), filter->app, action);
    else
        log_line("fwp filter remove id=%llu layer=%s app=%s", (unsigned long long)filter->id,
                 fwp_layer_name(&filter->layer, guid, sizeof guid), filter->app);
}

/* The engine's index for an open handle, or -1. Called with fwp_lock held. */
static int fwp_engine(intptr_t handle)
{
    int index = (int)(handle - FWP_ENGINE_TAG) - 1;
    if ((handle & ~(intptr_t)0xFFFF) != FWP_ENGINE_TAG || index < 0 || index >= FWP_MAX_ENGINES || !fwp_engines[index].open) return -1;
    return index;
}

/* Ends an engine's open transaction: commit makes its objects visible, abort drops them. */
static void fwp_end_transaction(int engine, int commit)
{
    for (int i = 0; i < FWP_MAX_SUBLAYERS; i++)
    {
        FwpSublayer *sublayer = &fwp_sublayers[i];
        if (!sublayer->used || sublayer->engine != engine || !sublayer->pending) continue;
        if (commit) sublayer->pending = 0;
        else sublayer->used = 0;
    }
    for (int i = 0; i < FWP_MAX_FILTERS; i++)
    {
        FwpFilter *filter = &fwp_filters[i];
        if (!filter->used || filter->engine != engine || !filter->pending) continue;
        if (commit)
        {
            filter->pending = 0;
            fwp_log_filter("add", filter);
        }
        else filter->used = 0;
    }
    fwp_engines[engine].transaction = 0;
}

uint32_t FwpmEngineOpen0(const WCHAR *server, uint32_t authentication, void *identity, const FWPM_SESSION0 *session, intptr_t *engine)
{
    (void)authentication; (void)identity;
    if (server != NULL || engine == NULL) return 87; /* ERROR_INVALID_PARAMETER: only the local engine */
    pthread_mutex_lock(&fwp_lock);
    int index = 0;
    while (index < FWP_MAX_ENGINES && fwp_engines[index].open) index++;
    if (index == FWP_MAX_ENGINES)
    {
        pthread_mutex_unlock(&fwp_lock);
        return 8; /* ERROR_NOT_ENOUGH_MEMORY */
    }
    fwp_engines[index].open = 1;
    fwp_engines[index].transaction = 0;
    fwp_engines[index].dynamic = session != NULL && (session->flags & FWPM_SESSION_FLAG_DYNAMIC) != 0;
    *engine = FWP_ENGINE_TAG + index + 1;
    pthread_mutex_unlock(&fwp_lock);
    return 0;
}

uint32_t FwpmEngineClose0(intptr_t handle)
{
    pthread_mutex_lock(&fwp_lock);
    int engine = fwp_engine(handle);
    if (engine < 0)
    {
        pthread_mutex_unlock(&fwp_lock);
        return 6; /* ERROR_INVALID_HANDLE */
    }
    if (fwp_engines[engine].transaction) fwp_end_transaction(engine, 0);
    if (fwp_engines[engine].dynamic)
    {
        for (int i = 0; i < FWP_MAX_FILTERS; i++)
        {
            if (!fwp_filters[i].used || fwp_filters[i].engine != engine) continue;
            fwp_filters[i].used = 0;
            fwp_log_filter("remove", &fwp_filters[i]);
        }
        for (int i = 0; i < FWP_MAX_SUBLAYERS; i++)
        {
            if (fwp_sublayers[i].engine == engine) fwp_sublayers[i].used = 0;
        }
    }
    fwp_engines[engine].open = 0;
    pthread_mutex_unlock(&fwp_lock);
    return 0;
}

uint32_t FwpmTransactionBegin0(intptr_t handle, uint32_t flags)
{
    (void)flags;
    pthread_mutex_lock(&fwp_lock);
    int engine = fwp_engine(handle);
    uint32_t result = engine < 0 ? 6 : fwp_engines[engine].transaction ? FWP_E_TXN_IN_PROGRESS : 0;
    if (result == 0) fwp_engines[engine].transaction = 1;
    pthread_mutex_unlock(&fwp_lock);
    return result;
}

static uint32_t fwp_finish(intptr_t handle, int commit)
{
    pthread_mutex_lock(&fwp_lock);
    int engine = fwp_engine(handle);
    uint32_t result = engine < 0 ? 6 : !fwp_engines[engine].transaction ? FWP_E_NO_TXN_IN_PROGRESS : 0;
    if (result == 0) fwp_end_transaction(engine, commit);
    pthread_mutex_unlock(&fwp_lock);
    return result;
}

uint32_t FwpmTransactionCommit0(intptr_t handle)
{
    return fwp_finish(handle, 1);
}

uint32_t FwpmTransactionAbort0(intptr_t handle)
{
    return fwp_finish(handle, 0);
}

uint32_t FwpmSubLayerAdd0(intptr_t handle, const FWPM_SUBLAYER0 *sublayer, void *security)
{
    (void)security;
    if (sublayer == NULL) return 87;
    pthread_mutex_lock(&fwp_lock);
    int engine = fwp_engine(handle), free_slot = -1;
    uint32_t result = engine < 0 ? 6 : 0;
    for (int i = 0; result == 0 && i < FWP_MAX_SUBLAYERS; i++)
    {
        if (!fwp_sublayers[i].used) { if (free_slot < 0) free_slot = i; }
        else if (memcmp(&fwp_sublayers[i].key, &sublayer->subLayerKey, sizeof(GUID)) == 0) result = FWP_E_ALREADY_EXISTS;
    }
    if (result == 0 && free_slot < 0) result = 8;
    if (result == 0)
    {
        FwpSublayer *added = &fwp_sublayers[free_slot];
        added->used = 1;
        added->engine = engine;
        added->pending = fwp_engines[engine].transaction;
        added->key = sublayer->subLayerKey;
    }
    pthread_mutex_unlock(&fwp_lock);
    return result;
}

uint32_t FwpmFilterAdd0(intptr_t handle, const FWPM_FILTER0 *filter, void *security, uint64_t *id)
{
    (void)security;
    if (filter == NULL || (filter->numFilterConditions > 0 && filter->filterCondition == NULL)) return 87;
    pthread_mutex_lock(&fwp_lock);
    int engine = fwp_engine(handle), free_slot = -1, sublayer_found = 0;
    for (int i = 0; engine >= 0 && i < FWP_MAX_SUBLAYERS; i++)
    {
        /* A sublayer added in another engine's open transaction is not visible here yet. */
        if (fwp_sublayers[i].used && memcmp(&fwp_sublayers[i].key, &filter->subLayerKey, sizeof(GUID)) == 0 &&
            (!fwp_sublayers[i].pending || fwp_sublayers[i].engine == engine)) sublayer_found = 1;
    }
    for (int i = 0; i < FWP_MAX_FILTERS && free_slot < 0; i++)
    {
        if (!fwp_filters[i].used) free_slot = i;
    }
    uint32_t result = engine < 0 ? 6 : !sublayer_found ? FWP_E_SUBLAYER_NOT_FOUND : free_slot < 0 ? 8 : 0;
    if (result == 0)
    {
        FwpFilter *added = &fwp_filters[free_slot];
        snprintf(added->app, sizeof added->app, "all");
        for (uint32_t i = 0; i < filter->numFilterConditions; i++)
        {
            const FWP_VALUE0 *value = &filter->filterCondition[i].conditionValue;
            const FWP_BYTE_BLOB *blob = value->pointer;
            if (value->type != FWP_BYTE_BLOB_TYPE || blob == NULL || blob->data == NULL || blob->size < 2)
            {
                result = 87;
                break;
            }
            char *app = narrow((const WCHAR *)blob->data);
            snprintf(added->app, sizeof added->app, "%s", app);
            free(app);
        }
        if (result == 0)
        {
            added->used = 1;
            added->engine = engine;
            added->pending = fwp_engines[engine].transaction;
            added->id = fwp_next_filter_id++;
            added->layer = filter->layerKey;
            added->sublayer = filter->subLayerKey;
            added->action = filter->action.type;
            if (id != NULL) *id = added->id;
            if (!added->pending) fwp_log_filter("add", added);
        }
    }
    pthread_mutex_unlock(&fwp_lock);
    return result;
}

uint32_t FwpmGetAppIdFromFileName0(const WCHAR *path, FWP_BYTE_BLOB **app_id)
{
    if (path == NULL || app_id == NULL) return 87;
    char *name = narrow(path);
    struct stat info;
    int found = stat(name, &info) == 0 && S_ISREG(info.st_mode);
    free(name);
    if (!found) return 2; /* ERROR_FILE_NOT_FOUND */
    size_t length = 0;
    while (path[length]) length++;
    FWP_BYTE_BLOB *blob = malloc(sizeof(FWP_BYTE_BLOB) + (length + 1) * sizeof(WCHAR));
    blob->size = (uint32_t)((length + 1) * sizeof(WCHAR));
    blob->data = (uint8_t *)(blob + 1);
    memcpy(blob->data, path, blob->size);
    *app_id = blob;
    return 0;
}

void FwpmFreeMemory0(void **memory)
{
    if (memory == NULL) return;
    free(*memory);
    *memory = NULL;
}

/* ---------------------------------------------------------------- winmm (MCI) */

#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_OUT_OF_MEMORY 264
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_DUPLICATE_ALIAS 289
#define MCIERR_INVALID_FILE 296
#define MCI_MAX_DEVICES 8

typedef struct { int used; char alias[64]; char path[1024]; uint32_t data_bytes, byte_rate, volume; } MciDevice;

static pthread_mutex_t mci_lock = PTHREAD_MUTEX_INITIALIZER;
static MciDevice mci_devices[MCI_MAX_DEVICES];

/* Reads a PCM WAV file's data length and byte rate; 0 when it is no such file. */
static int mci_read_wave(const char *path, uint32_t *data_bytes, uint32_t *byte_rate)
{
    FILE *file = fopen(path, "rb");
    if (file == NULL) return 0;
    uint8_t header[12], chunk[8], format[16];
    int ok = fread(header, 1, 12, file) == 12 && memcmp(header, "RIFF", 4) == 0 && memcmp(header + 8, "WAVE", 4) == 0;
    int have_format = 0, have_data = 0;
    while (ok && !have_data && fread(chunk, 1, 8, file) == 8)
    {
        uint32_t size = chunk[4] | chunk[5] << 8 | chunk[6] << 16 | (uint32_t)chunk[7] << 24;
        if (memcmp(chunk, "fmt ", 4) == 0 && size >= 16 && fread(format, 1, 16, file) == 16)
        {
            uint16_t tag = format[0] | format[1] << 8, bits = format[14] | format[15] << 8;
            *byte_rate = format[8] | format[9] << 8 | format[10] << 16 | (uint32_t)format[11] << 24;
            have_format = tag == 1 && (bits == 8 || bits == 16) && *byte_rate > 0;
            ok = have_format && fseek(file, (long)(size - 16 + (size & 1)), SEEK_CUR) == 0;
        }
        else if (memcmp(chunk, "data", 4) == 0)
        {
            *data_bytes = size;
            have_data = 1;
        }
        else ok = fseek(file, (long)(size + (size & 1)), SEEK_CUR) == 0;
    }
    fclose(file);
    return ok && have_format && have_data;
}

static MciDevice *mci_find(const char *alias)
{
    for (int i = 0; i < MCI_MAX_DEVICES; i++)
    {
        if (mci_devices[i].used && strcasecmp(mci_devices[i].alias, alias) == 0) return &mci_devices[i];
    }
    return NULL;
}

static uint32_t mci_command(char *command)
{
    char verb[32] = "", path[1024] = "", alias[64] = "";
    unsigned volume;
    if (sscanf(command, "%31s", verb) != 1) return MCIERR_UNRECOGNIZED_COMMAND;
    if (strcasecmp(verb, "open") == 0)
    {
        if (sscanf(command, "open \"%1023[^\"]\" type waveaudio alias %63s", path, alias) != 2) return MCIERR_UNRECOGNIZED_COMMAND;
        struct stat info;
        if (stat(path, &info) != 0) return MCIERR_FILE_NOT_FOUND;
        uint32_t data_bytes = 0, byte_rate = 0;
        if (!mci_read_wave(path, &data_bytes, &byte_rate)) return MCIERR_INVALID_FILE;
        pthread_mutex_lock(&mci_lock);
        MciDevice *device = NULL;
        for (int i = 0; device == NULL && i < MCI_MAX_DEVICES; i++)
        {
            if (!mci_devices[i].used) device = &mci_devices[i];
        }
        uint32_t result = mci_find(alias) != NULL ? MCIERR_DUPLICATE_ALIAS : device == NULL ? MCIERR_OUT_OF_MEMORY : 0;
        if (result == 0)
        {
            device->used = 1;
            snprintf(device->alias, sizeof device->alias, "%s", alias);
            snprintf(device->path, sizeof device->path, "%s", path);
            device->data_bytes = data_bytes;
            device->byte_rate = byte_rate;
            device->volume = 1000;
            log_line("mci open file=%s", path);
        }
        pthread_mutex_unlock(&mci_lock);
        return result;
    }
    uint32_t result = 0, wait_ms = 0;
    pthread_mutex_lock(&mci_lock);
    if (strcasecmp(verb, "setaudio") == 0 && sscanf(command, "setaudio %63s volume to %u", alias, &volume) == 2)
    {
        MciDevice *device = mci_find(alias);
        if (device == NULL) result = MCIERR_INVALID_DEVICE_NAME;
        else device->volume = volume > 1000 ? 1000 : volume;
    }
    else if (strcasecmp(verb, "play") == 0 && sscanf(command, "play %63s", alias) == 1)
    {
        MciDevice *device = mci_find(alias);
        if (device == NULL) result = MCIERR_INVALID_DEVICE_NAME;
        else
        {
            log_line("mci play file=%s volume=%u", device->path, device->volume);
            if (strstr(command + 5 + strlen(alias), "wait") != NULL) wait_ms = (uint32_t)((uint64_t)device->data_bytes * 1000 / device->byte_rate);
        }
    }
    else if (strcasecmp(verb, "close") == 0 && sscanf(command, "close %63s", alias) == 1)
    {
        MciDevice *device = mci_find(alias);
        if (device == NULL) result = MCIERR_INVALID_DEVICE_NAME;
        else
        {
            device->used = 0;
            log_line("mci close file=%s", device->path);
        }
    }
    else result = MCIERR_UNRECOGNIZED_COMMAND;
    pthread_mutex_unlock(&mci_lock);
    if (wait_ms > 0) usleep(wait_ms * 1000);
    return result;
}

uint32_t mciSendStringW(const WCHAR *command, WCHAR *answer, uint32_t answer_length, intptr_t callback)
{
    (void)callback;
    if (answer != NULL && answer_length > 0) answer[0] = 0;
    if (command == NULL) return MCIERR_UNRECOGNIZED_COMMAND;
    char *text = narrow(command);
    uint32_t result = mci_command(text);
    free(text);
    return result;
}

int mciGetErrorStringW(uint32_t error, WCHAR *text, uint32_t length)
{
    const char *message = error == MCIERR_UNRECOGNIZED_COMMAND ? "The command is not recognized."
        : error == MCIERR_INVALID_DEVICE_NAME ? "The device is not open."
        : error == MCIERR_FILE_NOT_FOUND ? "The sound file was not found."
        : error == MCIERR_OUT_OF_MEMORY ? "Too many sounds are open."
        : error == MCIERR_DUPLICATE_ALIAS ? "The alias is already in use."
        : error == MCIERR_INVALID_FILE ? "The file is not an 8 or 16 bit PCM WAV file." : NULL;
    if (message == NULL || text == NULL || length == 0) return 0;
    copy_wide(message, text, (int)length);
    return 1;
}

/* ---------------------------------------------------------------- named pipe peers */

int GetNamedPipeClientProcessId(intptr_t pipe, uint32_t *process_id)
{
    struct ucred peer;
    socklen_t size = sizeof peer;
    if (process_id == NULL || getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0)
    {
        errno = 6; /* ERROR_INVALID_HANDLE */
        return 0;
    }
    *process_id = (uint32_t)peer.pid;
    return 1;
}

/* ================================================================ controller takeover:
 * cfgmgr32's device disabling and enabling over the fed physical pads, as SetupAPI above lists
 * them. CM_Locate_DevNodeW finds a pad by its instance path; CM_Disable_DevNode takes it out of
 * its XInput slot, which is then free, and keeps it aside with its state and identity;
 * CM_Enable_DevNode brings it back into the first free slot, as XInput places an arriving pad,
 * under the same instance path. Disabling needs an administrator: here root, as Mono's notion of
 * one. Each change is logged: "device disable <path> slot=<n>", "device enable <path> slot=<n>".
 * A pad is fed under the slot it now holds. Windows keeps a device disabled after the program that
 * disabled it has gone; here the disabled pads are kept in the file INPUTSTITCH_DEVICE_STATE names
 * (one "<path> <vid> <pid>" a line), when it is set, and the next process finds them there. */

#define CR_SUCCESS 0x00
#define CR_FAILURE 0x13
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_INVALID_POINTER 0x03
#define CR_ACCESS_DENIED 0x33
#define MAX_DEVNODES 32

typedef struct { char path[128]; Pad pad; long vid, pid; } DisabledPad;

static DisabledPad disabled_pads[4];
static int disabled_count;
static char devnodes[MAX_DEVNODES][128];
static int devnode_count;

/* The instance path SetupAPI gives the pad in a slot. Called with state_lock held. */
static void slot_instance_path(int slot, char *path, size_t size)
{
    long vid = pad_identity[slot].vid, pid = pad_identity[slot].pid;
    if (pad_identity[slot].serial[0]) snprintf(path, size, "USB\\VID_%04lX&PID_%04lX\\%s", vid, pid, pad_identity[slot].serial);
    else snprintf(path, size, "USB\\VID_%04lX&PID_%04lX\\6&2C4D1E7&0&%d", vid, pid, slot + 1);
}

/* The slot of a present pad by instance path, or -1. Called with state_lock held. */
static int pad_slot_by_path(const char *path)
{
    char candidate[128];
    for (int slot = 0; slot < 4; slot++)
    {
        if (!pads[slot].connected || pads[slot].is_virtual) continue;
        slot_instance_path(slot, candidate, sizeof candidate);
        if (strcasecmp(candidate, path) == 0) return slot;
    }
    return -1;
}

/* Called with state_lock held, before the disabled pads are first looked at. */
static void load_disabled_pads(void)
{
    static int loaded;
    const char *file = getenv("INPUTSTITCH_DEVICE_STATE");
    if (loaded || file == NULL || file[0] == 0) return;
    loaded = 1;
    FILE *in = fopen(file, "r");
    if (in == NULL) return;
    DisabledPad entry;
    memset(&entry, 0, sizeof entry);
    entry.pad.connected = 1;
    while (disabled_count < 4 && fscanf(in, "%127s %li %li", entry.path, &entry.vid, &entry.pid) == 3) disabled_pads[disabled_count++] = entry;
    fclose(in);
}

/* Called with state_lock held, after each change. */
static void save_disabled_pads(void)
{
    const char *file = getenv("INPUTSTITCH_DEVICE_STATE");
    FILE *out = file == NULL || file[0] == 0 ? NULL : fopen(file, "w");
    if (out == NULL) return;
    for (int i = 0; i < disabled_count; i++) fprintf(out, "%s %ld %ld\n", disabled_pads[i].path, disabled_pads[i].vid, disabled_pads[i].pid);
    fclose(out);
}

static int disabled_by_path(const char *path)
{
    for (int i = 0; i < disabled_count; i++)
    {
        if (strcasecmp(disabled_pads[i].path, path) == 0) return i;
    }
    return -1;
}

uint32_t CM_Locate_DevNodeW(uint32_t *devinst, const WCHAR *device_id, uint32_t flags)
{
    (void)flags;
    ensure_reader();
    if (devinst == NULL || device_id == NULL) return CR_INVALID_POINTER;
    char *path = narrow(device_id);
    uint32_t result = CR_NO_SUCH_DEVNODE;
    pthread_mutex_lock(&state_lock);
    load_disabled_pads();
    if (pad_slot_by_path(path) >= 0 || disabled_by_path(path) >= 0)
    {
        int node = 0;
        while (node < devnode_count && strcasecmp(devnodes[node], path) != 0) node++;
        if (node == devnode_count && devnode_count < MAX_DEVNODES) snprintf(devnodes[devnode_count++], sizeof devnodes[0], "%s", path);
        if (node < devnode_count)
        {
            *devinst = (uint32_t)node + 1;
            result = CR_SUCCESS;
        }
    }
    pthread_mutex_unlock(&state_lock);
    free(path);
    return result;
}

uint32_t CM_Disable_DevNode(uint32_t devinst, uint32_t flags)
{
    (void)flags;
    if (devinst == 0 || devinst > (uint32_t)devnode_count) return CR_NO_SUCH_DEVNODE;
    if (geteuid() != 0) return CR_ACCESS_DENIED;
    pthread_mutex_lock(&state_lock);
    const char *path = devnodes[devinst - 1];
    int slot = pad_slot_by_path(path);
    uint32_t result = CR_SUCCESS;
    if (slot >= 0 && disabled_count < 4)
    {
        DisabledPad *aside = &disabled_pads[disabled_count++];
        snprintf(aside->path, sizeof aside->path, "%s", path);
        aside->pad = pads[slot];
        aside->vid = pad_identity[slot].vid;
        aside->pid = pad_identity[slot].pid;
        memset(&pads[slot], 0, sizeof pads[slot]);
        save_disabled_pads();
        log_line("device disable %s slot=%d", path, slot);
    }
    else if (slot >= 0 || disabled_by_path(path) < 0)
    {
        result = slot >= 0 ? CR_FAILURE : CR_NO_SUCH_DEVNODE;
    }
    pthread_mutex_unlock(&state_lock);
    return result;
}

uint32_t CM_Enable_DevNode(uint32_t devinst, uint32_t flags)
{
    (void)flags;
    if (devinst == 0 || devinst > (uint32_t)devnode_count) return CR_NO_SUCH_DEVNODE;
    if (geteuid() != 0) return CR_ACCESS_DENIED;
    pthread_mutex_lock(&state_lock);
    const char *path = devnodes[devinst - 1];
    int index = disabled_by_path(path);
    int slot = 0;
    while (slot < 4 && pads[slot].connected) slot++;
    uint32_t result = CR_SUCCESS;
    if (index >= 0 && slot < 4)
    {
        DisabledPad *aside = &disabled_pads[index];
        pads[slot] = aside->pad;
        pads[slot].state.dwPacketNumber++;
        pad_identity[slot].vid = aside->vid;
        pad_identity[slot].pid = aside->pid;
        /* The last part of the path, serial or port, keeps the pad's instance path in its new slot. */
        snprintf(pad_identity[slot].serial, sizeof pad_identity[slot].serial, "%s", strrchr(aside->path, '\\') + 1);
        log_line("device enable %s slot=%d", path, slot);
        disabled_pads[index] = disabled_pads[--disabled_count];
        save_disabled_pads();
    }
    else if (index >= 0)
    {
        result = CR_FAILURE;
    }
    else if (pad_slot_by_path(path) < 0)
    {
        result = CR_NO_SUCH_DEVNODE;
    }
    pthread_mutex_unlock(&state_lock);
    return result;
}

/* ================================================================ program exit
 * Windows calls the low-level hooks on the thread that installed them; here the channel's reader
 * thread calls them, and Mono attaches it to the runtime as a foreground thread the first time it
 * runs managed code. Still waiting on the channel, it would keep the program from exiting when
 * its window closes, so after each line it leaves the runtime again (Mono attaches it anew on the
 * next hook call). Outside Mono the runtime functions are not found and nothing is done. */
static void leave_runtime(void)
{
    static void *(*internal_current)(void);
    static void *(*root_domain)(void);
    static void *(*thread_attach)(void *);
    static void (*thread_detach)(void *);
    static int looked_up;
    if (!looked_up)
    {
        internal_current = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_thread_internal_current");
        root_domain = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_get_root_domain");
        thread_attach = (void *(*)(void *))dlsym(RTLD_DEFAULT, "mono_thread_attach");
        thread_detach = (void (*)(void *))dlsym(RTLD_DEFAULT, "mono_thread_detach");
        looked_up = 1;
    }
    /* Attaching a thread that is attached already only returns its runtime thread. */
    if (internal_current != NULL && root_domain != NULL && thread_attach != NULL && thread_detach != NULL && internal_current() != NULL)
        thread_detach(thread_attach(root_domain()));
}

/* ================================================================ device hiding:
 * HidHide's view of the pads. The HidHide stand-in (stubs/HidHide/HidHideCLI) keeps the driver's
 * state in the file INPUTSTITCH_HIDHIDE_STATE names (by default inputstitch-hidhide.state in
 * $TMPDIR or /tmp), one entry a line: "hide <instance path>", "app <path>", "cloak on". While
 * cloaking is on, a physical pad whose instance path is hidden is not connected to XInputGetState
 * and is left out of SetupDiGetClassDevsW, unless this process's application is on the list. Its
 * application is its main assembly under Mono (the file Application.ExecutablePath names), else the
 * ".exe" on its command line, else its own executable; paths are compared with links resolved.
 * The file is read again whenever it changes, under the tool's lock. INPUTSTITCH_HIDHIDE_DRIVER=off
 * means no driver, so nothing is hidden. */

#include <sys/file.h>

static char *cloak_text;
static size_t cloak_length;
static struct stat cloak_seen;
static int cloak_on, cloak_allowed;

/* This process's application, links resolved. */
static const char *cloak_application(void)
{
    static char application[4096];
    if (application[0]) return application;
    void *(*main_assembly)(void) = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_assembly_get_main");
    void *(*assembly_image)(void *) = (void *(*)(void *))dlsym(RTLD_DEFAULT, "mono_assembly_get_image");
    const char *(*image_file)(void *) = (const char *(*)(void *))dlsym(RTLD_DEFAULT, "mono_image_get_filename");
    void *assembly = main_assembly != NULL && assembly_image != NULL && image_file != NULL ? main_assembly() : NULL;
    char image[4096];
    if (assembly != NULL) snprintf(image, sizeof image, "%s", image_file(assembly_image(assembly)));
    else own_image(image, sizeof image);
    if (realpath(image, application) == NULL) snprintf(application, sizeof application, "%s", image);
    return application;
}

/* Reads the state file again when it has changed. Called with state_lock held. */
static void cloak_refresh(void)
{
    const char *named = getenv("INPUTSTITCH_HIDHIDE_STATE"), *folder = getenv("TMPDIR");
    char file[4096];
    if (named != NULL && named[0]) snprintf(file, sizeof file, "%s", named);
    else snprintf(file, sizeof file, "%s/inputstitch-hidhide.state", folder != NULL && folder[0] ? folder : "/tmp");
    struct stat now;
    if (stat(file, &now) != 0) memset(&now, 0, sizeof now);
    if (now.st_ino == cloak_seen.st_ino && now.st_size == cloak_seen.st_size && now.st_mtim.tv_sec == cloak_seen.st_mtim.tv_sec
        && now.st_mtim.tv_nsec == cloak_seen.st_mtim.tv_nsec) return;
    free(cloak_text);
    cloak_text = NULL;
    cloak_length = 0;
    cloak_on = cloak_allowed = 0;
    memset(&cloak_seen, 0, sizeof cloak_seen);
    int fd = open(file, O_RDONLY);
    if (fd < 0) return;
    /* The tool changes the file under an exclusive lock. */
    flock(fd, LOCK_SH);
    if (fstat(fd, &cloak_seen) == 0 && (cloak_text = calloc(1, (size_t)cloak_seen.st_size + 1)) != NULL)
    {
        ssize_t length = read(fd, cloak_text, (size_t)cloak_seen.st_size);
        cloak_length = length > 0 ? (size_t)length : 0;
    }
    close(fd);
    /* Each line becomes a string of its own. */
    for (size_t at = 0; at < cloak_length; at += strlen(cloak_text + at) + 1)
    {
        char *line = cloak_text + at, *end = strchr(line, '\n'), resolved[4096];
        if (end != NULL) *end = 0;
        if (strcmp(line, "cloak on") == 0) cloak_on = 1;
        if (strncmp(line, "app ", 4) == 0 && strcmp(realpath(line + 4, resolved) != NULL ? resolved : line + 4, cloak_application()) == 0) cloak_allowed = 1;
    }
}

/* Whether the physical pad in a slot is hidden from this process. Called with state_lock held. */
static int hidden_from_here(int slot)
{
    const char *driver = getenv("INPUTSTITCH_HIDHIDE_DRIVER");
    if (pads[slot].is_virtual || (driver != NULL && strcmp(driver, "off") == 0)) return 0;
    cloak_refresh();
    if (!cloak_on || cloak_allowed) return 0;
    char path[128];
    slot_instance_path(slot, path, sizeof path);
    for (size_t at = 0; at < cloak_length; at += strlen(cloak_text + at) + 1)
    {
        if (strncmp(cloak_text + at, "hide ", 5) == 0 && strcasecmp(cloak_text + at + 5, path) == 0) return 1;
    }
    return 0;
}
