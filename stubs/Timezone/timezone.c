/*
 * Stand-in for Timezone.dll, the native time-zone finder that ObreLin's TzFindDll calls (no registry
 * serves it). It is not the real library: it has no map of zone borders, and gives for a position
 * the nautical time zone of its longitude (UTC offset = longitude / 15 degrees, rounded), as the
 * IANA id "Etc/GMT", "Etc/GMT-8" (8 hours east) or "Etc/GMT+5" (5 hours west), with an empty country.
 * Built by ObreLin/ObreLin.csproj on Linux (gcc) as libTimezone.so, mapped for Mono by
 * ObreLin.dll.config.
 */
#include <stdio.h>
#include <string.h>
#include <math.h>

enum { TZF_OK = 0, TZF_E_STATE = 6, TZF_E_MISSED = 7 };

#pragma pack(push, 1)
typedef struct {
    char countryISO2[3];
    char countryName[129];
    char timezoneID[129];
} ZoneInfo;
#pragma pack(pop)

static int sLib;    /* the handle points here */

int TZF_InitLib(void **outHandle)
{
    if (!outHandle) return TZF_E_STATE;
    *outHandle = &sLib;
    return TZF_OK;
}

void TZF_ReleaseLib(void *handle)
{
    (void)handle;
}

int TZF_LookUpOne(void *handle, float lat, float lon, ZoneInfo *mainZone)
{
    int hours;

    if (handle != &sLib || !mainZone) return TZF_E_STATE;
    if (lat < -90 || lat > 90 || lon < -180 || lon > 180) return TZF_E_MISSED;

    memset(mainZone, 0, sizeof(*mainZone));
    hours = (int)lroundf(lon / 15.0f);
    if (hours == 0)
        snprintf(mainZone->timezoneID, sizeof(mainZone->timezoneID), "Etc/GMT");
    else    /* the Etc/GMT ids carry the sign inverted: east of Greenwich is "-" */
        snprintf(mainZone->timezoneID, sizeof(mainZone->timezoneID), "Etc/GMT%+d", -hours);
    return TZF_OK;
}
