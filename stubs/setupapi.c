/* Stand-in for Windows' setupapi.dll, built as libsetupapi.so beside InstallLocalPultDriver.exe
 * off Windows: SetupCopyOEMInf as Program.Main calls it. The driver store is the folder INF
 * under the folder that the environment variable WINDIR names; the INF is copied there as
 * oem<N>.inf, and a copy with the same content already there counts as installed. On failure it
 * returns FALSE with errno set, which mono hands to Marshal.GetLastWin32Error. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static char *read_file(const char *path, long *size)
{
    FILE *f = fopen(path, "rb");
    char *data = NULL;
    if (!f)
        return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (*size = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0
        && (data = malloc(*size + 1)) && fread(data, 1, *size, f) != (size_t)*size)
    {
        free(data);
        data = NULL;
        errno = EIO;
    }
    fclose(f);
    return data;
}

int SetupCopyOEMInf(const char *SourceInfFileName, const char *OEMSourceMediaLocation,
                    int OEMSourceMediaType, int CopyStyle, char *DestinationInfFileName,
                    int DestinationInfFileNameSize, int RequiredSize,
                    char *DestinationInfFileNameComponent)
{
    const char *windir = getenv("WINDIR");
    char store[4096], path[4200];
    long size, old_size;
    int n, same;
    char *inf, *old;
    FILE *f;

    (void)OEMSourceMediaLocation; (void)OEMSourceMediaType; (void)CopyStyle;
    (void)DestinationInfFileName; (void)DestinationInfFileNameSize; (void)RequiredSize;
    (void)DestinationInfFileNameComponent;
    if (!windir || !*windir)
    {
        errno = ENOENT;
        return 0;
    }
    if (!(inf = read_file(SourceInfFileName, &size)))
        return 0;
    snprintf(store, sizeof store, "%s/INF", windir);
    if (mkdir(store, 0755) != 0 && errno != EEXIST)
    {
        free(inf);
        return 0;
    }
    for (n = 0;; n++)
    {
        snprintf(path, sizeof path, "%s/oem%d.inf", store, n);
        if (!(old = read_file(path, &old_size)))
            break;
        same = old_size == size && memcmp(old, inf, size) == 0;
        free(old);
        if (same)
        {
            free(inf);
            return 1;
        }
    }
    f = fopen(path, "wb");
    same = f && fwrite(inf, 1, size, f) == (size_t)size;
    if (f && fclose(f) != 0)
        same = 0;
    free(inf);
    return same;
}
