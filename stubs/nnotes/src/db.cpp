// Stand-in for the HCL/Lotus Notes C API (nnotes.dll) for this project, not the real product.
// Loads a database file (JSON, see data/README) into the in-memory model: database info,
// ACL, and notes with their items turned into the binary values the C API hands out.
#include "nnotes.h"

#include <algorithm>
#include <fstream>
#include <iterator>
#include <sys/stat.h>
#include <dirent.h>

namespace {
std::mutex g_dbLock;
std::map<std::string, std::shared_ptr<Database>> g_dbs;
}

const Note* Database::find(NOTEID id) const {
    auto it = std::lower_bound(notes.begin(), notes.end(), id, [](const Note& n, NOTEID v) { return n.id < v; });
    return it != notes.end() && it->id == id ? &*it : nullptr;
}

const Note* Database::findUnid(const UNID& u) const {
    for (auto& n : notes) if (!memcmp(&n.unid, &u, sizeof u)) return &n;
    return nullptr;
}

std::string Database::info() const {
    std::string s = title + "\n" + categories + "\n" + cls + "\n" + designClass;
    if (s.size() > 127) s.resize(127);                  // NSF_INFO_SIZE - 1
    return s;
}

const Item* findItem(const Note& n, const char* name, size_t start, size_t* index) {
    for (size_t i = start; i < n.items.size(); i++)
        if (!name || !strcasecmp(n.items[i].name.c_str(), name)) { if (index) *index = i; return &n.items[i]; }
    return nullptr;
}

bool itemIsSummary(const Item& it) { return (it.flags & ITEM_SUMMARY) != 0; }

// "server!!dir/file.nsf" -> absolute path under the data directory (any server serves the same files)
std::string resolveDbPath(const std::string& path) {
    std::string p = path;
    size_t bang = p.find("!!");
    if (bang != std::string::npos) p = p.substr(bang + 2);
    std::replace(p.begin(), p.end(), '\\', '/');
    std::string full = !p.empty() && p[0] == '/' ? p : dataDir() + (p.empty() ? "" : "/" + p);
    struct stat st;
    if (stat(full.c_str(), &st) == 0) return full;
    // Notes paths are case-insensitive: look each component up ignoring case
    std::string cur = p.empty() || p[0] != '/' ? dataDir() : "";
    size_t pos = p[0] == '/' ? 1 : 0;
    while (pos <= p.size()) {
        size_t e = p.find('/', pos);
        std::string part = p.substr(pos, e == std::string::npos ? std::string::npos : e - pos);
        pos = e == std::string::npos ? p.size() + 1 : e + 1;
        if (part.empty()) continue;
        std::string found;
        if (DIR* d = opendir(cur.empty() ? "/" : cur.c_str())) {
            while (dirent* de = readdir(d)) if (!strcasecmp(de->d_name, part.c_str())) { found = de->d_name; break; }
            closedir(d);
        }
        if (found.empty()) return full;
        cur += "/" + found;
    }
    return cur;
}

// ---------------------------------------------------------------- loading

namespace {

struct Loader {
    Database& db;
    std::string err;
    std::map<std::string, const Note*> byKey;      // "0x900" (lower case hex) and UNID text -> note
    DWORD objectId = 0x100;                        // RRVs of the file objects

    static std::string idKey(NOTEID id) { char b[16]; snprintf(b, sizeof b, "0x%x", id); return b; }

    bool parseId(const json& j, NOTEID& id) {
        if (j.is_number_unsigned() || j.is_number_integer()) { id = j.get<NOTEID>(); return true; }
        if (j.is_string()) { std::string s = j; id = (NOTEID)strtoul(s.c_str(), nullptr, 0); return id != 0; }
        return false;
    }

    bool time(const json& j, TIMEDATE& t) {
        if (!j.is_string() || !tdParse(j.get<std::string>(), t)) { err = "bad time " + j.dump(); return false; }
        return true;
    }

    static bool parseUnid(const std::string& s, UNID& u) {
        if (s.size() != 32 || s.find_first_not_of("0123456789abcdefABCDEF") != std::string::npos) return false;
        DWORD v[4];
        for (int i = 0; i < 4; i++) v[i] = (DWORD)strtoul(s.substr(i * 8, 8).c_str(), nullptr, 16);
        u.File[1] = v[0]; u.File[0] = v[1]; u.Note.Innards[1] = v[2]; u.Note.Innards[0] = v[3];
        return true;
    }

    static std::string unidText(const UNID& u) {
        char b[40];
        snprintf(b, sizeof b, "%08X%08X%08X%08X", u.File[1], u.File[0], u.Note.Innards[1], u.Note.Innards[0]);
        return b;
    }

    const Note* ref(const json& j) {               // a note given as "0x0900" or by its UNID
        std::string k = j.is_string() ? j.get<std::string>() : idKey(j.get<NOTEID>());
        NOTEID id;
        if (k.size() != 32 && parseId(j, id)) k = idKey(id);
        auto it = byKey.find(lower(k));
        if (it == byKey.end()) { err = "unknown note " + j.dump(); return nullptr; }
        return it->second;
    }

    WORD flagsOf(const json& o) {
        WORD f = 0;
        if (o.is_object() && o.contains("flags"))
            for (auto& x : o["flags"]) {
                std::string s = lower(x.get<std::string>());
                f |= s == "summary" ? ITEM_SUMMARY : s == "names" ? ITEM_NAMES : s == "readers" ? (ITEM_READERS | ITEM_NAMES)
                   : s == "authors" ? (ITEM_READWRITERS | ITEM_NAMES) : s == "protected" ? ITEM_PROTECTED
                   : s == "sign" ? ITEM_SIGN : s == "seal" ? ITEM_SEAL : 0;
            }
        return f;
    }

    // one item from {"Name": value}; see data/README for the value forms
    bool item(Note& n, const std::string& name, const json& v, CdContext& cd) {
        Item it;
        it.name = name;
        Bytes& b = it.value;
        auto textList = [&](const json& a) {
            std::vector<std::string> s;
            for (auto& x : a) s.push_back(x.is_string() ? x.get<std::string>() : x.dump());
            b = textListValue(s); it.type = TYPE_TEXT_LIST;
        };
        auto numList = [&](const json& a) {
            put16(b, TYPE_NUMBER_RANGE); put16(b, (WORD)a.size()); put16(b, 0);
            for (auto& x : a) { double d = x.get<double>(); putRaw(b, &d, 8); }
            it.type = TYPE_NUMBER_RANGE;
        };
        bool summary = true;
        if (v.is_string()) { put16(b, TYPE_TEXT); putStr(b, v.get<std::string>()); it.type = TYPE_TEXT; }
        else if (v.is_number()) { double d = v.get<double>(); put16(b, TYPE_NUMBER); putRaw(b, &d, 8); it.type = TYPE_NUMBER; }
        else if (v.is_array()) {
            bool nums = !v.empty() && std::all_of(v.begin(), v.end(), [](const json& x) { return x.is_number(); });
            if (nums) numList(v); else textList(v);
        } else if (v.is_object()) {
            it.flags = flagsOf(v);
            if (v.contains("text")) {
                const json& t = v["text"];
                if (t.is_array()) textList(t); else { put16(b, TYPE_TEXT); putStr(b, t.get<std::string>()); it.type = TYPE_TEXT; }
            } else if (v.contains("textlist")) textList(v["textlist"]);
            else if (v.contains("number")) {
                const json& x = v["number"];
                if (x.is_array()) numList(x); else { double d = x.get<double>(); put16(b, TYPE_NUMBER); putRaw(b, &d, 8); it.type = TYPE_NUMBER; }
            } else if (v.contains("time")) {
                const json& x = v["time"];
                if (x.is_array() || v.contains("ranges")) {
                    std::vector<TIMEDATE> list, pairs;
                    for (auto& e : (x.is_array() ? x : json::array({x}))) { TIMEDATE t; if (!time(e, t)) return false; list.push_back(t); }
                    if (v.contains("ranges")) for (auto& r : v["ranges"]) for (auto& e : r) { TIMEDATE t; if (!time(e, t)) return false; pairs.push_back(t); }
                    put16(b, TYPE_TIME_RANGE); put16(b, (WORD)list.size()); put16(b, (WORD)(pairs.size() / 2));
                    for (auto& t : list) putRaw(b, &t, 8);
                    for (auto& t : pairs) putRaw(b, &t, 8);
                    it.type = TYPE_TIME_RANGE;
                } else { TIMEDATE t; if (!time(x, t)) return false; put16(b, TYPE_TIME); putRaw(b, &t, 8); it.type = TYPE_TIME; }
            } else if (v.contains("richtext")) {
                std::string e;
                b = buildRichText(v["richtext"], cd, e);
                if (!e.empty()) { err = name + ": " + e; return false; }
                it.type = TYPE_COMPOSITE; summary = false;
            } else if (v.contains("file")) {
                if (!fileItem(it, v, n)) return false;
                summary = false;
            } else if (v.contains("noteref")) {
                const json& a = v["noteref"];
                put16(b, TYPE_NOTEREF_LIST); put16(b, (WORD)(a.is_array() ? a.size() : 1));
                for (auto& x : (a.is_array() ? a : json::array({a}))) {
                    UNID u{};
                    if (!(x.is_string() && parseUnid(x, u))) { const Note* r = ref(x); if (!r) return false; u = r->unid; }
                    putRaw(b, &u, sizeof u);
                }
                it.type = TYPE_NOTEREF_LIST;
            } else if (v.contains("unidOf")) {        // text: the UNID of a note of this database
                const Note* r = ref(v["unidOf"]);
                if (!r) return false;
                put16(b, TYPE_TEXT); putStr(b, unidText(r->unid)); it.type = TYPE_TEXT;
            } else if (v.contains("formula")) {
                Bytes f = compileFormula(v["formula"]);
                put16(b, TYPE_FORMULA); b.insert(b.end(), f.begin(), f.end()); it.type = TYPE_FORMULA;
            } else if (v.contains("raw")) {           // {"raw": "hex of the value", "type": 1280}
                it.type = (WORD)v.value("type", 0);
                put16(b, it.type);
                std::string h;
                for (char c : v["raw"].get<std::string>()) if (isxdigit((unsigned char)c)) h += c;
                for (size_t i = 0; i + 1 < h.size(); i += 2) b.push_back((uint8_t)strtoul(h.substr(i, 2).c_str(), nullptr, 16));
                summary = it.type != TYPE_COMPOSITE && it.type != TYPE_OBJECT;
            } else { err = name + ": unknown value " + v.dump(); return false; }
            if (v.contains("summary")) summary = v["summary"].get<bool>();
        } else { err = name + ": unknown value " + v.dump(); return false; }
        if (summary) it.flags |= ITEM_SUMMARY;
        if (it.type == TYPE_COMPOSITE && b.size() > 60002) splitComposite(n, it);
        else n.items.push_back(std::move(it));
        return true;
    }

    // rich text longer than an item may hold goes into several items of the same name
    void splitComposite(Note& n, Item& it) {
        const Bytes& v = it.value;
        size_t i = 2, start = 2;
        while (i < v.size()) {
            WORD sig = get16(&v[i]);
            size_t rl = (sig & 0xFF00) == 0xFF00 ? get16(&v[i + 2]) : (sig & 0xFF00) == 0 ? get32(&v[i + 2]) : sig >> 8;
            size_t next = i + rl + (rl & 1);
            if (next - start > 60000 && i > start) {
                Item part = it;
                part.value.assign(v.begin() + start, v.begin() + i);
                part.value.insert(part.value.begin(), {(uint8_t)TYPE_COMPOSITE, 0});
                n.items.push_back(std::move(part));
                start = i;
            }
            i = next;
        }
        Item last = it;
        last.value.assign(v.begin() + start, v.end());
        last.value.insert(last.value.begin(), {(uint8_t)TYPE_COMPOSITE, 0});
        n.items.push_back(std::move(last));
    }

    bool fileItem(Item& it, const json& v, const Note& n) {
        std::string name = v["file"], source = v.value("source", name);
        it.fileSource = db.filesDir + "/" + source;
        it.fileEncrypted = v.value("encrypted", false);
        struct stat st = {};
        stat(it.fileSource.c_str(), &st);            // a missing file loads; extracting it fails (ERR_NOEXIST)
        std::string host = lower(v.value("host", "msdos"));
        WORD hostType = host == "ole" ? 0x0100 : host == "mac" ? 0x0200 : host == "hpfs" ? 0x0400 : host == "olelib" ? 0x0500
                      : host == "stream" ? 0x0900 : 0x0000;
        TIMEDATE created = n.created, modified = n.created;
        if (v.contains("created") && !time(v["created"], created)) return false;
        if (v.contains("modified") && !time(v["modified"], modified)) return false;
        Bytes& b = it.value;
        put16(b, TYPE_OBJECT);
        put16(b, 0);                                 // OBJECT_DESCRIPTOR.ObjectType: OBJECT_FILE
        put32(b, ++objectId);                        // RRV
        put16(b, (WORD)name.size());
        put16(b, hostType);
        put16(b, 0);                                 // CompressionType
        put16(b, 0);                                 // FileAttributes
        put16(b, 0x0002);                            // Flags: FILEFLAG_INDOC
        put32(b, (DWORD)st.st_size);
        putRaw(b, &created, 8);
        putRaw(b, &modified, 8);
        putStr(b, name);
        it.type = TYPE_OBJECT;
        return true;
    }

    bool load(const json& j) {
        db.title = j.value("title", "");
        db.categories = j.value("categories", "");
        db.cls = j.value("class", "");
        db.designClass = j.value("designClass", "");
        if (j.contains("replicaId")) {
            std::string r = j["replicaId"];
            db.replica.Innards[1] = (DWORD)strtoul(r.substr(0, 8).c_str(), nullptr, 16);
            db.replica.Innards[0] = (DWORD)strtoul(r.substr(r.find(':') + 1).c_str(), nullptr, 16);
        }
        if (j.contains("created") && !time(j["created"], db.created)) return false;
        if (!db.replica.Innards[1]) { db.replica = db.created; db.replica.Innards[1] |= 0x85000000; }

        if (j.contains("acl")) {
            const json& a = j["acl"];
            if (a.contains("roles")) db.roles = a["roles"].get<std::vector<std::string>>();
            static const char* levels[] = {"noaccess", "depositor", "reader", "author", "editor", "designer", "manager"};
            for (auto& e : a.value("entries", json::array())) {
                AclEntry ae;
                ae.name = e.value("name", "");
                std::string lv = lower(e.value("level", "reader"));
                for (WORD i = 0; i < 7; i++) if (lv == levels[i]) ae.level = i;
                for (auto& f : e.value("flags", json::array())) {
                    std::string s = lower(f.get<std::string>());
                    ae.flags |= s == "authornocreate" ? 0x0001 : s == "server" ? 0x0002 : s == "nodelete" ? 0x0004
                              : s == "createpersonalagents" ? 0x0008 : s == "createpersonalfolders" ? 0x0010 : s == "person" ? 0x0020
                              : s == "group" ? 0x0040 : s == "createfolders" ? 0x0080 : s == "createlotusscript" ? 0x0100
                              : s == "publicreader" ? 0x0200 : s == "publicwriter" ? 0x0400 : s == "noreplicate" ? 0x1000
                              : s == "adminreaderauthor" ? 0x4000 : s == "adminserver" ? 0x8000 : 0;
                }
                for (auto& r : e.value("roles", json::array())) {
                    auto p = std::find(db.roles.begin(), db.roles.end(), r.get<std::string>());
                    if (p == db.roles.end()) { err = "unknown role " + r.dump(); return false; }
                    int bit = 5 + (int)(p - db.roles.begin());
                    if (bit < 80) ae.privs[bit / 8] |= (uint8_t)(1 << (bit % 8));
                }
                db.acl.push_back(ae);
            }
        }

        // pass 1: identities
        NOTEID nextId = 0x100;
        for (auto& jn : j.value("notes", json::array())) {
            Note n;
            if (jn.contains("id") && !parseId(jn["id"], n.id)) { err = "bad note id " + jn["id"].dump(); return false; }
            if (!n.id) n.id = nextId;
            nextId = std::max(nextId, n.id + 4);
            std::string c = lower(jn.value("class", "document"));
            n.cls = c == "form" ? NOTE_CLASS_FORM : c == "view" ? NOTE_CLASS_VIEW : c == "field" ? NOTE_CLASS_FIELD
                  : c == "info" ? NOTE_CLASS_INFO : c == "icon" ? NOTE_CLASS_ICON : c == "replformula" ? NOTE_CLASS_REPLFORMULA
                  : NOTE_CLASS_DOCUMENT;
            if (jn.value("private", false)) n.cls |= NOTE_CLASS_PRIVATE;
            n.isDefault = jn.value("default", false);
            n.encrypted = jn.value("encrypted", false);
            n.sequence = jn.value("sequence", 1);
            n.created = db.created;
            if (jn.contains("created") && !time(jn["created"], n.created)) return false;
            n.modified = n.created;
            if (jn.contains("modified") && !time(jn["modified"], n.modified)) return false;
            if (jn.contains("unid")) { if (!parseUnid(jn["unid"], n.unid)) { err = "bad unid " + jn["unid"].dump(); return false; } }
            else {                                   // the Note part is the creation time, zone bits set
                n.unid.File[1] = db.replica.Innards[1] ^ 0x00A50000;
                n.unid.File[0] = db.replica.Innards[0] + n.id * 0x9E37u;
                n.unid.Note = n.created;
                n.unid.Note.Innards[1] = (n.created.Innards[1] & 0xFFFFFF) | 0x85000000;
                if (n.unid.Note.Innards[0] == ALLDAY) n.unid.Note.Innards[0] = 0;
            }
            n.pending = jn;
            db.notes.push_back(std::move(n));
        }
        std::sort(db.notes.begin(), db.notes.end(), [](const Note& a, const Note& b) { return a.id < b.id; });
        for (size_t i = 1; i < db.notes.size(); i++)
            if (db.notes[i].id == db.notes[i - 1].id) { err = "duplicate note id " + idKey(db.notes[i].id); return false; }
        for (auto& n : db.notes) { byKey[idKey(n.id)] = &n; byKey[lower(unidText(n.unid))] = &n; }

        // pass 2: items, view entries, parents
        TIMEDATE newest = db.created;
        for (auto& n : db.notes) {
            const json jn = n.pending;
            n.pending = json();
            CdContext cd;
            cd.db = &db; cd.byKey = &byKey;
            for (auto& ji : jn.value("items", json::array())) {
                if (!ji.is_object() || ji.size() != 1) { err = "an item is an object with one key: " + ji.dump(); return false; }
                if (!item(n, ji.begin().key(), ji.begin().value(), cd)) { err = idKey(n.id) + ": " + err; return false; }
            }
            auto has = [&](const char* nm) { return findItem(n, nm) != nullptr; };
            if (!cd.fonts.empty() && !has("$FONTS")) { Item f; f.name = "$FONTS"; f.type = TYPE_COMPOSITE; f.value = buildFontTable(cd.fonts); n.items.push_back(f); }
            if (!cd.links.empty() && !has("$LINKS")) {
                Item f; f.name = "$LINKS"; f.type = TYPE_NOTELINK_LIST;
                put16(f.value, TYPE_NOTELINK_LIST); put16(f.value, (WORD)cd.links.size());
                for (auto& l : cd.links) putRaw(f.value, &l, sizeof l);
                n.items.push_back(f);
            }
            if ((n.cls & ~NOTE_CLASS_PRIVATE) == NOTE_CLASS_FORM) {
                if (!has("$FIELDS") && !cd.fieldNames.empty()) { Item f; f.name = "$FIELDS"; f.type = TYPE_TEXT_LIST; f.flags = ITEM_SUMMARY; f.value = textListValue(cd.fieldNames); n.items.push_back(f); }
                if (!has("$INFO")) { Item f; f.name = "$INFO"; f.type = TYPE_COMPOSITE; f.value = buildDocumentInfo(jn.value("info", json::object())); n.items.push_back(f); }
            }
            if (jn.contains("entries")) {
                n.hasEntries = true;
                for (auto& e : jn["entries"]) { const Note* r = ref(e); if (!r) return false; n.entries.push_back(r->id); }
            }
            if (jn.contains("parent")) { const Note* r = ref(jn["parent"]); if (!r) return false; n.parent = r->id; }
            else if (const Item* r = findItem(n, "$REF")) {
                if (r->type == TYPE_NOTEREF_LIST && r->value.size() >= 20) {
                    UNID u; memcpy(&u, &r->value[4], sizeof u);
                    if (const Note* p = db.findUnid(u)) n.parent = p->id;
                }
            }
            if (tdCompareKey(n.modified) > tdCompareKey(newest)) newest = n.modified;
        }
        db.dataModified = db.nonDataModified = newest;
        if (j.contains("modified") && !time(j["modified"], db.dataModified)) return false;
        if (j.contains("designModified") && !time(j["designModified"], db.nonDataModified)) return false;
        return true;
    }
};

} // namespace

std::shared_ptr<Database> loadDatabase(const std::string& file, STATUS& status, std::string& why) {
    std::lock_guard<std::mutex> l(g_dbLock);
    struct stat st;
    if (stat(file.c_str(), &st) != 0) { status = ERR_NOEXIST; return nullptr; }
    auto it = g_dbs.find(file);
    if (it != g_dbs.end()) return it->second;          // loaded once, read only afterwards
    std::ifstream in(file);
    std::string text((std::istreambuf_iterator<char>(in)), std::istreambuf_iterator<char>());
    auto db = std::make_shared<Database>();
    db->file = file;
    db->filesDir = file + ".files";
    json j;
    try { j = json::parse(text, nullptr, true, true); }
    catch (std::exception& e) { why = e.what(); status = ERR_NOT_A_DATABASE; return nullptr; }
    Loader ld{*db, "", {}, 0x100};
    bool ok = false;
    try { ok = ld.load(j); } catch (std::exception& e) { ld.err = e.what(); }
    if (!ok) {
        why = ld.err;
        fprintf(stderr, "nnotes stand-in: cannot load %s: %s\n", file.c_str(), why.c_str());
        status = ERR_NOT_A_DATABASE;
        return nullptr;
    }
    for (auto& n : db->notes)                          // one persistent memory handle per item value
        for (auto& i : n.items) {
            auto h = std::make_shared<Handle>();
            h->persistent = true;
            h->ext = i.value.data();
            i.hValue = newHandle(h);
        }
    g_dbs[file] = db;
    status = NOERROR;
    return db;
}
