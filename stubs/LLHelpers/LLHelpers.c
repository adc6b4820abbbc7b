/*
 * Stand-in for LLHelpers.dll, the native helper library of NetFSTools and GUILib, built as
 * libLLHelpers.so. File and device I/O work on real files and block devices (handles are file
 * descriptors; '\' in names is taken as '/'), hashes are handed on to OpenSSL's libcrypto, LZNT1
 * decompression is done here, mount points come from /proc/mounts.
 *
 * Graph renderer (ScanGraph): there is no renderer here. GetGraphDrawingRect and GetDataFromX read
 * a plain description of the graph that their caller sets up and hands over as the graph handle:
 *   struct graph_view { int32 x, y, width, height;   plot area in client pixels
 *                       int64 first_lba;              block under the left edge of the plot area
 *                       int64 blocks_per_pixel;       blocks per pixel column
 *                       int32 timeout_ms; }           timing reported for every column
 * GetDataFromX gives lba -1 and timeout -90 (no data) outside the plot area.
 */
#include <errno.h>
#include <fcntl.h>
#include <linux/fs.h>
#include <openssl/evp.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;

/* UTF-16 name to a UTF-8 path, '\' mapped to '/'. The result is malloc'd. */
static char *path_from_utf16(const wchar16 *name)
{
    size_t n = 0;
    while (name[n]) n++;
    char *out = malloc(n * 4 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = name[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* UTF-8 text to a malloc'd UTF-16 string. */
static wchar16 *utf16_from_utf8(const char *s)
{
    size_t n = strlen(s);
    wchar16 *out = malloc((n + 1) * 2 * sizeof(wchar16)), *p = out;
    const unsigned char *u = (const unsigned char *)s;
    while (*u) {
        uint32_t c = *u++;
        if (c >= 0xF0) { c = ((c & 7) << 18) | ((u[0] & 0x3F) << 12) | ((u[1] & 0x3F) << 6) | (u[2] & 0x3F); u += 3; }
        else if (c >= 0xE0) { c = ((c & 0xF) << 12) | ((u[0] & 0x3F) << 6) | (u[1] & 0x3F); u += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (u[0] & 0x3F); u += 1; }
        if (c >= 0x10000) { c -= 0x10000; *p++ = 0xD800 + (c >> 10); *p++ = 0xDC00 + (c & 0x3FF); }
        else *p++ = (wchar16)c;
    }
    *p = 0;
    return out;
}

static intptr_t open_utf16(const wchar16 *name, int flags)
{
    char *path = path_from_utf16(name);
    int fd = open(path, flags, 0644);
    int err = errno;
    free(path);
    errno = err;
    return fd;
}

/* ---- devices and image files ---- */

intptr_t OpenDeviceWRO(const wchar16 *name) { return open_utf16(name, O_RDONLY); }
intptr_t OpenDeviceWRW(const wchar16 *name) { return open_utf16(name, O_RDWR); }
int CloseDevice(intptr_t h) { return close((int)h) == 0; }

/* Only a block device has a geometry; a regular file gives false. */
int GetDeviceGeometry(intptr_t h, uint32_t *sector_size, uint64_t *sector_count)
{
    struct stat st;
    int ssz;
    uint64_t bytes;
    if (fstat((int)h, &st) != 0 || !S_ISBLK(st.st_mode)) return 0;
    if (ioctl((int)h, BLKSSZGET, &ssz) != 0 || ioctl((int)h, BLKGETSIZE64, &bytes) != 0) return 0;
    *sector_size = (uint32_t)ssz;
    *sector_count = bytes / (uint64_t)ssz;
    return 1;
}

static int transfer(intptr_t h, uint64_t offset, uint8_t *buf, uint64_t size, int write)
{
    uint64_t done = 0;
    while (done < size) {
        ssize_t n = write ? pwrite((int)h, buf + done, size - done, offset + done)
                          : pread((int)h, buf + done, size - done, offset + done);
        if (n < 0) return 0;
        if (n == 0) { errno = EIO; return 0; }
        done += (uint64_t)n;
    }
    return 1;
}

int ReadDevice(intptr_t h, uint64_t start, uint32_t count, uint32_t sector_size, uint8_t *dst)
{
    return transfer(h, start * sector_size, dst, (uint64_t)count * sector_size, 0);
}

int WriteDevice(intptr_t h, uint64_t start, uint32_t count, uint32_t sector_size, uint8_t *src)
{
    return transfer(h, start * sector_size, src, (uint64_t)count * sector_size, 1);
}

/* There is no ATA pass-through here. */
int WinATAReadIdentifySector(const wchar16 *name, uint8_t *buffer512)
{
    (void)name; (void)buffer512;
    errno = ENOTSUP;
    return 0;
}

/* ---- files, with the dispositions and error codes of WinHelpers ---- */

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u

intptr_t WinCreateFile(const wchar16 *name, uint32_t access, uint32_t share, uint32_t disposition, uint32_t attributes, uint32_t *error_code)
{
    (void)share; (void)attributes;
    int flags = (access & GENERIC_READ) && (access & GENERIC_WRITE) ? O_RDWR : (access & GENERIC_WRITE) ? O_WRONLY : O_RDONLY;
    switch (disposition) {
    case 1: flags |= O_CREAT | O_EXCL; break;   /* CREATE_NEW */
    case 2: flags |= O_CREAT | O_TRUNC; break;  /* CREATE_ALWAYS */
    case 4: flags |= O_CREAT; break;            /* OPEN_ALWAYS */
    case 5: flags |= O_TRUNC; break;            /* TRUNCATE_EXISTING */
    default: break;                             /* OPEN_EXISTING */
    }
    intptr_t fd = open_utf16(name, flags);
    if (fd >= 0) *error_code = 0;
    else if (errno == ENOENT) *error_code = 2;  /* ERROR_FILE_NOT_FOUND */
    else if (errno == EEXIST) *error_code = 80; /* ERROR_FILE_EXISTS */
    else *error_code = (uint32_t)errno;
    return fd;
}

int WinWriteFile(intptr_t h, const uint8_t *buf, uint32_t count, uint32_t *written)
{
    ssize_t n = write((int)h, buf, count);
    *written = n < 0 ? 0 : (uint32_t)n;
    return n >= 0;
}

int WinReadFile(intptr_t h, uint8_t *buf, uint32_t count, uint32_t *read_count)
{
    ssize_t n = read((int)h, buf, count);
    *read_count = n < 0 ? 0 : (uint32_t)n;
    return n >= 0;
}

int WinCloseHandle(intptr_t h) { return close((int)h) == 0; }

int WinGetFileSizeEx(intptr_t h, int64_t *size)
{
    struct stat st;
    uint64_t bytes;
    if (fstat((int)h, &st) != 0) return 0;
    if (S_ISBLK(st.st_mode) && ioctl((int)h, BLKGETSIZE64, &bytes) == 0) { *size = (int64_t)bytes; return 1; }
    *size = st.st_size;
    return 1;
}

int WinSetFilePointerEx(intptr_t h, int64_t distance, int64_t *new_position, uint32_t method)
{
    off_t pos = lseek((int)h, distance, method == 0 ? SEEK_SET : method == 1 ? SEEK_CUR : SEEK_END);
    if (pos < 0) return 0;
    *new_position = pos;
    return 1;
}

/* Recovered files: created anew, written whole. */
intptr_t __CreateFile(const wchar16 *name) { return open_utf16(name, O_WRONLY | O_CREAT | O_TRUNC); }

int __WriteFile(intptr_t h, const uint8_t *data, uint32_t size)
{
    uint32_t done = 0;
    while (done < size) {
        ssize_t n = write((int)h, data + done, size - done);
        if (n <= 0) return 0;
        done += (uint32_t)n;
    }
    return 1;
}

/* ---- hashes (hex digests) ---- */

static const EVP_MD *digest_of(int type)
{
    switch (type) {
    case 0: return EVP_md5();
    case 1: return EVP_sha1();
    case 2: return EVP_sha224();
    case 3: return EVP_sha256();
    case 4: return EVP_sha384();
    default: return EVP_sha512();
    }
}

void *HashCreateObj(int type)
{
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    EVP_DigestInit_ex(ctx, digest_of(type), NULL);
    return ctx;
}

void HashDestroyObj(void *obj) { EVP_MD_CTX_free((EVP_MD_CTX *)obj); }
void HashUpdate(void *obj, const void *data, uint64_t len) { EVP_DigestUpdate((EVP_MD_CTX *)obj, data, len); }

char *HashGetFinalDigest(void *obj)
{
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int len = 0;
    EVP_DigestFinal_ex((EVP_MD_CTX *)obj, md, &len);
    char *hex = malloc(len * 2 + 1);
    for (unsigned int i = 0; i < len; i++) sprintf(hex + i * 2, "%02x", md[i]);
    hex[len * 2] = 0;
    return hex;
}

void *CreateMD5Checksum(void) { return HashCreateObj(0); }
void DestroyMD5Checksum(void *obj) { HashDestroyObj(obj); }
void MD5ChecksumUpdate(void *obj, const void *data, uint64_t len) { HashUpdate(obj, data, len); }
char *MD5ChecksumGetString(void *obj) { return HashGetFinalDigest(obj); }

/* ---- LZNT1 ---- */

/* Decompresses a compression unit; 0 means success. Space past the compressed data is zeroed. */
int NTFSDecompress(uint8_t *dest, uint32_t dest_size, const uint8_t *src, uint32_t src_size)
{
    uint32_t out = 0, in = 0;
    while (in + 2 <= src_size && out < dest_size) {
        uint16_t header = (uint16_t)(src[in] | (src[in + 1] << 8));
        if (header == 0) break;
        uint32_t chunk_end = in + 2 + (header & 0x0FFF) + 1;
        if (chunk_end > src_size) return 1;
        in += 2;
        uint32_t chunk_start = out;
        if (!(header & 0x8000)) {
            uint32_t n = chunk_end - in;
            if (out + n > dest_size) return 1;
            memcpy(dest + out, src + in, n);
            out += n;
            in = chunk_end;
            continue;
        }
        while (in < chunk_end) {
            uint8_t flags = src[in++];
            for (int bit = 0; bit < 8 && in < chunk_end; bit++, flags >>= 1) {
                if (!(flags & 1)) {
                    if (out >= dest_size) return 1;
                    dest[out++] = src[in++];
                    continue;
                }
                if (in + 2 > chunk_end) return 1;
                uint16_t token = (uint16_t)(src[in] | (src[in + 1] << 8));
                in += 2;
                uint32_t pos = out - chunk_start, offset_bits = 4;
                while ((1u << offset_bits) < pos) offset_bits++;
                uint32_t length_bits = 16 - offset_bits;
                uint32_t length = (token & ((1u << length_bits) - 1)) + 3;
                uint32_t back = (token >> length_bits) + 1;
                if (back > pos || out + length > dest_size) return 1;
                for (uint32_t i = 0; i < length; i++, out++) dest[out] = dest[out - back];
            }
        }
    }
    memset(dest + out, 0, dest_size - out);
    return 0;
}

/* ---- mount points ---- */

struct mount_points { uint32_t count; wchar16 **paths; };

/* /proc/mounts writes blanks and some other characters as octal escapes. */
static void unescape(char *s)
{
    char *d = s;
    for (; *s; s++) {
        if (s[0] == '\\' && s[1] >= '0' && s[1] <= '7' && s[2] && s[3]) {
            *d++ = (char)(((s[1] - '0') << 6) | ((s[2] - '0') << 3) | (s[3] - '0'));
            s += 3;
        } else *d++ = *s;
    }
    *d = 0;
}

/* The device itself, one of its partitions (sda1, loop0p1), or a loop device backed by the file. */
static int belongs_to(const char *mounted, const char *device, const char *real_device)
{
    size_t n = strlen(device);
    if (strcmp(mounted, device) == 0) return 1;
    if (strncmp(mounted, device, n) == 0) {
        const char *rest = mounted + n;
        if (*rest == 'p') rest++;
        if (*rest && strspn(rest, "0123456789") == strlen(rest)) return 1;
    }
    if (strncmp(mounted, "/dev/loop", 9) == 0 && real_device) {
        char sys[256], backing[4096];
        int num = atoi(mounted + 9);
        snprintf(sys, sizeof sys, "/sys/block/loop%d/loop/backing_file", num);
        FILE *f = fopen(sys, "r");
        if (f) {
            int match = fgets(backing, sizeof backing, f) != NULL;
            fclose(f);
            if (match) {
                backing[strcspn(backing, "\n")] = 0;
                return strcmp(backing, real_device) == 0;
            }
        }
    }
    return 0;
}

void *GetDiskMountPoints(const char *device_path)
{
    struct mount_points *mp = calloc(1, sizeof *mp);
    char *real_device = realpath(device_path, NULL);
    FILE *f = fopen("/proc/mounts", "r");
    char line[8192];
    while (f && fgets(line, sizeof line, f)) {
        char *device = strtok(line, " "), *dir = strtok(NULL, " ");
        if (!device || !dir) continue;
        unescape(device);
        unescape(dir);
        if (!belongs_to(device, real_device ? real_device : device_path, real_device)) continue;
        mp->paths = realloc(mp->paths, (mp->count + 1) * sizeof *mp->paths);
        mp->paths[mp->count++] = utf16_from_utf8(dir);
    }
    if (f) fclose(f);
    free(real_device);
    return mp;
}

void FreeDiskMountPoints(void *obj)
{
    struct mount_points *mp = obj;
    for (uint32_t i = 0; i < mp->count; i++) free(mp->paths[i]);
    free(mp->paths);
    free(mp);
}

uint32_t MountPointCount(void *obj) { return ((struct mount_points *)obj)->count; }

/* The caller's marshaller frees the returned copy. */
wchar16 *MountPoint(void *obj, uint32_t index)
{
    struct mount_points *mp = obj;
    if (index >= mp->count) return NULL;
    size_t n = 0;
    while (mp->paths[index][n]) n++;
    wchar16 *copy = malloc((n + 1) * sizeof(wchar16));
    memcpy(copy, mp->paths[index], (n + 1) * sizeof(wchar16));
    return copy;
}

/* ---- graph renderer (see the top of the file) ---- */

struct graph_view { int32_t x, y, width, height; int64_t first_lba, blocks_per_pixel; int32_t timeout_ms; };

void GetGraphDrawingRect(const struct graph_view *graph, int32_t *x, int32_t *y, int32_t *width, int32_t *height)
{
    *x = graph->x; *y = graph->y; *width = graph->width; *height = graph->height;
}

void GetDataFromX(const struct graph_view *graph, int32_t x, int64_t *lba, int32_t *timeout_ms)
{
    if (x < graph->x || x >= graph->x + graph->width) { *lba = -1; *timeout_ms = -90; return; }
    *lba = graph->first_lba + (int64_t)(x - graph->x) * graph->blocks_per_pixel;
    *timeout_ms = graph->timeout_ms;
}
