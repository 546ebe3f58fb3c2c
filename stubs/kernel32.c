/*
 * Stand-in for the two kernel32 calls that GameClientProcess makes, for Mono on Linux, where
 * there is no kernel32. Mono sends kernel32.dll imports to __Internal, so this library, loaded
 * with LD_PRELOAD, answers them from /proc. Build:
 *   gcc -shared -fPIC -o stubs/libkernel32.so stubs/kernel32.c
 */
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/types.h>
#include <unistd.h>

/* Mono's SafeProcessHandle release passes the handle to Mono's own CloseProcess, which leaves a
 * handle alone when the first word it points at is zero. The process id follows that word. */
struct process_handle {
    void *zero;
    int pid;
};

void *OpenProcess(uint32_t desired_access, int inherit_handle, int process_id)
{
    struct process_handle *handle;
    (void)desired_access;
    (void)inherit_handle;
    if (process_id <= 0 || kill(process_id, 0) != 0)
        return NULL;
    handle = calloc(1, sizeof *handle);
    if (handle)
        handle->pid = process_id;
    return handle;
}

/* Writes the UTF-16 image path of the process, with its NUL, into a buffer of *size characters,
 * and sets *size to the number of characters before the NUL. */
int QueryFullProcessImageNameW(struct process_handle *process, int flags, uint16_t *image_path,
                               int *size)
{
    char link[64], path[PATH_MAX];
    ssize_t length, i;
    int written = 0;
    (void)flags;
    snprintf(link, sizeof link, "/proc/%d/exe", process->pid);
    length = readlink(link, path, sizeof path);
    if (length < 0 || length == (ssize_t)sizeof path)
        return 0;
    for (i = 0; i < length;) {
        unsigned char lead = (unsigned char)path[i];
        int extra = lead < 0x80 ? 0 : lead < 0xE0 ? 1 : lead < 0xF0 ? 2 : 3;
        uint32_t point = extra == 0 ? lead : lead & (0x3F >> extra);
        if (i + extra >= length)
            return 0;
        for (i++; extra > 0; extra--, i++)
            point = point << 6 | ((unsigned char)path[i] & 0x3F);
        if (written + (point > 0xFFFF ? 2 : 1) >= *size)
            return 0;
        if (point > 0xFFFF) {
            point -= 0x10000;
            image_path[written++] = (uint16_t)(0xD800 | point >> 10);
            image_path[written++] = (uint16_t)(0xDC00 | (point & 0x3FF));
        } else {
            image_path[written++] = (uint16_t)point;
        }
    }
    image_path[written] = 0;
    *size = written;
    return 1;
}
