/*
 * Stand-in for the ISP programming library stm32isp.dll (STM32ISP_Download). No board is attached
 * here: it reads the Intel HEX file, checks each record and its checksum, and reports progress
 * (0-100) with a message per step through the callback, as the real loader does while it writes.
 * It stops when the reply sets cancelRequested. Returns 0, or a non-zero error code.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERR_OPEN_FILE 1
#define ERR_BAD_RECORD 2
#define ERR_CANCELLED 3

#define OPTION_VERIFY 1
#define OPTION_MASS_ERASE 2

typedef struct {
    int port;
    int baud;
    int databits;
    int parity;
    int stopbits;
    int flow;
    int echo;
} COMM_SETTINGS;

typedef struct {
    COMM_SETTINGS commSettings;
    int reserved[5];
} LOADER_SETTINGS;

typedef struct {
    const char *outputMsg;
    int cancelRequested;
} LOADER_CALLBACK;

typedef void (*LOADER_CALLBACK_FUNC)(int progress, LOADER_CALLBACK *callbackData);

/* Reports one step; returns non-zero when the caller asked to cancel. */
static int report(LOADER_CALLBACK_FUNC callback, int progress, const char *message)
{
    LOADER_CALLBACK data;

    data.outputMsg = message;
    data.cancelRequested = 0;
    callback(progress, &data);
    return data.cancelRequested;
}

static int hex_byte(const char *text)
{
    char pair[3] = { text[0], text[1], 0 };
    char *end;
    long value = strtol(pair, &end, 16);

    return (*end != 0 || pair[0] == 0 || pair[1] == 0) ? -1 : (int)value;
}

/* Checks one record; fills its type, address and length. Returns 0 when it is well formed. */
static int check_record(const char *line, int *type, unsigned *address, int *length)
{
    size_t size = strcspn(line, "\r\n");
    int sum = 0;
    int i;

    if (line[0] != ':' || size < 11 || (size - 1) % 2 != 0)
        return -1;
    for (i = 1; i < (int)size; i += 2) {
        int value = hex_byte(line + i);
        if (value < 0)
            return -1;
        sum += value;
    }
    *length = hex_byte(line + 1);
    *address = (unsigned)(hex_byte(line + 3) << 8 | hex_byte(line + 5));
    *type = hex_byte(line + 7);
    if ((int)size != 11 + *length * 2 || (sum & 0xFF) != 0)
        return -1;
    return 0;
}

int STM32ISP_Download(LOADER_SETTINGS *settings, const char *filename, LOADER_CALLBACK_FUNC callback)
{
    char line[600];
    char message[200];
    int records = 0, done = 0, number = 0;
    unsigned base = 0;
    int options = settings->reserved[2];
    FILE *file = fopen(filename, "r");

    if (file == NULL) {
        snprintf(message, sizeof message, "Cannot open file %s", filename);
        report(callback, 0, message);
        return ERR_OPEN_FILE;
    }
    while (fgets(line, sizeof line, file) != NULL)
        if (line[0] == ':')
            records++;
    rewind(file);

    snprintf(message, sizeof message, "Port index %d, %d baud, %d data bits", settings->commSettings.port,
             settings->commSettings.baud, settings->commSettings.databits);
    if (report(callback, 0, message))
        goto cancelled;
    snprintf(message, sizeof message, "Erase: %s, verify: %s",
             (options & OPTION_MASS_ERASE) ? "mass erase" : "pages written",
             (options & OPTION_VERIFY) ? "on" : "off");
    if (report(callback, 0, message))
        goto cancelled;

    while (fgets(line, sizeof line, file) != NULL) {
        int type, length;
        unsigned address;

        number++;
        if (strspn(line, " \t\r\n") == strlen(line))
            continue;
        if (check_record(line, &type, &address, &length) != 0) {
            snprintf(message, sizeof message, "Bad record at line %d", number);
            report(callback, records ? 100 * done / records : 0, message);
            fclose(file);
            return ERR_BAD_RECORD;
        }
        done++;
        if (type == 2)
            base = (unsigned)(hex_byte(line + 9) << 8 | hex_byte(line + 11)) << 4;
        else if (type == 4)
            base = (unsigned)(hex_byte(line + 9) << 8 | hex_byte(line + 11)) << 16;
        if (type == 0)
            snprintf(message, sizeof message, "Write %d bytes at 0x%08X", length, base + address);
        else
            snprintf(message, sizeof message, "Record type %02X", type);
        if (report(callback, 100 * done / records, message))
            goto cancelled;
    }
    fclose(file);
    if ((options & OPTION_VERIFY) && report(callback, 100, "Verify OK"))
        return ERR_CANCELLED;
    report(callback, 100, "Download complete");
    return 0;

cancelled:
    fclose(file);
    report(callback, 100 * done / (records ? records : 1), "Cancelled");
    return ERR_CANCELLED;
}
