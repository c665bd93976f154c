// Stand-in for the HCL/Lotus Notes C API (nnotes.dll) for this project, not the real product.
// TIMEDATE in the real encoding: Innards[0] = 1/100 s since midnight GMT (ALLDAY for a date only),
// Innards[1] = Julian day in bits 0-23 (ANYDAY for a time only), zone hours in bits 24-27,
// quarter hours in bits 28-29, bit 30 = zone east of GMT, bit 31 = daylight saving observed.
// Text is written as "yyyy-MM-dd HH:mm:ss" in the process' local time zone: DateTime.TryParse
// reads that form in every culture.
#include "nnotes.h"

#include <cstdlib>
#include <ctime>

static const int64_t UNIX_JDN = 2440588;   // Julian day of 1970-01-01

static int64_t jdnFromDate(int y, int m, int d) {
    int a = (14 - m) / 12;
    int64_t yy = y + 4800 - a, mm = m + 12 * a - 3;
    return d + (153 * mm + 2) / 5 + 365 * yy + yy / 4 - yy / 100 + yy / 400 - 32045;
}

static void dateFromJdn(int64_t jdn, int& y, int& m, int& d) {
    int64_t a = jdn + 32044, b = (4 * a + 3) / 146097, c = a - 146097 * b / 4;
    int64_t dd = (4 * c + 3) / 1461, e = c - 1461 * dd / 4, mm = (5 * e + 2) / 153;
    d = (int)(e - (153 * mm + 2) / 5 + 1);
    m = (int)(mm + 3 - 12 * (mm / 10));
    y = (int)(100 * b + dd - 4800 + mm / 10);
}

static bool validDay(DWORD in1) { DWORD j = in1 & 0xFFFFFF; return j > 1721426 && j < 5373484; }  // years 1..9999

TIMEDATE tdFromUnix(int64_t secs, int hundredths) {
    int64_t days = secs >= 0 ? secs / 86400 : -((-secs + 86399) / 86400);
    int64_t rem = secs - days * 86400;
    TIMEDATE t;
    t.Innards[0] = (DWORD)(rem * 100 + hundredths);
    t.Innards[1] = (DWORD)(UNIX_JDN + days);
    return t;
}

bool tdToUnix(const TIMEDATE& td, int64_t& secs) {
    if (td.Innards[0] == ALLDAY || td.Innards[1] == ANYDAY || td.Innards[0] >= 8640000 || !validDay(td.Innards[1]))
        return false;
    secs = ((int64_t)(td.Innards[1] & 0xFFFFFF) - UNIX_JDN) * 86400 + td.Innards[0] / 100;
    return true;
}

TIMEDATE tdNow() {
    if (const char* e = getenv("NOTES_NOW")) {          // a fixed clock for repeatable runs
        TIMEDATE t;
        if (tdParse(e, t)) return t;
    }
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return tdFromUnix(ts.tv_sec, (int)(ts.tv_nsec / 10000000));
}

int64_t tdCompareKey(const TIMEDATE& td) {
    int64_t s;
    if (tdToUnix(td, s)) return s * 100 + td.Innards[0] % 100;
    if (td.Innards[0] == ALLDAY && validDay(td.Innards[1])) return ((int64_t)(td.Innards[1] & 0xFFFFFF) - UNIX_JDN) * 8640000;
    return td.Innards[0];
}

// Accepts "yyyy-mm-dd", "hh:mm[:ss]", "yyyy-mm-dd[T ]hh:mm[:ss[.ff]][Z|+hh:mm|-hh:mm]".
// Without a zone the time is GMT, or local time if localDefault is set (formula literals).
bool tdParse(const std::string& s0, TIMEDATE& td, bool localDefault) {
    std::string s = s0;
    while (!s.empty() && isspace((unsigned char)s.back())) s.pop_back();
    int y = 0, mo = 0, d = 0, h = 0, mi = 0, sec = 0, hs = 0, n = 0;
    const char* p = s.c_str();
    bool hasDate = false, hasTime = false;
    if (sscanf(p, "%4d-%2d-%2d%n", &y, &mo, &d, &n) == 3) { hasDate = true; p += n; }
    if (hasDate && (*p == 'T' || *p == ' ')) p++;
    if (sscanf(p, "%2d:%2d%n", &h, &mi, &n) == 2) {
        hasTime = true; p += n;
        if (sscanf(p, ":%2d%n", &sec, &n) == 1) { p += n; }
        if (*p == '.') { int frac = 0, digits = 0; p++; while (isdigit((unsigned char)*p)) { if (digits < 2) { frac = frac * 10 + (*p - '0'); digits++; } p++; } if (digits == 1) frac *= 10; hs = frac; }
    }
    if (!hasDate && !hasTime) return false;
    int zoneMin = 0;                       // minutes east of GMT
    bool zoneGiven = *p == 'Z' || *p == '+' || *p == '-';
    if (*p == 'Z') p++;
    else if (*p == '+' || *p == '-') {
        int zh = 0, zm = 0, k = 0;
        int sign = *p == '+' ? 1 : -1;
        if (sscanf(p + 1, "%2d:%2d%n", &zh, &zm, &k) == 2 || sscanf(p + 1, "%2d%2d%n", &zh, &zm, &k) == 2) p += 1 + k;
        else return false;
        zoneMin = sign * (zh * 60 + zm);
    }
    if (*p) return false;
    if (hasDate && (mo < 1 || mo > 12 || d < 1 || d > 31)) return false;
    if (hasTime && (h > 23 || mi > 59 || sec > 59)) return false;
    if (hasDate && !hasTime) { td.Innards[0] = ALLDAY; td.Innards[1] = (DWORD)jdnFromDate(y, mo, d); return true; }
    if (!hasDate) { td.Innards[1] = ANYDAY; td.Innards[0] = (DWORD)(((h * 60 + mi) * 60 + sec) * 100 + hs); return true; }
    int64_t secs = ((int64_t)jdnFromDate(y, mo, d) - UNIX_JDN) * 86400 + (h * 60 + mi) * 60 + sec - zoneMin * 60;
    if (localDefault && !zoneGiven) {
        struct tm t = {};
        t.tm_year = y - 1900; t.tm_mon = mo - 1; t.tm_mday = d; t.tm_hour = h; t.tm_min = mi; t.tm_sec = sec; t.tm_isdst = -1;
        secs = (int64_t)mktime(&t);
    }
    td = tdFromUnix(secs, hs);
    if (zoneMin) {                         // keep the zone the time was written in
        int a = abs(zoneMin);
        td.Innards[1] |= ((DWORD)(a / 60) << 24) | ((DWORD)((a % 60) / 15) << 28) | (zoneMin > 0 ? 0x40000000u : 0);
    }
    return true;
}

bool tdToText(const TIMEDATE& td, std::string& out) {
    char buf[64];
    if (td.Innards[0] == ALLDAY) {
        if (!validDay(td.Innards[1])) return false;
        int y, m, d;
        dateFromJdn(td.Innards[1] & 0xFFFFFF, y, m, d);
        snprintf(buf, sizeof buf, "%04d-%02d-%02d", y, m, d);
    } else if (td.Innards[1] == ANYDAY) {
        if (td.Innards[0] >= 8640000) return false;
        DWORD s = td.Innards[0] / 100;
        snprintf(buf, sizeof buf, "%02u:%02u:%02u", s / 3600, s / 60 % 60, s % 60);
    } else {
        int64_t secs;
        if (!tdToUnix(td, secs)) return false;
        time_t t = (time_t)secs;
        struct tm tmv;
        if (!localtime_r(&t, &tmv)) return false;
        strftime(buf, sizeof buf, "%Y-%m-%d %H:%M:%S", &tmv);
    }
    out = buf;
    return true;
}

// ---------------------------------------------------------------- exported time functions

EXPORT STATUS ConvertTIMEDATEToText(const void*, const void*, const TIMEDATE* td, char* buf, WORD bufLen, WORD* retLen) {
    std::string s;
    if (retLen) *retLen = 0;
    if (!td || !buf || !bufLen) return ERR_BAD_PARAM;
    if (!tdToText(*td, s)) { buf[0] = 0; return ERR_TIME_CONVERT; }
    size_t n = std::min<size_t>(s.size(), bufLen - 1);
    memcpy(buf, s.data(), n);
    buf[n] = 0;
    if (retLen) *retLen = (WORD)n;
    return NOERROR;
}

// Notes zone numbers: hours west of GMT, a fraction as minutes * 100 (e.g. -3005 = GMT+5:30).
static int notesZone(int minutesEast) {
    int a = abs(minutesEast);
    int z = a / 60 + (a % 60) * 100;
    return minutesEast > 0 ? -z : z;
}

EXPORT void OSCurrentTimeZone(int* zone, int* dst) {
    time_t now = time(nullptr);
    struct tm t;
    localtime_r(&now, &t);
    long off = t.tm_gmtoff - (t.tm_isdst > 0 ? 3600 : 0);   // standard-time offset
    if (zone) *zone = notesZone((int)(off / 60));
    if (dst) {                                               // does this zone observe daylight saving?
        struct tm jan = t, jul = t;
        jan.tm_mon = 0; jan.tm_mday = 15; jul.tm_mon = 6; jul.tm_mday = 15;
        jan.tm_isdst = jul.tm_isdst = -1;
        mktime(&jan); mktime(&jul);
        *dst = jan.tm_gmtoff != jul.tm_gmtoff;
    }
}

struct TIME { int year, month, day, weekday, hour, minute, second, hundredth, dst, zone; TIMEDATE GM; };

// Expands GM into the zone recorded in the TIMEDATE itself. Returns FALSE on success.
EXPORT BOOL TimeGMToLocal(TIME* t) {
    if (!t) return 1;
    const TIMEDATE& g = t->GM;
    t->year = t->month = t->day = t->weekday = t->hour = t->minute = t->second = t->hundredth = -1;
    if (g.Innards[1] == ANYDAY) {
        if (g.Innards[0] >= 8640000) return 1;
        DWORD cs = g.Innards[0];
        t->hour = cs / 360000; t->minute = cs / 6000 % 60; t->second = cs / 100 % 60; t->hundredth = cs % 100;
        t->zone = 0; t->dst = 0;
        return 0;
    }
    if (!validDay(g.Innards[1])) return 1;
    DWORD hi = g.Innards[1] >> 24;
    int minutesEast = (int)((hi & 0x0F) * 60 + ((hi >> 4) & 3) * 15) * ((hi & 0x40) ? 1 : -1);
    t->zone = notesZone(minutesEast);
    t->dst = (hi & 0x80) ? 1 : 0;
    int64_t jdn = g.Innards[1] & 0xFFFFFF;
    if (g.Innards[0] != ALLDAY) {
        if (g.Innards[0] >= 8640000) return 1;
        int64_t cs = g.Innards[0] + (int64_t)minutesEast * 6000;
        while (cs < 0) { cs += 8640000; jdn--; }
        while (cs >= 8640000) { cs -= 8640000; jdn++; }
        t->hour = (int)(cs / 360000); t->minute = (int)(cs / 6000 % 60); t->second = (int)(cs / 100 % 60); t->hundredth = (int)(cs % 100);
    }
    dateFromJdn(jdn, t->year, t->month, t->day);
    t->weekday = (int)((jdn + 1) % 7) + 1;     // 1 = Sunday
    return 0;
}
