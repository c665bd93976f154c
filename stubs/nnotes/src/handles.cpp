// Stand-in for the HCL/Lotus Notes C API (nnotes.dll) for this project, not the real product.
// Handles and memory, initialisation, status texts, character set translation and lists.
#include "nnotes.h"

#include <cstdlib>
#include <unistd.h>

namespace {
std::mutex g_lock;
std::map<DWORD, std::shared_ptr<Handle>> g_handles;
DWORD g_next = 0x100;
std::string g_dataDir;
}

DWORD newHandle(std::shared_ptr<Handle> h) {
    std::lock_guard<std::mutex> l(g_lock);
    do { g_next = (g_next + 1) & 0x7FFFFFFF; } while (g_next == 0 || g_handles.count(g_next));
    g_handles[g_next] = h;
    return g_next;
}

DWORD newMem(Bytes b) {
    auto h = std::make_shared<Handle>();
    h->mem = std::move(b);
    if (h->mem.empty()) h->mem.push_back(0);     // lockable even when empty
    return newHandle(h);
}

std::shared_ptr<Handle> getAnyHandle(uint64_t hv) {
    std::lock_guard<std::mutex> l(g_lock);
    auto it = g_handles.find(lo32(hv));          // BLOCKID pools come back as pool | block << 32
    return it == g_handles.end() ? nullptr : it->second;
}

std::shared_ptr<Handle> getHandle(uint64_t hv, HK kind) {
    auto h = getAnyHandle(hv);
    return h && h->kind == kind ? h : nullptr;
}

void freeHandle(uint64_t hv) {
    std::lock_guard<std::mutex> l(g_lock);
    auto it = g_handles.find(lo32(hv));
    if (it != g_handles.end() && !it->second->persistent) g_handles.erase(it);
}

std::string dataDir() {
    std::lock_guard<std::mutex> l(g_lock);
    if (g_dataDir.empty()) {
        const char* e = getenv("NOTES_DATA_DIR");
        if (e && *e) g_dataDir = e;
        else { char buf[4096]; g_dataDir = getcwd(buf, sizeof buf) ? buf : "."; }
        while (g_dataDir.size() > 1 && g_dataDir.back() == '/') g_dataDir.pop_back();
    }
    return g_dataDir;
}

std::string lower(std::string s) { for (auto& c : s) c = (char)tolower((unsigned char)c); return s; }
bool ieq(const std::string& a, const std::string& b) { return lower(a) == lower(b); }

Bytes textListValue(const std::vector<std::string>& v) {
    Bytes b;
    put16(b, TYPE_TEXT_LIST);
    put16(b, (WORD)v.size());
    for (auto& s : v) put16(b, (WORD)s.size());
    for (auto& s : v) putStr(b, s);
    return b;
}

const char* statusText(STATUS s) {
    switch (s) {
    case NOERROR: return "";
    case ERR_INVALID_HANDLE: return "Invalid handle";
    case ERR_NOEXIST: return "File does not exist";
    case ERR_BAD_PARAM: return "Invalid argument";
    case ERR_NOT_A_DATABASE: return "File is not a database";
    case ERR_INVALID_FORMULA: return "Invalid formula format";
    case ERR_ITEM_NOT_FOUND: return "Note item not found";
    case ERR_INVALID_NOTE: return "Invalid or nonexistent document";
    case ERR_NOEXTRACT_ENCRYPTED: return "Cannot extract an attachment of an encrypted document before it is decrypted";
    case ERR_NOT_FOUND: return "Entry not found in index";
    case ERR_FORMULA_COMPILE: return "Formula error";
    case ERR_UNSUPPORTED_FUNCTION: return "Unsupported @function";
    case ERR_BAD_CD: return "Invalid rich text (CD record) structure";
    case ERR_TIME_CONVERT: return "Unable to interpret time or date";
    }
    return nullptr;
}

// ---------------------------------------------------------------- init and threads

EXPORT STATUS NotesInitExtended(int, char**) { dataDir(); return NOERROR; }
EXPORT STATUS NotesInitThread() { return NOERROR; }
EXPORT void NotesTermThread() {}
EXPORT void NotesTerm() {}

// ---------------------------------------------------------------- memory

EXPORT void* OSLockObject(uint64_t h) {
    auto p = getAnyHandle(h);
    return p && p->kind == HK::Mem ? p->data() : nullptr;
}
EXPORT BOOL OSUnlockObject(uint64_t h) { return getAnyHandle(h) != nullptr; }
EXPORT STATUS OSMemFree(uint64_t h) {
    if (!getAnyHandle(h)) return ERR_INVALID_HANDLE;
    freeHandle(h);
    return NOERROR;
}

EXPORT WORD OSLoadString(void*, STATUS code, char* buf, WORD len) {
    if (!buf || !len) return 0;
    const char* t = statusText(code);
    char tmp[96];
    if (!t) { snprintf(tmp, sizeof tmp, "Notes stand-in error 0x%04X", code); t = tmp; }
    size_t n = std::min<size_t>(strlen(t), len - 1);
    memcpy(buf, t, n);
    buf[n] = 0;
    return (WORD)n;
}

// ---------------------------------------------------------------- OSTranslate: "LMBCS" is UTF-8 here

static size_t utf8ToUtf16(const uint8_t* in, size_t n, uint8_t* out, size_t outLen) {
    size_t o = 0;
    auto emit = [&](uint32_t u) {
        if (u >= 0x10000) {
            u -= 0x10000;
            if (o + 4 > outLen) return false;
            WORD hi = 0xD800 + (u >> 10), lo = 0xDC00 + (u & 0x3FF);
            out[o++] = hi & 0xFF; out[o++] = hi >> 8; out[o++] = lo & 0xFF; out[o++] = lo >> 8;
            return true;
        }
        if (o + 2 > outLen) return false;
        out[o++] = u & 0xFF; out[o++] = u >> 8;
        return true;
    };
    for (size_t i = 0; i < n;) {
        uint8_t c = in[i];
        uint32_t u = c;
        size_t k = 1;
        if (c >= 0xC0 && c < 0xF8) {
            k = c < 0xE0 ? 2 : c < 0xF0 ? 3 : 4;
            u = c & (0x7F >> k);
            bool ok = i + k <= n;
            for (size_t j = 1; ok && j < k; j++) {
                if ((in[i + j] & 0xC0) != 0x80) ok = false;
                else u = (u << 6) | (in[i + j] & 0x3F);
            }
            if (!ok) { u = c; k = 1; }               // not UTF-8: take the byte as Latin-1
        }
        if (!emit(u)) break;
        i += k;
    }
    return o;
}

static size_t utf16ToUtf8(const uint8_t* in, size_t n, uint8_t* out, size_t outLen) {
    size_t o = 0;
    for (size_t i = 0; i + 1 < n; i += 2) {
        uint32_t u = get16(in + i);
        if (u >= 0xD800 && u < 0xDC00 && i + 3 < n) {
            uint32_t lo = get16(in + i + 2);
            if (lo >= 0xDC00 && lo < 0xE000) { u = 0x10000 + ((u - 0xD800) << 10) + (lo - 0xDC00); i += 2; }
        }
        uint8_t b[4]; size_t k;
        if (u < 0x80) { b[0] = (uint8_t)u; k = 1; }
        else if (u < 0x800) { b[0] = 0xC0 | (u >> 6); b[1] = 0x80 | (u & 0x3F); k = 2; }
        else if (u < 0x10000) { b[0] = 0xE0 | (u >> 12); b[1] = 0x80 | ((u >> 6) & 0x3F); b[2] = 0x80 | (u & 0x3F); k = 3; }
        else { b[0] = 0xF0 | (u >> 18); b[1] = 0x80 | ((u >> 12) & 0x3F); b[2] = 0x80 | ((u >> 6) & 0x3F); b[3] = 0x80 | (u & 0x3F); k = 4; }
        if (o + k > outLen) break;
        memcpy(out + o, b, k);
        o += k;
    }
    return o;
}

EXPORT WORD OSTranslate(WORD mode, const uint8_t* in, WORD inLen, uint8_t* out, WORD outLen) {
    if (!in || !out) return 0;
    switch (mode) {
    case 0x14: return (WORD)utf8ToUtf16(in, inLen, out, outLen);   // OS_TRANSLATE_LMBCS_TO_UNICODE
    case 0x17: return (WORD)utf16ToUtf8(in, inLen, out, outLen);   // OS_TRANSLATE_UNICODE_TO_LMBCS
    default: { WORD n = std::min(inLen, outLen); memcpy(out, in, n); return n; }
    }
}

// ---------------------------------------------------------------- lists (pure pointer arithmetic)

EXPORT WORD ListGetNumEntries(const uint8_t* list, BOOL prefixType) {
    if (!list) return 0;
    return get16(list + (prefixType ? 2 : 0));
}

EXPORT STATUS ListGetText(const uint8_t* list, BOOL prefixType, WORD entry, const uint8_t** text, WORD* len) {
    if (!list) return ERR_BAD_PARAM;
    const uint8_t* p = list + (prefixType ? 2 : 0);
    WORD n = get16(p);
    if (entry >= n) return ERR_BAD_PARAM;
    const uint8_t* lens = p + 2;
    const uint8_t* t = lens + 2 * n;
    for (WORD i = 0; i < entry; i++) t += get16(lens + 2 * i);
    if (text) *text = t;
    if (len) *len = get16(lens + 2 * entry);
    return NOERROR;
}

// ---------------------------------------------------------------- servers and paths

EXPORT STATUS OSPathNetConstruct(const char*, const char* server, const char* file, char* out) {
    if (!out) return ERR_BAD_PARAM;
    std::string s = server && *server ? std::string(server) + "!!" : "";
    s += file ? file : "";
    if (s.size() > 255) s.resize(255);                 // MAXPATH
    memcpy(out, s.c_str(), s.size() + 1);
    return NOERROR;
}

// Server names come from NOTES_SERVERS (comma separated). Buffer: WORD count, count WORD lengths, names.
EXPORT STATUS NSGetServerList(const char*, uint64_t* retHandle) {
    if (!retHandle) return ERR_BAD_PARAM;
    std::vector<std::string> names;
    if (const char* e = getenv("NOTES_SERVERS")) {
        std::string s = e, cur;
        for (size_t i = 0; i <= s.size(); i++) {
            if (i == s.size() || s[i] == ',') {
                size_t a = cur.find_first_not_of(" \t"), z = cur.find_last_not_of(" \t");
                if (a != std::string::npos) names.push_back(cur.substr(a, z - a + 1));
                cur.clear();
            } else cur += s[i];
        }
    }
    Bytes b;
    put16(b, (WORD)names.size());
    for (auto& n : names) put16(b, (WORD)n.size());
    for (auto& n : names) putStr(b, n);
    *retHandle = newMem(b);
    return NOERROR;
}

// ---------------------------------------------------------------- national language services (no-ops)

static int g_charsetInfo;
EXPORT STATUS NLS_load_charset(DWORD, void** info) { if (info) *info = &g_charsetInfo; return NOERROR; }
EXPORT STATUS NLS_unload_charset(void*) { return NOERROR; }
