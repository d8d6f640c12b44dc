/* Stand-in for ieport.dll, the host's native MSAA/Internet Explorer helper. The AAElement* calls
   answer "not handled" (non-zero), so the code's own managed fallback does that work. The element
   calls are handed on to the page of the stand-in Internet Explorer whose Internet Explorer_Server
   window (or its frame) is given: on the loopback port that window's value names (desktop.h), as
   {"tab":0,"op":"ieport","name":NAME,"args":[...]}, the tab shown answering with the text alone.
   Strings come and go as BSTRs (UTF-16 after a 4-byte length, allocated as Mono frees them). */
#include "stub.h"
#include "desktop.h"
#include <stdarg.h>
#include <stdint.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <sys/socket.h>

int AAElementFromPointStub(void) { return 1; }
int AAElementGetIdStub(void) { return 1; }
int AAElementFindByIdStub(void) { return 1; }
int AAElementAreEqualStub(void) { return 1; }
int AAElementGetAllItemsStub(void) { return 1; }
int AAElementSelectItemsStub(void) { return 1; }
int AAElementGetText2Stub(void) { return 1; }
int AAElementFindById1Stub(void) { return 1; }
int AAElementGetIndexStub(void) { return 1; }

typedef struct { char *text; size_t length, size; } buffer;

static void put(buffer *b, const char *s, size_t n)
{
    if (b->length + n + 1 > b->size) b->text = realloc(b->text, b->size = (b->length + n + 1) * 2);
    memcpy(b->text + b->length, s, n);
    b->text[b->length += n] = 0;
}

/* A BSTR as a JSON string (null as null). */
static void put_string(buffer *b, const uint16_t *s)
{
    if (!s) { put(b, "null", 4); return; }
    put(b, "\"", 1);
    for (; *s; s++) {
        unsigned c = *s;
        char u[16];
        int n;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c == '"' || c == '\\') n = sprintf(u, "\\%c", c);
        else if (c < 0x20) n = sprintf(u, "\\u%04x", c);
        else if (c < 0x80) n = sprintf(u, "%c", c);
        else if (c < 0x800) n = sprintf(u, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000) n = sprintf(u, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else n = sprintf(u, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        put(b, u, n);
    }
    put(b, "\"", 1);
}

static uint16_t *to_bstr(const char *s)
{
    size_t max = strlen(s) + 1;
    uint32_t *mem = malloc(4 + max * 2);
    mem[0] = to_utf16(s, (uint16_t *)(mem + 1), (int)max) * 2;
    return (uint16_t *)(mem + 1);
}

/* The port of the stand-in browser showing the window's page, or 0. */
static int page_port(void *hwnd)
{
    desk_load();
    for (int i = 0; i < desk_count; i++)
        if ((desk[i].handle == (long)hwnd || desk[i].parent == (long)hwnd) && !strcmp(desk[i].cls, "Internet Explorer_Server"))
            return atoi(desk[i].value);
    return 0;
}

/* Hands the call on; args: 's' a BSTR, 'i' an int or bool. The answer, or NULL when there is none. */
static uint16_t *call(void *hwnd, const char *name, const char *args, ...)
{
    int port = page_port(hwnd);
    if (!port) return NULL;
    buffer b = { 0 };
    char head[256];
    put(&b, head, snprintf(head, sizeof head, "{\"tab\":0,\"op\":\"ieport\",\"name\":\"%s\",\"args\":[", name));
    va_list ap;
    va_start(ap, args);
    for (const char *a = args; *a; a++) {
        if (a != args) put(&b, ",", 1);
        if (*a == 's') put_string(&b, va_arg(ap, const uint16_t *));
        else put(&b, head, snprintf(head, sizeof head, "%d", va_arg(ap, int)));
    }
    va_end(ap);
    put(&b, "]}\n", 3);
    int s = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    uint16_t *result = NULL;
    if (connect(s, (struct sockaddr *)&to, sizeof to) == 0 && write(s, b.text, b.length) == (ssize_t)b.length) {
        buffer answer = { 0 };
        char chunk[4096];
        ssize_t n;
        put(&answer, "", 0);
        while ((n = read(s, chunk, sizeof chunk)) > 0) put(&answer, chunk, n);
        if (answer.length) result = to_bstr(answer.text);
        free(answer.text);
    }
    close(s);
    free(b.text);
    return result;
}

typedef const uint16_t *bstr;

static void no_answer(uint16_t *answer) { if (answer) free((uint32_t *)answer - 1); }

uint16_t *ElementRectFromPoint(void *h, int x, int y) { return call(h, "ElementRectFromPoint", "ii", x, y); }
uint16_t *ElementCacheIdFromPoint(void *h, int x, int y, int x0, int y0) { return call(h, "ElementCacheIdFromPoint", "iiii", x, y, x0, y0); }
uint16_t *ElementCacheIdFromSelector(void *h, bstr sel) { return call(h, "ElementCacheIdFromSelector", "s", sel); }
uint16_t *GetElementSelector(void *h, bstr id) { return call(h, "GetElementSelector", "s", id); }
uint16_t *GetRootElementId(void *h) { return call(h, "GetRootElementId", ""); }
uint16_t *GetElementParentId(void *h, bstr id) { return call(h, "GetElementParentId", "s", id); }
uint16_t *GetElementItems(void *h, bstr id) { return call(h, "GetElementItems", "s", id); }
uint16_t *GetElementSelectedItems(void *h, bstr id, int mode) { return call(h, "GetElementSelectedItems", "si", id, mode); }
uint16_t *GetElementTextInfo(void *h, bstr id, bstr text, int rule, int occ) { return call(h, "GetElementTextInfo", "ssii", id, text, rule, occ); }
uint16_t *GetElementValue(void *h, bstr id) { return call(h, "GetElementValue", "s", id); }
uint16_t *GetElementChildren(void *h, bstr id) { return call(h, "GetElementChildren", "s", id); }
uint16_t *GetElementChecked(void *h, bstr id) { return call(h, "GetElementChecked", "s", id); }
uint16_t *GetRectangleFromElem(void *h, bstr id) { return call(h, "GetRectangleFromElem", "s", id); }
uint16_t *GetElementAttribute(void *h, bstr id, bstr name) { return call(h, "GetElementAttribute", "ss", id, name); }
uint16_t *GetElementCss(void *h, bstr id, bstr name) { return call(h, "GetElementCss", "ss", id, name); }
uint16_t *InjectAndRunJs(void *h, bstr id, bstr code, bstr input) { return call(h, "InjectAndRunJs", "sss", id, code, input); }
uint16_t *GetElementDocumentInfo(void *h, bstr id) { return call(h, "GetElementDocumentInfo", "s", id); }
uint16_t *GetElementNodeName(void *h, bstr id) { return call(h, "GetElementNodeName", "s", id); }
uint16_t *GetElementAttributeMap(void *h, bstr id, int all) { return call(h, "GetElementAttributeMap", "si", id, all); }
uint16_t *RebuildSelector(void *h, bstr id, bstr sel) { return call(h, "RebuildSelector", "ss", id, sel); }
void ClickElement(void *h, bstr id, int async) { no_answer(call(h, "ClickElement", "si", id, async)); }
void SetElementChecked(void *h, bstr id, int checked, int async) { no_answer(call(h, "SetElementChecked", "sii", id, checked, async)); }
void SetElementFocus(void *h, bstr id) { no_answer(call(h, "SetElementFocus", "s", id)); }
void SetElementSelectedItems(void *h, bstr id, bstr text, int mode) { no_answer(call(h, "SetElementSelectedItems", "ssi", id, text, mode)); }
void SetElementValue(void *h, bstr id, bstr value, int append) { no_answer(call(h, "SetElementValue", "ssi", id, value, append)); }
void SetElementAttribute(void *h, bstr id, bstr name, bstr value) { no_answer(call(h, "SetElementAttribute", "sss", id, name, value)); }
void ScrollIntoView(void *h, bstr id) { no_answer(call(h, "ScrollIntoView", "s", id)); }
