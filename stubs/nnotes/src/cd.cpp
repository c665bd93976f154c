// Stand-in for the HCL/Lotus Notes C API (nnotes.dll) for this project, not the real product.
// Composite data (rich text): enumerating CD records, ODS lengths and reads, compound text
// (building a CD stream), and a plain answer for the Notes bitmap converter.
#include "nnotes.h"

#include <fstream>
#include <iterator>

typedef STATUS (*ActionRoutine)(const uint8_t* rec, WORD type, DWORD len, void* ctx);

// Calls back once per record with the record pointer (header included), the signature as the
// SIG_CD values have it (BSIG: low byte; WSIG/LSIG: the whole word) and the record length.
// Records are word aligned. Returns 0 at the end.
static STATUS enumRecords(const uint8_t* p, size_t len, ActionRoutine cb, void* ctx) {
    size_t i = 0;
    if (len >= 2 && get16(p) == TYPE_COMPOSITE) i = 2;        // the item's data type word
    while (i + 2 <= len) {
        WORD sig = get16(p + i);
        size_t hdr, rl;
        if ((sig & 0xFF00) == 0xFF00) { hdr = 4; if (i + 4 > len) return ERR_BAD_CD; rl = get16(p + i + 2); }
        else if ((sig & 0xFF00) == 0) { hdr = 6; if (i + 6 > len) return ERR_BAD_CD; rl = get32(p + i + 2); }
        else { hdr = 2; rl = sig >> 8; }
        if (rl < hdr || i + rl > len) return ERR_BAD_CD;
        WORD type = (sig & 0xFF00) == 0xFF00 || (sig & 0xFF00) == 0 ? sig : (WORD)(sig & 0xFF);
        STATUS r = cb(p + i, type, (DWORD)rl, ctx);
        if (r) return r;
        i += rl + (rl & 1);
    }
    return NOERROR;
}

EXPORT STATUS EnumCompositeBuffer(BLOCKID value, DWORD len, ActionRoutine cb, void* ctx) {
    auto h = getAnyHandle(value.pool);                         // kept alive during the callbacks
    if (!h || !cb) return ERR_INVALID_HANDLE;
    return enumRecords(h->data() + value.block, len, cb, ctx);
}

EXPORT STATUS EnumCompositeFile(const char* file, ActionRoutine cb, void* ctx) {
    if (!file || !cb) return ERR_BAD_PARAM;
    std::ifstream in(file, std::ios::binary);
    if (!in) return ERR_NOEXIST;
    Bytes b((std::istreambuf_iterator<char>(in)), std::istreambuf_iterator<char>());
    return enumRecords(b.data(), b.size(), cb, ctx);
}

EXPORT WORD ODSLength(WORD type) { return odsLength(type); }

// Copies ODSLength(type) * n bytes and moves the source pointer past them.
EXPORT void ODSReadMemory(const uint8_t** ppSrc, WORD type, void* dest, WORD n) {
    if (!ppSrc || !*ppSrc || !dest) return;
    size_t len = (size_t)odsLength(type) * n;
    memcpy(dest, *ppSrc, len);
    *ppSrc += len;
}

// ---------------------------------------------------------------- compound text

static std::shared_ptr<Handle> compound(uint64_t h) { return getHandle(h, HK::Compound); }

static void addRecord(Bytes& out, WORD sig, const Bytes& body) {
    Bytes r;
    if ((sig & 0xFF00) == 0xFF00) { put16(r, sig); put16(r, (WORD)(4 + body.size())); }
    else { put8(r, (uint8_t)sig); put8(r, (uint8_t)(2 + body.size())); }
    r.insert(r.end(), body.begin(), body.end());
    cdAppendRecord(out, r.data(), r.size());
}

static void addText(Bytes& out, const FONTID& f, std::string s) {
    for (auto& c : s) if (c == '\n') c = 0;                     // line break inside a paragraph
    for (size_t p = 0; p < s.size(); p += 60000) {
        Bytes b;
        putRaw(b, &f, 4);
        putStr(b, s.substr(p, 60000));
        addRecord(out, 0xFF85, b);                              // SIG_CD_TEXT
    }
}

static void addParagraph(Bytes& out) { addRecord(out, 0x81, {}); }   // SIG_CD_PARAGRAPH

EXPORT STATUS CompoundTextCreate(uint64_t, const char*, uint64_t* h) {
    if (!h) return ERR_BAD_PARAM;
    auto c = std::make_shared<Handle>();
    c->kind = HK::Compound;
    *h = newHandle(c);
    return NOERROR;
}

EXPORT void CompoundTextDiscard(uint64_t h) { if (compound(h)) freeHandle(h); }

EXPORT STATUS CompoundTextAddCDRecords(uint64_t h, const uint8_t* rec, DWORD len) {
    auto c = compound(h);
    if (!c) return ERR_INVALID_HANDLE;
    if (!rec || !len) return NOERROR;
    cdAppendRecord(c->mem, rec, len);                           // passed through byte for byte
    return NOERROR;
}

// Text as CDTEXT records; each occurrence of the delimiter starts a new paragraph.
EXPORT STATUS CompoundTextAddTextExt(uint64_t h, DWORD, FONTID font, const char* text, DWORD, const char* delim, DWORD, void*) {
    auto c = compound(h);
    if (!c) return ERR_INVALID_HANDLE;
    if (!text) return NOERROR;
    std::string s = text, d = delim ? delim : "";               // strlen, not the C# character count
    size_t a = 0;
    for (;;) {
        size_t b = d.empty() ? std::string::npos : s.find(d, a);
        std::string part = s.substr(a, b == std::string::npos ? std::string::npos : b - a);
        if (!part.empty()) addText(c->mem, font, part);
        if (b == std::string::npos) break;
        addParagraph(c->mem);
        a = b + d.size();
    }
    return NOERROR;
}

EXPORT STATUS CompoundTextAddDocLink(uint64_t h, TIMEDATE replica, UNID view, UNID note, const char* comment, DWORD) {
    auto c = compound(h);
    if (!c) return ERR_INVALID_HANDLE;
    NOTELINK nl{replica, view, note};
    Bytes b;
    putRaw(b, &nl, sizeof nl);
    putStr(b, comment ? comment : ""); put8(b, 0);              // display comment
    put8(b, 0);                                                 // server hint (empty)
    addRecord(c->mem, 0xFF92, b);                               // SIG_CD_LINKEXPORT2
    return NOERROR;
}

// A plain rendering of the note: one paragraph "Name: value" per item; rich text items follow
// their label with their own records. Items whose names start with '$' are left out.
EXPORT STATUS CompoundTextAddRenderedNote(uint64_t h, uint64_t hNote, uint64_t, DWORD) {
    auto c = compound(h);
    auto n = getHandle(hNote, HK::Note);
    if (!c || !n) return ERR_INVALID_HANDLE;
    FONTID label{1, 0x01, 0, 10}, plain{1, 0, 0, 10};
    for (auto& it : n->note->items) {
        if (it.name.empty() || it.name[0] == '$' || it.type == TYPE_OBJECT) continue;
        addParagraph(c->mem);
        addText(c->mem, label, it.name + ": ");
        if (it.type == TYPE_COMPOSITE) {
            addParagraph(c->mem);
            c->mem.insert(c->mem.end(), it.value.begin() + 2, it.value.end());
        } else addText(c->mem, plain, itemText(it));
    }
    return NOERROR;
}

// Hands back a memory handle: WORD TYPE_COMPOSITE followed by the records. No temporary file.
EXPORT STATUS CompoundTextClose(uint64_t h, uint64_t* hBuf, DWORD* size, char* file, WORD fileLen) {
    auto c = compound(h);
    if (!c) return ERR_INVALID_HANDLE;
    Bytes b;
    put16(b, TYPE_COMPOSITE);
    b.insert(b.end(), c->mem.begin(), c->mem.end());
    if (size) *size = (DWORD)b.size();
    if (hBuf) *hBuf = newMem(b);
    if (file && fileLen) file[0] = 0;
    freeHandle(h);
    return NOERROR;
}

// ---------------------------------------------------------------- Notes bitmaps
// Decoding legacy Notes bitmaps is a renderer's job: the stand-in answers with a blank (white)
// GIF of the size in the bitmap header.

EXPORT STATUS ConvertNotesBitmapRead(DWORD* ctx, WORD sig, const uint8_t* rec, DWORD len) {
    if (!ctx) return ERR_BAD_PARAM;
    std::shared_ptr<Handle> h = *ctx ? getHandle(*ctx, HK::Bitmap) : nullptr;
    if (!h) {
        h = std::make_shared<Handle>();
        h->kind = HK::Bitmap;
        *ctx = newHandle(h);
    }
    if ((sig == 149 || sig == 162) && rec && len >= 38) {      // SIG_CD_BITMAPHEADER (or _CDBITMAPHEADER)
        h->width = get16(rec + 22);
        h->height = get16(rec + 24);
    }
    return NOERROR;
}

// A GIF of up to four colours (palette: 0xRRGGBB) from one palette index a pixel.
Bytes gifImage(int w, int hgt, const std::vector<DWORD>& palette, const std::vector<uint8_t>& pixels) {
    Bytes g = {'G', 'I', 'F', '8', '9', 'a'};
    put16(g, (WORD)w); put16(g, (WORD)hgt);
    put8(g, 0x81); put8(g, 0); put8(g, 0);                     // global table of 4 colours
    for (int i = 0; i < 4; i++) {
        DWORD c = i < (int)palette.size() ? palette[i] : 0;
        put8(g, (uint8_t)(c >> 16)); put8(g, (uint8_t)(c >> 8)); put8(g, (uint8_t)c);
    }
    put8(g, 0x2C); put16(g, 0); put16(g, 0); put16(g, (WORD)w); put16(g, (WORD)hgt); put8(g, 0);
    put8(g, 2);                                                 // LZW minimum code size
    // 3-bit codes: CLEAR (4) before every two pixels keeps the code size from growing
    Bytes data;
    uint32_t acc = 0; int bits = 0;
    auto code = [&](uint32_t c) { acc |= c << bits; bits += 3; while (bits >= 8) { data.push_back(acc & 0xFF); acc >>= 8; bits -= 8; } };
    long px = (long)w * hgt;
    for (long i = 0; i < px; i++) { if (i % 2 == 0) code(4); code(i < (long)pixels.size() ? pixels[i] & 3 : 0); }
    code(5);                                                    // end of information
    if (bits) data.push_back(acc & 0xFF);
    for (size_t p = 0; p < data.size(); p += 255) {
        size_t n = std::min<size_t>(255, data.size() - p);
        put8(g, (uint8_t)n);
        g.insert(g.end(), data.begin() + p, data.begin() + p + n);
    }
    put8(g, 0); put8(g, 0x3B);
    return g;
}

static Bytes blankGif(int w, int hgt) {
    w = std::max(1, std::min(w, 4096));
    hgt = std::max(1, std::min(hgt, 4096));
    return gifImage(w, hgt, {0xFFFFFF}, {});
}

typedef STATUS (*BitmapWriter)(void* ctx, const uint8_t* bytes, DWORD count, DWORD total);

EXPORT STATUS ConvertNotesBitmap(DWORD ctx, WORD, DWORD maxChunk, BitmapWriter writer, void* wctx) {
    auto h = getHandle(ctx, HK::Bitmap);
    if (!h || !writer) return ERR_INVALID_HANDLE;
    Bytes g = blankGif(h->width, h->height);
    size_t chunk = maxChunk ? maxChunk : g.size();
    for (size_t p = 0; p < g.size(); p += chunk) {
        STATUS r = writer(wctx, g.data() + p, (DWORD)std::min(chunk, g.size() - p), (DWORD)g.size());
        if (r) return r;
    }
    return NOERROR;
}

EXPORT STATUS ConvertNotesBitmapFree(DWORD* ctx) {
    if (ctx && *ctx) { freeHandle(*ctx); *ctx = 0; }
    return NOERROR;
}
