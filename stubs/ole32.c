/* Stand-in for the ole32.dll calls that ThumbnailProvider makes on compound files, and the COM
   objects they hand out; libgsf does the reading. Vtable slots that nothing calls answer E_NOTIMPL. */
#include <stdint.h>
#include <string.h>
#include <gsf/gsf.h>

typedef int32_t HRESULT;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define STG_E_INVALIDFUNCTION ((HRESULT)0x80030001)
#define STG_E_FILENOTFOUND ((HRESULT)0x80030002)
#define STG_E_FILEALREADYEXISTS ((HRESULT)0x80030050)

/* An ILockBytes (IID 0000000a-...), IStorage (0000000b-...) or IStream (0000000c-...). */
typedef struct
{
    void **vtbl;
    int refs;
    uint32_t iid;
    GObject *gsf;
    GByteArray *bytes;
} Object;

/* ComTypes.STATSTG: 80 bytes on a 64-bit machine. */
typedef struct
{
    void *name;
    int32_t type;
    int64_t size, times[3];
    int32_t mode, locks, clsid[4], bits, reserved;
} STATSTG;

static HRESULT NotImpl(void)
{
    return E_NOTIMPL;
}

static HRESULT QueryInterface(Object *o, const uint8_t *iid, void **out)
{
    static const uint8_t unknown[16] = { [8] = 0xC0, [15] = 0x46 };
    uint32_t first;
    memcpy(&first, iid, 4);
    *out = NULL;
    if (memcmp(iid + 4, unknown + 4, 12) || (first != 0 && first != o->iid))
        return E_NOINTERFACE;
    *out = o;
    o->refs++;
    return S_OK;
}

static uint32_t AddRef(Object *o)
{
    return ++o->refs;
}

static uint32_t Release(Object *o)
{
    if (--o->refs)
        return o->refs;
    if (o->gsf)
        g_object_unref(o->gsf);
    if (o->bytes)
        g_byte_array_unref(o->bytes);
    g_free(o);
    return 0;
}

static Object *New(void **vtbl, uint32_t iid, GObject *gsf)
{
    Object *o = g_new(Object, 1);
    *o = (Object){ vtbl, 1, iid, gsf, NULL };
    return o;
}

static HRESULT WriteAt(Object *o, uint64_t offset, const void *pv, uint32_t cb, uint32_t *written)
{
    if (o->bytes->len < offset + cb)
        g_byte_array_set_size(o->bytes, offset + cb);
    memcpy(o->bytes->data + offset, pv, cb);
    if (written)
        *written = cb;
    return S_OK;
}

static HRESULT Read(Object *o, void *pv, uint32_t cb, uint32_t *read)
{
    size_t n = MIN(cb, gsf_input_remaining(GSF_INPUT(o->gsf)));
    if (n)
        gsf_input_read(GSF_INPUT(o->gsf), n, pv);
    if (read)
        *read = n;
    return S_OK;
}

static HRESULT Seek(Object *o, int64_t move, uint32_t origin, uint64_t *position)
{
    GSeekType type = origin == 0 ? G_SEEK_SET : origin == 1 ? G_SEEK_CUR : G_SEEK_END;
    if (gsf_input_seek(GSF_INPUT(o->gsf), move, type))
        return STG_E_INVALIDFUNCTION;
    if (position)
        *position = gsf_input_tell(GSF_INPUT(o->gsf));
    return S_OK;
}

static HRESULT Stat(Object *o, STATSTG *stat, uint32_t flag)
{
    memset(stat, 0, sizeof *stat);
    stat->type = 2;
    stat->size = gsf_input_size(GSF_INPUT(o->gsf));
    return S_OK;
}

static void *stream_vtbl[14] = { QueryInterface, AddRef, Release, Read, NotImpl, Seek, NotImpl,
    NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, Stat, NotImpl };

static HRESULT OpenStream(Object *o, const gunichar2 *name, void *reserved1, uint32_t mode, uint32_t reserved2, Object **out)
{
    char *utf8 = g_utf16_to_utf8(name, -1, NULL, NULL, NULL);
    GsfInput *child = gsf_infile_child_by_name(GSF_INFILE(o->gsf), utf8);
    g_free(utf8);
    *out = child ? New(stream_vtbl, 0x0c, G_OBJECT(child)) : NULL;
    return child ? S_OK : STG_E_FILENOTFOUND;
}

static void *storage_vtbl[18] = { QueryInterface, AddRef, Release, NotImpl, OpenStream, NotImpl, NotImpl,
    NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl, NotImpl };

static void *lockbytes_vtbl[10] = { QueryInterface, AddRef, Release, NotImpl, WriteAt,
    NotImpl, NotImpl, NotImpl, NotImpl, NotImpl };

HRESULT CreateILockBytesOnHGlobal(void *hGlobal, int deleteOnRelease, Object **out)
{
    *out = New(lockbytes_vtbl, 0x0a, NULL);
    (*out)->bytes = g_byte_array_new();
    return S_OK;
}

HRESULT StgOpenStorageOnILockBytes(Object *lockBytes, void *priority, uint32_t mode, void *exclude, uint32_t reserved, Object **out)
{
    GByteArray *bytes = lockBytes->bytes;
    GsfInput *input = gsf_input_memory_new(g_memdup2(bytes->data, bytes->len), bytes->len, TRUE);
    GsfInfile *storage = gsf_infile_msole_new(input, NULL);
    g_object_unref(input);
    *out = storage ? New(storage_vtbl, 0x0b, G_OBJECT(storage)) : NULL;
    return storage ? S_OK : STG_E_FILEALREADYEXISTS;
}
