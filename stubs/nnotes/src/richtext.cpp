// Stand-in for the HCL/Lotus Notes C API (nnotes.dll) for this project, not the real product.
// Turns the short rich-text description of the database files into CD records in the packed
// on-disk (ODS) layout: paragraphs (CDPARAGRAPH, CDPABDEFINITION, CDPABREFERENCE, CDPABHIDE),
// text runs (CDTEXT), fields (CDEXTFIELD + CDFIELD), tables (CDPRETABLEBEGIN, CDTABLEBEGIN,
// CDTABLECELL, CDTABLEEND), doc links (CDLINKEXPORT2, or CDLINK2 + $LINKS), images (CDGRAPHIC,
// CDIMAGEHEADER, CDIMAGESEGMENT), attachment and subform hotspots (CDHOTSPOTBEGIN/END), and raw hex.
#include "nnotes.h"

#include <fstream>
#include <iterator>
#include <tuple>

// signatures (BSIG: low byte; WSIG: 0xFFxx; LSIG: 0x00xx)
enum : WORD {
    SIG_PARAGRAPH = 0x81, SIG_PABREFERENCE = 0x83, SIG_DOCUMENT = 0x86, SIG_TABLEBEGIN = 0xA3, SIG_TABLECELL = 0xA4,
    SIG_TABLEEND = 0xA5, SIG_V4HOTSPOTEND = 0xAE,
    SIG_PABDEFINITION = 0xFF82, SIG_TEXT = 0xFF85, SIG_FIELD = 0xFF8A, SIG_FONTTABLE = 0xFF8B, SIG_LINK2 = 0xFF91,
    SIG_LINKEXPORT2 = 0xFF92, SIG_V4HOTSPOTBEGIN = 0xFFAD, SIG_EXT_FIELD = 0xFFB0, SIG_PABHIDE = 0xFFBB,
    SIG_PRETABLEBEGIN = 0xFFFB,
    SIG_IMAGESEGMENT = 0x007C, SIG_IMAGEHEADER = 0x007D, SIG_GRAPHIC = 0x0099,
};

void cdAppendRecord(Bytes& out, const uint8_t* rec, size_t len) {
    out.insert(out.end(), rec, rec + len);
    if (len & 1) out.push_back(0);
}

// signatures with a DWORD length (LSIG); the others below 0xFF00 are BSIG
static bool isLsig(WORD sig) {
    static const WORD l[] = {96, 97, 124, 125, 148, 149, 150, 151, 152, 153, 154, 155, 156, 157, 158, 159, 160, 197, 243};
    for (WORD x : l) if (x == sig) return true;
    return false;
}

// a record: header + body, the length field covering both
static void record(Bytes& out, WORD sig, const Bytes& body) {
    Bytes r;
    if ((sig & 0xFF00) == 0xFF00) { put16(r, sig); put16(r, (WORD)(4 + body.size())); }
    else if (isLsig(sig)) { put16(r, sig); put32(r, (DWORD)(6 + body.size())); }
    else { put8(r, (uint8_t)sig); put8(r, (uint8_t)(2 + body.size())); }
    r.insert(r.end(), body.begin(), body.end());
    cdAppendRecord(out, r.data(), r.size());
}

WORD odsLength(WORD type) {
    switch (type) {
    case 0: return 2;          // _WORD
    case 1: return 4;          // _DWORD
    case 2: return 8;          // _NUMBER
    case 10: return 8;         // _TIMEDATE
    case 11: return 16;        // _TIMEDATE_PAIR
    case 12: return 16;        // _ALIGNED_NUMBER_PAIR
    case 13: return 2;         // _LIST
    case 14: return 4;         // _RANGE
    case 15: return 8;         // _DBID
    case 17: return 4;         // _ITEM
    case 18: return 4;         // _ITEM_TABLE
    case 24: return 54;        // _SEARCH_MATCH
    case 26: return 28;        // _ORIGINATORID
    case 27: return 6;         // _OBJECT_DESCRIPTOR
    case 28: return 16;        // _UNIVERSALNOTEID
    case 33: return 40;        // _NOTELINK
    case 34: return 8;         // _LICENSEID
    case 56: return 20;        // _DBREPLICAINFO
    case 58: return 36;        // _FILEOBJECT
    case 68: return 12;        // _CDKEYWORD
    case 72: return 6;         // _CDLINK2
    case 97: return 44;        // _CDLINKEXPORT2
    case 109: return 2;        // _CDPARAGRAPH
    case 110: return 70;       // _CDPABDEFINITION
    case 111: return 4;        // _CDPABREFERENCE
    case 113: return 8;        // _CDTEXT
    case 114: return 24;       // _CDDOCUMENT
    case 116: return 14;       // _CDBITMAP
    case 117: return 10;       // _CDHEADER (without its font)
    case 118: return 36;       // _CDFIELD
    case 119: return 6;        // _CDFONTTABLE
    case 120: return 34;       // _CDFACE
    case 162: return 38;       // _CDBITMAPHEADER
    case 163: return 18;       // _CDBITMAPSEGMENT
    case 164: return 6;        // _CDCOLORTABLE
    case 165: return 6;        // _CDPATTERNTABLE
    case 166: return 28;       // _CDGRAPHIC
    case 168: return 22;       // _CDWINMETAHEADER
    case 172: return 10;       // _CDWINMETASEG
    case 176: return 14;       // _CDTABLEBEGIN
    case 177: return 18;       // _CDTABLECELL
    case 178: return 6;        // _CDTABLEEND
    case 218: return 18;       // _CDOLEBEGIN
    case 219: return 8;        // _CDOLEEND
    case 230: return 12;       // _CDHOTSPOTBEGIN
    case 231: return 2;        // _CDHOTSPOTEND
    case 237: return 16;       // _CDBUTTON
    case 308: return 12;       // _CDBAR
    case 342: return 20;       // _CDEXTFIELD
    case 343: return 28;       // _CDLAYOUT
    case 344: return 42;       // _CDLAYOUTTEXT (packed; the C# struct is 44)
    case 345: return 18;       // _CDLAYOUTEND
    case 346: return 42;       // _CDLAYOUTFIELD
    case 358: return 14;       // _CDPABHIDE
    case 359: return 6;        // _CDPABFORMULAREF
    case 515: return 24;       // _CDSTORAGELINK
    case 577: return 6;        // _CDBEGINRECORD
    case 578: return 6;        // _CDENDRECORD
    case 631: return 26;       // _CDRESOURCE
    case 636: return 36;       // _CDEMBEDDEDCTL
    case 640: return 44;       // _CDPRETABLEBEGIN
    case 645: return 8;        // _CDCOLOR
    case 646: return 58;       // _CDBORDERINFO
    case 672: return 80;       // _CDEXT2FIELD
    case 690: return 6;        // _COLOR_VALUE
    case 705: return 28;       // _CDIMAGEHEADER
    case 706: return 10;       // _CDIMAGESEGMENT
    case 728: return 28;       // _CDCAPTION
    case 1034: return 26;      // _CDINFOPATHFIELD (the project's own record)
    }
    return 0;
}

// ---------------------------------------------------------------- fonts and colours


static uint8_t faceId(const std::string& name, CdContext& ctx) {
    std::string l = lower(name);
    if (l.empty() || l == "default" || l == "helv" || l == "helvetica" || l == "swiss" || l == "sans serif") return 1;
    if (l == "times new roman" || l == "times" || l == "roman" || l == "serif") return 0;
    if (l == "microsoft sans serif" || l == "unicode") return 2;
    if (l == "arial") return 3;
    if (l == "courier" || l == "courier new" || l == "typewriter" || l == "monospace") return 4;
    for (size_t i = 0; i < ctx.fonts.size(); i++) if (ieq(ctx.fonts[i], name)) return (uint8_t)(5 + i);
    ctx.fonts.push_back(name);
    return (uint8_t)(4 + ctx.fonts.size());
}

static uint8_t colorId(const json& c) {
    if (c.is_number()) return (uint8_t)c.get<int>();
    static const char* names[] = {"black", "white", "red", "green", "blue", "magenta", "yellow", "cyan",
                                  "darkred", "darkgreen", "darkblue", "darkmagenta", "darkyellow", "darkcyan", "gray", "lightgray"};
    std::string s = lower(c.is_string() ? c.get<std::string>() : "");
    for (int i = 0; i < 16; i++) if (s == names[i]) return (uint8_t)i;
    return 0;
}

static FONTID fontOf(const json& o, const FONTID& base, CdContext& ctx) {
    FONTID f = base;
    if (!o.is_object()) return f;
    if (o.contains("font")) f.Face = faceId(o["font"].get<std::string>(), ctx);
    if (o.contains("size")) f.PointSize = (uint8_t)o["size"].get<int>();
    if (o.contains("color")) f.Color = colorId(o["color"]);
    auto flag = [&](const char* k, uint8_t bit) { if (o.contains(k)) { if (o[k].get<bool>()) f.Attrib |= bit; else f.Attrib &= ~bit; } };
    flag("bold", 0x01); flag("italic", 0x02); flag("underline", 0x04); flag("strike", 0x08);
    flag("super", 0x10); flag("sub", 0x20); flag("shadow", 0x80);
    return f;
}

Bytes buildFontTable(const std::vector<std::string>& fonts) {
    Bytes v, body;
    put16(v, TYPE_COMPOSITE);
    put16(body, (WORD)fonts.size());
    for (size_t i = 0; i < fonts.size(); i++) {
        uint8_t face[34] = {};
        face[0] = (uint8_t)(5 + i);                // Face id
        face[1] = 0;                               // Family
        strncpy((char*)face + 2, fonts[i].c_str(), 31);
        putRaw(body, face, sizeof face);
    }
    record(v, SIG_FONTTABLE, body);
    return v;
}

Bytes buildDocumentInfo(const json& d) {
    Bytes v, body;
    put16(v, TYPE_COMPOSITE);
    WORD flags = 0;
    if (d.is_object() && d.value("response", false)) flags |= 0x0004;        // TPL_FLAG_NOTEREF
    if (d.is_object() && d.value("responseToResponse", false)) flags |= 0x0008;
    put16(body, 1);                  // PaperColor: NOTES_COLOR_WHITE
    put16(body, flags);              // FormFlags
    put16(body, 0);                  // NotePrivileges
    put16(body, 0);                  // FormFlags2
    put16(body, 0);                  // InherFieldNameLength
    put16(body, 1);                  // PaperColorExt
    put16(body, 1); put8(body, 0xFF); put8(body, 0xFF); put8(body, 0xFF); put8(body, 0);   // COLOR_VALUE: RGB white
    put16(body, 0);                  // FormFlags3
    put16(body, 0);                  // Spare
    record(v, SIG_DOCUMENT, body);
    return v;
}

// ---------------------------------------------------------------- the builder

namespace {

struct ParStyle {
    WORD justify = 0, flags = 0, flags2 = 0x0700;   // PABFLAG2_LM/FLLM/RM_DEFAULT
    WORD left = 1440, first = 1440, right = 0, before = 0, after = 0, spacing = 0;
    std::string hideWhen;
    bool operator<(const ParStyle& o) const {
        return std::tie(justify, flags, flags2, left, first, right, before, after, spacing, hideWhen) <
               std::tie(o.justify, o.flags, o.flags2, o.left, o.first, o.right, o.before, o.after, o.spacing, o.hideWhen);
    }
};

struct Builder {
    CdContext& ctx;
    std::string err;
    std::map<ParStyle, WORD> styles;
    std::vector<ParStyle> order;
    Bytes body;
    FONTID defFont{1, 0, 0, 10};

    explicit Builder(CdContext& c) : ctx(c) {}

    WORD styleId(const ParStyle& s) {
        auto it = styles.find(s);
        if (it != styles.end()) return it->second;
        WORD id = (WORD)(styles.size() + 1);
        styles[s] = id;
        order.push_back(s);
        return id;
    }

    ParStyle parseStyle(const json& o) {
        ParStyle s;
        if (!o.is_object()) return s;
        std::string a = lower(o.value("align", "left"));
        s.justify = a == "right" ? 1 : a == "full" || a == "block" ? 2 : a == "center" ? 3 : a == "none" ? 4 : 0;
        if (o.contains("leftMargin") || o.contains("firstLineMargin") || o.contains("rightMargin")) {
            s.flags2 = 0;
            s.left = (WORD)(1440 + 1440 * o.value("leftMargin", 0.0));
            s.first = (WORD)(1440 + 1440 * o.value("firstLineMargin", o.value("leftMargin", 0.0)));
            s.right = (WORD)(1440 * o.value("rightMargin", 0.0));
        }
        s.before = (WORD)o.value("spaceBefore", 0); s.after = (WORD)o.value("spaceAfter", 0);
        s.spacing = (WORD)o.value("lineSpacing", 0);
        std::string list = lower(o.value("list", ""));
        if (list == "bullet") s.flags |= 0x0400;
        if (list == "number") s.flags |= 0x1000;
        if (o.contains("hide")) for (auto& h : o["hide"]) {
            std::string k = lower(h.get<std::string>());
            s.flags |= k == "read" ? 0x0010 : k == "edit" ? 0x0020 : k == "print" ? 0x0040 : k == "copy" ? 0x0200 :
                       k == "preview" ? 0x2000 : k == "previewedit" ? 0x4000 : k == "notes" ? 0x8000 : 0;
            if (k == "web") s.flags2 |= 0x0001;
        }
        if (o.contains("hideWhen")) { s.hideWhen = o["hideWhen"].get<std::string>(); s.flags |= 0x0800; }  // PABFLAG_HIDE_IF
        return s;
    }

    void text(const std::string& t, const FONTID& f) {
        std::string s = t;
        for (auto& c : s) if (c == '\n') c = 0;           // a line break inside a paragraph
        for (size_t p = 0; p < s.size() || (p == 0 && s.empty()); p += 60000) {
            Bytes b;
            putRaw(b, &f, 4);
            putStr(b, s.substr(p, 60000));
            record(body, SIG_TEXT, b);
            if (s.empty()) break;
        }
    }

    void hotspotBegin(WORD type, DWORD flags, const Bytes& data) {
        Bytes b;
        put16(b, type); put32(b, flags); put16(b, (WORD)data.size());
        b.insert(b.end(), data.begin(), data.end());
        record(body, SIG_V4HOTSPOTBEGIN, b);
    }
    void hotspotEnd() { record(body, SIG_V4HOTSPOTEND, {}); }

    // The icon the Notes client shows in an attachment hotspot, stored as a GIF image: a page with a folded corner.
    void fileIcon() {
        const int W = 32, L = 7, R = 24, T = 2, B = 29, F = 7;
        std::vector<uint8_t> px(W * W, 0);                   // 0 white, 1 black, 2 grey, 3 blue
        for (int y = T; y <= B; y++)
            for (int x = L; x <= R; x++) {
                int fx = x - (R - F), fy = y - T;          // inside the folded corner when both are in [0, F)
                if (fx > 0 && fy < F) px[y * W + x] = fx > fy ? 0 : fx == fy || y == T + F - 1 ? 1 : 2;
                else px[y * W + x] = x == L || x == R || y == T || y == B ? 1 : (y - T) % 4 == 0 && y > T + F && x > L + 2 && x < R - 2 ? 3 : 0;
            }
        imageRecords(gifImage(W, W, {0xFFFFFF, 0x000000, 0xC0C0C0, 0x3060C0}, px), 1, W, W);
    }

    const Note* noteRef(const std::string& key) {
        if (!ctx.byKey) return nullptr;
        std::string k = lower(key);
        if (k.size() != 32) { char b[16]; snprintf(b, sizeof b, "0x%lx", strtoul(k.c_str(), nullptr, 0)); k = b; }
        auto it = ctx.byKey->find(k);
        if (it == ctx.byKey->end()) { err = "unknown note " + key; return nullptr; }
        return it->second;
    }

    bool parseUnid(const std::string& s, UNID& u) {
        if (s.size() != 32) return false;
        DWORD v[4];
        for (int i = 0; i < 4; i++) v[i] = (DWORD)strtoul(s.substr(i * 8, 8).c_str(), nullptr, 16);
        u.File[1] = v[0]; u.File[0] = v[1]; u.Note.Innards[1] = v[2]; u.Note.Innards[0] = v[3];
        return true;
    }

    void link(const json& o) {
        NOTELINK nl{};
        nl.File = ctx.db ? ctx.db->replica : TIMEDATE{};
        if (o.contains("replica")) {              // "XXXXXXXX:XXXXXXXX" of another database
            std::string r = o["replica"];
            nl.File.Innards[1] = (DWORD)strtoul(r.substr(0, 8).c_str(), nullptr, 16);
            nl.File.Innards[0] = (DWORD)strtoul(r.substr(r.find(':') + 1).c_str(), nullptr, 16);
        }
        if (o.contains("unid") && !parseUnid(o["unid"], nl.Note)) err = "bad unid";
        if (o.contains("viewUnid") && !parseUnid(o["viewUnid"], nl.View)) err = "bad unid";
        if (o.contains("note")) if (auto n = noteRef(o["note"])) nl.Note = n->unid;
        if (o.contains("view")) if (auto n = noteRef(o["view"])) nl.View = n->unid;
        std::string comment = o.value("comment", "");
        Bytes strings;
        putStr(strings, comment); put8(strings, 0);
        putStr(strings, o.value("hint", "")); put8(strings, 0);
        if (o.contains("anchor")) { putStr(strings, o["anchor"].get<std::string>()); put8(strings, 0); }
        Bytes b;
        if (o.value("style", "") == "link2") {        // CDLINK2 + an entry in $LINKS
            put16(b, (WORD)ctx.links.size());
            ctx.links.push_back(nl);
            b.insert(b.end(), strings.begin(), strings.end());
            record(body, SIG_LINK2, b);
        } else {
            putRaw(b, &nl, sizeof nl);
            b.insert(b.end(), strings.begin(), strings.end());
            record(body, SIG_LINKEXPORT2, b);
        }
    }

    void image(const json& o) {
        std::string file = o.is_string() ? o.get<std::string>() : o.value("image", "");
        std::ifstream in(ctx.db->filesDir + "/" + file, std::ios::binary);
        if (!in) { err = "image file not found: " + file; return; }
        Bytes data((std::istreambuf_iterator<char>(in)), std::istreambuf_iterator<char>());
        WORD type = 0, w = 0, h = 0;
        if (data.size() > 10 && !memcmp(data.data(), "GIF8", 4)) { type = 1; w = get16(&data[6]); h = get16(&data[8]); }
        else if (data.size() > 24 && !memcmp(data.data(), "\x89PNG", 4)) { type = 4; w = (WORD)(data[18] << 8 | data[19]); h = (WORD)(data[22] << 8 | data[23]); }
        else if (data.size() > 26 && !memcmp(data.data(), "BM", 2)) { type = 3; w = get16(&data[18]); h = get16(&data[22]); }
        else if (data.size() > 4 && data[0] == 0xFF && data[1] == 0xD8) {
            type = 2;
            for (size_t p = 2; p + 9 < data.size();) {         // find the SOFn marker for the size
                if (data[p] != 0xFF) { p++; continue; }
                uint8_t m = data[p + 1];
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = (WORD)(data[p + 5] << 8 | data[p + 6]); w = (WORD)(data[p + 7] << 8 | data[p + 8]); break; }
                p += 2 + (data[p + 2] << 8 | data[p + 3]);
            }
        } else { err = "unknown image format: " + file; return; }
        if (o.is_object()) { w = (WORD)o.value("width", (int)w); h = (WORD)o.value("height", (int)h); }
        imageRecords(data, type, w, h);
    }

    // CDGRAPHIC, CDIMAGEHEADER and CDIMAGESEGMENTs for image data of the given type and size (pixels)
    void imageRecords(const Bytes& data, WORD type, WORD w, WORD h) {
        const size_t seg = 10240;
        DWORD segs = (DWORD)((data.size() + seg - 1) / seg);
        Bytes g;                                   // CDGRAPHIC: DestSize in twips
        put16(g, (WORD)(w * 15)); put16(g, (WORD)(h * 15)); put16(g, 0); put16(g, 0);
        put16(g, 0); put16(g, 0); put16(g, 0); put16(g, 0);
        put16(g, 0); put8(g, 2); put8(g, 0); put16(g, 0);
        record(body, SIG_GRAPHIC, g);
        Bytes ih;
        put16(ih, type); put16(ih, w); put16(ih, h); put32(ih, (DWORD)data.size()); put32(ih, segs); put32(ih, 0); put32(ih, 0);
        record(body, SIG_IMAGEHEADER, ih);
        for (size_t p = 0; p < data.size(); p += seg) {
            size_t n = std::min(seg, data.size() - p);
            Bytes s;
            put16(s, (WORD)n); put16(s, (WORD)((n + 1) & ~(size_t)1));
            s.insert(s.end(), data.begin() + p, data.begin() + p + n);
            if (n & 1) s.push_back(0);
            record(body, SIG_IMAGESEGMENT, s);
        }
    }

    void field(const json& o) {
        enum : WORD { FREADWRITERS = 1, FEDITABLE = 2, FNAMES = 4, FREADERS = 0x10, FCOMPUTED = 0x100, FKEYWORDS = 0x200,
                      FPROTECTED = 0x400, FREFERENCE = 0x800, FUI_CHECKBOX = 0x4000, FUI_RADIO = 0x8000 };
        std::string name = o.value("name", "");
        if (name.empty()) { err = "field without name"; return; }
        std::string type = lower(o.value("type", "text")), kind = lower(o.value("kind", "editable")), ui = lower(o.value("ui", ""));
        bool multi = o.value("multi", type == "textlist" || ui == "checkbox");
        WORD flags = 0, dt = TYPE_TEXT;
        flags |= kind == "editable" ? FEDITABLE : FCOMPUTED;
        if (type == "number") dt = multi ? TYPE_NUMBER_RANGE : TYPE_NUMBER;
        else if (type == "time" || type == "date" || type == "datetime") dt = multi ? TYPE_TIME_RANGE : TYPE_TIME;
        else if (type == "richtext") dt = TYPE_COMPOSITE;
        else dt = multi ? TYPE_TEXT_LIST : TYPE_TEXT;
        if (type == "names") flags |= FNAMES;
        if (type == "readers") flags |= FNAMES | FREADERS;
        if (type == "authors") flags |= FNAMES | FREADWRITERS;
        if (type == "keywords") {
            flags |= FKEYWORDS;
            if (ui == "checkbox") flags |= FUI_CHECKBOX;
            if (ui == "radio") flags |= FUI_RADIO;
        }
        if (o.value("protected", false)) flags |= FPROTECTED;
        if (o.value("shared", false)) flags |= FREFERENCE;
        if (type == "keywords" || type == "names" || type == "readers" || type == "authors" || type == "timezone") {
            Bytes ext;                              // CDEXTFIELD: keyword UI, time zone control and entry helper
            DWORD f1 = ui == "combo" ? 0x40000000u : ui == "list" ? 0x80000000u : 0;
            put32(ext, f1); put32(ext, type == "timezone" ? 0x00000800u : 0);   // FEXT_TIMEZONE
            put16(ext, type == "keywords" || type == "timezone" ? 0 : 1);  // FIELD_HELPER_ADDRDLG for names fields
            put16(ext, 0); put16(ext, 0); put16(ext, 0);
            record(body, SIG_EXT_FIELD, ext);
        }
        FONTID f = fontOf(o, defFont, ctx);
        Bytes dv, it, iv, tv;
        if (o.contains("default")) dv = compileFormula(o["default"]);
        if (o.contains("translation")) it = compileFormula(o["translation"]);
        if (o.contains("validation")) iv = compileFormula(o["validation"]);
        if (o.contains("choices")) {
            std::vector<std::string> c = o["choices"].get<std::vector<std::string>>();
            put16(tv, (WORD)c.size());
            for (auto& s : c) put16(tv, (WORD)s.size());
            for (auto& s : c) putStr(tv, s);
        } else if (o.contains("choicesFormula")) {
            put16(tv, 0);
            Bytes fm = compileFormula(o["choicesFormula"]);
            tv.insert(tv.end(), fm.begin(), fm.end());
        }
        std::string desc = o.value("description", "");
        Bytes b;
        put16(b, flags); put16(b, dt);
        put16(b, multi ? 0x0002 : 0);               // ListDelim: LDDELIM_COMMA
        put8(b, 2); put8(b, 0); put8(b, 0); put8(b, 0);      // NFMT: 2 digits, general
        uint8_t structure = type == "date" || o.value("dateOnly", false) ? 0 : type == "timeonly" ? 1 : 2;
        put8(b, 4); put8(b, 0); put8(b, 0); put8(b, structure);   // TFMT: full4 date, full time, no zone
        putRaw(b, &f, 4);
        put16(b, (WORD)dv.size()); put16(b, (WORD)it.size()); put16(b, (WORD)o.value("tabOrder", 0));
        put16(b, (WORD)iv.size()); put16(b, (WORD)name.size()); put16(b, (WORD)desc.size()); put16(b, (WORD)tv.size());
        for (auto* x : {&dv, &it, &iv}) b.insert(b.end(), x->begin(), x->end());
        putStr(b, name); putStr(b, desc);
        b.insert(b.end(), tv.begin(), tv.end());
        record(body, SIG_FIELD, b);
        ctx.fieldNames.push_back(name);
    }

    void run(const json& r, const FONTID& pf) {
        if (r.is_string()) { text(r.get<std::string>(), pf); return; }
        if (!r.is_object()) { err = "bad run"; return; }
        if (r.contains("text")) { text(r["text"].get<std::string>(), fontOf(r, pf, ctx)); return; }
        if (r.contains("field")) { field(r["field"]); return; }
        if (r.contains("image")) { image(r.contains("width") || r.contains("height") ? r : r["image"]); return; }
        if (r.contains("link")) { link(r["link"]); if (r.contains("label")) text(r["label"].get<std::string>(), pf); return; }
        if (r.contains("attachment")) {            // HOTSPOTREC_TYPE_FILE: "unique name\0original name\0"
            std::string uniq = r["attachment"], orig = r.value("original", uniq);
            Bytes d;
            putStr(d, uniq); put8(d, 0); putStr(d, orig); put8(d, 0);
            hotspotBegin(4, 0x00000009, d);         // RUNFLAG_BEGIN | RUNFLAG_NOBORDER
            fileIcon();
            if (r.contains("label")) text(r["label"].get<std::string>(), pf);
            hotspotEnd();
            return;
        }
        if (r.contains("subform")) {               // HOTSPOTREC_TYPE_SUBFORM: a name, or a formula
            const json& s = r["subform"];
            Bytes d;
            DWORD fl = 0;
            if (s.is_object()) { d = compileFormula(s.value("formula", "")); fl = 0x10; }
            else putStr(d, s.get<std::string>());
            hotspotBegin(14, fl, d);
            hotspotEnd();
            return;
        }
        if (r.contains("raw")) { raw(r["raw"]); return; }
        err = "unknown run: " + r.dump();
    }

    void raw(const json& hex) {
        std::string h;
        for (char c : hex.get<std::string>()) if (isxdigit((unsigned char)c)) h += c;
        for (size_t i = 0; i + 1 < h.size(); i += 2) body.push_back((uint8_t)strtoul(h.substr(i, 2).c_str(), nullptr, 16));
        if (body.size() & 1) body.push_back(0);
    }

    void paragraph(const json& runs, const json& opts) {
        WORD id = styleId(parseStyle(opts));
        record(body, SIG_PARAGRAPH, {});
        Bytes ref; put16(ref, id);
        record(body, SIG_PABREFERENCE, ref);
        FONTID pf = fontOf(opts, defFont, ctx);
        if (runs.is_array()) for (auto& r : runs) run(r, pf);
        else if (!runs.is_null()) run(runs, pf);
    }

    void table(const json& t) {
        const json& rows = t.contains("rows") ? t["rows"] : t;
        size_t nrows = rows.size(), ncols = 0;
        for (auto& r : rows) ncols = std::max(ncols, r.size());
        std::vector<double> widths(ncols, 2.0);
        if (t.is_object() && t.contains("widths")) for (size_t i = 0; i < ncols && i < t["widths"].size(); i++) widths[i] = t["widths"][i];
        double total = 0;
        for (double w : widths) total += w;
        Bytes pre;                                // CDPRETABLEBEGIN
        put32(pre, 0); put8(pre, (uint8_t)nrows); put8(pre, (uint8_t)ncols);
        put32(pre, 0); put32(pre, 0); put8(pre, 0); put8(pre, 0); put16(pre, 0); put16(pre, 0);
        put32(pre, 0); put32(pre, 0);
        put16(pre, 0); put8(pre, 0); put8(pre, 0); put8(pre, 0); put8(pre, 0);   // InnerBorderColor
        put16(pre, 0); put16(pre, 0); put16(pre, 0);
        record(body, SIG_PRETABLEBEGIN, pre);
        Bytes tb;                                 // CDTABLEBEGIN
        put16(tb, (WORD)(1440 * (t.is_object() ? t.value("leftMargin", 0.0) : 0.0)));
        put16(tb, 0); put16(tb, 0); put16(tb, 0); put16(tb, 0);
        std::string align = t.is_object() ? lower(t.value("align", "")) : "";
        put16(tb, align == "center" ? 0x1000 : align == "right" ? 0x0020 : 0);
        record(body, SIG_TABLEBEGIN, tb);
        for (size_t r = 0; r < nrows; r++) {
            double x = 0;
            for (size_t c = 0; c < rows[r].size(); c++) {
                const json& cell = rows[r][c];
                Bytes cb;                         // CDTABLECELL: the C# takes width = Right - Left
                put8(cb, (uint8_t)r); put8(cb, (uint8_t)c);
                put16(cb, (WORD)(x * 1440)); put16(cb, (WORD)((x + widths[c]) * 1440));
                put16(cb, (WORD)(65535 * widths[c] / total));
                put8(cb, t.is_object() && t.value("border", 1) == 0 ? 0 : 0x55);   // single borders
                put8(cb, 0); put16(cb, 0);
                put8(cb, (uint8_t)(cell.is_object() ? cell.value("rowspan", 1) : 1));
                put8(cb, (uint8_t)(cell.is_object() ? cell.value("colspan", 1) : 1));
                put16(cb, 0);
                record(body, SIG_TABLECELL, cb);
                if (cell.is_object() && cell.contains("blocks")) blocks(cell["blocks"]);
                else blocks(cell);
                x += widths[c];
            }
        }
        Bytes te; put32(te, 0);
        record(body, SIG_TABLEEND, te);
    }

    void blocks(const json& list) {
        if (!list.is_array()) { block(list); return; }
        for (auto& b : list) { block(b); if (!err.empty()) return; }
    }

    void block(const json& b) {
        if (b.is_string()) { paragraph(b, json::object()); return; }
        if (!b.is_object()) { err = "bad block"; return; }
        if (b.contains("p")) { paragraph(b["p"], b); return; }
        if (b.contains("table")) { table(b["table"]); return; }
        if (b.contains("raw") && b.size() == 1) { raw(b["raw"]); return; }
        paragraph(b, json::object());              // a lone run is a paragraph of its own
    }

    Bytes finish() {
        Bytes v;
        put16(v, TYPE_COMPOSITE);
        for (size_t i = 0; i < order.size(); i++) {
            const ParStyle& s = order[i];
            Bytes p;                               // CDPABDEFINITION
            put16(p, (WORD)(i + 1)); put16(p, s.justify); put16(p, s.spacing); put16(p, s.before); put16(p, s.after);
            put16(p, s.left); put16(p, s.right); put16(p, s.first); put16(p, 0);
            for (int t = 0; t < 20; t++) put16(p, 0);
            put16(p, s.flags); put32(p, 0); put16(p, s.flags2);
            record(v, SIG_PABDEFINITION, p);
            if (!s.hideWhen.empty()) {             // CDPABHIDE + the hide-when formula
                Bytes h; put16(h, (WORD)(i + 1));
                for (int k = 0; k < 8; k++) put8(h, 0);
                Bytes fm = compileFormula(s.hideWhen);
                h.insert(h.end(), fm.begin(), fm.end());
                record(v, SIG_PABHIDE, h);
            }
        }
        v.insert(v.end(), body.begin(), body.end());
        return v;
    }
};

} // namespace

Bytes buildRichText(const json& desc, CdContext& ctx, std::string& err) {
    Builder b(ctx);
    b.blocks(desc);
    err = b.err;
    return b.finish();
}

// Plain text of a CD record stream (for formulas reading rich text and rendered notes).
std::string renderPlainText(const uint8_t* p, size_t len) {
    std::string out;
    size_t i = 0;
    while (i + 2 <= len) {
        WORD sig = get16(p + i);
        size_t rl = (sig & 0xFF00) == 0xFF00 ? (i + 4 <= len ? get16(p + i + 2) : 0) : (sig & 0xFF00) == 0 ? (i + 6 <= len ? get32(p + i + 2) : 0) : (sig >> 8);
        if (rl < 2 || i + rl > len) break;
        if (sig == SIG_TEXT && rl > 8) { for (size_t k = 8; k < rl; k++) out += p[i + k] ? (char)p[i + k] : '\n'; }
        else if ((sig & 0xFF) == SIG_PARAGRAPH && (sig >> 8) == 2 && !out.empty()) out += '\n';
        i += rl + (rl & 1);
    }
    return out;
}
