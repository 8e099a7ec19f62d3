/* Stand-in for Windows' kernel32.dll under Mono on Linux: only GlobalMemoryStatusEx, which
   MainForm.Ram() calls. It reads this machine's memory from /proc/meminfo. The build compiles
   it into libkernel32.so beside NiyeYavas.exe, and src/App.config maps kernel32.dll to it. */
#include <stdint.h>
#include <stdio.h>

typedef struct
{
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    unsigned long long v, total = 0, avail = 0;
    char line[256];
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, "MemTotal: %llu kB", &v) == 1) total = v * 1024;
        else if (sscanf(line, "MemAvailable: %llu kB", &v) == 1) avail = v * 1024;
    }
    fclose(f);
    if (!total) return 0;
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    return 1;
}
