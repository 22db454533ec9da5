/* Stand-in for QmakeHttpd, QuizFaber's quiz-results server: it only opens the window QmakeHttpdGui.QmakeHttpdGui
   (a Unix-domain socket, see user32.c), prints each message it gets, answers 1 to those it knows and 0 to others,
   and exits on shut down. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/un.h>

#define QMAKEHTTPD_SHUTDOWN 333
#define QMAKEHTTPD_SHOW_QUIZ_RESULTS 336

static const char *messageNames[] = { "shut down", "stop", "start", "show quiz results" };

static int ReadAll(int fd, void *buf, size_t len)
{
    size_t done = 0;
    ssize_t n = 1;
    while (done < len && (n = read(fd, (char *)buf + done, len - done)) > 0)
    {
        done += n;
    }
    return done == len;
}

int main(void)
{
    struct sockaddr_un addr = { AF_UNIX };
    const char *tmp = getenv("TMPDIR");
    snprintf(addr.sun_path, sizeof(addr.sun_path), "%s/QmakeHttpdGui.QmakeHttpdGui", tmp ? tmp : "/tmp");
    unlink(addr.sun_path);

    int server = socket(AF_UNIX, SOCK_STREAM, 0);
    if (server < 0 || bind(server, (struct sockaddr *)&addr, sizeof(addr)) != 0 || listen(server, 8) != 0)
    {
        perror("QmakeHttpd");
        return 1;
    }
    setvbuf(stdout, NULL, _IOLBF, 0);
    printf("QmakeHttpd: window %s open\n", addr.sun_path);

    for (;;)
    {
        int fd = accept(server, NULL, NULL);
        int32_t header[2];
        if (fd < 0 || !ReadAll(fd, header, sizeof(header)) || header[1] < 0)
        {
            if (fd >= 0)
            {
                close(fd);
            }
            continue;
        }
        char *data = malloc(header[1] + 1);
        int complete = ReadAll(fd, data, header[1]);
        free(data);

        int id = header[0];
        int known = complete && id >= QMAKEHTTPD_SHUTDOWN && id <= QMAKEHTTPD_SHOW_QUIZ_RESULTS;
        printf("QmakeHttpd: message %d (%s)\n", id, known ? messageNames[id - QMAKEHTTPD_SHUTDOWN] : "unknown");
        intptr_t answer = known;
        write(fd, &answer, sizeof(answer));
        close(fd);

        if (known && id == QMAKEHTTPD_SHUTDOWN)
        {
            unlink(addr.sun_path);
            printf("QmakeHttpd: shut down\n");
            return 0;
        }
    }
}
