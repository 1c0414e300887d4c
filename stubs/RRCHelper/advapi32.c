/*
 * Stand-in for the three advapi32 privilege calls that the registry watcher makes, for Mono
 * (mapped by RRCsrv.exe.config): this machine has no Windows privileges to enable, so each call
 * succeeds without effect and the token it hands out is empty.
 */
#include <stdint.h>

int LookupPrivilegeValueW(const uint16_t *systemName, const uint16_t *name, uint64_t *luid) { *luid = 0; return 1; }
int LookupPrivilegeValue(const uint16_t *systemName, const uint16_t *name, uint64_t *luid) { *luid = 0; return 1; }
int OpenProcessToken(void *process, uint32_t access, void **token) { *token = 0; return 1; }
int AdjustTokenPrivileges(void *token, int disableAll, void *newState, uint32_t length, void *previous, uint32_t *returnLength) { *returnLength = 0; return 1; }
