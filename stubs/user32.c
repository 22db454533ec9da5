/* Stand-in for the two user32.dll calls of src/QmakeHttpdServer.cs, FindWindow and SendMessage.
   A window here is a Unix-domain stream socket at <TMPDIR, else /tmp>/<class name>.<window name>;
   a window handle is its index in the table of windows found, plus one. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/un.h>

#define WM_COPYDATA 0x4a
#define MAX_WINDOWS 16

typedef struct
{
    intptr_t dwData;
    int cbData;
    void *lpData;
} COPYDATASTRUCT;

static struct sockaddr_un windows[MAX_WINDOWS];
static int windowCount;

static int ConnectWindow(const struct sockaddr_un *addr)
{
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd >= 0 && connect(fd, (const struct sockaddr *)addr, sizeof(*addr)) != 0)
    {
        close(fd);
        fd = -1;
    }
    return fd;
}

intptr_t FindWindow(const char *className, const char *windowName)
{
    struct sockaddr_un addr = { AF_UNIX };
    const char *tmp = getenv("TMPDIR");
    snprintf(addr.sun_path, sizeof(addr.sun_path), "%s/%s.%s", tmp ? tmp : "/tmp", className, windowName);

    int fd = ConnectWindow(&addr);
    if (fd < 0)
    {
        return 0;
    }
    close(fd);

    int i = 0;
    while (i < windowCount && strcmp(windows[i].sun_path, addr.sun_path) != 0)
    {
        i++;
    }
    if (i == windowCount)
    {
        if (windowCount == MAX_WINDOWS)
        {
            return 0;
        }
        windows[windowCount++] = addr;
    }
    return i + 1;
}

intptr_t SendMessage(intptr_t hwnd, unsigned int msg, intptr_t wparam, const COPYDATASTRUCT *cds)
{
    intptr_t answer = 0;
    int fd = (msg == WM_COPYDATA && hwnd > 0 && hwnd <= windowCount) ? ConnectWindow(&windows[hwnd - 1]) : -1;
    if (fd < 0)
    {
        return 0;
    }
    int32_t header[2] = { (int32_t)cds->dwData, cds->cbData };
    if (write(fd, header, sizeof(header)) != sizeof(header)
        || (cds->cbData > 0 && write(fd, cds->lpData, cds->cbData) != cds->cbData)
        || read(fd, &answer, sizeof(answer)) != sizeof(answer))
    {
        answer = 0;
    }
    close(fd);
    return answer;
}
