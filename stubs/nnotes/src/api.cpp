// Stand-in for the HCL/Lotus Notes C API (nnotes.dll) for this project, not the real product.
// Databases, directory listing, NSFSearch, notes, items, views (NIF), ACL and attachments.
#include "nnotes.h"

#include <algorithm>
#include <dirent.h>
#include <fstream>
#include <functional>
#include <sys/stat.h>

#pragma pack(push, 1)
struct SEARCH_MATCH {
    DWORD File[2]; TIMEDATE Note; NOTEID NoteID;      // GLOBALINSTANCEID
    ORIGINATORID OriginatorID;
    WORD NoteClass; uint8_t SERetFlags, Privileges; WORD SummaryLength;
};
struct DBREPLICAINFO { TIMEDATE ID; WORD Flags, CutoffInterval; TIMEDATE Cutoff; };
struct COLLECTIONPOSITION { WORD Level; uint8_t MinLevel, MaxLevel; DWORD Tumbler[32]; };
#pragma pack(pop)
static_assert(sizeof(SEARCH_MATCH) == 54, "SEARCH_MATCH");
static_assert(sizeof(ORIGINATORID) == 28, "ORIGINATORID");
static_assert(sizeof(NOTELINK) == 40, "NOTELINK");

typedef STATUS (*SearchProc)(void* param, SEARCH_MATCH* match, void* summary);
typedef STATUS (*ItemScanProc)(WORD spare, WORD flags, const char* name, WORD nameLen, const void* value, DWORD valueLen, void* param);
typedef void (*AclEnumProc)(void* param, const char* name, WORD level, const uint8_t* privs, WORD flags);

static ORIGINATORID oidOf(const Note& n) {
    ORIGINATORID o;
    o.File[0] = n.unid.File[0]; o.File[1] = n.unid.File[1];
    o.Note = n.unid.Note;
    o.Sequence = n.sequence;
    o.SequenceTime = n.modified;
    return o;
}

static std::shared_ptr<Database> dbOf(uint64_t h) {
    auto p = getHandle(h, HK::Db);
    return p ? p->db : nullptr;
}

// ---------------------------------------------------------------- databases

EXPORT STATUS NSFDbOpen(const char* path, uint64_t* rethDB) {
    if (!rethDB) return ERR_BAD_PARAM;
    *rethDB = 0;
    std::string full = resolveDbPath(path ? path : "");
    struct stat st;
    if (stat(full.c_str(), &st) != 0) return ERR_NOEXIST;
    auto h = std::make_shared<Handle>();
    if (S_ISDIR(st.st_mode)) { h->kind = HK::Dir; h->dir = full; }      // also "" (the session)
    else {
        STATUS s; std::string why;
        h->kind = HK::Db;
        h->db = loadDatabase(full, s, why);
        if (!h->db) return s;
    }
    *rethDB = newHandle(h);
    return NOERROR;
}

EXPORT STATUS NSFDbClose(uint64_t h) {
    auto p = getAnyHandle(h);
    if (!p || (p->kind != HK::Db && p->kind != HK::Dir)) return ERR_INVALID_HANDLE;
    freeHandle(h);
    return NOERROR;
}

EXPORT STATUS NSFDbInfoGet(uint64_t h, char* buf) {
    auto db = dbOf(h);
    if (!db || !buf) return ERR_INVALID_HANDLE;
    std::string s = db->info();
    memcpy(buf, s.c_str(), s.size() + 1);
    return NOERROR;
}

EXPORT void NSFDbInfoParse(const char* info, WORD what, char* buf, WORD len) {
    if (!buf || !len) return;
    buf[0] = 0;
    if (!info) return;
    std::string s = info, part;
    size_t start = 0;
    for (WORD i = 0; i < what && start != std::string::npos; i++) {
        start = s.find('\n', start);
        if (start != std::string::npos) start++;
    }
    if (start == std::string::npos || start > s.size()) return;
    part = s.substr(start, s.find('\n', start) - start);
    size_t n = std::min<size_t>(part.size(), len - 1);
    memcpy(buf, part.data(), n);
    buf[n] = 0;
}

EXPORT STATUS NSFDbIDGet(uint64_t h, TIMEDATE* id) {
    auto db = dbOf(h);
    if (!db) return ERR_INVALID_HANDLE;
    if (id) *id = db->created;
    return NOERROR;
}

EXPORT STATUS NSFDbModifiedTime(uint64_t h, TIMEDATE* data, TIMEDATE* nonData) {
    auto db = dbOf(h);
    if (!db) return ERR_INVALID_HANDLE;
    if (data) *data = db->dataModified;
    if (nonData) *nonData = db->nonDataModified;
    return NOERROR;
}

EXPORT STATUS NSFDbReplicaInfoGet(uint64_t h, DBREPLICAINFO* r) {
    auto db = dbOf(h);
    if (!db) return ERR_INVALID_HANDLE;
    if (r) { memset(r, 0, sizeof *r); r->ID = db->replica; }
    return NOERROR;
}

// The names in a directory, sorted, without the hidden ones (none where it can't be read)
static std::vector<std::string> sortedNames(const std::string& dir) {
    std::vector<std::string> names;
    DIR* d = opendir(dir.c_str());
    if (!d) return names;
    while (dirent* e = readdir(d)) if (e->d_name[0] != '.') names.push_back(e->d_name);
    closedir(d);
    std::sort(names.begin(), names.end());
    return names;
}

static void listFiles(const std::string& dir, std::vector<std::string>& out) {
    for (auto& n : sortedNames(dir)) {
        std::string p = dir + "/" + n;
        struct stat st;
        if (stat(p.c_str(), &st) != 0) continue;
        std::string l = lower(n);
        if (S_ISDIR(st.st_mode)) { if (l.size() < 6 || l.substr(l.size() - 6) != ".files") listFiles(p, out); }
        else if (l.size() > 4 && (l.substr(l.size() - 4) == ".nsf" || l.substr(l.size() - 4) == ".ntf")) out.push_back(p);
    }
}

EXPORT STATUS NSFDbLocateByReplicaID(uint64_t, const TIMEDATE* replica, char* retPath, WORD maxLen) {
    if (!replica || !retPath || !maxLen) return ERR_BAD_PARAM;
    std::vector<std::string> files;
    listFiles(dataDir(), files);
    for (auto& f : files) {
        STATUS s; std::string why;
        auto db = loadDatabase(f, s, why);
        if (db && !memcmp(&db->replica, replica, sizeof(TIMEDATE))) {
            std::string rel = f.substr(dataDir().size() + 1);
            size_t n = std::min<size_t>(rel.size(), maxLen - 1);
            memcpy(retPath, rel.data(), n);
            retPath[n] = 0;
            return NOERROR;
        }
    }
    return ERR_NOT_FOUND;
}

EXPORT STATUS NSFDbGetSpecialNoteID(uint64_t h, WORD index, NOTEID* id) {
    auto db = dbOf(h);
    if (!db) return ERR_INVALID_HANDLE;
    if (!(index & 0x8000)) return ERR_BAD_PARAM;           // SPECIAL_ID_NOTE | NOTE_CLASS_xxx
    WORD cls = index & 0x7FFF;
    for (auto& n : db->notes)
        if ((n.cls & ~NOTE_CLASS_PRIVATE) == cls && (n.isDefault || cls == NOTE_CLASS_ICON || cls == NOTE_CLASS_INFO)) {
            if (id) *id = n.id;
            return NOERROR;
        }
    return ERR_NOT_FOUND;
}

EXPORT STATUS NSFDbGetNoteInfo(uint64_t h, NOTEID noteId, ORIGINATORID* oid, TIMEDATE* modified, WORD* cls) {
    auto db = dbOf(h);
    if (!db) return ERR_INVALID_HANDLE;
    const Note* n = db->find(noteId);
    if (!n) return ERR_INVALID_NOTE;
    if (oid) *oid = oidOf(*n);
    if (modified) *modified = n->modified;
    if (cls) *cls = n->cls;
    return NOERROR;
}

EXPORT STATUS NSFDbGetNoteInfoByUNID(uint64_t h, const UNID* unid, NOTEID* id, ORIGINATORID* oid, TIMEDATE* modified, WORD* cls) {
    auto db = dbOf(h);
    if (!db) return ERR_INVALID_HANDLE;
    if (!unid) return ERR_BAD_PARAM;
    const Note* n = db->findUnid(*unid);
    if (!n) return ERR_NOT_FOUND;
    if (id) *id = n->id;
    if (oid) *oid = oidOf(*n);
    if (modified) *modified = n->modified;
    if (cls) *cls = n->cls;
    return NOERROR;
}

// ---------------------------------------------------------------- NSFSearch

static Bytes summaryBuffer(const std::vector<std::pair<std::string, Bytes>>& items) {
    Bytes head, data;
    WORD count = 0;
    for (auto& it : items) {
        if (4 + head.size() + data.size() + 4 + it.first.size() + it.second.size() > 32000) break;
        put16(head, (WORD)it.first.size());
        put16(head, (WORD)it.second.size());
        putStr(data, it.first);
        data.insert(data.end(), it.second.begin(), it.second.end());
        count++;
    }
    Bytes b;
    put16(b, (WORD)(4 + head.size() + data.size()));
    put16(b, count);
    b.insert(b.end(), head.begin(), head.end());
    b.insert(b.end(), data.begin(), data.end());
    return b;
}

static Bytes textValue(const std::string& s) { Bytes b; put16(b, TYPE_TEXT); putStr(b, s); return b; }
static Bytes timeValue(const TIMEDATE& t) { Bytes b; put16(b, TYPE_TIME); putRaw(b, &t, 8); return b; }

// SEARCH_FILETYPE: the sub-directories and databases of a directory of the data directory
static STATUS searchFiles(const std::string& dir, WORD fileType, SearchProc cb, void* param) {
    std::string root = dataDir();
    std::vector<std::pair<std::string, bool>> entries;                  // path, is directory
    std::function<void(const std::string&)> walk = [&](const std::string& d) {
        for (auto& n : sortedNames(d)) {
            std::string p = d + "/" + n, l = lower(n);
            struct stat st;
            if (stat(p.c_str(), &st) != 0) continue;
            if (S_ISDIR(st.st_mode)) {
                if (l.size() >= 6 && l.substr(l.size() - 6) == ".files") continue;      // attachment stores
                if (fileType & 0x8000) entries.push_back({p, true});                   // FILE_DIRS
                if (fileType & 0x2000) walk(p);                                         // FILE_RECURSE
                continue;
            }
            std::string ext = l.size() > 4 ? l.substr(l.size() - 4) : "";
            WORD t = fileType & 0xFF;
            bool ok = t == 0x00 ? true : t == 0x01 ? ext == ".nsf" : t == 0x02 ? ext == ".ntf"
                    : (t == 0x04 || t == 0x0A) ? (ext == ".nsf" || ext == ".ntf" || ext == ".box") : false;
            if (ok) entries.push_back({p, false});
        }
    };
    walk(dir);
    for (auto& e : entries) {
        std::string rel = e.first.size() > root.size() ? e.first.substr(root.size() + 1) : e.first;
        std::string name = e.first.substr(e.first.rfind('/') + 1);
        struct stat st;
        stat(e.first.c_str(), &st);
        std::vector<std::pair<std::string, Bytes>> items;
        items.push_back({"$TYPE", textValue(e.second ? "$DIR" : "$NOTEFILE")});
        items.push_back({"$PATH", textValue(rel)});
        items.push_back({"$TITLE", textValue(name)});
        if (!e.second) {
            STATUS s; std::string why;
            auto db = loadDatabase(e.first, s, why);
            items.push_back({"$INFO", textValue(db ? db->info() : "")});
            items.push_back({"$DBCREATED", timeValue(db ? db->created : tdFromUnix(st.st_ctime))});
            items.push_back({"$MODIFIED", timeValue(db ? db->dataModified : tdFromUnix(st.st_mtime))});
            double len = (double)st.st_size; Bytes b; put16(b, TYPE_NUMBER); putRaw(b, &len, 8);
            items.push_back({"$LENGTH", b});
        }
        Bytes sum = summaryBuffer(items);
        SEARCH_MATCH m{};
        m.SERetFlags = 1;                                               // SE_FMATCH
        m.SummaryLength = (WORD)sum.size();
        STATUS r = cb(param, &m, sum.data());
        if (r) return r;
    }
    return NOERROR;
}

EXPORT STATUS NSFSearch(uint64_t hDB, uint64_t hFormula, const char*, WORD flags, WORD classMask, const TIMEDATE*,
                        SearchProc cb, void* param, TIMEDATE* retUntil) {
    if (retUntil) *retUntil = tdNow();
    if (!cb) return ERR_BAD_PARAM;
    auto h = getAnyHandle(hDB);
    if (!h) return ERR_INVALID_HANDLE;
    if (flags & 0x0004) {                                               // SEARCH_FILETYPE
        if (h->kind == HK::Dir) return searchFiles(h->dir, classMask, cb, param);
        if (h->kind == HK::Db) return searchFiles(h->db->file.substr(0, h->db->file.rfind('/')), classMask, cb, param);
        return ERR_INVALID_HANDLE;
    }
    if (h->kind != HK::Db) return ERR_INVALID_HANDLE;
    auto db = h->db;
    std::shared_ptr<Formula> f;
    if (hFormula) {
        auto fh = getHandle(hFormula, HK::Mem);
        if (!fh) return ERR_INVALID_HANDLE;
        const uint8_t* p = fh->data();
        std::string text, err;
        size_t pos;
        if (!decodeFormula(p, text)) return ERR_INVALID_FORMULA;
        f = formulaParse(text, err, pos);
        if (!f) return ERR_FORMULA_COMPILE;
    }
    WORD mask = classMask & 0x7FFF;
    for (auto& n : db->notes) {                      // no lock is held: the callback re-enters the API
        WORD c = n.cls & ~NOTE_CLASS_PRIVATE;
        if (!(c & mask)) continue;
        if ((n.cls & NOTE_CLASS_PRIVATE) && !(mask & NOTE_CLASS_PRIVATE)) continue;
        if (f) {
            EvalCtx ctx; ctx.db = db; ctx.note = &n;
            if (!formulaIsTrue(formulaEval(*f, ctx))) continue;
        }
        std::vector<std::pair<std::string, Bytes>> items;
        if (flags & 0x0002)                                             // SEARCH_SUMMARY
            for (auto& it : n.items) if (itemIsSummary(it)) items.push_back({it.name, it.value});
        Bytes sum = summaryBuffer(items);
        SEARCH_MATCH m{};
        m.File[0] = n.unid.File[0]; m.File[1] = n.unid.File[1];
        m.Note = n.unid.Note;
        m.NoteID = n.id;
        m.OriginatorID = oidOf(n);
        m.NoteClass = n.cls;
        m.SERetFlags = 1;
        m.Privileges = 0;
        m.SummaryLength = (WORD)sum.size();
        STATUS r = cb(param, &m, sum.data());
        if (r) return r;
    }
    return NOERROR;
}

// ---------------------------------------------------------------- notes

static STATUS openNote(uint64_t hDb, NOTEID id, uint64_t* hNote) {
    if (!hNote) return ERR_BAD_PARAM;
    *hNote = 0;
    auto db = dbOf(hDb);
    if (!db) return ERR_INVALID_HANDLE;
    const Note* n = db->find(id);
    if (!n) return ERR_INVALID_NOTE;
    auto h = std::make_shared<Handle>();
    h->kind = HK::Note;
    h->db = db;
    h->note = n;
    *hNote = newHandle(h);
    return NOERROR;
}

EXPORT STATUS NSFNoteOpen(uint64_t hDb, NOTEID id, WORD, uint64_t* hNote) { return openNote(hDb, id, hNote); }
EXPORT STATUS NSFNoteOpenExt(uint64_t hDb, NOTEID id, DWORD, uint64_t* hNote) { return openNote(hDb, id, hNote); }

EXPORT STATUS NSFNoteClose(uint64_t h) {
    if (!getHandle(h, HK::Note)) return ERR_INVALID_HANDLE;
    freeHandle(h);
    return NOERROR;
}

EXPORT void NSFNoteGetInfo(uint64_t h, WORD member, void* out) {
    auto p = getHandle(h, HK::Note);
    if (!p || !out) return;
    const Note& n = *p->note;
    switch (member) {
    case 1: { NOTEID v = n.id; memcpy(out, &v, 4); break; }                    // _NOTE_ID
    case 2: { ORIGINATORID o = oidOf(n); memcpy(out, &o, sizeof o); break; }   // _NOTE_OID
    case 3: { WORD v = n.cls; memcpy(out, &v, 2); break; }                     // _NOTE_CLASS
    case 4: case 8: case 13: memcpy(out, &n.modified, 8); break;              // _NOTE_MODIFIED, _ACCESSED, _ADDED_TO_FILE
    case 5: { WORD v = 1; memcpy(out, &v, 2); break; }                         // _NOTE_PRIVILEGES
    case 7: { WORD v = 0; memcpy(out, &v, 2); break; }                         // _NOTE_FLAGS
    case 10: { NOTEID v = n.parent; memcpy(out, &v, 4); break; }              // _NOTE_PARENT_NOTEID
    case 11: {                                                                  // _NOTE_RESPONSE_COUNT
        DWORD c = 0;
        for (auto& x : p->db->notes) if (x.parent == n.id) c++;
        memcpy(out, &c, 4);
        break;
    }
    default: break;
    }
}

EXPORT BOOL NSFNoteIsSignedOrSealed(uint64_t h, BOOL* isSigned, BOOL* isSealed) {
    auto p = getHandle(h, HK::Note);
    bool sealed = p && p->note->encrypted;
    bool sig = false;
    if (p) for (auto& it : p->note->items) if (!strcasecmp(it.name.c_str(), "$Signature")) sig = true;
    if (isSigned) *isSigned = sig;
    if (isSealed) *isSealed = sealed;
    return sig || sealed;
}

EXPORT STATUS NSFNoteDecrypt(uint64_t h, WORD, void*) {
    auto p = getHandle(h, HK::Note);
    if (!p) return ERR_INVALID_HANDLE;
    p->decrypted = true;
    return NOERROR;
}

// ---------------------------------------------------------------- items

static STATUS itemInfo(uint64_t h, const char* name, size_t start, BLOCKID* item, WORD* type, BLOCKID* value, DWORD* len) {
    auto p = getHandle(h, HK::Note);
    if (!p) return ERR_INVALID_HANDLE;
    size_t idx;
    const Item* it = findItem(*p->note, name && *name ? name : nullptr, start, &idx);
    if (!it) return ERR_ITEM_NOT_FOUND;
    if (item) { item->pool = lo32(h); item->block = (WORD)idx; item->pad = 0; }
    if (type) *type = it->type;
    if (value) { value->pool = it->hValue; value->block = 0; value->pad = 0; }
    if (len) *len = (DWORD)it->value.size();
    return NOERROR;
}

EXPORT STATUS NSFItemInfo(uint64_t h, const char* name, WORD, BLOCKID* item, WORD* type, BLOCKID* value, DWORD* len) {
    return itemInfo(h, name, 0, item, type, value, len);
}

EXPORT STATUS NSFItemInfoNext(uint64_t h, BLOCKID prev, const char* name, WORD, BLOCKID* item, WORD* type, BLOCKID* value, DWORD* len) {
    return itemInfo(h, name, (size_t)prev.block + 1, item, type, value, len);
}

EXPORT STATUS NSFItemScan(uint64_t h, ItemScanProc cb, void* param) {
    auto p = getHandle(h, HK::Note);
    if (!p) return ERR_INVALID_HANDLE;
    if (!cb) return ERR_BAD_PARAM;
    for (auto& it : p->note->items) {
        std::string name = it.name;                  // a NUL-terminated copy
        STATUS r = cb(0, it.flags, name.c_str(), (WORD)name.size(), it.value.data(), (DWORD)it.value.size(), param);
        if (r) return r;
    }
    return NOERROR;
}

static bool textEntries(uint64_t h, const char* name, std::vector<std::string>& out) {
    auto p = getHandle(h, HK::Note);
    if (!p || !name) return false;
    const Item* it = findItem(*p->note, name);
    if (!it) return false;
    const uint8_t* v = it->value.data() + 2;
    if (it->type == TYPE_TEXT) out.emplace_back((const char*)v, it->value.size() - 2);
    else if (it->type == TYPE_TEXT_LIST)
        for (WORD i = 0, n = get16(v); i < n; i++) { const uint8_t* t; WORD l; if (!ListGetText(v, 0, i, &t, &l)) out.emplace_back((const char*)t, l); }
    return true;
}

EXPORT WORD NSFItemGetTextListEntries(uint64_t h, const char* name) {
    std::vector<std::string> v;
    textEntries(h, name, v);
    return (WORD)v.size();
}

EXPORT WORD NSFItemGetTextListEntry(uint64_t h, const char* name, WORD idx, char* buf, WORD len) {
    std::vector<std::string> v;
    if (!buf || !len) return 0;
    buf[0] = 0;
    if (!textEntries(h, name, v) || idx >= v.size()) return 0;
    size_t n = std::min<size_t>(v[idx].size(), len - 1);
    memcpy(buf, v[idx].data(), n);
    buf[n] = 0;
    return (WORD)n;
}

// ---------------------------------------------------------------- attachments

static STATUS copyFile(const std::string& from, const char* to) {
    std::ifstream in(from, std::ios::binary);
    if (!in) return ERR_NOEXIST;
    std::ofstream out(to, std::ios::binary | std::ios::trunc);
    if (!out) return ERR_BAD_PARAM;
    out << in.rdbuf();
    return out ? NOERROR : ERR_BAD_PARAM;
}

EXPORT STATUS NSFNoteExtractFile(uint64_t h, BLOCKID item, const char* path, const void*) {
    auto p = getHandle(h, HK::Note);
    if (!p) return ERR_INVALID_HANDLE;
    if (!path || item.block >= p->note->items.size()) return ERR_BAD_PARAM;
    const Item& it = p->note->items[item.block];
    if (it.type != TYPE_OBJECT || it.fileSource.empty()) return ERR_ITEM_NOT_FOUND;
    if ((it.fileEncrypted || p->note->encrypted) && !p->decrypted) return ERR_NOEXTRACT_ENCRYPTED;
    return copyFile(it.fileSource, path);
}

// OLE objects: a $FILE whose host type is OLE and whose name starts with the given object name
EXPORT STATUS NSFNoteExtractOLE2Object(uint64_t h, const char* objName, const char* file, const void*, BOOL, WORD) {
    auto p = getHandle(h, HK::Note);
    if (!p) return ERR_INVALID_HANDLE;
    if (!objName || !file) return ERR_BAD_PARAM;
    for (auto& it : p->note->items) {
        if (it.type != TYPE_OBJECT || it.value.size() < 40 || get16(&it.value[10]) != 0x0100) continue;
        std::string name((const char*)&it.value[38], it.value.size() - 38);
        if (!strncasecmp(name.c_str(), objName, strlen(objName))) return copyFile(it.fileSource, file);
    }
    return ERR_ITEM_NOT_FOUND;
}

// ---------------------------------------------------------------- views: NIF

static std::vector<std::string> titlesOf(const Note& n) {
    std::vector<std::string> out;
    const Item* t = findItem(n, "$TITLE");
    if (!t) return out;
    std::vector<std::string> raw;
    const uint8_t* v = t->value.data() + 2;
    if (t->type == TYPE_TEXT) raw.emplace_back((const char*)v, t->value.size() - 2);
    else if (t->type == TYPE_TEXT_LIST)
        for (WORD i = 0, c = get16(v); i < c; i++) { const uint8_t* s; WORD l; if (!ListGetText(v, 0, i, &s, &l)) raw.emplace_back((const char*)s, l); }
    for (auto& r : raw) {                          // "Title|alias|alias"
        size_t a = 0;
        for (;;) {
            size_t b = r.find('|', a);
            std::string s = r.substr(a, b == std::string::npos ? std::string::npos : b - a);
            while (!s.empty() && s.back() == ' ') s.pop_back();
            while (!s.empty() && s.front() == ' ') s.erase(0, 1);
            if (!s.empty()) out.push_back(s);
            if (b == std::string::npos) break;
            a = b + 1;
        }
    }
    return out;
}

static std::string flagsOf(const Note& n) {
    const Item* f = findItem(n, "$FLAGS");
    return f && f->type == TYPE_TEXT ? std::string((const char*)f->value.data() + 2, f->value.size() - 2) : "";
}

// DFLAGPAT patterns: "-xy" none of the flags, "+xy" any of them, "*xy" all of them
static bool flagsMatch(const std::string& flags, const char* pat) {
    if (!pat || !*pat) return true;
    std::string p = pat;
    char op = p[0];
    std::string letters = op == '-' || op == '+' || op == '*' ? p.substr(1) : p;
    bool any = false, all = true;
    for (char c : letters) { bool has = flags.find(c) != std::string::npos; any |= has; all &= has; }
    return op == '-' ? !any : op == '*' ? all : any;
}

static STATUS findDesign(uint64_t hDb, const char* name, WORD cls, const char* pattern, NOTEID* id) {
    auto db = dbOf(hDb);
    if (!db) return ERR_INVALID_HANDLE;
    if (!name) return ERR_BAD_PARAM;
    WORD want = cls & 0x7FFF & ~NOTE_CLASS_PRIVATE;
    for (auto& n : db->notes) {
        if (!((n.cls & ~NOTE_CLASS_PRIVATE) & want)) continue;
        if (!flagsMatch(flagsOf(n), pattern)) continue;
        for (auto& t : titlesOf(n))
            if (ieq(t, name)) { if (id) *id = n.id; return NOERROR; }
    }
    return ERR_NOT_FOUND;
}

EXPORT STATUS NIFFindDesignNote(uint64_t hDb, const char* name, WORD cls, NOTEID* id) { return findDesign(hDb, name, cls, nullptr, id); }
// the C# declares five arguments (the real function has a sixth, DWORD options)
EXPORT STATUS NIFFindDesignNoteExt(uint64_t hDb, const char* name, WORD cls, const char* pattern, NOTEID* id) {
    return findDesign(hDb, name, cls, pattern, id);
}

EXPORT STATUS NIFOpenCollection(uint64_t hViewDB, uint64_t hDataDB, NOTEID viewId, WORD, uint64_t, uint64_t* rethColl,
                                void*, void*, void*, void*) {
    if (!rethColl) return ERR_BAD_PARAM;
    *rethColl = 0;
    auto vdb = dbOf(hViewDB), ddb = dbOf(hDataDB ? hDataDB : hViewDB);
    if (!vdb || !ddb) return ERR_INVALID_HANDLE;
    const Note* v = vdb->find(viewId);
    if (!v || !((v->cls & ~NOTE_CLASS_PRIVATE) & NOTE_CLASS_VIEW)) return ERR_INVALID_NOTE;
    auto h = std::make_shared<Handle>();
    h->kind = HK::Collection;
    h->db = ddb;
    if (v->hasEntries) {                               // folders (and views) listing their documents
        for (NOTEID id : v->entries) if (ddb->find(id)) h->ids.push_back(id);
    } else if (const Item* sel = findItem(*v, "$FORMULA")) {   // views: the selection formula
        std::string text, err;
        size_t pos;
        if (sel->type != TYPE_FORMULA || !decodeFormula(sel->value.data() + 2, text)) return ERR_INVALID_FORMULA;
        auto f = formulaParse(text, err, pos);
        if (!f) return ERR_FORMULA_COMPILE;
        for (auto& n : ddb->notes) {
            if (n.cls != NOTE_CLASS_DOCUMENT) continue;
            EvalCtx ctx; ctx.db = ddb; ctx.note = &n;
            if (formulaIsTrue(formulaEval(*f, ctx))) h->ids.push_back(n.id);
        }
    }
    *rethColl = newHandle(h);
    return NOERROR;
}

EXPORT STATUS NIFUpdateCollection(uint64_t h) { return getHandle(h, HK::Collection) ? NOERROR : ERR_INVALID_HANDLE; }

EXPORT STATUS NIFCloseCollection(uint64_t h) {
    if (!getHandle(h, HK::Collection)) return ERR_INVALID_HANDLE;
    freeHandle(h);
    return NOERROR;
}

// Returns NOTEIDs (READ_MASK_NOTEID) of the document entries, all at once. Tumbler[0] counts the
// entries already passed; skipping one from position 0 starts at the first entry.
EXPORT STATUS NIFReadEntries(uint64_t h, COLLECTIONPOSITION* pos, WORD, DWORD skip, WORD, DWORD count, DWORD mask,
                             uint64_t* rethBuffer, WORD* retBufLen, DWORD* retSkipped, DWORD* retReturned, WORD* retSignal) {
    auto c = getHandle(h, HK::Collection);
    if (!c) return ERR_INVALID_HANDLE;
    if (rethBuffer) *rethBuffer = 0;
    size_t at = pos ? pos->Tumbler[0] : 0;
    size_t first = at + skip;                      // 1-based index of the first entry returned
    std::vector<NOTEID> out;
    if (first >= 1)
        for (size_t i = first; i <= c->ids.size() && out.size() < count; i++) out.push_back(c->ids[i - 1]);
    Bytes b;
    if (mask & 1) for (NOTEID id : out) put32(b, id);
    if (retBufLen) *retBufLen = (WORD)b.size();
    if (retSkipped) *retSkipped = skip;
    if (retReturned) *retReturned = (DWORD)out.size();
    if (retSignal) *retSignal = (first - 1 + out.size() < c->ids.size()) ? 0x0020 : 0;   // SIGNAL_MORE_TO_DO
    if (pos && !out.empty()) { pos->Level = 0; pos->Tumbler[0] = (DWORD)(first - 1 + out.size()); }
    if (rethBuffer && !out.empty()) *rethBuffer = newMem(b);
    return NOERROR;
}

// ---------------------------------------------------------------- ACL

EXPORT STATUS NSFDbReadACL(uint64_t hDb, uint64_t* hACL) {
    auto db = dbOf(hDb);
    if (!db) return ERR_INVALID_HANDLE;
    auto h = std::make_shared<Handle>();
    h->kind = HK::Acl;
    h->db = db;
    if (hACL) *hACL = newHandle(h);
    return NOERROR;
}

EXPORT STATUS ACLEnumEntries(uint64_t hACL, AclEnumProc cb, void* param) {
    auto h = getHandle(hACL, HK::Acl);
    if (!h) return ERR_INVALID_HANDLE;
    if (!cb) return ERR_BAD_PARAM;
    for (auto& e : h->db->acl) {
        uint8_t privs[10];
        memcpy(privs, e.privs, 10);
        cb(param, e.name.c_str(), e.level, privs, e.flags);
    }
    return NOERROR;
}

// privileges 5..79 are the roles, named "[Role]"; undefined numbers give ""
EXPORT STATUS ACLGetPrivName(uint64_t hACL, WORD num, char* buf) {
    auto h = getHandle(hACL, HK::Acl);
    if (!h) return ERR_INVALID_HANDLE;
    if (!buf) return ERR_BAD_PARAM;
    std::string s;
    if (num >= 5 && num < 80 && (size_t)(num - 5) < h->db->roles.size()) s = h->db->roles[num - 5];
    if (s.size() > 31) s.resize(31);               // ACL_PRIVNAMEMAX
    memcpy(buf, s.c_str(), s.size() + 1);
    return NOERROR;
}

// The C# cannot hand over the name it looks up (it declares the NAMES_LIST as out): answer for -Default-.
EXPORT STATUS ACLLookupAccess(uint64_t hACL, void* namesList, WORD* level, uint8_t* privs, WORD* flags, uint64_t* hPrivNames) {
    auto h = getHandle(hACL, HK::Acl);
    if (!h) return ERR_INVALID_HANDLE;
    if (namesList) memset(namesList, 0, 14);
    const AclEntry* d = nullptr;
    for (auto& e : h->db->acl) if (ieq(e.name, "-Default-")) d = &e;
    AclEntry none;
    if (!d) d = &none;
    if (level) *level = d->level;
    if (privs) memcpy(privs, d->privs, 10);
    if (flags) *flags = d->flags;
    if (hPrivNames) {
        std::vector<std::string> names;
        for (int i = 5; i < 80; i++)
            if ((d->privs[i / 8] >> (i % 8)) & 1 && (size_t)(i - 5) < h->db->roles.size()) names.push_back(h->db->roles[i - 5]);
        Bytes b = textListValue(names);
        b.erase(b.begin(), b.begin() + 2);         // a LIST without the data type word
        *hPrivNames = newMem(b);
    }
    return NOERROR;
}
