/* Stand-in for user32.dll's SendInput, which Mono on Linux has not: built as libuser32.so, it
   injects nothing into the desktop. It records each event it is handed as one line, in the file
   named by DORDAVIO_INPUT_LOG, else on standard error, and returns the number of events. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { int32_t x, y, data, flags, time; uintptr_t extra; } mouse_input;
typedef struct { uint16_t key, scan; int32_t flags, time; uintptr_t extra; } keyboard_input;
typedef struct { int32_t type; union { mouse_input mouse; keyboard_input keyboard; } data; } input;

unsigned int SendInput(unsigned int count, const input *inputs, int size)
{
    const char *path = getenv("DORDAVIO_INPUT_LOG");
    FILE *out = path ? fopen(path, "a") : stderr;
    if (!out)
        return 0;
    for (unsigned int i = 0; i < count; i++) {
        const input *event = (const input *)((const char *)inputs + (size_t)i * size);
        if (event->type == 0)
            fprintf(out, "mouse x=%d y=%d data=%d flags=0x%x\n", event->data.mouse.x, event->data.mouse.y,
                    event->data.mouse.data, event->data.mouse.flags);
        else
            fprintf(out, "key code=%u flags=0x%x\n", event->data.keyboard.key, event->data.keyboard.flags);
    }
    if (out != stderr)
        fclose(out);
    return count;
}
