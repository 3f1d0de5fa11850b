/* Stand-in for the 3D scanner control library (libcontrolscanner), bound by
 * cysario.unity.controlscanner.bindings.ControlScanner. A plain stand-in for a device that is not
 * connected: no scanner is found, so no handle is created, an acquisition never starts and there
 * is no scan file. */
#include <stddef.h>

void *create_scan_3D(void)
{
    return NULL;
}

void delete_scan_3D(void *scan3D)
{
}

/* Returns a 4-byte BOOL (the default .NET marshalling of bool): 0, nothing was started. */
int launch_acquisition(void *scan3D, float startAngle, float endAngle, float stepAngle)
{
    return 0;
}

void stop_acquisition(void *scan3D)
{
}

const char *get_scan_file_path(void *scan3D)
{
    return NULL;
}

void clean_scan_files(void *scan3D)
{
}
