/*
 * Stand-in for fwpuclnt.dll, the Windows Filtering Platform's management API, so that NorvoTec.exe
 * runs under Mono off Windows (built as libfwpuclnt.so beside it). It filters no traffic: it keeps
 * the providers, sublayers and filters that the process adds in memory, with transactions, and
 * answers the calls that src/Wfp.cs declares with their Windows x64 layouts and error codes.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_PROVIDER_NOT_FOUND 0x80320005u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
#define FWP_E_TXN_IN_PROGRESS 0x8032000Eu
#define ERROR_NOT_ENOUGH_MEMORY 8u
#define ERROR_INVALID_HANDLE 6u
#define MAX_OBJECTS 1024

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t type; uint64_t value; } FWP_VALUE0;
typedef struct { uint16_t *name, *description; } FWPM_DISPLAY_DATA0;
typedef struct { uint32_t size; uint8_t *data; } FWP_BYTE_BLOB;

typedef struct {
    GUID providerKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags;
    FWP_BYTE_BLOB providerData; uint16_t *serviceName;
} FWPM_PROVIDER0;

typedef struct {
    GUID subLayerKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey;
    FWP_BYTE_BLOB providerData; uint16_t weight;
} FWPM_SUBLAYER0;

typedef struct {
    GUID filterKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey;
    FWP_BYTE_BLOB providerData; GUID layerKey, subLayerKey; FWP_VALUE0 weight;
    uint32_t numFilterConditions; void *filterCondition;
    struct { uint32_t type; GUID key; } action;
    union { uint64_t rawContext; GUID providerContextKey; } context;
    GUID *reserved; uint64_t filterId; FWP_VALUE0 effectiveWeight;
} FWPM_FILTER0;
_Static_assert(sizeof(FWPM_FILTER0) == 200, "FWPM_FILTER0 keeps its Windows x64 size");

typedef struct {
    GUID *providerKey; GUID layerKey; uint32_t enumType, flags; void *providerContextTemplate;
    uint32_t numFilterConditions; void *filterCondition; uint32_t actionMask; GUID *calloutKey;
} FWPM_FILTER_ENUM_TEMPLATE0;

typedef struct { uint64_t id; GUID layer, subLayer, provider; int hasProvider; } Filter;

typedef struct {
    Filter filters[MAX_OBJECTS]; size_t nFilters;
    GUID providers[MAX_OBJECTS]; size_t nProviders;
    GUID subLayers[MAX_OBJECTS]; size_t nSubLayers;
} Store;

typedef struct { uint64_t ids[MAX_OBJECTS]; size_t n, next; } EnumHandle;

/* What is in force, and the copy taken when a transaction began, restored by an abort. */
static Store live, before;
static int inTransaction;
static uint64_t lastId;
static int engineToken;

static int Same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

static long Find(const GUID *list, size_t n, const GUID *key)
{
    for (size_t i = 0; i < n; i++) if (Same(&list[i], key)) return (long)i;
    return -1;
}

static uint32_t AddKey(GUID *list, size_t *n, const GUID *key)
{
    if (Find(list, *n, key) >= 0) return FWP_E_ALREADY_EXISTS;
    if (*n == MAX_OBJECTS) return ERROR_NOT_ENOUGH_MEMORY;
    list[(*n)++] = *key;
    return 0;
}

static uint32_t DeleteKey(GUID *list, size_t *n, const GUID *key, uint32_t notFound)
{
    long i = Find(list, *n, key);
    if (i < 0) return notFound;
    list[i] = list[--*n];
    return 0;
}

/* Hands out a copy of an object for the caller to free with FwpmFreeMemory0. */
static void *Copy(const void *object, size_t size)
{
    void *p = calloc(1, size);
    if (p) memcpy(p, object, size);
    return p;
}

uint32_t FwpmEngineOpen0(const uint16_t *server, uint32_t authn, void *identity, void *session, void **engine)
{
    (void)server; (void)authn; (void)identity; (void)session;
    *engine = &engineToken;
    return 0;
}

uint32_t FwpmEngineClose0(void *engine)
{
    if (engine != &engineToken) return ERROR_INVALID_HANDLE;
    /* Closing the session ends an open transaction without committing it. */
    if (inTransaction) { live = before; inTransaction = 0; }
    return 0;
}

uint32_t FwpmTransactionBegin0(void *engine, uint32_t flags)
{
    (void)engine; (void)flags;
    if (inTransaction) return FWP_E_TXN_IN_PROGRESS;
    before = live;
    inTransaction = 1;
    return 0;
}

uint32_t FwpmTransactionCommit0(void *engine)
{
    (void)engine;
    if (!inTransaction) return FWP_E_NO_TXN_IN_PROGRESS;
    inTransaction = 0;
    return 0;
}

uint32_t FwpmTransactionAbort0(void *engine)
{
    (void)engine;
    if (!inTransaction) return FWP_E_NO_TXN_IN_PROGRESS;
    live = before;
    inTransaction = 0;
    return 0;
}

uint32_t FwpmProviderAdd0(void *engine, const FWPM_PROVIDER0 *provider, void *sd)
{
    (void)engine; (void)sd;
    return AddKey(live.providers, &live.nProviders, &provider->providerKey);
}

uint32_t FwpmProviderGetByKey0(void *engine, const GUID *key, FWPM_PROVIDER0 **provider)
{
    (void)engine;
    *provider = NULL;
    if (Find(live.providers, live.nProviders, key) < 0) return FWP_E_PROVIDER_NOT_FOUND;
    FWPM_PROVIDER0 p = { .providerKey = *key };
    return (*provider = Copy(&p, sizeof p)) ? 0 : ERROR_NOT_ENOUGH_MEMORY;
}

uint32_t FwpmProviderDeleteByKey0(void *engine, const GUID *key)
{
    (void)engine;
    return DeleteKey(live.providers, &live.nProviders, key, FWP_E_PROVIDER_NOT_FOUND);
}

uint32_t FwpmSubLayerAdd0(void *engine, const FWPM_SUBLAYER0 *subLayer, void *sd)
{
    (void)engine; (void)sd;
    return AddKey(live.subLayers, &live.nSubLayers, &subLayer->subLayerKey);
}

uint32_t FwpmSubLayerGetByKey0(void *engine, const GUID *key, FWPM_SUBLAYER0 **subLayer)
{
    (void)engine;
    *subLayer = NULL;
    if (Find(live.subLayers, live.nSubLayers, key) < 0) return FWP_E_SUBLAYER_NOT_FOUND;
    FWPM_SUBLAYER0 s = { .subLayerKey = *key };
    return (*subLayer = Copy(&s, sizeof s)) ? 0 : ERROR_NOT_ENOUGH_MEMORY;
}

uint32_t FwpmSubLayerDeleteByKey0(void *engine, const GUID *key)
{
    (void)engine;
    return DeleteKey(live.subLayers, &live.nSubLayers, key, FWP_E_SUBLAYER_NOT_FOUND);
}

uint32_t FwpmFilterAdd0(void *engine, const FWPM_FILTER0 *filter, void *sd, uint64_t *id)
{
    static const GUID none;
    (void)engine; (void)sd;
    if (!Same(&filter->subLayerKey, &none) && Find(live.subLayers, live.nSubLayers, &filter->subLayerKey) < 0)
        return FWP_E_SUBLAYER_NOT_FOUND;
    if (filter->providerKey && Find(live.providers, live.nProviders, filter->providerKey) < 0)
        return FWP_E_PROVIDER_NOT_FOUND;
    if (live.nFilters == MAX_OBJECTS) return ERROR_NOT_ENOUGH_MEMORY;
    Filter *f = &live.filters[live.nFilters++];
    f->id = ++lastId;
    f->layer = filter->layerKey;
    f->subLayer = filter->subLayerKey;
    f->hasProvider = filter->providerKey != NULL;
    if (f->hasProvider) f->provider = *filter->providerKey;
    if (id) *id = f->id;
    return 0;
}

uint32_t FwpmFilterDeleteById0(void *engine, uint64_t id)
{
    (void)engine;
    for (size_t i = 0; i < live.nFilters; i++)
    {
        if (live.filters[i].id != id) continue;
        live.filters[i] = live.filters[--live.nFilters];
        return 0;
    }
    return FWP_E_FILTER_NOT_FOUND;
}

/* Takes the ids of the filters on the template's layer, of its provider when it names one. */
uint32_t FwpmFilterCreateEnumHandle0(void *engine, const FWPM_FILTER_ENUM_TEMPLATE0 *t, EnumHandle **handle)
{
    (void)engine;
    EnumHandle *h = calloc(1, sizeof *h);
    if (!h) return ERROR_NOT_ENOUGH_MEMORY;
    for (size_t i = 0; i < live.nFilters; i++)
    {
        const Filter *f = &live.filters[i];
        if (!Same(&f->layer, &t->layerKey)) continue;
        if (t->providerKey && !(f->hasProvider && Same(&f->provider, t->providerKey))) continue;
        h->ids[h->n++] = f->id;
    }
    *handle = h;
    return 0;
}

/* Returns the next filters as one block: the pointer array, then the filters, then their
 * provider keys, so that one FwpmFreeMemory0 frees it all. */
uint32_t FwpmFilterEnum0(void *engine, EnumHandle *h, uint32_t requested, FWPM_FILTER0 ***entries, uint32_t *returned)
{
    (void)engine;
    *entries = NULL;
    *returned = 0;
    size_t want = h->n - h->next < requested ? h->n - h->next : requested;
    if (want == 0) return 0;
    char *block = calloc(want, sizeof(FWPM_FILTER0 *) + sizeof(FWPM_FILTER0) + sizeof(GUID));
    if (!block) return ERROR_NOT_ENOUGH_MEMORY;
    FWPM_FILTER0 **list = (FWPM_FILTER0 **)block;
    FWPM_FILTER0 *filters = (FWPM_FILTER0 *)(block + want * sizeof(FWPM_FILTER0 *));
    GUID *providers = (GUID *)(filters + want);
    uint32_t n = 0;
    for (; h->next < h->n && n < want; h->next++)
    {
        for (size_t i = 0; i < live.nFilters; i++)
        {
            const Filter *f = &live.filters[i];
            if (f->id != h->ids[h->next]) continue;
            FWPM_FILTER0 *out = &filters[n];
            out->filterId = f->id;
            out->layerKey = f->layer;
            out->subLayerKey = f->subLayer;
            if (f->hasProvider) { providers[n] = f->provider; out->providerKey = &providers[n]; }
            list[n++] = out;
            break;
        }
    }
    *entries = list;
    *returned = n;
    return 0;
}

uint32_t FwpmFilterDestroyEnumHandle0(void *engine, EnumHandle *h)
{
    (void)engine;
    free(h);
    return 0;
}

void FwpmFreeMemory0(void **p)
{
    if (!p) return;
    free(*p);
    *p = NULL;
}
