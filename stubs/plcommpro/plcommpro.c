/*
 * Stand-in for the Pull SDK's plcommpro.dll, a Windows-only native library that can't be had here.
 * Built into libplcommpro.so beside Program.exe; Connect, GetDeviceData and Disconnect speak the
 * device stand-in's line protocol (stubs/device) over TCP.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

/* Reads one line, without its newline, into line; returns its length, or -1 when the link ends. */
static int read_line(int fd, char *line, int size)
{
    int n = 0;
    char c;
    while (recv(fd, &c, 1, 0) == 1) {
        if (c == '\n') {
            line[n] = 0;
            return n;
        }
        if (n < size - 1)
            line[n++] = c;
    }
    return -1;
}

static int send_text(int fd, const char *text)
{
    size_t len = strlen(text);
    return send(fd, text, len, 0) == (ssize_t)len ? 0 : -1;
}

/* The value of key (such as "port=") in a comma list of key=value pairs, copied into value. */
static int param(const char *params, const char *key, char *value, int size)
{
    const char *p = params;
    size_t len = strlen(key);
    while (p && *p) {
        if (strncmp(p, key, len) == 0) {
            const char *end = strchr(p + len, ',');
            int n = end ? (int)(end - p - len) : (int)strlen(p + len);
            if (n >= size)
                return -1;
            memcpy(value, p + len, n);
            value[n] = 0;
            return 0;
        }
        p = strchr(p, ',');
        if (p)
            p++;
    }
    return -1;
}

/* Connects to the device at ipaddress= and port= of params; a handle when it is an access panel, else NULL. */
void *Connect(const char *params)
{
    char ip[64], port[16], answer[64];
    struct sockaddr_in addr;
    int fd;

    if (param(params, "ipaddress=", ip, sizeof ip) || param(params, "port=", port, sizeof port))
        return NULL;
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons((uint16_t)atoi(port));
    if (inet_pton(AF_INET, ip, &addr.sin_addr) != 1)
        return NULL;
    fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
        return NULL;
    if (connect(fd, (struct sockaddr *)&addr, sizeof addr) == 0 && send_text(fd, "PULL\n") == 0
        && read_line(fd, answer, sizeof answer) >= 0 && strcmp(answer, "OK pull") == 0)
        return (void *)(intptr_t)(fd + 1);
    close(fd);
    return NULL;
}

/*
 * Reads a table into buffer, NUL-ended; returns its byte count, the device's negative answer, or -2
 * when the text and its NUL do not fit in size.
 */
int GetDeviceData(void *handle, char *buffer, int size, const char *table, const char *fields,
                  const char *filter, const char *options)
{
    int fd = (int)(intptr_t)handle - 1;
    char line[64];
    char *request;
    int count, got = 0;

    (void)filter;
    (void)options;
    request = malloc(strlen(table) + strlen(fields) + 9);
    if (!request)
        return -1;
    sprintf(request, "TABLE %s %s\n", table, fields);
    count = send_text(fd, request);
    free(request);
    if (count < 0 || read_line(fd, line, sizeof line) < 0)
        return -1;
    count = atoi(line);
    if (count < 0)
        return count;

    /* The text is read off the link in full, whether it fits or not. */
    while (got < count) {
        char chunk[4096];
        int want = count - got < (int)sizeof chunk ? count - got : (int)sizeof chunk;
        int n = (int)recv(fd, chunk, want, 0);
        if (n <= 0)
            return -1;
        if (count < size)
            memcpy(buffer + got, chunk, n);
        got += n;
    }
    if (count >= size)
        return -2;
    buffer[count] = 0;
    return count;
}

void Disconnect(void *handle)
{
    close((int)(intptr_t)handle - 1);
}
