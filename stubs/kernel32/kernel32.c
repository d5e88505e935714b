/* Stand-in for kernel32.dll's GlobalMemoryStatusEx under Mono, read from this machine's memory
   (sysinfo). env.sh builds it and maps it for Mono through MONO_CONFIG. */
#include <stdint.h>
#include <sys/sysinfo.h>

typedef struct
{
    uint32_t Length;
    uint32_t MemoryLoad;
    uint64_t TotalPhys;
    uint64_t AvailPhys;
    uint64_t TotalPageFile;
    uint64_t AvailPageFile;
    uint64_t TotalVirtual;
    uint64_t AvailVirtual;
    uint64_t AvailExtendedVirtual;
} MemoryStatusEx;

int GlobalMemoryStatusEx(MemoryStatusEx *status)
{
    struct sysinfo info;
    if (status == 0 || sysinfo(&info) != 0 || info.totalram == 0) return 0;
    uint64_t unit = info.mem_unit;
    status->TotalPhys = info.totalram * unit;
    status->AvailPhys = (info.freeram + info.bufferram) * unit;
    status->TotalPageFile = (info.totalram + info.totalswap) * unit;
    status->AvailPageFile = (info.freeram + info.bufferram + info.freeswap) * unit;
    status->TotalVirtual = status->TotalPhys;
    status->AvailVirtual = status->AvailPhys;
    status->AvailExtendedVirtual = 0;
    status->MemoryLoad = (uint32_t)(100 - status->AvailPhys * 100 / status->TotalPhys);
    return 1;
}
