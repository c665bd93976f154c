// Stand-in for the HCL/Lotus Notes C API (nnotes.dll) for this project, not the real product.
// A small Notes formula language: literals ("text", {text}, numbers, [dates]), field and
// variable references, := assignments, SELECT, REM, the operators : + - * / = != < > <= >= ! & |
// and a set of @functions. The "compiled" form is the stand-in's own: "FML1", WORD length,
// the UTF-8 text, padded to an even length (self-delimiting, as CD records need it).
#include "nnotes.h"

#include <algorithm>
#include <cmath>
#include <cstdlib>
#include <functional>

// ---------------------------------------------------------------- compiled form

Bytes compileFormula(const std::string& text) {
    Bytes b = {'F', 'M', 'L', '1'};
    put16(b, (WORD)text.size());
    putStr(b, text);
    if (b.size() & 1) b.push_back(0);
    return b;
}

bool decodeFormula(const uint8_t* p, std::string& text, size_t* len) {
    if (!p || memcmp(p, "FML1", 4) != 0) return false;
    WORD n = get16(p + 4);
    text.assign((const char*)p + 6, n);
    if (len) *len = (6 + n + 1) & ~(size_t)1;
    return true;
}

// ---------------------------------------------------------------- parsing

struct Node {
    enum T { Lit, Ref, Func, Unary, Binary, Assign, Select, Rem } t;
    Value lit;
    std::string name, op;
    std::vector<std::shared_ptr<Node>> kids;
};
using NodeP = std::shared_ptr<Node>;
struct Formula { std::vector<NodeP> stmts; };

namespace {

struct Tok { enum K { End, Str, Num, Date, Ident, At, Op } k; std::string s; double n = 0; size_t pos = 0; };

struct Parser {
    std::vector<Tok> toks;
    size_t i = 0;
    std::string err;
    size_t errPos = 0;

    bool fail(const std::string& m, size_t pos) { if (err.empty()) { err = m; errPos = pos; } return false; }

    bool lex(const std::string& s) {
        size_t p = 0;
        while (p < s.size()) {
            char c = s[p];
            if (isspace((unsigned char)c)) { p++; continue; }
            Tok t; t.pos = p;
            if (c == '"') {
                t.k = Tok::Str; p++;
                while (p < s.size() && s[p] != '"') {
                    if (s[p] == '\\' && p + 1 < s.size()) p++;
                    t.s += s[p++];
                }
                if (p >= s.size()) return fail("Unterminated string", t.pos);
                p++;
            } else if (c == '{') {
                t.k = Tok::Str; p++;
                while (p < s.size() && s[p] != '}') t.s += s[p++];
                if (p >= s.size()) return fail("Unterminated string", t.pos);
                p++;
            } else if (c == '[') {
                size_t e = s.find(']', p);
                if (e == std::string::npos) return fail("Unterminated [", p);
                t.k = Tok::Date; t.s = s.substr(p + 1, e - p - 1); p = e + 1;
            } else if (isdigit((unsigned char)c) || (c == '.' && p + 1 < s.size() && isdigit((unsigned char)s[p + 1]))) {
                char* end;
                t.k = Tok::Num; t.n = strtod(s.c_str() + p, &end); p = end - s.c_str();
            } else if (c == '@' || isalpha((unsigned char)c) || c == '_' || c == '$') {
                t.k = c == '@' ? Tok::At : Tok::Ident;
                size_t b = p++;
                while (p < s.size() && (isalnum((unsigned char)s[p]) || s[p] == '_' || s[p] == '$' || s[p] == '.')) p++;
                t.s = s.substr(b, p - b);
            } else {
                static const char* ops[] = {":=", "!=", "<>", "<=", ">=", "*=", ":", "+", "-", "*", "/", "=", "<", ">", "!", "&", "|", "(", ")", ";"};
                t.k = Tok::Op;
                for (auto o : ops) if (s.compare(p, strlen(o), o) == 0) { t.s = o; break; }
                if (t.s.empty()) return fail(std::string("Unexpected character '") + c + "'", p);
                p += t.s.size();
                if (t.s == "<>") t.s = "!=";
                if (t.s == "*=") t.s = "=";
            }
            toks.push_back(t);
        }
        Tok e; e.k = Tok::End; e.pos = s.size();
        toks.push_back(e);
        return true;
    }

    const Tok& cur() const { return toks[i]; }
    bool isOp(const char* o) const { return cur().k == Tok::Op && cur().s == o; }
    bool isKw(const char* k) const { return cur().k == Tok::Ident && ieq(cur().s, k); }

    NodeP node(Node::T t) { auto n = std::make_shared<Node>(); n->t = t; return n; }

    NodeP statement() {
        if (isKw("REM")) {
            i++;
            if (cur().k != Tok::Str) { fail("Text expected after REM", cur().pos); return nullptr; }
            i++;
            return node(Node::Rem);
        }
        if (isKw("SELECT")) {
            i++;
            auto n = node(Node::Select);
            auto e = expr();
            if (!e) return nullptr;
            n->kids.push_back(e);
            return n;
        }
        bool fieldKw = isKw("FIELD"), defKw = isKw("DEFAULT");
        if ((fieldKw || defKw) && toks[i + 1].k == Tok::Ident) i++;
        if (cur().k == Tok::Ident && toks[i + 1].k == Tok::Op && toks[i + 1].s == ":=") {
            auto n = node(Node::Assign);
            n->name = cur().s;
            n->op = defKw ? "default" : "";
            i += 2;
            auto e = expr();
            if (!e) return nullptr;
            n->kids.push_back(e);
            return n;
        }
        return expr();
    }

    // One level of binary operators, left to right: next (op next)*.
    NodeP binary(std::initializer_list<const char*> ops, NodeP (Parser::*next)()) {
        auto l = (this->*next)();
        while (l && std::any_of(ops.begin(), ops.end(), [&](const char* o) { return isOp(o); })) {
            auto n = node(Node::Binary); n->op = cur().s; i++;
            auto r = (this->*next)();
            if (!r) return nullptr;
            n->kids = {l, r}; l = n;
        }
        return l;
    }
    NodeP expr() { return binary({"&", "|"}, &Parser::notExpr); }     // lowest
    NodeP notExpr() {
        if (isOp("!")) { i++; auto n = node(Node::Unary); n->op = "!"; auto e = notExpr(); if (!e) return nullptr; n->kids.push_back(e); return n; }
        return cmpExpr();
    }
    NodeP cmpExpr() { return binary({"=", "!=", "<", ">", "<=", ">="}, &Parser::addExpr); }
    NodeP addExpr() { return binary({"+", "-"}, &Parser::mulExpr); }
    NodeP mulExpr() { return binary({"*", "/"}, &Parser::unary); }
    NodeP unary() {
        if (isOp("-") || isOp("+")) {
            auto n = node(Node::Unary); n->op = cur().s; i++;
            auto e = unary();
            if (!e) return nullptr;
            n->kids.push_back(e);
            return n;
        }
        return listExpr();
    }
    NodeP listExpr() { return binary({":"}, &Parser::primary); }
    NodeP primary() {
        const Tok& t = cur();
        switch (t.k) {
        case Tok::Str: { auto n = node(Node::Lit); n->lit.t = {t.s}; i++; return n; }
        case Tok::Num: { auto n = node(Node::Lit); n->lit.kind = Value::Number; n->lit.n = {t.n}; i++; return n; }
        case Tok::Date: {
            auto n = node(Node::Lit);
            TIMEDATE td;
            std::string s = t.s;
            int mo, d, y;                           // also accept [mm/dd/yyyy]
            if (sscanf(s.c_str(), "%d/%d/%d", &mo, &d, &y) == 3) { char b[16]; snprintf(b, sizeof b, "%04d-%02d-%02d", y, mo, d); s = b; }
            if (!tdParse(s, td, true)) { fail("Invalid date literal", t.pos); return nullptr; }
            n->lit.kind = Value::Time; n->lit.d = {td}; i++; return n;
        }
        case Tok::Ident: { auto n = node(Node::Ref); n->name = t.s; i++; return n; }
        case Tok::At: {
            auto n = node(Node::Func); n->name = lower(t.s); i++;
            if (isOp("(")) {
                i++;
                if (!isOp(")")) {
                    for (;;) {
                        auto a = expr();
                        if (!a) return nullptr;
                        n->kids.push_back(a);
                        if (isOp(";")) { i++; continue; }
                        break;
                    }
                }
                if (!isOp(")")) { fail("')' expected", cur().pos); return nullptr; }
                i++;
            }
            return n;
        }
        case Tok::Op:
            if (t.s == "(") {
                i++;
                auto e = expr();
                if (!e) return nullptr;
                if (!isOp(")")) { fail("')' expected", cur().pos); return nullptr; }
                i++;
                return e;
            }
            break;
        case Tok::End: fail("Unexpected end of formula", t.pos); return nullptr;
        }
        fail("Unexpected '" + t.s + "'", t.pos);
        return nullptr;
    }
};

} // namespace

std::shared_ptr<Formula> formulaParse(const std::string& text, std::string& err, size_t& errPos) {
    Parser p;
    err.clear(); errPos = 0;
    if (!p.lex(text)) { err = p.err; errPos = p.errPos; return nullptr; }
    auto f = std::make_shared<Formula>();
    while (p.cur().k != Tok::End) {
        if (p.isOp(";")) { p.i++; continue; }
        auto s = p.statement();
        if (!s) { err = p.err; errPos = p.errPos; return nullptr; }
        f->stmts.push_back(s);
        if (p.cur().k != Tok::End && !p.isOp(";")) {
            err = "';' or operator expected"; errPos = p.cur().pos;
            return nullptr;
        }
    }
    if (f->stmts.empty()) { err = "Empty formula"; return nullptr; }
    return f;
}

// ---------------------------------------------------------------- values

std::string numberText(double d) {
    char b[64];
    if (std::isfinite(d) && d == std::floor(d) && std::fabs(d) < 1e15) snprintf(b, sizeof b, "%.0f", d);
    else snprintf(b, sizeof b, "%.15g", d);
    return b;
}

static Value textV(std::vector<std::string> v) { Value r; r.t = std::move(v); return r; }
static Value textV(const std::string& s) { return textV(std::vector<std::string>{s}); }
static Value numV(double d) { Value r; r.kind = Value::Number; r.n = {d}; return r; }
static Value boolV(bool b) { return numV(b ? 1 : 0); }

static std::vector<std::string> asText(const Value& v) {
    if (v.kind == Value::Text) return v.t;
    std::vector<std::string> r;
    if (v.kind == Value::Number) for (double d : v.n) r.push_back(numberText(d));
    else for (auto& t : v.d) { std::string s; tdToText(t, s); r.push_back(s); }
    return r;
}

bool formulaIsTrue(const Value& v) {
    if (v.kind == Value::Number) return !v.n.empty() && v.n[0] != 0;
    return false;
}

Bytes valueEncode(const Value& v) {
    Bytes b;
    if (v.kind == Value::Text) return textListValue(v.t);
    if (v.kind == Value::Number) {
        put16(b, TYPE_NUMBER_RANGE); put16(b, (WORD)v.n.size()); put16(b, 0);
        for (double d : v.n) putRaw(b, &d, 8);
    } else {
        put16(b, TYPE_TIME_RANGE); put16(b, (WORD)v.d.size()); put16(b, 0);
        for (auto& t : v.d) putRaw(b, &t, 8);
    }
    return b;
}

static Value itemValue(const Item& it) {
    const uint8_t* p = it.value.data() + 2;
    size_t n = it.value.size() - 2;
    switch (it.type) {
    case TYPE_TEXT: return textV(std::string((const char*)p, n));
    case TYPE_TEXT_LIST: {
        Value r;
        WORD cnt = get16(p);
        for (WORD i = 0; i < cnt; i++) {
            const uint8_t* t; WORD l;
            if (ListGetText(p, 0, i, &t, &l) == 0) r.t.emplace_back((const char*)t, l);
        }
        return r;
    }
    case TYPE_NUMBER: { double d; memcpy(&d, p, 8); return numV(d); }
    case TYPE_NUMBER_RANGE: { Value r; r.kind = Value::Number; WORD c = get16(p); for (WORD i = 0; i < c; i++) { double d; memcpy(&d, p + 4 + 8 * i, 8); r.n.push_back(d); } return r; }
    case TYPE_TIME: { Value r; r.kind = Value::Time; TIMEDATE t; memcpy(&t, p, 8); r.d = {t}; return r; }
    case TYPE_TIME_RANGE: { Value r; r.kind = Value::Time; WORD c = get16(p); for (WORD i = 0; i < c; i++) { TIMEDATE t; memcpy(&t, p + 4 + 8 * i, 8); r.d.push_back(t); } return r; }
    case TYPE_COMPOSITE: return textV(renderPlainText(p, n));
    }
    return textV("");
}

std::string itemText(const Item& it) {
    std::string r;
    for (auto& s : asText(itemValue(it))) r += (r.empty() ? "" : "; ") + s;
    return r;
}

// ---------------------------------------------------------------- evaluation

namespace {

struct Eval {
    const EvalCtx& ctx;
    std::map<std::string, Value> vars;                       // lower-cased names

    Value field(const std::string& name) {
        auto v = vars.find(lower(name));
        if (v != vars.end()) return v->second;
        if (ctx.note) {
            // several items may share a name (e.g. a split Body): join them
            Value r; bool any = false; size_t idx = 0, at = 0;
            while (const Item* it = findItem(*ctx.note, name.c_str(), at, &idx)) {
                Value x = itemValue(*it);
                if (!any) r = x;
                else if (x.kind == r.kind) { r.t.insert(r.t.end(), x.t.begin(), x.t.end()); r.n.insert(r.n.end(), x.n.begin(), x.n.end()); r.d.insert(r.d.end(), x.d.begin(), x.d.end()); }
                any = true; at = idx + 1;
            }
            if (any) return r;
        }
        return textV("");                                    // a missing field is ""
    }

    Value run(const Formula& f) {
        Value last = textV("");
        for (auto& s : f.stmts) {
            if (s->t == Node::Rem) continue;
            last = ev(*s);
        }
        return last;
    }

    // apply op element-wise; the shorter list repeats its last element
    template <class F> Value pairwise(const Value& a, const Value& b, Value::Kind kind, F f) {
        Value r; r.kind = kind;
        size_t n = std::max(a.size(), b.size());
        if (!a.size() || !b.size()) n = 0;
        for (size_t i = 0; i < n; i++) f(r, std::min(i, a.size() - 1), std::min(i, b.size() - 1));
        return r;
    }

    int cmp(const Value& a, size_t i, const Value& b, size_t j) {
        if (a.kind == Value::Number && b.kind == Value::Number) return a.n[i] < b.n[j] ? -1 : a.n[i] > b.n[j];
        if (a.kind == Value::Time && b.kind == Value::Time) { auto x = tdCompareKey(a.d[i]), y = tdCompareKey(b.d[j]); return x < y ? -1 : x > y; }
        std::string x = asText(a)[i], y = asText(b)[j];
        return x.compare(y) < 0 ? -1 : x.compare(y) > 0;
    }

    Value binary(const std::string& op, const Value& a, const Value& b) {
        if (op == ":") {
            Value r = a;
            if (a.kind != b.kind) { r = textV(asText(a)); auto bt = asText(b); r.t.insert(r.t.end(), bt.begin(), bt.end()); return r; }
            r.t.insert(r.t.end(), b.t.begin(), b.t.end()); r.n.insert(r.n.end(), b.n.begin(), b.n.end()); r.d.insert(r.d.end(), b.d.begin(), b.d.end());
            return r;
        }
        if (op == "&") return boolV(formulaIsTrue(a) && formulaIsTrue(b));
        if (op == "|") return boolV(formulaIsTrue(a) || formulaIsTrue(b));
        if (op == "=" || op == "!=" || op == "<" || op == ">" || op == "<=" || op == ">=") {
            bool any = false;                            // permuted: true if any pair compares true
            for (size_t i = 0; i < a.size(); i++)
                for (size_t j = 0; j < b.size(); j++) {
                    int c = cmp(a, i, b, j);
                    bool r = op == "=" ? c == 0 : op == "!=" ? c != 0 : op == "<" ? c < 0 : op == ">" ? c > 0 : op == "<=" ? c <= 0 : c >= 0;
                    any = any || r;
                }
            if (op == "!=") {                            // "!=" is true only if no pair is equal
                bool eq = false;
                for (size_t i = 0; i < a.size(); i++) for (size_t j = 0; j < b.size(); j++) eq = eq || cmp(a, i, b, j) == 0;
                return boolV(!eq);
            }
            return boolV(any);
        }
        if (op == "+" && a.kind == Value::Text)
            return pairwise(a, textV(asText(b)), Value::Text, [&](Value& r, size_t i, size_t j) { r.t.push_back(a.t[i] + asText(b)[j]); });
        if (a.kind == Value::Time && b.kind == Value::Number && (op == "+" || op == "-"))
            return pairwise(a, b, Value::Time, [&](Value& r, size_t i, size_t j) {
                int64_t s; TIMEDATE t = a.d[i];
                if (tdToUnix(t, s)) t = tdFromUnix(s + (int64_t)(op == "+" ? b.n[j] : -b.n[j]), t.Innards[0] % 100);
                r.d.push_back(t);
            });
        if (a.kind == Value::Time && b.kind == Value::Time && op == "-")
            return pairwise(a, b, Value::Number, [&](Value& r, size_t i, size_t j) { r.n.push_back((tdCompareKey(a.d[i]) - tdCompareKey(b.d[j])) / 100.0); });
        if (a.kind == Value::Number && b.kind == Value::Number)
            return pairwise(a, b, Value::Number, [&](Value& r, size_t i, size_t j) {
                double x = a.n[i], y = b.n[j];
                r.n.push_back(op == "+" ? x + y : op == "-" ? x - y : op == "*" ? x * y : (y != 0 ? x / y : 0));
            });
        return textV("");                                // type mismatch
    }

    Value ev(const Node& n) {
        switch (n.t) {
        case Node::Lit: return n.lit;
        case Node::Ref: return field(n.name);
        case Node::Rem: return textV("");
        case Node::Select: return ev(*n.kids[0]);
        case Node::Assign: {
            std::string k = lower(n.name);
            if (n.op == "default") { Value cur = field(n.name); if (!(cur.kind == Value::Text && cur.t.size() == 1 && cur.t[0].empty())) { vars[k] = cur; return cur; } }
            Value v = ev(*n.kids[0]);
            vars[k] = v;
            return v;
        }
        case Node::Unary: {
            Value v = ev(*n.kids[0]);
            if (n.op == "!") return boolV(!formulaIsTrue(v));
            if (n.op == "-" && v.kind == Value::Number) { for (auto& d : v.n) d = -d; }
            return v;
        }
        case Node::Binary: return binary(n.op, ev(*n.kids[0]), ev(*n.kids[1]));
        case Node::Func: return func(n);
        }
        return textV("");
    }

    Value arg(const Node& n, size_t i) { return i < n.kids.size() ? ev(*n.kids[i]) : textV(""); }

    static std::string trim(const std::string& s) {
        size_t a = s.find_first_not_of(" \t\r\n"), z = s.find_last_not_of(" \t\r\n");
        if (a == std::string::npos) return "";
        std::string r;
        bool sp = false;                                  // also collapse inner runs of spaces
        for (size_t i = a; i <= z; i++) { if (s[i] == ' ') { if (!sp) r += ' '; sp = true; } else { r += s[i]; sp = false; } }
        return r;
    }

    static std::string unidText(const UNID& u) {
        char b[40];
        snprintf(b, sizeof b, "%08X%08X%08X%08X", u.File[1], u.File[0], u.Note.Innards[1], u.Note.Innards[0]);
        return b;
    }

    static std::string nameCN(const std::string& s) {
        size_t p = s.find("CN=");
        if (p == std::string::npos) return s.substr(0, s.find('/'));
        size_t e = s.find('/', p);
        return s.substr(p + 3, e == std::string::npos ? std::string::npos : e - p - 3);
    }

    Value mapText(const Value& v, const std::function<std::string(const std::string&)>& f) {
        Value r; for (auto& s : asText(v)) r.t.push_back(f(s)); return r;
    }

    Value func(const Node& n) {
        const std::string& f = n.name;
        const Note* note = ctx.note;
        if (f == "@all" || f == "@true" || f == "@yes" || f == "@success" || f == "@isvalid") return boolV(true);
        if (f == "@false" || f == "@no" || f == "@isnewdoc") return boolV(false);
        if (f == "@noteid") { char b[16]; snprintf(b, sizeof b, "NT%08X", note ? note->id : 0); return textV(b); }
        if (f == "@documentuniqueid") return textV(note ? unidText(note->unid) : "");
        if (f == "@isresponsedoc") return boolV(note && note->parent);
        if (f == "@created" || f == "@modified") { Value r; r.kind = Value::Time; if (note) r.d = {f == "@created" ? note->created : note->modified}; else r.d = {tdNow()}; return r; }
        if (f == "@now") { Value r; r.kind = Value::Time; r.d = {tdNow()}; return r; }
        if (f == "@today") { Value r; r.kind = Value::Time; TIMEDATE t = tdNow(); t.Innards[0] = ALLDAY; t.Innards[1] &= 0xFFFFFF; r.d = {t}; return r; }
        if (f == "@username" || f == "@v3username") { const char* u = getenv("NOTES_USER"); return textV(u && *u ? u : "CN=Ann Lee/O=Acme"); }
        if (f == "@author") {
            Value r = field("$UpdatedBy");
            if (r.kind == Value::Text && !(r.t.size() == 1 && r.t[0].empty())) return r;
            if (note) for (auto& it : note->items) if (it.flags & ITEM_READWRITERS) return itemValue(it);
            return textV("");
        }
        if (f == "@if") {
            size_t i = 0;
            for (; i + 1 < n.kids.size(); i += 2) if (formulaIsTrue(ev(*n.kids[i]))) return ev(*n.kids[i + 1]);
            return i < n.kids.size() ? ev(*n.kids[i]) : textV("");
        }
        if (f == "@isavailable" || f == "@isunavailable") {
            bool has = note && !n.kids.empty() && n.kids[0]->t == Node::Ref && findItem(*note, n.kids[0]->name.c_str());
            return boolV(f == "@isavailable" ? has : !has);
        }
        if (f == "@text") return textV(asText(arg(n, 0)));
        if (f == "@trim") { Value r; for (auto& s : asText(arg(n, 0))) { auto t = trim(s); if (!t.empty()) r.t.push_back(t); } if (r.t.empty()) r.t.push_back(""); return r; }
        if (f == "@uppercase") return mapText(arg(n, 0), [](const std::string& s) { std::string r = s; for (auto& c : r) c = (char)toupper((unsigned char)c); return r; });
        if (f == "@lowercase") return mapText(arg(n, 0), [](const std::string& s) { return lower(s); });
        if (f == "@propercase") return mapText(arg(n, 0), [](const std::string& s) { std::string r = lower(s); bool st = true; for (auto& c : r) { if (st && isalpha((unsigned char)c)) c = (char)toupper((unsigned char)c); st = c == ' '; } return r; });
        if (f == "@length") { Value r; r.kind = Value::Number; for (auto& s : asText(arg(n, 0))) r.n.push_back((double)s.size()); return r; }
        if (f == "@elements") { Value v = arg(n, 0); size_t c = v.size(); if (v.kind == Value::Text && c == 1 && v.t[0].empty()) c = 0; return numV((double)c); }
        if (f == "@contains" || f == "@begins" || f == "@ends") {
            auto a = asText(arg(n, 0)), b = asText(arg(n, 1));
            for (auto& x : a) for (auto& y : b) {
                bool r = f == "@contains" ? x.find(y) != std::string::npos : f == "@begins" ? x.compare(0, y.size(), y) == 0 : (x.size() >= y.size() && x.compare(x.size() - y.size(), y.size(), y) == 0);
                if (r) return boolV(true);
            }
            return boolV(false);
        }
        if (f == "@implode") { auto a = asText(arg(n, 0)); std::string sep = n.kids.size() > 1 ? asText(arg(n, 1))[0] : " ", r; for (size_t i = 0; i < a.size(); i++) r += (i ? sep : "") + a[i]; return textV(r); }
        if (f == "@explode") {
            std::string seps = n.kids.size() > 1 ? asText(arg(n, 1))[0] : " ,;";
            Value r;
            for (auto& s : asText(arg(n, 0))) { std::string cur; for (char c : s + seps.substr(0, 1)) { if (seps.find(c) != std::string::npos) { if (!cur.empty()) r.t.push_back(cur); cur.clear(); } else cur += c; } }
            if (r.t.empty()) r.t.push_back("");
            return r;
        }
        if (f == "@left" || f == "@right") {
            Value b = arg(n, 1);
            return mapText(arg(n, 0), [&](const std::string& s) -> std::string {
                if (b.kind == Value::Number) { size_t k = (size_t)std::max(0.0, b.n.empty() ? 0 : b.n[0]); k = std::min(k, s.size()); return f == "@left" ? s.substr(0, k) : s.substr(s.size() - k); }
                std::string t = asText(b)[0]; size_t p = f == "@left" ? s.find(t) : s.rfind(t);
                if (p == std::string::npos) return "";
                return f == "@left" ? s.substr(0, p) : s.substr(p + t.size());
            });
        }
        if (f == "@sum") { double s = 0; for (auto& k : n.kids) { Value v = ev(*k); if (v.kind == Value::Number) for (double d : v.n) s += d; } return numV(s); }
        if (f == "@member") { auto a = asText(arg(n, 0)), b = asText(arg(n, 1)); for (size_t i = 0; i < b.size(); i++) if (!a.empty() && b[i] == a[0]) return numV((double)i + 1); return numV(0); }
        if (f == "@unique") { if (n.kids.empty()) return textV(note ? unidText(note->unid) : ""); Value r; for (auto& s : asText(arg(n, 0))) if (std::find(r.t.begin(), r.t.end(), s) == r.t.end()) r.t.push_back(s); return r; }
        if (f == "@subset") { Value v = arg(n, 0), c = arg(n, 1); int k = c.kind == Value::Number && !c.n.empty() ? (int)c.n[0] : 1; auto t = asText(v); Value r; if (k >= 0) r.t.assign(t.begin(), t.begin() + std::min<size_t>(k, t.size())); else r.t.assign(t.end() - std::min<size_t>(-k, t.size()), t.end()); if (v.kind != Value::Text) return v; return r; }
        if (f == "@name") {
            std::string how = lower(asText(arg(n, 0))[0]);
            return mapText(arg(n, 1), [&](const std::string& s) -> std::string {
                if (how == "[cn]") return nameCN(s);
                if (how == "[abbreviate]") { std::string r = s; for (auto k : {"CN=", "OU=", "O=", "C="}) { size_t p; while ((p = r.find(k)) != std::string::npos) r.erase(p, strlen(k)); } return r; }
                if (how == "[o]") { size_t p = s.find("O="); return p == std::string::npos ? "" : s.substr(p + 2, s.find('/', p) - p - 2); }
                return s;
            });
        }
        if (f == "@date") {
            Value a = arg(n, 0);
            Value r; r.kind = Value::Time;
            if (a.kind == Value::Time) { for (auto t : a.d) { std::string s; if (tdToText(t, s)) { TIMEDATE d; if (tdParse(s.substr(0, 10), d)) r.d.push_back(d); } } return r; }
            if (n.kids.size() >= 3) { char b[16]; snprintf(b, sizeof b, "%04d-%02d-%02d", (int)arg(n, 0).n.at(0), (int)arg(n, 1).n.at(0), (int)arg(n, 2).n.at(0)); TIMEDATE d; if (tdParse(b, d)) r.d.push_back(d); }
            return r;
        }
        if (f == "@year" || f == "@month" || f == "@day") {
            Value r; r.kind = Value::Number;
            for (auto t : arg(n, 0).d) { std::string s; if (tdToText(t, s) && s.size() >= 10) r.n.push_back(atof(s.substr(f == "@year" ? 0 : f == "@month" ? 5 : 8, f == "@year" ? 4 : 2).c_str())); }
            return r;
        }
        if (f == "@textlist" || f == "@return") return arg(n, 0);
        if (f == "@failure") return arg(n, 0);
        return textV("");                                 // unknown @functions give ""
    }
};

} // namespace

Value formulaEval(const Formula& f, const EvalCtx& ctx) {
    Eval e{ctx, {}};
    return e.run(f);
}

// ---------------------------------------------------------------- exported formula functions

EXPORT STATUS NSFFormulaCompile(const char*, WORD, const char* text, WORD, uint64_t* rethFormula, WORD* retLen,
                                WORD* retErr, WORD* retLine, WORD* retCol, WORD* retOffset, WORD* retErrLen) {
    std::string t = text ? text : "";                     // the C# passes character counts: use strlen
    std::string err;
    size_t pos = 0;
    auto f = formulaParse(t, err, pos);
    if (retErr) *retErr = 0;
    if (retLine) *retLine = 0;
    if (retCol) *retCol = 0;
    if (retOffset) *retOffset = 0;
    if (retErrLen) *retErrLen = 0;
    if (rethFormula) *rethFormula = 0;
    if (!f) {
        if (retErr) *retErr = ERR_FORMULA_COMPILE;
        if (retLine) *retLine = 1;
        if (retCol) *retCol = (WORD)(pos + 1);
        if (retOffset) *retOffset = (WORD)pos;
        if (retErrLen) *retErrLen = 1;
        return ERR_FORMULA_COMPILE;
    }
    Bytes b = compileFormula(t);
    if (retLen) *retLen = (WORD)b.size();
    if (rethFormula) *rethFormula = newMem(b);
    return NOERROR;
}

EXPORT STATUS NSFFormulaDecompile(const uint8_t* compiled, BOOL, uint64_t* rethText, WORD* retLen) {
    std::string text;
    if (rethText) *rethText = 0;
    if (retLen) *retLen = 0;
    if (!decodeFormula(compiled, text)) return ERR_INVALID_FORMULA;
    if (rethText) *rethText = newMem(Bytes(text.begin(), text.end()));
    if (retLen) *retLen = (WORD)text.size();
    return NOERROR;
}

EXPORT STATUS NSFComputeStart(WORD, const uint8_t* compiled, uint64_t* rethCompute) {
    std::string text, err;
    size_t pos;
    if (rethCompute) *rethCompute = 0;
    if (!decodeFormula(compiled, text)) return ERR_INVALID_FORMULA;
    auto f = formulaParse(text, err, pos);
    if (!f) return ERR_FORMULA_COMPILE;
    auto h = std::make_shared<Handle>();
    h->kind = HK::Compute;
    h->formula = f;
    if (rethCompute) *rethCompute = newHandle(h);
    return NOERROR;
}

EXPORT STATUS NSFComputeEvaluate(uint64_t hCompute, uint64_t hNote, uint64_t* rethResult, WORD* retLen,
                                 BOOL* matches, BOOL* shouldDelete, BOOL* modified) {
    auto c = getHandle(hCompute, HK::Compute);
    if (!c) return ERR_INVALID_HANDLE;
    EvalCtx ctx;
    if (auto n = getHandle(hNote, HK::Note)) { ctx.db = n->db; ctx.note = n->note; }
    Value v = formulaEval(*c->formula, ctx);
    Bytes b = valueEncode(v);
    if (retLen) *retLen = (WORD)b.size();
    if (rethResult) *rethResult = newMem(b);
    if (matches) *matches = formulaIsTrue(v);
    if (shouldDelete) *shouldDelete = 0;
    if (modified) *modified = 0;
    return NOERROR;
}

EXPORT STATUS NSFComputeStop(uint64_t hCompute) {
    if (!getHandle(hCompute, HK::Compute)) return ERR_INVALID_HANDLE;
    freeHandle(hCompute);
    return NOERROR;
}
