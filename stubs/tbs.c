/*
 * Stand-in for Windows' TPM Base Services (tbs.dll), for Linux only. The TPM is a device; here it
 * is Debian's swtpm, a TPM 2.0 emulator. Each TBS context is one connection to swtpm's server unix
 * socket, whose path TBS_SWTPM_SOCKET gives, and each submitted command goes to it whole, with the
 * TPM's response handed back as it came. Built as libtbs.dll.so so that .NET's DllImport("tbs.dll")
 * finds it through LD_LIBRARY_PATH.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define TBS_SUCCESS 0x00000000u
#define TBS_E_INTERNAL_ERROR 0x80284001u
#define TBS_E_BAD_PARAMETER 0x80284002u
#define TBS_E_INSUFFICIENT_BUFFER 0x80284005u
#define TBS_E_TPM_NOT_FOUND 0x8028400Fu

static int write_all(int fd, const uint8_t *bytes, size_t length)
{
    while (length > 0) {
        ssize_t written = write(fd, bytes, length);
        if (written <= 0) return -1;
        bytes += written;
        length -= (size_t)written;
    }
    return 0;
}

static int read_all(int fd, uint8_t *bytes, size_t length)
{
    while (length > 0) {
        ssize_t got = read(fd, bytes, length);
        if (got <= 0) return -1;
        bytes += got;
        length -= (size_t)got;
    }
    return 0;
}

uint32_t Tbsi_Context_Create(const void *context_params, intptr_t *context)
{
    const char *path = getenv("TBS_SWTPM_SOCKET");
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    if (context_params == NULL || context == NULL) return TBS_E_BAD_PARAMETER;
    if (path == NULL || strlen(path) >= sizeof address.sun_path) return TBS_E_TPM_NOT_FOUND;
    strcpy(address.sun_path, path);
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd < 0) return TBS_E_INTERNAL_ERROR;
    if (connect(fd, (struct sockaddr *)&address, sizeof address) != 0) {
        close(fd);
        return TBS_E_TPM_NOT_FOUND;
    }
    /* The descriptor plus one, so that a valid context is never zero. */
    *context = (intptr_t)fd + 1;
    return TBS_SUCCESS;
}

uint32_t Tbsip_Context_Close(intptr_t context)
{
    if (context <= 0) return TBS_E_BAD_PARAMETER;
    close((int)(context - 1));
    return TBS_SUCCESS;
}

uint32_t Tbsip_Submit_Command(intptr_t context, uint32_t locality, uint32_t priority,
    const uint8_t *command, uint32_t command_length, uint8_t *result, uint32_t *result_length)
{
    (void)locality;
    (void)priority;
    if (context <= 0 || command == NULL || result == NULL || result_length == NULL || command_length < 10)
        return TBS_E_BAD_PARAMETER;
    int fd = (int)(context - 1);
    uint8_t header[10];
    if (write_all(fd, command, command_length) != 0 || read_all(fd, header, sizeof header) != 0)
        return TBS_E_INTERNAL_ERROR;
    uint32_t size = (uint32_t)header[2] << 24 | (uint32_t)header[3] << 16 | (uint32_t)header[4] << 8 | header[5];
    if (size < sizeof header) return TBS_E_INTERNAL_ERROR;
    if (size > *result_length) return TBS_E_INSUFFICIENT_BUFFER;
    memcpy(result, header, sizeof header);
    if (read_all(fd, result + sizeof header, size - sizeof header) != 0) return TBS_E_INTERNAL_ERROR;
    *result_length = size;
    return TBS_SUCCESS;
}
