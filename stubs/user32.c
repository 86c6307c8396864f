/* Stand-in for Windows' user32 global hotkeys (RegisterHotKey, GetMessage), built into
   libuser32.so beside the exe, where Mono finds it for "user32.dll".
   A key press is a line on the program's standard input naming the key (F1 ... F12);
   GetMessage turns it into a WM_HOTKEY message carrying the id registered for that key.
   Lines that name no registered key are skipped; at the end of input GetMessage waits
   forever, as the Windows message loop never ends on its own. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define WM_HOTKEY 0x0312
#define VK_F1 0x70

typedef struct { int32_t x, y; } POINT;
typedef struct {
    void *hwnd;
    uint32_t message;
    intptr_t wParam, lParam;
    uint32_t time;
    POINT pt;
} MSG;

static struct { int id; unsigned vk; } keys[64];
static int nkeys;

int RegisterHotKey(void *hwnd, int id, unsigned modifiers, unsigned vk) {
    (void)hwnd; (void)modifiers;
    if (nkeys == 64) return 0;
    keys[nkeys].id = id;
    keys[nkeys].vk = vk;
    nkeys++;
    return 1;
}

int GetMessage(MSG *msg, void *hwnd, unsigned min, unsigned max) {
    char line[256];
    (void)hwnd; (void)min; (void)max;
    while (fgets(line, sizeof line, stdin)) {
        char *s = line;
        while (*s == ' ' || *s == '\t') s++;
        if (s[0] != 'F' && s[0] != 'f') continue;
        char *end;
        long n = strtol(s + 1, &end, 10);
        if (end == s + 1 || n < 1 || n > 12) continue;
        unsigned vk = VK_F1 + (unsigned)n - 1;
        for (int i = 0; i < nkeys; i++) {
            if (keys[i].vk != vk) continue;
            memset(msg, 0, sizeof *msg);
            msg->message = WM_HOTKEY;
            msg->wParam = keys[i].id;
            msg->lParam = (intptr_t)vk << 16;
            return 1;
        }
    }
    for (;;) pause();
}
