/* Stand-in for the Windows service manager: the advapi32.dll service functions that the installer
 * calls, built off Windows as libadvapi32.dll.so beside it. A service is a folder under
 * $WINDOWS_SERVICES_DIR (default ~/.windows-services), shared with ServiceController.cs and sc.exe.
 * .NET passes the names and paths as UTF-16 and the description as UTF-8, and reads errno as the
 * Win32 error. A handle is the folder that it stands for: the store's, or a service's. */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_EXISTS 1073

static void put_utf8(char **out, uint32_t c)
{
    char *o = *out;
    if (c < 0x80) *o++ = c;
    else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
    else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    *out = o;
}

static char *utf8(const uint16_t *text)
{
    size_t n = 0;
    while (text[n]) n++;
    char *result = malloc(3 * n + 1), *o = result;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        put_utf8(&o, c);
    }
    *o = 0;
    return result;
}

/* The service's folder in the store of the manager handle. */
static char *service_folder(intptr_t manager, const uint16_t *name)
{
    char *n = utf8(name), *folder = malloc(strlen((char *)manager) + strlen(n) + 2);
    sprintf(folder, "%s/%s", (char *)manager, n);
    free(n);
    return folder;
}

static void put(const char *folder, const char *file, const char *text)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", folder, file);
    FILE *f = fopen(path, "w");
    if (f) { fputs(text, f); fclose(f); }
}

intptr_t OpenSCManager(const uint16_t *machine, const uint16_t *database, uint32_t access)
{
    char store[4096];
    const char *dir = getenv("WINDOWS_SERVICES_DIR");
    if (dir) snprintf(store, sizeof store, "%s", dir);
    else snprintf(store, sizeof store, "%s/.windows-services", getenv("HOME"));
    mkdir(store, 0755);
    return (intptr_t)strdup(store);
}

intptr_t CreateService(intptr_t manager, const uint16_t *name, const uint16_t *display, uint32_t access,
                       uint32_t type, uint32_t start, uint32_t error_control, const uint16_t *binary)
{
    char *folder = service_folder(manager, name);
    if (mkdir(folder, 0755) != 0) {
        int error = errno == EEXIST ? ERROR_SERVICE_EXISTS : errno;
        free(folder);
        errno = error;
        return 0;
    }
    char *text = utf8(binary), number[16];
    put(folder, "binpath", text);
    free(text);
    text = utf8(display);
    put(folder, "display", text);
    free(text);
    snprintf(number, sizeof number, "%u", start);
    put(folder, "start", number);
    return (intptr_t)folder;
}

intptr_t OpenService(intptr_t manager, const uint16_t *name, uint32_t access)
{
    char *folder = service_folder(manager, name);
    struct stat st;
    if (stat(folder, &st) == 0 && S_ISDIR(st.st_mode)) return (intptr_t)folder;
    free(folder);
    errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return 0;
}

int ChangeServiceConfig2(intptr_t service, uint32_t level, const char **description)
{
    if (!service) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (level == 1) put((char *)service, "description", *description);
    return 1;
}

int DeleteService(intptr_t service)
{
    if (!service) { errno = ERROR_INVALID_HANDLE; return 0; }
    DIR *dir = opendir((char *)service);
    if (!dir) return 0;
    char path[4096];
    for (struct dirent *entry; (entry = readdir(dir));) {
        if (strcmp(entry->d_name, ".") && strcmp(entry->d_name, "..")) {
            snprintf(path, sizeof path, "%s/%s", (char *)service, entry->d_name);
            unlink(path);
        }
    }
    closedir(dir);
    return rmdir((char *)service) == 0;
}

int CloseServiceHandle(intptr_t handle)
{
    if (!handle) { errno = ERROR_INVALID_HANDLE; return 0; }
    free((char *)handle);
    return 1;
}
