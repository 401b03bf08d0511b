/*
 * Stand-in for the one kernel32 entry Cylavel calls, for Mono on other systems (mapped in
 * Cylavel.exe.config): GetCurrentPackageFullName answers APPMODEL_ERROR_NO_PACKAGE, as Windows
 * answers a process without package identity.
 */
#include <stdint.h>

int32_t GetCurrentPackageFullName(uint32_t *length, uint16_t *name)
{
    (void)length;
    (void)name;
    return 15700;
}
