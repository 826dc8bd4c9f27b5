/*
 * Stand-in for Windows' COM runtime, ole32.dll, built as libole32.so for Mono on Linux.
 *
 * No COM server is registered on this machine. CoCreateInstance hands back a new object
 * whose IUnknown answers only IID_IUnknown: Mono's COM interop then creates its
 * runtime callable wrapper, and the cast to any COM interface throws InvalidCastException,
 * so the caller's own error handling runs, as on Windows without that component.
 * (Mono aborts the process when CoCreateInstance fails, so it must succeed here.)
 * There is no structured storage: StgCreateDocfile and StgOpenStorage fail.
 */
#include <stdint.h>
#include <string.h>
#include <stdlib.h>

typedef int32_t HRESULT;
typedef uint32_t ULONG;
typedef uint32_t DWORD;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK                0
#define E_NOTIMPL           ((HRESULT)0x80004001)
#define E_NOINTERFACE       ((HRESULT)0x80004002)
#define E_POINTER           ((HRESULT)0x80004003)
#define STG_E_FILENOTFOUND  ((HRESULT)0x80030002)

/* On x86-64 Windows and Linux there is one calling convention; on 32-bit x86 COM uses stdcall. */
#if defined(__i386__)
#define STDCALL __attribute__((stdcall))
#else
#define STDCALL
#endif

#define EXPORT __attribute__((visibility("default")))

static const GUID IID_IUnknown =
    { 0x00000000, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };

typedef struct Unknown Unknown;
typedef struct {
    HRESULT (STDCALL *QueryInterface)(Unknown *self, const GUID *riid, void **ppv);
    ULONG   (STDCALL *AddRef)(Unknown *self);
    ULONG   (STDCALL *Release)(Unknown *self);
} UnknownVtbl;
struct Unknown { const UnknownVtbl *vtbl; };

struct Object { const UnknownVtbl *vtbl; volatile ULONG refs; };

static ULONG STDCALL unk_AddRef(Unknown *self)
{
    return __sync_add_and_fetch(&((struct Object *)self)->refs, 1);
}

static ULONG STDCALL unk_Release(Unknown *self)
{
    ULONG refs = __sync_sub_and_fetch(&((struct Object *)self)->refs, 1);
    if (refs == 0)
        free(self);
    return refs;
}

static HRESULT STDCALL unk_QueryInterface(Unknown *self, const GUID *riid, void **ppv)
{
    if (!ppv) return E_POINTER;
    if (riid && memcmp(riid, &IID_IUnknown, sizeof(GUID)) == 0) {
        *ppv = self;
        unk_AddRef(self);
        return S_OK;
    }
    *ppv = NULL;
    return E_NOINTERFACE;
}

static const UnknownVtbl unk_vtbl = { unk_QueryInterface, unk_AddRef, unk_Release };

/* HRESULT CoCreateInstance(REFCLSID, LPUNKNOWN, DWORD, REFIID, LPVOID*): a new object each
   call, so every class gets its own wrapper in Mono. */
EXPORT HRESULT STDCALL CoCreateInstance(const GUID *rclsid, void *outer, DWORD clsctx,
                                        const GUID *riid, void **ppv)
{
    struct Object *obj;
    HRESULT hr;
    (void)rclsid; (void)outer; (void)clsctx;
    if (!ppv) return E_POINTER;
    obj = malloc(sizeof *obj);
    obj->vtbl = &unk_vtbl;
    obj->refs = 1;
    hr = unk_QueryInterface((Unknown *)obj, riid, ppv);
    unk_Release((Unknown *)obj);
    return hr;
}

/* HRESULT StgCreateDocfile(const WCHAR *name, DWORD mode, DWORD reserved, IStorage **ppstg) */
EXPORT HRESULT STDCALL StgCreateDocfile(const void *name, DWORD mode, DWORD reserved, void **ppstg)
{
    (void)name; (void)mode; (void)reserved;
    if (ppstg) *ppstg = NULL;
    return E_NOTIMPL;
}

/* HRESULT StgOpenStorage(const WCHAR *name, IStorage *priority, DWORD mode, SNB exclude,
                          DWORD reserved, IStorage **ppstg) */
EXPORT HRESULT STDCALL StgOpenStorage(const void *name, void *priority, DWORD mode, void *exclude,
                                      DWORD reserved, void **ppstg)
{
    (void)name; (void)priority; (void)mode; (void)exclude; (void)reserved;
    if (ppstg) *ppstg = NULL;
    return STG_E_FILENOTFOUND;
}
