/*
 * Stand-in for the virtual USB bus driver's control library (BusControlLibrary.dll), built to
 * libBusControlLibrary.so. There is no USB bus here: ConnectPhone reports the device ready and
 * then plays the USB host's part. Once a second it sends the host's heartbeat control request
 * (8-byte USB setup header + 33-byte HB output report) through the control callback, and once
 * each the hex lines of the file named by BTOE_USB_HOST_REQUESTS, if set. What the service posts
 * back (interrupts, audio) is logged as hex through the default log callback.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*StateChangeCallback)(void *context, int state);
typedef int (*UsbCallback)(void *context, unsigned char *data, unsigned int *dataLen);
typedef void (*LogCallback)(int level, const char *log, int logLen);

enum { DEVICE_STATE_PDO_READY = 1, DEVICE_STATE_PDO_NOT_READY = 2 };
enum { LOG_LEVEL_ERROR = 2, LOG_LEVEL_INFORMATION = 4 };
#define CONTROL_BUFFER_SIZE 4096
#define HB_REPORT_SIZE 33

static StateChangeCallback s_stateCb;
static UsbCallback s_controlCb;
static LogCallback s_logCb;
static void *s_context;
static pthread_t s_hostThread;
static volatile int s_running;
static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;

static void log_text(int level, const char *text)
{
    if (s_logCb)
        s_logCb(level, text, (int)strlen(text));
}

static void log_hex(const char *prefix, const unsigned char *data, unsigned int len)
{
    size_t size = strlen(prefix) + len * 3 + 32;
    char *text = malloc(size);
    int pos = snprintf(text, size, "%s (%u bytes):", prefix, len);
    for (unsigned int i = 0; i < len; i++)
        pos += snprintf(text + pos, size - pos, " %02X", data[i]);
    log_text(LOG_LEVEL_INFORMATION, text);
    free(text);
}

/* One control transfer as the USB host makes it: the request goes in, the reply comes back in the same buffer. */
static void host_control(const unsigned char *request, unsigned int len)
{
    unsigned char buffer[CONTROL_BUFFER_SIZE];
    unsigned int dataLen = len;
    memset(buffer, 0, sizeof buffer);
    memcpy(buffer, request, len);
    log_hex("Host control request", request, len);
    if (s_controlCb && s_controlCb(s_context, buffer, &dataLen))
        log_hex("Host control response", buffer, dataLen);
    else
        log_text(LOG_LEVEL_ERROR, "Host control request failed");
}

static void send_request_file(const char *path)
{
    FILE *file = fopen(path, "r");
    char line[4096];
    if (!file)
    {
        log_text(LOG_LEVEL_ERROR, "Cannot open BTOE_USB_HOST_REQUESTS file");
        return;
    }
    while (s_running && fgets(line, sizeof line, file))
    {
        unsigned char request[CONTROL_BUFFER_SIZE];
        unsigned int len = 0;
        char *p = line;
        unsigned int byte;
        int used;
        while (len < sizeof request && sscanf(p, " %2x%n", &byte, &used) == 1)
        {
            request[len++] = (unsigned char)byte;
            p += used;
        }
        if (len > 0)
            host_control(request, len);
    }
    fclose(file);
}

static void *host_worker(void *unused)
{
    /* SET_REPORT (output report 3) with wLength = 33, then the HB report: output report, HB + first-and-last chunk, size 2. */
    unsigned char hb[8 + HB_REPORT_SIZE] = { 0x21, 0x09, 0x03, 0x02, 0x00, 0x00, HB_REPORT_SIZE, 0x00, 0x03, 0xC1, 0x02, 0x00 };
    const char *requests = getenv("BTOE_USB_HOST_REQUESTS");
    int requestsSent = 0;
    (void)unused;
    while (s_running)
    {
        host_control(hb, sizeof hb);
        if (!requestsSent && requests && *requests)
        {
            requestsSent = 1;
            send_request_file(requests);
        }
        for (int i = 0; i < 10 && s_running; i++)
            usleep(100000);
    }
    return NULL;
}

static void stop_host(void)
{
    pthread_mutex_lock(&s_lock);
    if (s_running)
    {
        s_running = 0;
        if (pthread_equal(pthread_self(), s_hostThread))
            pthread_detach(s_hostThread);
        else
            pthread_join(s_hostThread, NULL);
    }
    pthread_mutex_unlock(&s_lock);
}

int InitDevice(StateChangeCallback cb, UsbCallback controlCb, UsbCallback isoCb, LogCallback defaultLogCb, LogCallback isoLogCb, void *context)
{
    (void)isoCb;
    (void)isoLogCb;
    s_stateCb = cb;
    s_controlCb = controlCb;
    s_logCb = defaultLogCb;
    s_context = context;
    log_text(LOG_LEVEL_INFORMATION, "InitDevice: virtual USB bus stand-in ready");
    return 1;
}

int ConnectPhone(unsigned short vid, unsigned short pid, const unsigned char *deviceName, const unsigned char *phoneIp)
{
    char text[512], name[81];
    int n = 0;
    /* The name comes as UTF-16LE; its low bytes are enough for the log. */
    for (int i = 0; i < 80 && deviceName && deviceName[2 * i]; i++)
        name[n++] = (char)deviceName[2 * i];
    name[n] = 0;
    snprintf(text, sizeof text, "ConnectPhone: vid=0x%04X pid=0x%04X name=%s ip=%.64s", vid, pid, name, phoneIp ? (const char *)phoneIp : "");
    log_text(LOG_LEVEL_INFORMATION, text);
    stop_host();
    if (s_stateCb)
        s_stateCb(s_context, DEVICE_STATE_PDO_READY);
    pthread_mutex_lock(&s_lock);
    s_running = 1;
    pthread_create(&s_hostThread, NULL, host_worker, NULL);
    pthread_mutex_unlock(&s_lock);
    return 1;
}

int DisconnectPhone(void)
{
    log_text(LOG_LEVEL_INFORMATION, "DisconnectPhone");
    stop_host();
    if (s_stateCb)
        s_stateCb(s_context, DEVICE_STATE_PDO_NOT_READY);
    return 1;
}

void DeInitDevice(void)
{
    stop_host();
    log_text(LOG_LEVEL_INFORMATION, "DeInitDevice");
    s_stateCb = NULL;
    s_controlCb = NULL;
    s_logCb = NULL;
}

int PostHidinterruptData(const unsigned char *data, unsigned int len)
{
    log_hex("PostHidinterruptData", data, len);
    return 1;
}

int PostAudioIsoData(const unsigned char *data, unsigned int len)
{
    log_hex("PostAudioIsoData", data, len);
    return 1;
}
