// Stand-in for the HCL/Lotus Notes C API (nnotes.dll) for this project, not the real product.
// Shared declarations of the stand-in: handles, the in-memory database model, times,
// formulas and rich-text (CD record) building.
#pragma once

#include <cstdint>
#include <cstring>
#include <map>
#include <memory>
#include <mutex>
#include <string>
#include <vector>

#include <nlohmann/json.hpp>

#define EXPORT extern "C" __attribute__((visibility("default")))

typedef uint16_t WORD;
typedef uint32_t DWORD;
typedef uint16_t STATUS;
typedef int BOOL;
typedef uint32_t NOTEID;

using json = nlohmann::ordered_json;
using Bytes = std::vector<uint8_t>;

// ---- Notes structures passed across the API (packed ODS layout, little endian) ----
// (all fields sit at their natural offsets, so no packing is needed; several are passed by value)
struct TIMEDATE { DWORD Innards[2]; };
struct UNID { DWORD File[2]; TIMEDATE Note; };                   // DBID File; TIMEDATE Note
struct BLOCKID { DWORD pool; WORD block; WORD pad; };            // 8 bytes, as the C# declares it
struct ORIGINATORID { DWORD File[2]; TIMEDATE Note; DWORD Sequence; TIMEDATE SequenceTime; };
struct NOTELINK { TIMEDATE File; UNID View; UNID Note; };
struct FONTID { uint8_t Face, Attrib, Color, PointSize; };
static_assert(sizeof(UNID) == 16 && sizeof(BLOCKID) == 8 && sizeof(ORIGINATORID) == 28 && sizeof(NOTELINK) == 40, "layout");

// ---- status codes (values as in the real API where the C# tests them) ----
enum : STATUS {
    NOERROR = 0,
    ERR_INVALID_HANDLE = 0x0106,      // stand-in choice
    ERR_NOEXIST = 0x0103,             // file does not exist
    ERR_BAD_PARAM = 0x0107,           // stand-in choice
    ERR_NOT_A_DATABASE = 0x0108,      // stand-in choice
    ERR_INVALID_FORMULA = 529,        // not a compiled formula
    ERR_ITEM_NOT_FOUND = 546,
    ERR_INVALID_NOTE = 549,
    ERR_NOEXTRACT_ENCRYPTED = 612,
    ERR_NOT_FOUND = 1028,             // entry not found in index
    ERR_FORMULA_COMPILE = 1281,
    ERR_UNSUPPORTED_FUNCTION = 1292,
    ERR_BAD_CD = 1537,                // invalid composite data
    ERR_TIME_CONVERT = 0x0A01,        // stand-in choice: invalid TIMEDATE
};
const char* statusText(STATUS s);

// ---- item value types ----
enum : WORD {
    TYPE_COMPOSITE = 0x0001, TYPE_OBJECT = 0x0003, TYPE_NOTEREF_LIST = 0x0004, TYPE_NOTELINK_LIST = 0x0007,
    TYPE_NUMBER = 0x0300, TYPE_NUMBER_RANGE = 0x0301, TYPE_TIME = 0x0400, TYPE_TIME_RANGE = 0x0401,
    TYPE_TEXT = 0x0500, TYPE_TEXT_LIST = 0x0501, TYPE_FORMULA = 0x0600,
};
enum : WORD {
    ITEM_SIGN = 0x0001, ITEM_SEAL = 0x0002, ITEM_SUMMARY = 0x0004, ITEM_READWRITERS = 0x0020,
    ITEM_NAMES = 0x0040, ITEM_PROTECTED = 0x0200, ITEM_READERS = 0x0400,
};
enum : WORD { NOTE_CLASS_DOCUMENT = 1, NOTE_CLASS_INFO = 2, NOTE_CLASS_FORM = 4, NOTE_CLASS_VIEW = 8,
              NOTE_CLASS_ICON = 0x10, NOTE_CLASS_ACL = 0x40, NOTE_CLASS_FIELD = 0x400,
              NOTE_CLASS_REPLFORMULA = 0x800, NOTE_CLASS_PRIVATE = 0x1000 };

// ---- the in-memory database model (loaded once from the JSON file, then read only) ----
struct Item {
    std::string name;
    WORD flags = 0;
    WORD type = 0;
    Bytes value;              // starts with the type WORD, as NSFItemInfo hands it out
    DWORD hValue = 0;         // persistent memory handle onto value
    std::string fileSource;   // $FILE: file behind the attachment (absolute path)
    bool fileEncrypted = false;
};

struct Note {
    NOTEID id = 0;
    WORD cls = 0;             // NOTE_CLASS_xxx (NOTE_CLASS_PRIVATE added for private design notes)
    bool isDefault = false, encrypted = false;
    UNID unid{};
    TIMEDATE created{}, modified{};
    DWORD sequence = 1;
    NOTEID parent = 0;
    std::vector<Item> items;
    bool hasEntries = false;  // views/folders listing their documents explicitly
    std::vector<NOTEID> entries;
    json pending;             // JSON kept until the second load pass
};

struct AclEntry { std::string name; WORD level = 0, flags = 0; uint8_t privs[10] = {}; };

struct Database {
    std::string file;         // absolute path of the .nsf/.ntf file
    std::string filesDir;     // <file>.files
    std::string title, categories, cls, designClass;
    TIMEDATE replica{}, created{}, dataModified{}, nonDataModified{};
    std::vector<Note> notes;  // sorted by note id
    std::vector<std::string> roles;   // roles[i] is privilege 5+i
    std::vector<AclEntry> acl;
    const Note* find(NOTEID id) const;
    const Note* findUnid(const UNID& u) const;
    std::string info() const; // title\ncategories\nclass\ndesign class
};

std::string dataDir();                                        // NOTES_DATA_DIR or the current directory
std::string resolveDbPath(const std::string& path);           // "server!!a/b.nsf" -> absolute path
std::shared_ptr<Database> loadDatabase(const std::string& absPath, STATUS& err, std::string& why);
const Item* findItem(const Note& n, const char* name, size_t start = 0, size_t* index = nullptr);
bool itemIsSummary(const Item& it);
std::string lower(std::string s);
bool ieq(const std::string& a, const std::string& b);

// ---- handles ----
enum class HK { Mem, Db, Dir, Note, Compute, Acl, Compound, Collection, Bitmap };   // Dir: a directory (also "", the session)
struct Formula;
struct Handle {
    HK kind = HK::Mem;
    bool persistent = false;
    Bytes mem;                           // Mem, Compound (record stream)
    const uint8_t* ext = nullptr;        // Mem handles that look at database storage
    std::shared_ptr<Database> db;        // Db, Note, Acl, Collection
    std::string dir;                     // Dir: absolute directory
    const Note* note = nullptr;          // Note
    bool decrypted = false;              // Note: NSFNoteDecrypt was called
    std::shared_ptr<Formula> formula;    // Compute
    std::vector<NOTEID> ids;             // Collection
    int width = 0, height = 0;           // Bitmap
    uint8_t* data() { return ext ? const_cast<uint8_t*>(ext) : mem.data(); }
};
DWORD newHandle(std::shared_ptr<Handle> h);
DWORD newMem(Bytes b);
std::shared_ptr<Handle> getHandle(uint64_t h, HK kind);
std::shared_ptr<Handle> getAnyHandle(uint64_t h);
void freeHandle(uint64_t h);
inline DWORD lo32(uint64_t h) { return (DWORD)(h & 0xFFFFFFFFu); }

// ---- byte helpers ----
inline void put8(Bytes& b, uint8_t v) { b.push_back(v); }
inline void put16(Bytes& b, WORD v) { b.push_back(v & 0xFF); b.push_back(v >> 8); }
inline void put32(Bytes& b, DWORD v) { put16(b, v & 0xFFFF); put16(b, v >> 16); }
inline void putRaw(Bytes& b, const void* p, size_t n) { auto c = (const uint8_t*)p; b.insert(b.end(), c, c + n); }
inline void putStr(Bytes& b, const std::string& s) { b.insert(b.end(), s.begin(), s.end()); }
inline WORD get16(const uint8_t* p) { return (WORD)(p[0] | (p[1] << 8)); }
inline DWORD get32(const uint8_t* p) { return get16(p) | ((DWORD)get16(p + 2) << 16); }
Bytes textListValue(const std::vector<std::string>& v);   // TYPE_TEXT_LIST value incl. type word

// exported functions also used inside the stand-in
extern "C" STATUS ListGetText(const uint8_t* list, BOOL prefixType, WORD entry, const uint8_t** text, WORD* len);

// ---- TIMEDATE ----
const DWORD ALLDAY = 0xFFFFFFFF, ANYDAY = 0xFFFFFFFF;
TIMEDATE tdFromUnix(int64_t secs, int hundredths = 0);
bool tdToUnix(const TIMEDATE& td, int64_t& secs);          // false for date-only/time-only/invalid
bool tdParse(const std::string& s, TIMEDATE& td, bool localDefault = false);   // ISO 8601 text
bool tdToText(const TIMEDATE& td, std::string& out);       // local time, "yyyy-MM-dd HH:mm:ss"
TIMEDATE tdNow();
int64_t tdCompareKey(const TIMEDATE& td);

// ---- formulas ----
struct Value {                        // a formula value: a list of texts, numbers or times
    enum Kind { Text, Number, Time } kind = Text;
    std::vector<std::string> t;
    std::vector<double> n;
    std::vector<TIMEDATE> d;
    size_t size() const { return kind == Text ? t.size() : kind == Number ? n.size() : d.size(); }
};
struct EvalCtx { std::shared_ptr<Database> db; const Note* note = nullptr; };
std::shared_ptr<Formula> formulaParse(const std::string& text, std::string& err, size_t& errPos);
Value formulaEval(const Formula& f, const EvalCtx& ctx);
bool formulaIsTrue(const Value& v);
Bytes valueEncode(const Value& v);                                  // list encodings, with type word
Bytes compileFormula(const std::string& text);                      // stand-in compiled form
bool decodeFormula(const uint8_t* p, std::string& text, size_t* len = nullptr);
std::string numberText(double d);
std::string itemText(const Item& it);                               // an item value as text

// ---- rich text ----
struct CdContext {                                   // what the CD builder may look up while building
    Database* db = nullptr;
    const std::map<std::string, const Note*>* byKey = nullptr;   // "0x900" / UNID text -> note
    std::vector<std::string> fonts;                  // non-standard font faces, id 5+i
    std::vector<NOTELINK> links;                     // $LINKS entries built for CDLINK2 links
    std::vector<std::string> fieldNames;             // CDFIELD names met (for $FIELDS)
};
Bytes buildRichText(const json& desc, CdContext& ctx, std::string& err);   // TYPE_COMPOSITE value
Bytes buildFontTable(const std::vector<std::string>& fonts);                // TYPE_COMPOSITE value
Bytes buildDocumentInfo(const json& desc);                                  // form $INFO (CDDOCUMENT)
void cdAppendRecord(Bytes& out, const uint8_t* rec, size_t len);           // append + pad to even
WORD odsLength(WORD type);
std::string renderPlainText(const uint8_t* p, size_t len);                  // text of a CD stream
Bytes gifImage(int w, int h, const std::vector<DWORD>& palette, const std::vector<uint8_t>& pixels);   // up to 4 colours
